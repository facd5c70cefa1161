/*
 * Splits an incoming batch request into its sub-requests using the default batch handler, then
 * gives each sub-request an empty IVWR-BATCH header, which MessageHandler reads to log it as
 * batched.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Batch;

namespace CalneVo.Interview.Data.WebApi.MessageHandlers
{
    public class MarkingBatchHandler : DefaultHttpBatchHandler
    {
        public MarkingBatchHandler(HttpServer httpServer) : base(httpServer) { }

        public override async Task<IList<HttpRequestMessage>> ParseBatchRequestsAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var requests = await base.ParseBatchRequestsAsync(request, cancellationToken);

            foreach (var r in requests)
            {
                r.Headers.Add("IVWR-BATCH", "");
            }
            return requests;
        }
    }
}
