using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;

namespace CalneVo.Interview.ProcUtils
{
    /// <summary>
    /// What a finished process left: its exit code and its output, one line an entry.
    /// </summary>
    public class ProcessResults
    {
        public int ExitCode { get; set; }
        public string[] StandardOutput { get; set; }
        public string[] StandardError { get; set; }
    }

    /// <summary>
    /// Runs a program and waits for it. A cancelled run kills the process and throws
    /// OperationCanceledException, a run past its timeout kills it and throws TimeoutException;
    /// a non-zero exit code is returned, not thrown. The watcher forms tail the file that
    /// ffmpeg's -progress option writes and report how far ffmpeg has got.
    /// </summary>
    public static class ProcUtils
    {
        /// <summary>
        /// Which line of ffmpeg's progress file gives the position. Every form compares it in
        /// microseconds with the base and end values: OutTime and Time read "out_time=HH:MM:SS.ffffff",
        /// Microseconds and ByTimeMicroSeconds read "out_time_us=" (or "out_time_ms=", which ffmpeg
        /// also writes in microseconds).
        /// </summary>
        public enum ProgressMetric
        {
            OutTime,
            Microseconds,
            Time,
            ByTimeMicroSeconds
        }

        const int defaultTimeoutSecs = 60;
        const int watchIntervalMS = 250;

        public static Task<ProcessResults> RunCommand(string filename, string arguments, CancellationToken cancel = default(CancellationToken), ErrorLogger logger = null)
        {
            return Run(filename, arguments, cancel, logger, 0, null, null, null);
        }

        public static Task<ProcessResults> RunCommandWithTimeout(string filename, string arguments, CancellationToken cancel = default(CancellationToken), ErrorLogger logger = null,
            int timeoutSecs = defaultTimeoutSecs, Action<string> standardOutputLine = null, Action<string> standardErrorLine = null)
        {
            return Run(filename, arguments, cancel, logger, timeoutSecs, standardOutputLine, standardErrorLine, null);
        }

        public static Task<ProcessResults> RunCommandWithFFMpegWatcher(string filename, string arguments, CancellationToken cancel, ErrorLogger logger,
            string watchFolder, string watchFile, ProgressMetric mode, long baseMetricVal, long endMetricVal, int endWithPct, Action<int> progressCallback)
        {
            return RunCommandWithTimeoutAndFFMpegWatcher(filename, arguments, cancel, logger, 0, watchFolder, watchFile, mode, baseMetricVal, endMetricVal, endWithPct, progressCallback);
        }

        /// <summary>
        /// Progress is (baseMetricVal + position) * 100 / endMetricVal, so a run that starts at an
        /// offset into its source reports its share of the whole. endWithPct, when not negative,
        /// is reported once the process has exited.
        /// </summary>
        public static async Task<ProcessResults> RunCommandWithTimeoutAndFFMpegWatcher(string filename, string arguments, CancellationToken cancel, ErrorLogger logger, int timeoutSecs,
            string watchFolder, string watchFile, ProgressMetric mode, long baseMetricVal, long endMetricVal, int endWithPct, Action<int> progressCallback)
        {
            var watcher = new ProgressWatcher(Path.Combine(watchFolder, watchFile), mode, baseMetricVal, endMetricVal, progressCallback);
            var results = await Run(filename, arguments, cancel, logger, timeoutSecs, null, null, watcher);
            watcher.Poll();
            if (endWithPct >= 0 && progressCallback != null)
                progressCallback(endWithPct);
            return results;
        }

        static async Task<ProcessResults> Run(string filename, string arguments, CancellationToken cancel, ErrorLogger logger, int timeoutSecs,
            Action<string> standardOutputLine, Action<string> standardErrorLine, ProgressWatcher watcher)
        {
            cancel.ThrowIfCancellationRequested();

            var psi = new ProcessStartInfo(filename, CommandLine(filename, arguments))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };

            logger?.WriteDebugMessage(string.Format("Running {0} {1}", filename, arguments));

