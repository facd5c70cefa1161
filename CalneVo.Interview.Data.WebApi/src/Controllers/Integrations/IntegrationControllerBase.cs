/*
 * Base class for integration controllers. It converts a recording to MP4 once, keeps the result in
 * a cache folder under the recordings directory, and reports progress to one SignalR client while
 * converting. The constructor fixes the cache folder and creates it if needed;
 * ConvertAndCacheToMp4Async depends on that folder. Each conversion writes to a unique temporary
 * file, which is moved into the cache only after it completes. The other helpers map an upload
 * format to the asset path to read and record an export entry for the calling user.
 */
using Common.Logging;
using Microsoft.AspNet.SignalR;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security.Interface;
using CalneVo.Interview.VideoExport;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebPages;
using static CalneVo.Interview.Data.WebApi.Controllers.BaseController;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations
{
    public class IntegrationControllerBase : BaseController
    {
        protected readonly IInterviewerUnitOfWork unitOfWork;
        protected readonly IAuthenticationService authentSvc;
        protected readonly IAuthorizationService authorizSvc;
        protected readonly ILog diagnosticLogger;
        protected IntegrationMode integrationMode;
        protected ISecurityLogger logger;

        protected IHubContext Hub
        {
            get
            {
                return hub.Value;
            }
        }

        /// <summary>
        /// Resolved on the first use of Hub, so the SignalR hub context is looked up only when a
        /// controller actually sends to clients.
        /// </summary>
        protected Lazy<IHubContext> hub =
            new Lazy<IHubContext>(
                () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());


        /// <summary>
        /// Keeps its own references to the services passed to the base constructor so derived
        /// controllers can use them; callers of ConvertAndCacheToMp4Async must supply
        /// diagnosticLog, because that method logs through it.
        /// </summary>
        public IntegrationControllerBase(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc, ISecurityLogger logger, ILog diagnosticLog = null) : base(unitOfWork, authentSvc, authorizSvc, diagnosticLog)
        {
            this.unitOfWork = unitOfWork;
            this.authentSvc = authentSvc;
            this.authorizSvc = authorizSvc;
            this.diagnosticLogger = diagnosticLog;
            this.logger = logger;
            // Path.Combine throws if RecordingFileDir is missing; CreateDirectory runs only when
            // the folder is absent, and this check repeats on every construction.
            cachePath = Path.Combine(ConfigurationManager.AppSettings["RecordingFileDir"], "cache");
            if (Directory.Exists(cachePath) == false)
            {
                Directory.CreateDirectory(cachePath);
            }
        }

        /// <summary>
        /// Returns the cached MP4 path for the recording, converting sourceFilePath first when no
        /// cached file exists; cancellation and conversion errors reach the caller after the
        /// temporary file is removed.
        /// </summary>
        protected async Task<string> ConvertAndCacheToMp4Async(Recording recording, string clientid, string sourceFilePath, CancellationToken cancellationToken)
        {
            diagnosticLogger.Debug($"Converting recording {recording.RecordingID} to MP4");
            // Each percentage is pushed to the client's recordingUploadProgress handler together
            // with the recording id; Progress<int> posts its reports to the synchronization
            // context captured here.
            IProgress<int> progress = new Progress<int>((int p) =>
            {
                dynamic clientConnection = Hub.Clients.Client(clientid);
                if (clientConnection != null)
                {
                    clientConnection.recordingUploadProgress(recording.RecordingID, p);
                }
            });

            // The cache is keyed by AuthenticationCode, so every request for the same recording
            // shares one file, and later calls skip the conversion.
            string cachedExportFilePath = Path.Combine(cachePath, recording.AuthenticationCode + ".mp4");
            if (File.Exists(cachedExportFilePath) == false)
            {
                diagnosticLogger.Debug("Converting and caching " + sourceFilePath + " to " + cachedExportFilePath);
                // Only a real conversion sends recordingUploadPreparing; a cache hit goes straight
                // to returning the path.
                dynamic clientConnection = Hub.Clients.Client(clientid);
                if (clientConnection != null)
                {
                    clientConnection.recordingUploadPreparing(recording.RecordingID);
                }
                double timeMS = 0f;
                // A null Duration gives 0; for example, a Duration of 50,000,000 passes 5,000 as
                // durationMS.
                timeMS = recording.Duration.GetValueOrDefault() / 10000d;
                // The export is written to a per-call temporary file and moved into the cache
                // only once it has completed.
                string tempExportFilePath = Path.Combine(cachePath, recording.AuthenticationCode + "." + Guid.NewGuid().ToString("N") + ".tmp.mp4");
                try
                {
                    await ConvertToMp4Async(sourceFilePath, tempExportFilePath, timeMS, cancellationToken, progress);
                    try
                    {
                        // File.Move throws IOException when the target exists; the filter swallows
                        // it only in that case, so other move failures still surface.
                        File.Move(tempExportFilePath, cachedExportFilePath);
                    }
                    catch (IOException) when (File.Exists(cachedExportFilePath))
                    {
                        // Another request finished the same conversion first; its file is used.
                    }
                }
                finally
                {
                    // Runs after success, failure, cancellation or a lost race, so no leftover
                    // temporary file stays in the cache folder.
                    if (File.Exists(tempExportFilePath))
                    {
                        File.Delete(tempExportFilePath);
                    }
                }
            }
            else
            {
                diagnosticLogger.Debug($"Converted file is already cached at " + cachedExportFilePath);
            }

            diagnosticLogger.Debug("Converted file is " + cachedExportFilePath);
            return cachedExportFilePath;
        }

        private async Task ConvertToMp4Async(string sourceFilePath, string outputFilePath, double durationMS, CancellationToken cancellationToken, IProgress<int> progress)
        {
            // A new exporter is built for each conversion, so no exporter state is shared between
            // requests.
            var exporter = new MOVVideoExporter(MOVExportMode.Standard, null, false);
            await exporter.ExportVideoAsync(sourceFilePath, outputFilePath, false, durationMS, cancellationToken, progress);
        }

        protected string GetRelativePathToRecordingFile(UploadFormatEnum uploadFormat, Recording recording)
        {
            RecordingAssetType assetType;
            // Original and StandardMp4 both read the native asset, as does any unlisted format;
            // only the two TS formats map to the VOD video and VOD audio assets.
            switch (uploadFormat)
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
        /// Records an export row for recid under the current user's id; the cast inside
        /// GetInterviewerUser throws if the principal's identity is not an InterviewerIdentity.
        /// </summary>
        protected Export InsertExportEntry(int recid, UploadInfo uploadInfo, string targetFilename)
        {
            var exportEntry = unitOfWork.ExportRepository.InsertExportEntry(recid, User.GetInterviewerUser().Id, uploadInfo, targetFilename);
            return exportEntry;
        }
        /// <summary>
        /// Set once in the constructor and used by ConvertAndCacheToMp4Async for both the cached
        /// and the temporary files.
        /// </summary>
        private readonly string cachePath;
    }
}
