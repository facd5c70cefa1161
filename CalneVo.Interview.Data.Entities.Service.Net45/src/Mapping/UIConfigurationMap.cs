/*
 * Maps UIConfiguration to the UIConfiguration table, which stores only the key and DeletePassword.
 * Every other member is ignored, so EF never loads or saves it, and those members hold only what
 * is assigned after an entity is read.
 */
using System.Data.Entity.ModelConfiguration;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models.Mapping
{
    public class UIConfigurationMap : EntityTypeConfiguration<UIConfiguration>
    {
        /// <summary>
        /// The key is UIConfigurationID; the table stores a row per configuration, each with its
        /// own delete password.
        /// </summary>
        public UIConfigurationMap()
        {
            // Primary Key
            this.HasKey(t => t.UIConfigurationID);

            // Properties
            this.Property(t => t.DeletePassword)
                .IsRequired();

            // Table & Column Mappings: the table the UIConfigurationTable migration creates.
            this.ToTable("UIConfiguration");
            // DeletePassword was made required above, so saving a configuration whose password is
            // null fails EF validation.
            this.Property(t => t.UIConfigurationID).HasColumnName("UIConfigurationID");
            this.Property(t => t.DeletePassword).HasColumnName("DeletePassword");
            // The feature flags and integration settings come from the server's settings on each
            // request, not from the database.
            this.Ignore(t => t.SupportsRecording);
            // An ignored member stays at its default after a query, so code that reads these flags
            // must set them first.
            this.Ignore(t => t.RequiresLogin);
            this.Ignore(t => t.SupportsDeletePassword);
            this.Ignore(t => t.SupportsLiveView);
            this.Ignore(t => t.SupportsRemoteButton);
            this.Ignore(t => t.SupportsWebClient);
            this.Ignore(t => t.ProductName);
            this.Ignore(t => t.AzureADClientAppId);
            this.Ignore(t => t.AzureADTenantId);
            this.Ignore(t => t.AzureADAuthorizationHost);
            this.Ignore(t => t.AzureADInterviewerApiAppId);
            this.Ignore(t => t.AzureADOrganizationName);
            this.Ignore(t => t.AzureClientURI);
            this.Ignore(t => t.MicrosoftGraphIntegrationMode);
            this.Ignore(t => t.AxonEvidenceIntegrationMode);
            this.Ignore(t => t.AxonEvidenceOrganizationName);
            this.Ignore(t => t.AxonEvidenceClientURI);
            this.Ignore(t => t.PelleTraMode);
            this.Ignore(t => t.ObtelioOrganizationName);
            this.Ignore(t => t.ObtelioClientURI);
            this.Ignore(t => t.SydeTorMode);
            this.Ignore(t => t.LanlaFenOrganizationName);
            this.Ignore(t => t.LanlaFenClientURI);
            // The tracking members are in-memory state only and have no columns.
            this.Ignore(t => t.TrackingState);
            this.Ignore(t => t.ModifiedProperties);
            this.Ignore(t => t.EntityIdentifier);
        }
    }
}
