/*
 * One stored media file of a recording: its type, its location in FileURI, its creation time and
 * optional creator, plus the TrackableEntities change-tracking fields.
 */
using CalneVo.Interview.Data.Entities;
using System;
using System.Collections.Generic;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class MediaFile : ITrackable, IMergeable
    {
        public int Id { get; set; }
        public MediaFileType MediaFileType { get; set; }
        /// <summary>
        /// Nullable to match MediaFileMap, where the creator link is optional.
        /// </summary>
        public int? CreatedByID { get; set; }
        public User CreatedBy { get; set; }
        public System.DateTime CreatedOn { get; set; }
        public string FileURI { get; set; }
        public int RecordingID { get; set; }
        public Recording Recording { get; set; }

        public System.Guid EntityIdentifier { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public TrackingState TrackingState { get; set; }

    }
}
