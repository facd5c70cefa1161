using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using CalneVo.Interview.Security.Interface;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    /// <summary>
    /// A controller that can map a request's Windows principal to an interviewer principal;
    /// InterviewerAuthenticateAttribute authenticates only through such controllers.
    /// </summary>
    public interface IAuthController
    {
        Task<(IPrincipal principal, AuthenticateResult result)> AuthenticateUser(HttpAuthenticationContext context, WindowsPrincipal p);
    }
}
