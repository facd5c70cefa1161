/*
 * Permission-based authorization: a request is allowed when its InterviewerPrincipal's identity
 * has the permission named in the constructor. Two subclasses fix that name to AdministrateSystem
 * and ConfigureSystem, and derived entity checks build on this result.
 */
using CalneVo.Interview.Security;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using CalneVo.Interview.Data.WebApi.Controllers;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
	public class GlobalAuthorizeAttribute : PermissionAuthorizeAttribute
	{
		public GlobalAuthorizeAttribute(string _permissionName, bool _antiForgery = true) : base(_permissionName, _antiForgery) { }

		protected async override Task<AuthResult> AuthorizeRequest(HttpActionContext actionContext)
		{
			// The synchronous permission check is wrapped in Task.Run to fit the asynchronous
			// AuthorizeRequest signature.
			AuthResult result = await Task.Run(() => { return (HasPermission(actionContext, PermissionName)) ? AuthResult.Yes : AuthResult.No; });
			return result;
		}

		protected bool HasPermission(HttpActionContext actionContext, string permissionName)
		{
      // A non-interviewer principal returns false before the name is checked, so a null permission
      // name throws only for interviewer requests.
      var principal = actionContext.RequestContext.Principal as InterviewerPrincipal;
            if (principal == null)
          {
            return false;
          }

          if (permissionName == null)
      {
        throw new Exception("Permission name should be specified with GlobalAuthorize attribute");
      }

      return principal.GetInterviewerIdentity().HasPermission(permissionName);
    }
	}

	public class SystemAdministrateAuthorizeAttribute : GlobalAuthorizeAttribute
	{
    public SystemAdministrateAuthorizeAttribute() : base("AdministrateSystem") { }
	}

	public class SystemConfigureAuthorizeAttribute : GlobalAuthorizeAttribute
	{
		public SystemConfigureAuthorizeAttribute() : base("ConfigureSystem") { }
	}
}
