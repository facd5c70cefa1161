/*
 * Maps Trace to the Traces table with id as key and one column per field of a logged event,
 * including its level, keywords, payload and activity ids.
 */
using System.Data.Entity.ModelConfiguration;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    /// <summary>
    /// The audit table the security logger's database sink writes.
    /// </summary>
    public class TraceMap : EntityTypeConfiguration<Trace>
    {
        public TraceMap()
        {
            // Primary Key
            this.HasKey(t => t.id);

            // Properties
            this.Property(t => t.InstanceName)
                .IsRequired();

            // InstanceName and ProviderName are required, so SaveChanges rejects a Trace with
            // either one null during validation, before anything reaches the database.
            this.Property(t => t.ProviderName)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("Traces");
            // Column names match the property names one for one; renaming a property here keeps
            // its column unchanged.
            this.Property(t => t.id).HasColumnName("id");
            this.Property(t => t.InstanceName).HasColumnName("InstanceName");
            this.Property(t => t.ProviderId).HasColumnName("ProviderId");
            this.Property(t => t.ProviderName).HasColumnName("ProviderName");
            this.Property(t => t.EventId).HasColumnName("EventId");
            this.Property(t => t.EventKeywords).HasColumnName("EventKeywords");
            this.Property(t => t.Level).HasColumnName("Level");
            this.Property(t => t.Opcode).HasColumnName("Opcode");
            this.Property(t => t.Task).HasColumnName("Task");
            this.Property(t => t.Timestamp).HasColumnName("Timestamp");
            this.Property(t => t.Version).HasColumnName("Version");
            this.Property(t => t.FormattedMessage).HasColumnName("FormattedMessage");
            this.Property(t => t.Payload).HasColumnName("Payload");
            this.Property(t => t.ActivityId).HasColumnName("ActivityId");
            this.Property(t => t.RelatedActivityId).HasColumnName("RelatedActivityId");
            this.Property(t => t.ProcessId).HasColumnName("ProcessId");
            this.Property(t => t.ThreadId).HasColumnName("ThreadId");
            // The tracking members are not stored; ignoring them keeps EF from expecting columns
            // for them.
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);
        }
    }
}
