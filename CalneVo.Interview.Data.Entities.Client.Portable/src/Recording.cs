/*
 * Represents one recording on the client: its keys, case details, recording date and duration,
 * file names, status and type, a set of per-recording capability flags, the last burn, export and
 * upload times, and its related bookmarks, exports, media files, owner, recording user and
 * permitted users. Every setter guards with object.Equals and raises a property-changed
 * notification only when the value really changes. The constructor creates the four collections
 * through their setters, and the PermittedUsers setter records this recording as the collection's
 * Parent. Owner and RecordedBy are each mirrored into a private one-item change-tracking
 * collection, and RowVersion keeps a byte array in a private auto-property.
 */
using System;
using System.Linq.Expressions;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class Recording : EntityBase
    {
        #region Fields
        /// <summary>
        /// Backs RecorderId, the only property in the FK region; there is no Recorder navigation
        /// property, so the link to a recorder is this key alone.
        /// </summary>
        private int _RecorderId;
        /// <summary>
        /// The Can and Is flags are plain booleans that start false; nothing in this class derives
        /// or checks them, so they hold whatever value was last assigned.
        /// </summary>
        private bool _CanDelete;
        private bool _CanTakeOwnership;
        private bool _CanAssignOwnership;
        private bool _CanShare;
        private bool _CanEdit;
        private bool _CanPlay;
        private bool _CanExport;
        private bool _CanBookmark;
        private bool _IsShared;
        private bool _IsAnonymous;
        private bool _IsRemotePlayable;
        private bool _IsRemuxable;
        /// <summary>
        /// The three nullable dates start null; their fields use lower-case names, but the
        /// properties follow the same guard-and-notify pattern as the rest.
        /// </summary>
        private DateTime? _lastBurnedDate;
        private DateTime? _lastExportedDate;
        private DateTime? _lastUploadedDate;
        private int _RecordingID;
        private string _CaseNumber;
        private DateTime _DateRecorded;
        /// <summary>
        /// Nullable, so null is a valid stored value, and the setter treats null to null as
        /// unchanged.
        /// </summary>
        private long? _Duration;
        private string _VideoFile;
        private string _Subject;
        private string _Notes;
        private string _Interviewer;
        private string _Room;
        private RecordingStatus _RecordingStatus;
        private RecordingType _RecordingType;
        private string _OriginalRecording;
        private string _AuthenticationCode;
        private int _OwnerID;
        private int _RecordedByID;
        private ChangeTrackingCollection<Bookmark> _Bookmarks;
        private ChangeTrackingCollection<Export> _Exports;
        private ChangeTrackingCollection<MediaFile> _MediaFiles;
        private User _Owner;
        private User _RecordedBy;
        private ChangeTrackingCollection<User> _PermittedUsers;
        #endregion
        #region FK Properties
        #region RecorderId

        public int RecorderId
        {
            get { return _RecorderId; }
            set
            {
                if (Equals(value, _RecorderId)) return;
                _RecorderId = value;
                NotifyPropertyChanged(() => RecorderId);
            }
        }
        #endregion   
        #endregion
        #region Persistent Properties
        #region CanDelete

        public bool CanDelete
        {
            get { return _CanDelete; }
            set
            {
                // Boxed booleans compare by value, so writing the same flag again skips the
                // notification; each capability flag below uses the same guard.
                if (Equals(value, _CanDelete)) return;
                _CanDelete = value;
                NotifyPropertyChanged(() => CanDelete);
            }
        }
        #endregion
   
                
        #region CanTakeOwnership

        public bool CanTakeOwnership
        {
            get { return _CanTakeOwnership; }
            set
            {
                if (Equals(value, _CanTakeOwnership)) return;
                _CanTakeOwnership = value;
                NotifyPropertyChanged(() => CanTakeOwnership);
            }
        }
        #endregion   
                
        #region CanAssignOwnership

        public bool CanAssignOwnership
        {
            get { return _CanAssignOwnership; }
            set
            {
                if (Equals(value, _CanAssignOwnership)) return;
                _CanAssignOwnership = value;
                NotifyPropertyChanged(() => CanAssignOwnership);
            }
        }
        #endregion
   
                
        #region CanShare

        public bool CanShare
        {
            get { return _CanShare; }
            set
            {
                if (Equals(value, _CanShare)) return;
                _CanShare = value;
                NotifyPropertyChanged(() => CanShare);
            }
        }
        #endregion   
                
        #region CanEdit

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
        #endregion
   
                
        #region CanPlay

        public bool CanPlay
        {
            get { return _CanPlay; }
            set
            {
                if (Equals(value, _CanPlay)) return;
                _CanPlay = value;
                NotifyPropertyChanged(() => CanPlay);
            }
        }
        #endregion
   
                
        #region CanExport

        public bool CanExport
        {
            get { return _CanExport; }
            set
            {
                if (Equals(value, _CanExport)) return;
                _CanExport = value;
                NotifyPropertyChanged(() => CanExport);
            }
        }
        #endregion
   
                
        #region CanBookmark

        public bool CanBookmark
        {
            get { return _CanBookmark; }
            set
            {
                if (Equals(value, _CanBookmark)) return;
                _CanBookmark = value;
                NotifyPropertyChanged(() => CanBookmark);
            }
        }
        #endregion
   
                
        #region IsShared

        public bool IsShared
        {
            get { return _IsShared; }
            set
            {
                if (Equals(value, _IsShared)) return;
                _IsShared = value;
                NotifyPropertyChanged(() => IsShared);
            }
        }
        #endregion
   
                
        #region IsAnonymous

        public bool IsAnonymous
        {
            get { return _IsAnonymous; }
            set
            {
                if (Equals(value, _IsAnonymous)) return;
                _IsAnonymous = value;
                NotifyPropertyChanged(() => IsAnonymous);
            }
        }
        #endregion
   
                
        #region IsRemotePlayable

        public bool IsRemotePlayable
        {
            get { return _IsRemotePlayable; }
            set
            {
                if (Equals(value, _IsRemotePlayable)) return;
                _IsRemotePlayable = value;
                NotifyPropertyChanged(() => IsRemotePlayable);
            }
        }
        #endregion
   
                
        #region IsRemuxable

        public bool IsRemuxable
        {
            get { return _IsRemuxable; }
            set
            {
                if (Equals(value, _IsRemuxable)) return;
                _IsRemuxable = value;
                NotifyPropertyChanged(() => IsRemuxable);
            }
        }
        #endregion
   
                
        #region LastBurnedDate

        public DateTime? LastBurnedDate
        {
            get { return _lastBurnedDate; }
            set
            {
                // For DateTime? object.Equals treats two nulls as equal and compares two non-null
                // values with DateTime equality, which looks at ticks only; a value with the same
                // ticks but a different Kind therefore counts as unchanged and raises no
                // notification.
                if (Equals(value, _lastBurnedDate)) return;
                _lastBurnedDate = value;
                NotifyPropertyChanged(() => LastBurnedDate);
            }
        }
        #endregion
   
                
        #region LastExportedDate

        public DateTime? LastExportedDate
        {
            get { return _lastExportedDate; }
            set
            {
                if (Equals(value, _lastExportedDate)) return;
                _lastExportedDate = value;
                NotifyPropertyChanged(() => LastExportedDate);
            }
        }
        #endregion
   
                
        #region LastUploadedDate

        public DateTime? LastUploadedDate
        {
            get { return _lastUploadedDate; }
            set
            {
                if (Equals(value, _lastUploadedDate)) return;
                _lastUploadedDate = value;
                NotifyPropertyChanged(() => LastUploadedDate);
            }
        }
        #endregion
        #endregion

        #region Navigation Properties

        /// <summary>
        /// Initializes new instance of Recording class.
        /// </summary>
        public Recording()
        {
            // All four collections are assigned through their setters; only PermittedUsers goes on
            // to set its Parent to this recording, while Bookmarks, Exports and MediaFiles are
            // only stored and notified.
            Bookmarks = new ChangeTrackingCollection<Bookmark>();
            Exports = new ChangeTrackingCollection<Export>();
            MediaFiles = new ChangeTrackingCollection<MediaFile>();
            PermittedUsers = new ChangeTrackingCollection<User>();
        }
        #region RecordingID

        /// <summary>
        /// RecordingID is a scalar key even though it is declared after the constructor in the
        /// navigation region.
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
        #endregion  
                  
        #region CaseNumber

        public string CaseNumber
        {
            get { return _CaseNumber; }
            set
            {
                if (Equals(value, _CaseNumber)) return;
                _CaseNumber = value;
                NotifyPropertyChanged(() => CaseNumber);
            }
        }
        #endregion   
                
        #region DateRecorded

        /// <summary>
        /// Non-nullable, so a new recording reads DateTime.MinValue here until a date is assigned.
        /// </summary>
        public DateTime DateRecorded
        {
            get { return _DateRecorded; }
            set
            {
                if (Equals(value, _DateRecorded)) return;
                _DateRecorded = value;
                NotifyPropertyChanged(() => DateRecorded);
            }
        }
        #endregion
   
                
        #region Duration

        public long? Duration
        {
            get { return _Duration; }
            set
            {
                if (Equals(value, _Duration)) return;
                _Duration = value;
                NotifyPropertyChanged(() => Duration);
            }
        }
        #endregion   
                
        #region VideoFile

        public string VideoFile
        {
            get { return _VideoFile; }
            set
            {
                if (Equals(value, _VideoFile)) return;
                _VideoFile = value;
                NotifyPropertyChanged(() => VideoFile);
            }
        }
        #endregion   
                
        #region Subject

        public string Subject
        {
            get { return _Subject; }
            set
            {
                if (Equals(value, _Subject)) return;
                _Subject = value;
                NotifyPropertyChanged(() => Subject);
            }
        }
        #endregion   
                
        #region Notes

        public string Notes
        {
            get { return _Notes; }
            set
            {
                if (Equals(value, _Notes)) return;
                _Notes = value;
                NotifyPropertyChanged(() => Notes);
            }
        }
        #endregion   
                
        #region Interviewer

        public string Interviewer
        {
            get { return _Interviewer; }
            set
            {
                if (Equals(value, _Interviewer)) return;
                _Interviewer = value;
                NotifyPropertyChanged(() => Interviewer);
            }
        }
        #endregion   
                
        #region Room

        public string Room
        {
            get { return _Room; }
            set
            {
                if (Equals(value, _Room)) return;
                _Room = value;
                NotifyPropertyChanged(() => Room);
            }
        }
        #endregion   
                
        #region RecordingStatus

        /// <summary>
        /// Enum properties compare by underlying value after boxing, so reassigning the current
        /// status or type raises nothing.
        /// </summary>
        public RecordingStatus RecordingStatus
        {
            get { return _RecordingStatus; }
            set
            {
                if (Equals(value, _RecordingStatus)) return;
                _RecordingStatus = value;
                NotifyPropertyChanged(() => RecordingStatus);
            }
        }
        #endregion   
                
        #region RecordingType

        public RecordingType RecordingType
        {
            get { return _RecordingType; }
            set
            {
                if (Equals(value, _RecordingType)) return;
                _RecordingType = value;
                NotifyPropertyChanged(() => RecordingType);
            }
        }
        #endregion   
                
        #region OriginalRecording

        public string OriginalRecording
        {
            get { return _OriginalRecording; }
            set
            {
                if (Equals(value, _OriginalRecording)) return;
                _OriginalRecording = value;
                NotifyPropertyChanged(() => OriginalRecording);
            }
        }
        #endregion   
                
        #region AuthenticationCode

        public string AuthenticationCode
        {
            get { return _AuthenticationCode; }
            set
            {
                if (Equals(value, _AuthenticationCode)) return;
                _AuthenticationCode = value;
                NotifyPropertyChanged(() => AuthenticationCode);
            }
        }
        #endregion   
                  
        #region OwnerID

        /// <summary>
        /// OwnerID and RecordedByID are stored separately from the Owner and RecordedBy references;
        /// setting the key does not change the reference, and setting the reference does not change
        /// the key.
        /// </summary>
        public int OwnerID
        {
            get { return _OwnerID; }
            set
            {
                if (Equals(value, _OwnerID)) return;
                _OwnerID = value;
                NotifyPropertyChanged(() => OwnerID);
            }
        }
        #endregion  
                  
        #region RecordedByID

        public int RecordedByID
        {
            get { return _RecordedByID; }
            set
            {
                if (Equals(value, _RecordedByID)) return;
                _RecordedByID = value;
                NotifyPropertyChanged(() => RecordedByID);
            }
        }
        #endregion        
        #region Bookmarks

        public ChangeTrackingCollection<Bookmark> Bookmarks
        {
            get{ return _Bookmarks; }
            set
            {
                // Unlike PermittedUsers, this setter does not set Parent on the assigned
                // collection, and the same holds for Exports and MediaFiles.
                if (Equals(value, _Bookmarks)) return;
                _Bookmarks = value;
                NotifyPropertyChanged(() => Bookmarks);
            }
        }
        #endregion
                
        #region Exports

        public ChangeTrackingCollection<Export> Exports
        {
            get{ return _Exports; }
            set
            {
                if (Equals(value, _Exports)) return;
                _Exports = value;
                NotifyPropertyChanged(() => Exports);
            }
        }
        #endregion
                
        #region MediaFiles

        public ChangeTrackingCollection<MediaFile> MediaFiles
        {
            get{ return _MediaFiles; }
            set
            {
                if (Equals(value, _MediaFiles)) return;
                _MediaFiles = value;
                NotifyPropertyChanged(() => MediaFiles);
            }
        }
        #endregion
                
        #region Owner

        public User Owner
        {
            get { return _Owner; }
            set
            {
                if (Equals(value, _Owner)) return;
                _Owner = value;
                // Each new Owner gets a fresh one-item tracker, and clearing Owner sets the
                // tracker to null; reassigning the same user returns at the guard and keeps the
                // current tracker.
                OwnerChangeTracker = _Owner != null 
                    ? new ChangeTrackingCollection<User> { _Owner } 
                    : null;
                NotifyPropertyChanged(() => Owner);
            }
        }
        /// <summary>
        /// Private holder written only by the Owner setter.
        /// </summary>
        ChangeTrackingCollection<User> OwnerChangeTracker { get; set; }
        #endregion
                
        #region RecordedBy

        public User RecordedBy
        {
            get { return _RecordedBy; }
            set
            {
                if (Equals(value, _RecordedBy)) return;
                _RecordedBy = value;
                // Same pattern as Owner: a new recording user gets its own one-item tracker, and
                // null clears it.
                RecordedByChangeTracker = _RecordedBy != null 
                    ? new ChangeTrackingCollection<User> { _RecordedBy } 
                    : null;
                NotifyPropertyChanged(() => RecordedBy);
            }
        }
        /// <summary>
        /// Private holder written only by the RecordedBy setter.
        /// </summary>
        ChangeTrackingCollection<User> RecordedByChangeTracker { get; set; }
        #endregion
                
        #region PermittedUsers

        public ChangeTrackingCollection<User> PermittedUsers
        {
            get{ return _PermittedUsers; }
            set
            {
                // Parent is set before the equality check, so reassigning the same collection
                // still records this recording as its parent even though no notification follows.
                // A null value skips this step and, if a collection was held, replaces it with
                // null and notifies.
                if(value != null)
                {
                    value.Parent = this;
                }
                if (Equals(value, _PermittedUsers)) return;
                _PermittedUsers = value;
                NotifyPropertyChanged(() => PermittedUsers);
            }
        }
        #endregion
        

        #endregion
        #region Original values

        /// <summary>
        /// Gets or sets the row version of the entity.
        /// </summary>
        public byte[] RowVersion { get { return _RowVersion; } set
        {
            // For byte arrays object.Equals compares references, not contents: a new array with
            // identical bytes still counts as a change and raises a notification, while only the
            // same array instance, or null to null, returns early.
            if(object.Equals(value, _RowVersion)) return;
            _RowVersion = value;
            NotifyPropertyChanged(() => RowVersion);
            }
        } 
        /// <summary>
        /// Gets or sets the hidden row version property.
        /// </summary>
        byte[] _RowVersion { get; set; }
                
        #endregion
    }
}
