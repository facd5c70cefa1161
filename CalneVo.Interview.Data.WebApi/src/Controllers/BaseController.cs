/*
 * Abstract Web API controller that the concrete controllers build on. It holds an injected unit of
 * work, authentication and authorization services and an optional log, and passes authentication
 * and permission checks to those services. It loads recordings and bookmarks, refuses callers who
 * lack view access, and fills the computed flags and dates on each entity from the caller's
 * permissions and the export history. It also resolves a recording's media asset to a relative
 * path, reading an HLS SMIL manifest over HTTP for standard recordings. In _GetRecording,
 * permitted users are loaded before the flags are set, because IsShared can be read from that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Filters;
using System.Web.Http.Results;
using Interview.SmoothStreamingServiceClient;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authentication;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using Common.Logging;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using System.Xml;
using System.Xml.Serialization;
using HLSManifest = Interview.SmoothStreamingServiceClient.HLSManifest;
using TrackableEntities;

// ReSharper disable RedundantNameQualifier

namespace CalneVo.Interview.Data.WebApi.Controllers
{
	/// <summary>
	/// Base controller providing all common functionality required by the SMART Web API
	/// </summary>
	[InterviewerAuthenticate]
	public abstract class BaseController : ApiController, IAuthController
	{
		/// <summary>
		/// Constructor for the base controller requires a unit of work instance injected.
		/// </summary>
		/// <param name="unitOfWork"></param>
        public BaseController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc, ILog diagnosticLog = null)
		{
            // The diagnostic log may be null, so every use of it goes through the null-conditional
            // operator.
            _unitOfWork = unitOfWork;
            _authentSvc = authentSvc;
            _authorizSvc = authorizSvc;
            _diagnosticLog = diagnosticLog;
		}
		protected readonly IInterviewerUnitOfWork _unitOfWork;
        protected readonly IAuthenticationService _authentSvc;
        readonly IAuthorizationService _authorizSvc;
        readonly ILog _diagnosticLog;

        /// <summary>
        /// Takes the RecordingFileDir app setting and appends the "media" folder to it.
        /// </summary>
        protected string VodAssetBaseDir { get { return Path.Combine(ConfigurationManager.AppSettings["RecordingFileDir"], "media"); } }
        protected string RecordingFileDir { get { return ConfigurationManager.AppSettings["RecordingFileDir"]; } }

        protected string VodServerAddress { get { return ConfigurationManager.AppSettings["VodServerAddress"]; } }

		/// <summary>
		/// An explicit cast of base.User, so it throws InvalidCastException when the request
		/// principal is of any other type.
		/// </summary>
		public InterviewerPrincipal InterviewerPrincipal { get { return (InterviewerPrincipal)base.User; } }


        /// <summary>
        /// NonAction keeps these public service hooks from being routed as HTTP actions.
        /// </summary>
        [NonAction]
        public virtual async Task<(IPrincipal principal, AuthenticateResult result)> AuthenticateUser(HttpAuthenticationContext context, WindowsPrincipal p)
        {
            // Hands the controller's own unit of work to the authentication service so it can read
            // users through the same repositories.
            return await _authentSvc.AuthenticateUser(context, _unitOfWork, p);
        }

        [NonAction]
        public Task<bool> HasPermission(IPrincipal principal, string permission)
        {
            return _authorizSvc.HasPermission(principal, permission);
        }

        /// <summary>
        /// Retrieves the Anonymous User from the database.
        /// </summary>
        /// <returns></returns>
        protected async Task<User> GetAnonymousUserAsync()
        {
            // Filters the returned users in memory; SingleOrDefault gives null when no user is
            // flagged anonymous and throws when more than one is.
            return (await _unitOfWork.UserRepository.GetUsers()).Where(u => u.AnonymousUser).SingleOrDefault();
        }

        /// <summary>
        /// Recordings that the user doesnt have permission for will be excluded from the result
        /// </summary>        
        [ResponseType(typeof(Recording))]
        public async Task<IHttpActionResult> _GetRecording(int id, bool withPermittedUsers = false, bool withMediaFiles = false)
        {
            // The `as` cast yields null if the identity is not an InterviewerIdentity.
            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;

            Recording entity = await this._unitOfWork.RecordingRepository.GetRecording(id);

            if (entity == null)
            {
                return new NotFoundResult(this);
            }

            var anonymousUser = await GetAnonymousUserAsync();

            // The membership check runs only for callers without ViewAllRecordings whose recording
            // is owned by someone else. Example: owner id 7, anonymous id 1, caller id 3 with no
            // ViewAllRecordings leads to a lookup, and caller 3 missing from the permitted users
            // gives 403.
            var viewAllRecordings = ii.HasPermission("ViewAllRecordings");
            List<User> pu = null;
            if (!viewAllRecordings && entity.OwnerID != anonymousUser.Id && entity.OwnerID != ii.User.Id)
            {
                pu = (await _unitOfWork.UserRepository.GetPermittedUsers(id)).ToList();
                if (pu.Count(p => p.Id == ii.User.Id) == 0)
                {
                    return new StatusCodeResult(HttpStatusCode.Forbidden, this);
                }
            }
            // pu is filled only inside the access check, so every other path loads it here;
            // SetRecordingUnmappedPropertiesAsync may count this list to set IsShared.
            if (pu == null)
            { 
                pu = (await _unitOfWork.UserRepository.GetPermittedUsers(id)).ToList();
            }
            entity.PermittedUsers = pu;

            entity.MediaFiles = (await _unitOfWork.MediaFileRepository.GetMediaFilesForRecordingAsync(id)).ToList();

            // Flags are computed while PermittedUsers and MediaFiles are still complete; the
            // clearing below only trims the response.
            await SetRecordingUnmappedPropertiesAsync(entity, ii, anonymousUser);

            if (!withPermittedUsers)
            {
                entity.PermittedUsers.Clear();
            }
            if (!withMediaFiles)
            {
                entity.MediaFiles.Clear();
            }
            else
            {
                // Each server video URI keeps its path and query but takes its host from the
                // current request and its scheme and port from VodServerAddress. For example, a
                // VodServerAddress with scheme https and port 8443 turns the URI into https on
                // port 8443 at the host the client called.
                foreach (var m in entity.MediaFiles)
                {
                    if (m.MediaFileType == MediaFileType.ServerVideo && !string.IsNullOrEmpty(m.FileURI))
                    {
                        UriBuilder u = new UriBuilder(m.FileURI);
                        UriBuilder newUri = new UriBuilder(VodServerAddress);
                        u.Host = HttpContext.Current.Request.Url.DnsSafeHost;
                        u.Scheme = newUri.Scheme;
                        u.Port = newUri.Port;

                        m.FileURI = u.ToString();
                    }
                }
            }

            return new OkNegotiatedContentResult<Recording>(entity, this);
        }

        /// <summary>
        /// True for the nine export file types counted as video; used only to decide whether a zip
        /// export sets LastExportedDate.
        /// </summary>
        private bool IsVideoExport(ExportItem i)
        {
            return i.ExportFileType == ExportFileType.MaskedVideo ||
                i.ExportFileType == ExportFileType.Video ||
                i.ExportFileType == ExportFileType.DistributionWMV ||
                i.ExportFileType == ExportFileType.RedactedWitnessVideo ||
                i.ExportFileType == ExportFileType.RedactedWitnessZip ||
                i.ExportFileType == ExportFileType.ClearPlayer ||
                i.ExportFileType == ExportFileType.SMARTPlayer ||
                i.ExportFileType == ExportFileType.ArchivePlayer ||
                i.ExportFileType == ExportFileType.AggregateReel;
        }

        /// <summary>
        /// Bookmarks that the user doesnt have permission for will be excluded from the result
        /// </summary>
		/// <param name="withRecording">If set to true the Recording object will be included. This property will only be populated if the user has permission to view it.</param>
        [ResponseType(typeof(Bookmark))]
        public async Task<IHttpActionResult> _GetBookmark(int recid, int id, bool withRecording = false)
        {
            // Loads the bookmark together with its parent recording, which the owner checks and
            // the flag setup below read.
            Bookmark bkmk = await _unitOfWork.BookmarkRepository.GetBookmarkWithParent(id);

            // A bookmark whose RecordingID differs from the route's recid is reported as not
            // found, so it cannot be fetched under another recording.
            if (bkmk == null || bkmk.RecordingID != recid)
            {
                return new NotFoundResult(this);
            }

            var anonymousUser = await GetAnonymousUserAsync();
            //  check perms

            var ii = InterviewerPrincipal.Identity as InterviewerIdentity;
            var vr = ii.HasPermission("ViewAllRecordings");
            var isOwner = (bkmk.Recording.OwnerID == ii.User.Id);

            // A caller who lacks ViewAllRecordings and does not own the recording passes only if
            // listed as a permitted user and the bookmark was created by the owner or by the
            // caller. Unlike _GetRecording, ownership by the anonymous user grants no bypass here.
            if (!(vr || isOwner))
            {
                if ((await _unitOfWork.UserRepository.GetPermittedUsers(bkmk.RecordingID)).Count(p => p.Id == ii.User.Id) == 0 || (bkmk.CreatedByID != bkmk.Recording.OwnerID && bkmk.CreatedByID != ii.User.Id))
                {
                    return new StatusCodeResult(HttpStatusCode.Forbidden, this);
                }
            }

            // Flags are set before the Recording is dropped, since they read its OwnerID.
            await SetBookmarkUnmappedPropertiesAsync(bkmk.Recording, bkmk, ii, anonymousUser);
            
            if (!withRecording)
            {
                bkmk.Recording = null;
            }

            return new OkNegotiatedContentResult<Bookmark>(bkmk, this);
        }

        protected async Task SetBookmarkUnmappedPropertiesAsync(Recording r, Bookmark b, InterviewerIdentity ii, User anonymousUser)
        {
            // The checks are synchronous and run on the thread pool. Because && binds tighter than
            // ||, AdministrateSystem alone grants each flag; otherwise the caller must own the
            // recording or have created the bookmark and hold DeleteBookmark or EditBookmark.
            await Task.Run(
                () =>
                {
                    b.CanDelete = (r.OwnerID == ii.User.Id || b.CreatedByID == ii.User.Id) && ii.HasPermission("DeleteBookmark") ||
                            ii.HasPermission("AdministrateSystem");
                    b.CanEdit = (r.OwnerID == ii.User.Id || b.CreatedByID == ii.User.Id) && ii.HasPermission("EditBookmark") ||
                        ii.HasPermission("AdministrateSystem");
                });
        }

		/// <summary>
		/// Reads the "AuthorizationEntity" request property. When it is missing the value stays
		/// null, which gives null for a reference T and throws for a value T; an entry of another
		/// type throws InvalidCastException.
		/// </summary>
		protected T GetAuthorizationEntity<T>()
        {
            object authzEntity = null;
            this.Request.Properties.TryGetValue("AuthorizationEntity", out authzEntity);

            return (T)authzEntity;
        }

        /// <summary>
        /// Sets the recording unmapped properties.
        /// </summary>
        /// <param name="r">The r.</param>
        /// <param name="ii">The ii.</param>
        /// <param name="anonymousUser">The anonymous user.</param>
        /// <param name="updateSharingInfo">if set to <c>true</c> update sharing info. This calls the database and could slow the results.</param>
        protected async Task SetRecordingUnmappedPropertiesAsync(Recording r, InterviewerIdentity ii, User anonymousUser, bool updateSharingInfo = true, bool getSharingInfoFromDb = false)
        {
            // Task.Run unwraps the async lambda, so awaiting it waits for the repository calls
            // inside to finish.
            await Task.Run(async () =>
            {
                // Deletion needs a Completed recording plus ownership with DeleteRecording,
                // DeleteAnyRecording or AdministrateSystem.
                r.CanDelete = (r.RecordingStatus == RecordingStatus.Completed) && (((r.OwnerID == ii.User.Id) && ii.HasPermission("DeleteRecording")) || ii.HasPermission("DeleteAnyRecording") || ii.HasPermission("AdministrateSystem"));
                r.IsAnonymous = (r.OwnerID == anonymousUser.Id);
                r.CanTakeOwnership = ((r.IsAnonymous && ii.HasPermission("TakeOwnership")) ||
                    ii.HasPermission("AdministrateSystem"));
                r.CanAssignOwnership = ii.HasPermission("AdministrateSystem");
                // Anonymous recordings are never shareable, even by an administrator.
                r.CanShare = (!r.IsAnonymous && ((r.OwnerID == ii.User.Id) || ii.HasPermission("AdministrateSystem")));
                r.CanEdit = ii.HasPermission("AdministrateSystem") || ((r.IsAnonymous || r.OwnerID == ii.User.Id) && ii.HasPermission("EditRecording"));
                r.CanExport = (r.RecordingStatus == RecordingStatus.Completed) && ii.HasPermission("ExportRecording");
                r.CanBookmark = ii.HasPermission("CreateBookmark") || ii.HasPermission("AdministrateSystem");
                r.CanPlay = ii.HasPermission("PlayRecording") || ii.HasPermission("AdministrateSystem");
                // With updateSharingInfo false, IsShared keeps its current value. Otherwise it
                // comes from a synchronous repository call, or from PermittedUsers with Deleted
                // tracking entries ignored, which needs that list to be loaded.
                if (updateSharingInfo)
                {
                    if (getSharingInfoFromDb)
                    {
                        r.IsShared = _unitOfWork.RecordingRepository.GetIsShared(r.RecordingID);
                    }
                    else
                    {
                        r.IsShared = r.PermittedUsers.Where(u => u.TrackingState != TrackingState.Deleted).Count() > 0 ? true : false;
                    }
                }
                // Media files are fetched again here, so remote playability needs CanPlay and at
                // least one ServerVideo file, whatever MediaFiles holds.
                r.IsRemotePlayable = r.CanPlay && ((await _unitOfWork.MediaFileRepository.GetMediaFilesForRecordingAsync(r.RecordingID)).Where(mf => mf.MediaFileType == MediaFileType.ServerVideo).FirstOrDefault() != null);
                r.IsRemuxable = r.RecordingType == RecordingType.LiveStream;

                // Exports are fetched once and filtered three times for the dates below.
                var exports = await _unitOfWork.ExportRepository.GetExportsForRecording(r.RecordingID);

                // FirstOrDefault yields default(DateTime) when no successful export matches, and
                // that is mapped to null instead of a date.
                var lastBurnedDate = exports.Where(e => (e.ExportMediaType == ExportMediaType.Video || e.ExportMediaType == ExportMediaType.ClearPlayer) && e.Status == ExportStatus.Success).OrderByDescending(e => e.CreatedOn).Select(e => e.CreatedOn).FirstOrDefault();
                r.LastBurnedDate = (lastBurnedDate == default(DateTime)) ? (DateTime?)null : lastBurnedDate;
                
                // A successful zip export counts only if at least one of its items is a video
                // type.
                var lastExportedDate = exports.Where(e => (e.ExportMediaType == ExportMediaType.Zip) && e.Status == ExportStatus.Success && e.ExportItems.Where(i => IsVideoExport(i)).Count() > 0).OrderByDescending(e => e.CreatedOn).Select(e => e.CreatedOn).FirstOrDefault();
                r.LastExportedDate = (lastExportedDate == default(DateTime)) ? (DateTime?)null : lastExportedDate;

                var lastUploadedDate = exports.Where(e => e.ExportMediaType == ExportMediaType.FTPUser && e.Status == ExportStatus.Success).OrderByDescending(e => e.CreatedOn).Select(e => e.CreatedOn).FirstOrDefault();
                r.LastUploadedDate = (lastUploadedDate == default(DateTime)) ? (DateTime?)null : lastUploadedDate;
            });
        }

        public enum RecordingAssetType
        {
            Native = 1,
            VodVideo = 2,
            VodAudio = 3
        }

        /// <summary>
        /// Throws when the recording or its media files are absent or empty. For Standard
        /// recordings, Native returns the archive file name and the VOD types read the manifest;
        /// every other recording type returns the file name of OriginalRecording whatever asset
        /// type is asked for.
        /// </summary>
        protected string GetRelativePathToRecordingAsset(Recording rec, RecordingAssetType type)
        {
            if (rec == null || rec.MediaFiles == null || rec.MediaFiles.Count() == 0)
            {
                throw new Exception("Can't get path from recording");
            }
            if (rec.RecordingType == RecordingType.Standard)
            {
                if (type == RecordingAssetType.Native)
                {
                    // SingleOrDefault throws if the recording has more than one archive media
                    // file.
                    var manifest = rec.MediaFiles.Where(mf => mf.MediaFileType == MediaFileType.ArchiveMediaFile).SingleOrDefault();
                    if (manifest == null)
                    {
                        return string.Empty;
                    }
                    return Path.GetFileName(manifest.FileURI.ToString());
                }

                var m = rec.MediaFiles.Where(mf => mf.MediaFileType == MediaFileType.ServerVideo).SingleOrDefault();

                if (m == null)
                {
                    return string.Empty;
                }

                // If the URI lacks the HLS manifest suffix, IndexOf returns -1 and Substring
                // throws ArgumentOutOfRangeException.
                string m3u8Dir = m.FileURI.Substring(0, m.FileURI.IndexOf(@"/Manifest(format=m3u8-aapl).m3u8"));

                // The manifest URI keeps the directory's scheme, host and port, sets the path to
                // the recordings folder, and appends the last four path segments. A directory
                // ending in a/b/c/d gives recordings followed by a, b, c, d; fewer than four
                // segments makes the indexing throw.
                var pieces = m3u8Dir.Split(new char[] { '/' });
                var numPieces = pieces.Length;
                Uri assetManifestUri = new Uri(new UriBuilder(m3u8Dir) { Path = "recordings/" }.Uri,
                    Path.Combine(pieces[numPieces - 4], pieces[numPieces - 3], pieces[numPieces - 2], pieces[numPieces - 1]));

                global::Interview.SmoothStreamingServiceClient.HLSManifest.smil hlsManifest;

                try
                {
                    // DTD processing is ignored and no XmlResolver is set, so deserializing
                    // fetches no external resources.
                    XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(global::Interview.SmoothStreamingServiceClient.HLSManifest.smil));
                    using (WebClient wc = new WebClient())
                    {
                        using (Stream theReader = wc.OpenRead(assetManifestUri))
                        using (XmlReader xmlReader = XmlReader.Create(theReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                        {
                            hlsManifest = (global::Interview.SmoothStreamingServiceClient.HLSManifest.smil)xmlSerializer.Deserialize(xmlReader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any download or parse failure is logged when a log exists and yields an
                    // empty path.
                    _diagnosticLog?.Error("Error reading " + assetManifestUri.LocalPath, ex);
                    return string.Empty;
                }

                string src = string.Empty;

                // VodVideo takes the video src; any other type reaching here, in practice
                // VodAudio, takes the audio src; a missing element leaves src empty.
                if (type == RecordingAssetType.VodVideo)
                {
                    if (hlsManifest?.body?.@switch?.video != null)
                    {
                        src = hlsManifest.body.@switch.video.src;
                    }
                }
                else
                {
                    if (hlsManifest?.body?.@switch?.audio != null)
                    {
                        src = hlsManifest.body.@switch.audio.src;
                    }
                }

                if (string.IsNullOrEmpty(src))
                {
                    return string.Empty;
                }

                // Keeps the first three of the four directory segments and puts the manifest src
                // in place of the last. Example: segments a, b, c, d with src v.mp4 give a, b, c,
                // v.mp4 joined with the platform path separator.
                string path = Path.Combine(pieces[numPieces - 4], pieces[numPieces - 3], pieces[numPieces - 2], src);

                return path;
            }
            else
            {
                return Path.GetFileName(rec.OriginalRecording);
            }
        }
    }
}
