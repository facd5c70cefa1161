namespace CalneVo.Interview.Integrations
{
    public static class WebClientSupport
    {
        /// <summary>The kind of service an upload dialog is for.</summary>
        public enum UploadTarget
        {
            MicrosoftGraph = 0,
            EmailSignInService = 1,
            AxonEvidence = 2,
        }
    }
}
