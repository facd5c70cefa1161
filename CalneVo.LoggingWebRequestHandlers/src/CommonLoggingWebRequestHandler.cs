/*
 * Wraps outgoing HTTP calls so that each request and its response are written to a Common.Logging
 * debug log under one fresh GUID. SendAsync tags the request with a Request-Id header, logs the
 * request, passes it to the base handler, and then logs the response. A body is logged only when
 * its Content-Type is text or a listed application subtype. The body is decoded as UTF-8 and cut
 * at 32000 characters.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;

namespace CalneVo.LoggingWebRequestHandlers
{
	public class CommonLoggingWebRequestHandler : WebRequestHandler
	{
		public CommonLoggingWebRequestHandler(ILog logger)
		{
			this.logger = logger;
		}


        static string[] applicationTextSubtypes = new[] { "json", "ld+json", "x-httpd-php", "x-sh", "x-csh", "xhtml+xml", "xml" };
        public static bool IsPrintable(HttpContent content)
        {
            bool isPrintable = false;

			if (content != null && content.Headers != null && content.Headers.Contains("Content-Type"))
			{
                var contentType = content.Headers.GetValues("Content-Type").FirstOrDefault();
                if (!string.IsNullOrEmpty(contentType))
				{
					try
					{
						var parts = contentType.Split('/',';');
						// For example, "application/json; charset=utf-8" splits into
						// "application", "json" and " charset=utf-8", and "json" matches. A value
						// with no slash leaves parts[1] out of range; the catch below then keeps
						// the result false.
						if (parts[0].Trim() == "text" || (parts[0].Trim() == "application" && applicationTextSubtypes.Contains(parts[1].Trim())))
						{
							isPrintable = true;
						}
					}
					catch (Exception)
					{
						//don't worry about it
					}
				}
			}

            return isPrintable;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {

            var requestId = Guid.NewGuid().ToString();

            // The same id is sent with the request and appears in both log lines, so each request
            // can be paired with its response.
            request.Headers.Add("Request-Id", requestId);

            await LogRequest(request, requestId).ConfigureAwait(false);

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            await LogResponse(requestId, response).ConfigureAwait(false);

            return response;
        }

		private void LogDebug(string msg)
		{
			// If no logger was given, logging does nothing.
			logger?.Debug(msg);
		}

		private async Task<string> ContentToString(HttpContent content)
		{
			var b = await content.ReadAsByteArrayAsync();
			string toret = Encoding.UTF8.GetString(b);

			// The cut applies to characters, so a logged body has at most 32003 characters,
			// counting the "..." suffix.
			if (toret.Length > 32000)
			{
				toret = toret.Substring(0, 32000) + "...";
			}
			return toret;
		}



		private async Task LogResponse(string corrId, HttpResponseMessage response)
		{

			var sb = new StringBuilder();

			// The method and URI come from response.RequestMessage, not from the request object
			// that SendAsync received.
			sb.Append($"Response: {corrId} - {response.RequestMessage.Method} {response.RequestMessage.RequestUri} {response.StatusCode}");

			if (IsPrintable(response.Content))
			{
				var payloadStr = await ContentToString(response.Content);
				sb.AppendLine();
				sb.AppendLine("   " + payloadStr);
			}

			LogDebug(sb.ToString());


		}

        private async Task LogRequest(HttpRequestMessage request, string corrId)
        {

			var sb = new StringBuilder();

            sb.Append($"Request:  {corrId} - {request.Method} {request.RequestUri}");

			if (IsPrintable(request.Content))
			{
                var payloadStr = await ContentToString(request.Content);
				sb.AppendLine();
                sb.AppendLine("   " + payloadStr);
			}

			LogDebug(sb.ToString());
        }

		private ILog logger;


	}
}
