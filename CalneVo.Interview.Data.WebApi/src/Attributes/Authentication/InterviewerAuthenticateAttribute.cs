/*
 * Web API authentication filter that turns a Windows-authenticated request into an interviewer
 * principal. It leaves the request unchanged if it already carries an InterviewerPrincipal, if the
 * Authorization scheme is neither Negotiate nor NTLM, or if there is no header and no
 * authenticated Windows principal. Otherwise the controller, which must implement IAuthController,
 * maps the Windows principal to an interviewer, and later authorization filters read the result
 * from context.Principal.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Common.Logging;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authentication
{	
	// Authenticates the request's Windows principal (Negotiate or NTLM) as an interviewer
	public class InterviewerAuthenticateAttribute : Attribute, IAuthenticationFilter
	{
		public bool AllowMultiple { get { return false; } }

		public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
		{
      var logger = LogManager.GetLogger("General");
      var request = context.Request;
			var requestAuthorization = request.Headers.Authorization;
      
			var windowsIdentity = context.Principal as WindowsPrincipal;
      var ivwrPrincipal = context.Principal as InterviewerPrincipal;
			bool isBatch = request.Headers.Contains("IVWR-BATCH");
      
			// The request is already authenticated as an interviewer.
			if (ivwrPrincipal != null)
				return;

			// Any other scheme, such as Basic, stops here and leaves the principal as it was.
			if ((requestAuthorization != null) && (requestAuthorization.Scheme != "Negotiate") && (requestAuthorization.Scheme != "NTLM"))
      {
        logger.DebugFormat("Authentication failed: Scheme not Negotiation or NTLM");
        return;
			}

			if (requestAuthorization == null)
      {
        if ((windowsIdentity == null) || (windowsIdentity.Identity == null) || (!windowsIdentity.Identity.IsAuthenticated))
        {
          return;
        }
      }

			// A controller without IAuthController gets no interviewer principal, so the later
			// authorization filters fail the request.
			var authController = context.ActionContext.ControllerContext.Controller as IAuthController;
			if (authController == null)
				return;

			if (windowsIdentity != null)
			{
				var result = await authController.AuthenticateUser(context, windowsIdentity);
				ivwrPrincipal = result.Item1 as InterviewerPrincipal;
        // Item1 is cast with as, so a result that is not an InterviewerPrincipal sets
        // context.Principal to null. Item2's text travels on as a request header.
        context.Request.Headers.Add("IVWR-AUTHENTICATE-RESULT", result.Item2.ToString());
        context.Principal = ivwrPrincipal;
			}
      else
      {
        logger.DebugFormat("Authentication failed: context.Principal is not a WindowsPrincipal");
      }
		}

		public async Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
		{
			await Task.Delay(0);
		}
	}
}
