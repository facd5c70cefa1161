/*
 * Declares a way to start an external program asynchronously, with cancellation and a logger,
 * returning its results. The watcher variant also takes a folder and file to watch, a metric with
 * base and end values, and a callback receiving integer progress.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;
using CalneVo.Interview.ProcUtils;

namespace CalneVo.Interview.VideoExport
{
    public interface IProcessRunner
    {
        double Duration { get; }
        int SizeKb { get; }

        Task<ProcessResults> RunCommand(string filename, string arguments, CancellationToken cancel, ErrorLogger logger);
        Task<ProcessResults> RunCommandWithFFMpegWatcher(
            string filename, string arguments,
            CancellationToken cancel, ErrorLogger logger,
            string watchFolder, string watchFile,
            ProcUtils.ProcUtils.ProgressMetric mode, long baseMetricVal, long endMetricVal,
            int endWithPct,
            Action<int> progressCallback);
    }
}
