/*
 * Plain holder for a disk's free, minimum and total space plus a status value.
 */
namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class DiskSpaceInfo
    {
        public long AvailableFreeSpace { get; set; }
        public long MinimumFreeSpace { get; set; }
        public long TotalSize { get; set; }
        public DiskSpaceStatus DiskSpaceStatus { get; set; }
    }
}
