/*
 * Holds one log record's timestamp, user name, event type and description as bindable properties;
 * each setter ignores a value equal to the current one and otherwise stores it and raises a change
 * notification for that property.
 */
using CalneVo.Interview.MVVM;
using System;

namespace CalneVo.Interview.ViewModel
{
    public class LogEntryViewModel : ObservableObject
    {
        DateTimeOffset timestamp;
        public DateTimeOffset Timestamp
        {
            get { return timestamp; }
            set {
                // An equal value returns early, so reassigning the same timestamp raises no
                // notification.
                if (timestamp.Equals(value)) return;
                timestamp = value;
                RaisePropertyChanged(() => Timestamp);
            }
        }


        /// <summary>
        /// Starts empty rather than null, so the setter's first Equals call has an instance to call
        /// it on.
        /// </summary>
        string userName = "";
        public string UserName
        {
            get { return userName; }
            set {
                if (userName.Equals(value)) return;
                userName = value;
                RaisePropertyChanged(() => UserName);
            }
        }

        public string eventType = "";
        public string EventType
        {
            get { return eventType; }
            set {
                if (eventType.Equals(value)) return;
                eventType = value;
                RaisePropertyChanged(() => EventType);
            }
        }

        string description = "";
        public string Description
        {
            get { return description; }
            set {
                if (description.Equals(value)) return;
                description = value;
                RaisePropertyChanged(() => Description);
            }
        }
    }
}
