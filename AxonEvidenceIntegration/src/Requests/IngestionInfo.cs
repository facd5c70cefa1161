/*
 * Carries the unique ingestion key shared by the file and evidence request payloads.
 */
namespace AxonEvidenceIntegration.Requests
{
    class IngestionInfo
    {
        public IngestionInfo()
        {
        }

        public string uniqueKey { get; set; }
    }
}
