/*
 * Row view model for one recording offered for import. It wraps an IImportedRecordingInfo and
 * passes its fields through for display. It adds a selection flag, validity and already-imported
 * flags, and an error message. Only IsSelected raises change notification, so later changes to the
 * other flags are not announced to bindings.
 */
using CalneVo.Interview.Import;
using CalneVo.Interview.MVVM;
using System;

namespace CalneVo.Interview.ViewModel
{
    public class ImportRecordingVM : ObservableObject
    {
        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; RaisePropertyChanged(() => IsSelected); }
        }

        public bool AlreadyImported { get; set; }
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public IImportedRecordingInfo RecordingInfo { get; private set; }

        public string Date
        {
            get
            {
                // Daylight time is judged on Created, and the result picks the local zone's
                // daylight or standard abbreviation. The text is 12-hour local time followed by
                // that abbreviation, e.g. 2020-07-01 02:30:00 PM plus the zone abbreviation.
                var dst = TimeZoneInfo.Local.IsDaylightSavingTime(RecordingInfo.Created);

                var abbrs = TimeZoneNames.TZNames.GetAbbreviationsForTimeZone(TimeZoneInfo.Local.Id, "en-us");

                return $"{RecordingInfo.Created.ToLocalTime().ToString("yyyy-MM-dd hh:mm:ss tt")} {(dst ? abbrs.Daylight : abbrs.Standard)}";
            }
        }

        public TimeSpan Duration { get { return RecordingInfo.Duration; } }
        public string Subject { get { return RecordingInfo.Subject; } }
        public string Interviewer { get { return RecordingInfo.Interviewer; } }
        public string CaseNumber { get { return RecordingInfo.CaseNumber; } }

        /// <summary>
        /// recordingInfo must be non-null, because every display getter dereferences it.
        /// </summary>
        public ImportRecordingVM(IImportedRecordingInfo recordingInfo)
        {
            RecordingInfo = recordingInfo;
        }
    }
}
