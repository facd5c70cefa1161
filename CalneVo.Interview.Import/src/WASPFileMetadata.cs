/*
 * JSON model of a recording's sidecar metadata file, with property names matching the JSON keys
 * exactly. Loading and saving go through Json.NET, and saved files are indented. The duration
 * passes through TimeSpanConverter in both directions, while size and the imported, deleted and
 * finished markers stay plain strings.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace CalneVo.Interview.Import
{
    public class WASPFileMetadata
    {
        public string videofile { get; set; }
        public string videoformat { get; set; }
        public string audioformat { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string authenticationCode { get; set; }
        public string hashmd5 { get; set; }
        public DateTime created { get; set; }
        /// <summary>
        /// Read as milliseconds or as TimeSpan text and written back as text, so loading and
        /// re-saving a file turns a numeric duration into a string.
        /// </summary>
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan duration { get; set; }
        public string size { get; set; }
        public string imported { get; set; }
        public string deleted { get; set; }
        public string finished { get; set; }

        // metadata from case file, if available
        public string casenum { get; set; }
        public string subject { get; set; }
        public string interviewer { get; set; }
        public string notes { get; set; }

        public static WASPFileMetadata LoadFromJSON(string filename)
        {
            return LoadFromString(File.ReadAllText(filename));
        }

        public static WASPFileMetadata LoadFromString(string json)
        {
            var tw = new MemoryTraceWriter();
            var settings = new JsonSerializerSettings() { TraceWriter = tw };
            // Returns null when the JSON is the literal null; WASPRecordingFinder treats that like
            // a parse failure.
            return JsonConvert.DeserializeObject<WASPFileMetadata>(json, settings);
        }

        public void Save(string filename)
        {
            var json = SaveToString();
            File.WriteAllText(filename, json);
        }

        public string SaveToString()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
