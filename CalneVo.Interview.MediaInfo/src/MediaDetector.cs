/*
 * Returns a media file's duration as a long in tick-scaled units. Files ending in .wtv are
 * measured by running ffprobe.exe from this assembly's own directory and parsing its output in
 * seconds. All other files are read through MediaInfoDotNet. The file path and the WTV flag are
 * fixed at construction.
 */
using ErrorLog;
using CalneVo.Interview.ProcUtils;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace CalneVo.Interview.MediaInfo
{
    /// <summary>
    /// Provides access to media attributes like duration etc
    /// .NET Wrapper to MediaInfo
    /// http://www.codeproject.com/Articles/19812/NET-Wrapper-for-MediaInfo
    /// </summary>
    public class MediaDetector
    {
        string filePath = "";
        bool isWTV = false;

        public MediaDetector(string filePath)
        {
            this.filePath = filePath;
            // ToUpper makes the check case-insensitive, so ".wtv" also matches.
            isWTV = Path.GetExtension(filePath).ToUpper() == ".WTV";
        }

        public async Task<long> GetDuration()
        {
            if (isWTV)
            {
                var durationSec = await FFProbeDurationSeconds();
                // Seconds times 1000 times 10000 gives ticks; for example, 1.5 s becomes
                // 15,000,000, and the cast drops any fraction.
                return (long)(durationSec * 1000d * 10000d);
            }

            MediaInfoDotNet.MediaFile mf = new MediaInfoDotNet.MediaFile(filePath);
            return mf.General.Duration * 10000;
        }

        async Task<double> FFProbeDurationSeconds()
        {
            //https://ffmpeg.org/ffprobe.html 
            string ffprobeArgs = $@"-v quiet -show_entries format=duration -of default=noprint_wrappers=1:nokey=1  ""{filePath}""";

            string ffprobeExe = Path.Combine(AssemblyDirectory, "ffprobe.exe");
            ProcessResults results = await ProcUtils.ProcUtils.RunCommandWithTimeout(ffprobeExe, ffprobeArgs);
            // Parsing with the invariant culture keeps "." as the decimal separator under any
            // locale; output that is not a number makes Parse throw.
            return Double.Parse(results.StandardOutput[0], CultureInfo.InvariantCulture);
        }

        string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                // CodeBase is a file URI, so unescaping turns sequences such as %20 back into
                // spaces before the directory is taken.
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
    }
}
