/*
 * Maps Permission onto the Permissions table and sets up its many-to-many link with Role through
 * the RolePermissions join table. Name is required, and the tracking fields get no columns.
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
    public class PermissionMap : EntityTypeConfiguration<Permission>
    {
        public PermissionMap()
        {
            // Primary Key
            this.HasKey(t => t.Id);

            // Properties
            this.Property(t => t.Name)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("Permissions");
            this.Property(t => t.Id).HasColumnName("Id");
            this.Property(t => t.Name).HasColumnName("Name");
            this.Property(t => t.Description).HasColumnName("Description");
            this.Property(t => t.Value).HasColumnName("Value");
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);

            // Relationships
            this.HasMany(t => t.Roles)
                .WithMany(t => t.Permissions)
                .Map(m =>
                {
                    // The relationship is configured from the Permission side, so the left key
                    // Permission_Id points at Permissions and the right key Role_Id points at
                    // Roles. Swapping them would map the join columns to the wrong tables.
                    m.ToTable("RolePermissions");
                    m.MapLeftKey("Permission_Id");
                    m.MapRightKey("Role_Id");
                });

        }
    }
}
