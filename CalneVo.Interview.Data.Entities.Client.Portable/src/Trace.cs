/*
 * Holds one trace record as an EntityBase whose every property follows the same setter pattern:
 * compare the new value with the backing field through object.Equals, return early when they
 * match, otherwise store it and raise EntityBase's property-changed notification with the property
 * given as a lambda. Assigning a value equal to the current one therefore leaves listeners unaware
 * of any edit. The class has no methods or shared state beyond these fields, so properties can be
 * set in any order.
 */
using TrackableEntities.Client;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    /// <summary>
    /// Non-nullable members start at their type's default, while the nullable ones and the strings
    /// start at null, so an unset ActivityId can be told apart from any assigned Guid.
    /// </summary>
    public class Trace : EntityBase
    {
        private long _id;
        public long id
        {
            get { return _id; }
            set
            {
                // object.Equals boxes both values and compares them by value, so setting id to the
                // number it already holds returns here without a notification.
                if (object.Equals(value, this._id)) return;
                _id = value;
                // Reached only when the value really changed; the lambda identifies id to
                // EntityBase's notification.
                NotifyPropertyChanged(() => id);
            }
        }

        private string _InstanceName;
        public string InstanceName
        {
            get { return _InstanceName; }
            set
            {
                // For strings object.Equals compares contents, so a different instance with the
                // same characters is treated as unchanged, and null equals only null.
                if (object.Equals(value, this._InstanceName)) return;
                _InstanceName = value;
                NotifyPropertyChanged(() => InstanceName);
            }
        }

        private System.Guid _ProviderId;
        public System.Guid ProviderId
        {
            get { return _ProviderId; }
            set
            {
                if (object.Equals(value, this._ProviderId)) return;
                _ProviderId = value;
                NotifyPropertyChanged(() => ProviderId);
            }
        }

        private string _ProviderName;
        public string ProviderName
        {
            get { return _ProviderName; }
            set
            {
                if (object.Equals(value, this._ProviderName)) return;
                _ProviderName = value;
                NotifyPropertyChanged(() => ProviderName);
            }
        }

        private int _EventId;
        public int EventId
        {
            get { return _EventId; }
            set
            {
                if (object.Equals(value, this._EventId)) return;
                _EventId = value;
                NotifyPropertyChanged(() => EventId);
            }
        }

        private long _EventKeywords;
        public long EventKeywords
        {
            get { return _EventKeywords; }
            set
            {
                if (object.Equals(value, this._EventKeywords)) return;
                _EventKeywords = value;
                NotifyPropertyChanged(() => EventKeywords);
            }
        }

        private int _Level;
        public int Level
        {
            get { return _Level; }
            set
            {
                if (object.Equals(value, this._Level)) return;
                _Level = value;
                NotifyPropertyChanged(() => Level);
            }
        }

        private int _Opcode;
        public int Opcode
        {
            get { return _Opcode; }
            set
            {
                if (object.Equals(value, this._Opcode)) return;
                _Opcode = value;
                NotifyPropertyChanged(() => Opcode);
            }
        }

        private int _Task;
        public int Task
        {
            get { return _Task; }
            set
            {
                if (object.Equals(value, this._Task)) return;
                _Task = value;
                NotifyPropertyChanged(() => Task);
            }
        }

        private System.DateTimeOffset _Timestamp;
        public System.DateTimeOffset Timestamp
        {
            get { return _Timestamp; }
            set
            {
                // DateTimeOffset equality compares the UTC instant only, so 10:00 +02:00 and 08:00
                // +00:00 count as equal; assigning the same moment at another offset returns here
                // and the stored offset stays as it was.
                if (object.Equals(value, this._Timestamp)) return;
                _Timestamp = value;
                NotifyPropertyChanged(() => Timestamp);
            }
        }

        private int _Version;
        public int Version
        {
            get { return _Version; }
            set
            {
                if (object.Equals(value, this._Version)) return;
                _Version = value;
                NotifyPropertyChanged(() => Version);
            }
        }

        private string _FormattedMessage;
        public string FormattedMessage
        {
            get { return _FormattedMessage; }
            set
            {
                if (object.Equals(value, this._FormattedMessage)) return;
                _FormattedMessage = value;
                NotifyPropertyChanged(() => FormattedMessage);
            }
        }

        private string _Payload;
        public string Payload
        {
            get { return _Payload; }
            set
            {
                // Payload and FormattedMessage are stored exactly as given; no parsing or length
                // check happens in these setters.
                if (object.Equals(value, this._Payload)) return;
                _Payload = value;
                NotifyPropertyChanged(() => Payload);
            }
        }

        private System.Guid? _ActivityId;
        public System.Guid? ActivityId
        {
            get { return _ActivityId; }
            set
            {
                // With nullable members object.Equals treats null against null as equal and null
                // against any Guid as a change, so clearing a set ActivityId does raise a
                // notification.
                if (object.Equals(value, this._ActivityId)) return;
                _ActivityId = value;
                NotifyPropertyChanged(() => ActivityId);
            }
        }

        private System.Guid? _RelatedActivityId;
        public System.Guid? RelatedActivityId
        {
            get { return _RelatedActivityId; }
            set
            {
                if (object.Equals(value, this._RelatedActivityId)) return;
                _RelatedActivityId = value;
                NotifyPropertyChanged(() => RelatedActivityId);
            }
        }

        private int? _ProcessId;
        public int? ProcessId
        {
            get { return _ProcessId; }
            set
            {
                // ProcessId and ThreadId may stay null when not supplied; 0 is a real value
                // distinct from null, so going from null to 0 counts as a change and notifies.
                if (object.Equals(value, this._ProcessId)) return;
                _ProcessId = value;
                NotifyPropertyChanged(() => ProcessId);
            }
        }

        private int? _ThreadId;
        public int? ThreadId
        {
            get { return _ThreadId; }
            set
            {
                if (object.Equals(value, this._ThreadId)) return;
                _ThreadId = value;
                NotifyPropertyChanged(() => ThreadId);
            }
        }
    }
}
