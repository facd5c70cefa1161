namespace AxonEvidenceIntegration.Requests
{
    /// <summary>
    /// Sends the same body as the create request, so the record's metadata is sent again when it is
    /// completed.
    /// </summary>
    class CompleteEvidenceRequest : CreateEvidenceRequest
    {
        public CompleteEvidenceRequest(string ingestionKey, EvidenceInfo evidenceInfo) : base(ingestionKey, evidenceInfo)
        {
        }
    }
}
