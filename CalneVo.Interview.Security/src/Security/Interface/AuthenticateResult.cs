namespace CalneVo.Interview.Security.Interface
{
    /// <summary>
    /// Outcome of authenticating a request; carried by name in the IVWR-AUTHENTICATE-RESULT
    /// request header. Success is what a request without that header counts as.
    /// </summary>
    public enum AuthenticateResult
    {
        Success,
        Success_Normal,
        Success_Elevated,
        Failure_Unknown,
        Anonymous
    }
}
