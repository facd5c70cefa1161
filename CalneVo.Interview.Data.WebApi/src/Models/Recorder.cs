/*
 * Recorder state shared with clients and tracked with TrackableEntities. Besides recording and
 * stream settings, it carries the service process details logged around recycling and the
 * backing-file settings that time deletions. CopyForClient hands out a separate copy whose HLS
 * links point at the host the client used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using TrackableEntities;

namespace CalneVo.Interview.Data.WebApi.Models
{
    public class Recorder : ITrackable, IMergeable
    {
        public Recorder()
        {
            ModifiedProperties = new List<string>();
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the modified-property list is rebuilt to keep change
        /// tracking on the copy apart from the original. ToList throws if that list has been set to
        /// null.
        /// </summary>
        private Recorder Copy()
        {
            var recorder = (Recorder)this.MemberwiseClone();
            recorder.ModifiedProperties = recorder.ModifiedProperties.ToList();

            return recorder;
        }

        public Recorder CopyForClient(string host)
        {
            var recorder = this.Copy();

            // UriBuilder swaps only the host and keeps the scheme, port, path and query; a null or
            // empty link stays as copied.
            if (!string.IsNullOrEmpty(LiveHlsClientUri))
            {
                var uri = new UriBuilder(LiveHlsClientUri);
                uri.Host = host;
                recorder.LiveHlsClientUri = uri.ToString();
            }

            if (!string.IsNullOrEmpty(VodHlsClientUri))
            {
                var uri = new UriBuilder(VodHlsClientUri);
                uri.Host = host;
                recorder.VodHlsClientUri = uri.ToString();
            }

            return recorder;
        }

        public int Id { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsAnonymous { get; set; }
        public int RecordingId { get; set; }
        public DateTime? RecordingStartTime { get; set; }
        public DateTime? AutoStopTime { get; set; }
        public DateTime? AutoStopWarningTime { get; set; }
        public int OwnerId { get; set; }
        public string Location { get; set; }
        public string StreamURI { get; set; }
        public RecorderStatus RecorderStatus { get; set; }
        public StorageStatus StorageStatus { get; set; }
        public DateTime StartTime { get; set; }
        public bool CanMuteMicrophones { get; set; }
        public int RecordingBitRate { get; set; }
        public bool MicrophonesMuted { get; set; }
        public bool ButtonCanStopRecording { get; set; }
        public string VideoFile { get; set; }
        public string LiveHlsClientUri { get; set; }
        public string VodHlsClientUri { get; set; }
        /// <summary>
        /// The hub compares RecycleCount with its retry ceiling, and RecycleRecorderJob resets it
        /// to 0 after a successful recycle.
        /// </summary>
        public int RecycleCount { get; set; } = 0;
        public string AppServiceName { get; set; }
        public string AppPath { get; set; }
        public int AppProcessID { get; set; } = 0;

        /// <summary>
        /// DeleteRecordingsJob uses a window of 10 seconds plus MaxBackingFiles times
        /// BackingFileDuration; for example, 6 files of 10 seconds give 70 seconds.
        /// </summary>
        public int BackingFileDuration { get; set; }
        public int MinBackingFiles { get; set; }
        public int MaxBackingFiles { get; set; }

        public ICollection<string> ModifiedProperties { get; set; }
        public TrackingState TrackingState { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
