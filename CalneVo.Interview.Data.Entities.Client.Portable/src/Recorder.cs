/*
 * Carries the state of one recorder: identity and owner keys, privacy flags, the current recording
 * and its timing, location and stream address, status values, bit rate, backing-file limits and
 * host process details. Almost every property is a plain auto-property that raises no change
 * notification, so PropertyChanged listeners hear only about MicrophonesMuted, the one property
 * that goes through NotifyPropertyChanged. There are no navigation properties; the recording and
 * the owner are referenced only by RecordingId and OwnerId.
 */
using System;
using System.Linq.Expressions;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class Recorder : EntityBase
    {
        #region Fields
        /// <summary>
        /// Backs MicrophonesMuted, the only property in the class with an explicit field; a new
        /// recorder starts with the flag false.
        /// </summary>
        private bool _MicrophonesMuted;
        #endregion
        #region FK Properties
        #endregion
        #region Persistent Properties
        #region Id

        /// <summary>
        /// Id, RecordingId and OwnerId are plain ints, so a new recorder reads 0 for each until
        /// they are set.
        /// </summary>
        public int Id
        { get; set; }
        #endregion  
                  
        #region IsPrivate

        public bool IsPrivate
        { get; set; }
        #endregion  
                  
        #region IsAnonymous

        public bool IsAnonymous
        { get; set; }
        #endregion  
                  
        #region RecordingId

        public int RecordingId
        { get; set; }
        #endregion  
                
        #region RecordingStartTime

        /// <summary>
        /// The three nullable times stay null until set, unlike StartTime below, which is a
        /// non-nullable DateTime and reads DateTime.MinValue on a new instance.
        /// </summary>
        public DateTime? RecordingStartTime
        { get; set; }
        #endregion
   
                
        #region AutoStopTime

        public DateTime? AutoStopTime
        { get; set; }
        #endregion
   
                
        #region AutoStopWarningTime

        public DateTime? AutoStopWarningTime
        { get; set; }
        #endregion
   
                  
        #region OwnerId

        public int OwnerId
        { get; set; }
        #endregion  
                
        #region Location

        public string Location
        { get; set; }
        #endregion
   
                
        #region StreamURI

        public string StreamURI
        { get; set; }
        #endregion
   
                
        #region RecorderStatus

        /// <summary>
        /// Writing RecorderStatus or StorageStatus changes the value silently, with no
        /// property-changed notification, because both are auto-properties.
        /// </summary>
        public RecorderStatus RecorderStatus
        { get; set; }
        #endregion
   
                
        #region StartTime

        public DateTime StartTime
        { get; set; }
        #endregion
   
                
        #region CanMuteMicrophones

        public bool CanMuteMicrophones
        { get; set; }
        #endregion
   
                
        #region RecordingBitRate

        public int RecordingBitRate
        { get; set; }
        #endregion
   
                
        #region StorageStatus

        public StorageStatus StorageStatus
        { get; set; }
        #endregion
   
                
        #region ButtonCanStopRecording

        public bool ButtonCanStopRecording
        { get; set; }
        #endregion
   
                  
        #region RecycleCount

        public int RecycleCount
        { get; set; }
        #endregion  
                
        #region AppServiceName

        public string AppServiceName
        { get; set; }
        #endregion
   
                
        #region AppPath

        public string AppPath
        { get; set; }
        #endregion
   
                  
        #region AppProcessID

        public int AppProcessID
        { get; set; }
        #endregion  
                  
        #region BackingFileDuration

        /// <summary>
        /// These three are plain auto-properties with no initializer. They keep the
        /// default of 0 unless a constructor or deserializer sets them.
        /// </summary>
        public int BackingFileDuration
        { get; set; }
        #endregion  
                  
        #region MinBackingFiles

        public int MinBackingFiles
        { get; set; }
        #endregion  
                  
        #region MaxBackingFiles

        public int MaxBackingFiles
        { get; set; }
        #endregion  
                
        #region MicrophonesMuted

        public bool MicrophonesMuted
        {
            get { return _MicrophonesMuted; }
            set
            {
                // The arguments are in the reverse order from the other entity setters, which
                // makes no difference to object.Equals; an unchanged flag returns before any
                // notification is raised.
                if (Equals(_MicrophonesMuted, value)) return;
                _MicrophonesMuted = value;
                NotifyPropertyChanged(() => MicrophonesMuted);
            }
        }
        #endregion
   
        #endregion

        #region Navigation Properties

        /// <summary>
        /// Initializes new instance of Recorder class.
        /// </summary>
        public Recorder()
        {
        }
        #endregion
        #region Original values
        #endregion
    }
}
