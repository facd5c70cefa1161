/*
 * Describes one export of a recording: the recording, the creating user, the media type, the files
 * it produced in ExportItems, and its progress in Status, plus the TrackableEntities
 * change-tracking fields.
 */
using CalneVo.Interview.Data.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Export : ITrackable, IMergeable
    {
        public int ExportID { get; set; }
        public int RecordingID { get; set; }
        public Recording Recording { get; set; }
        public int? CreatedByID { get; set; }
        public User CreatedBy { get; set; }
        public System.DateTime CreatedOn { get; set; }
        public ExportMediaType ExportMediaType { get; set; }
        /// <summary>
        /// Not created by a constructor, so it is null on a newly built Export until set or loaded
        /// through the ExportItemMap relationship.
        /// </summary>
        public List<ExportItem> ExportItems { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public TrackingState TrackingState { get; set; }
        public Guid EntityIdentifier { get; set; }
        /// <summary>
        /// A new Export starts as InProgress unless the caller sets another status.
        /// </summary>
        public ExportStatus Status { get; set; } = ExportStatus.InProgress;
    }
}
