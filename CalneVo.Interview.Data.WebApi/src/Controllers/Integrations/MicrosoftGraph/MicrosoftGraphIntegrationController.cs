using Azure.Identity;
using Azure.Core;
using Common.Logging;
using Microsoft.AspNet.SignalR;
using Microsoft.Graph;
using Newtonsoft.Json;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security.Interface;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.Practices.TransientFaultHandling;
using SimpleInjector;
using CalneVo.Interview.Data.Entities.Service.Net45;
using TrackableEntities.Patterns;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.MicrosoftGraph
{
    [RoutePrefix("api/v1/Integrations/MicrosoftGraph")]
    public class MicrosoftGraphIntegrationController : BaseController
    {
        private IInterviewerUnitOfWork unitOfWork;
        private ISecurityLogger logger;
        ILog diagnosticLogger;

        private IntegrationMode integrationMode;

        public MicrosoftGraphIntegrationController(IInterviewerUnitOfWork _unitOfWork, ISecurityLogger _logger, IAuthenticationService authSvc, IAuthorizationService authzSvc, ILog _diagnosticLogger)
            : base(_unitOfWork, authSvc, authzSvc, _diagnosticLogger)
        {
            unitOfWork = _unitOfWork;
            logger = _logger;
            diagnosticLogger = _diagnosticLogger;

            // determine integration mode
            integrationMode = IntegrationMode.Production;

            // first, if we're not enabled, just go to Production mode (which means unchanged behaviour)
            bool bEnabled = false;
            // Any value that is missing or does not parse as a boolean leaves the mode at
            // Production.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["MicrosoftGraphIntegration.Enabled"], out bEnabled) && bEnabled)
            {
                // if we are enabled, we're in Integrated mode unless OfflineDemoMode is enabled as well
                integrationMode = IntegrationMode.Integrated;
                bool bOfflineDemoMode = false;
                if (Boolean.TryParse(ConfigurationManager.AppSettings["MicrosoftGraphIntegration.OfflineDemoMode"], out bOfflineDemoMode))
                {
                    // A parsed true selects OfflineDemo; a parsed false keeps Integrated. A
                    // missing or unparsable value leaves Integrated as well.
                    integrationMode = bOfflineDemoMode ? IntegrationMode.OfflineDemo : integrationMode; // if we are set to OfflineDemoMode, don't let anything later change mode to Integrated
                }
            }

        }

        /// <summary>
        /// Upload a recording to Microsoft SharePoint or OneDrive
        /// </summary>
        /// <param name="recid">Record Id</param>
        /// <param name="cancellationToken"></param>
        /// <param name="uploadInfo">Details of the upload operation</param>
        /// <returns>An http 200 OK response if successful</returns>
        [Route("Upload/{recid:int}")]
        [ResponseType(typeof(UploadResult))]
        [RecordingExportAuthorize]
        public async Task<IHttpActionResult> Post(Int32 recid, string clientid, MicrosoftGraphUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                return await UploadRecordingAsync(recid, clientid, uploadInfo, cancellationToken);
            }
            catch (ServiceException se)
            {
                return InternalServerError(se);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        private async Task<IHttpActionResult> UploadRecordingAsync(int recid, string clientid, MicrosoftGraphUploadInfo uploadInfo, CancellationToken cancellationToken)
        {
            if ((uploadInfo.uploadService != UploadServiceEnum.OneDrive) && (uploadInfo.uploadService != UploadServiceEnum.SharePoint))
            {
                return BadRequest();
            }

            string sourceFilePath = String.Empty;
            string targetFilename = String.Empty;

            try
            {
                // determine the path to the recording file on the Interview Server

                Recording recording = this.GetAuthorizationEntity<Recording>();

                RecordingAssetType assetType;
                switch (uploadInfo.uploadFormat)
                {
                    case UploadFormatEnum.Original:
                        assetType = RecordingAssetType.Native;
                        break;
                    case UploadFormatEnum.SmallTS:
                        assetType = RecordingAssetType.VodVideo;
                        break;
                    case UploadFormatEnum.AudioOnlyTS:
                        assetType = RecordingAssetType.VodAudio;
                        break;
                    // An unrecognised format falls back to the native recording.
                    default:
                        assetType = RecordingAssetType.Native;
                        break;
                }

                string relativePathToRecordingAsset = GetRelativePathToRecordingAsset(recording, assetType);  // e.g. 153332/2013/8338.mp4
                sourceFilePath = Path.Combine(ConfigurationManager.AppSettings["RecordingFileDir"], relativePathToRecordingAsset);

                // determine the target filename (to be used to upload a renamed file to the upload service)
                targetFilename = String.Format("Interview {0} ({1})", recording.RecordingID.ToString(), recording.DateRecorded.ToString("s").Replace(":", ""));
                // A null or empty targetFilename keeps the generated name.
                if (!String.IsNullOrEmpty(uploadInfo.targetFilename))
                {
                    targetFilename = uploadInfo.targetFilename;
                }
                // The extension always comes from the source asset, so a caller-supplied name
                // cannot change the file type.
                targetFilename = targetFilename + Path.GetExtension(relativePathToRecordingAsset);

                return await UploadViaMicrosoftGraphAsync(recid, clientid, uploadInfo, sourceFilePath, targetFilename, cancellationToken);
            }
            catch (OperationCanceledException ace)
            {
                return Ok();
            }
            catch (Exception ex)
            {
                dynamic c = Hub.Clients.Client(clientid);
                if (c != null)
                {
                    c.recordingUploadFailed(recid, ex.Message);
                }

                return Ok();
            }
        }

        private async Task<IHttpActionResult> UploadViaMicrosoftGraphAsync(int recid, string clientid, MicrosoftGraphUploadInfo uploadInfo, string sourceFilePath, string targetFilename, CancellationToken cancellationToken)
        {
            string serviceName = (uploadInfo.uploadService == UploadServiceEnum.SharePoint ? "Microsoft SharePoint" : "Microsoft OneDrive");

            diagnosticLogger.Info(string.Format("Uploading recording {0} to {1}, filename =  {2} ", recid, serviceName, targetFilename));

            // our Azure.Identity credential
            List<string> oboScopes = new List<string>() { "Files.ReadWrite.All" };
            oboScopes.Add("User.Read");

            string oboClientId = ConfigurationManager.AppSettings["AzureAD.InterviewerApiAppId"];
            string oboTenantId = ConfigurationManager.AppSettings["AzureAD.TenantId"];
            string oboClientSecret = ConfigurationManager.AppSettings["AzureAD.ClientSecret"];
            
            // determine total size of file to be uploaded (for % reporting)
            FileInfo finfo = new FileInfo(sourceFilePath);
            // Throws if the file does not exist. That happens before the export row is inserted,
            // so no export record is written for a missing file.
            long totalLength = finfo.Length;

            // keep track of result
            var result = new UploadResult();

            Export export = null;

            try
            {
                // log the user that is doing the recording upload
                export = InsertExportEntry(recid, uploadInfo, targetFilename);

                GraphServiceClient graphServiceClient = null;

                // Integrated mode (Production is the same value) builds a Graph client. In
                // OfflineDemo it stays null, and the OfflineDemo branch below does not use it.
                if (integrationMode == IntegrationMode.Integrated)
                {
                    // actual authentication
                    // The sign-in authority is the one the client is given (AzureAD.AuthorizationHost), taken as it is.
                    var oboOptions = new OnBehalfOfCredentialOptions { AuthorityHost = new Uri(ConfigurationManager.AppSettings["AzureAD.AuthorizationHost"]), DisableInstanceDiscovery = true };
                    OnBehalfOfCredential credential = new OnBehalfOfCredential(oboTenantId, oboClientId, oboClientSecret, uploadInfo.oboToken, oboOptions);
                    graphServiceClient = new GraphServiceClient(credential, oboScopes);

                    // look up the user
                    var authenticatedUser = await graphServiceClient.Me.Request().GetAsync();
                    string authenticatedUserInfo = authenticatedUser.DisplayName + " (" + authenticatedUser.UserPrincipalName + ")";

                    // log activity
                    logger.RecordingUploaded(User.GetInterviewerIdentity().User.UserName, recid, serviceName, authenticatedUserInfo, targetFilename);
                    diagnosticLogger.Info(string.Format("Uploading recording {0} as {1}", recid, authenticatedUserInfo));
                }

                // set up progress delegate
                var progressDelegate = new Progress<long>(p =>
                {
                    // only report progress while the export is still in progress
                    if (export.Status == ExportStatus.InProgress)
                    {
                        dynamic c = Hub.Clients.Client(clientid);
                        if (c != null)
                        {
                            // Rounded up to a whole percent. Example: 983040 of 1000000 bytes
                            // gives ceil(98.304) = 99.
                            c.recordingUploadProgress(recid, Math.Ceiling((double)p * 100 / (double)totalLength));
                        }
                    }
                });

                dynamic d = Hub.Clients.Client(clientid);
                if (d != null)
                {
                    d.recordingUploadStarted(recid);
                }

                // The upload
                result.status = await UploadFileAsync(graphServiceClient, recid, clientid, uploadInfo, sourceFilePath, targetFilename, progressDelegate, cancellationToken);

                // Was it cancelled? 
                if (result.status == UploadResultEnum.cancelled)
                {
                    // log activity
                    logger.RecordingUploadCancelled(User.GetInterviewerIdentity().User.UserName, recid);
                    diagnosticLogger.Info(string.Format("Upload recording {0} cancelled", recid));

                    // signal completion immediately to the client (so it is responsive), but in the least confusing way for the user
                    dynamic e = Hub.Clients.Client(clientid);
                    if (e != null)
                    {
                        e.recordingUploadFailed(recid, "User cancelled upload");
                    }

                    result.statusMsg = "User cancelled upload";
                    // The status is set before returning. The finally block still runs and saves
                    // it.
                    export.Status = ExportStatus.Cancelled;
                    return Ok(result);
                }

                // If we get here and the status isn't cancelled or success, throw our own exception so that the client gets told.
                if (result.status == UploadResultEnum.failure)
                {
                    // Thrown so the catch below sets Failure, logs the error and tells the client,
                    // the same as any other error.
                    throw new ApplicationException("Unknown error");
                }

                // log the Recoding Export Success
                diagnosticLogger.Info(string.Format("Upload recording {0} completed successfully", recid));

                result.statusMsg = "Upload successful";
                export.Status = ExportStatus.Success;

                // signal completion
                dynamic f = Hub.Clients.Client(clientid);
                if (f != null)
                {
                    f.recordingUploadComplete(recid);
                }
            }
            catch (Exception ex)
            {
                result.status = UploadResultEnum.failure;
                result.statusMsg = "Fail: " + ex.Message;

                // log activity
                logger.RecordingUploadFailed(User.GetInterviewerIdentity().User.UserName, recid);

                diagnosticLogger.Error("Error uploading file to " + serviceName + ": " + ex.Message);
                // When there is an inner exception, the client is sent its message instead of the
                // outer one.
                if (ex.InnerException != null)
                {
                    diagnosticLogger.Error("Inner exception: " + ex.InnerException.Message);

                    // signal completion
                    dynamic g = Hub.Clients.Client(clientid);
                    if (g != null)
                    {
                        g.recordingUploadFailed(recid, ex.InnerException.Message);
                    }
                }
                else
                {
                    diagnosticLogger.Error(ex);

                    // signal completion
                    dynamic h = Hub.Clients.Client(clientid);
                    if (h != null)
                    {
                        h.recordingUploadFailed(recid, ex.Message);
                    }
                }

                // Set FAILED Status
                export.Status = ExportStatus.Failure;
            }
            finally
            {
                // save export state to db
                await unitOfWork.SaveChangesAsync();

                // notify Portal 
                dynamic i = Hub.Clients.All;
                if (i != null)
                {
                    i.recordingUpdate(recid);
                }
            }

            return Ok(result);
        }

        private async Task<UploadResultEnum> UploadFileAsync(GraphServiceClient graphServiceClient, int recid, string clientid, UploadInfo uploadInfo, string sourceFilePath, string targetFilename, IProgress<long> progress)
        {
            UploadResultEnum success = UploadResultEnum.failure;

            using (var srcStream = System.IO.File.OpenRead(sourceFilePath))
            {
                if (srcStream != null)
                {
                    // Actual Upload
                    var task = graphServiceClient.Me.Drive.Root.ItemWithPath(targetFilename).CreateUploadSession().Request().PostAsync();

                    var uploadSession = await task;

                    int chunkSize = -1;

                    var fileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, srcStream, chunkSize);

                    long totalLength = srcStream.Length;

                    // Upload the file
                    var uploadResult = await fileUploadTask.UploadAsync(progress);

                    diagnosticLogger.Info(string.Format("Recording {0} upload complete: download url = {1}", recid, uploadResult.ItemResponse.WebUrl));

                    success = UploadResultEnum.success;
                }
            }

            return success;
        }

        public async Task<UploadResultEnum> UploadFileAsync(GraphServiceClient graphClient, int recid, string clientid, UploadInfo uploadInfo, string sourceFilePathName, string targetFilename, IProgress<long> progressDelegate, CancellationToken cancellationToken)
        {
            UploadResultEnum success = UploadResultEnum.failure;

            using (Stream srcStream = System.IO.File.OpenRead(sourceFilePathName))
            {
                if (srcStream != null)
                {
                    // if simulation mode is turned on, don't actually upload, just wait and exit
                    if (integrationMode == IntegrationMode.OfflineDemo)
                    {
                        return await SimulateFileUploadAsync(recid, clientid, srcStream, progressDelegate);
                    }

                    success = await UploadFileAsync(graphClient, recid, clientid, uploadInfo, srcStream, targetFilename, progressDelegate, cancellationToken);
                }
            }

            return success;
        }

        private async Task<UploadResultEnum> SimulateFileUploadAsync(int recid, string clientid, Stream srcStream, IProgress<long> progress)
        {
            dynamic c = Hub.Clients.Client(clientid);
            if (c != null)
            {
                c.recordingUploadStarted(recid);
            }

            // Ten steps of a tenth of the file each. The last report is 9 * chunkSize, so
            // simulated progress peaks at about 90%. A file under 10 bytes reports 0 every time.
            var chunkSize = srcStream.Length / 10;
            for (int i = 0; i < 10; i++)
            {
                progress.Report((long)i * chunkSize);
                // About 2 seconds in total, which makes the demo progress visible.
                await Task.Delay(200);
            }

            return UploadResultEnum.success;
        }

        private async Task<UploadSession> CreateUploadSessionAsync(UploadInfo uploadInfo, GraphServiceClient graphClient, string targetFilename)
        {
            IDriveItemRequestBuilder builder;
            if (uploadInfo.uploadService == UploadServiceEnum.SharePoint)
            {
                // SharePoint uploads go to the root site's default document library; anything else
                // goes to the user's own OneDrive.
                builder = graphClient.Sites.Root.Drive.Root;
            }
            else
            {
                builder = graphClient.Me.Drive.Root;
            }

            return await builder.ItemWithPath(targetFilename).CreateUploadSession().Request().PostAsync();
        }

        public async Task<UploadResultEnum> UploadFileAsync(GraphServiceClient graphClient, int recid, string clientid, UploadInfo uploadInfo, Stream srcStream, string targetFilename, IProgress<long> progressDelegate, CancellationToken cancellationToken)
        {
            bool succeeded = false;

            var session = await CreateUploadSessionAsync(uploadInfo, graphClient, targetFilename);

            // This logic calculates the chunk size as a multiple of 320KB that covers the file, within limits
            // The size must satisfy a few rules:
            // (1) uploads must be in 320KB (327680) byte boundaries
            // (2) uploads must be less than 60MB in length (Graph API limit)
            int chunkSizeMultiplier = (int)(srcStream.Length / 327680);
            // Files under 327680 bytes give a multiplier of 0; forcing it to 1 keeps the chunk
            // size non-zero.
            if (chunkSizeMultiplier == 0)
            {
                chunkSizeMultiplier = 1;
            }
            else if (chunkSizeMultiplier > 180)  // can't have a file over 60MB in length
            {
                chunkSizeMultiplier = 180;
            }
            // Same unit as 327680 (320 * 1024), so the chunk is always a whole multiple of 320
            // KiB.
            var maxChunkSize = chunkSizeMultiplier * 320 * 1024;

            // Create the upload provider, specifying the chunk size
            var uploadProvider = new ChunkedUploadProvider(session, graphClient, srcStream, maxChunkSize);

            // Setup the chunk request necessities
            var chunkRequests = uploadProvider.GetUploadChunkRequests();

            var trackedExceptions = new List<Exception>();
            DriveItem uploadedFile = null;

            try
            {
                foreach (var request in chunkRequests)
                {
                    // Send chunk request to Microsoft Graph
                    // Use the upload provider you created to handle upload complexity

                    var result = await uploadProvider.GetChunkRequestResponseAsync(request, trackedExceptions);

                    // Check for cancellation
                    cancellationToken.ThrowIfCancellationRequested();

                    // Report upload progress
                    if (progressDelegate != null)
                    {
                        // Progress reports the end offset of the chunk just sent, which the caller
                        // turns into a percentage of the file length.
                        progressDelegate.Report(request.RangeEnd);
                    }

                    // Only the chunk that finishes the file reports success; earlier chunks leave
                    // succeeded false, so a loop that ends without it returns failure.
                    if (result.UploadSucceeded)
                    {
                        succeeded = true;
                        uploadedFile = result.ItemResponse;
                    }
                }
            }
            catch (OperationCanceledException ace)
            {
                // The session is deleted on cancel so the partly uploaded data does not stay open
                // on the server.
                await uploadProvider.DeleteSession();
                return UploadResultEnum.cancelled;
            }

            return (succeeded ? UploadResultEnum.success : UploadResultEnum.failure);
        }

        private Export InsertExportEntry(int recid, MicrosoftGraphUploadInfo uploadInfo, string targetFilename)
        {
            // insert Export entry in repository
            return unitOfWork.ExportRepository.InsertExportEntry(recid, User.GetInterviewerUser().Id, uploadInfo, targetFilename);
        }

        /// <summary>
        /// The hub context is looked up once per controller instance and only when first needed.
        /// </summary>
        private IHubContext Hub { get { return m_hub.Value; } }


        private Lazy<IHubContext> m_hub = new Lazy<IHubContext>(() => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());
    }
}
