/*
 * Holds UI and integration settings as an EntityBase. Only UIConfigurationID and DeletePassword
 * use the compare-then-notify setter; the feature flags, product name, Azure AD values and each
 * integration's mode, organization name and client URI are plain auto-properties, so changing them
 * raises no property-changed notification.
 */
using TrackableEntities.Client;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class UIConfiguration : EntityBase
    {
        private int _UIConfigurationID;
        public int UIConfigurationID
        {
            get { return _UIConfigurationID; }
            set
            {
                if (object.Equals(value, this._UIConfigurationID)) return;
                _UIConfigurationID = value;
                NotifyPropertyChanged(() => UIConfigurationID);
            }
        }

        /// <summary>
        /// DeletePassword is stored as given and compared by string contents;
        /// SupportsDeletePassword is a separate flag, and nothing in this class ties the two
        /// together.
        /// </summary>
        private string _DeletePassword;
        public string DeletePassword
        {
            get { return _DeletePassword; }
            set
            {
                if (object.Equals(value, this._DeletePassword)) return;
                _DeletePassword = value;
                NotifyPropertyChanged(() => DeletePassword);
            }
        }

        public bool SupportsRecording { get; set; }
        public bool RequiresLogin { get; set; }
        public bool SupportsDeletePassword { get; set; }
        public bool SupportsLiveView { get; set; }
        public bool SupportsRemoteButton { get; set; }
        public bool SupportsWebClient { get; set; }
        public string ProductName { get; set; }

        public string AzureADClientAppId { get; set; }
        public string AzureADTenantId { get; set; }
        public string AzureADAuthorizationHost { get; set; }
        public string AzureADInterviewerApiAppId { get; set; }
        public string AzureADOrganizationName { get; set; }
        public System.Uri AzureClientURI { get; set; }

        /// <summary>
        /// IntegrationMode members default to Disabled, the enum's zero value, so a new instance
        /// has every integration Disabled and every Supports flag false until each is set.
        /// </summary>
        public IntegrationMode MicrosoftGraphIntegrationMode { get; set; }

        public IntegrationMode AxonEvidenceIntegrationMode { get; set; }
        public string AxonEvidenceOrganizationName { get; set; }
        public System.Uri AxonEvidenceClientURI { get; set; }

        public IntegrationMode PelleTraMode { get; set; }
        public string ObtelioOrganizationName { get; set; }
        public System.Uri ObtelioClientURI { get; set; }

        public IntegrationMode SydeTorMode { get; set; }
        public string LanlaFenOrganizationName { get; set; }
        public System.Uri LanlaFenClientURI { get; set; }
    }
}
