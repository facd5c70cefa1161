namespace CalneVo.Interview.DVD
{
    /// <summary>
    /// A write speed the drive supports for the inserted media, as a DVD speed multiple (16 = 16x).
    /// </summary>
    public class DiscWriterSpeedInfo
    {
        public int WriteSpeed { get; set; }
    }
}
