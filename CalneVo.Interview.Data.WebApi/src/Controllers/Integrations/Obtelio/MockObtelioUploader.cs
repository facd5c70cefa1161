/*
 * Simulates an upload without sending any data, and ignores the client and logger passed in. It
 * reports progress 1, 6, 11 … 96 in 20 steps, 200 ms apart, then returns true.
 */
using Common.Logging;
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using PelleTra;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.Obtelio
{
    internal class MockObtelioUploader : IObtelioUploader
    {
        public MockObtelioUploader(IObtelioClient client, ILog logger)
        {
        }

        ILog IObtelioUploader.Logger { get; set; }

        public async Task<bool> UploadAsync(string sourceFilePath, UploadInfo uploadInfo, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Cancellation is checked only at the top of each step, because the delay is not given
            // the token, so a cancel can take up to 200 ms to take effect.
            for (int i = 1; i <= 100; i += 5)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(i);
                await Task.Delay(200);
            }

            return true;
        }
    }
}
