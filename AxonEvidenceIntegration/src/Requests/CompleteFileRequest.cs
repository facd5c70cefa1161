namespace AxonEvidenceIntegration.Requests
{
    /// <summary>
    /// Reuses the attach body without bookmarks, so markers is always an empty list.
    /// </summary>
    class CompleteFileRequest : AttachFileRequest
    {
        public CompleteFileRequest(string ingestionKey, string filename, long fileSize, string fileType) : base(ingestionKey, filename, fileSize, fileType)
        {
        }
    }
}
