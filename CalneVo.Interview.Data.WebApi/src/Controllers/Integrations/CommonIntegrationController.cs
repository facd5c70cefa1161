/*
 * Serves two read-only Web API endpoints for the integrations: the upload formats one recording
 * can offer, and the integrations switched on in application settings. The format list always
 * starts with Original. It gains transcoded entries only when the recording is remote playable and
 * the matching asset path is non-empty. The integration list is built by reading an Enabled flag
 * and an OfflineDemoMode flag for each integration from AppSettings, in a fixed order.
 * Authorization attributes run before each action, and the format action reads its recording
 * through GetAuthorizationEntity.
 */
using Common.Logging;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security.Interface;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Http;
using System.Web.Http.Description;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations
{
    [RoutePrefix("api/v1/Integrations/Common")]
    public class CommonIntegrationController : BaseController
    {
        public CommonIntegrationController(IInterviewerUnitOfWork _unitOfWork, ISecurityLogger _logger, IAuthenticationService authSvc, IAuthorizationService authzSvc, ILog _diagnosticLogger) : base(_unitOfWork, authSvc, authzSvc, _diagnosticLogger)
        {
        }

        /// <summary>
        /// Lists formats for recording recid; for example, a remote-playable recording with a video
        /// asset path but no audio path yields Original, then SmallTS.
        /// </summary>
        [HttpGet]
        [Route("SupportedFormats/{recid:int}")]
        [RecordingDownloadAuthorize]
        [ResponseType(typeof(IList<UploadFormat>))]
        public IHttpActionResult GetSupportedUploadFormats(int recid)
        {
            // Returns 400 without the model-state errors in the body.
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            // Original needs no asset check and is offered for every recording that reaches this
            // point.
            IList<UploadFormat> formats = new List<UploadFormat>
            {
                new UploadFormat
                {
                    Format = UploadFormatEnum.Original,
                    Description = "Original"
                },
            };

            // The recording comes from GetAuthorizationEntity rather than from loading recid again
            // here; a null result would throw on the next line.
            var recording = GetAuthorizationEntity<Recording>();
            // Only a true value opens the transcoded options; otherwise the list stays at Original
            // alone.
            if (recording.IsRemotePlayable == true)
            {
                // A null or empty relative path for the video asset means the Small (TS) format is
                // withheld.
                if (!string.IsNullOrEmpty(GetRelativePathToRecordingAsset(recording, RecordingAssetType.VodVideo)))
                {
                    formats.Add(new UploadFormat()
                    {
                        Format = UploadFormatEnum.SmallTS,
                        Description = "Small (TS)"
                    });
                }
                // Checked independently of the video asset, so either, both or neither TS format
                // can be added.
                if (!string.IsNullOrEmpty(GetRelativePathToRecordingAsset(recording, RecordingAssetType.VodAudio)))
                {
                    formats.Add(new UploadFormat()
                    {
                        Format = UploadFormatEnum.AudioOnlyTS,
                        Description = "Audio only (TS)"
                    });
                }
            }

            return Ok(formats);
        }

        /// <summary>
        /// Lists enabled integrations in the order of the setting prefixes SydeTor,
        /// AxonEvidenceIntegration, PelleTra, MicrosoftGraphIntegration; entry names come from the
        /// literals, so the SydeTor settings produce an entry named LanlaFen and the PelleTra
        /// settings one named Obtelio.
        /// </summary>
        [HttpGet]
        [Route("SupportedIntegrations")]
        [AnyAuthorize(true)]
        [ResponseType(typeof(IList<IntegrationInfo>))]
        public IHttpActionResult GetSupportedIntegrations()
        {
            var results = new List<IntegrationInfo>();

            bool enabled = false;
            // bool.TryParse accepts only true or false, ignoring case and surrounding whitespace;
            // a missing or malformed setting leaves this integration out of the list.
            if (bool.TryParse(ConfigurationManager.AppSettings["SydeTor.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    var integration = new IntegrationInfo()
                    {
                        Name = "LanlaFen",
                        Mode = IntegrationMode.Real
                    };
                    // Demo replaces Real only when OfflineDemoMode parses as true; for example,
                    // Enabled=true with no OfflineDemoMode key gives Mode Real.
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["SydeTor.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        if (isOfflineDemoMode)
                        {
                            integration.Mode = IntegrationMode.Demo;
                        }
                    }
                    results.Add(integration);
                }
            }

            // enabled is reset before each key is parsed, so every integration is judged only by
            // its own settings.
            enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["AxonEvidenceIntegration.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    var integration = new IntegrationInfo()
                    {
                        Name = "AxonEvidence",
                        Mode = IntegrationMode.Real
                    };
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["AxonEvidenceIntegration.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        if (isOfflineDemoMode)
                        {
                            integration.Mode = IntegrationMode.Demo;
                        }
                    }
                    results.Add(integration);
                }
            }

            enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["PelleTra.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    var integration = new IntegrationInfo()
                    {
                        Name = "Obtelio",
                        Mode = IntegrationMode.Real
                    };
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["PelleTra.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        if (isOfflineDemoMode)
                        {
                            integration.Mode = IntegrationMode.Demo;
                        }
                    }
                    results.Add(integration);
                }
            }

            enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["MicrosoftGraphIntegration.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    var integration = new IntegrationInfo()
                    {
                        Name = "MicrosoftGraph",
                        Mode = IntegrationMode.Real
                    };
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["MicrosoftGraphIntegration.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        if (isOfflineDemoMode)
                        {
                            integration.Mode = IntegrationMode.Demo;
                        }
                    }
                    results.Add(integration);
                }
            }

            // When no integration is enabled, the response is an empty list, not an error.
            return Ok(results);
        }

        /// <summary>
        /// Wraps an integration list under a lowercase property named data.
        /// </summary>
        public class SupportedIntegrationsResponse
        {
            public List<IntegrationInfo> data { get; set; }
        }
    }
}
