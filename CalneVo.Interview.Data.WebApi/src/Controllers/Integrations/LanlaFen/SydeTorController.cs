/*
 * Web API controller that lets a caller request a one-time code, exchange it for a user token, and
 * upload a recording file with that token. The constructor reads app settings to choose Off, Basic
 * or Demo mode and then builds the real or demo client, which all actions share through one field.
 * The upload action first resolves the source file and target name, then gets upload credentials
 * and creates an export entry before transferring the file. It pushes progress to the caller's
 * SignalR connection and, in every outcome once validation has passed, saves changes and
 * broadcasts an update to all connections.
 */
using SydeTor;
using static SydeTor.Responses.CFGetUploadCredentialsResponse;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security.Interface;
using Microsoft.AspNet.SignalR;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Common.Logging;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.LanlaFen
{
    /// <summary>
    /// Connect to Lanlafen.
    /// </summary>
    [RoutePrefix("api/v1/Integrations/LanlaFen")]
    public class SydeTorController : IntegrationControllerBase
    {
        #region - Constructors -

        private SydeTor.ILanlaFenClient lanlaFenClient;
        
        public SydeTorController(
            IInterviewerUnitOfWork unitOfWork,
            IAuthenticationService authentSvc, IAuthorizationService authorizSvc,
            ISecurityLogger logger, ILog diagnosticLog = null) : base(unitOfWork, authentSvc, authorizSvc, logger, diagnosticLog)
        {
            // A setting that is missing or can't be parsed leaves the mode Off. For example,
            // Enabled="yes" gives Off, and Enabled="true" with OfflineDemoMode missing or "false"
            // gives Basic.
            integrationMode = IntegrationMode.Off;
            if (bool.TryParse(ConfigurationManager.AppSettings["SydeTor.Enabled"], out bool enabled) && enabled)
            {
                integrationMode = IntegrationMode.Basic;

                if (bool.TryParse(ConfigurationManager.AppSettings["SydeTor.OfflineDemoMode"], out bool offlinedemomode))
                {
                    integrationMode = offlinedemomode ? IntegrationMode.Demo : integrationMode;
                }
            }

            // In Off mode neither branch below runs, so lanlaFenClient stays null.
            CreateLanlaFenClient();
        }

        private void CreateLanlaFenClient()
        {
            if (integrationMode == IntegrationMode.Basic)
            {
                // A configured base address is passed to the real client. When the setting is
                // empty, the client is built with its own parameterless constructor instead.
                var baseAddress = ConfigurationManager.AppSettings["LanlaFen.BaseAddress"];
                if (!string.IsNullOrEmpty(baseAddress))
                {
                    lanlaFenClient = new LanlaFenClient(baseAddress, diagnosticLogger);
                }
                
                if (lanlaFenClient == null)
                {
                    lanlaFenClient = new LanlaFenClient(diagnosticLogger);
                }

                if (lanlaFenClient == null)
                {
                    diagnosticLogger.Error("iLanlaFen integration is not properly configured; check Web.Config");
                    integrationMode = IntegrationMode.Off;
                }
            }
            else if (integrationMode == IntegrationMode.Demo)
            {
                lanlaFenClient = new DemoLanlaFenClient();
            }

            if (lanlaFenClient != null)
            {
                // The demo client's constructor takes no logger, so the logger is assigned here
                // for every mode that created a client.
                lanlaFenClient.Logger = diagnosticLogger;
            }
        }

        #endregion

        #region - Otp Request/Validation -

        [HttpGet]
        [Route("request_otp")]
        public async Task<IHttpActionResult> RequestOtp(string emailAddress)
        {
            if (!ModelState.IsValid)
            {
                return this.BadRequest(ModelState);
            }

            // The response defaults to success and changes only when the client throws
            // LanlaFenClientException. Any other exception propagates out of the action.
            var uploadInfo = new LanlaFenUploadInfo()
            {
                result = new UploadResult
                {
                    status = UploadResultEnum.success,
                    statusMsg = "success"
                }
            };

            try
            {
                await this.lanlaFenClient.RequestOTPAsync(emailAddress);
            }
            catch(LanlaFenClient.LanlaFenClientException e)
            {
                diagnosticLogger.Error(e);
                uploadInfo.result.status = UploadResultEnum.failure;
                uploadInfo.result.statusMsg = e.Message;
            }
            
            // Success and failure both return HTTP 200, so callers must read result.status to tell
            // them apart.
            return Ok(uploadInfo);
        }

        [HttpGet]
        [Route("validate_otp")]
        public async Task<IHttpActionResult> LoginAsync(string emailAddress, string otp)
        {
            if (!ModelState.IsValid)
            {
                return this.BadRequest(ModelState);
            }

            // userToken starts empty, so a failed login returns an empty token together with the
            // failure message.
            var uploadInfo = new LanlaFenUploadInfo()
            {
                result = new UploadResult
                {
                    status = UploadResultEnum.success,
                    statusMsg = "success"
                },
                userToken = string.Empty
            };

            try
            {
                var token = await this.lanlaFenClient.LoginUserAsync(emailAddress, otp);
                uploadInfo.userToken = token;
            }
            catch (LanlaFenClient.LanlaFenClientException e)
            {
                diagnosticLogger.Error(e);
                uploadInfo.result.status = UploadResultEnum.failure;
                uploadInfo.result.statusMsg = e.Message;
            }

            return Ok(uploadInfo);
        }

        #endregion

        #region - Upload Recording -
        /// <summary>
        /// Web API matches route parameters without regard to case, so {recId} binds to recid.
        /// clientid names the SignalR connection that receives the per-upload events.
        /// </summary>
        [HttpPost]
        [Route("upload_recording/{recId}")]
        [RecordingExportAuthorize]
        public async Task<IHttpActionResult> UploadRecordingAsync(int recid, string clientid, [FromBody]LanlaFenUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return this.BadRequest(ModelState);
            }

            // This endpoint only serves the LanlaFen upload service; other values are rejected
            // before any file work.
            if (uploadInfo.uploadService != UploadServiceEnum.LanlaFen)
            {
                return this.BadRequest();
            }

            UploadResult result = new UploadResult
            {
                status = UploadResultEnum.success,
                statusMsg = "success"
            };

            Export export = null;

            try
            {
                var recording = this.GetAuthorizationEntity<Recording>();
                var relativeRecPath = GetRelativePathToRecordingFile(uploadInfo.uploadFormat, recording);
                // The recording location is the RecordingFileDir app setting joined with the
                // format-specific relative path.
                var sourceFilePath = Path.Combine(ConfigurationManager.AppSettings["RecordingFileDir"], relativeRecPath);
                
                if (UploadFormatEnum.StandardMp4 == uploadInfo.uploadFormat)
                {
                    // For StandardMp4 the converted file replaces the source path, so the upload
                    // sends the converted file and not the stored recording.
                    sourceFilePath = await ConvertAndCacheToMp4Async(recording, clientid, sourceFilePath, cancellationToken);
                }

                // The "s" format gives yyyy-MM-ddTHH:mm:ss, and removing the colons gives a name
                // such as "Interview 42 (yyyy-MM-ddTHHmmss)".
                var targetFilename = $"Interview {recording.RecordingID}" + " (" + recording.DateRecorded.ToString("s").Replace(":", "") + ")";
                if (!string.IsNullOrEmpty(uploadInfo.targetFilename))
                {
                    targetFilename = uploadInfo.targetFilename;
                }
                // The extension comes from relativeRecPath and is added after the override, so a
                // caller-supplied name gets it too.
                targetFilename += Path.GetExtension(relativeRecPath);
                
                var fileDescription = $"Case: {recording.CaseNumber}\nSubject: {recording.Subject}\nInterviewer: {recording.Interviewer}\nSource: {recording.Room}";
                // Caps the description at 255 characters, so a 300-character value keeps its first
                // 255.
                if (fileDescription.Length > 255)
                {
                    fileDescription = fileDescription.Substring(0, 255);
                }

                // The audio flag is true only for AudioOnlyTS. If this call throws, no export
                // entry exists yet, so the catch blocks only update the result.
                var credentialsResponseData = await this.lanlaFenClient.GetUploadCredentialsAsync(uploadInfo.userToken, sourceFilePath, uploadInfo.uploadFormat == UploadFormatEnum.AudioOnlyTS, targetFilename, recording.DateRecorded, fileDescription);
                int lastProgress = 0;

                // Progress<T> runs this callback through the synchronization context captured when
                // it was created. lastProgress suppresses repeats, and because it starts at 0, an
                // initial report of 0 is never pushed while a later 10 is.
                var progressMonitor = new Progress<int>(p =>
                {
                    if (lastProgress != p)
                    {
                        var user = Hub.Clients.Client(clientid);
                        if (user != null)
                        {
                            user.recordingUploadProgress(recid, p);
                        }
                        lastProgress = p;
                    }
                });

                diagnosticLogger.Debug("Uploading " + sourceFilePath + " to " + targetFilename);

                // The connection is looked up again before each notification rather than once and
                // reused.
                var u = Hub.Clients.Client(clientid);
                if (u != null)
                {
                    u.recordingUploadStarted(recid);
                }

                logger.RecordingUploaded(User.GetInterviewerIdentity().User.UserName, recid, "CalneVo CloudScape", uploadInfo.emailAddress, targetFilename);
                // The export entry is created just before the transfer, so the catch blocks can
                // set its status if the upload fails or is cancelled.
                export = InsertExportEntry(recid, uploadInfo, targetFilename);
                await this.lanlaFenClient.UploadFileAsync(sourceFilePath, credentialsResponseData, progressMonitor, cancellationToken);
                result.status = UploadResultEnum.success;
                result.statusMsg = "success";

                u = Hub.Clients.Client(clientid);
                if (u != null)
                {
                    u.recordingUploadComplete(recid);
                }

                export.Status = ExportStatus.Complete;
            }
            catch (OperationCanceledException)
            {
                diagnosticLogger.Error("Upload cancelled");
                result.status = UploadResultEnum.cancelled;
                result.statusMsg = "Cancelled";

                var u = Hub.Clients.Client(clientid);
                if (u != null)
                {
                    u.recordingUploadFailed(recid, "User cancelled upload");
                }

                if (export != null)
                {
                    export.Status = ExportStatus.Cancelled;
                }
            }
            catch (Exception ex)
            {
                result.status = UploadResultEnum.failure;
                result.statusMsg = ex.Message;
                diagnosticLogger.Error("Error uploading recording: ", ex);

                var u = Hub.Clients.Client(clientid);
                if (u != null)
                {
                    u.recordingUploadFailed(recid, ex.Message);
                }

                if (export != null)
                {
                    export.Status = ExportStatus.Other;
                }
            }
            finally
            {
                // Runs after success, cancellation or failure alike, so the export entry and its
                // final status are persisted every time. If saving throws, that exception leaves
                // the action and replaces the result.
                await unitOfWork.SaveChangesAsync();
                Hub.Clients.All.recordingUpdate(recid);
            }

            // Every outcome handled above returns HTTP 200, and the status inside result tells
            // success, cancellation and failure apart.
            return Ok(result);
        }
        #endregion
    }
}
