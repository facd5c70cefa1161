/*
 * Turns a tick count (100-nanosecond units, as TimeSpan reads it) into H:MM:SS text with uncapped
 * hours and fractions dropped; 36,610,000,000 ticks gives "1:01:01".
 */
using System;

namespace CalneVo.Interview.Utility
{
    public static class MediaTimeExtensions
    {
        public static string FormatMediaTime(this long mediaTime) 
        { 
            var ts = new TimeSpan(mediaTime);
            return String.Format("{0:D}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }
    }
}
