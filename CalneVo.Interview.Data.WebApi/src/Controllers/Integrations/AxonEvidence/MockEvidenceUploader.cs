/*
 * Simulates an evidence upload: UploadAsync reports rising progress values at a fixed pace and
 * then returns true. It never uses the constructor arguments or the evidence data.
 */
using Common.Logging;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.AxonEvidence
{
    class MockEvidenceUploader : AxonEvidenceIntegration.IEvidenceUploader
    {
        public MockEvidenceUploader(AxonEvidenceIntegration.IAxonClient client, ILog logger)
        {
        }

        public async Task<bool> UploadAsync(AxonEvidenceIntegration.EvidenceInfo evidenceInfo, IProgress<double> progress, CancellationToken cancellationToken)
        {
            // i takes the values 1, 6, 11 … 96, so there are 20 reports, roughly 4 seconds in
            // total, and 100 itself is never reported.
            for (double i = 1; i <= 100; i += 5)
            {
                progress.Report(i);
                await Task.Delay(200);
            }
            return true;
        }
    }
}
