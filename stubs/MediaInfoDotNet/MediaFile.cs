// Stand-in for MediaInfoDotNet, the .NET wrapper of the MediaInfo library (not served). It hands
// the reading of a file's general section to Debian's ffprobe (package ffmpeg), found on PATH.
// Only the members the project calls; a file ffprobe can't read has a duration of 0.
using System.Diagnostics;
using System.Globalization;

namespace MediaInfoDotNet
{
    public class MediaFile
    {
        public MediaFile(string filePath)
        {
            General = new GeneralStream(filePath);
        }

        public GeneralStream General { get; private set; }
    }

    public class GeneralStream
    {
        internal GeneralStream(string filePath)
        {
            double seconds;
            if (double.TryParse(Probe(filePath, "format=duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                Duration = (long)(seconds * 1000);
        }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long Duration { get; private set; }

        static string Probe(string filePath, string entries)
        {
            var psi = new ProcessStartInfo("ffprobe", string.Format("-v quiet -show_entries {0} -of default=noprint_wrappers=1:nokey=1 \"{1}\"", entries, filePath))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }
    }
}
