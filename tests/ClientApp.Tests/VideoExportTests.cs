using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.VideoExport;
using Xunit;

namespace ClientApp.Tests
{
    public class VideoExportTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "clientapp-tests-" + Guid.NewGuid().ToString("N"));

        public VideoExportTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        // The export dialog's large-file choices, with the exporters CreateVideoExporter makes for
        // them: MOVLargeConvert (half-size QuickTime movie) and MOVLargeUpload (MP4, video copied).
        // Both keep every frame from the start of the recording.
        [Fact]
        public async Task LargeConvertHalvesTheFrame_AndLargeUploadKeepsEveryFrame()
        {
            string source = CardRecording(4);

            string mov = Path.Combine(dir, "large.mov"), mp4 = Path.Combine(dir, "upload.mp4");
            using (var exporter = new MOVVideoExporter(MOVExportMode.HalfSize, null, false))
                await exporter.ExportVideoAsync(source, mov, true, 4000, CancellationToken.None, null);
            using (var exporter = new MOVVideoExporter(MOVExportMode.ForUpload, null, false))
                await exporter.ExportVideoAsync(source, mp4, true, 4000, CancellationToken.None, null);

            var large = Video(mov);
            Assert.Equal("160", large["width"]);
            Assert.InRange(int.Parse(large["nb_frames"]), 115, 125);
            var upload = Video(mp4);
            Assert.Equal("320", upload["width"]);
            Assert.Equal("120", upload["nb_frames"]);
            Assert.Equal(0.0, double.Parse(upload["start_time"], CultureInfo.InvariantCulture), 2);
        }

        // The MOVCompatible choice: the exporter CreateVideoExporter makes from the settings, whose
        // bit rates are in bits per second.
        [Fact]
        public async Task CompatibleExport_HasTheSettingsBitRates()
        {
            string source = Recording(4), mov = Path.Combine(dir, "compatible.mov");
            // the client's Settings.Default (internal to the client), read as its settings base
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(CalneVo.Interview.AudioExport.WAVAudioExporter).Assembly
                .GetType("CalneVo.Interview.Properties.Settings").GetProperty("Default").GetValue(null);
            int videoBitRate = (int)settings["ExportVideoBitRate"], audioBitRate = (int)settings["ExportAudioBitRate"];
            using (var exporter = new MOVVideoExporter(null, false, videoBitRate, (VideoProfileEnum)settings["ExportVideoProfile"], (DecoderLevelEnum)settings["ExportVideoLevel"],
                (int)settings["ExportVideoTargetCRF"], (double)settings["ExportVideoScaleFactor"], (int)settings["ExportVideoBufferFactor"], audioBitRate, (int)settings["ExportAudioChannels"]))
                await exporter.ExportVideoAsync(source, mov, false, 4000, CancellationToken.None, null);

            var rates = Run("ffprobe", $"-v error -show_entries stream=codec_type,bit_rate -of csv=p=0 \"{mov}\"")
                .Split('\n').Where(l => l.Contains(",")).ToDictionary(l => l.Split(',')[0], l => int.Parse(l.Split(',')[1]));
            Assert.InRange(rates["video"], 20000, videoBitRate * 1.2);
            Assert.InRange(rates["audio"], audioBitRate * 0.8, audioBitRate * 1.2);
        }

        // The export dialog's chunk sizes (DoExport with a chunk size): pieces that overlap by 10 s
        // until they reach the end of the recording, with no piece that only repeats the overlap.
        // A recorder's .dvr-ms goes through the MOV exporter, a card's Matroska file (H.264 and
        // big-endian PCM) through the MKV exporter that CreateVideoExporter picks for it.
        [Fact]
        public async Task ChunkedExport_PiecesReachTheEndOfTheRecording()
        {
            using (var exporter = new MOVVideoExporter(MOVExportMode.ForUpload, null, false))
                await AssertPiecesCover(exporter, Recording(40), 2);
            using (var exporter = new MKVVideoExporter(ErrorLog.ErrorLogger.GetLogger(), false))
                await AssertPiecesCover(exporter, CardRecording(40), 4);
        }

        async Task AssertPiecesCover(IChunkedVideoExporter exporter, string source, int chunkSizeMB)
        {
            double durationMS = DurationMS(source);
            var measured = new MeasuredExporter(exporter);
            int pieces = await ChunkedExport.ExportChunksAsync(measured, source, Path.Combine(dir, "Interview " + chunkSizeMB), ".mov", chunkSizeMB, durationMS, CancellationToken.None, null, f => { }, f => { });

            Assert.Equal(pieces, measured.Pieces.Count);
            // the starts as the exporters write them, to a tenth of a second
            var starts = measured.Pieces.Select(p => Math.Round(p.Item1 / 100, MidpointRounding.AwayFromZero) * 100).ToList();
            for (int i = 0; i < pieces; i++)
            {
                double end = starts[i] + measured.Pieces[i].Item2;
                Assert.True(measured.Pieces[i].Item2 > 10000, $"piece {i + 1} only repeats the overlap");
                // each piece after the first starts 10 s before the previous one ended, and the last reaches the end
                if (i + 1 < pieces)
                    Assert.InRange(end - starts[i + 1], 9950, 10050);
                else
                    Assert.InRange(end, durationMS - 100, durationMS + 1000);
            }
        }

        /// <summary>Hands each piece on to the exporter and keeps its start and measured length.</summary>
        class MeasuredExporter : IChunkedVideoExporter
        {
            readonly IChunkedVideoExporter exporter;
            public readonly List<Tuple<double, double>> Pieces = new List<Tuple<double, double>>();
            public MeasuredExporter(IChunkedVideoExporter exporter) { this.exporter = exporter; }

            public async Task<ChunkInfo> ExportVideoChunkAsync(string videoFile, double startOffsetMS, int chunkSizeMB, string outputFile, double fullDurationMS, CancellationToken cancel, IProgress<int> progress, ChunkedExportFlags flags = 0)
            {
                var info = await exporter.ExportVideoChunkAsync(videoFile, startOffsetMS, chunkSizeMB, outputFile, fullDurationMS, cancel, progress, flags);
                Pieces.Add(Tuple.Create(startOffsetMS, info.Duration));
                return info;
            }

            public void Dispose() { }
        }

        // A recording as the room's recorder writes it: MPEG-2 video and PCM audio in a .dvr-ms.
        string Recording(int seconds)
        {
            string source = Path.Combine(dir, "rec.dvr-ms");
            Run("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=size=640x360:rate=30000/1001 -f lavfi -i sine=frequency=440:sample_rate=48000 "
                + $"-t {seconds} -c:v mpeg2video -b:v 2M -c:a pcm_s16le -f asf \"{source}\"");
            return source;
        }

        // A card's recording as its import leaves it: H.264 and big-endian PCM in Matroska.
        string CardRecording(int seconds)
        {
            string source = Path.Combine(dir, "card.mkv");
            Run("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=size=320x240:rate=30 -f lavfi -i sine=frequency=440:sample_rate=48000 -ac 2 "
                + $"-t {seconds} -c:v libx264 -preset fast -bf 3 -g 30 -pix_fmt yuv420p -c:a pcm_s16be \"{source}\"");
            return source;
        }

        static double DurationMS(string file) =>
            double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\""), CultureInfo.InvariantCulture) * 1000;

        static Dictionary<string, string> Video(string file)
        {
            return Run("ffprobe", $"-v error -select_streams v:0 -count_packets -show_entries stream=width,nb_frames,start_time -of default=nw=1 \"{file}\"")
                .Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1].Trim());
        }

        static string Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }
    }
}
