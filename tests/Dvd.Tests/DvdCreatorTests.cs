/*
 * Exercises DVDCreator4 spanning a short recording over several discs written as ISO images.
 * SmallDiscCreator wraps the volume creator the base class builds and swaps its disc capacity for
 * a few hundred kilobytes or megabytes, so a few seconds of media overflow one disc. Each test
 * makes a source file with Media.Make, runs Burn (a one-chapter title under a two-minute limit),
 * then checks the sorted ISO names and their contents with Isos and Media. ProgressChanged
 * handlers read each AuthorStatus to record volume start and end times, or to skip or cancel while
 * a given disc is authoring.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.DVD;
using ErrorLog;
using Xunit;

namespace Dvd.Tests
{
    /// <summary>
    /// Recordings spanned over several discs by 013's DVDCreator4, as the client's burn starts it,
    /// written to the "Image file (ISO)" writer. The discs are made a few hundred kB small so that
    /// a recording of a few seconds needs more than one.
    /// </summary>
    public class DvdCreatorTests : IDisposable
    {
        /// <summary>
        /// Passed to the creator as the volume overlap; the first test divides the tick gap between
        /// disc 1's end and disc 2's start by 1e7 and expects this many seconds.
        /// </summary>
        private const int OverlapSec = 1;
        /// <summary>
        /// A fresh GUID folder per test class instance; xUnit builds one instance per test, so
        /// tests never see each other's ISOs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "Dvd.Tests." + Guid.NewGuid().ToString("N"));

        public DvdCreatorTests() { Directory.CreateDirectory(dir); }
        /// <summary>
        /// An IOException during cleanup is ignored so that a leftover open file does not fail a
        /// test that already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        /// <summary>An imported recording: MPEG-2 video with LPCM audio in a DVD program stream.</summary>
        private string Vob(int seconds) =>
            Media.Make(Path.Combine(dir, "rec.vob"), seconds, "-c:v mpeg2video -s 720x480 -r 30000/1001 -b:v 2M -c:a pcm_s16be -ar 48000 -ac 2 -f dvd");

        /// <summary>
        /// Single throws unless exactly one burnable drive is an ISO writer, and every test needs
        /// that writer to get files under dir/iso.
        /// </summary>
        private SmallDiscCreator Creator(DVDFormats format, long discBytes) =>
            new SmallDiscCreator(discBytes, Path.Combine(dir, "iso"), OverlapSec)
            {
                Writer = DataDiscCreator.GetBurnableDrives().Single(d => d.IsIsoWriter),
                DVDFormat = format,
                RecordingName = "Interview 1",
            };

        /// <summary>
        /// Builds a one-chapter title whose length in ticks comes from the seconds argument, which
        /// has to match the source Media.Make produced.
        /// </summary>
        private Task<DVDResult> Burn(DVDCreator4 creator, string source, int seconds, CancellationToken cancel)
        {
            var title = new DVDTitle("Case #1: Witness");
            title.Chapters.Add(new DVDChapter(source, TimeSpan.FromSeconds(seconds).Ticks));
            // Isos lists this folder with Directory.GetFiles, which throws if it does not exist,
            // so it is created even for runs that write no image.
            Directory.CreateDirectory(Path.Combine(dir, "iso"));
            // a run that does not end in two minutes is cancelled rather than left hanging
            var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The linked source cancels on either the caller's token or the two-minute timer, so
            // the cancellation test's token still takes effect.
            limit.CancelAfter(TimeSpan.FromMinutes(2));
            return creator.AuthorAndBurnAsync(title, Path.Combine(dir, "job"), creator.Writer.IsIsoWriter, 0, false, limit.Token);
        }

        /// <summary>
        /// Sorted by name so array comparisons do not depend on the order the file system returns
        /// files.
        /// </summary>
        private string[] Isos() => Directory.GetFiles(Path.Combine(dir, "iso"), "*.iso").Select(Path.GetFileName).OrderBy(f => f).ToArray();

        [Fact]
        public async Task DvdVideo_ImportedVobTooLongForOneDisc_VolumesOverlapAndEachIsAnIsoWithVideoTs()
        {
            // Video alone at 2 Mbit/s for 6 s is about 1.5 MB, already over the 1,000,000-byte
            // disc, so two volumes are expected.
            var creator = Creator(DVDFormats.DVDVideo, 1000000);
            var starts = new List<long>();
            var ends = new List<long>();
            creator.ProgressChanged += (o, e) =>
            {
                var s = (AuthorStatus)e.UserState;
                // Only the first Authoring report for each media start is kept, so starts and ends
                // hold one entry per volume, in order.
                if (s.statusDesc == "Authoring" && !starts.Contains(s.mediaStartTime)) { starts.Add(s.mediaStartTime); ends.Add(s.mediaEndTime); }
            };

            var result = await Burn(creator, Vob(6), 6, CancellationToken.None);

            Assert.True(result.ResultCode == DVDResultCode.Success, result.ErrorMessage);
            Assert.Equal(new[] { "Interview 1_disc-1.iso", "Interview 1_disc-2.iso" }, Isos());
            foreach (var iso in Isos())
            {
                var files = Media.IsoFiles(Path.Combine(dir, "iso", iso));
                Assert.Contains("/VIDEO_TS/VIDEO_TS.IFO", files);
                Assert.Contains("/VIDEO_TS/VTS_01_1.VOB", files);
            }
            Assert.Equal(2, starts.Count);
            // Both times are in 100 ns ticks; 1 s of overlap means ends[0] - starts[1] is
            // 10,000,000.
            Assert.Equal(0, starts[0]);
            // the second disc starts the configured overlap before the first one ends
            Assert.Equal(OverlapSec, (ends[0] - starts[1]) / 1e7, 2);
        }

        [Fact]
        public async Task DvdVideo_NativeWtvRecording_EachVolumeIsAnIsoWithVideoTs()
        {
            var creator = Creator(DVDFormats.DVDVideo, 1000000);
            // Same codecs as the VOB case but in a WTV container, so only the image count and each
            // disc's VOB file are checked.
            string source = Media.Make(Path.Combine(dir, "rec.wtv"), 6, "-c:v mpeg2video -s 720x480 -r 30000/1001 -b:v 2M -c:a pcm_s16le -ar 48000 -ac 2 -f wtv");

            var result = await Burn(creator, source, 6, CancellationToken.None);

            Assert.True(result.ResultCode == DVDResultCode.Success, result.ErrorMessage);
            Assert.True(Isos().Length > 1);
            foreach (var iso in Isos())
                Assert.Contains("/VIDEO_TS/VTS_01_1.VOB", Media.IsoFiles(Path.Combine(dir, "iso", iso)));
        }

        [Fact]
        public async Task SpannedMov_TooLongForOneDisc_EachVolumeIsAnIsoWithItsMovPart()
        {
            // At 2 Mbit/s, 12 s of video is about 3 MB, more than the 2 MiB disc, which gives two
            // discs each holding one numbered .mov part.
            var creator = Creator(DVDFormats.MovDVD, 2 * 1048576);
            // a recording as the room's recorder writes it: MPEG-2 video and PCM audio in a .dvr-ms
            string source = Media.Make(Path.Combine(dir, "rec.dvr-ms"), 12, "-c:v mpeg2video -s 640x360 -r 30000/1001 -b:v 2M -c:a pcm_s16le -ar 48000 -f asf");

            var result = await Burn(creator, source, 12, CancellationToken.None);

            Assert.True(result.ResultCode == DVDResultCode.Success, result.ErrorMessage);
            Assert.Equal(new[] { "Interview 1_disc-1.iso", "Interview 1_disc-2.iso" }, Isos());
            Assert.Equal(new[] { "/rec_01.mov" }, Media.IsoFiles(Path.Combine(dir, "iso", "Interview 1_disc-1.iso")));
            Assert.Equal(new[] { "/rec_02.mov" }, Media.IsoFiles(Path.Combine(dir, "iso", "Interview 1_disc-2.iso")));
            string part = Path.Combine(dir, "rec_02.mov");
            // The second part is copied out of its image so its audio level can be measured as a
            // normal file.
            File.WriteAllBytes(part, Media.IsoFile(Path.Combine(dir, "iso", "Interview 1_disc-2.iso"), "/rec_02.mov"));
            // the recording's tone (about -21 dB), not its samples read in the wrong byte order (about -5 dB)
            Assert.InRange(Media.MeanVolumeDb(part), -24, -18);
        }

        [Fact]
        public async Task SpannedMkv_TooLongForOneDisc_EachVolumeIsAnIsoWithItsMkvPart()
        {
            // Matroska is written in clusters of a few seconds, so the disc holds several of them
            var creator = Creator(DVDFormats.MkvDVD, 4 * 1048576);
            // H.264 with big-endian PCM (LPCM), as a card's recording holds them
            string source = Media.Make(Path.Combine(dir, "rec.mkv"), 30, "-c:v libx264 -c:a pcm_s16be -ar 48000 -ac 2");

            var result = await Burn(creator, source, 30, CancellationToken.None);

            Assert.True(result.ResultCode == DVDResultCode.Success, result.ErrorMessage);
            Assert.Equal(new[] { "Interview 1_disc-1.iso", "Interview 1_disc-2.iso" }, Isos());
            Assert.Equal(new[] { "/rec_01.mkv" }, Media.IsoFiles(Path.Combine(dir, "iso", "Interview 1_disc-1.iso")));
            Assert.Equal(new[] { "/rec_02.mkv" }, Media.IsoFiles(Path.Combine(dir, "iso", "Interview 1_disc-2.iso")));
        }

        [Fact]
        public async Task SpannedMpg_LeftoverMergedIntoTheLastDisc_ItsMpgRunsToTheEnd()
        {
            // With a 20 MiB disc the leftover after the first part is merged rather than given a
            // disc of its own, so only one image appears.
            var creator = Creator(DVDFormats.MpgDVD, 20 * 1048576);
            // a one-microphone recording: the first part fills a disc, the leftover fits beside it
            string source = Media.Make(Path.Combine(dir, "rec.dvr-ms"), 155, "-c:v mpeg2video -s 160x120 -b:v 200k -c:a pcm_s16le -ar 48000 -ac 1 -f asf");

            var result = await Burn(creator, source, 155, CancellationToken.None);

            Assert.True(result.ResultCode == DVDResultCode.Success, result.ErrorMessage);
            Assert.Equal(new[] { "Interview 1_disc-1.iso" }, Isos());
            string part = Path.Combine(dir, "rec_01.mpg");
            File.WriteAllBytes(part, Media.IsoFile(Path.Combine(dir, "iso", "Interview 1_disc-1.iso"), "/rec_01.mpg"));
            // The merged .mpg must last about the full 155 s, which shows the leftover was
            // appended to it.
            Assert.InRange(Media.DurationSec(part), 150, 160);
        }

        [Fact]
        public async Task DvdVideo_SkipWhileAuthoringFirstDisc_OnlySecondDiscIsWritten()
        {
            var creator = Creator(DVDFormats.DVDVideo, 1000000);
            creator.ProgressChanged += (o, e) =>
            {
                var s = (AuthorStatus)e.UserState;
                // SkipDisc is requested only when the status allows it; the burn still ends in
                // Success, and only disc 2's image exists.
                if (s.currDisc == 1 && s.statusDesc == "Authoring" && s.canSkip)
                    creator.SkipDisc();
            };

            var result = await Burn(creator, Vob(6), 6, CancellationToken.None);

            Assert.True(result.ResultCode == DVDResultCode.Success, result.ErrorMessage);
            Assert.Equal(new[] { "Interview 1_disc-2.iso" }, Isos());
        }

        [Fact]
        public async Task DvdVideo_CancelWhileAuthoringSecondDisc_EndsCancelledAfterFirstDisc()
        {
            var creator = Creator(DVDFormats.DVDVideo, 1000000);
            var cancel = new CancellationTokenSource();
            creator.ProgressChanged += (o, e) =>
            {
                var s = (AuthorStatus)e.UserState;
                // Cancelling while disc 2 authors leaves the already finished disc 1 image in
                // place and the result reports Cancel.
                if (s.currDisc == 2 && s.statusDesc == "Authoring")
                    cancel.Cancel();
            };

            var result = await Burn(creator, Vob(6), 6, cancel.Token);

            Assert.Equal(DVDResultCode.Cancel, result.ResultCode);
            Assert.Equal(new[] { "Interview 1_disc-1.iso" }, Isos());
        }
    }

    /// <summary>
    /// DVDCreator4 whose discs hold discBytes: its volume creator (the one the program builds for
    /// the format) is asked to split for that size instead of a 4.7 GB disc.
    /// </summary>
    internal class SmallDiscCreator : DVDCreator4
    {
        /// <summary>
        /// The capacity in bytes that replaces the real disc size in every volume calculation.
        /// </summary>
        private readonly long discBytes;

        public SmallDiscCreator(long discBytes, string isoTarget, int overlapSec)
            : base(true, isoTarget, 60, 120, 60, overlapSec, false, DVDBurnVerificationLevels.None)
        {
            this.discBytes = discBytes;
        }

        /// <summary>
        /// Wraps whatever volume creator the base builds for the format, so authoring and imaging
        /// are the program's own and only the capacity changes.
        /// </summary>
        protected override IDvdVolumeCreator BuildVolumeCreator(DVDFormats dvdFormat, ErrorLogger logger, int volumeOverlapSec, int volumeCalcTimeoutSec,
            int authorTitleTimeoutSec, int authorTOCTimeoutSec, bool dumpReports) =>
            new SmallDiscs(base.BuildVolumeCreator(dvdFormat, logger, volumeOverlapSec, volumeCalcTimeoutSec, authorTitleTimeoutSec, authorTOCTimeoutSec, dumpReports), discBytes);

        /// <summary>
        /// Forwards every call to the wrapped creator, changing only the capacity argument of
        /// CalculateVolumes.
        /// </summary>
        private class SmallDiscs : IDvdVolumeCreator
        {
            private readonly IDvdVolumeCreator inner;
            private readonly long discBytes;

            public SmallDiscs(IDvdVolumeCreator inner, long discBytes) { this.inner = inner; this.discBytes = discBytes; }

            /// <summary>
            /// Subscriptions go straight to the wrapped creator, so its progress reports reach
            /// DVDCreator4 and the tests' ProgressChanged handlers.
            /// </summary>
            public event ProgressChangedEventHandler ProgressChanged { add { inner.ProgressChanged += value; } remove { inner.ProgressChanged -= value; } }

            /// <summary>
            /// The usable capacity computed by DVDCreator4 is ignored and discBytes is used in its
            /// place.
            /// </summary>
            public Task<Queue<VolumeInfo>> CalculateVolumes(string jobDir, DVDTitle title, long usableDiscCapacityBytes, CancellationToken cancel) =>
                inner.CalculateVolumes(jobDir, title, discBytes, cancel);

            /// <summary>
            /// Authoring is passed through unchanged, including the first-disc and last-disc flags.
            /// </summary>
            public Task AuthorVolume(VolumeInfo vol, CancellationToken cancel, bool isFirstDisc, bool isLastDisc) => inner.AuthorVolume(vol, cancel, isFirstDisc, isLastDisc);

            /// <summary>
            /// The image for each volume is built by the wrapped creator, which writes the ISO
            /// files the tests read.
            /// </summary>
            public Task<string> CreateVolumeImage(VolumeInfo vol, CancellationToken cancel) => inner.CreateVolumeImage(vol, cancel);
        }
    }
}
