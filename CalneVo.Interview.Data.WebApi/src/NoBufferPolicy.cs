using System;
using System.Web.Http;
using System.Web.Http.Hosting;

namespace CalneVo.Interview.Data.WebApi
{
    /// <summary>
    /// Overridden to prevent buffering of streaming response messages.
    /// </summary>
    public class NoBufferPolicy : System.Web.Http.WebHost.WebHostBufferPolicySelector
    {
        /// <summary>
        /// Overridden to prevent buffering for successful download responses.
        /// </summary>
        /// <param name="response">The HTTP response message.</param>
        /// <returns>True to buffer a response; otherwise, false to stream a response.</returns>
        public override bool UseBufferedOutputStream(System.Net.Http.HttpResponseMessage response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            // Only 200 responses to a request whose path contains "download" (in any case, as in
            // the route "{recid}/Download") are streamed. Any other status or path, or a response
            // with no request, gets the default buffering decision.
            if ((response.StatusCode == System.Net.HttpStatusCode.OK) &&
                (response.RequestMessage != null) &&
                response.RequestMessage.RequestUri.LocalPath.ToLowerInvariant().Contains("download"))
            {
                return false;
            }

            return base.UseBufferedOutputStream(response);
        }
    }
}
