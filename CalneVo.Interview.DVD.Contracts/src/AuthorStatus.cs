/*
 * Mutable value record of authoring progress: optional disc counts, status text, skip flag, disc
 * state and a media time span.
 */
namespace CalneVo.Interview.DVD
{
    public struct AuthorStatus
    {
        public int? currDisc;
        public int? totalDiscs;
        public string statusDesc;
        public bool canSkip;
        public DiscStatus discStatus;
        public long mediaStartTime;
        public long mediaEndTime;
    }
}
