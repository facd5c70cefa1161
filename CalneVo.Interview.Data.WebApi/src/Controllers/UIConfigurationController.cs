/*
 * Serves the stored UI configuration to clients and lets authorized callers replace it. The GET
 * action loads the stored record and overrides its capability flags and product name with fixed
 * values. It then sets each integration's mode, and for enabled integrations its client URI and
 * identity fields, from AppSettings; the flags, product name and modes in the response never come
 * from the database. The PUT action updates through the unit of work and handles a concurrency
 * failure by checking whether the row still exists. Disposing the controller also disposes the
 * unit of work when that object is disposable.
 */
using Common.Logging;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Security.Interface;
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using TrackableEntities.Common;
using TrackableEntities.Patterns;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/UIConfiguration")]
    public class UIConfigurationController : BaseController
    {
        public UIConfigurationController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authSvc, IAuthorizationService authzSvc, ILog _diagnosticLogger) : base(unitOfWork, authSvc, authzSvc, _diagnosticLogger)
        {
        }

        /// <summary>
        /// AppSettings are read on every request, so a settings change shows up without touching
        /// the stored record.
        /// </summary>
        [ResponseType(typeof(UIConfiguration))]
        [AnyAuthorize(true)]
        public async Task<IHttpActionResult> GetUIConfiguration()
        {
            // Loads the stored record; the rest of the method changes this object and returns it.
            var uiconfigItem = await _unitOfWork.UIConfigurationRepository.GetUIConfigurationAsync();
            // Every value in this block is assigned again near the end of the method, and those
            // later values are the ones returned.
            uiconfigItem.SupportsRecording = true;
            uiconfigItem.RequiresLogin = true;
            uiconfigItem.SupportsDeletePassword = false;
            uiconfigItem.SupportsLiveView = true;
            uiconfigItem.SupportsRemoteButton = true;
            uiconfigItem.SupportsWebClient = true;
            uiconfigItem.ProductName = "CalneVo Interviewer";

            // Each integration mode starts as Disabled and becomes Real only when its Enabled
            // setting parses as true; Demo then replaces Real when OfflineDemoMode also parses as
            // true.
            uiconfigItem.MicrosoftGraphIntegrationMode = IntegrationMode.Disabled;
            bool enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["MicrosoftGraphIntegration.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    uiconfigItem.MicrosoftGraphIntegrationMode = IntegrationMode.Real;
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["MicrosoftGraphIntegration.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        // The ternary keeps Real when OfflineDemoMode parses as false.
                        uiconfigItem.MicrosoftGraphIntegrationMode = isOfflineDemoMode ? IntegrationMode.Demo : uiconfigItem.MicrosoftGraphIntegrationMode;
                    }

                    Uri azureclientURI;
                    // Only an absolute URI is accepted; a relative, malformed or missing setting
                    // falls back to the fixed default in the else branch.
                    if (Uri.TryCreate(ConfigurationManager.AppSettings["AzureAD.ClientURI"], UriKind.Absolute, out azureclientURI) == true)
                    {
                        uiconfigItem.AzureClientURI = azureclientURI;
                    }
                    else
                    {
                        uiconfigItem.AzureClientURI = new Uri("http://login.microsoftonline.com/");
                    }
                    // The Azure AD values are copied as raw strings without validation, so a
                    // missing key leaves the matching field null.
                    uiconfigItem.AzureADOrganizationName = ConfigurationManager.AppSettings["AzureAD.OrganizationName"];
                    uiconfigItem.AzureADClientAppId = ConfigurationManager.AppSettings["AzureAD.ClientAppId"];
                    uiconfigItem.AzureADInterviewerApiAppId = ConfigurationManager.AppSettings["AzureAD.InterviewerApiAppId"];
                    uiconfigItem.AzureADTenantId = ConfigurationManager.AppSettings["AzureAD.TenantId"];
                    uiconfigItem.AzureADAuthorizationHost = ConfigurationManager.AppSettings["AzureAD.AuthorizationHost"];
                }
            }

            // Same pattern with its own keys; while this integration is disabled, its client URI
            // and organization name keep whatever the stored record held.
            uiconfigItem.AxonEvidenceIntegrationMode = IntegrationMode.Disabled;
            enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["AxonEvidenceIntegration.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    uiconfigItem.AxonEvidenceIntegrationMode = IntegrationMode.Real;
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["AxonEvidenceIntegration.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        uiconfigItem.AxonEvidenceIntegrationMode = isOfflineDemoMode ? IntegrationMode.Demo : uiconfigItem.AxonEvidenceIntegrationMode;
                    }

                    Uri axonclientURI;
                    if (Uri.TryCreate(ConfigurationManager.AppSettings["AxonEvidence.ClientUri"], UriKind.Absolute, out axonclientURI) == true)
                    {
                        uiconfigItem.AxonEvidenceClientURI = axonclientURI;
                    }
                    else
                    {
                        uiconfigItem.AxonEvidenceClientURI = new Uri("http://www.evidence.com");
                    }
                    uiconfigItem.AxonEvidenceOrganizationName = ConfigurationManager.AppSettings["AxonEvidence.OrganizationName"];
                }
            }

            // The PelleTra settings set PelleTraMode, but fill the Obtelio URI and organization
            // fields.
            uiconfigItem.PelleTraMode = IntegrationMode.Disabled;
            enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["PelleTra.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    uiconfigItem.PelleTraMode = IntegrationMode.Real;
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["PelleTra.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        uiconfigItem.PelleTraMode = isOfflineDemoMode ? IntegrationMode.Demo : uiconfigItem.PelleTraMode;
                    }

                    Uri v_clientURI;
                    if (Uri.TryCreate(ConfigurationManager.AppSettings["Obtelio.ClientURI"], UriKind.Absolute, out v_clientURI) == true)
                    {
                        uiconfigItem.ObtelioClientURI = v_clientURI;
                    }
                    else
                    {
                        uiconfigItem.ObtelioClientURI = new Uri("http://app.guardify.com");
                    }
                    uiconfigItem.ObtelioOrganizationName = ConfigurationManager.AppSettings["Obtelio.OrganizationName"];
                }
            }

            // Likewise, the SydeTor settings set SydeTorMode and fill the LanlaFen fields.
            uiconfigItem.SydeTorMode = IntegrationMode.Disabled;
            enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["SydeTor.Enabled"], out enabled) == true)
            {
                if (enabled)
                {
                    uiconfigItem.SydeTorMode = IntegrationMode.Real;
                    bool isOfflineDemoMode = false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["SydeTor.OfflineDemoMode"], out isOfflineDemoMode) == true)
                    {
                        uiconfigItem.SydeTorMode = isOfflineDemoMode ? IntegrationMode.Demo : uiconfigItem.SydeTorMode;
                    }

                    Uri clientURI;
                    if (Uri.TryCreate(ConfigurationManager.AppSettings["LanlaFen.ClientURI"], UriKind.Absolute, out clientURI) == true)
                    {
                        uiconfigItem.LanlaFenClientURI = clientURI;
                    }
                    else
                    {
                        uiconfigItem.LanlaFenClientURI = new Uri("http://cloudscape.ilanlafen.com");
                    }
                    uiconfigItem.LanlaFenOrganizationName = ConfigurationManager.AppSettings["LanlaFen.OrganizationName"];
                }
            }

            // These assignments come last, so they decide the flags and product name the client
            // receives, whatever the first block set.
            uiconfigItem.SupportsRecording = false;
            uiconfigItem.RequiresLogin = false;
            uiconfigItem.SupportsDeletePassword = true;
            uiconfigItem.SupportsLiveView = false;
            uiconfigItem.SupportsRemoteButton = false;
            uiconfigItem.SupportsWebClient = false;
            uiconfigItem.ProductName = "CalneVo Field Interviewer";

            return Ok(uiconfigItem);
        }

        /// <summary>
        /// Replaces the stored configuration; SystemConfigureAuthorize runs before the body.
        /// </summary>
        [ResponseType(typeof(UIConfiguration))]
        [SystemConfigureAuthorize]
        public async Task<IHttpActionResult> PutUIConfiguration(UIConfiguration entity)
        {
            // Unlike a bare BadRequest, this 400 response carries the model-state errors.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The change is written by SaveChangesAsync below.
            _unitOfWork.UIConfigurationRepository.Update(entity);

            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                // If the row has disappeared, the client gets 409 Conflict; if it still exists,
                // the concurrency exception is rethrown unchanged.
                if (_unitOfWork.UIConfigurationRepository.Find(entity.UIConfigurationID) == null)
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            // Loads related entities onto the saved entity so the response includes them.
            await _unitOfWork.UIConfigurationRepository.LoadRelatedEntitiesAsync(entity);
            // TrackableEntities' AcceptChanges sets the tracking state back to Unchanged, so the
            // returned object shows no pending changes.
            entity.AcceptChanges();
            return Ok(entity);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The unit of work is disposed only on an explicit Dispose and only if it
                // implements IDisposable; the base class then releases its own resources.
                var disposableUnitOfWork = _unitOfWork as IDisposable;
                if (disposableUnitOfWork != null)
                {
                    disposableUnitOfWork.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
