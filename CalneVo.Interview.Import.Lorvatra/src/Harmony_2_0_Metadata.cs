/*
 * Plain data holder that combines device details, the recording time in several forms and case
 * details, alongside a sorted map of string keys to integer values; it has no logic.
 */
using System.Collections.Generic;
using Interview.Data;
using Newtonsoft.Json;

namespace CalneVo.Interview.Import.Lorvatra
{
    class Harmony_2_0_Metadata
    {
        public string authenticationCode { get; set; }
        public string deviceName { get; set; }
        public string macAddr { get; set; }
        public string _osVersion { get; set; }
        /// <summary>
        /// The recording time is held as an epoch number, an ISO string and separate date and time
        /// strings, and nothing here keeps them consistent.
        /// </summary>
        public long _dateRecordedEpoch { get; set; }
        public string _dateRecordedIso { get; set; }
        public int _dstAmtMs { get; set; }
        public string interviewDate { get; set; }
        public string interviewTime { get; set; }
        public string _timeZoneAbr { get; set; }
        public string _timeZoneID { get; set; }
        public SortedDictionary<string, int> _videoChunkDurationList { get; set; }
        public string _appVersion { get; set; }

        public string caseNumber { get; set; }
        public string interviewer { get; set; }
        public string notes { get; set; }
        public string subject { get; set; }
    }
}
