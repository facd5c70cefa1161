/*
 * Handles login and logout for a caller whose identity is already attached to the request
 * principal. Post returns that user with unmapped properties filled, and Delete returns an empty
 * 200. Both write a security log entry naming the user, and neither reads the posted user or the
 * id. If the identity carries no user, both answer 404.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    /// <summary>
    /// Allows system users to login to scf
    /// </summary>
    [RoutePrefix("api/v1/Logins")]
    [AnyAuthorize(true)]
    public class LoginsController : BaseController
    {
        private ISecurityLogger logger;
        public LoginsController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authSvc, IAuthorizationService authzSvc, ISecurityLogger logger, Common.Logging.ILog _diagnosticLogger) : base(unitOfWork, authSvc, authzSvc, _diagnosticLogger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Logs a user into the system by returning their user information.
        /// </summary>
        [ResponseType(typeof(Login))]
        public async Task<IHttpActionResult> Post([FromBody] User user)
        {
            // The returned user comes from the authenticated identity, never from the request
            // body.
            var usernew = ((InterviewerPrincipal.Identity as InterviewerIdentity).User);
            if (usernew == null)
            {
                // Task.FromResult wraps a result that already exists, so awaiting it completes at
                // once; no database call is made.
                return await Task.FromResult(NotFound());
            }
            usernew.SetUnmappedProperties();
            // System accounts are logged with a suffix, so the user "admin" is logged as "admin
            // (System)".
            logger.Login(string.Format("{0}{1}", usernew.UserName, (usernew.SystemAccount ? " (System)" : "")));
            return await Task.FromResult(Ok(usernew));
        }

        /// <summary>
        /// Logs a user out of the system.
        /// </summary>
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> Delete(int id)
        {
            var usernew = ((InterviewerPrincipal.Identity as InterviewerIdentity).User);

            if (usernew == null)
            {
                return await Task.FromResult(NotFound());
            }

            // The logout entry uses the same name format as login, so each session's entries pair
            // up by name.
            logger.Logout(string.Format("{0}{1}", usernew.UserName, (usernew.SystemAccount ? " (System)" : "")));

            return await Task.FromResult(Ok());
        }
    }
}
