using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http.Filters;

namespace CalneVo.Interview.Security.Interface
{
    /// <summary>
    /// Maps a Windows principal to an interviewer principal: AuthenticateUser from the stored user,
    /// AuthenticateUserLogin after re-checking the user's role groups.
    /// </summary>
    public interface IAuthenticationService
    {
        Task<(IPrincipal, AuthenticateResult)> AuthenticateUser(HttpAuthenticationContext context, IInterviewerUnitOfWork unitOfWork, WindowsPrincipal principal);

        Task<(IPrincipal, AuthenticateResult)> AuthenticateUserLogin(HttpAuthenticationContext context, IInterviewerUnitOfWork unitOfWork, WindowsPrincipal principal, bool allowImplicitNTLM);
    }
}
