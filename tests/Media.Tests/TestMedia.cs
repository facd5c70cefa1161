using System;
using System.Diagnostics;
using System.IO;

namespace Media.Tests
{
    /// <summary>
    /// Small media made once per run with Debian's ffmpeg: test pattern and tone.
    /// </summary>
    static class TestMedia
    {
        public const double SourceDurationMS = 6000;
        static readonly Lazy<string> dir = new Lazy<string>(Make);

        public static string Dir => dir.Value;
        /// <summary>H.264 and 16-bit big-endian PCM (LPCM) in Matroska, as a WASP card's recording holds them, 6 s, a little over 1 MB.</summary>
        public static string Mkv => Path.Combine(Dir, "src.mkv");
        /// <summary>MPEG-2 video and PCM in WTV, 4 s.</summary>
        public static string Wtv => Path.Combine(Dir, "src.wtv");
        /// <summary>H.264 and AAC in MP4, 1 s, a chunk as a portable device records it.</summary>
        public static string Mp4 => Path.Combine(Dir, "src.mp4");

        public static string NewDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "media-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string Make()
        {
            // made again on every run, in the test's own folder
            var d = Path.GetFullPath("test-media");
            Directory.CreateDirectory(d);
            const string av = "-f lavfi -i testsrc=size=320x240:rate=30 -f lavfi -i sine=frequency=440:sample_rate=48000 -ac 2";
            Ffmpeg($"{av} -t 6 -c:v libx264 -preset ultrafast -c:a pcm_s16be \"{Path.Combine(d, "src.mkv")}\"");
            Ffmpeg($"{av} -t 4 -c:v mpeg2video -b:v 2M -c:a pcm_s16le \"{Path.Combine(d, "src.wtv")}\"");
            Ffmpeg($"{av} -t 1 -c:v libx264 -preset ultrafast -c:a aac \"{Path.Combine(d, "src.mp4")}\"");
            return d;
        }

        public static void Ffmpeg(string args)
        {
            var psi = new ProcessStartInfo("ffmpeg", "-v error -nostdin -y " + args) { UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("ffmpeg " + args + ": " + err);
            }
        }

        /// <summary>The mean level of the file's audio in dB: about -21 for the test tone (-24 for each of two channels), -5 for the tone read in the wrong byte order.</summary>
        public static double MeanVolumeDb(string file)
        {
            var psi = new ProcessStartInfo("ffmpeg", $"-nostdin -i \"{file}\" -vn -af volumedetect -f null -") { UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string log = p.StandardError.ReadToEnd();
                p.WaitForExit();
                var level = System.Text.RegularExpressions.Regex.Match(log, @"mean_volume: (-?[0-9.]+) dB");
                if (!level.Success)
                    throw new InvalidOperationException("no audio in " + file + ": " + log);
                return double.Parse(level.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public static double DurationMS(string file)
        {
            return new CalneVo.Interview.MediaInfo.MediaDetector(file).GetDuration().Result / 10000.0;
        }
    }
}
