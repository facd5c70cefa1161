/*
 * Holds an int index and a long size for one upload block, both zero by default.
 */
namespace AxonEvidenceIntegration.Requests
{
    class UploadFileBlockInfo
    {
        public int index { get; set; }
        public long size { get; set; }
    }
}
