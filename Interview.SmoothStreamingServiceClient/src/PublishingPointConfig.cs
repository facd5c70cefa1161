namespace Interview.SmoothStreamingServiceClient
{
    /// <summary>
    /// Settings of one live publishing point: archiving, look-ahead fragments, DVR window in
    /// minutes and the HLS sink's bit rate (Kbps) and segment length (seconds).
    /// </summary>
    public class PublishingPointConfig
    {
        public string publishingPointName;
        public bool archive;
        public string archiveBasePath;
        public int lookaheadFrags;
        public int dvrWindowMin;
        public int hlsMaxBitrateKbps;
        public int hlsSegmentDurationSec;
    }
}
