namespace CalneVo.Interview.Utility {
    using System;

    // Note that we make this class internal so that it isn't a part of the shared data access layer.
    internal static class MediaTime {
        public static string FormatMediaTime(long mediaTime) {

            // mediaTime is in TimeSpan ticks (100 ns). Hours use TotalHours so they do not wrap at
            // a day: 36,000,000,000 ticks gives "1:00:00", and 27 hours gives "27:00:00".
            TimeSpan timeSpan = new TimeSpan(mediaTime);
            return string.Format("{0:D}:{1:D2}:{2:D2}", (int)timeSpan.TotalHours, (int)timeSpan.Minutes, (int)timeSpan.Seconds);
        }
    }
}
