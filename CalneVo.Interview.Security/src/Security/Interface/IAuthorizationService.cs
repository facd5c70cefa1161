using System.Security.Principal;
using System.Threading.Tasks;

namespace CalneVo.Interview.Security.Interface
{
    /// <summary>Whether a principal holds a named permission.</summary>
    public interface IAuthorizationService
    {
        Task<bool> HasPermission(IPrincipal principal, string permission);
    }
}
