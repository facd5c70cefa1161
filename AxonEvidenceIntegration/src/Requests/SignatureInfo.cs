/*
 * Pairs two strings, val and alg, both null until a caller sets them.
 */
namespace AxonEvidenceIntegration.Requests
{
    class SignatureInfo
    {
        public string val { get; set; }
        public string alg { get; set; }
    }
}
