/*
 * Exposes Web API endpoints that list users from the Axon Evidence service and upload a stored
 * interview recording to it, reporting progress to the requesting browser over SignalR. Settings
 * read in the constructor choose between a real client, a mock client for offline demos, or none,
 * and the same mode later picks the matching uploader. An upload flows from Post through
 * UploadRecordingAsync, which resolves the recording file and target name, into
 * UploadToAxonEvidence. That method logs in, audits the request, inserts an export row, sends the
 * file with bookmarks as markers, and saves the row's final status. Notifications go to the
 * caller's connection id, plus a broadcast to all clients after the upload attempt.
 */
namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.AxonEvidence
{
    using Common.Logging;
    using Interview.Data.Entities.Service.Net45.Models;
    using Interview.Data.Service.Persistence.UnitsOfWork;
    using Interview.Data.WebApi.Attributes.Authorization;
    using Interview.Data.WebApi.Controllers;
    using Interview.Data.WebApi.Hubs;
    using Interview.Data.WebApi.Models;
    using Interview.Data.WebApi.Models.Extensions;
    using Interview.Logging;
    using Interview.Security.Interface;
    using Microsoft.AspNet.SignalR;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Description;
    using System.Web.Http.Results;

    [RoutePrefix("api/v1/Integrations/AxonEvidence")]
    public class AxonEvidenceIntegrationController : BaseController
    {
        private IInterviewerUnitOfWork unitOfWork;
        private ISecurityLogger logger;
        private ILog diagnosticLogger;
        /// <summary>
        /// Stays None unless AxonEvidenceIntegration.Enabled parses as true; both the client
        /// factory and the uploader factory branch on it.
        /// </summary>
        private IntegrationMode integrationMode = IntegrationMode.None;
        private AxonEvidenceIntegration.IAxonClient axonClient;
        /// <summary>
        /// Lazy, so the hub context is looked up from GlobalHost only on first use rather than
        /// whenever a controller instance is built.
        /// </summary>
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(() => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());

        public AxonEvidenceIntegrationController(IInterviewerUnitOfWork _unitOfWork, ISecurityLogger _logger, IAuthenticationService authSvc, IAuthorizationService authzSvc, ILog _diagnosticLogger) : base(_unitOfWork, authSvc, authzSvc, _diagnosticLogger)
        {
            this.unitOfWork = _unitOfWork;
            this.logger = _logger;
            this.diagnosticLogger = _diagnosticLogger;

            bool integrationEnabled = false;
            // A missing or unparsable setting makes TryParse return false, so the integration
            // stays off. OfflineDemoMode is only read once Enabled is true; if it is missing or
            // false, the mode stays Connected.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["AxonEvidenceIntegration.Enabled"], out integrationEnabled) && integrationEnabled)
            {
                this.integrationMode = IntegrationMode.Connected;

                bool offlineDemoMode = false;
                if (Boolean.TryParse(ConfigurationManager.AppSettings["AxonEvidenceIntegration.OfflineDemoMode"], out offlineDemoMode))
                {
                    this.integrationMode = offlineDemoMode ? IntegrationMode.OfflineDemo : this.integrationMode;
                }
            }

            // Must run after the mode is settled, since GetAxonEvidenceClient reads
            // integrationMode to decide which client to build.
            this.axonClient = GetAxonEvidenceClient();
        }

        /// <summary>
        /// Uploads one recording: recid names it, clientid is the SignalR connection that receives
        /// progress and completion messages, and cancellationToken flows down to the uploader.
        /// </summary>
        [RecordingExportAuthorize]
        [Route("Upload/{recid:int}")]
        [ResponseType(typeof(UploadResult))]
        public async Task<IHttpActionResult> Post(int recid, string clientid, AxonEvidenceUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            try
            {
                // These handlers log anything that still escapes the upload path and return a 500
                // carrying the exception.
                return await UploadRecordingAsync(recid, clientid, uploadInfo, cancellationToken);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                this.diagnosticLogger.Error(ex);
                return this.InternalServerError(ex);
            }
            catch (Exception ex)
            {
                this.diagnosticLogger.Error(ex);
                return this.InternalServerError(ex);
            }
        }

        [AnyAuthorize(true)]
        [Route("Users")]
        [HttpGet]
        [ResponseType(typeof(IEnumerable<Models.AxonUser>))]
        public async Task<IHttpActionResult> GetAxonUsers()
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            try
            {
                // A fresh login precedes the user lookup, because the client is created with this
                // controller instance and holds no earlier session.
                await this.LoginAsync();

                var users = await GetUsersAsync();

                // Only these four fields are copied into the response model, so other properties
                // of the service's user objects are not returned.
                return this.Ok(users.Select(u =>
                {
                    return new Models.AxonUser()
                    {
                        UserName = u.UserName,
                        Id = u.Id,
                        FirstName = u.FirstName,
                        LastName = u.LastName
                    };
                }));
            }
            catch (Exception ex)
            {
                this.diagnosticLogger.Error(ex);
                return this.InternalServerError(ex);
            }
        }

        private async Task<IList<AxonEvidenceIntegration.AxonUser>> GetUsersAsync()
        {
            return await this.axonClient.GetUsersAsync();
        }

        private async Task LoginAsync()
        {
            await this.axonClient.LoginAsync();
        }

        private AxonEvidenceIntegration.IAxonClient GetAxonEvidenceClient()
        {
            // Connection settings come straight from AppSettings and are passed on unchecked.
            if (this.integrationMode == IntegrationMode.Connected)
            {
                return new AxonEvidenceIntegration.AxonClient(this.diagnosticLogger)
                {
                    BaseAddress = ConfigurationManager.AppSettings["AxonEvidence.BaseAddress"],
                    PartnerID = ConfigurationManager.AppSettings["AxonEvidence.PartnerID"],
                    ClientID = ConfigurationManager.AppSettings["AxonEvidence.ClientID"],
                    ClientSecret = ConfigurationManager.AppSettings["AxonEvidence.ClientSecret"]
                };
            }
            else if (this.integrationMode == IntegrationMode.OfflineDemo)
            {
                return new AxonEvidenceIntegration.MockAxonClient();
            }
            else
            {
                // With integration off, no client exists.
                return null;
            }
        }

        private async Task<IHttpActionResult> UploadRecordingAsync(int recid, string clientid, AxonEvidenceUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            // Only Axon Evidence is accepted as the upload service; any other value gets a 400
            // before the recording is touched.
            if (uploadInfo.uploadService != UploadServiceEnum.AxonEvidence)
            {
                return this.BadRequest();
            }

            try
            {
                // The recording's id, date and metadata feed the filename and the evidence info
                // built later.
                var recording = GetAuthorizationEntity<Recording>();

                // Map the requested upload format to a recording asset type.
                RecordingAssetType recordingAssetType = RecordingAssetType.Native;
                // Unrecognised formats fall back to the native asset, the same as Original.
                switch (uploadInfo.uploadFormat)
                {
                    case UploadFormatEnum.Original:
                        recordingAssetType = RecordingAssetType.Native;
                        break;
                    case UploadFormatEnum.SmallTS:
                        recordingAssetType = RecordingAssetType.VodVideo;
                        break;
                    case UploadFormatEnum.AudioOnlyTS:
                        recordingAssetType = RecordingAssetType.VodAudio;
                        break;
                    default:
                        recordingAssetType = RecordingAssetType.Native;
                        break;
                }

                // Get the local path for the recording asset to publish.
                var relativePath = GetRelativePathToRecordingAsset(recording, recordingAssetType);
                // The relative asset path is joined to the RecordingFileDir setting to give the
                // file that the uploader reads.
                var physicalFilesRootFolder = ConfigurationManager.AppSettings["RecordingFileDir"];
                var sourceFilePath = Path.Combine(physicalFilesRootFolder, relativePath);

                // Append '(<recording_id> - <Date>)' to the destination filename so it's easy to associate it with an interview.
                string destinationFilename = $"Interview {recording.RecordingID.ToString()} ({recording.DateRecorded.ToString("s").Replace(":", "")})";
                // The generated name uses the sortable "s" format with colons stripped, so a time
                // of 10:05:30 appears as 100530. A caller-supplied target name replaces the
                // generated one entirely, including the id and timestamp.
                if (!string.IsNullOrEmpty(uploadInfo.targetFilename))
                {
                    destinationFilename = uploadInfo.targetFilename;
                }

                // The asset's extension is added in both cases, so a target name "Statement"
                // becomes "Statement.ts" for a .ts asset; callers pass the name without an
                // extension.
                destinationFilename += Path.GetExtension(relativePath);

                return await UploadToAxonEvidence(recording, clientid, uploadInfo, sourceFilePath, destinationFilename, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation that reaches this level is answered with a plain 200 and no body,
                // not with an error.
                return this.Ok();
            }
            catch (Exception ex)
            {
                // Errors raised before UploadToAxonEvidence enters its own try block, such as
                // login or user lookup failures, are pushed to the requesting client as
                // recordingUploadFailed, then logged and returned as a 500.
                dynamic clientRef = this.Hub.Clients.Client(clientid);
                if (clientRef != null)
                {
                    clientRef.recordingUploadFailed(recid, ex.Message);
                }

                this.diagnosticLogger.Error(ex);
                return this.InternalServerError(ex);
            }
        }

        private async Task<IHttpActionResult> UploadToAxonEvidence(Recording recording, string clientid, AxonEvidenceUploadInfo uploadInfo, string sourceFilePath, string targetFilename, CancellationToken cancellationToken)
        {
            int recid = recording.RecordingID;
            string serviceName = "Axon Evidence";
            this.diagnosticLogger.Info($"Uploading recording {recid} to {serviceName}, filename =  {targetFilename} ");

            await this.LoginAsync();
            var users = await this.GetUsersAsync();
            // The owner's full name is used only for the audit entry; if no user has that id, the
            // name is null and the upload still proceeds.
            string username = users.Where(u => u.Id == uploadInfo.userId).Select(u => u.FullName).FirstOrDefault();

            // The uploader is built for the same mode as the client and is handed the client that
            // was just logged in.
            var uploader = CreateUploader();

            // Progress<T> posts each reported value through the context captured at construction,
            // and each value is forwarded to the caller's connection as recordingUploadProgress.
            var progress = new Progress<double>(p =>
            {
                dynamic clientRef = this.Hub.Clients.Client(clientid);
                if (clientRef != null)
                {
                    clientRef.recordingUploadProgress(recid, p);
                }
            });

            // Every branch of the try below overwrites status and statusMsg.
            UploadResult result = new UploadResult();

            // Inform the UI that we are uploading this specific recording
            dynamic mclientRef = this.Hub.Clients.Client(clientid);
            if (mclientRef != null)
            {
                mclientRef.recordingUploadStarted(recid);
            }

            // Write an event log entry.  This part is executed when then Post method is activated.
            logger.RecordingUploaded(
                this.User.GetInterviewerIdentity().User.UserName,
                recid,
                serviceName,
                username,
                targetFilename);


            // The audit entry above is written before the upload runs, so it records the attempt
            // whatever the outcome. Bookmarks are loaded and the export row is inserted outside
            // the try, so if either throws, the finally block is never reached and the row is not
            // saved here.
            var bookmarks = await this.unitOfWork.BookmarkRepository.GetRecordingBookmarks(recid);

            //Insert an export entry into the repository.
            Export export = this.InsertExportEntry(recid, uploadInfo, targetFilename);

            // Once all is said and done, save either way.
            try
            {
                // The description joins subject, interviewer and room on newlines; the case number
                // becomes the external id, and the recording time is sent in UTC.
                var info = new AxonEvidenceIntegration.EvidenceInfo()
                {
                    OwnerId = uploadInfo.userId,
                    SourceFilePath = sourceFilePath,
                    Title = targetFilename,
                    Description = "Subject: " + recording.Subject + "\nInterviewer: " + recording.Interviewer + "\nSource: " + recording.Room,
                    ExternalId = recording.CaseNumber,
                    RecordedOn = recording.DateRecorded.ToUniversalTime(),
                    Notes = recording.Notes,
                    MimeType = GetMimeTypeForRecording(sourceFilePath)
                };

                int markerIndex = 0;
                // Bookmarks become markers named marker0, marker1 and so on, in the order
                // returned; the post-increment gives the first one index 0. MediaTime is divided
                // by 10000, so a bookmark at 50000000 becomes a marker at 5000.
                bookmarks.ToList().ForEach(b => info.Markers.Add(new AxonEvidenceIntegration.AxonMarker(b.MediaTime / 10000, string.Format("marker{0}", markerIndex++), b.Description)));

                // A false return counts as a failure without an exception; only the true path
                // sends recordingUploadComplete.
                if (await uploader.UploadAsync(info, progress, cancellationToken))
                {
                    result.status = UploadResultEnum.success;
                    result.statusMsg = "Success";

                    var clientRef = this.Hub.Clients.Client(clientid);
                    if (clientRef != null)
                    {
                        clientRef.recordingUploadComplete(recid);
                    }

                    export.Status = ExportStatus.Completed;
                }
                else
                {
                    result.status = UploadResultEnum.failure;
                    result.statusMsg = "Failed";
                    export.Status = ExportStatus.Failed;
                }

            }
            catch (OperationCanceledException)
            {
                // Cancellation is shown to the client as a failure message, but the method still
                // returns a 200 with status cancelled.
                result.status = UploadResultEnum.cancelled;
                result.statusMsg = "Cancelled";

                var clientRef = this.Hub.Clients.Client(clientid);
                if (clientRef != null)
                {
                    clientRef.recordingUploadFailed(recid, "User cancelled upload");
                }

                export.Status = ExportStatus.Cancelled;
            }
            catch (Exception ex)
            {
                result.status = UploadResultEnum.failure;
                result.statusMsg = "Error: " + ex.Message;

                this.diagnosticLogger.Error(ex);

                var clientRef = this.Hub.Clients.Client(clientid);
                if (clientRef != null)
                {
                    clientRef.recordingUploadFailed(recid, ex.Message);
                }

                export.Status = ExportStatus.Failed;
            }
            finally
            {
                // This part is executed when then Post method is activated.

                await this.unitOfWork.SaveChangesAsync();

                // The save just above persists the export row with whichever status the branches
                // set. Afterwards every connected client, not only the requester, receives
                // recordingUpdate for this recording.
                this.Hub.Clients.All.recordingUpdate(recid);
            } // Finally

            // Send a response regardless of the status result of the actual uploads.
            if (result.status == UploadResultEnum.failure)
            {
                // Failures return a bare 500 without the result body; success and cancellation
                // both return 200 with the result.
                return this.InternalServerError();
            }
            else
            {
                return this.Ok(result); 
            }
        }

        private AxonEvidenceIntegration.IEvidenceUploader CreateUploader()
        {
            if (this.integrationMode == IntegrationMode.Connected)
            {
                // Both uploaders receive the shared client, which UploadToAxonEvidence has already
                // logged in.
                return new AxonEvidenceIntegration.EvidenceUploader(this.axonClient, diagnosticLogger);
            }
            else if (this.integrationMode == IntegrationMode.OfflineDemo)
            {
                return new MockEvidenceUploader(this.axonClient, this.diagnosticLogger);
            }
            else
            {
                return null;
            }
        }

        private string GetMimeTypeForRecording(string sourceFilePath)
        {
            // Matching is case-insensitive through ToLower; .mkv, an unlisted extension and a path
            // with no extension all map to video/mp4.
            string ext = Path.GetExtension(sourceFilePath).ToLower();
            if (ext == ".ts")
            {
                return "video/mp2t";
            }
            else if (ext == ".dvr-ms")
            {
                return "video/x-ms-dvr";
            }
            else if (ext == ".wtv")
            {
                return "video/mpeg";
            }
            else if (ext == ".mkv")
            {
                return "video/mp4";
            }
            else
            {
                return "video/mp4";
            }
        }

        private Export InsertExportEntry(int recid, AxonEvidenceUploadInfo uploadInfo, string targetFilename)
        {
            // The export is recorded against the current interviewer's user id; the row is
            // persisted only by a later SaveChangesAsync.
            return this.unitOfWork.ExportRepository.InsertExportEntry(recid, this.User.GetInterviewerUser().Id, uploadInfo, targetFilename);
        }

        private IHubContext Hub
        {
            get
            {
                // The first access resolves the InterviewerHub context, and later accesses reuse
                // it for this controller instance.
                return this.hub.Value;
            }
        }
    }
}
