using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;

namespace CalneVo.Interview.AudioExport
{
    /// <summary>
    /// Runs ffmpeg (or ffprobe) from the application's folder for the client's own exporters.
    /// </summary>
    internal static class FFmpegTool
    {
        public static string ExePath(string tool)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool + ".exe");
        }

        /// <summary>Runs ffmpeg with the arguments, overwriting the output; throws on a non-zero exit.</summary>
        public static async Task<int> RunAsync(string arguments, bool createReport, CancellationToken cancel, IProgress<int> progress, ErrorLogger logger)
        {
            string args = "-y -loglevel error " + (createReport ? "-report " : "") + arguments;
            var result = await ProcUtils.ProcUtils.RunCommand(ExePath("ffmpeg"), args, cancel, logger);
            cancel.ThrowIfCancellationRequested();
            if (result.ExitCode != 0)
                throw new AudioExporterException("ffmpeg failed (exit code " + result.ExitCode + "): " + string.Join(" ", result.StandardError ?? new string[0]));
            progress?.Report(100);
            return result.ExitCode;
        }
    }
}
