/*
 * Tells Entity Framework 6 how Recording maps to the Recordings table: the key, a row-version
 * concurrency column, explicit column names, members kept out of the database, and the links to
 * users. EF reads this when it builds the model. By convention, any public property that is
 * neither listed nor ignored is expected as a column of its own name.
 */
using System.Data.Entity.ModelConfiguration;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class RecordingMap : EntityTypeConfiguration<Recording>
    {
        public RecordingMap()
        {
            // Primary Key
            this.HasKey(t => t.RecordingID);

            // Properties
            this.Property(t => t.RowVersion)
                .IsRowVersion();

            // Table & Column Mappings
            this.ToTable("Recordings");
            // Each column name is written out even where it matches the property, so renaming a
            // property keeps it bound to the same column.
            this.Property(t => t.RecordingID).HasColumnName("RecordingID");
            this.Property(t => t.CaseNumber).HasColumnName("CaseNumber");
            this.Property(t => t.DateRecorded).HasColumnName("DateRecorded");
            this.Property(t => t.Duration).HasColumnName("Duration");
            this.Property(t => t.VideoFile).HasColumnName("VideoFile");
            this.Property(t => t.Subject).HasColumnName("Subject");
            this.Property(t => t.Notes).HasColumnName("Notes");
            this.Property(t => t.Interviewer).HasColumnName("Interviewer");
            this.Property(t => t.Room).HasColumnName("Room");
            this.Property(t => t.RecordingStatus).HasColumnName("RecordingStatus");
            // The column added by the AddRecordingType migration.
            this.Property(t => t.RecordingType).HasColumnName("RecordingType_RecordingTypeValue");
            this.Property(t => t.AuthenticationCode).HasColumnName("AuthenticationCode");
            this.Property(t => t.OriginalRecording).HasColumnName("OriginalRecording");
            this.Property(t => t.OwnerID).HasColumnName("OwnerID");
            this.Property(t => t.RecordedByID).HasColumnName("RecordedByID");
            this.Property(t => t.RecorderId).HasColumnName("RecorderId");
            this.Property(t => t.RowVersion).HasColumnName("RowVersion");
            // Permission flags and dates are worked out per request, and the tracking members live
            // only in memory.
            this.Ignore(t => t.CanDelete);
            this.Ignore(t => t.CanTakeOwnership);
            this.Ignore(t => t.CanAssignOwnership);
            this.Ignore(t => t.CanShare);
            this.Ignore(t => t.CanEdit);
            this.Ignore(t => t.CanPlay);
            this.Ignore(t => t.CanExport);
            this.Ignore(t => t.CanBookmark);
            this.Ignore(t => t.IsShared);
            this.Ignore(t => t.IsAnonymous);
            this.Ignore(t => t.IsRemotePlayable);
            this.Ignore(t => t.IsRemuxable);
            this.Ignore(t => t.LastExportedDate);
            this.Ignore(t => t.LastBurnedDate);
            this.Ignore(t => t.LastUploadedDate);
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);

            // Relationships
            this.HasRequired(t => t.Owner)
                .WithMany(u => u.Recordings)
                .HasForeignKey(t => t.OwnerID)
                .WillCascadeOnDelete(false);
            // Both links to Users turn cascade delete off, so the foreign key refuses to delete a
            // user who owns or recorded a recording instead of removing the recording.
            this.HasRequired(t => t.RecordedBy)
                .WithMany(u => u.CreatedRecordings)
                .HasForeignKey(t => t.RecordedByID)
                .WillCascadeOnDelete(false);
            // Sharing is many-to-many through a join table. Each row pairs one recording with one
            // permitted user, and EF adds or removes rows as the PermittedUsers collection
            // changes.
            this.HasMany(t => t.PermittedUsers)
                .WithMany(u => u.SharedRecordings)
                .Map(m =>
                {
                    m.ToTable("RecordingPermittedUsers");
                    m.MapLeftKey("Recording_RecordingID");
                    m.MapRightKey("User_Id");
                });
        }
    }
}
