/*
 * Declares an asynchronous evidence upload that takes progress and cancellation hooks and returns
 * a boolean result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AxonEvidenceIntegration
{
    public interface IEvidenceUploader
    {
        Task<bool> UploadAsync(EvidenceInfo evidenceInfo, IProgress<double> progress, CancellationToken cancellationToken);
    }
}
