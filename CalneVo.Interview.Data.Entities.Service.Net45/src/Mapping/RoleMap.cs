/*
 * Maps Role to the Roles table with Id as key and a required Name, so saving a role with a null
 * Name fails EF validation.
 */
using System.Data.Entity.ModelConfiguration;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class RoleMap : EntityTypeConfiguration<Role>
    {
        public RoleMap()
        {
            // Primary Key
            this.HasKey(t => t.Id);

            // Properties
            this.Property(t => t.Name)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("Roles");
            this.Property(t => t.Id).HasColumnName("Id");
            this.Property(t => t.Name).HasColumnName("Name");
            // The columns added by the AddRoleGroupAndNewPermissmions migration.
            this.Property(t => t.GroupName).HasColumnName("GroupName");
            this.Property(t => t.GroupDomain).HasColumnName("GroupDomain");
            // These members are tracking state carried with the entity in memory; without Ignore,
            // EF would expect columns for them.
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);
        }
    }
}
