namespace CalneVo.Interview.DVD
{
    public enum DVDResultCode
    {
        Success = 0,
        Cancel = 1,
        Error = 2,
        TimeOut = 3,

        // The names the client (008) uses, on the values they stand for.
        Cancelled = Cancel,
        Failure = Error
    }

    public class DVDResult
    {
        /// <summary>
        /// ErrorMessage stays null unless set separately after construction.
        /// </summary>
        public DVDResult(DVDResultCode code)
        {
            ResultCode = code;
        }

        public DVDResultCode ResultCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
