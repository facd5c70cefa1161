using System.Linq;

namespace CalneVo.Interview.VideoExport
{
    // the returned information from a chunked export operation
    public struct ChunkInfo
    {
        /// <summary>
        /// Milliseconds, taken from the last out_time_ms line in the progress file divided by 1000.
        /// </summary>
        public double Duration { get; set; }
        public int SizeKb { get; set; }
    }

}
