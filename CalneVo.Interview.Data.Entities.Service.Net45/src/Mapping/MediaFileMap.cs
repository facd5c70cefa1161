/*
 * Maps MediaFile onto the MediaFiles table. It requires CreatedOn, FileURI and MediaFileType,
 * links each file to exactly one Recording and to an optional creating User, and ignores the
 * tracking fields so they get no columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;
using CalneVo.Interview.Data.Entities;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class MediaFileMap : EntityTypeConfiguration<MediaFile>
    {
        public MediaFileMap()
        {
            // Primary Key
            this.HasKey(t => t.Id);

            // Properties
            this.Property(t => t.CreatedOn)
                .IsRequired();

            // Because of IsRequired, EF validation rejects a save when FileURI is null.
            this.Property(t => t.FileURI)
                .IsRequired();

            this.Property(t => t.MediaFileType)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("MediaFiles");
            this.Property(t => t.Id).HasColumnName("Id");
            this.Property(t => t.RecordingID).HasColumnName("RecordingID");
            this.Property(t => t.MediaFileType).HasColumnName("MediaFileType");
            this.Property(t => t.CreatedByID).HasColumnName("CreatedByID");
            this.Property(t => t.CreatedOn).HasColumnName("CreatedOn");
            this.Property(t => t.FileURI).HasColumnName("FileURI");
            // HasOptional lets CreatedByID be null, so a media file can be saved without a
            // creator. The inverse collection is User.CreatedMediaFiles.
            this.HasOptional(mf => mf.CreatedBy).WithMany(u => u.CreatedMediaFiles).HasForeignKey(mf => mf.CreatedByID);


            // Relationships
            this.HasRequired(t => t.Recording).WithMany(t => t.MediaFiles).HasForeignKey(d => d.RecordingID);

            this.Ignore(t => t.EntityIdentifier);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.TrackingState);
        }
    }
}
