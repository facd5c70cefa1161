/*
 * Handles cross-origin requests in the Web API pipeline. Requests without an Origin header go
 * straight to the inner handler. OPTIONS requests that carry an Origin are answered here with 200
 * OK and never reach the inner handler; the method and headers the browser asked for are echoed
 * back as allowed. Other requests with an Origin go through the inner handler, and its response is
 * returned as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.MessageHandlers
{
    public class CorsMessageHandler : DelegatingHandler
    {
        private const string Origin = "Origin";
        private const string AccessControlRequestMethod = "Access-Control-Request-Method";
        private const string AccessControlRequestHeaders = "Access-Control-Request-Headers";
        private const string AccessControlAllowMethods = "Access-Control-Allow-Methods";
        private const string AccessControlAllowHeaders = "Access-Control-Allow-Headers";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!request.Headers.Contains(Origin))
            {
                return base.SendAsync(request, cancellationToken);
            }

            return ProcessCorsRequest(request, ref cancellationToken);
        }

        private Task<HttpResponseMessage> ProcessCorsRequest(HttpRequestMessage request, ref CancellationToken cancellationToken)
        {
            // The preflight is built in a new task without calling base.SendAsync, so no
            // controller runs for OPTIONS requests that carry an Origin.
            if (request.Method == HttpMethod.Options)
            {
                return Task.Factory.StartNew
                (
                    () =>
                    {
                        HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                        AddCorsResponseHeaders(request, response);
                        return response;
                    },
                    cancellationToken
                );
            }

            // The continuation only passes the result through; if the inner task faults,
            // task.Result throws and the returned task faults too.
            return base.SendAsync(request, cancellationToken).ContinueWith
            (
                task =>
                {
                    return task.Result;
                }
            );
        }

        private static void AddCorsResponseHeaders(HttpRequestMessage request, HttpResponseMessage response)
        {
            // Only the first Access-Control-Request-Method value is echoed back; if that header is
            // absent, no Allow-Methods header is added.
            string accessControlRequestMethod = request.Headers.TryGetValues(AccessControlRequestMethod, out IEnumerable<string> requestedMethods) ? requestedMethods.FirstOrDefault() : null;

            if (accessControlRequestMethod != null)
            {
                response.Headers.Add(AccessControlAllowMethods, accessControlRequestMethod);
            }

            IEnumerable<string> requestedHeaders;
            if (request.Headers.TryGetValues(AccessControlRequestHeaders, out requestedHeaders))
            {
                // Requested header values are joined with ", ", so values "X-A" and "X-B" become
                // "X-A, X-B"; if the joined string is empty, no Allow-Headers header is added.
                string headersString = String.Join(", ", requestedHeaders);
                if (!String.IsNullOrEmpty(headersString))
                {
                    response.Headers.Add(AccessControlAllowHeaders, headersString);
                }
            }
        }
    }
}
