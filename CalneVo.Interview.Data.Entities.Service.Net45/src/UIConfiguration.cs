/*
 * Carries the settings the user interface reads: which features are supported, the product name,
 * the directory sign-in settings, and several integrations set by IntegrationMode fields, some
 * with an organization name and a client URI. The fields are plain values with no logic. Only the
 * TrackableEntities fields tie the class to change tracking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class UIConfiguration : ITrackable, IMergeable
    {
        public int UIConfigurationID { get; set; }
        public string DeletePassword { get; set; }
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
        /// <summary>
        /// The client addresses are typed as Uri rather than string, so a malformed address fails
        /// when the Uri is built, not later when it is used.
        /// </summary>
        public Uri AzureClientURI { get; set; }
        /// <summary>
        /// Each IntegrationMode property sets how one integration runs. It uses the same enum that
        /// IntegrationInfo pairs with a name.
        /// </summary>
        public IntegrationMode MicrosoftGraphIntegrationMode { get; set; }
        public IntegrationMode AxonEvidenceIntegrationMode { get; set; }
        public string AxonEvidenceOrganizationName { get; set; }
        public Uri AxonEvidenceClientURI { get; set; }
        public IntegrationMode PelleTraMode { get; set; }
        public string ObtelioOrganizationName { get; set; }
        public Uri ObtelioClientURI { get; set; }
        public IntegrationMode SydeTorMode { get; set; }
        public string LanlaFenOrganizationName { get; set; }
        public Uri LanlaFenClientURI { get; set; }

        public TrackableEntities.TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
