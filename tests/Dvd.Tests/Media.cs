using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Dvd.Tests
{
    /// <summary>Small media made with ffmpeg's test sources, and the listing and contents of an ISO image read with isoinfo.</summary>
    internal static class Media
    {
        public static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(exe + " " + args + " failed: " + err.Result);
                return output;
            }
        }

        /// <summary>A test picture with a tone, seconds long, encoded with the given ffmpeg output options.</summary>
        public static string Make(string path, int seconds, string outputOptions)
        {
            Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t {seconds} {outputOptions} -y \"{path}\"");
            return path;
        }

        /// <summary>The mean level of the file's audio in dB.</summary>
        public static double MeanVolumeDb(string file)
        {
            var psi = new ProcessStartInfo("ffmpeg", $"-nostdin -i \"{file}\" -vn -af volumedetect -f null -") { UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string log = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return double.Parse(System.Text.RegularExpressions.Regex.Match(log, @"mean_volume: (-?[0-9.]+) dB").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The file's duration in seconds, as ffprobe reads it.</summary>
        public static double DurationSec(string file) =>
            double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"").Trim(), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The paths in the image (Rock Ridge names where it has them, else ISO 9660 names without ";1").</summary>
        public static string[] IsoFiles(string iso) =>
            Run("isoinfo", $"-R -f -i \"{iso}\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Split(';')[0]).ToArray();

        public static byte[] IsoFile(string iso, string pathInIso)
        {
            var psi = new ProcessStartInfo("isoinfo", $"-R -i \"{iso}\" -x \"{pathInIso}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            using (var m = new MemoryStream())
            {
                p.StandardOutput.BaseStream.CopyTo(m);
                p.WaitForExit();
                return m.ToArray();
            }
        }
    }
}
