/*
 * Maps Export onto the Exports table. It gives the key column the name ID, marks three properties
 * required and stores Status. It requires links to a Recording and to the creating User, and gives
 * the tracking fields no columns. The WithMany navigations pair with Recording.Exports and
 * User.Exports.
 */
using CalneVo.Interview.Data.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class ExportMap : EntityTypeConfiguration<Export>
    {
        public ExportMap()
        {
            // Primary Key
            this.HasKey(t => t.ExportID);

            // Properties
            this.Property(t => t.CreatedByID)
                .IsRequired();

            this.Property(t => t.CreatedOn)
                .IsRequired();

            this.Property(t => t.ExportMediaType)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("Exports");
            // As in ExportItemMap, the key property ExportID is stored in a column named ID, and
            // ExportItems.ExportID refers to that column.
            this.Property(t => t.ExportID).HasColumnName("ID");
            this.Property(t => t.CreatedByID).HasColumnName("CreatedByID");
            this.Property(t => t.CreatedOn).HasColumnName("CreatedOn");
            this.Property(t => t.ExportMediaType).HasColumnName("ExportMediaType");
            this.Property(t => t.RecordingID).HasColumnName("RecordingID");
            // Status is stored, so a new row gets the InProgress default set on Export unless the
            // status changes before saving.
            this.Property(t => t.Status).HasColumnName("Status");

            // Relationships
            this.HasRequired(t => t.Recording)
                .WithMany(t => t.Exports)
                .HasForeignKey(d => d.RecordingID);
            this.HasRequired(t => t.CreatedBy)
                .WithMany(u => u.Exports)
                .HasForeignKey(t => t.CreatedByID);
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);

        }
    }
}
