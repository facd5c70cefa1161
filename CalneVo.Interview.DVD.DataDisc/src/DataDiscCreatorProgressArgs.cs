namespace CalneVo.Interview.DVD
{
    /// <summary>
    /// One progress report of a disc or image write: the percentage of the current phase and the
    /// phase's name (e.g. "Writing ISO file", "Verifying").
    /// </summary>
    public class DataDiscCreatorProgressArgs
    {
        public int ProgressPercentage { get; set; }

        public string Phase { get; set; }
    }
}
