/*
 * Manages export requests for a recording: creating them, reading one, deleting one and recording
 * a finished export. Post checks the body, stamps the creator and time, and computes a download
 * URI for each export item from the recording's files. It then inserts and saves. PutExport saves
 * the client's changes and then writes a security log entry describing the export or burn. Each
 * successful Post, Delete and Put broadcasts recordingUpdate with the recording ID to all clients
 * of the SignalR hub. The hub context is obtained only on first use.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/Recording")]
    public class ExportsController : BaseController
    {
        /// <summary>
        /// The constructor stores the same unit of work here that it passes to the base class. Post
        /// uses this field, and the other actions use the inherited _unitOfWork.
        /// </summary>
        private IInterviewerUnitOfWork unitOfWork;
        private ISecurityLogger logger;
        // Core hub instance.
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
            () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>());

        public ExportsController(IInterviewerUnitOfWork _unitOfWork, ISecurityLogger _logger, IAuthenticationService authSvc, IAuthorizationService authzSvc, Common.Logging.ILog _diagnosticLogger) : base(_unitOfWork, authSvc, authzSvc, _diagnosticLogger)
        {
            this.unitOfWork = _unitOfWork;
            this.logger = _logger;
        }

        /// <summary>
        /// Validates outgoing Export
        /// </summary>
        private bool ValidateExportAdd(Export e, int recid)
        {
            // Like bookmarks, a new export may not carry its recording, its creator, its own key
            // or keys on any of its items, since these come from the server and the database.
            if (e.Recording != null || e.CreatedBy != null)
            {
                return false;
            }
            if (e.ExportID != 0)
            {
                return false;
            }
            foreach (var i in e.ExportItems)
            {
                if (i.ExportItemID != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates an exported file request for the recording identified by <paramref name="recid"/>,
        /// and returns a result containing the location of the newly created export.
        /// </summary>
        [ResponseType(typeof(Export))]
        [RecordingExportAuthorize]
        [Route("{recid:int}/Exports")]
        public async Task<IHttpActionResult> Post(Export export, int recid)
        {
            // An invalid model answers 400 with details, and a valid body for a different
            // recording answers a bare 400.
            if (!ModelState.IsValid || export.RecordingID != recid)
            {
                return ModelState.IsValid ? (IHttpActionResult)BadRequest() : BadRequest(ModelState);
            }
            //see if user is trying to escalate their Export file type
            if (!ValidateExportAdd(export, recid))
            {
                return StatusCode(System.Net.HttpStatusCode.BadRequest);
            }

            Recording orec = GetAuthorizationEntity<Recording>();
            if (orec == null)
            {
                return NotFound();
            }

            var userIdentity = (InterviewerPrincipal.Identity as InterviewerIdentity);
            // The creator, the time and the recording are always set on the server. The
            // RecordingID assignment only repeats the value already checked against recid.
            export.CreatedByID = userIdentity.User.Id;
            export.CreatedOn = DateTime.Now;
            export.RecordingID = recid;

            // Each item's file is chosen by type. WMAAudio uses the VodAudio asset and MPEG4Video
            // the VodVideo asset, both under RecordingFileDir. Other types use VideoFile, except
            // that a UserRendered recording uses OriginalRecording for any type but QCD. For
            // example, a user-rendered recording gives its QCD item VideoFile, while its other
            // item types get OriginalRecording.
            foreach (var ei in export.ExportItems)
            {
                var fileLoc = "";
                if (ei.ExportFileType == ExportFileType.WMAAudio)
                {
                    fileLoc = Path.Combine(RecordingFileDir, GetRelativePathToRecordingAsset(orec, RecordingAssetType.VodAudio));
                }
                else if (ei.ExportFileType == ExportFileType.MPEG4Video)
                {
                    fileLoc = Path.Combine(RecordingFileDir, GetRelativePathToRecordingAsset(orec, RecordingAssetType.VodVideo));
                }
                else
                {
                    fileLoc = orec.VideoFile;
                    if (orec.RecordingType == RecordingType.UserRendered && ei.ExportFileType != ExportFileType.QCD)
                    {
                        fileLoc = orec.OriginalRecording;
                    }
                }
                ei.DownloadURI = new Uri(fileLoc).ToString();
            }
            unitOfWork.ExportRepository.Insert(export);
            try
            {
                await unitOfWork.SaveChangesAsync();
            }
            catch (UpdateException)
            {
                if (unitOfWork.RecordingRepository.Find(export.ExportID) == null)
                {
                    return Conflict();
                }
                throw;
            }
            // Loading related entities and accepting changes makes the returned export show its
            // relations and no longer carry the Added state.
            await unitOfWork.ExportRepository.LoadRelatedEntitiesAsync(export);
            export.AcceptChanges();

            //Update the recording grid with the new export info
            Hub.Clients.All.recordingUpdate(recid);

            // The Location header points at the route named "GetExport". Its values exportId and
            // recid must match that template's parameter names.
            return CreatedAtRoute("GetExport", new { exportId = export.ExportID, recid = export.RecordingID }, export);
        }

        /// <summary>
        /// The export identified by exportId, where CreatedAtRoute points.
        /// </summary>
        [RecordingExportAuthorize]
        [Route("{recid:int}/Exports/{exportId:int}", Name = "GetExport")]
        public async Task<IHttpActionResult> GetExport(int recid, int exportId)
        {
            // An export that exists but belongs to another recording also answers 404, so an
            // export cannot be read through a different recording's URL.
            var export = await _unitOfWork.ExportRepository.GetExport(exportId);
            if (export == null || export.RecordingID != recid)
                return NotFound();
            return Ok(export);
        }

        /// <summary>
        /// Deletes the export identified by exportId.
        /// </summary>
        [RecordingExportAuthorize]
        [Route("{recid:int}/Exports/{exportId:int}")]
        public async Task<IHttpActionResult> Delete(int recid, int exportId)
        {
            // After the delete is saved, connected clients are told to refresh the recording. The
            // reply is 200 with no body.
            await _unitOfWork.ExportRepository.DeleteAsync(exportId);
            await _unitOfWork.SaveChangesAsync();

            //Update the recording grid with the new export info
            Hub.Clients.All.recordingUpdate(recid);

            return Ok();
        }

        /// <summary>
        /// Update an existing export.  This is called by LSA when it's finished to update the status from None->DONE
        /// </summary>
        [RecordingExportAuthorize]
        [Route("{recid:int}/Exports")]
        [ResponseType(typeof(Export))]
        public async Task<IHttpActionResult> PutExport(Export export, int recid)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // Only an existing export may be updated through PUT, so a body for another
                // recording or one marked Added gets a bare 400.
                if (recid != export.RecordingID || export.TrackingState == TrackingState.Added)
                {
                    return BadRequest();
                }

                _unitOfWork.ExportRepository.Update(export);
                // The log entry is written only after the save succeeds, so a failed save is never
                // logged as an export.
                await _unitOfWork.SaveChangesAsync();


                var ii = (InterviewerPrincipal.Identity as InterviewerIdentity);
                if (export.ExportMediaType == ExportMediaType.RawFile)
                {
                    // A raw-file export logs the first item's Target as exported. An empty
                    // ExportItems makes First throw InvalidOperationException.
                    var ei = export.ExportItems.First();
                    this.logger.RecordingExported(ii.User.UserName, recid, ei.Target);
                }
                else
                {
                    // Other media types log a burn. Targets are joined with commas, for example
                    // "D:" and "E:" giving "D:,E:", and DVDVideo is labelled "DVD-Video" with
                    // everything else "DVD-Data".
                    string targets = String.Join(",", export.ExportItems.Select(i => i.Target));
                    this.logger.RecordingBurned(ii.User.UserName, recid, export.ExportMediaType == ExportMediaType.DVDVideo ? "DVD-Video" : "DVD-Data", targets);
                }
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.ExportRepository.Find(export.RecordingID) == null)
                {
                    return Conflict();
                }
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            //Update the recording grid with the new export info
            Hub.Clients.All.recordingUpdate(export.RecordingID);

            // The response returns the export as the client sent it, after the save; unlike Post,
            // it neither reloads related entities nor calls AcceptChanges.
            return Ok(export);

        }

        // Object that represents the SignalR hub.
        private IHubContext Hub
        {
            // The first read calls GlobalHost.ConnectionManager.GetHubContext. Lazy's default mode
            // runs that factory only once, even under concurrent access.
            get { return hub.Value; }
        }
    }
}
