/*
 * Maps ExportItem onto the ExportItems table for Entity Framework. It renames the key column,
 * requires Target and ExportFileType, keeps DownloadURI and the tracking fields off the table, and
 * links each item to exactly one Export through ExportID.
 */
using System.Data.Entity.ModelConfiguration;
using TrackableEntities;
using TrackableEntities.Common;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using System.ComponentModel.DataAnnotations;
using TrackableEntities.EF6;
using CalneVo.Interview.Data.Entities;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class ExportItemMap : EntityTypeConfiguration<ExportItem>
    {
        public ExportItemMap()
        {
            // Primary Key
            this.HasKey(t => t.ExportItemID);

            // Properties
            this.Property(t => t.Target)
                .IsRequired();

            this.Property(t => t.ExportFileType)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("ExportItems");
            // The key property ExportItemID is stored in a column named ID, so raw SQL against
            // this table must use ID, not ExportItemID.
            this.Property(t => t.ExportItemID).HasColumnName("ID");
            this.Property(t => t.ExportID).HasColumnName("ExportID");
            this.Property(t => t.ExportFileType).HasColumnName("ExportFileType");
            this.Property(t => t.Target).HasColumnName("Target");
            // DownloadURI has no column, so any value set on it is lost when an item is saved and
            // reloaded.
            this.Ignore(t => t.DownloadURI);
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);

            // Relationships
            this.HasRequired(t => t.Export)
                .WithMany(e => e.ExportItems)
                .HasForeignKey(t => t.ExportID);

        }
    }
}
