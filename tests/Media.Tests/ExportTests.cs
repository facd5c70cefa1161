/*
 * Each test runs an exporter on the small generated media from TestMedia. It checks the output's
 * duration through MediaDetector, its audio level through ffmpeg's volumedetect, and its progress
 * reports. A byte-order mix-up in the audio shows as a level near -5 dB instead of about -21,
 * outside the -27..-18 range. The tests cover whole MOV/MP4, MKV and MPG exports, size-limited
 * chunks and calculate-only measuring, the MPG exporter's refusal of short chunks, the hashed copy
 * and its validation, and MediaDetector's tick durations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.FileExporter;
using CalneVo.Interview.VideoExport;
using ErrorLog;
using Xunit;

// One case sets the culture of every thread for a while, so no two tests here run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Media.Tests
{
    /// <summary>
    /// The exports the client (008), the server (009) and the DVD part (013) run, each through the
    /// exporter class they create.
    /// </summary>
    public class ExportTests : IDisposable
    {
        readonly ErrorLogger logger = ErrorLogger.GetLogger();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes into its own folder,
        /// deleted in Dispose.
        /// </summary>
        readonly string outDir = TestMedia.NewDir();

        public void Dispose() => Directory.Delete(outDir, true);

        /// <summary>
        /// Keeps every reported value; the lock covers reports arriving on several threads.
        /// </summary>
        class Reports : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();
            public void Report(int value) { lock (Values) Values.Add(value); }
        }

        [Fact]
        public async Task MovExport_StandardMode_WritesMp4OfTheWholeRecording()
        {
            var output = Path.Combine(outDir, "out.mp4");
            var progress = new Reports();
            // made as the server (009) makes it, without a logger
            using (var exporter = new MOVVideoExporter(MOVExportMode.Standard, null, false))
                await exporter.ExportVideoAsync(TestMedia.Mkv, output, false, TestMedia.SourceDurationMS, CancellationToken.None, progress);

            // Within 200 ms of the 6000 ms source, so 5800..6200.
            Assert.InRange(TestMedia.DurationMS(output), TestMedia.SourceDurationMS - 200, TestMedia.SourceDurationMS + 200);
            // At least one report of 90 or more shows progress ran on to the end.
            Assert.Contains(progress.Values, p => p >= 90);
            // the LPCM source's tone, read big-endian
            Assert.InRange(TestMedia.MeanVolumeDb(output), -27, -18);

            // A piece that starts 1.5 s in, on a machine whose culture writes decimal commas.
            var piece = Path.Combine(outDir, "piece.mp4");
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // Threads without a culture of their own, such as pool threads the export may continue
            // on, use this default, so 1.5 s would be written as "1,5" wherever the exporter
            // formats numbers with the current culture.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Starts at 1500 ms with a limit of 100. At the scale the chunk test shows (1
                // gives about 1024 KB), that is far above the roughly 1 MB source, so the piece
                // runs to the end: 4500 ms, or longer back to the previous keyframe, which fits
                // the 4300..6200 range below.
                using (var exporter = new MOVVideoExporter(MOVExportMode.Standard, null, false))
                    await exporter.ExportVideoChunkAsync(TestMedia.Mkv, 1500, 100, piece, TestMedia.SourceDurationMS, CancellationToken.None, null);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
            // The copied video starts at the keyframe at or before 1.5 s.
            Assert.InRange(TestMedia.DurationMS(piece), TestMedia.SourceDurationMS - 1700, TestMedia.SourceDurationMS + 200);
        }

        [Fact]
        public async Task MkvExport_RemuxesTheWholeRecording()
        {
            var output = Path.Combine(outDir, "out.mkv");
            var progress = new Reports();
            // Unlike the MOV case, this exporter is given the shared logger.
            using (var exporter = new MKVVideoExporter(logger, false))
                await exporter.ExportVideoAsync(TestMedia.Mkv, output, false, TestMedia.SourceDurationMS, CancellationToken.None, progress);

            Assert.InRange(TestMedia.DurationMS(output), TestMedia.SourceDurationMS - 200, TestMedia.SourceDurationMS + 200);
            Assert.Contains(progress.Values, p => p >= 90);
            Assert.InRange(TestMedia.MeanVolumeDb(output), -27, -18);
        }

        [Fact]
        public async Task MpgExport_FromWtv_WritesProgramStream()
        {
            var output = Path.Combine(outDir, "out.mpg");
            // This overload takes no duration; the second export passes 4000 ms.
            using (var exporter = new MPGVideoExporter(logger, false))
                await exporter.ExportVideoAsync(TestMedia.Wtv, output, false, CancellationToken.None, null);

            // The WTV source is 4 s, so 3000..5000 ms.
            Assert.InRange(TestMedia.DurationMS(output), 3000, 5000);
            // the little-endian PCM of the WTV recording
            Assert.InRange(TestMedia.MeanVolumeDb(output), -27, -18);

            // the whole recording, under a minute, with its duration given as the client's export passes it
            var withDuration = Path.Combine(outDir, "whole.mpg");
            using (var exporter = new MPGVideoExporter(logger, false))
                await exporter.ExportVideoAsync(TestMedia.Wtv, withDuration, false, 4000, CancellationToken.None, null);
            Assert.InRange(TestMedia.DurationMS(withDuration), 3000, 5000);
        }

        [Fact]
        public async Task ChunkedExport_StopsAtTheSizeLimit_AndCalculateOnlyWritesNothing()
        {
            var output = Path.Combine(outDir, "chunk1.mkv");
            using (var exporter = new MKVVideoExporter(logger, false))
            {
                // Start 0 with a limit of 1, about 1 MB, which is less than the whole 6 s source,
                // so the chunk ends early.
                ChunkInfo chunk = await exporter.ExportVideoChunkAsync(TestMedia.Mkv, 0, 1, output, TestMedia.SourceDurationMS, CancellationToken.None, null);

                // ffmpeg stops just after the limit is passed.
                Assert.InRange(chunk.SizeKb, 900, 1100);
                // At least 1 s of video, yet at least 500 ms short of the 6000 ms end: 1000..5500.
                Assert.InRange(chunk.Duration, 1000, TestMedia.SourceDurationMS - 500);
                // 900..1100 KB on disk, that is 921600..1126400 bytes.
                Assert.InRange(new FileInfo(output).Length, 900 * 1024, 1100 * 1024);

                var calculateOnly = Path.Combine(outDir, "chunk2.mkv");
                // The same arguments with CalculateOnly must report the same size without writing
                // the file.
                ChunkInfo measured = await exporter.ExportVideoChunkAsync(TestMedia.Mkv, 0, 1, calculateOnly, TestMedia.SourceDurationMS, CancellationToken.None, null, ChunkedExportFlags.CalculateOnly);

                Assert.Equal(chunk.SizeKb, measured.SizeKb);
                Assert.False(File.Exists(calculateOnly));
                // On Linux NUL is an ordinary file name, so output discarded that way would appear
                // in the working directory; this checks that none did.
                Assert.False(File.Exists("NUL"));
            }
        }

        [Fact]
        public async Task MpgChunkedExport_RefusesAChunkUnderAMinute()
        {
            // The 4000 ms WTV is under a minute, so the chunk call must throw instead of
            // exporting.
            using (var exporter = new MPGVideoExporter(logger, false))
                await Assert.ThrowsAsync<ChunkTooSmallException>(() => exporter.ExportVideoChunkAsync(TestMedia.Wtv, 0, 1, Path.Combine(outDir, "chunk.mpg"), 4000, CancellationToken.None, null));
        }

        [Fact]
        public async Task CopyExport_HashMatchesCopy_AndAChangedCopyFailsValidation()
        {
            var output = Path.Combine(outDir, "copy.mkv");
            var exporter = new FileCopyExporter(new FileHelper());
            // true asks the export to record a hash, which ValidateExportAsync later checks the
            // copy against.
            await exporter.ExportVideoAsync(TestMedia.Mkv, output, true, CancellationToken.None, null);

            Assert.True(await exporter.ValidateExportAsync(output, CancellationToken.None, null));

            using (var fs = new FileStream(output, FileMode.Open))
            {
                fs.Seek(1000, SeekOrigin.Begin);
                int b = fs.ReadByte();
                fs.Seek(1000, SeekOrigin.Begin);
                // XOR with 0xFF always yields a different byte, so the content changes while the
                // length stays the same.
                fs.WriteByte((byte)(b ^ 0xff));
            }
            Assert.False(await exporter.ValidateExportAsync(output, CancellationToken.None, null));
        }

        [Fact]
        public async Task MediaDetector_GivesDurationInTicks_ForMkvAndWtv()
        {
            // A tick is 100 ns, so 60000000 ticks is 6 s: 5.9..6.1 s for the 6 s MKV, and 3.9..4.1
            // s for the 4 s WTV.
            Assert.InRange(await new CalneVo.Interview.MediaInfo.MediaDetector(TestMedia.Mkv).GetDuration(), 59000000L, 61000000L);
            Assert.InRange(await new CalneVo.Interview.MediaInfo.MediaDetector(TestMedia.Wtv).GetDuration(), 39000000L, 41000000L);
        }
    }
}
