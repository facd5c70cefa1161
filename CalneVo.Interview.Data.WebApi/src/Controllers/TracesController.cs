/*
 * Serves trace records over HTTP under api/v1/Traces by reading them from the injected unit of
 * work's TraceRepository and returning them with a 200 result. GetTraces is guarded by the
 * system-administrate attribute and filters by user name when one is given. GetTracesForRecording
 * is guarded by the recording-view attribute and takes a recording id from the route.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Security.Interface;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;


namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/Traces")]
    public class TracesController : BaseController
    {
        public TracesController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authSvc, IAuthorizationService authznSvc, Common.Logging.ILog _diagnosticLogger)
            : base(unitOfWork, authSvc, authznSvc, _diagnosticLogger)
        {
        }

        [ResponseType(typeof(Trace))]
        [SystemAdministrateAuthorize]
        public async Task<IHttpActionResult> GetTraces(string userName = null)
        {
            var result = null as System.Collections.Generic.IEnumerable<Trace>;
            // A null or empty userName, such as a request with no userName query value, selects
            // the unfiltered GetTraces call instead of the per-user lookup.
            if (string.IsNullOrEmpty(userName))
            {
                 result = await _unitOfWork.TraceRepository.GetTraces();
            }
            else
            {
                 result = await _unitOfWork.TraceRepository.GetTracesForUser(userName);
            }
            return Ok(result);
        }

        /// <summary>
        /// The recording id comes from the route segment, so api/v1/Traces/12 asks for the traces
        /// of recording 12.
        /// </summary>
        [ResponseType(typeof(Trace))]
        [RecordingViewAuthorize]
        [Route("{recid}")]
        public async Task<IHttpActionResult> GetTracesForRecording(int recid)
        {
            var result = null as System.Collections.Generic.IEnumerable<Trace>;          
            result = await _unitOfWork.TraceRepository.GetTracesForRecording(recid);
            return Ok(result);
        }        
    }
}
