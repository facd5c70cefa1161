using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.VideoExport;
using Xunit;

namespace ClientApp.Tests
{
    public class VideoExportTests
    {
        // The export dialog's large-file choices, with the exporters CreateVideoExporter makes for
        // them: MOVLargeConvert (half-size QuickTime movie) and MOVLargeUpload (MP4, video copied).
        // Both keep every frame from the start of the recording.
        [Fact]
        public async Task LargeConvertHalvesTheFrame_AndLargeUploadKeepsEveryFrame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "clientapp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string source = Path.Combine(dir, "rec.mkv");
                Run("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=size=320x240:rate=30 -f lavfi -i sine=frequency=440:sample_rate=48000 -ac 2 -t 4 "
                    + $"-c:v libx264 -preset fast -bf 3 -g 30 -pix_fmt yuv420p -c:a pcm_s16le \"{source}\"");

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
                Assert.Equal(0.0, double.Parse(upload["start_time"], System.Globalization.CultureInfo.InvariantCulture), 2);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static System.Collections.Generic.Dictionary<string, string> Video(string file)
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
