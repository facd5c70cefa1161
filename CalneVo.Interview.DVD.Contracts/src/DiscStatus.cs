namespace CalneVo.Interview.DVD
{
    public enum DiscStatus
    {
        /// <summary>
        /// Idle is the first member and the default for a new AuthorStatus.
        /// </summary>
        Idle,
        Waiting,
        Checking,
        Running,

        // The names the client (008) uses, on the values they stand for.
        WaitingForRetry = Waiting,
        CheckingMedia = Checking,
        Writing = Running
    }
}
