/*
 * Builds the metadata of one device recording. The JSON file is downloaded into memory and decoded
 * as UTF-8. Name, serial number and an empty chunk list are seeded from the device, and the rest
 * is filled from the JSON by the 2.0 or 1.0 reader. Duration is computed last, from whichever
 * chunk list results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CalneVo.Interview.Import.Lorvatra;
using MediaDevices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Interview.Data
{
    /// <summary>
    /// A device recording's metadata, read from its JSON file in either of the two formats the
    /// device writes (Harmony 1.0 or 2.0). Chunk durations are in milliseconds, and the
    /// recording's duration is their sum.
    /// </summary>
    internal class FileMetadata
    {
        public string videofile { get; set; }
        public string authenticationCode { get; set; }
        public TimeSpan duration { get; set; }
        public string deviceName { get; set; }
        public string deviceSerialNumber { get; set; }
        public DateTime createdUtc { get; set; }
        public string deviceId { get; set; }
        public string caseNumber { get; set; }
        public string subject { get; set; }
        public string interviewer { get; set; }
        public string notes { get; set; }
        public long size { get; set; }
        public SortedDictionary<string, int> videoChunkDurationList { get; set; }

        /// <summary>
        /// JSON that does not parse throws a JsonException.
        /// </summary>
        public static FileMetadata LoadFromDevice(MediaDevice device, string metadataFilePath)
        {
            string json;
            using (var ms = new MemoryStream())
            {
                device.DownloadFile(metadataFilePath, ms);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }

            // The name after the last slash or backslash is used, or the whole path when there is
            // neither; "rec01.json" gives the video name "rec01.mp4".
            var fileName = metadataFilePath.Substring(metadataFilePath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var metadata = new FileMetadata()
            {
                videofile = Path.ChangeExtension(fileName, ".mp4"),
                deviceName = device.FriendlyName,
                deviceSerialNumber = device.SerialNumber,
                deviceId = device.SerialNumber,
                videoChunkDurationList = new SortedDictionary<string, int>()
            };

            var obj = JObject.Parse(json);
            // The key's presence alone picks the 2.0 format; every other file is read as 1.0.
            if (obj["_videoChunkDurationList"] != null)
            {
                var h2 = obj.ToObject<Harmony_2_0_Metadata>();
                metadata.authenticationCode = h2.authenticationCode;
                // Device name and id keep the values seeded from the device when the 2.0 file
                // leaves them out; the id becomes the MAC address when one is given.
                metadata.deviceName = h2.deviceName ?? metadata.deviceName;
                metadata.deviceId = h2.macAddr ?? metadata.deviceId;
                // The epoch value counts milliseconds since the Unix epoch and is turned into a
                // UTC DateTime.
                metadata.createdUtc = DateTimeOffset.FromUnixTimeMilliseconds(h2._dateRecordedEpoch).UtcDateTime;
                metadata.caseNumber = h2.caseNumber;
                metadata.subject = h2.subject;
                metadata.interviewer = h2.interviewer;
                metadata.notes = h2.notes;
                metadata.videoChunkDurationList = h2._videoChunkDurationList;
            }
            else
            {
                var h1 = obj.ToObject<Harmony_1_0_Metadata>();
                DateTime recorded;
                // A time without a zone is taken as UTC, and one with an offset is converted to
                // UTC. A string that does not parse leaves createdUtc at DateTime's default.
                if (DateTime.TryParse(h1.dateRecorded, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out recorded))
                    metadata.createdUtc = recorded;
                metadata.caseNumber = h1.caseNumber;
                metadata.subject = h1.subject;
                metadata.interviewer = h1.interviewer;
                metadata.notes = h1.notes;
                // Without a chunk list, the empty dictionary stays, so the duration comes out as
                // zero.
                metadata.videoChunkDurationList = h1.mVideoChunkDurationList ?? metadata.videoChunkDurationList;
            }

            // Values are summed as long because an int Sum throws on overflow. Chunks of 60000,
            // 60000 and 30500 ms add up to 150500 ms, which is 2 minutes 30.5 seconds.
            metadata.duration = TimeSpan.FromMilliseconds(metadata.videoChunkDurationList.Sum(pair => (long)pair.Value));
            return metadata;
        }
    }
}
