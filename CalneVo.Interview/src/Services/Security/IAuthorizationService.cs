/*
 * Declares a single check of whether a principal holds a named permission.
 */
using System.Security.Principal;

namespace CalneVo.Interview.Services.Security
{
    public interface IAuthorizationService
    {
        bool HasPermission(IPrincipal principal, string permission);
    }
}
