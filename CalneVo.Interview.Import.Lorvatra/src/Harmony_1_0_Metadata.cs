/*
 * Plain data holder for case details, a recording date kept as text, and a sorted map of string
 * keys to integer values; it has no logic of its own.
 */
using System.Collections.Generic;
using Interview.Data;
using Newtonsoft.Json;

namespace CalneVo.Interview.Import.Lorvatra
{
    class Harmony_1_0_Metadata
    {
        public string caseNumber { get; set; }
        public string interviewer { get; set; }
        public string notes { get; set; }
        public string subject { get; set; }

        public string dateRecorded { get; set; }

        /// <summary>
        /// Entries enumerate in key order under the default string comparer, not in insertion
        /// order.
        /// </summary>
        public SortedDictionary<string, int> mVideoChunkDurationList { get; set; }
    }
}
