/*
 * Logs each request and response passing through the Web API pipeline to the "Traffic" logger.
 * SendAsync collects a correlation id, a batch flag, the user agent, the client host name and the
 * path after /api/v1/. It buffers printable request bodies, logs the request, runs the inner
 * handler, puts the correlation id on the response, and logs the response. The batch endpoint
 * itself is logged by method and path only, while its sub-requests are logged with a BATCH prefix.
 * Bodies longer than 32000 characters are cut off and end with "...".
 */
using Common.Logging;
using CalneVo.Interview.Security.Interface;
using CalneVo.LoggingWebRequestHandlers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace CalneVo.Interview.Data.WebApi.MessageHandlers
{
    public class MessageHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var logger = LogManager.GetLogger("Traffic");

            // An incoming Request-Id header is reused as the correlation id; otherwise a new GUID
            // string is made. The same value is put on the response if it lacks one.
            var corrId = request.Headers.Contains("Request-Id") ? request.Headers.GetValues("Request-Id").FirstOrDefault() : Guid.NewGuid().ToString();
            var isBatched = request.Headers.Contains("IVWR-BATCH");
            var userAgent = request.Headers.UserAgent.ToString();
            // The caller address comes from the ASP.NET HttpContext, so this handler needs
            // System.Web hosting with HttpContext.Current set.
            var clientDisplayName = GetClientDisplayName(HttpContext.Current.Request.UserHostName);
            var endpoint = Regex.Replace(request.RequestUri.AbsoluteUri, @"^.*\/api\/v1\/", "");

            // Printable bodies are buffered first so logging and model binding can both read them.
            if (endpoint != "batch" && CommonLoggingWebRequestHandler.IsPrintable(request.Content))
            {
                await request.Content.LoadIntoBufferAsync();
            }

            LogRequest(logger, corrId, isBatched, userAgent, clientDisplayName, endpoint, request);

            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

            // ensure correlation id
            if (!response.Headers.Contains("Request-Id"))
            {
                response.Headers.Add("Request-Id", corrId);
            }

            LogResponse(logger, corrId, isBatched, userAgent, clientDisplayName, endpoint, request, response);

            return response;
        }

        public static string GetClientDisplayName(string IP)
        {
            try
            {
                // Reverse-resolves the address and keeps the first label of the host name, so
                // "pc12.corp.local" gives "pc12"; if parsing or the lookup fails, the raw address
                // is returned instead.
                return Dns.GetHostEntry(IPAddress.Parse(IP)).HostName.ToString().Split('.').ToList().First();
            }
            catch (Exception)
            {
            }
            return IP; // fallback
        }

        /// <summary>
        /// SendAsync does not wait for this method: it returns to the caller at its first
        /// incomplete await and finishes logging on its own.
        /// </summary>
        private async void LogRequest(ILog logger, string corrId, bool isBatched, string userAgent, string clientDisplayName, string endpoint, HttpRequestMessage request)
        {
            byte[] requestMsgByteArray = null;
            var requestMsgStr = "";
            // The batch request's body is never read. Other bodies are read only when printable,
            // then decoded as UTF-8 and cut to 32000 characters plus "...".
            if (endpoint != "batch")
            {
                if (CommonLoggingWebRequestHandler.IsPrintable(request.Content))
                {
                    requestMsgByteArray = await request.Content.ReadAsByteArrayAsync();
                }
                requestMsgStr = requestMsgByteArray != null ? Encoding.UTF8.GetString(requestMsgByteArray) : "";
                if (requestMsgStr.Length > 32000)
                {
                    requestMsgStr = requestMsgStr.Substring(0, 32000) + "...";
                }
            }

            // The Info line names the caller from the ASP.NET user identity, or "anonymous" when
            // the name is empty. The Debug lambda builds its text only when debug logging is
            // enabled.
            logger.InfoFormat("{0}REQ: {1} {2} as {3}", isBatched ? "BATCH " : "", request.Method, endpoint, string.IsNullOrEmpty(HttpContext.Current.User.Identity.Name) ? "anonymous" : HttpContext.Current.User.Identity.Name);
            if (endpoint != "batch")
            {
                logger.Debug(m => m($"CorrId: {corrId}  ClientHostName: {clientDisplayName}  UserAgent: {userAgent}{(string.IsNullOrEmpty(requestMsgStr) ? "" : $"\r\nContent: {requestMsgStr}")}"));
            }
        }

        private async void LogResponse(ILog logger, string corrId, bool isBatched, string userAgent, string clientDisplayName, string endpoint, HttpRequestMessage request, HttpResponseMessage response)
        {
            byte[] responseMsgByteArray = null;
            var responseMsgStr = "";
            if (endpoint != "batch")
            {
                // A successful response logs its printable body; a failed response logs its reason
                // phrase in place of a body.
                if (response.IsSuccessStatusCode)
                {
                    if (CommonLoggingWebRequestHandler.IsPrintable(response.Content))
                    {
                        responseMsgByteArray = await response.Content.ReadAsByteArrayAsync();
                    }
                }
                else
                {
                    responseMsgByteArray = Encoding.UTF8.GetBytes(response.ReasonPhrase);
                }
                responseMsgStr = responseMsgByteArray != null ? Encoding.UTF8.GetString(responseMsgByteArray) : "";
                if (responseMsgStr.Length > 32000)
                {
                    responseMsgStr = responseMsgStr.Substring(0, 32000) + "...";
                }
            }

            // if we have an authenicate result header, log the authenticate result value
            var authenticateResult = AuthenticateResult.Success;
            if (request.Headers.TryGetValues("IVWR-AUTHENTICATE-RESULT", out IEnumerable<string> values)
                && Enum.TryParse(values.FirstOrDefault(), out AuthenticateResult parsedResult))
            {
                // A header value that is not an AuthenticateResult name leaves the result as Success.
                authenticateResult = parsedResult;
            }
            // A 401 with a non-Success authenticate result puts the enum name after the status, as
            // in "RESP 401/<name>: GET recordings". A 401 without the header uses the plain form.
            if (response.StatusCode == HttpStatusCode.Unauthorized && authenticateResult != AuthenticateResult.Success)
            {
                logger.InfoFormat("{0}RESP {1}/{4}: {2} {3}", isBatched ? "BATCH " : "", (int)response.StatusCode, request.Method, endpoint, authenticateResult.ToString());
            }
            else
            {
                logger.InfoFormat("{0}RESP {1}: {2} {3}", isBatched ? "BATCH " : "", (int)response.StatusCode, request.Method, endpoint);
            }
            if (endpoint != "batch")
            {
                logger.Debug(m => m($"CorrId: {corrId}  ClientHostName: {clientDisplayName}  UserAgent: {userAgent}{(string.IsNullOrEmpty(responseMsgStr) ? "" : $"\r\nContent: {responseMsgStr}")}"));
            }
        }
    }
}
