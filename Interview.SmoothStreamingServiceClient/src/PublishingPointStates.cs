namespace Interview.SmoothStreamingServiceClient
{
    /// <summary>
    /// States of a publishing point in the management API.
    /// </summary>
    public enum PublishingPointStates
    {
        Idle,
        Started,
        Stopped
    }
}