            using (var process = Process.Start(psi))
            {
                // Nothing is fed to the program; a closed stdin keeps ffmpeg from waiting on keys.
                process.StandardInput.Close();
                var output = ReadLinesAsync(process.StandardOutput, standardOutputLine);
                var error = ReadLinesAsync(process.StandardError, standardErrorLine);
                var exited = Task.Run(() => process.WaitForExit());

                var deadline = timeoutSecs > 0 ? DateTime.UtcNow.AddSeconds(timeoutSecs) : DateTime.MaxValue;
                bool timedOut = false;
                while (!exited.IsCompleted)
                {
                    await Task.WhenAny(exited, Task.Delay(watchIntervalMS));
                    watcher?.Poll();
                    if (exited.IsCompleted)
                        break;
                    timedOut = DateTime.UtcNow > deadline;
                    if (timedOut || cancel.IsCancellationRequested)
                    {
                        Kill(process);
                        await Task.WhenAny(exited, Task.Delay(5000));
                        break;
                    }
                }

                if (timedOut)
                {
                    logger?.WriteWarningMessage("{0} ran longer than {1} s and was stopped", filename, timeoutSecs);
                    throw new TimeoutException(string.Format("{0} did not finish within {1} seconds", Path.GetFileName(filename), timeoutSecs));
                }
                cancel.ThrowIfCancellationRequested();

                return new ProcessResults
                {
                    ExitCode = process.ExitCode,
                    StandardOutput = (await output).ToArray(),
                    StandardError = (await error).ToArray()
                };
            }
        }

        /// <summary>
        /// cmd.exe reads its command line whole, where other programs get it split into
        /// arguments; outside Windows the line is quoted so that it reaches cmd.exe in one piece.
        /// </summary>
        static string CommandLine(string filename, string arguments)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix && Path.GetFileName(filename).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase))
                return "'" + arguments.Replace("'", "'\\''") + "'";
            return arguments;
        }

        static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill();
            }
            catch (InvalidOperationException)
            {
                // it exited meanwhile
            }
        }

        static async Task<List<string>> ReadLinesAsync(StreamReader reader, Action<string> onLine)
        {
            var lines = new List<string>();
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                lines.Add(line);
                onLine?.Invoke(line);
            }
            return lines;
        }

        /// <summary>
        /// Reads what ffmpeg has added to its progress file since the last look and reports a new
        /// percentage when it changes.
        /// </summary>
        class ProgressWatcher
        {
            readonly string path;
            readonly ProgressMetric mode;
            readonly long baseMetricVal, endMetricVal;
            readonly Action<int> progressCallback;
            long readPosition;
            string partialLine = "";
            int lastPct = -1;

            public ProgressWatcher(string path, ProgressMetric mode, long baseMetricVal, long endMetricVal, Action<int> progressCallback)
            {
                this.path = path;
                this.mode = mode;
                this.baseMetricVal = baseMetricVal;
                this.endMetricVal = endMetricVal;
                this.progressCallback = progressCallback;
            }

            public void Poll()
            {
                string text;
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // ffmpeg rewrites the file from the start when it opens it.
                        if (fs.Length < readPosition)
                        {
                            readPosition = 0;
                            partialLine = "";
                        }
                        fs.Seek(readPosition, SeekOrigin.Begin);
                        text = new StreamReader(fs).ReadToEnd();
                        readPosition = fs.Position;
                    }
                }
                catch (IOException)
                {
                    return;
                }

                var lines = (partialLine + text).Split('\n');
                partialLine = lines[lines.Length - 1];
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    long? pos = Position(lines[i].Trim());
                    if (pos.HasValue && endMetricVal > 0)
                        Report((int)Math.Max(0, Math.Min(100, (baseMetricVal + pos.Value) * 100 / endMetricVal)));
                }
            }

            long? Position(string line)
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    return null;
                string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                if (mode == ProgressMetric.OutTime || mode == ProgressMetric.Time)
                {
                    TimeSpan ts;
                    if (key == "out_time" && TimeSpan.TryParse(val, CultureInfo.InvariantCulture, out ts))
                        return ts.Ticks / 10;
                }
                else if (key == "out_time_us" || key == "out_time_ms")
                {
                    long us;
                    if (long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                        return us;
                }
                return null;
            }

            void Report(int pct)
            {
                if (pct == lastPct || progressCallback == null)
                    return;
                lastPct = pct;
                progressCallback(pct);
            }
        }
    }
}
