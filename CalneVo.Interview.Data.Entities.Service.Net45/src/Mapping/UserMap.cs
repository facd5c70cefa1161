/*
 * Maps User to the Users table. DomainName is capped at 15 characters, so a longer value fails
 * validation on save, and UserName is required. The computed permission flags are kept out of the
 * database, and roles are linked through a join table.
 */
using System.Data.Entity.ModelConfiguration;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class UserMap : EntityTypeConfiguration<User>
    {
        public UserMap()
        {
            // Primary Key
            this.HasKey(t => t.Id);

            // Properties
            // Null for a local account (the NullableUserDomainName migration).
            this.Property(t => t.DomainName)
                .HasMaxLength(15);

            // UserName is required, so a user saved without a name is rejected by EF validation.
            this.Property(t => t.UserName)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("Users");
            this.Property(t => t.Id).HasColumnName("Id");
            this.Property(t => t.DomainName).HasColumnName("DomainName");
            this.Property(t => t.SID).HasColumnName("SID");
            this.Property(t => t.UserName).HasColumnName("UserName");
            this.Property(t => t.Disabled).HasColumnName("Disabled");
            this.Property(t => t.SystemAccount).HasColumnName("SystemAccount");
            this.Property(t => t.AnonymousUser).HasColumnName("AnonymousUser");
            // The Can* flags are worked out from the roles of the signed-in user.
            this.Ignore(t => t.CanConfigureSystem);
            this.Ignore(t => t.CanAdministrateSystem);
            this.Ignore(t => t.CanDeleteRecordings);
            this.Ignore(t => t.CanClaimRecordings);
            this.Ignore(t => t.CanStartStopWebRecording);
            // EffectiveDomainName is computed rather than stored, so it has no column.
            this.Ignore(t => t.EffectiveDomainName);
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);

            // Relationships
            this.HasMany(t => t.Roles)
                .WithMany(t => t.Users)
                .Map(m =>
                {
                    // Each UserRoles row pairs one user with one role. EF inserts or deletes rows
                    // as the Roles collection of a tracked user changes.
                    m.ToTable("UserRoles");
                    m.MapLeftKey("User_Id");
                    m.MapRightKey("Role_Id");
                });
        }
    }
}
