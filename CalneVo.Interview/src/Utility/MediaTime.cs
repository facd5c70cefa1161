/*
 * Formats a tick count (100 ns units) as H:MM:SS; hours are not wrapped, so 25 hours gives
 * 25:00:00.
 */
using System;

#pragma warning disable CS1573, CS1591

namespace CalneVo.Interview.Utility
{
    internal static class MediaTime
    {
        public static string FormatMediaTime(long mediaTime)
        {
            TimeSpan ts = new TimeSpan(mediaTime);
            return string.Format("{0:D}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);

        }
    }
}
