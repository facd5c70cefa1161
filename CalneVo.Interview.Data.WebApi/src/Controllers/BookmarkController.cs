/*
 * Serves the bookmarks of one recording over HTTP: listing, reading, creating, updating and
 * deleting. Each action first gets the recording or bookmark the request concerns from
 * GetAuthorizationEntity and answers 404 when that is null. Writes go through the shared unit of
 * work in a fixed order: repository call, SaveChangesAsync, LoadRelatedEntitiesAsync,
 * AcceptChanges. SetBookmarkUnmappedPropertiesAsync then fills the fields that are not stored, for
 * the calling user and the anonymous user. A failed save answers 409 only when the bookmark row
 * cannot be found, and rethrows otherwise.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    /// <summary>
    /// Performs CRUD operations of recording bookmarks using the Web API framework.
    /// </summary>
    [RoutePrefix("api/v1/Recording")]
    public class BookmarkController : BaseController
    {
        private ISecurityLogger logger;

        /// <summary>
        /// Initializes a new instance of the BookmarkController class.
        /// </summary>
        /// <param name="unitOfWork">A unit of work for the entity framework context.</param>
        public BookmarkController(
            IInterviewerUnitOfWork unitOfWork, 
            IAuthenticationService authentSvc,
            IAuthorizationService authorizSvc,
            ISecurityLogger logger,
            Common.Logging.ILog _diagnosticLogger) : base(unitOfWork, authentSvc, authorizSvc, _diagnosticLogger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Retreives a list of bookmarks.  Can pass 'all', 'video', or 'barcode' as a query string parameter to retreive a subset of bookmark types.
        /// </summary>
        [RecordingViewAuthorize]
        [Route("{recid:int}/Bookmarks")]
        [ResponseType(typeof(IEnumerable<Bookmark>))]
        public async Task<IHttpActionResult> GetBookmarks(int recid)
        {
            // SuRec 1251 - nonsys users can access any recording
            Recording origrec = GetAuthorizationEntity<Recording>();

            // A null entity means the recording for this request could not be resolved, so the
            // list is never queried.
            if (origrec == null)
            {
                return NotFound();
            }

            // SuRec 1251: nonsyses can now edit any recording, but can't access any system bookmarks
            InterviewerIdentity callerIdentity = (InterviewerPrincipal.Identity as InterviewerIdentity);

            // Callers with the "ViewAllRecordings" permission, and the recording's owner, see
            // every bookmark. Anyone else sees only bookmarks created by the owner or by
            // themselves.
            bool systemUser = callerIdentity.HasPermission("ViewAllRecordings");
            bool opsUser = origrec.OwnerID == callerIdentity.User.Id;

            IEnumerable<Bookmark> originalData;
            if (systemUser || opsUser)
            {
                originalData = await _unitOfWork.BookmarkRepository.GetRecordingBookmarks(recid);
            }
            else
            {
                // This branch runs only when the caller is not the owner, so the two creator IDs
                // differ and the two sets cannot overlap. For example, owner 5 and caller 9 yield
                // bookmarks created by 5 followed by those created by 9.
                var ownerBookmarks = await _unitOfWork.BookmarkRepository.GetRecordingBookmarksCreatedBy(recid, origrec.OwnerID);
                var nonsysBookmarks = await _unitOfWork.BookmarkRepository.GetRecordingBookmarksCreatedBy(recid, callerIdentity.User.Id);

                originalData = ownerBookmarks.Concat(nonsysBookmarks);
            }

            // The anonymous user is fetched once and shared by every bookmark in the loop rather
            // than looked up per item.
            User anonymousUser = await GetAnonymousUserAsync();

            foreach (Bookmark bkmk in originalData)
            {
                // Each bookmark is filled in place before it is serialized, so the unmapped
                // properties appear in the response.
                await SetBookmarkUnmappedPropertiesAsync(origrec, bkmk, callerIdentity, anonymousUser);
            }
            return Ok(originalData);  
        }

        /// <summary>
        /// Gets a bookmark.  
        /// </summary>
        [BookmarkViewAuthorize]
        [Route("{recid:int}/Bookmarks/{bkmkid:int}", Name = "GetBookmark")]
        [ResponseType(typeof(Bookmark))]
        public async Task<IHttpActionResult> GetBookmark(int recid, int bkmkid)
        {
            // The same helper serves DeleteBookmark with withRecording set to true; here the
            // recording is not needed.
            return await _GetBookmark(recid, bkmkid, withRecording: false);
        }

        /// <summary>
        /// Validates outgoing Bookmark
        /// </summary>
        private bool ValidateBookmarkAdd(Bookmark b)
        {
            // The client may not supply the recording or creator objects, or its own key. The key
            // comes from the database, and CreatedByID is set by PostBookmark.
            if (b.Recording != null || b.CreatedBy != null)
            {
                return false;
            }

            if (b.BookmarkID != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates an updated bookmark
        /// </summary>
        private bool ValidateBookmarkUpdate(Bookmark b)
        {
            // An update must describe an existing row, so an entity marked Added is refused
            // instead of being passed on to the repository's Update.
            if (b.TrackingState == TrackingState.Added)
            {
                return false;
            }

            // Validate modifications to the bookmark - this will determine the allowable modifications
            List<string> allowMods = new List<string>() { "Description", "MediaTime", };
            // Any modified property left after removing the allowed names, compared without case,
            // fails the check. For example, {"description","MediaTime"} passes, while
            // {"Description","CreatedByID"} fails because CreatedByID remains.
            if (b.ModifiedProperties.Except(allowMods, StringComparer.OrdinalIgnoreCase).ToList().Count > 0)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Creates a bookmark.
        /// </summary>
        [RecordingBookmarkAuthorize]
        [HttpPost]
        [Route("{recid:int}/Bookmarks")]
        [ResponseType(typeof(Bookmark))]
        public async Task<IHttpActionResult> PostBookmark(Bookmark entity, int recid)
        {
            // An invalid model answers 400 with the model-state details. A valid body whose
            // RecordingID differs from the route answers a bare 400. The cast gives both branches
            // of the conditional a common type.
            if (!ModelState.IsValid || entity.RecordingID != recid)
            {
                return ModelState.IsValid ? (IHttpActionResult)BadRequest() : BadRequest(ModelState);
            }

            if (!ValidateBookmarkAdd(entity))
            {
                // Verify that the user didn't try to spoof
                return StatusCode(System.Net.HttpStatusCode.BadRequest);
            }

            // SuRec 1251 - nonsys can add bookmark on any recording
            Recording origrec = GetAuthorizationEntity<Recording>();

            if (origrec == null)
            {
                return NotFound();
            }

            var callerIdentity = (InterviewerPrincipal.Identity as InterviewerIdentity);
            User anonymousUser = await GetAnonymousUserAsync();
            
            // The creator and time are always overwritten with server values, the caller's ID and
            // local server time, whatever the body carried.
            entity.CreatedByID = callerIdentity.User.Id;
            entity.CreatedOn = DateTime.Now;

            try
            {
                _unitOfWork.BookmarkRepository.Insert(entity);
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateException)
            {
                // After a failed insert, 409 is returned only when no bookmark with this key
                // exists; any other case rethrows the UpdateException.
                if (_unitOfWork.BookmarkRepository.Find(entity.BookmarkID) == null)
                {
                    return Conflict();
                }
                throw;
            }

            // Related entities are loaded for the response, and AcceptChanges then resets the
            // tracking state so the returned bookmark is no longer marked Added.
            await _unitOfWork.BookmarkRepository.LoadRelatedEntitiesAsync(entity);
            entity.AcceptChanges();

            await SetBookmarkUnmappedPropertiesAsync(origrec, entity, callerIdentity, anonymousUser);

            // The Location header is built from the route named "GetBookmark". The anonymous
            // object's names, bkmkid and recid, must match that route's template parameters.
            return CreatedAtRoute("GetBookmark", new { bkmkid = entity.BookmarkID, recid = entity.RecordingID }, entity);
        }

        /// <summary>
        /// Updates an entity.
        /// </summary>
        [BookmarkEditAuthorize]
        [ResponseType(typeof(Bookmark))]
        [HttpPut]
        [Route("{recid:int}/Bookmarks/{bkmkid:int}")]
        public async Task<IHttpActionResult> PutBookmark(int recid, int bkmkid, Bookmark entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Both route IDs must match the body, so one URL cannot be used to change a different
            // bookmark. Only Description and MediaTime may change.
            if (recid != entity.RecordingID || bkmkid != entity.BookmarkID || !ValidateBookmarkUpdate(entity))
            {
                return StatusCode(System.Net.HttpStatusCode.BadRequest);
            }

            // SuRec 1251 - nonsys can modify bookmarks on any recording
            Bookmark origbkmk = GetAuthorizationEntity<Bookmark>();

            if (origbkmk == null)
            {
                return NotFound();
            }

            try
            {
                // Update hands the client's entity to the repository along with its tracking
                // state. Nothing reaches the database until SaveChangesAsync.
                _unitOfWork.BookmarkRepository.Update(entity);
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
                // A concurrency failure answers 409 only when the bookmark no longer exists;
                // otherwise it is rethrown.
                if (_unitOfWork.BookmarkRepository.Find(entity.BookmarkID) == null)
                {
                    return Conflict();
                }
                throw;
            }

            await _unitOfWork.BookmarkRepository.LoadRelatedEntitiesAsync(entity);
            entity.AcceptChanges();

            var callerIdentity = (InterviewerPrincipal.Identity as InterviewerIdentity);
            User anonymousUser = await GetAnonymousUserAsync();

            // The recording comes from the stored bookmark, not from the body, which may not carry
            // one.
            await SetBookmarkUnmappedPropertiesAsync(origbkmk.Recording, entity, callerIdentity, anonymousUser);

            return Ok(entity);
        }

        /// <summary>
        /// Delete resource.
        /// </summary>
        [BookmarkDeleteAuthorize]
        [Route("{recid:int}/Bookmarks/{bkmkid:int}", Name = "DeleteBookmark")]
        [ResponseType(typeof(bool))]
        public async Task<IHttpActionResult> DeleteBookmark(int recid, int bkmkid)
        {
            // SuRec 1251 - nonsys can delete bookmarks on any recording
            IHttpActionResult res = await _GetBookmark(recid, bkmkid, withRecording: true);

            // _GetBookmark answers Ok with the bookmark only when it can be read. Any other result
            // is passed straight back, so deletion goes no further.
            OkNegotiatedContentResult<Bookmark> convertedResult = res as OkNegotiatedContentResult<Bookmark>;

            if (convertedResult == null)
                return res;

            Bookmark bkmk = convertedResult.Content;
            // When the repository reports nothing deleted, the reply is 200 with no body; a
            // completed delete replies Ok(true).
            if (!(await _unitOfWork.BookmarkRepository.DeleteBookmark(bkmkid)))
                return Ok();

            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.BookmarkRepository.Find(bkmkid) == null)
                {
                    return Conflict();
                }
                throw;
            }
            return Ok(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The unit of work is released only on an explicit dispose, and only if the object
            // actually implements IDisposable, before the base class cleans up.
            if (disposing)
            {
                var disposable = _unitOfWork as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
