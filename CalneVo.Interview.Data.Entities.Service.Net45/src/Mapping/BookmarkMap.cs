/*
 * Configures how Entity Framework maps Bookmark onto the Bookmarks table: its key, its column
 * names, the properties kept off the table, and its links to Recording and User. The WithMany
 * navigations must name Recording.Bookmarks and User.Bookmarks, because EF pairs both ends of each
 * relationship through them.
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
    public class BookmarkMap : EntityTypeConfiguration<Bookmark>
    {
        public BookmarkMap()
        {
            // Primary Key
            this.HasKey(t => t.BookmarkID);

            // Table & Column Mappings
            this.ToTable("Bookmarks");
            this.Property(t => t.BookmarkID).HasColumnName("BookmarkID");
            this.Property(t => t.RecordingID).HasColumnName("RecordingID");
            this.Property(t => t.MediaTime).HasColumnName("MediaTime");
            this.Property(t => t.Description).HasColumnName("Description");
            this.Property(t => t.CreatedByID).HasColumnName("CreatedByID");
            this.Property(t => t.CreatedOn).HasColumnName("CreatedOn");
            // These five properties get no columns. The three tracking fields are client-side
            // change state, and CanDelete and CanEdit live only on the object.
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);
            this.Ignore(t => t.CanDelete);
            this.Ignore(t => t.CanEdit);

            // Relationships
            this.HasRequired(t => t.Recording)
                .WithMany(t => t.Bookmarks)
                .HasForeignKey(d => d.RecordingID);
            this.HasRequired(t => t.CreatedBy)
                .WithMany(u => u.Bookmarks)
                .HasForeignKey(t => t.CreatedByID);

        }
    }
}
