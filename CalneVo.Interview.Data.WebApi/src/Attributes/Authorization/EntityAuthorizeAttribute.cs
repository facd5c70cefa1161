/*
 * Abstract authorization that adds a per-entity check to the global permission check. The
 * permission must pass first; then the derived class loads an entity from the route through the
 * controller and decides on it. On success the entity is stored in the request properties under
 * AuthorizationEntity. Any permission result other than Yes is returned unchanged, and no entity
 * is loaded.
 */
using CalneVo.Interview.Security;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;
using CalneVo.Interview.Data.WebApi.Controllers;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
  public abstract class EntityAuthorizeAttribute : GlobalAuthorizeAttribute
	{
		public EntityAuthorizeAttribute(string _permissionName, bool _antiForgery = true) : base(_permissionName, _antiForgery) { }

		protected override async Task<AuthResult> AuthorizeRequest(HttpActionContext actionContext)
		{
			var ivwrPrincipal = actionContext.RequestContext.Principal as InterviewerPrincipal;
			var baseAuthResult = await base.AuthorizeRequest(actionContext);
			if (baseAuthResult != AuthResult.Yes) return baseAuthResult;
			var bc = actionContext.ControllerContext.Controller as BaseController;
			// Entity lookups go through BaseController members, so any other controller type
			// throws.
			if (bc == null) throw new Exception("Controller must be derived from BaseController");
			IHttpActionResult result = await GetAuthorizationEntityFromRoute(bc, actionContext);
			if (!IsActionAuthorizedForEntityResult(ivwrPrincipal, result)) {
				return AuthResult.No;
			} else {
				SaveAuthorizationEntity(actionContext, result);
				return AuthResult.Yes;
			}
		}

		/// <summary>
		/// Only an OkNegotiatedContentResult&lt;T&gt; with non-null content yields an entity.
		/// Not-found, error or other result types give false and default(T).
		/// </summary>
		protected bool GetEntityFromResult<T>(IHttpActionResult result, out T entity)
	{
			var r = result as OkNegotiatedContentResult<T>;

			if (r != null)
			{
				entity = r.Content;
				return entity != null;
			}

			entity = default(T);
			return false;
		}

		protected void SaveAuthorizationEntity<T>(HttpActionContext actionContext, IHttpActionResult result)
		{
			T entity;
			if (GetEntityFromResult(result, out entity))
			{
				// Add throws if the key is already present on the request.
				actionContext.Request.Properties.Add("AuthorizationEntity", entity);
			}
		}


		protected abstract Task<IHttpActionResult> GetAuthorizationEntityFromRoute(BaseController bc, HttpActionContext actionContext);
		protected abstract bool IsActionAuthorizedForEntityResult(InterviewerPrincipal ip, IHttpActionResult result);
		protected abstract void SaveAuthorizationEntity(HttpActionContext actionContext, IHttpActionResult result);
	}
}
