/*
 * Bookmark-level authorization attributes. After the named global permission passes, the recid and
 * bkmkid route values are parsed and the bookmark is loaded through the controller's _GetBookmark,
 * then a subclass decides on the loaded entity. View accepts any bookmark that loads, delete
 * requires CanDelete, and edit requires CanEdit and also loads the recording. An accepted bookmark
 * is stored in the request properties for the action to reuse.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Security;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;
using CalneVo.Interview.Data.WebApi.Controllers;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
  public abstract class BookmarkAuthorizeAttribute : EntityAuthorizeAttribute
	{
		protected bool IncludeRecording { get; private set; }

		public BookmarkAuthorizeAttribute(string _permissionName, bool _antiForgery = true, bool _includeRecording = false) : base(_permissionName, _antiForgery) {
			IncludeRecording = _includeRecording;
		}

		protected override async Task<IHttpActionResult> GetAuthorizationEntityFromRoute(BaseController bc, HttpActionContext actionContext) {
			var routeData = actionContext.Request.GetRouteData();
			if (routeData == null)
				throw new Exception("Could not get route data from HttpActionContext");

			int recordingID, bookmarkID;
			// Both values must parse as integers, and a route value that is not a string becomes
			// null and fails TryParse. For example, recid "12" and bkmkid "3" call
			// _GetBookmark(12, 3, IncludeRecording).
			if ((int.TryParse(routeData.Values["recid"] as string, out recordingID)) && (int.TryParse(routeData.Values["bkmkid"] as string, out bookmarkID))) {
				return await bc._GetBookmark(recordingID, bookmarkID, IncludeRecording);
			}

			// A 400 result carries no bookmark, so IsActionAuthorizedForEntityResult returns false
			// and the request is refused with 403 instead of 400.
			return new StatusCodeResult(HttpStatusCode.BadRequest, bc);
		}

		protected override bool IsActionAuthorizedForEntityResult(InterviewerPrincipal ip, IHttpActionResult result)
		{
			Bookmark bookmark;
			return (GetEntityFromResult(result, out bookmark) && IsActionAuthorizedForBookmark(bookmark));
		}

		protected override void SaveAuthorizationEntity(HttpActionContext actionContext, IHttpActionResult result)
			{
			SaveAuthorizationEntity<Bookmark>(actionContext, result); // We'll need this for Details actions
		}

		protected abstract bool IsActionAuthorizedForBookmark(Bookmark entity);
	}

	public class BookmarkViewAuthorizeAttribute : BookmarkAuthorizeAttribute
	{
		public BookmarkViewAuthorizeAttribute() : base("ViewRecording", true, false) { }

		protected override bool IsActionAuthorizedForBookmark(Bookmark entity)
		{
			return true;
		}
	}

	public class BookmarkDeleteAuthorizeAttribute : BookmarkAuthorizeAttribute
	{
		public BookmarkDeleteAuthorizeAttribute() : base("DeleteBookmark", true, false) { }

		protected override bool IsActionAuthorizedForBookmark(Bookmark entity)
		{
			return entity.CanDelete;
		}
	}

	public class BookmarkEditAuthorizeAttribute : BookmarkAuthorizeAttribute
	{
		public BookmarkEditAuthorizeAttribute() : base("EditBookmark", true, true) { }

		protected override bool IsActionAuthorizedForBookmark(Bookmark entity)
		{
			return entity.CanEdit;
		}
	}
}
