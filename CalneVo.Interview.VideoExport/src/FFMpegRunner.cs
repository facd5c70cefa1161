/*
 * Runs an external command through ProcUtils, either plainly or with the ffmpeg progress watcher,
 * then reads the ffmpeg progress file whose path was given at construction to fill Duration and
 * SizeKb. Both run methods follow the same order: await the process, parse the file, then return
 * the process results unchanged. The statistics are instance state, so a caller reads them after
 * the awaited call, and each run overwrites only the values its file contains.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using CalneVo.Interview.ProcUtils;

using ErrorLog;

namespace CalneVo.Interview.VideoExport
{
    // for normal video exports we don't really need this, but for chunked ones it allows for some re-use of code
    public class FFMpegRunner : IProcessRunner
    {
        /// <summary>
        /// Holds out_time_ms divided by 1000, so out_time_ms=5000000 gives 5000; if a run's file
        /// has no such line, the value from an earlier run on this instance is kept.
        /// </summary>
        public double Duration { get; private set; }
        /// <summary>
        /// Holds total_size in bytes divided by 1024 with integer division, so total_size=1536000
        /// gives 1500 and anything under 1024 bytes gives 0.
        /// </summary>
        public int SizeKb { get; private set; }

        /// <summary>
        /// Must name a file that exists once the process has finished, because it is opened for
        /// reading after every run and StreamReader throws if the file is missing.
        /// </summary>
        private string progressFilePath = string.Empty;

        public FFMpegRunner(string progressFilePath)
        {
            this.progressFilePath = progressFilePath;
        }

        public async Task<ProcessResults> RunCommand(string filename, string arguments, CancellationToken cancel, ErrorLogger logger)
        {
            ProcessResults results = await ProcUtils.ProcUtils.RunCommand(filename, arguments, cancel, logger);
            // Parsing starts only after the process has been awaited, so the values read are the
            // ones the process left in the file when it ended.
            await CollectStatisticsAsync();

            return results;
        }

        public async Task<ProcessResults> RunCommandWithFFMpegWatcher( string filename, 
                                                                        string arguments, 
                                                                        CancellationToken cancel, 
                                                                        ErrorLogger logger, 
                                                                        string watchFolder, 
                                                                        string watchFile,
                                                                        ProcUtils.ProcUtils.ProgressMetric mode,
                                                                        long baseMetricVal,
                                                                         long endMetricVal,
                                                                         int endWithPct,
                                                                         Action<int> progressCallback )
        {
            // Every watcher parameter is passed through untouched; this wrapper adds only the
            // statistics step after the run.
            ProcessResults results = await ProcUtils.ProcUtils.RunCommandWithFFMpegWatcher(   filename, 
                                                                                    arguments, 
                                                                                    cancel, 
                                                                                    logger, 
                                                                                    watchFolder, 
                                                                                    watchFile, 
                                                                                    mode, 
                                                                                    baseMetricVal, 
                                                                                    endMetricVal, 
                                                                                    endWithPct, 
                                                                                    progressCallback);

            await CollectStatisticsAsync();

            return results;
        }

        /// <summary>
        /// Later numeric lines overwrite earlier ones, so the final usable value wins. A line without '='
        /// throws IndexOutOfRangeException on vals[1] only when its text is one of the two keys.
        /// </summary>
        async Task CollectStatisticsAsync()
        {
            using (StreamReader sr = new StreamReader(progressFilePath))
            {                
                while (!sr.EndOfStream)
                {
                    string line = await sr.ReadLineAsync();
                    string[] vals = line.Split('=');
                    if (vals[0] == "out_time_ms" && long.TryParse(vals[1], out long ms))
                        Duration = ms / 1000d;
                    else if (vals[0] == "total_size" && long.TryParse(vals[1], out long bytes))
                        SizeKb = (int)(bytes / 1024);
                }
            }
        }
    }
}
