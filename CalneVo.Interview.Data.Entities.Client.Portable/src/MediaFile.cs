using System;
using TrackableEntities.Client;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    /// <summary>
    /// Media file model
    /// </summary>
    public class MediaFile : EntityBase
    {
        /// <summary>
        /// MediaFile compares by reference, because it does not override Equals, unlike User.
        /// </summary>
        private int _Id;
        public int Id
        {
            get { return _Id; }
            set
            {
                if (Equals(value, _Id)) return;
                _Id = value;
                NotifyPropertyChanged(() => Id);
            }
        }

        private MediaFileType _MediaFileType;
        public MediaFileType MediaFileType
        {
            get { return _MediaFileType; }
            set
            {
                if(Equals(value, _MediaFileType)) return;
                _MediaFileType = value;
                NotifyPropertyChanged(() => MediaFileType);
            }
        }

        /// <summary>
        /// CreatedByID is nullable here, unlike Bookmark.CreatedByID, so a media file can have no
        /// creator.
        /// </summary>
        private int? _CreatedByID;
        /// <summary>
        /// Gets or sets user ID that created this media file
        /// </summary>
        public int? CreatedByID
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
        /// Gets or sets creation date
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

        /// <summary>
        /// Uri equality compares the URI values, so assigning an equal but separate Uri instance
        /// raises no notification.
        /// </summary>
        private Uri _FileURI;
        /// <summary>
        /// Gets or sets the Playback Uri
        /// </summary>
        public Uri FileURI
        {
            get { return _FileURI; }
            set
            {
                if (Equals(value, _FileURI)) return;
                _FileURI = value;
                NotifyPropertyChanged(() => FileURI);
            }
        }

        private int _RecordingID;
        /// <summary>
        /// Gets or sets recording ID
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

        /// <summary>
        /// The referenced Recording is wrapped in a single-item tracking collection, the same as in
        /// Bookmark.
        /// </summary>
        private Recording _Recording;
        /// <summary>
        /// Gets or sets reference navigation property
        /// </summary>
        public Recording Recording
        {
            get { return _Recording; }
            set
            {
                if (Equals(value, _Recording)) return;
                _Recording = value;
                // The tracker is rebuilt on each new reference and set to null when the reference
                // is removed, so it always matches _Recording.
                RecordingChangeTracker = _Recording != null
                    ? new ChangeTrackingCollection<Recording> { _Recording }
                    : null;
                NotifyPropertyChanged(() => Recording);
            }
        }
        /// <summary>
        /// Gets change tracking collection for navigation properties
        /// </summary>
        private ChangeTrackingCollection<Recording> RecordingChangeTracker { get; set; }

        private User _CreatedBy;
        /// <summary>
        /// Gets or sets reference navigation property
        /// </summary>
        public User CreatedBy
        {
            get { return _CreatedBy; }
            set
            {
                // Because User.Equals compares Id, a different User instance with the same Id is
                // not stored and no change is recorded.
                if (Equals(value, _CreatedBy)) return;
                _CreatedBy = value;
                // This wraps CreatedBy in a one-item tracker the same way as Recording, so the
                // creating user is change-tracked too.
                CreatedByChangeTracker = _CreatedBy != null
                    ? new ChangeTrackingCollection<User> { _CreatedBy }
                    : null;
                NotifyPropertyChanged(() => CreatedBy);
            }
        }
        /// <summary>
        /// Gets change tracking collection for navigation properties
        /// </summary>
        private ChangeTrackingCollection<User> CreatedByChangeTracker { get; set; }
    }
}
