/*
 * Json.NET converter for TimeSpan values that reads either a millisecond count or TimeSpan text,
 * and writes the TimeSpan's default string form. WASPFileMetadata attaches it to its duration, so
 * files written by Save read back through the string branch.
 */
using System;

using Newtonsoft.Json;

namespace CalneVo.Interview.Import
{
    public class TimeSpanConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(string) || objectType == typeof(long) || objectType == typeof(int) || objectType == typeof(short))
                return true;
            return false;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.ValueType == typeof(long) || reader.ValueType == typeof(int) || reader.ValueType == typeof(short))
            {
                // Integer tokens count milliseconds: 125000 becomes 2 minutes 5 seconds, which
                // WriteJson later emits as "00:02:05".
                return TimeSpan.FromMilliseconds(double.Parse(reader.Value.ToString()));
            }
            if (reader.ValueType == typeof(string))
            {
                return TimeSpan.Parse((string)reader.Value);
            }
            if (reader.ValueType == typeof(TimeSpan))
            {
                return reader.Value;
            }
            // Any other token type, such as a JSON float, yields null.
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var tVal = ((TimeSpan)value).ToString();
            writer.WriteValue(tVal);
        }
    }
}
