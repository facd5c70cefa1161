/*
 * Authorization attribute that admits any request whose principal is an InterviewerPrincipal, with
 * no named permission to check. Anti-forgery validation stays on unless the constructor is given
 * false.
 */
using CalneVo.Interview.Security;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
    public class AnyAuthorizeAttribute : BaseAuthorizeAttribute
    {
        public AnyAuthorizeAttribute(bool _antiForgery = true) : base(_antiForgery)
        {
        }

        protected async override Task<AuthResult> AuthorizeRequest(HttpActionContext actionContext)
        {
            // A Windows principal that authentication left unconverted yields No here, and the
            // base class answers that with 401, not 403.
            AuthResult result = await Task.Run(() =>
            {
                var principal = actionContext.RequestContext.Principal as InterviewerPrincipal;
                if (principal == null)
                {
                    return AuthResult.No;
                }
                else
                {
                    return AuthResult.Yes;
                }
            });

            return result;
        }
    }
}
