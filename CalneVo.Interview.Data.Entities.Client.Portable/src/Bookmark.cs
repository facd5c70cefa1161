/*
 * Client-side bookmark entity that marks a media time within a recording, records who created it
 * and when, and carries flags for whether it may be edited or deleted. Every property setter
 * follows one pattern: it compares the new value with the stored one and returns early if they are
 * equal, otherwise it stores the value and raises a property-change notification through the
 * EntityBase base class. The two reference properties, Recording and CreatedBy, also rebuild a
 * private one-item change-tracking collection around the new object, or set that collection to
 * null when the reference is cleared.
 */
#region

using System;
using System.Runtime.Serialization.Json;
using TrackableEntities.Client;

#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    /// <summary>
    ///     Bookmark model class
    /// </summary>
    public class Bookmark : EntityBase
    {
        /// <summary>
        ///     Gets or sets bookmark ID
        /// </summary>
        private int _BookmarkID;

        public int BookmarkID
        {
            get { return _BookmarkID; }
            set
            {
                // This Equals is the static object.Equals on boxed values, so assigning an
                // unchanged value raises no notification and leaves the entity's tracking
                // untouched.
                if (Equals(value, _BookmarkID)) return;
                _BookmarkID = value;
                // The lambda names the property by expression rather than by string, so renaming
                // BookmarkID keeps the notification's property name in step.
                NotifyPropertyChanged(() => BookmarkID);
            }
        }

        private int _RecordingID;

        /// <summary>
        ///     Gets or sets recording ID
        /// </summary>
        public int RecordingID
        {
            get { return _RecordingID; }
            set
            {
                if (Equals(value, _RecordingID)) return;
                _RecordingID = value;
                NotifyPropertyChanged(() => RecordingID);
            }
        }

        private long _MediaTime;

        /// <summary>
        ///     Gets or sets media time
        /// </summary>
        public long MediaTime
        {
            get { return _MediaTime; }
            set
            {
                if (Equals(value, _MediaTime)) return;
                _MediaTime = value;
                NotifyPropertyChanged(() => MediaTime);
            }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set
            {
                if (Equals(value, _Description)) return;
                _Description = value;
                NotifyPropertyChanged(() => Description);
            }
        }

        private int _CreatedByID;

        /// <summary>
        ///     Gets or sets user ID that created this bookmark
        /// </summary>
        public int CreatedByID
        {
            get { return _CreatedByID; }
            set
            {
                if (Equals(value, _CreatedByID)) return;
                _CreatedByID = value;
                NotifyPropertyChanged(() => CreatedByID);
            }
        }

        private DateTime _CreatedOn;

        /// <summary>
        ///     Gets or sets creation date
        /// </summary>
        public DateTime CreatedOn
        {
            get { return _CreatedOn; }
            set
            {
                if (Equals(value, _CreatedOn)) return;
                _CreatedOn = value;
                NotifyPropertyChanged(() => CreatedOn);
            }
        }

        private Recording _Recording;

        /// <summary>
        ///     Gets or sets reference navigation property
        /// </summary>
        public Recording Recording
        {
            get { return _Recording; }
            set
            {
                if (Equals(value, _Recording)) return;
                _Recording = value;
                // The tracker is replaced before the notification, so listeners already see the
                // new collection. Assigning null drops the tracker instead of leaving one wrapped
                // around the old recording.
                RecordingChangeTracker = _Recording != null
                    ? new ChangeTrackingCollection<Recording> {
                        _Recording
                    }
                    : null;
                NotifyPropertyChanged(() => Recording);
            }
        }

        /// <summary>
        ///     Gets change tracking collection for navigation properties
        /// </summary>
        private ChangeTrackingCollection<Recording> RecordingChangeTracker { get; set; }

        private User _CreatedBy;

        /// <summary>
        ///     Gets or sets reference navigation property
        /// </summary>
        public User CreatedBy
        {
            get { return _CreatedBy; }
            set
            {
                // User compares by Id, so assigning a different User object with the same Id (say
                // both Id 7) returns here. The old object stays, no tracker is rebuilt, and no
                // notification is raised.
                if (Equals(value, _CreatedBy)) return;
                _CreatedBy = value;
                CreatedByChangeTracker = _CreatedBy != null
                    ? new ChangeTrackingCollection<User> {
                        _CreatedBy
                    }
                    : null;
                NotifyPropertyChanged(() => CreatedBy);
            }
        }

        /// <summary>
        ///     Gets change tracking collection for navigation properties
        /// </summary>
        private ChangeTrackingCollection<User> CreatedByChangeTracker { get; set; }

        private bool _CanDelete;
        /// <summary>
        /// CanDelete and CanEdit are plain flags that are stored and notified like any other
        /// property; nothing in this class computes them.
        /// </summary>
        public bool CanDelete
        {
            get { return _CanDelete; }
            set
            {
                if (Equals(value, _CanDelete)) return;
                _CanDelete = value;
                NotifyPropertyChanged(() => CanDelete);
            }
        }

        private bool _CanEdit;
        public bool CanEdit
        {
            get { return _CanEdit; }
            set
            {
                if (Equals(value, _CanEdit)) return;
                _CanEdit = value;
                NotifyPropertyChanged(() => CanEdit);
            }
        }
    }
}
