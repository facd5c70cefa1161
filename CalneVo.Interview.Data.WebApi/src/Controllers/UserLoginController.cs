using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Filters;
using System.Security.Principal;
using System.Configuration;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/User")]
    public class UserLoginController : BaseController
    {
        private ISecurityLogger logger;

        // The WebAPI calls use a base controller, which handles the authentication, depending which token is passed in the header.
        // However this controller takes a Windows logon request, and transforms it into a token which can then be used on subsequence web-api calls.
        // Hence we override the AuthenticateUser() method it inherits.
        // To ensure the WebAPI pipeline picks this class as the main controller (instead of the default base controller), we need to put a RoutePrefix()
        // on this one instead of a Route() - it will automatically select a single controller that has a RoutePrefix to make subsequent calls.
        [NonAction]
        public override async Task<(IPrincipal, AuthenticateResult)> AuthenticateUser(HttpAuthenticationContext context, WindowsPrincipal p)
        {
            // A missing or unparsable AllowBrowserSilentLogin setting leaves silent login
            // disabled.
            bool allowSilentLogin = false;
            bool.TryParse(ConfigurationManager.AppSettings["AllowBrowserSilentLogin"], out allowSilentLogin);
            // The resulting principal and authentication result come from the shared
            // authentication service, which also receives the unit of work for looking up the
            // user.
            return await _authentSvc.AuthenticateUserLogin(context, _unitOfWork, p, allowSilentLogin);
                                  
            // worker code is the same; put in the AuthenticationService class to allow re-use
        }

        public UserLoginController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc, ISecurityLogger logger, Common.Logging.ILog _diagnosticLogger)
            : base(unitOfWork, authentSvc, authorizSvc, _diagnosticLogger)
        {
            this.logger = logger;
        }

        
        [Route("current")]
        [ResponseType(typeof(User))]
        [AnyAuthorize(false)]
        public async Task<IHttpActionResult> GetUser()
        {
            // This assumes the authenticated identity is an InterviewerIdentity; any other type
            // makes the cast yield null and the next line throws.
            var i = InterviewerPrincipal.Identity as InterviewerIdentity;
            if (i.User == null)
            {
                // A Windows user authenticated without a matching User record gets 404 here.
                return await Task.FromResult(NotFound());
            }

            var entity = i.User;
            // The permission flags must be computed before the Roles are cleared, because they are
            // derived from those roles.
            SetUnmappedProperties((User)entity);
            // The provider does not understand why it appears to be fetching too much data to represent a Role
            entity.Roles.Clear();

            return await Task.FromResult(Ok(entity));
        }
        
        // Private internal methods

        private void SetUnmappedProperties(User u)
        {
            u.SetUnmappedProperties();
        }
    }
}
