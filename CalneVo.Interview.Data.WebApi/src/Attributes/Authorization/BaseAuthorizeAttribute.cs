/*
 * Abstract base for the Web API authorization attributes. After the standard AuthorizeAttribute
 * check, OPTIONS requests get an immediate 200, and authenticated requests go to the derived
 * AuthorizeRequest. A Yes result is followed either by anti-forgery validation of the request
 * headers or, when AntiForgery is false, by issuing a fresh token pair as the XSRF-TOKEN cookie
 * and the RequestVerificationToken header. An interviewer principal refused by AuthorizeRequest
 * gets 403, and every other failure goes through HandleUnauthorizedRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Security;

namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
    public abstract class BaseAuthorizeAttribute : AuthorizeAttribute
    {
        public bool AntiForgery { get; private set; }
        public BaseAuthorizeAttribute(bool _AntiForgery = true) : base()
        {
            this.AntiForgery = _AntiForgery;
        }
        /// <summary>
        /// Passing null asks for a new cookie token. The pair is joined as cookie:form, the same
        /// shape AntiForgeryValidate later splits on the colon.
        /// </summary>
        private static string GetCombinedAntiForgeryTokens()
        {
            string cookieToken, formToken;
            System.Web.Helpers.AntiForgery.GetTokens(null, out cookieToken, out formToken);
            return cookieToken + ":" + formToken;
        }
        protected abstract Task<AuthResult> AuthorizeRequest(HttpActionContext actionContext);

        public override async Task OnAuthorizationAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            await base.OnAuthorizationAsync(actionContext, cancellationToken);
            // Preflight OPTIONS requests are answered 200 before any principal check, replacing
            // any response the base check set.
            if (actionContext.Request.Method == HttpMethod.Options)
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.OK);
                return;
            }
            var principal = actionContext.RequestContext.Principal;
            var ip = principal as InterviewerPrincipal;
            bool authenticated = false;
            var authResult = AuthResult.No;
            if ((principal != null) && (principal.Identity != null))
            {
                authenticated = principal.Identity.IsAuthenticated;
            }
            // Derived checks run only for authenticated principals; otherwise authResult stays No.
            if (authenticated)
            {
                var task = AuthorizeRequest(actionContext);
                authResult = await task;
            }
            if (authenticated && (authResult == AuthResult.Yes))
            {
                // With AntiForgery on, a failed validation throws instead of setting a status.
                if (AntiForgery)
                {
                    AntiForgeryValidate(actionContext);
                }
                else
                {
                    //generate and return an antiforgery token in the response
                    string newCombinedToken = GetCombinedAntiForgeryTokens();
                    // HttpOnly is off so client script can read the cookie and send its value back
                    // in a request header.
                    var cookie = new HttpCookie("XSRF-TOKEN", newCombinedToken)
                    {
                        HttpOnly = false
                    };
                    HttpContext.Current.Response.Cookies.Add(cookie);
                    HttpContext.Current.Response.Headers.Add("RequestVerificationToken", newCombinedToken);
                }
            }
            else if ((ip != null) && authenticated && (authResult == AuthResult.No))
            {
                // This gives 403 only when the principal is an authenticated interviewer. An
                // authenticated non-interviewer principal falls to the else branch.
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden);
            }
            else
            {
                HandleUnauthorizedRequest(actionContext);
            }
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            base.HandleUnauthorizedRequest(actionContext);
        }
        /// <summary>
        /// Requires a BaseController and reads the cookie:form pair from RequestVerificationToken,
        /// or from X-XSRF-TOKEN when the first header is absent. For example, "abc : xyz" gives
        /// cookieToken "abc" and formToken "xyz", while a value without exactly one colon leaves
        /// both empty.
        /// </summary>
        private void AntiForgeryValidate(HttpActionContext actionContext)
        {
            if (!(actionContext.ControllerContext.Controller is BaseController))
            {
                throw new Exception("BaseController-derived controller class expected");
            }
            string cookieToken = "";
            string formToken = "";
            bool ie9 = false;

            IEnumerable<string> tokenHeaders;
            if (!actionContext.Request.Headers.TryGetValues("RequestVerificationToken", out tokenHeaders)
                && actionContext.Request.Headers.TryGetValues("X-XSRF-TOKEN", out tokenHeaders))
            {
                ie9 = true;
            }
            if ((tokenHeaders != null) && (tokenHeaders.Count() > 0))
            {
                string[] tokens = tokenHeaders.First().Split(':');
                if (tokens.Length == 2)
                {
                    cookieToken = tokens[0].Trim();
                    formToken = tokens[1].Trim();
                }
            }

            // Validate throws when the token pair fails validation.
            System.Web.Helpers.AntiForgery.Validate(cookieToken, formToken);

            //the following is used to verify the request comes from the domain (as opposed to cross origin requests)
            if (ie9)
            {
                // On the X-XSRF-TOKEN path, the URL-decoded XSRF-TOKEN cookie must hold the same
                // two parts as the header, or an exception is thrown. First() throws if the
                // request carries no such cookie.
                var serverutility = HttpContext.Current.Server;
                string unencodedcookie = actionContext.Request.Headers.GetCookies("XSRF-TOKEN").First().Cookies.Where((CookieState s) => { return s.Name == "XSRF-TOKEN"; }).First().Value;
                string[] cookietokens = serverutility.UrlDecode(unencodedcookie).Split(':');
                string cookietoken1 = "";
                string formtoken1 = "";
                if (cookietokens.Length == 2)
                {
                    cookietoken1 = cookietokens[0].Trim();
                    formtoken1 = cookietokens[1].Trim();
                }
                if ((cookieToken != cookietoken1) || (formToken != formtoken1))
                {
                    throw new Exception("Unexpected antiforgery validation tokens");
                }
            }
        }
    }
}
