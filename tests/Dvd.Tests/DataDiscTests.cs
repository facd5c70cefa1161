/*
 * Builds data-disc images through DataDiscCreator on the drive that writes an ISO file, then reads
 * the image back with isoinfo to check its names and bytes. Each test runs in its own temporary
 * folder. The tests cover a full image with four files and the refusal of more data than the disc
 * holds. They also cover how the wait for blank media reacts to resume, skip and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.DataExporters;
using CalneVo.Interview.DVD;
using CalneVo.Interview.VideoExport;
using ErrorLog;
using Xunit;

namespace Dvd.Tests
{
    /// <summary>
    /// Data discs (034 DataDiscCreator) written to the "Image file (ISO)" writer, with the files
    /// the client's data-disc burn adds: the original recording, the HTML report, the CSV bookmarks
    /// and a copy converted to MP4.
    /// </summary>
    public class DataDiscTests : IDisposable
    {
        /// <summary>
        /// A Guid in the name gives each test instance its own folder, which Dispose removes with
        /// everything in it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "Dvd.Tests." + Guid.NewGuid().ToString("N"));

        public DataDiscTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Single requires exactly one drive that writes an ISO file among the burnable drives;
        /// every test uses it.
        /// </summary>
        private static DiscBurnerInfo IsoWriter() => DataDiscCreator.GetBurnableDrives().Single(d => d.IsIsoWriter);

        private string WriteAscii(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text, Encoding.ASCII);
            return path;
        }

        [Fact]
        public async Task DataDisc_IsoFileHoldsOriginalReportBookmarksAndConvertedMp4()
        {
            var recording = new Recording { RecordingID = 7, CaseNumber = "C-1", Subject = "Witness", Duration = TimeSpan.FromSeconds(2).Ticks };
            recording.Bookmarks.Add(new Bookmark { MediaTime = TimeSpan.FromSeconds(1).Ticks, Description = "Start" });
            // A two-second MKV with H.264 video and PCM audio, made by ffmpeg, serves as the
            // original recording.
            string original = Media.Make(Path.Combine(dir, "rec.mkv"), 2, "-c:v libx264 -c:a pcm_s16le");
            string html = WriteAscii("Interview 7.HTML", new HTMLRecordingReport { ReportOptions = ReportOptionsEnum.IncludeBookmarks }.Generate(recording));
            string csv = WriteAscii("Interview 7.CSV", new CSVBookmarkListFormatter().FormatBookmarks(recording.Bookmarks.ToList()));

            var writer = IsoWriter();
            var creator = new DataDiscCreator(writer) { BurnToIso = writer.IsIsoWriter, IsoPath = Path.Combine(dir, "out", "Interview 7.iso") };
            // The second argument names the file on the disc, so rec.mkv appears as Interview
            // 7.MKV; the other files keep their own names.
            creator.AddFile(original, "Interview 7.MKV");
            creator.AddFile(html);
            creator.AddFile(csv);
            string mp4 = Path.Combine(dir, "Interview 7.MP4");
            using (var exporter = new MOVVideoExporter(MOVExportMode.MP4, ErrorLogger.GetLogger(), false))
            {
                // The duration goes in milliseconds: 2 seconds is 20,000,000 ticks, and dividing
                // by 10,000 gives 2000.
                await exporter.ExportVideoAsync(original, mp4, true, recording.Duration / 10000d, CancellationToken.None, new SyncProgress<int>(p => { }));
                Assert.True(await exporter.ValidateExportAsync(mp4, CancellationToken.None, new SyncProgress<int>(p => { })));
            }
            creator.AddFile(mp4);
            var reports = new List<DataDiscCreatorProgressArgs>();
            // Each report's phase and percentage are copied into a new object, and SyncProgress
            // calls back on this thread, so the list is complete when CreateDisc returns.
            creator.CreateDisc(new SyncProgress<DataDiscCreatorProgressArgs>(p => reports.Add(new DataDiscCreatorProgressArgs { Phase = p.Phase, ProgressPercentage = p.ProgressPercentage })), CancellationToken.None);

            // The listing is sorted, so only the set of names is checked, each at the image root.
            Assert.Equal(new[] { "/Interview 7.CSV", "/Interview 7.HTML", "/Interview 7.MKV", "/Interview 7.MP4" }, Media.IsoFiles(creator.IsoPath).OrderBy(f => f));
            Assert.Equal(File.ReadAllBytes(mp4), Media.IsoFile(creator.IsoPath, "/Interview 7.MP4"));
            Assert.Equal(File.ReadAllBytes(original), Media.IsoFile(creator.IsoPath, "/Interview 7.MKV"));
            Assert.Equal(File.ReadAllBytes(csv), Media.IsoFile(creator.IsoPath, "/Interview 7.CSV"));
            Assert.Equal("Writing ISO file", reports.Last().Phase);
            Assert.Equal(100, reports.Last().ProgressPercentage);
        }

        [Fact]
        public void DataDisc_MoreThanTheDiscHolds_ThrowsTooMuchDataAndWritesNoImage()
        {
            string big = Path.Combine(dir, "big.mkv");
            // One byte over 4,700,000,000 bytes; the creator must refuse it before writing any
            // image.
            using (var f = File.Create(big))
                f.SetLength(4700000001); // sparse: takes no room on disk
            var writer = IsoWriter();
            var creator = new DataDiscCreator(writer) { BurnToIso = writer.IsIsoWriter, IsoPath = Path.Combine(dir, "big.iso") };
            creator.AddFile(big);

            Assert.Throws<DataDiscCreatorTooMuchDataException>(() => creator.CreateDisc(new SyncProgress<DataDiscCreatorProgressArgs>(p => { }), CancellationToken.None));
            Assert.False(File.Exists(creator.IsoPath));
        }

        [Fact]
        public void WaitForDisc_NoticeThenResumeGoesOn_SkipOrCancelStops()
        {
            var creator = new DataDiscCreator(IsoWriter()) { BurnToIso = true };
            var reasons = new List<MediaReadyResult>();
            // The handler resumes at once, so the wait sees one InitialCheck notice and returns
            // true.
            creator.MediaNotReady += (o, e) => { reasons.Add(e.Reason); creator.ResumeBurn(); };
            Assert.True(creator.WaitForBlankSingleLayerDVD(CancellationToken.None, true));
            Assert.Equal(MediaReadyResult.InitialCheck, Assert.Single(reasons));

            var skipping = new DataDiscCreator(IsoWriter()) { BurnToIso = true };
            skipping.MediaNotReady += (o, e) => skipping.SkipDisc();
            // SkipDisc from the handler makes the wait return false.
            Assert.False(skipping.WaitForBlankSingleLayerDVD(CancellationToken.None, true));

            var cancel = new CancellationTokenSource();
            var cancelled = new DataDiscCreator(IsoWriter()) { BurnToIso = true };
            // The token is cancelled before the resume, and the wait returns false even though the
            // burn was resumed.
            cancelled.MediaNotReady += (o, e) => { cancel.Cancel(); cancelled.ResumeBurn(); };
            Assert.False(cancelled.WaitForBlankSingleLayerDVD(cancel.Token, true));
        }
    }

    /// <summary>An IProgress that reports on the caller's thread, so a test sees every report before the call returns.</summary>
    internal class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;
        public SyncProgress(Action<T> report) { this.report = report; }
        /// <summary>
        /// Calls the action directly, where Progress&lt;T&gt; would post to the captured
        /// synchronization context.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
