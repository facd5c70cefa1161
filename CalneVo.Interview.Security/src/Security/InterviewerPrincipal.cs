/*
 * Principal holding role names for IsInRole, with permission checks forwarded to its identity.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using System.Security.Principal;

namespace CalneVo.Interview.Security
{
    public class InterviewerPrincipal : GenericPrincipal
    {
        public InterviewerPrincipal(InterviewerIdentity identity, string[] roles) : base(identity, roles)
        {

        }

        public bool HasPermission(string permission)
        {
            // The cast holds because the constructor only accepts an InterviewerIdentity.
            return ((InterviewerIdentity)Identity).HasPermission(permission);
        }
    }
}
