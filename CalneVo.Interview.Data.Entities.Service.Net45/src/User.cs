/*
 * A user account with domain, SID and name, disabled and system flags, its roles, and the
 * recordings, media files, bookmarks and exports linked to it. The constructor creates all seven
 * lists, so a new User never has a null collection. Bookmarks, Exports and CreatedMediaFiles are
 * the inverse ends of the links configured in BookmarkMap, ExportMap and MediaFileMap.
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
    public class User : ITrackable, IMergeable
    {
        public User()
        {
            this.Recordings = new List<Recording>();
            this.Roles = new List<Role>();
            this.SharedRecordings = new List<Recording>();
            this.CreatedRecordings = new List<Recording>();
            this.CreatedMediaFiles = new List<MediaFile>();
            this.Bookmarks = new List<Bookmark>();
            this.Exports = new List<Export>();
        }

        public int Id { get; set; }
        public string DomainName { get; set; }
        public string SID { get; set; }
        public string UserName { get; set; }
        public bool Disabled { get; set; }
        public bool SystemAccount { get; set; }
        public List<Recording> Recordings { get; set; }
        /// <summary>
        /// Roles pairs with Role.Users. Both lists start empty, so either side can be filled first.
        /// </summary>
        public List<Role> Roles { get; set; }
        public List<Recording> SharedRecordings { get; set; }
        public List<Recording> CreatedRecordings { get; set; }
        public List<MediaFile> CreatedMediaFiles { get; set; }
        public List<Bookmark> Bookmarks { get; set; }
        public List<Export> Exports { get; set; }
        /// <summary>
        /// These Can flags are plain booleans. Nothing here derives them from Roles, so they hold
        /// only what was assigned.
        /// </summary>
        public bool CanConfigureSystem { get; set; }
        public bool CanAdministrateSystem { get; set; }
        public bool CanDeleteRecordings { get; set; }
        public bool CanClaimRecordings { get; set; }
        public bool CanStartStopWebRecording { get; set; }
        public bool AnonymousUser { get; set; }
        public string EffectiveDomainName { get; set; }

        public TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }

    }
}
