/*
 * Holds two contracts: IDVDCreator2 steers a running job by resuming or skipping a disc and
 * reports progress. IDvdVolumeCreator splits a title into per-disc volumes returned as a queue,
 * authors each volume and makes its image, each step asynchronous and cancellable.
 */
namespace CalneVo.Interview.DVD
{
    using System.ComponentModel;

    public interface IDVDCreator2
    {
        /// <summary>
        /// The task id is typed object, so its meaning is left to the implementer.
        /// </summary>
        void ResumeAuthorAndBurnAsync(object taskId);
        void SkipDisc();

        event ProgressChangedEventHandler ProgressChanged;
    }
}

namespace CalneVo.Interview.DVD
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.ComponentModel;


    public interface IDvdVolumeCreator
    {
        event ProgressChangedEventHandler ProgressChanged;

        Task<Queue<VolumeInfo>> CalculateVolumes(string jobDir, DVDTitle title, long usableDiscCapacityBytes, CancellationToken cancel);

        /// <summary>
        /// The two flags let an implementation treat the first and last volumes differently, and
        /// both can be true at once.
        /// </summary>
        Task AuthorVolume(VolumeInfo vol, CancellationToken cancel, bool isFirstDisc, bool isLastDisc);

        Task<string> CreateVolumeImage(VolumeInfo vol, CancellationToken cancel);
    }
}
