/*
 * Declares two asynchronous sign-ins, one with a user name and password and one as the running
 * user, each yielding an InterviewerPrincipal.
 */
using System.Threading.Tasks;

namespace CalneVo.Interview.Services.Security
{
    public interface IAuthenticationService
    {
        Task<InterviewerPrincipal> ImpersonateUser(string userName, string password);
        Task<InterviewerPrincipal> AuthenticateRunningUserAsSystemAccountAsync();
    }
}
