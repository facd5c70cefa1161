using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security.Interface;
using System;
using System.Threading.Tasks;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Web.Http;
using System.Web.Http.Description;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/User")]
    public class UserUtilController : ApiController
    {
        private ISecurityLogger logger;

        public UserUtilController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc, ISecurityLogger logger, Common.Logging.ILog _diagnosticLogger)
        {
            this.logger = logger;
        }

        [Route("loginstarttime")]
        [ResponseType(typeof(DateTime))] 
        public Task<IHttpActionResult> GetLoginStartTime()
        {
            // simple method to return the current time. Used by the client to break out of loops in repeated calls to ChromeSilentLogin, if any problems arise
            Common.Logging.LogManager.GetLogger("General").Info("GetLoginStartTime");
            // The time is UTC, so clients in any time zone compare against the same clock.
            return Task.FromResult((IHttpActionResult)Ok(DateTime.UtcNow));            
        }

        [Route("defaultdomain")]
        [ResponseType(typeof(string))]
        public Task<IHttpActionResult> GetDefaultDomain()
        {
            Common.Logging.LogManager.GetLogger("General").Info("GetDefaultDomain");
            var theDomain = "";
            try
            {                
                // A computer outside a domain throws here, which lands in the catch below.
                theDomain = Domain.GetComputerDomain().Name; //Will throw a DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException, if its not part of a domain
                // Keeps only the first label of the domain name, so "corp.example.local" becomes
                // "corp"; a name with no dot makes IndexOf return -1, the Substring throws and the
                // machine name is used instead.
                theDomain = theDomain.Substring(0, theDomain.IndexOf('.'));
            }
            catch (Exception ex)
            {
                // An ActiveDirectoryObjectNotFoundException is expected if the machine is not a member of a domain,
                // or other exceptions such as ActiveDirectoryOperationException if the domain controller is not accessable.
                // This is not a recording-stopping condition - default back to the machine name in these cases
                theDomain = Environment.MachineName;
            }  
            // The caller always gets a name back, never an error.
            return Task.FromResult((IHttpActionResult)Ok(theDomain));
        }      

    }
}
