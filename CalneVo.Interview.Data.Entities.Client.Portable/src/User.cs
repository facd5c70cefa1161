/*
 * Client-side user entity carrying identity, account flags, permission flags, selection state, and
 * change-tracking collections of related bookmarks, exports, media files, recordings and roles.
 * Scalar setters store a value and raise a property-change notification only when it differs from
 * the stored one. The setters for the recording, created-media-file and role collections first
 * make this user the collection's Parent, even when the same collection is reassigned. Identity is
 * by Id alone: Equals and GetHashCode use only Id, so two objects with the same Id count as one
 * user in comparisons, dictionary keys and the setters' own change checks.
 */
#region

using System;
using TrackableEntities;
using TrackableEntities.Client;

#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    ///     User model
    /// </summary>
    public class User : EntityBase, IEquatable<User> {
        /// <summary>
        /// The hash is the Id itself (Id 42 hashes to 42), which matches Equals. If Id changes
        /// while the user is in a hash set or is a dictionary key, it stays filed under the old
        /// hash and lookups miss it.
        /// </summary>
        public override int GetHashCode() {
            return Id;
        }

        #region Fields

        private string _EffectiveDomainName;

        /// <summary>
        ///     Effective domain
        /// </summary>
        public string EffectiveDomainName
        {
            get { return _EffectiveDomainName; }
            set
            {
                // Strings compare by value through object.Equals, so setting an identical string,
                // including null onto null, raises no notification.
                if (Equals(value, _EffectiveDomainName)) return;
                _EffectiveDomainName = value;
                NotifyPropertyChanged(() => EffectiveDomainName);
            }
        }

        /// <summary>
        /// The permission flags are stored values only; this class neither derives nor enforces
        /// them, so they hold whatever was assigned when the user was loaded or edited.
        /// </summary>
        private bool _CanAdministrateSystem;

        /// <summary>
        ///     User can administrate system
        /// </summary>
        public bool CanAdministrateSystem
        {
            get { return _CanAdministrateSystem; }
            set
            {
                if (Equals(value, _CanAdministrateSystem)) return;
                _CanAdministrateSystem = value;
                NotifyPropertyChanged(() => CanAdministrateSystem);
            }
        }

        private bool _CanConfigureSystem;

        /// <summary>
        ///     User can configure system
        /// </summary>
        public bool CanConfigureSystem
        {
            get { return _CanConfigureSystem; }
            set
            {
                if (Equals(value, _CanConfigureSystem)) return;
                _CanConfigureSystem = value;
                NotifyPropertyChanged(() => CanConfigureSystem);
            }
        }

        private bool _CanDeleteRecordings;

        /// <summary>
        ///     User can delete recordings
        /// </summary>
        public bool CanDeleteRecordings
        {
            get { return _CanDeleteRecordings; }
            set
            {
                if (Equals(value, _CanDeleteRecordings)) return;
                _CanDeleteRecordings = value;
                NotifyPropertyChanged(() => CanDeleteRecordings);
            }
        }

        private bool _CanClaimRecordings;

        /// <summary>
        ///     User can claim recordings
        /// </summary>
        public bool CanClaimRecordings
        {
            get { return _CanClaimRecordings; }
            set
            {
                if (Equals(value, _CanClaimRecordings)) return;
                _CanClaimRecordings = value;
                NotifyPropertyChanged(() => CanClaimRecordings);
            }
        }

        private bool _CanStartStopWebRecording;

        /// <summary>
        ///     User can start and stop web recording
        /// </summary>
        public bool CanStartStopWebRecording
        {
            get { return _CanStartStopWebRecording; }
            set
            {
                if (Equals(value, _CanStartStopWebRecording)) return;
                _CanStartStopWebRecording = value;
                NotifyPropertyChanged(() => CanStartStopWebRecording);
            }
        }

        /// <summary>
        /// Nullable, so the selection has three states: true, false, or null for not set.
        /// </summary>
        private bool? _IsSelected;

        /// <summary>
        ///     Value is assigned
        /// </summary>
        public bool? IsSelected
        {
            get { return _IsSelected; }
            set
            {
                // object.Equals treats null and null as equal, so clearing a selection that is
                // already cleared is silent.
                if (Equals(value, _IsSelected)) return;
                _IsSelected = value;
                NotifyPropertyChanged(() => IsSelected);
            }
        }

        private bool? _IsSelectedInitial;

        /// <summary>
        ///     Value is assigned (initial db state)
        /// </summary>
        public bool? IsSelectedInitial
        {
            get { return _IsSelectedInitial; }
            set
            {
                if (Equals(value, _IsSelectedInitial)) return;
                _IsSelectedInitial = value;
                NotifyPropertyChanged(() => IsSelectedInitial);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new user with empty collections
        /// </summary>
        public User() {
            // Assigning through the properties rather than the fields runs each setter. As a
            // result, Recordings, SharedRecordings, CreatedRecordings and Roles get this user as
            // Parent, and each assignment raises a property-change notification.
            Bookmarks = new ChangeTrackingCollection<Bookmark>();
            Exports = new ChangeTrackingCollection<Export>();
            MediaFiles = new ChangeTrackingCollection<MediaFile>();
            Recordings = new ChangeTrackingCollection<Recording>();
            SharedRecordings = new ChangeTrackingCollection<Recording>();
            CreatedRecordings = new ChangeTrackingCollection<Recording>();
            Roles = new ChangeTrackingCollection<Role>();
        }

        #endregion

        #region Tracked Properties

        private int _Id;

        /// <summary>
        ///     Get or set user ID
        /// </summary>
        public int Id
        {
            get { return _Id; }
            set
            {
                // Id drives equality and the hash code. A User still at the default Id of 0 equals
                // every other User at 0 until real Ids are assigned.
                if (Equals(value, _Id)) return;
                _Id = value;
                NotifyPropertyChanged(() => Id);
            }
        }

        private string _DomainName;

        /// <summary>
        ///     Get or set domain name
        /// </summary>
        public string DomainName
        {
            get { return _DomainName; }
            set
            {
                if (Equals(value, _DomainName)) return;
                _DomainName = value;
                NotifyPropertyChanged(() => DomainName);
            }
        }

        private string _SID;

        /// <summary>
        ///     Get or set SID for domain user
        /// </summary>
        public string SID
        {
            get { return _SID; }
            set
            {
                if (Equals(value, _SID)) return;
                _SID = value;
                NotifyPropertyChanged(() => SID);
            }
        }

        private string _UserName;

        /// <summary>
        ///     Get or set user name
        /// </summary>
        public string UserName
        {
            get { return _UserName; }
            set
            {
                if (Equals(value, _UserName)) return;
                _UserName = value;
                NotifyPropertyChanged(() => UserName);
            }
        }

        private bool _Disabled;

        /// <summary>
        ///     Get or set value indicating whether user is disabled
        /// </summary>
        public bool Disabled
        {
            get { return _Disabled; }
            set
            {
                if (Equals(value, _Disabled)) return;
                _Disabled = value;
                NotifyPropertyChanged(() => Disabled);
            }
        }

        private bool _SystemAccount;

        /// <summary>
        ///     Get or sets the value indicating whether this User is a System Account
        /// </summary>
        public bool SystemAccount
        {
            get { return _SystemAccount; }
            set
            {
                if (Equals(value, _SystemAccount)) return;
                _SystemAccount = value;
                NotifyPropertyChanged(() => SystemAccount);
            }
        }

        private bool _AnonymousUser;

        /// <summary>
        ///     Get or set value indicating whether user is anonymous
        /// </summary>
        public bool AnonymousUser
        {
            get { return _AnonymousUser; }
            set
            {
                if (Equals(value, _AnonymousUser)) return;
                _AnonymousUser = value;
                NotifyPropertyChanged(() => AnonymousUser);
            }
        }

        private ChangeTrackingCollection<Bookmark> _Bookmarks;

        /// <summary>
        ///     Gets or sets bookmarks
        /// </summary>
        public ChangeTrackingCollection<Bookmark> Bookmarks
        {
            get { return _Bookmarks; }
            set
            {
                // Bookmarks, Exports and MediaFiles are stored without setting Parent, unlike the
                // recording, created-media-file and role collections.
                if (Equals(value, _Bookmarks)) return;
                _Bookmarks = value;
                NotifyPropertyChanged(() => Bookmarks);
            }
        }

        private ChangeTrackingCollection<Export> _Exports;

        /// <summary>
        ///     Gets or sets exports
        /// </summary>
        public ChangeTrackingCollection<Export> Exports
        {
            get { return _Exports; }
            set
            {
                if (Equals(value, _Exports)) return;
                _Exports = value;
                NotifyPropertyChanged(() => Exports);
            }
        }

        private ChangeTrackingCollection<MediaFile> _MediaFiles;

        /// <summary>
        ///     Gets or sets media files
        /// </summary>
        public ChangeTrackingCollection<MediaFile> MediaFiles
        {
            get { return _MediaFiles; }
            set
            {
                if (Equals(value, _MediaFiles)) return;
                _MediaFiles = value;
                NotifyPropertyChanged(() => MediaFiles);
            }
        }

        private ChangeTrackingCollection<Recording> _Recordings;

        /// <summary>
        ///     Gets or sets recordings
        /// </summary>
        public ChangeTrackingCollection<Recording> Recordings
        {
            get { return _Recordings; }
            set
            {
                // Parent is set before the equality check, so reassigning the collection already
                // held still points its Parent at this user. The check only skips the store and
                // the notification.
                if (value != null) value.Parent = this;
                if (Equals(value, _Recordings)) return;
                _Recordings = value;
                NotifyPropertyChanged(() => Recordings);
            }
        }

        private ChangeTrackingCollection<Recording> _SharedRecordings;

        /// <summary>
        ///     Get or sets SharedRecordings
        /// </summary>
        public ChangeTrackingCollection<Recording> SharedRecordings
        {
            get { return _SharedRecordings; }
            set
            {
                // Shared, created and owned recordings are three separate collections of Recording
                // objects. Nothing here stops one recording from appearing in more than one of
                // them.
                if (value != null) value.Parent = this;
                if (Equals(value, _SharedRecordings)) return;
                _SharedRecordings = value;
                NotifyPropertyChanged(() => SharedRecordings);
            }
        }

        private ChangeTrackingCollection<Recording> _CreatedRecordings;

        /// <summary>
        /// Parented and notified in the same order as Recordings: Parent first, then the early
        /// return for an unchanged collection.
        /// </summary>
        public ChangeTrackingCollection<Recording> CreatedRecordings
        {
            get { return _CreatedRecordings; }
            set
            {
                if (value != null) value.Parent = this;
                if (Equals(value, _CreatedRecordings)) return;
                _CreatedRecordings = value;
                NotifyPropertyChanged(() => CreatedRecordings);
            }
        }

        private ChangeTrackingCollection<MediaFile> _CreatedMediaFiles;

        /// <summary>
        ///     Gets or sets created media files
        /// </summary>
        public ChangeTrackingCollection<MediaFile> CreatedMediaFiles
        {
            get { return _CreatedMediaFiles; }
            set
            {
                // Unlike MediaFiles, this media-file collection is parented to the user.
                if (value != null) value.Parent = this;
                if (Equals(value, _CreatedMediaFiles)) return;
                _CreatedMediaFiles = value;
                NotifyPropertyChanged(() => CreatedMediaFiles);
            }
        }

        private ChangeTrackingCollection<Role> _Roles;

        /// <summary>
        ///     Gets or sets roles
        /// </summary>
        public ChangeTrackingCollection<Role> Roles
        {
            get { return _Roles; }
            set
            {
                if (value != null) value.Parent = this;
                if (Equals(value, _Roles)) return;
                _Roles = value;
                NotifyPropertyChanged(() => Roles);
            }
        }

        #endregion

        #region IEquatable<User> Members
        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(User other) {
            // Null is never equal to a user. Since == is not overloaded for User, this is a
            // reference check against null.
            if (other == null) return false;
            // This is a shortcut only; the Id comparison below would give the same answer for the
            // same object.
            if (ReferenceEquals(this, other)) return true;
            // Only Id is compared, so a user with Id 5 named "a" equals one with Id 5 named "b".
            // Setters elsewhere, such as a CreatedBy reference, therefore treat swapping one for
            // the other as no change.
            return Id == other.Id;
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">A System.Object to compare with the current System.Object.</param>
        public override bool Equals(object obj) {
            // The as-cast yields null for null or for any object that is not a User, so both cases
            // return false before the Id comparison.
            User other = obj as User;
            return other != null && Equals(other);
        }
        #endregion
    }
}
