/*
 * Recording-level authorization attributes for actions that take a recid route value. The abstract
 * base reads recid, loads that recording through the controller's _GetRecording, checks it with a
 * subclass rule, and saves it on the action context for the action to use. Each subclass passes
 * the base a permission name, an anti-forgery flag and two load flags, and supplies the rule.
 * Where the rule returns true, the outcome rests on the permission and on the recording being
 * loaded.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Security;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{	
	/// <summary>
	/// Loads the recording named by recid. The constructor flags choose whether media files and
	/// permitted users are loaded too, as the subclass rule needs them.
	/// </summary>
	public abstract class RecordingAuthorizeAttribute : EntityAuthorizeAttribute
	{
		protected bool IncludeMediaFiles { get; private set; }
		protected bool IncludePermittedUsers { get; private set; }

		/// <summary>
		/// The flags are positional, so order matters: the third flag loads media files and the
		/// fourth loads permitted users. For example, base("ViewRecording", true, false, true)
		/// loads permitted users but not media files.
		/// </summary>
		public RecordingAuthorizeAttribute(string _permissionName, bool _antiForgery = true, bool _includeMediaFiles = false, bool _includePermittedUsers = false) : base(_permissionName, _antiForgery) {
			IncludeMediaFiles = _includeMediaFiles;
			IncludePermittedUsers = _includePermittedUsers;
		}

		protected override async Task<IHttpActionResult> GetAuthorizationEntityFromRoute(BaseController bc, HttpActionContext actionContext)
		{
			var routeData = actionContext.Request.GetRouteData();
			// Missing route data throws instead of returning a result, unlike a bad recid, which
			// becomes BadRequest.
			if (routeData == null)
				throw new Exception("Could not get route data from HttpActionContext");

			int recordingID;			
			// If recid is missing or not an integer, the result is BadRequest, which the
			// authorization step then refuses.
			if (int.TryParse(routeData.Values["recid"] as string, out recordingID))
			{
				// _GetRecording takes the flags in the opposite order from the constructor:
				// permitted users first, then media files.
				return await bc._GetRecording(recordingID, IncludePermittedUsers, IncludeMediaFiles);
			}

			return new StatusCodeResult(HttpStatusCode.BadRequest, bc);
		}

		protected override bool IsActionAuthorizedForEntityResult(InterviewerPrincipal ip, IHttpActionResult result)
		{
			Recording recording;
			// Because of the short-circuit, the subclass rule runs only after GetEntityFromResult
			// has produced a recording from the result.
			return (GetEntityFromResult(result, out recording) && IsActionAuthorizedForRecording(ip, recording));
		}

		protected override void SaveAuthorizationEntity(HttpActionContext actionContext, IHttpActionResult result
		)
		{
			SaveAuthorizationEntity<Recording>(actionContext, result); // We'll need this for Details actions
		}
		
		/// <summary>
		/// The recording passed in has only the related data that the constructor flags asked for.
		/// </summary>
		protected abstract bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity);
	}

	public class RecordingViewAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Neither media files nor permitted users are loaded, and the rule always allows, so the
		/// ViewRecording permission alone decides.
		/// </summary>
		public RecordingViewAuthorizeAttribute() : base("ViewRecording", true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return true;
		}
	}

	public class RecordingViewUsersAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Permitted users are loaded, but the rule below reads only OwnerID and the principal's
		/// permission.
		/// </summary>
		public RecordingViewUsersAuthorizeAttribute() : base("ViewRecording", true, false, true) { }

		/// <summary>
		/// Allowed for system administrators, or when the principal's interviewer ID equals the
		/// recording's owner.
		/// </summary>
		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return ip.HasPermission("AdministrateSystem") || entity.OwnerID == ip.GetInterviewerIdentity().ID;
		}
	}

	/// <summary>
	/// Anti-forgery is turned off and media files are loaded, so a download request needs only
	/// ViewRecording and an existing recording.
	/// </summary>
	public class RecordingDownloadAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		// ImageLoad does not support antiforgery tokens in the querystring
		public RecordingDownloadAuthorizeAttribute() : base("ViewRecording", false, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return true;
		}
	}

	public class RecordingViewMediaFilesAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Same as the view attribute, except media files are loaded with the recording.
		/// </summary>
		public RecordingViewMediaFilesAuthorizeAttribute() : base("ViewRecording", true, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return true;
		}
	}

	public class RecordingDeleteAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		public RecordingDeleteAuthorizeAttribute() : base("DeleteRecording", true, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			// Media files are loaded, but the decision rests only on the recording's CanDelete
			// flag.
			return entity.CanDelete;
		}
	}

	public class RecordingEditAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Uses the defaults: anti-forgery on, and neither media files nor permitted users are
		/// loaded.
		/// </summary>
		public RecordingEditAuthorizeAttribute() : base("EditRecording") { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return entity.CanEdit;
		}
	}

	public class RecordingShareAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Sharing is guarded by ViewRecording plus CanShare, and permitted users are loaded with
		/// the recording.
		/// </summary>
		public RecordingShareAuthorizeAttribute() : base("ViewRecording", true, false, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return entity.CanShare;
		}
	}

	public class RecordingTakeOwnershipAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// The recording's CanTakeOwnership flag must also be true, on top of the TakeOwnership
		/// permission.
		/// </summary>
		public RecordingTakeOwnershipAuthorizeAttribute() : base("TakeOwnership", true, false, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return entity.CanTakeOwnership;
		}
	}

	public class RecordingAssignOwnershipAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Both the AssignOwnership permission and the recording's CanAssignOwnership flag are
		/// required.
		/// </summary>
		public RecordingAssignOwnershipAuthorizeAttribute() : base("AssignOwnership", true, false, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return entity.CanAssignOwnership;
		}
	}

	public class RecordingAdministrateAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Needs only the AdministrateSystem permission, but the recording must still exist.
		/// </summary>
		public RecordingAdministrateAuthorizeAttribute() : base("AdministrateSystem") { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return true;
		}
	}

	public class RecordingConfigureAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Uses the default flags, and the rule always allows, so the ConfigureSystem permission
		/// and an existing recording are enough.
		/// </summary>
		public RecordingConfigureAuthorizeAttribute() : base("ConfigureSystem") { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return true;
		}
	}

	public class RecordingBookmarkAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Bookmarking needs the CreateBookmark permission and the recording's CanBookmark flag.
		/// </summary>
		public RecordingBookmarkAuthorizeAttribute() : base("CreateBookmark") { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return entity.CanBookmark;
		}
	}

	public class RecordingExportAuthorizeAttribute : RecordingAuthorizeAttribute
	{
		/// <summary>
		/// Media files are loaded, but the rule checks only CanExport.
		/// </summary>
		public RecordingExportAuthorizeAttribute() : base("ExportRecording", true, true) { }

		protected override bool IsActionAuthorizedForRecording(InterviewerPrincipal ip, Recording entity)
		{
			return entity.CanExport;
		}
	}
}
