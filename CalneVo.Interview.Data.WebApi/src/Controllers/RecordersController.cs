using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;

using Common.Logging;

using Microsoft.AspNet.SignalR;

using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using CalneVo.Interview.Logging;
using CalneVo.Interview.MediaInfo;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using CalneVo.Interview.Utility;

using TrackableEntities.Common;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    /// <summary>Web Api controller class for <see cref="Models.Recorder"/> domain type.</summary>
	[RoutePrefix("api/v1/Recorders")]
	public class RecordersController : BaseController
	{
        /// <summary>
        /// Holds the in-memory recorder state that start, stop and mute operate on, rather than
        /// rows read fresh from the database.
        /// </summary>
        private RecorderManagerService recorderManager;
        private ISecurityLogger auditTrail;
        /// <summary>
        /// Lazy so the SignalR hub context is only looked up on first use, after GlobalHost has
        /// been configured.
        /// </summary>
        private readonly Lazy<IHubContext> hub = new Lazy<IHubContext>(() => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());
        RecordersControllerHelper helper;

        private IHubContext Hub { get { return hub.Value; } }

        /// <summary>Class constructor.</summary>
        public RecordersController(RecorderManagerService recorderManager, IInterviewerUnitOfWork unitOfWork, IAuthenticationService authSvc, IAuthorizationService authzSvc, ISecurityLogger auditTrail, RecordersControllerHelper controllerHelper, ILog _diagnosticLogger) : base(unitOfWork, authSvc, authzSvc,_diagnosticLogger)
        {
            this.auditTrail = auditTrail;
            this.recorderManager = recorderManager;
            helper = controllerHelper;
        }
        // GET api/Recorders
        /// <summary>Gets list of <see cref="Models.Recorder"/> entities.</summary>
        [AnyAuthorize(true)]
        [ResponseType(typeof(IEnumerable<Recorder>))]
        public async Task<IHttpActionResult> GetRecorders()
        {
            // Recorders are filtered by the host name the client used to reach the service.
            var host = HttpContext.Current.Request.Url.DnsSafeHost;
            var recorders = await recorderManager.GetClientRecorders(host); 
            return Ok(recorders);
        }

        // GET api/Recorder/5
        /// <summary>Gets a <see cref="Models.Recorder"/> entity with the given primary key.</summary>
        /// <param name="id"><see cref="Models.Recorder"/> primary key.</param>
		[AnyAuthorize(true)]
		[ResponseType(typeof(Recorder))]
		public async Task<IHttpActionResult> GetRecorder(int id)
        {
            var host = HttpContext.Current.Request.Url.DnsSafeHost;
            var entity = await recorderManager.GetClientRecorder(id, host);
          return Ok(entity);
        }

        /// <summary>
        /// Anonymous on purpose so a player can fetch stream segments without credentials; the path
        /// check below keeps requests inside the vod root.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("{recorderId}/Live/{*vals}")]
        [ResponseType(typeof(HttpResponseMessage))]
        public async Task<HttpResponseMessage> GetRecorderLivestreamProxy(string vals)
        {
            var vodBase = new Uri("http://localhost/vod/");
            Uri target;
            // Rejects anything that does not parse as an absolute URI or that escapes the vod
            // root, e.g. "../x" or an encoded "%2e%2e".
            if (!Uri.TryCreate(vodBase.AbsoluteUri + vals, UriKind.Absolute, out target) || !IsWithinVod(vodBase, target))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest);
            }

            var proxyHandler = new HttpClientHandler();
            using (var client = new HttpClient(proxyHandler))
            {
                // The incoming request is reused as the outgoing one, so headers pass through to
                // the local vod server and its response goes back unchanged.
                Request.RequestUri = target;
                // A GET must carry no body, or HttpClient will fail to send it.
                if (Request.Method == HttpMethod.Get) Request.Content = null;
                return await client.SendAsync(Request);
            }
        }

        private static bool IsWithinVod(Uri vodBase, Uri target)
        {
            // Both the scheme and host check and the raw path prefix must hold before the decoded
            // segments are inspected.
            if (!vodBase.IsBaseOf(target) || !target.AbsolutePath.StartsWith(vodBase.AbsolutePath, StringComparison.Ordinal)) return false;
            var decodedPath = Uri.UnescapeDataString(target.AbsolutePath);
            // The check runs on the unescaped path and splits on both slash kinds, so encoded or
            // backslash dot segments are caught too.
            return !decodedPath.Split('/', '\\').Any(segment => segment == "." || segment == "..");
        }


        // PUT api/Recorders
        /// <summary>Puts a <see cref="Models.Recorder"/> entity.</summary>
        /// <param name="recorder">Object <see cref="Models.Recorder"/> to be put.</param>
		[AnyAuthorize(true)]
		[ResponseType(typeof(Recorder))]
        public async Task<IHttpActionResult> PutRecorder(Recorder recorder)
        {
            // only supporting the changing of the muted status currently.
            if (recorder.ModifiedProperties != null && recorder.ModifiedProperties.Contains("MicrophonesMuted"))
            {
                // use the in memory data held by the recorderManager to get the object to modify and save.
                var rec = await recorderManager.GetRecorder(recorder.Id);
                // Null when the recorder is not held in memory, which is reported as not found.
                if (rec != null)
                {
                    // The mute is applied through the in-memory recorder, and its flag is
                    // mirrored on the next line.
                    await rec.SetMicrophonesMuted(recorder.MicrophonesMuted);

                    // set recording interview room mute status:
                    rec.MicrophonesMuted = recorder.MicrophonesMuted;
                    return Ok(recorder);
                } else
                {
                    return NotFound();
                }
            }

            // for now just return the same object.
            return Ok(recorder);
        }

        // PUT api/Recorders/{recorderId}/StartRecording
        /// <summary>Creates a <see cref="Models.Recording"/> entity from the given <see cref="Models.Recorder"/> recorderId, starts video recording, and returns new <see cref="Models.Recording"/> entity.</summary>
        /// <param name="recorderId"><see cref="Models.Recorder"/> primary key.</param>
        [HttpPut]
		[AnyAuthorize(true)]
        [Route("{recorderId}/StartRecording/{privateRecording?}")]
        [ResponseType(typeof(Recording))]
		public async Task<IHttpActionResult> PutStartRecording(int recorderId, bool privateRecording = false)
        {
            // Get entity
            var recorder = await recorderManager.GetRecorder(recorderId);
            // Check if recorder is not found
            if (recorder == null) return NotFound();
            // Recordings are written under this configured directory, and the free space check
            // uses its drive root.
            var recordingDir = System.Configuration.ConfigurationManager.AppSettings["RecordingFileDir"];

            if (!this.IsAvailableSpace(recordingDir))
            {
                // 507 Insufficient Storage, returned before any recorder is started.
                return this.StatusCode((HttpStatusCode)507);
            }
            var recording = new Recording();
            if (!await StartRecordingAsync(recording, recorder, recordingDir))
            {
                return new StatusCodeResult(HttpStatusCode.Forbidden, this);
            }

            // A system account records as the shared anonymous user, so ownership and the audit
            // entry use that user's id.
            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            var anonymousUser = await GetAnonymousUserAsync();
            var ownerIdentity = ii.User.SystemAccount ? new InterviewerIdentity(null, anonymousUser) : ii;

            var thisUserID = ownerIdentity.User.Id;

            var mediaFile = new MediaFile {MediaFileType = MediaFileType.VideoHigh, CreatedByID = thisUserID, CreatedOn = recording.DateRecorded, FileURI = new Uri(recording.VideoFile).ToString()};
            recording.MediaFiles.Add(mediaFile);

            //if its live stream then add a mediafile for it
            if (!string.IsNullOrEmpty(recorder.VodHlsClientUri))
            {
                // add a new media file for the live
                mediaFile = new MediaFile { MediaFileType = MediaFileType.VideoStream, CreatedByID = thisUserID, CreatedOn = recording.DateRecorded, FileURI = new Uri(recorder.VodHlsClientUri, UriKind.RelativeOrAbsolute).ToString() };
                recording.MediaFiles.Add(mediaFile);
            }
            recording.OwnerID = thisUserID;
            recording.RecordedByID = thisUserID;
            recording.RecorderId = recorderId;
            // Only the last media file created is marked Added: the stream file when a live URI
            // exists, otherwise the high quality file.
            mediaFile.TrackingState = TrackableEntities.TrackingState.Added;          

            try
            {
                _unitOfWork.RecordingRepository.Insert(recording);
                
                // The recording has to be saved before the recorder state is updated, because
                // RecordingID is only assigned on save.
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateException)
            {

                // Check if entity still exists before pronouncing a conflict
                if (_unitOfWork.RecordingRepository.Find(recording.RecordingID) == null) return Conflict();
                throw;
            }
            // update the recorders new state.
            recorder.RecordingId = recording.RecordingID;
            recorder.RecordingStartTime = recording.DateRecorded;
            // The auto stop time and the warning time both count from the recording's start time.
            // With a 60 minute limit and a 5 minute warning period, the warning is at 55 minutes.
            recorder.AutoStopTime = recording.DateRecorded.AddMinutes(recorderManager.AutoStopAfterDurationMinutes);
            recorder.AutoStopWarningTime = recording.DateRecorded.AddMinutes(recorderManager.AutoStopAfterDurationMinutes - recorderManager.AutoStopWarningPeriodMinutes);
            recorder.OwnerId = recording.OwnerID;
            recorder.RecorderStatus = RecorderStatus.Recording;
            recorder.IsPrivate = privateRecording;

            // Written after the save so the audit entry carries the real RecordingID.
            LogRecordingStarted(recording, ownerIdentity);

            // Load related entities from repository
            await _unitOfWork.RecordingRepository.LoadRelatedEntitiesAsync(recording);

            // Accept changes
            recording.AcceptChanges();
            await SetRecordingUnmappedPropertiesAsync(recording, ii, anonymousUser);
            // The collections are emptied after AcceptChanges so the response and hub messages do
            // not carry related rows.
            recording.PermittedUsers.Clear();
            recording.Bookmarks.Clear();
            recording.MediaFiles.Clear();
            recorder.IsAnonymous = recording.IsAnonymous;
            // Every connected client is told, not only the caller.
            Hub.Clients.All.recorderUpdate(isRecording: true);
            Hub.Clients.All.recordingUpdate(recording.RecordingID);
            return Created("api/Recordings/" + recording.RecordingID.ToString(), recording);
        }

        bool IsAvailableSpace(string recordingDir)
        {
            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(recordingDir));
            // More than 1 GiB (1,073,741,824 bytes) free is required to start.
            return driveInfo.AvailableFreeSpace > 1024 * 1024 * 1024;
        }

        // PUT api/Recorders/{recorderId}/StopRecording
        /// <summary>Stops video recording, and updates final <see cref="Models.Recording"/> entity including duration and new media.</summary>
        /// <param name="recorderId"><see cref="Models.Recorder"/> primary key.</param>
        /// <param name="assignTo">userId which you, as an authorized user, would like to assign this recording to on stop.</param>
		[HttpPut]
		[AnyAuthorize(true)]
        [Route("{recorderId}/StopRecording/{assignTo?}")]
		[ResponseType(typeof(Recording))]
		public async Task<IHttpActionResult> PutStopRecording(int recorderId, int assignTo = -1)
        {
            // recorder can go null between releasing the recordingmanager instance and IIS closing our app pool,
            // so do not put anything that anticipates the object being structurally sound or stable in a controller heavily used by such service objects.
            int recordingId = -1;

            // Get entity
            var recorder = await recorderManager.GetRecorder(recorderId);
            if (recorder == null)
            return NotFound();

            // Looked up by the id the in-memory recorder holds. If no row matches, the recorder is
            // still stopped so it does not keep recording with no row behind it.
            Recording origrec = await _unitOfWork.RecordingRepository.GetRecording(recorder.RecordingId);
            if (origrec == null)
            {
                await recorder.StopRecordingAsync();
                return NotFound();
            }
            recordingId = origrec.RecordingID;
            // A stop within 2 seconds of the start is refused with 429 Too Many Requests.
            if (DateTime.Now - origrec.DateRecorded < TimeSpan.FromSeconds(2))
            {
                return new StatusCodeResult((HttpStatusCode)429, this); //429 = TooManyRequests see https://en.wikipedia.org/wiki/List_of_HTTP_status_codes
            }
            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            var anonymousUser = await GetAnonymousUserAsync();
            // Filled in before the permission check, which reads IsAnonymous.
            await SetRecordingUnmappedPropertiesAsync(origrec, ii, anonymousUser);

            if (!UserCanStopRecording(origrec, ii, anonymousUser))
            {
                return new StatusCodeResult(HttpStatusCode.Forbidden, this);
            }

            // The helper performs the stop and returns an HTTP status; anything other than OK is
            // passed back to the client as is.
            var result =  await helper.PutStopRecording(recorder, origrec, ii, anonymousUser, false, assignTo);
                      
            // Check we actually stopped it
            if (result == HttpStatusCode.OK)
            {
                // Reload updated recording from DB.
                var updatedrec = await _unitOfWork.RecordingRepository.GetRecording(recordingId);

                await _unitOfWork.RecordingRepository.LoadRelatedEntitiesAsync(updatedrec);
                updatedrec.AcceptChanges();
                await SetRecordingUnmappedPropertiesAsync(updatedrec, ii, anonymousUser);
                updatedrec.Bookmarks.Clear();
                updatedrec.MediaFiles.Clear();
                updatedrec.PermittedUsers.Clear();
                return Ok(updatedrec);
            }

            // No.  Report some sort of error.
            return new StatusCodeResult(result, this);
           
        }

        private static bool UserCanStopRecording(Recording recording, InterviewerIdentity user, User anonymousUser)
        {
            bool allowstop = false;
            // A missing or unparsable setting leaves allowstop false, so anonymous stops are
            // refused by default.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AllowAnonymousStop"], out allowstop);
            if (user.User.SystemAccount)
            // Anonymous user can only stop own recording. If config allows. 
            {
                // A system account may stop only an anonymous recording owned by the anonymous
                // user, and only when the setting allows it.
                return IsAnonymousRecording(recording, anonymousUser) && allowstop;
            
            }
            else
            {
                // Other users may stop any recording if they hold AdministrateSystem or
                // TakeOwnership; otherwise only their own.
                return user.HasPermission("AdministrateSystem") || user.HasPermission("TakeOwnership") || IsOwnedBy(recording, user);
            }
        } 

        private static bool IsAnonymousRecording(Recording origrec, User anonymousUser)
        {
            return origrec.IsAnonymous && origrec.OwnerID == anonymousUser.Id;
        }

        private static bool IsOwnedBy(Recording origrec, InterviewerIdentity ii)
        {
            return origrec.OwnerID == ii.User.Id;
        }

        private async Task<bool> StartRecordingAsync(Recording recording, Recorder recorder, string recordingDir)
        {

            // "s" is the sortable pattern with no zone, e.g. 2008-09-04T17:39:04, which becomes
            // 2008-09-04T173904 once the colons are removed.
            string format = "s"; // Example "2008-09-04T17:39:04.0373907+02:00"
            // The same instant feeds both the authentication code and the file name, so the two
            // always match.
            var now = DateTime.Now; // Capture the start time once.
            var authcode = new AuthenticationCodeMaker().MakeAuthenticationCode(now);
            recording.AuthenticationCode = authcode;
            var fileName = now.ToString(format).Replace(":",""); // Strange characters like colon in the name break ffmpeg.
            var filePath = Path.Combine(recordingDir, fileName);
            return await recorder.StartRecordingAsync(recording,filePath, recorderManager.AutoStopAfterDurationMinutes, recorderManager.AutoStopWarningPeriodMinutes);
        }

        private async Task StopRecordingAsync(Recording recording, Recorder recorder)
        {
            await recorder.StopRecordingAsync();

            // Retries up to 10 times, sleeping one second each time the file is not there yet.
            await SetDuration(recording, 10);
        }

        private async Task SetDuration(Recording rec,int maxTries = 1)
        {
            long duration = 0;
            bool done = false;
            while (maxTries > 0 &&!done)
            {
                // When the file exists but reading its duration fails, the retry is used up
                // without any wait.
                if (File.Exists(rec.VideoFile))
                {
                    try
                    {
                        var mediaFileHigh = this._unitOfWork.MediaFileRepository.GetMediaFilesForRecording(rec.RecordingID).Where(m => m.MediaFileType == Entities.Service.Net45.Models.MediaFileType.VideoHigh).SingleOrDefault();
                        if (mediaFileHigh != null)
                        {
                            var md = new MediaDetector(new Uri(mediaFileHigh.FileURI).LocalPath);
                            if (md != null)
                            {
                                duration = await md.GetDuration();
                                done = true;
                            }
                        }
                    }
                    catch
                    {
                        // get duration fails when IIS not run with sufficient permissions.
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
                maxTries--;
            };
            // Duration stays 0 when every try fails, and it is still marked as modified so the 0
            // gets saved.
            rec.Duration = duration;
            rec.ModifiedProperties.Add("Duration");
        }

        private void LogRecordingStarted(Recording entity, InterviewerIdentity ii)
        {
            auditTrail.RecordingStarted(ii.User.UserName, "", "", entity.VideoFile, entity.RecordingID);
        }

        private void LogRecordingStopped(Recording entity, InterviewerIdentity ii)
        {
            // A null identity is logged as "SYSTEM".
            var username = (ii == null) ? "SYSTEM" : ii.User.UserName;
            auditTrail.RecordingStopped(username, "", "", entity.VideoFile, entity.RecordingID);
        }
    }
}
