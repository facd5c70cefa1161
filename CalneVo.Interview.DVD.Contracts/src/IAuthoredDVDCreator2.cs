/*
 * Contract for authoring a title and burning it in one asynchronous, cancellable call, to disc or
 * to an ISO image as bBurnToISO selects. It extends IDVDCreator2, so implementers also offer
 * resume, skip and progress reporting.
 */
namespace CalneVo.Interview.DVD
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IAuthoredDVDCreator2: IDVDCreator2
    {
        Task<DVDResult> AuthorAndBurnAsync(DVDTitle title, string jobDir, bool bBurnToISO, int cushionMB, bool bAutoEject, CancellationToken cancelToken);

        int MaxWriteSpeed { get; set; }

        DVDFormats DVDFormat { get; set; }

        DVDBurnVerificationLevels DVDBurnVerificationLevel { get; set; }

        DiscBurnerInfo Writer { get; set; }

        string RecordingName { get; set; }

        /// <summary>
        /// Plain EventArgs, so handlers learn only that media is not ready, not why.
        /// </summary>
        event EventHandler<EventArgs> MediaNotReady;
    }
}
