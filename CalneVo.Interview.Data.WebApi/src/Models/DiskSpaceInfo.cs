/*
 * Snapshot of drive space in bytes plus a status level, which DiskSpaceMonitorJob sends to hub
 * clients.
 */
namespace CalneVo.Interview.Data.WebApi.Models
{
    public class DiskSpaceInfo
    {
        public long AvailableFreeSpace { get; set; }
        public long MinimumFreeSpace { get; set; }
        public long TotalSize { get; set; }

        public DiskSpaceStatusEnum DiskSpaceStatus { get; set; }
    }
}
