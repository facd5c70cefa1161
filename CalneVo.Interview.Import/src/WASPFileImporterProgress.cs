/*
 * A pair of counters, processed and total duration, that code outside this assembly can read but
 * not set.
 */
namespace CalneVo.Interview.Import
{
    public struct WASPFileImporterProgress
    {
        public long Processed { get; internal set; }
        public long TotalDuration { get; internal set; }
    }
}
