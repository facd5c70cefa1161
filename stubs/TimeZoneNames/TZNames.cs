// Stand-in for the TimeZoneNames package (not served): abbreviations of a time zone, made from
// the zone's own standard and daylight names ("Eastern Standard Time" gives "EST"); a name that
// is one word (as "UTC" or "CET") is its own abbreviation. The language argument is not used:
// the names come in the system's language.
using System;
using System.Linq;

namespace TimeZoneNames
{
    public class TimeZoneValues
    {
        public string Generic { get; set; }
        public string Standard { get; set; }
        public string Daylight { get; set; }
    }

    public static class TZNames
    {
        public static TimeZoneValues GetAbbreviationsForTimeZone(string timeZoneId, string languageKey)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return new TimeZoneValues
            {
                Generic = Abbreviate(zone.StandardName.Replace(" Standard", "")),
                Standard = Abbreviate(zone.StandardName),
                Daylight = Abbreviate(zone.DaylightName),
            };
        }

        private static string Abbreviate(string name)
        {
            var words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
                return name;
            return new string(words.Where(w => char.IsLetter(w[0])).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        }
    }
}
