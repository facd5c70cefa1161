/*
 * Holds one export of a recording as a change-notifying client entity: its keys, the creation
 * time, the media type, a status, the exported items, and references to the recording and the
 * creating user. Each setter compares the new value with the stored one through object.Equals,
 * returns early when they match, and otherwise stores the value and raises a property-changed
 * notification through the TrackableEntities base class. The constructor creates the items
 * collection, so it is non-null until a caller assigns null. Setting Recording or CreatedBy also
 * rebuilds a private one-item change-tracking collection that holds the referenced entity.
 */
using System;
using System.Linq.Expressions;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class Export : EntityBase
    {
        #region Fields
        private int _ExportID;
        private int _RecordingID;
        private int _CreatedByID;
        private DateTime _CreatedOn;
        private ExportMediaType _ExportMediaType;
        /// <summary>
        /// Backs the Status property, whose name differs from this field's; a new export therefore
        /// reads InProgress until Status is assigned.
        /// </summary>
        private ExportStatus _ExportStatus = ExportStatus.InProgress;
        private ChangeTrackingCollection<ExportItem> _ExportItems;
        private Recording _Recording;
        private User _CreatedBy;
        #endregion
        #region FK Properties
        #endregion
        #region Persistent Properties
        #region ExportID

        public int ExportID
        {
            get { return _ExportID; }
            set
            {
                // Both ints are boxed and compared by value, so assigning the current ID again
                // returns here without a notification; every setter in this class uses the same
                // guard.
                if (Equals(value, _ExportID)) return;
                _ExportID = value;
                NotifyPropertyChanged(() => ExportID);
            }
        }
        #endregion   
        #region RecordingID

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
        #region CreatedByID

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
        #endregion   
        #region CreatedOn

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
        #endregion   
                
        #region ExportMediaType

        public ExportMediaType ExportMediaType
        {
            get { return _ExportMediaType; }
            set
            {
                if (Equals(value, _ExportMediaType)) return;
                _ExportMediaType = value;
                NotifyPropertyChanged(() => ExportMediaType);
            }
        }
        #endregion
   
        #endregion

        #region Navigation Properties

        /// <summary>
        /// Initializes new instance of Export class.
        /// </summary>
        public Export()
        {
            // Assigned through the setter rather than the field, so the empty collection also
            // raises a notification; the guard passes because the field is still null at this
            // point.
            ExportItems = new ChangeTrackingCollection<ExportItem>();
        }
        #region ExportItems

        public ChangeTrackingCollection<ExportItem> ExportItems
        {
            get{ return _ExportItems; }
            set
            {
                if (Equals(value, _ExportItems)) return;
                _ExportItems = value;
                NotifyPropertyChanged(() => ExportItems);
            }
        }
        #endregion
                
        #region Recording

        public Recording Recording
        {
            get { return _Recording; }
            set
            {
                if (Equals(value, _Recording)) return;
                _Recording = value;
                // A fresh one-item collection is built on each change of Recording, so the
                // referenced entity is held in a change-tracking collection owned by this export;
                // assigning null drops the tracker instead. Because the guard above returns on the
                // same instance, reassigning the same recording keeps the existing tracker.
                RecordingChangeTracker = _Recording != null 
                    ? new ChangeTrackingCollection<Recording> { _Recording } 
                    : null;
                NotifyPropertyChanged(() => Recording);
            }
        }
        /// <summary>
        /// Private holder written only by the Recording setter.
        /// </summary>
        ChangeTrackingCollection<Recording> RecordingChangeTracker { get; set; }
        #endregion
                
        #region CreatedBy

        public User CreatedBy
        {
            get { return _CreatedBy; }
            set
            {
                if (Equals(value, _CreatedBy)) return;
                _CreatedBy = value;
                // Same pattern as Recording: each new creating user gets its own one-item tracker,
                // and clearing CreatedBy sets the tracker to null.
                CreatedByChangeTracker = _CreatedBy != null 
                    ? new ChangeTrackingCollection<User> { _CreatedBy } 
                    : null;
                NotifyPropertyChanged(() => CreatedBy);
            }
        }

        public ExportStatus Status { 
            get
            {
                return _ExportStatus;
            }
            set
            {
                // Enum values compare by value after boxing, so setting the same status twice
                // raises only one notification.
                if (Equals(value, _ExportStatus)) return;
                _ExportStatus = value;
                NotifyPropertyChanged(() => Status);
            }
        }

        /// <summary>
        /// Declared after Status but written only by the CreatedBy setter.
        /// </summary>
        ChangeTrackingCollection<User> CreatedByChangeTracker { get; set; }
        #endregion
        

        #endregion
    }
}
