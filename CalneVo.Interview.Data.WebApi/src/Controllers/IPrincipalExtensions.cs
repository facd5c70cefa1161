/*
 * Adds IPrincipal shortcuts that cast the principal's Identity to InterviewerIdentity, returning
 * either the identity or its User; any other identity type throws InvalidCastException.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Security;
using System.Security.Principal;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    public static class IPrincipalExtensions
    {
        public static InterviewerIdentity GetInterviewerIdentity(this IPrincipal u)
        {
            return (InterviewerIdentity)u.Identity;
        }

        public static User GetInterviewerUser(this IPrincipal u)
        {
            return ((InterviewerIdentity)u.Identity).User;
        }
    }
}
