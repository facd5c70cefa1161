/*
 * Exports a recording to the remote Obtelio service through three calls from the client. The login
 * call authenticates the partner, finds the remote user by email and asks for an MFA code. The
 * validate_mfa call exchanges that code for a user token. The upload_recording call can convert
 * the recording to MP4, creates a remote interview, gets upload credentials and uploads the file.
 * Progress goes to the caller's SignalR connection through the hub, and an Export row records the
 * outcome. The controller keeps no tokens between requests, so PartnerToken, UserToken, UserId and
 * EmailAddress travel back and forth in the ObtelioUploadInfo body. The constructor reads the
 * configuration and picks the mode and the client.
 */
using Common.Logging;
using Microsoft.AspNet.SignalR;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Logging;
using CalneVo.Interview.VideoExport;
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using PelleTra;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.Obtelio
{
    [RoutePrefix("api/v1/Integrations/Obtelio")]
    public class PelleTraController : BaseController
    {
        #region Member Fields

        IInterviewerUnitOfWork unitOfWork;
        private ILog diagnosticLogger;
        private ISecurityLogger logger;
        private IObtelioClient obtelioClient;
        /// <summary>
        /// Decides which client and uploader are used. Only Enabled talks to the real service, and
        /// OfflineDemo uses the mock client and mock uploader.
        /// </summary>
        private IntegrationMode integrationMode;
        /// <summary>
        /// The hub context is resolved on first use, so requests that send no notifications never
        /// touch the connection manager.
        /// </summary>
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(() => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());

        #endregion

        #region Constructors

        /// <summary>
        /// Sets the mode from two app settings. If PelleTra.Enabled is missing, unparsable or
        /// false, the mode is Disabled. If it is true and PelleTra.OfflineDemoMode parses as true,
        /// the mode is OfflineDemo. If OfflineDemoMode parses as false, is missing or is
        /// unparsable, the mode stays Enabled.
        /// </summary>
        public PelleTraController(IInterviewerUnitOfWork _unitOfWork, Security.Interface.IAuthenticationService _authentSvc,
            Security.Interface.IAuthorizationService _authorizSvc, ISecurityLogger _logger, ILog _diagnosticLog = null)
            : base(_unitOfWork, _authentSvc, _authorizSvc, _diagnosticLog)
        {
            this.unitOfWork = _unitOfWork;
            this.logger = _logger;
            this.diagnosticLogger = _diagnosticLog;
            this.integrationMode = IntegrationMode.Disabled;
            bool enabled = false;
            if (bool.TryParse(ConfigurationManager.AppSettings["PelleTra.Enabled"], out enabled) && enabled)
            {
                this.integrationMode = IntegrationMode.Enabled;

                bool offlineDemo = false;
                if (bool.TryParse(ConfigurationManager.AppSettings["PelleTra.OfflineDemoMode"], out offlineDemo))
                {
                    this.integrationMode = offlineDemo ? IntegrationMode.OfflineDemo : this.integrationMode;
                }
            }

            // This runs after the mode is chosen because it can downgrade Enabled to Disabled when
            // the credentials are incomplete.
            CreateObtelioClient();
        }

        private IHubContext Hub
        {
            get
            {
                return this.hub.Value;
            }
        }

        #endregion

        /// <summary>
        /// In Enabled mode it builds the client with the base address when all three settings are
        /// present. Otherwise it falls back to the account and password alone. If even those are
        /// missing, it logs an error and switches to Disabled, and the client stays null. In
        /// Disabled mode no client is created at all.
        /// </summary>
        private void CreateObtelioClient()
        {
            if (this.integrationMode == IntegrationMode.Enabled)
            {
                string baseAddress = ConfigurationManager.AppSettings["Obtelio.BaseAddress"];
                string partnerAccount = ConfigurationManager.AppSettings["Obtelio.ApiAccount"];
                string partnerPwd = ConfigurationManager.AppSettings["Obtelio.ApiPassword"];
                if (!string.IsNullOrEmpty(baseAddress) && !string.IsNullOrEmpty(partnerAccount) && !string.IsNullOrEmpty(partnerPwd))
                {
                    this.obtelioClient = new PelleTra.ObtelioClient(baseAddress, partnerAccount, partnerPwd, this.diagnosticLogger);
                }

                if (this.obtelioClient == null && !string.IsNullOrEmpty(partnerAccount) && !string.IsNullOrEmpty(partnerPwd))
                {
                    this.obtelioClient = new PelleTra.ObtelioClient(partnerAccount, partnerPwd, this.diagnosticLogger);
                }

                if (this.obtelioClient == null)
                {
                    diagnosticLogger.Error("Pelletra is not properly configured; check Web.Config");
                    this.integrationMode = IntegrationMode.Disabled;
                }
            }
            else if (this.integrationMode == IntegrationMode.OfflineDemo)
            {
                this.obtelioClient = new MockObtelioClient(); 
            }

            if (this.obtelioClient != null)
            {
                // Both the real client and the mock client get the diagnostic logger.
                this.obtelioClient.Logger = this.diagnosticLogger;
            }
        }

        #region Login to Obtelio 

        /// <summary>
        /// GET /api/v1/Integrations/Obtelio/login?emailAddress={emailAddress}
        ///   
        /// </summary>
        [HttpGet]
        [Route("login")]
        public async Task<IHttpActionResult> LoginToObtelioAsync([FromUri] string emailAddress)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            // The response object is created before the try so that the auth-failure handler can
            // return it with a failure status.
            ObtelioUploadInfo uploadInfo = new ObtelioUploadInfo();
            try
            {
                if (this.obtelioClient == null)
                {
                    // This lands in the general catch below and becomes a 500 response, not a
                    // failure status.
                    throw new ApplicationException("Pelletra is not properly configured");
                }

                uploadInfo.PartnerToken = await this.obtelioClient.AuthenticateClientAsync();
                var allUsers = await obtelioClient.GetUsersAsync();

                // Uses an exact, case-sensitive string comparison and takes the first match.
                ObtelioUser obtelioUser = allUsers.Find(u => u.Email == emailAddress);
                if (obtelioUser == null)
                {
                    // A missing user is reported as 200 OK with a failure status, so the client
                    // has to check result.status.
                    uploadInfo.result.status = UploadResultEnum.failure;
                    uploadInfo.result.statusMsg = "Guardify user '" + emailAddress + "' not found.";
                    return Ok(uploadInfo);
                }

                uploadInfo.UserId = obtelioUser.Id;
                uploadInfo.EmailAddress = emailAddress;

                // The returned uploadInfo now carries PartnerToken, UserId and EmailAddress. The
                // client must post it back to validate_mfa together with the code it receives.
                await this.obtelioClient.RequestMFACode(emailAddress);

                return Ok(uploadInfo);
            }
            catch (ObtelioClientAuthException)
            {
                uploadInfo.result.status = UploadResultEnum.failure;
                uploadInfo.result.statusMsg = "Guardify client authentication failed.  Please verify that\r\n\r\n"
                    + "1) The Guardify API account and password are correct in the Guardify integration configuration\r\n"
                    + "2) The Guardify API account email address has been registered with Guardify support.";
                return Ok(uploadInfo);
            }
            catch (Exception ex)
            {
                diagnosticLogger.Error(ex);
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// POST /api/v1/Integrations/Obtelio/validate_mfa
        ///   
        /// </summary>
        [HttpPost]
        [Route("validate_mfa")]
        public async Task<IHttpActionResult> ValidateMFACode([FromUri] string mfaCode, [FromBody] ObtelioUploadInfo uploadInfo)
        {
            // The result starts as success and is overwritten only if getting the token throws.
            // Either way the response is 200 with the updated uploadInfo, which now holds
            // UserToken for the upload call.
            uploadInfo.result = new Models.UploadResult() { status = UploadResultEnum.success, statusMsg = "Success" };

            try
            {
                // The client instance has no partner token of its own for this request, so the one
                // issued at login is copied from the body before the token exchange.
                this.obtelioClient.PartnerToken = uploadInfo.PartnerToken;
                var userToken = await this.obtelioClient.GetUserTokenAsync(uploadInfo.EmailAddress, mfaCode);
                uploadInfo.UserToken = userToken;
            }
            catch (Exception ex)
            {
                this.diagnosticLogger.Error(ex);
                uploadInfo.result.status = UploadResultEnum.failure;
                uploadInfo.result.statusMsg = ex.Message;
            }

            return Ok(uploadInfo);
        }

        /// <summary>
        /// POST /api/v1/Integrations/Obtelio/upload_recording/{recId}
        ///   
        /// </summary>
        [HttpPost]
        [Route("upload_recording/{recId}")]
        [Attributes.Authorization.RecordingExportAuthorize]
        public async Task<IHttpActionResult> UploadRecordingAsync(int recid, string clientid, [FromBody] ObtelioUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (uploadInfo.uploadService != UploadServiceEnum.Obtelio)
            {
                return BadRequest();
            }

            // Both tokens come from the earlier login and validate_mfa responses that the client
            // posts back.
            this.obtelioClient.PartnerToken = uploadInfo.PartnerToken;
            this.obtelioClient.UserToken = uploadInfo.UserToken;

            Interview.Data.WebApi.Models.UploadResult result = new Models.UploadResult() { status = UploadResultEnum.success, statusMsg = "success" };

            Export export = null;
            try
            {
                Recording recording = GetAuthorizationEntity<Recording>();
                string relativeRecPath = GetRelativePathToRecordingFile(uploadInfo, recording);
                // The asset path chosen by upload format is resolved against the RecordingFileDir
                // setting.
                string sourceFilePath = Path.Combine(ConfigurationManager.AppSettings["RecordingFileDir"],
                    relativeRecPath);

                // convert the recording to MP4 file if it is in formats like MOV or MKV
                if (UploadFormatEnum.StandardMp4 == uploadInfo.uploadFormat)
                {
                    // The conversion returns a different file path, so sourceFilePath now points
                    // to the MP4 copy, while relativeRecPath still names the asset picked by
                    // format.
                    sourceFilePath = await ConvertToMp4Async(recording, clientid, sourceFilePath, cancellationToken);
                }

                // inform caller that the export has started
                var recordingUploadProgress = Hub.Clients.Client(clientid);
                if (recordingUploadProgress != null)
                {
                    recordingUploadProgress.recordingUploadStarted(recid);
                }

                // A null name becomes an empty string before trimming.
                string subjectFirstname = (uploadInfo.SubjectFirstName ?? "").Trim();
                string subjectLastname = (uploadInfo.SubjectLastName ?? "").Trim();

                ObtelioInterviewInfo interviewInfo = new ObtelioInterviewInfo()
                {
                    InterviewDate = recording.DateRecorded,
                    CaseNumber = recording.CaseNumber,

                    SubjectFirstName = subjectFirstname,
                    SubjectLastName = subjectLastname,
                    SubjectDob = uploadInfo.SubjectDob,
                    IncidentDate = uploadInfo.IncidentDate,
                    LeaCaseNumber = uploadInfo.LeaCaseNumber,
                };

                // The "s" format gives yyyy-MM-ddTHH:mm:ss, and removing the colons gives a name
                // like "Interview 42 (yyyy-MM-ddTHHmmss)".
                var targetFilename = "Interview " + recording.RecordingID.ToString() + " (" + recording.DateRecorded.ToString("s").Replace(":", "") + ")";
                if (!string.IsNullOrEmpty(uploadInfo.targetFilename))
                {
                    // A caller-supplied name replaces the default name, but the extension is still
                    // appended below.
                    targetFilename = uploadInfo.targetFilename;
                }

                // The extension comes from relativeRecPath, the path before any MP4 conversion.
                targetFilename = targetFilename + Path.GetExtension(relativeRecPath);

                // The interview must exist first, because its id is needed to get the upload
                // credentials.
                var interviewId = await this.obtelioClient.AddInterviewAsync(uploadInfo.EmailAddress, uploadInfo.UserId, interviewInfo);

                var fileName = Path.GetFileName(sourceFilePath);
                var uploadCredentials = await this.obtelioClient.GetUploadCredentialsAsync(uploadInfo.EmailAddress, interviewId, targetFilename);
                // Any mode other than Enabled gets the simulated uploader.
                IObtelioUploader uploader = (this.integrationMode != IntegrationMode.Enabled)
                    ? new MockObtelioUploader(this.obtelioClient, this.diagnosticLogger)
                    : new PelleTra.Uploader(uploadCredentials);
                uploader.Logger = this.diagnosticLogger;

                // The callback remembers the last value it sent, so repeated percentages are not
                // pushed to the client again.
                int lastProgress = 0;
                IProgress<int> progress = new Progress<int>(p =>
                {
                    // don't update if progress has not changed.
                    if (lastProgress != p)
                    {
                        var progressClient = Hub.Clients.Client(clientid);
                        if (progressClient != null)
                        {
                            progressClient.recordingUploadProgress(recid, p);
                        }

                        lastProgress = p;
                    }
                });

                // The audit log entry and the Export row are written before the upload starts.
                // This means a failed or cancelled upload still leaves a row for the catch blocks
                // to mark.
                logger.RecordingUploaded(this.User.GetInterviewerIdentity().User.UserName, recid, "Guardify", uploadInfo.EmailAddress, targetFilename);
                export = InsertExportEntry(recid, uploadInfo, targetFilename);

                // Success is decided by UploadAsync returning without throwing. Its bool result is
                // not read.
                await uploader.UploadAsync(sourceFilePath, uploadCredentials, progress, cancellationToken);

                result.status = UploadResultEnum.success;
                result.statusMsg = "success";

                recordingUploadProgress = Hub.Clients.Client(clientid);
                if (recordingUploadProgress != null)
                {
                    recordingUploadProgress.recordingUploadComplete(recid);
                }

                export.Status = ExportStatus.Complete;
            }
            catch (OperationCanceledException)
            {
                diagnosticLogger.Error("Upload cancelled");

                result.status = UploadResultEnum.cancelled;
                result.statusMsg = "Cancelled";

                var recordingUploadProgress = Hub.Clients.Client(clientid);
                if (recordingUploadProgress != null)
                {
                    recordingUploadProgress.recordingUploadFailed(recid, "User cancelled upload");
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

                var recordingUploadProgress = Hub.Clients.Client(clientid);
                if (recordingUploadProgress != null)
                {
                    recordingUploadProgress.recordingUploadFailed(recid, ex.Message);
                }

                if (export != null)
                {
                    export.Status = ExportStatus.Failed;
                }
            }
            finally
            {
                // Runs whatever the outcome. It saves the Export row and its final status, then
                // tells every connected client that the recording changed. The method then returns
                // 200 with the result, even on failure.
                await unitOfWork.SaveChangesAsync();
                Hub.Clients.All.recordingUpdate(recid);
            }

            return Ok(result);
        }

        /// <summary>
        /// Both Original and StandardMp4 start from the Native asset, because StandardMp4 converts
        /// that file afterwards. Any unknown format also falls back to Native.
        /// </summary>
        private string GetRelativePathToRecordingFile(ObtelioUploadInfo uploadInfo,
            Recording recording)
        {
            BaseController.RecordingAssetType assetType;
            switch (uploadInfo.uploadFormat)
            {
                case UploadFormatEnum.Original:
                    assetType = RecordingAssetType.Native;
                    break;

                case UploadFormatEnum.StandardMp4:
                    assetType = RecordingAssetType.Native;
                    break;

                case UploadFormatEnum.SmallTS:
                    assetType = RecordingAssetType.VodVideo;
                    break;

                case UploadFormatEnum.AudioOnlyTS:
                    assetType = RecordingAssetType.VodAudio;
                    break;

                default:
                    assetType = RecordingAssetType.Native;
                    break;
            }

            return GetRelativePathToRecordingAsset(recording, assetType);
        }

        /// <summary>
        /// The MP4 is cached next to the source as AuthenticationCode.mp4. If that file already
        /// exists, conversion and the "preparing" notification are skipped and the cached path is
        /// returned.
        /// </summary>
        private async Task<string> ConvertToMp4Async(Recording recording, string clientid, string sourceFilePath, CancellationToken cancellationToken)
        {
            // Conversion progress uses the same recordingUploadProgress message as the upload. The
            // caller sees conversion percentages first and then upload percentages on the same
            // channel.
            IProgress<int> progress = new Progress<int>(p =>
            {
                var recordingUploadProgress = Hub.Clients.Client(clientid);
                if (recordingUploadProgress != null)
                {
                    recordingUploadProgress.recordingUploadProgress(recording.RecordingID, p);
                }
            });

            string cachedExportFilePath = Path.Combine(Path.GetDirectoryName(sourceFilePath), recording.AuthenticationCode + ".mp4");
            if (!System.IO.File.Exists(cachedExportFilePath))
            {
                // notify the caller that the conversion is starting.
                var recordingUploadProgress = Hub.Clients.Client(clientid);
                if (recordingUploadProgress != null)
                {
                    recordingUploadProgress.recordingUploadPreparing(recording.RecordingID);
                }

                // A null Duration is treated as 0.
                double durationMS = (double)(recording.Duration ?? 0) / 10000;
                await ConvertToMp4Async(sourceFilePath, cachedExportFilePath, durationMS, cancellationToken, progress);
            }
            sourceFilePath = cachedExportFilePath;
            return sourceFilePath;
        }

        private async Task ConvertToMp4Async(string sourceFilePath, string outputFilePath, double durationMS, CancellationToken cancellationToken, IProgress<int> progress)
        {
            MOVVideoExporter exporter = new MOVVideoExporter(MOVExportMode.LargerFilesNoTranscode, null, false);
            await exporter.ExportVideoAsync(sourceFilePath, outputFilePath, false, durationMS, cancellationToken, progress);
        }

        /// <summary>
        /// The row is tied to the current user's id. Its Status is changed later by
        /// UploadRecordingAsync and saved in that method's finally block.
        /// </summary>
        private Export InsertExportEntry(int recid, ObtelioUploadInfo uploadInfo, string targetFilename)
        {
            Export export = unitOfWork.ExportRepository.InsertExportEntry(recid, this.User.GetInterviewerUser().Id, uploadInfo, targetFilename);

            return export;
        }

        #endregion
    }
}
