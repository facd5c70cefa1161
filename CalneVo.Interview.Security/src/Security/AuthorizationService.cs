/*
 * Answers a permission check by delegating to InterviewerPrincipal.HasPermission; any other
 * principal type, and null, is refused.
 */
using CalneVo.Interview.Security.Interface;
using System;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;

namespace CalneVo.Interview.Security
{
    /// <summary>
    /// Authorization provider - IS the user allowed access?
    /// </summary>
    public class AuthorizationService : IAuthorizationService
    {
        /// <summary>
        /// Runs synchronously; the Task only wraps a result that is computed immediately.
        /// </summary>
        public async Task<bool> HasPermission(IPrincipal principal, string permission)
        {
            bool result = false;

            InterviewerPrincipal principal1 = null;
            if (principal is InterviewerPrincipal)
            {
                principal1 = (InterviewerPrincipal)principal;
            }

            if (principal1 != null)
            {
                return await Task.FromResult(principal1.HasPermission(permission));
            }

            return await Task.FromResult(result);
        }
    }
}
