// Stand-in for NReco.VideoConverter (not served), the wrapper that runs ffmpeg for a conversion.
// It hands the work to Debian's ffmpeg (package ffmpeg): ffmpeg.exe in FFMpegToolPath when there
// is one, else ffmpeg on PATH. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NReco.VideoConverter
{
    public class ConvertSettings
    {
        public string VideoCodec { get; set; }
        public string AudioCodec { get; set; }
        public string CustomInputArgs { get; set; }
        public string CustomOutputArgs { get; set; }
    }

    public class ConvertProgressEventArgs : EventArgs
    {
        public ConvertProgressEventArgs(TimeSpan processed, TimeSpan totalDuration)
        {
            Processed = processed;
            TotalDuration = totalDuration;
        }

        public TimeSpan Processed { get; private set; }
        public TimeSpan TotalDuration { get; private set; }
    }

    public class FFMpegException : Exception
    {
        public FFMpegException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class FFMpegConverter
    {
        static readonly Regex durationRgx = new Regex(@"Duration:\s*(\d+:\d+:\d+(\.\d+)?)");
        static readonly Regex timeRgx = new Regex(@"time=\s*(\d+:\d+:\d+(\.\d+)?)");

        Process process;
        bool aborted;

        public string FFMpegToolPath { get; set; }
        public string LogLevel { get; set; } = "info";

        public event EventHandler<ConvertProgressEventArgs> ConvertProgress;

        /// <summary>
        /// Runs ffmpeg and waits for it; a failed or aborted run throws FFMpegException.
        /// </summary>
        public void ConvertMedia(string inputFile, string inputFormat, string outputFile, string outputFormat, ConvertSettings settings)
        {
            // If FFMpegToolPath holds no ffmpeg.exe, this stub runs ffmpeg from PATH; the library
            // expects ffmpeg.exe in the tool folder and extracts its bundled copy there when it is
            // missing.
            string exe = Path.Combine(FFMpegToolPath ?? "", "ffmpeg.exe");
            var psi = new ProcessStartInfo(File.Exists(exe) ? exe : "ffmpeg", ComposeFFMpegCommandLineArgs(inputFile, inputFormat, outputFile, outputFormat, settings))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                WorkingDirectory = string.IsNullOrEmpty(FFMpegToolPath) ? Environment.CurrentDirectory : FFMpegToolPath
            };
            aborted = false;
            var lastLines = new Queue<string>();
            var total = TimeSpan.Zero;
            using (process = Process.Start(psi))
            {
                string line;
                while ((line = process.StandardError.ReadLine()) != null)
                {
                    lastLines.Enqueue(line);
                    if (lastLines.Count > 10)
                        lastLines.Dequeue();
                    Match m = durationRgx.Match(line);
                    if (m.Success && total == TimeSpan.Zero)
                        total = TimeSpan.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    m = timeRgx.Match(line);
                    if (m.Success)
                        ConvertProgress?.Invoke(this, new ConvertProgressEventArgs(TimeSpan.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), total));
                }
                process.WaitForExit();
                int code = process.ExitCode;
                process = null;
                if (aborted)
                    throw new FFMpegException(-1, "Conversion was aborted");
                if (code != 0)
                    throw new FFMpegException(code, string.Join(Environment.NewLine, lastLines));
            }
        }

        /// <summary>
        /// Stops a running conversion.
        /// </summary>
        public void Abort()
        {
            var p = process;
            if (p == null)
                return;
            aborted = true;
            try { p.Kill(); } catch (InvalidOperationException) { }
        }

        protected string ComposeFFMpegCommandLineArgs(string inputFile, string inputFormat, string outputFile, string outputFormat, ConvertSettings settings)
        {
            var sb = new StringBuilder("-y -loglevel ").Append(LogLevel);
            if (!string.IsNullOrEmpty(settings.CustomInputArgs))
                sb.Append(' ').Append(settings.CustomInputArgs);
            if (!string.IsNullOrEmpty(inputFormat))
                sb.Append(" -f ").Append(inputFormat);
            sb.AppendFormat(" -i \"{0}\"", inputFile);
            if (!string.IsNullOrEmpty(settings.VideoCodec))
                sb.Append(" -vcodec ").Append(settings.VideoCodec);
            if (!string.IsNullOrEmpty(settings.AudioCodec))
                sb.Append(" -acodec ").Append(settings.AudioCodec);
            if (!string.IsNullOrEmpty(settings.CustomOutputArgs))
                sb.Append(' ').Append(settings.CustomOutputArgs);
            if (!string.IsNullOrEmpty(outputFormat))
                sb.Append(" -f ").Append(outputFormat);
            sb.AppendFormat(" \"{0}\"", outputFile);
            return sb.ToString();
        }
    }
}
