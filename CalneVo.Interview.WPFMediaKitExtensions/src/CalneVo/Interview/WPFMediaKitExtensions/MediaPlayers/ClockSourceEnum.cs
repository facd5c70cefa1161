/*
 * Clock choices for the SBE player: none, default or system.
 */
namespace CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers
{
    public enum ClockSourceEnum
    {
        None = 0,
        Default = 1,
        System = 2
    }
}
