/*
 * Holds one bookmark at a point in a recording's media. It links to one Recording and to the
 * creating User, and carries the TrackableEntities change-tracking fields.
 */
using System;
using System.Collections.Generic;
using TrackableEntities;
using TrackableEntities.Common;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using System.ComponentModel.DataAnnotations;
using CalneVo.Interview.Data.Entities;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Bookmark : ITrackable, IMergeable
    {
        public int BookmarkID { get; set; }
        public int RecordingID { get; set; }
        public Recording Recording { get; set; }
        public int? CreatedByID { get; set; }
        public User CreatedBy { get; set; }
        public long MediaTime { get; set; }
        public string Description { get; set; }
        public System.DateTime CreatedOn { get; set; }
        /// <summary>
        /// BookmarkMap ignores CanDelete and CanEdit, so they exist only on the object and are
        /// never stored in the Bookmarks table.
        /// </summary>
        public bool CanDelete { get; set; }
        public bool CanEdit { get; set; }
        public TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
