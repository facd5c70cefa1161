/*
 * Holds one interview recording: its case details, timing, status and type, the users who recorded
 * it, own it and may see it, and its bookmarks, exports and media files. The constructor creates
 * every collection, including ModifiedProperties, so a new Recording never starts with a null
 * list. The Can and Is flags and the last-exported, burned and uploaded dates are plain values
 * with no logic here.
 */
using CalneVo.Interview.Data.Entities;
using System;
using System.Collections.Generic;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Recording : ITrackable, IMergeable
    {
        public Recording()
        {
            this.Bookmarks = new List<Bookmark>();
            this.Exports = new List<Export>();
            this.PermittedUsers = new List<User>();
            this.MediaFiles = new List<MediaFile>();
            // No other entity here creates ModifiedProperties, so only on Recording can a changed
            // property name be added without a null check first.
            this.ModifiedProperties = new List<string>();
        }

        public int RecordingID { get; set; }
        public string CaseNumber { get; set; }
        public System.DateTime DateRecorded { get; set; }
        /// <summary>
        /// Duration is nullable, so code that reads it must handle a missing value.
        /// </summary>
        public Nullable<long> Duration { get; set; }
        public string VideoFile { get; set; }
        public string Subject { get; set; }
        public string Notes { get; set; }
        public string Interviewer { get; set; }
        public string Room { get; set; }
        public RecordingStatus RecordingStatus { get; set; }
        public RecordingType RecordingType { get; set; }
        public string AuthenticationCode { get; set; }
        public string OriginalRecording { get; set; }
        public int OwnerID { get; set; }
        /// <summary>
        /// Bookmarks, Exports and MediaFiles are the inverse ends of the Recording links configured
        /// in BookmarkMap, ExportMap and MediaFileMap.
        /// </summary>
        public List<Bookmark> Bookmarks { get; set; }
        public List<Export> Exports { get; set; }
        public List<User> PermittedUsers { get; set; }
        public User RecordedBy { get; set; }
        public int RecordedByID { get; set; }
        public User Owner { get; set; }
        public List<MediaFile> MediaFiles { get; set; }
        public System.Byte[] RowVersion { get; set; }
        public int RecorderId { get; set; }
        public bool CanDelete { get; set; }
        public bool CanTakeOwnership { get; set; }
        public bool CanAssignOwnership { get; set; }
        public bool CanShare { get; set; }
        public bool CanEdit { get; set; }
        public bool CanPlay { get; set; }
        public bool CanExport { get; set; }
        public bool CanBookmark { get; set; }
        public bool IsShared { get; set; }
        public bool IsAnonymous { get; set; }
        public bool IsRemotePlayable { get; set; }
        public bool IsRemuxable { get; set; }
        public Nullable<DateTime> LastExportedDate { get; set; }
        public Nullable<DateTime> LastBurnedDate { get; set; }
        public Nullable<DateTime> LastUploadedDate { get; set; }
        public TrackableEntities.TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
