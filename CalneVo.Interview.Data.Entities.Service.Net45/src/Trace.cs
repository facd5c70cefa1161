/*
 * One logged event record: its provider, event id, keywords, level, opcode, task, timestamp and
 * version, the formatted message and raw payload, and optional activity, process and thread ids.
 */
using CalneVo.Interview.Data.Entities;
using System;
using System.Collections.Generic;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Trace : ITrackable, IMergeable
    {
        /// <summary>
        /// The key is a lowercase id of type long, while the other entities here use int keys.
        /// </summary>
        public long id { get; set; }
        public string InstanceName { get; set; }
        public System.Guid ProviderId { get; set; }
        public string ProviderName { get; set; }
        public int EventId { get; set; }
        public long EventKeywords { get; set; }
        public int Level { get; set; }
        public int Opcode { get; set; }
        public int Task { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public int Version { get; set; }
        public string FormattedMessage { get; set; }
        public string Payload { get; set; }
        /// <summary>
        /// These ids are nullable and may be absent on an event, so readers must check for a value
        /// first.
        /// </summary>
        public Nullable<System.Guid> ActivityId { get; set; }
        public Nullable<System.Guid> RelatedActivityId { get; set; }
        public Nullable<int> ProcessId { get; set; }
        public Nullable<int> ThreadId { get; set; }

        public TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
