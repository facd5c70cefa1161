/*
 * Serves the recording endpoints for listing, reading, proxying playback, downloading, creating,
 * changing ownership, sharing, editing and soft-deleting recordings. Most actions null-check the
 * recording they get from GetAuthorizationEntity instead of querying it themselves. Writes follow
 * one pattern: set tracking state and ModifiedProperties, call Update or Insert on the unit of
 * work's RecordingRepository, then SaveChangesAsync. After a successful save, the actions that
 * change a recording send recordingUpdate with its ID to every SignalR client. Media bytes come
 * from a VOD server through HttpClient, and security events go to the injected ISecurityLogger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Data;
using System.Data.SqlClient;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using Microsoft.AspNet.SignalR;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Data.Entities.Service.Net45;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Security.Interface;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using TrackableEntities;
using TrackableEntities.Common;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using CalneVo.Interview.MediaInfo;
using System.IO;
using System.Web.UI;
using System.Net.Http.Headers;
using System.Threading;
using System.Runtime.InteropServices;

using Common.Logging;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    /// <summary>
    /// The prefix applies only to actions that also carry a Route attribute. GetRecordings,
    /// PostRecording and PurgeRecording have none, so they are reached through whatever
    /// conventional routes the application registers; PostRecording's CreatedAtRoute names one of
    /// them, "DefaultApi".
    /// </summary>
    [RoutePrefix("api/v1/Recording")]
    public class RecordingController : BaseController
    {
        /// <summary>
        /// The SignalR Hub context used for broadcasting when recordings are updated
        /// </summary>
        private IHubContext Hub
        {
            // The first read builds the SignalR context, so a controller whose action never
            // broadcasts never touches GlobalHost.
            get { return hub.Value; }
        }

        /// <summary>
        /// The factory runs once per controller instance. With the default Lazy mode, concurrent
        /// first reads still produce a single context.
        /// </summary>
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
             () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());

        /// <summary>
        /// Receives audit events: plays, downloads, imports, ownership changes, deletes and purges.
        /// </summary>
        private CalneVo.Interview.Logging.ISecurityLogger logger = null;
        /// <summary>
        /// Separate from the diagnostic logger handed to the base class; it is created from
        /// LogManager in the constructor.
        /// </summary>
        private Common.Logging.ILog internalLog;
        /// <summary>
        /// Read only by DeleteRecordingFiles, for the VOD asset base path.
        /// </summary>
        private RecorderManagerService recorderManager;

        /// <summary>
        /// The unit of work goes to the base class, which exposes it as _unitOfWork; Dispose below
        /// disposes it when it implements IDisposable.
        /// </summary>
        public RecordingController(
            IInterviewerUnitOfWork unitOfWork, 
            IAuthenticationService authentSvc, 
            IAuthorizationService authorizSvc,
            RecorderManagerService recorderManager,
            CalneVo.Interview.Logging.ISecurityLogger logger,
            Common.Logging.ILog _diagnosticLogger
        )
            : base(unitOfWork, authentSvc, authorizSvc, _diagnosticLogger)
        {
            this.logger = logger;
            this.recorderManager = recorderManager;
            // GetType() rather than typeof, so a subclass logs under its own type name.
            internalLog = LogManager.GetLogger(this.GetType());
        }

        // GET: api/Recording
        // Return all Recordings in the database to which the user has access
        [ResponseType(typeof(IEnumerable<Recording>))]
        [AnyAuthorize(true)]
        public async Task<IHttpActionResult> GetRecordings()
        {
            // AnyAuthorize(true) runs before this body; the code then dereferences the identity,
            // so it relies on it being an InterviewerIdentity.
            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            // Needed twice: as the key for the unowned-recordings query and as input to
            // SetRecordingUnmappedPropertiesAsync.
            User anonymousUser = await GetAnonymousUserAsync();

            IEnumerable<Recording> recordings;
            // Users with ViewAllRecordings get every recording in one query. Everyone else gets
            // the union of three sets: recordings found by the anonymous user's Id, recordings
            // they own, and recordings shared with them.
            if (ii.HasPermission("ViewAllRecordings"))
            {
                recordings = await _unitOfWork.RecordingRepository.GetAllRecordingsWithPermittedUsersAsync();
            }
            else
            {
                IEnumerable<Recording> unownedRecordings = await _unitOfWork.RecordingRepository.GetUnownedRecordings(anonymousUser.Id);
                User authUser = await _unitOfWork.UserRepository.GetUserWithRecordings(ii.User.Id);
                // Concat is deferred and keeps duplicates. A recording returned by more than one
                // of the three sources is listed once per source.
                recordings = unownedRecordings
                            .Concat(authUser.Recordings)
                            .Concat(authUser.SharedRecordings);
            }

            // Each recording gets its per-user computed values before its related users are
            // stripped.
            foreach (Recording recording in recordings)
            {
                // Pre-compute the unmapped properties [e.g. PermissionMask, DraftExportsID] for the user...
                await SetRecordingUnmappedPropertiesAsync(recording, ii, anonymousUser, true);

                // Don't send other users, owner for list of recordings (unnecessary data cluttering client code)
                recording.PermittedUsers.Clear();
                // These are cleared only after the unmapped properties have been computed, so that
                // computation still had them available.
                recording.Owner = null;
                recording.RecordedBy = null;
            }

            // The deferred sequence is enumerated again here when the response is serialized.
            return Ok<IEnumerable<Recording>>(recordings);
        }

        // GET: api/Recording/5
        [ResponseType(typeof(Recording))]
        [RecordingViewAuthorize]
        [Route("{recid}")]
        public async Task<IHttpActionResult> GetRecording(int recid)
        {
            // The body is synchronous; Task.Run only moves it to a thread-pool thread. A null
            // entity from GetAuthorizationEntity becomes 404.
            return await Task.Run<IHttpActionResult>(() =>
            {
                Recording recording = this.GetAuthorizationEntity<Recording>();
                if (recording == null)
                {
                    return this.NotFound();
                }

                return Ok<Recording>(recording);
            });
        }

        /// <summary>
        /// The catch-all {*vals} keeps the rest of the path, slashes included, and appends it to
        /// the folder of the recording's MP4 media file on the VOD server.
        /// </summary>
        [ResponseType(typeof(HttpResponseMessage))]
        [HttpGet]
        [RecordingViewAuthorize]
        [Route("{recid}/play/{*vals}")]
        public async Task<HttpResponseMessage> GetRecordingVODProxy(int recid, string vals)
        {
            HttpClientHandler handler = new HttpClientHandler();

            IEnumerable<MediaFile> mediaFiles = await _unitOfWork.MediaFileRepository.GetMediaFilesForRecordingAsync(recid);

            // SingleOrDefault throws InvalidOperationException if more than one VXeyeAudioVideoMP4
            // file exists. If there is none it returns null, and the next line then throws when it
            // reads FileURI.
            MediaFile mediaFile = mediaFiles.Where(m => m.MediaFileType == MediaFileType.VXeyeAudioVideoMP4).SingleOrDefault();
            // The base is everything before the first "Segment". For a FileURI shaped like
            // <base>/12/Segment0.mp4, the result ends with /12/. If "Segment" is absent, IndexOf
            // returns -1 and Substring throws ArgumentOutOfRangeException.
            string manifestBase = mediaFile.FileURI.Substring(0, mediaFile.FileURI.IndexOf("Segment"));

            using (HttpClient http = new HttpClient(handler))
            {
                // Actually, we need to point this request to the VOD/VideoPlayback endpoint...
                Uri baseUri = new Uri(manifestBase);
                // The target is built by plain string concatenation, so it is only trusted after
                // the checks below.
                Uri targetUri = new Uri(manifestBase + vals);
                // There are two tests. IsBaseOf keeps the target under the base folder. The
                // segment test unescapes each path segment, trims trailing slashes, splits on both
                // slash kinds, and rejects any piece equal to "..". For example, a segment
                // "a%2F..%2F" unescapes to "a/../", which yields "a" and "..", so the request gets
                // 400.
                if (!baseUri.IsBaseOf(targetUri) ||
                    targetUri.Segments.Any(s => Uri.UnescapeDataString(s).TrimEnd('/', '\\').Split('/', '\\').Contains("..")))
                {
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }
                // The incoming request object is reused and re-aimed at the VOD server. Its
                // Authorization header and cookies are removed so the caller's credentials are not
                // forwarded.
                this.Request.RequestUri = targetUri;
                this.Request.Headers.Authorization = null;
                this.Request.Headers.Remove("Cookie");
                if (this.Request.Method == HttpMethod.Get)
                    this.Request.Content = null; // fix for broken implementation of HttpClient.SendAsync!!!

                // Without a completion option, SendAsync buffers the whole body before returning.
                // The response therefore stays readable after the using block disposes the client,
                // and its upstream status and headers reach the caller unchanged.
                return await http.SendAsync(this.Request);
            }
        }
        
        // GET: api/Recording/5/PermittedUsers
        // Used to refresh the PermittedUsers in case the list changed (triggered by SignalR update)
        [RecordingViewUsersAuthorize]
        [ResponseType(typeof(IEnumerable<LookupItem>))]
        [Route("{recid}/PermittedUsers")]
        public async Task<IHttpActionResult> GetRecordingPermittedUsers(int recid)
        {
            return await Task.Run<IHttpActionResult>(() =>
            {
                Recording recording = this.GetAuthorizationEntity<Recording>();
                if (recording == null)
                {
                    return this.NotFound();
                }

                // Each permitted user is reduced to its Id and UserName; no other user data is
                // sent.
                IEnumerable<LookupItem> PermittedUsers = recording.PermittedUsers.Select(u =>
                   new LookupItem { ID = u.Id, Description = u.UserName });

                return Ok<IEnumerable<LookupItem>>(PermittedUsers);
            });
        }
        
        // GET: api/Recording/5/MediaFiles
        [RecordingViewMediaFilesAuthorize]
        [ResponseType(typeof(IEnumerable<MediaFile>))]
        [Route("{recid}/MediaFiles")]
        public async Task<IHttpActionResult> GetRecordingMediaFiles(int recid)
        {
            return await Task.Run<IHttpActionResult>(() =>
            {
                Recording recording = this.GetAuthorizationEntity<Recording>();
                if (recording == null)
                {
                    return this.NotFound();
                }

                // The stored list is returned as is, including every media file type.
                return Ok<List<MediaFile>>(recording.MediaFiles); // returns JSON array ONLY
            });
        }
        
        // GET: api/Recording/5/PlaybackFile/
        [RecordingViewMediaFilesAuthorize]
        [ResponseType(typeof(MediaFile))]
        [Route("{recid}/PlaybackFile")]
        public async Task<IHttpActionResult> GetRecordingPlaybackFile(int recid, [FromUri] string op = "")
        {
            return await Task.Run<IHttpActionResult>(() =>
            {
                // Only the main video file is served here. The MP4 used by the VOD proxy is a
                // different media file type.
                MediaFileType mft = MediaFileType.VXeyeVideoFile;

                Recording rec = this.GetAuthorizationEntity<Recording>();
                // A missing recording, a null media list or an empty media list all give 404.
                if (rec == null || rec.MediaFiles == null || rec.MediaFiles.Count() == 0)
                {
                    return NotFound();
                }

                // SingleOrDefault throws if more than one VXeyeVideoFile exists, and returns null,
                // answered with 404, if none does.
                MediaFile mf = rec.MediaFiles.Where(m => m.MediaFileType == mft).SingleOrDefault();
                if (mf == null)
                {
                    return NotFound();
                }


                // Log-out event...
                if (op == "play" && rec.RecordingStatus == RecordingStatus.Completed)
                {
                    LogRecordingPlayed(recid);
                }
                
                return Ok(mf);
            });
        }

        // GET: api/Recording/5/Download
        [RecordingDownloadAuthorize]
        [ResponseType(typeof(MediaFile))]
        [Route("{recid}/Download")]
        public async Task<HttpResponseMessage> GetRecordingDownload(int recid, [FromUri] string op = "")
        {
            Recording rec = this.GetAuthorizationEntity<Recording>();
            // eventually need to be able to return other downloadable files like AIS logs, Certfiicate or IActionable log
            RecordingAssetType assetType;
            // Maps op to an asset type: "1" is Native, "2" is VodVideo, "3" is VodAudio. Any other
            // value, including the empty default, is Native.
            switch (op)
            {
                case "1":
                    assetType = RecordingAssetType.Native;
                    break;
                case "2":
                    assetType = RecordingAssetType.VodVideo;
                    break;
                case "3":
                    assetType = RecordingAssetType.VodAudio;
                    break;
                default:
                    assetType = RecordingAssetType.Native;
                    break;
            }
            // rp is appended under "recordings/" on the VOD server. Its extension also becomes the
            // download's file extension.
            string rp = GetRelativePathToRecordingAsset(rec, assetType);

            HttpClientHandler handler = new HttpClientHandler();

            // Any exception in this block, including a failed header read, ends as a bare 400.
            try
            {
                            HttpClient http = new HttpClient();
                            
                            // Scheme, port and other parts come from VodServerAddress, but the
                            // host is replaced with the host the client used to reach this API.
                            // For example, a configured address on port 8080 combined with a
                            // request to host X gives X:8080/recordings/<rp>.
                            UriBuilder ub = new UriBuilder(this.VodServerAddress);
                            ub.Host = HttpContext.Current.Request.Url.DnsSafeHost;
                            ub.Path = "recordings/" + rp;
                            // Read before the await below. After ConfigureAwait(false), the
                            // continuation may run where HttpContext.Current is null.
                            string ip = HttpContext.Current.Request.UserHostAddress;

                            // ResponseHeadersRead returns as soon as the headers arrive, so the
                            // file body is never buffered in memory here. It is pulled later by
                            // the PushStreamContent callback.
                            HttpResponseMessage responseWithHeadersOnly = await http.GetAsync(ub.Uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext: false);
                            // Upstream failures such as 404 are passed through with their own
                            // status.
                            if (!responseWithHeadersOnly.IsSuccessStatusCode)
                            {
                                return responseWithHeadersOnly;
                            }
                            // ContentLength.Value throws InvalidOperationException when the VOD
                            // server omits Content-Length; the catch below then turns that into
                            // 400.
                            long fileSizeInBytes = Convert.ToInt64(responseWithHeadersOnly.Content.Headers.ContentLength.Value);

                            // Read chunks of 64k bytes at a time, instead of only 4k at a time...
                            var buffer = new byte[1024 * 64];
                            
                            HttpResponseMessage response = Request.CreateResponse();
                            int bytesRead = 0;
                            // The callback runs after this method has returned, when Web API
                            // writes the response body. It copies the upstream stream to the
                            // client in 64 KB reads until a read returns 0.
                            response.Content = new PushStreamContent(async (stream, content, context) =>
                            {
                                using (Stream streamToReadFrom = await responseWithHeadersOnly.Content.ReadAsStreamAsync())
                                {
                                    while ((bytesRead = await streamToReadFrom.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                    {
                                        await stream.WriteAsync(buffer, 0, bytesRead);
                                    }
                                }
                                // Closing the output stream is what tells PushStreamContent the
                                // body is finished; without it the response would never complete.
                                stream.Close();
                            });


                            // MediafiileUpload dates are used as stored; every other type is
                            // converted with ToLocalTime. A DateTime of unspecified kind is
                            // treated as UTC by that conversion.
                            DateTime dt = rec.RecordingType == RecordingType.MediafiileUpload ?
                                rec.DateRecorded :
                                rec.DateRecorded.ToLocalTime();

                            // The "s" format gives yyyy-MM-ddTHH:mm:ss. The colons are removed
                            // because Windows file names cannot contain them, giving a name of the
                            // form "Interview 42 (yyyy-MM-ddTHHmmss)".
                            string filename = "Interview " + rec.RecordingID + " (" + dt.ToString("s").Replace(":", "") + ")";
                            // The base name has no dot, so ChangeExtension simply appends. When rp
                            // ends in .mp4, op "3" produces "....audio.mp4" and other ops produce
                            // "....mp4".
                            filename = Path.ChangeExtension(filename, (op == "3" ? "audio" : "") + Path.GetExtension(rp));

                            response.Content.Headers.ContentDisposition =
                                new ContentDispositionHeaderValue("attachment");
                            response.Content.Headers.ContentDisposition.FileName = filename;
                            response.Content.Headers.ContentType =
                                new MediaTypeHeaderValue("application/octet-stream");
                            // The upstream length is copied so the client can show download
                            // progress and detect a truncated transfer.
                            response.Content.Headers.ContentLength = fileSizeInBytes;

                            // The download is logged when the response is built, before any bytes
                            // have been streamed.
                            logger.RecordingDownloaded(this.ActionContext.RequestContext.Principal.Identity, recid, ip);
                            return response;
            }
            catch (Exception)
            {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }

        // POST: api/Recording
        [HttpPost]
        [ResponseType(typeof(Recording))]
        [AnyAuthorize(true)]
        public async Task<IHttpActionResult> PostRecording(Recording entity)
        {
            // SetDuration appends "Duration" to this list, so the list must exist before that
            // call.
            if (entity.ModifiedProperties == null)
            {
                // Need to initialize because we are modifying entity (e.g. duration) to store in db
                entity.ModifiedProperties = new List<string>();
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Rejects requests that carry sub-objects or whose status does not fit their type.
            if (!ValidateRecordingAdd(entity))
            {
                return new StatusCodeResult(HttpStatusCode.BadRequest, this);
            }

            // We only allow adding of recordings through the /api/Recordings API endpoint.
            // Recordings controlled by recorders (CaptureService) must use the /api/Recorders/{id}/StartRecording API endpoint.
            if (entity.RecordingType != RecordingType.VideoMessage)
            {
                // Combined with ValidateRecordingAdd, this means that from here on the recording
                // is a Completed VideoMessage.
                return BadRequest("Can't start a recording via the Recordings controller.  Use /api/Recorders/{id}/StartRecording.");
            }

            // Uses the default single attempt. If the file does not exist yet, it waits one second
            // and leaves Duration at 0.
            await SetDuration(entity);

            // Get the calling user's identity...
            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            User anonymousUser = await GetAnonymousUserAsync();

            // When a system account posts, ownership goes to the anonymous user. ii still stays
            // the caller for the permission values computed later.
            InterviewerIdentity ownerIdentity = ii.User.SystemAccount
                ? new InterviewerIdentity((WindowsIdentity)null, anonymousUser)
                : ii;

            int userId = ownerIdentity.User.Id;

            // Automagically populate the Recording's main MediaFile.
            // This is the native media file created by the Windows recorder or archive server.
            var mediaFile = new MediaFile
            {
                MediaFileType = MediaFileType.VXeyeVideoFile,
                CreatedByID = userId,
                CreatedOn = entity.DateRecorded,
                FileURI = (new Uri(entity.VideoFile)).ToString(),
            };

            // new Uri needs an absolute path or URI in VideoFile and throws UriFormatException on
            // a relative one. A local path becomes a file: URI.
            entity.MediaFiles.Add(mediaFile);
            entity.OwnerID = userId;
            entity.RecordedByID = userId;
            
            // Marking the child Added makes the repository insert it together with the recording
            // in one save.
            mediaFile.TrackingState = TrackingState.Added;

            try
            {
                // Add the graph and commit in a transaction
                _unitOfWork.RecordingRepository.Insert(entity);

                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateException)
            {
                // If the save fails and the recording cannot be found, the result is 409.
                // Otherwise the original exception is rethrown.
                if (_unitOfWork.RecordingRepository.Find(entity.RecordingID) == null)
                {
                    return Conflict();
                }
                throw;
            }

            // VideoMessage recordings are audited as imports; other types would be audited as
            // started.
            if (entity.RecordingType != RecordingType.VideoMessage)
            {
                LogRecordingStarted(entity, ownerIdentity);
            }
            else
            {
                LogRecordingImported(entity, ownerIdentity);
            }

            // Finally, update the entity (gives us UDPateTimestamps, creates an object graph for ToJson, etc.)
            await _unitOfWork.RecordingRepository.LoadRelatedEntitiesAsync(entity);
            // Resets tracking states so the returned graph carries no pending changes back to the
            // client.
            entity.AcceptChanges();

            // Permission values are computed for the caller, not for the owner chosen above.
            await SetRecordingUnmappedPropertiesAsync(entity, ii, anonymousUser, true);

            // These are large objects that aren't needed in JSON response
            entity.PermittedUsers.Clear();
            entity.Bookmarks.Clear();
            entity.MediaFiles.Clear();

            // Let clients know they might have a new recording...
            Hub.Clients.All.recordingUpdate(entity.RecordingID);

            // Gives 201 with a Location header built from the "DefaultApi" route, using the new
            // RecordingID.
            return CreatedAtRoute("DefaultApi", new { id = entity.RecordingID }, entity);
        }

        // PUT: api/Recording/5/TakeOwnership
        [RecordingTakeOwnershipAuthorize]
        [HttpPut]
        [Route("{recid}/TakeOwnership")]
        [ResponseType(typeof(Recording))]
        public async Task<IHttpActionResult> PutRecordingTakeOwnership(int recid)
        {
            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            // The caller becomes the owner; the shared helper below does the work.
            return await _UpdateRecordingOwner(recid, ii.User.Id);
        }

        // PUT: api/Recording/5/AssignOwnership?newOwnerID=2
        [RecordingAssignOwnershipAuthorize]
        [HttpPut]
        [Route("{recid}/AssignOwnership")]
        [ResponseType(typeof(Recording))]
        public async Task<IHttpActionResult> PutRecordingAssignOwnership(int recid, [FromUri]int newOwnerID)
        {
            return await _UpdateRecordingOwner(recid, newOwnerID);
        }

        /// <summary>
        /// Shared by take and assign. It loads the authorized recording and writes only OwnerID. It
        /// drops the new owner from the share list, audits the change, saves, broadcasts, and then
        /// answers with _GetRecording.
        /// </summary>
        [ResponseType(typeof(Recording))]
        private async Task<IHttpActionResult> _UpdateRecordingOwner(int recid, int newOwnerID)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Recording origrec = this.GetAuthorizationEntity<Recording>();
            if (origrec == null)
            {
                return NotFound();
            }

            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            
            // We need to mark it as modified, otherwise it looks unchanged and the underlying graph doesn't
            // get saved in DB. 
            origrec.TrackingState = TrackingState.Modified;
            origrec.OwnerID = newOwnerID;
            // Replacing the list, rather than appending to it, limits the write to the OwnerID
            // column.
            origrec.ModifiedProperties = new List<string>();
            origrec.ModifiedProperties.Add("OwnerID");

            // An owner needs no share entry, so if the new owner was in PermittedUsers that entry
            // is marked Deleted with the rest of the graph.
            User user = origrec.PermittedUsers.Find(u => u.Id == newOwnerID);
            if (user != null)
            {
                user.TrackingState = TrackingState.Deleted;
            }

            // The audit entry is written before saving, so it exists even if the save then fails.
            if (newOwnerID == ii.User.Id)
            {
                LogTakeOwnership(origrec, ii.User);
            }
            else
            {
                // Loaded only to get the new owner's UserName for the audit entry.
                User newOwner = await _unitOfWork.UserRepository.GetUser(newOwnerID);
                LogAssignOwnership(origrec, ii, newOwner);
            }

            try
            {
                _unitOfWork.RecordingRepository.Update(origrec);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                // A concurrency failure on a recording that no longer exists gives 409. Any other
                // failure propagates.
                if (_unitOfWork.RecordingRepository.Find(origrec.RecordingID) == null)
                {
                    return Conflict();
                }
                throw;
            }

            // Let clients know about the update (e.g. list of permitted users may have changed...)
            Hub.Clients.All.recordingUpdate(recid);

            return await _GetRecording(recid);
        }
        
        // PUT: api/Recording/5/Share
        [RecordingShareAuthorize]
        [HttpPut]
        [Route("{recid}/Share")]
        [ResponseType(typeof(Recording))]
        public async Task<IHttpActionResult> PutRecordingShare(Recording entity, int recid)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }


            Recording origrec = this.GetAuthorizationEntity<Recording>();
            if (origrec == null)
            {
                return NotFound();
            }

            // The stored recording takes the client's EntityIdentifier before it is saved.
            origrec.EntityIdentifier = entity.EntityIdentifier;

            // Update list of PermittedUsers
            foreach (User u in entity.PermittedUsers)
            {
                // Entries for the owner are ignored, so sharing with the owner is never recorded.
                if (u.Id != origrec.OwnerID)
                {
                    User existing = origrec.PermittedUsers.Where(p => p.Id == u.Id).FirstOrDefault();
                    // Only two states act. Added adds a user not yet shared, and Deleted removes a
                    // user already shared. Anything else, or a repeated request, changes nothing.
                    // For example, sending user 7 as Added when 7 is already present is ignored.
                    if (u.TrackingState == TrackingState.Added && existing == null)
                    {
                        // The client's User object is attached with its own Added state.
                        origrec.PermittedUsers.Add(u);
                    }
                    else if (u.TrackingState == TrackingState.Deleted && existing != null)
                    {
                        existing.TrackingState = TrackingState.Deleted;
                    }
                }
            }

            try
            {
                _unitOfWork.RecordingRepository.Update(origrec);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.RecordingRepository.Find(origrec.RecordingID) == null)
                {
                    return Conflict();
                }
                throw;
            }

            // Let clients know about the update (e.g. list of permitted users may have changed...)
            Hub.Clients.All.recordingUpdate(recid);

            return await _GetRecording(recid);
        }
        
        // PUT: api/Recording/5
        [RecordingEditAuthorize]
        [Route("{recid}")]
        [ResponseType(typeof(Recording))]
        public async Task<IHttpActionResult> PutRecording(Recording entity, int recid)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The body's RecordingID must equal the route's recid. ValidateRecordingUpdate
            // restricts which fields may change.
            if ((entity == null) || (recid != entity.RecordingID) || !ValidateRecordingUpdate(entity))
            {
                return new StatusCodeResult(HttpStatusCode.BadRequest, this);
            }

            // Used only to confirm the recording exists. The client's entity is what gets saved,
            // and ValidateRecordingUpdate has already limited its ModifiedProperties to four
            // fields.
            Recording origrec = this.GetAuthorizationEntity<Recording>();
            if (origrec == null)
            {
                return NotFound();
            }

            User anonymousUser = await GetAnonymousUserAsync();

            try
            {
                _unitOfWork.RecordingRepository.Update(entity);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.RecordingRepository.Find(entity.RecordingID) == null)
                {
                    return Conflict();
                }
                throw;
            }
            
            // Let clients know about the update (e.g. list of permitted users may have changed...)
            Hub.Clients.All.recordingUpdate(recid);

            return await _GetRecording(recid);
        }

        // DELETE: api/Recording/5
        [RecordingDeleteAuthorize]
        [Route("{recid}")]
        [ResponseType(typeof(bool))]
        public async Task<IHttpActionResult> DeleteRecording(int recid)
        {
            // The recording is never removed here; it is only moved to DeletePending.
            Recording rec = this.GetAuthorizationEntity<Recording>();
            if (rec == null)
            {
                return NotFound();
            }

            // Mark Recording Entity as deleted, but don't do anything else because too dangerous.
            rec.RecordingStatus = RecordingStatus.DeletePending;
            rec.AddModifiedProperty(() => rec.RecordingStatus); // need this for modified props to persist
            // Only RecordingStatus is in the modified list, so only that column is written.
            _unitOfWork.RecordingRepository.Update(rec);

            // Logged before saving, so a failed save still leaves a delete entry in the audit log.
            LogRecordingDeleted(recid);

            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.RecordingRepository.Find(recid) == null)
                {
                    return Conflict();
                }
                throw;
            }
            
            // Let clients know about the update (e.g. list of permitted users may have changed...)
            Hub.Clients.All.recordingUpdate(recid);

            return Ok(true);
        }

        // Marks the Recording as deleted.
        [ResponseType(typeof(bool))]
        public async Task<IHttpActionResult> PurgeRecording(int recid)
        {
            // Loads the recording straight from the repository rather than through
            // GetAuthorizationEntity. It then applies the same DeletePending change as
            // DeleteRecording but audits it as a purge, with no user name.
            Recording entity = await _unitOfWork.RecordingRepository.GetRecording(recid);
            if (entity == null)
            {
                return NotFound();
            }

            // Mark Recording Entity as deleted, but don't do anything else because too dangerous.
            entity.RecordingStatus = RecordingStatus.DeletePending;
            entity.AddModifiedProperty(() => entity.RecordingStatus); // need this for modified props to persist
            _unitOfWork.RecordingRepository.Update(entity);

            LogRecordingPurged(recid);

            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.RecordingRepository.Find(recid) == null)
                    return Conflict();
                else
                    throw;
            }
            // Let clients know about the update (e.g. list of permitted users may have changed...)
            Hub.Clients.All.recordingUpdate(recid);
            return Ok(true);
        }

        /// <summary>
        /// Removes the recording's files under the VOD asset base path that recorderManager
        /// provides.
        /// </summary>
        private void DeleteRecordingFiles(Recording entity)
        {
            entity.DeleteRecordingFiles(recorderManager.VodAssetBasePath);
        }

        private void LogRecordingPlayed(int id)
        {
            // The user name comes from the request's principal, not from the recording.
            logger.RecordingPlayed(this.User.GetInterviewerUser().UserName, id);
        }

        private void LogRecordingImported(Recording entity, InterviewerIdentity ii)
        {
            logger.RecordingImported(ii.User.UserName, entity.RecordingID);
        }

        private void LogRecordingStarted(Recording entity, InterviewerIdentity ii)
        {

            // The two empty strings fill logger parameters that this controller has no values for.
            logger.RecordingStarted(ii.User.UserName, "", "", entity.VideoFile, entity.RecordingID);
        }

        private void LogAssignOwnership(Recording entity, InterviewerIdentity ii, User newOwner)
        {
            logger.AssignOwnership(newOwner.UserName, entity.RecordingID, ii.User.UserName);
        }

        private void LogTakeOwnership(Recording entity, User newOwner)
        {
            logger.TakeOwnership(newOwner.UserName, entity.RecordingID);
        }

        private void LogRecordingStopped(Recording entity, InterviewerIdentity ii)
        {
            // Same argument shape as the start entry above.
            logger.RecordingStopped(ii.User.UserName, "", "", entity.VideoFile, entity.RecordingID);
        }

        private void LogRecordingDeleted(int id)
        {
            logger.RecordingDeleted(this.User.GetInterviewerUser().UserName, id);
        }

        private void LogRecordingPurged(int id)
        {
            // Purges are logged by ID only.
            logger.RecordingPurged(id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The unit of work is disposed here only when it implements IDisposable;
                // base.Dispose runs afterwards in every case.
                IDisposable disposable = _unitOfWork as IDisposable;
                if (null != disposable)
                {
                    disposable.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each attempt either reads the duration and stops, or loses the attempt. A missing file
        /// costs one second of blocking Thread.Sleep; a detector exception costs nothing and the
        /// next attempt starts at once. With maxTries 3 and the file appearing after two seconds,
        /// the third attempt reads it. Duration is always written and marked modified, even when it
        /// stays 0.
        /// </summary>
        private async Task SetDuration(Recording rec, int maxTries = 1)
        {
            long duration = 0;
            while (maxTries > 0)
            {
                if (File.Exists(rec.VideoFile))
                {
                    try
                    {
                        MediaDetector md = new MediaDetector(rec.VideoFile);
                        if (md != null)
                        {
                            duration = await md.GetDuration();
                            break;
                        }
                    }
                    catch
                    { /* just try this a few times */ }
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                }
                maxTries--;
            }
            rec.Duration = duration;
            rec.ModifiedProperties.Add("Duration");
        }

        /// <summary>
        /// A new recording must arrive bare: no bookmarks, media files, permitted users, owner or
        /// recorder. The server fills these in.
        /// </summary>
        private bool ValidateRecordingAdd(Recording r)
        {
            // This Recording should be new.  We don' want any sub-objects to come along...
            if ((null != r.Bookmarks && r.Bookmarks.Count() > 0) ||
                (null != r.MediaFiles && r.MediaFiles.Count() > 0) ||
                (null != r.PermittedUsers && r.PermittedUsers.Count() > 0) ||
                ((null != r.Owner) || (null != r.RecordedBy)))
            {
                return false;
            }

            // We only allow VideoMessages to be created through /api/Recordings/ controller.
            // Only Recorders (CaptureServices) Start and Stop Live/Vault recordings through  /api/Recorders/{id}/StartRecording action
            if (((RecordingType.MediafiileUpload == r.RecordingType) && (RecordingStatus.Started != r.RecordingStatus)) ||
                ((RecordingType.VideoMessage == r.RecordingType) && (RecordingStatus.Completed != r.RecordingStatus)))
            {
                return false;
            }

            return true;
        }

        private bool ValidateRecordingUpdate(Recording r)
        {
            // An empty Guid identifier is rejected.
            if (r.EntityIdentifier == new Guid())
            {
                return false;
            }

            // Updates cannot be used to add entities.
            if (r.TrackingState == TrackingState.Added)
            {
                return false;
            }

            // Only allow updating these properties.  Don't want anything else changing (self references, media files, etc.)...
            List<string> allowableChanges = new List<string>() { "CaseNumber", "Subject", "Notes", "Interviewer" };
            // Matching ignores case and allows any subset of the four names. ["subject", "Notes"]
            // and an empty list pass, while ["Subject", "OwnerID"] fails. A null list fails.
            if (r.ModifiedProperties == null || r.ModifiedProperties.Except(allowableChanges, StringComparer.OrdinalIgnoreCase).ToList().Count() > 0)
            {
                return false;
            }

            // Deleting/adding sub entities not allowed via REST/SignalR
            if ((null != r.Bookmarks && r.Bookmarks.Count() > 0) ||
                (null != r.MediaFiles && r.MediaFiles.Count() > 0) ||
                (null != r.PermittedUsers && r.PermittedUsers.Count() > 0))
            {
                return false;
            }

            return true;
        }

    }

}
