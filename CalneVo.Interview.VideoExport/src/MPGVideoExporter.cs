/*
 * Converts a .dvr-ms or .wtv recording to an MPEG program file by running external tools in two
 * phases. First, a cmd.exe pipeline of two ffmpeg processes splits the input into a raw video file
 * and a headerless big-endian PCM audio file inside a per-instance temp folder. Then mplex muxes
 * them, shifting the audio by an offset measured beforehand with ffmpeg piped into ffprobe.
 * Progress from both phases goes through OnProgress, which gives the split 64 points of the scale
 * and the mux a share after it, and Completed fires after the mux. Chunked exports take the same
 * path with a start offset and size limit, then measure the result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.ProcUtils;
using CalneVo.Interview.StreamBufferSrcInfo;
using ErrorLog;

namespace CalneVo.Interview.VideoExport
{
    public class MPGVideoExporter : IVideoExporter, IDisposable, IChunkedVideoExporter
    {
        /// <summary>
        /// DateTime and TimeSpan ticks are 100 ns, so 10,000 of them make one millisecond.
        /// </summary>
        private const int ticksPerMS = 10000;

        public event EventHandler Completed;

        private const string cmdExe = "cmd.exe";
        /// <summary>
        /// The tools are looked up next to the application's base directory, not on PATH.
        /// </summary>
        private string ffmpegExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ffmpeg_asfseek.exe");
        private string ffprobeExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ffprobe.exe");
        private string mplexExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"mplex.exe");

        private const string tsName = "temp.ts";
        /// <summary>
        /// These are fixed names inside the instance's temp folder, so each export on the same
        /// instance overwrites the previous run's intermediates.
        /// </summary>
        private const string m2vName = "temp.m2v";
        private const string pcmName = "temp.pcm";
        private const string lpcmName = "temp.lpcm";

        /// <summary>
        /// Each DoExportVideo call sets this and OnProgress reads it; when it is null, progress
        /// reports are dropped.
        /// </summary>
        private IProgress<int> m_progress;
        private ErrorLogger logger;
        private string TmpPath;
        /// <summary>
        /// When true, every ffmpeg command line gets -report.
        /// </summary>
        private bool dumpReports;

        public MPGVideoExporter(ErrorLogger logger, bool createFFMpegReports)
        {
            // A GUID-named folder under the system temp path gives each instance its own
            // workspace, which Dispose deletes.
            TmpPath = Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(TmpPath);
            this.logger = logger;
            this.dumpReports = createFFMpegReports;
        }

        #region IVidoeExporter

        public byte[] Hash
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The disposed check runs before any task is created, so a disposed instance throws at the
        /// call itself rather than through the returned task.
        /// </summary>
        public Task<bool> ValidateExportAsync(string outputFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("FFMpegConverter");
            }
            return Task.Factory.StartNew(() => ValidateExport(outputFile, cancelToken, progress));
        }

        /// <summary>
        /// Passing no duration makes the split phase run without the progress-file watcher.
        /// </summary>
        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            await ExportVideoAsync(videoFile, outputFile, hashSourceFile, null, cancelToken, progress);
        }

        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, double? duration, CancellationToken cancelToken, IProgress<int> progress)
        {
            await DoExportVideo(videoFile, outputFile, hashSourceFile, duration, cancelToken, progress);
        }

        public async Task<ChunkInfo> ExportVideoChunkAsync(string videoFile, double startOffsetMS, int chunkSizeMB, string outputFile, double fullDurationMS, CancellationToken cancelToken, IProgress<int> progress, ChunkedExportFlags flags = 0)
        {
            // CalculateOnly sends the output to a throwaway file in the temp folder, so the chunk
            // can be measured and then deleted.
            if ((flags & ChunkedExportFlags.CalculateOnly) > 0)
            {
                outputFile = Path.Combine(TmpPath, Guid.NewGuid().ToString() + ".mpg");
            }

            await DoExportVideo(videoFile, outputFile, false, fullDurationMS, cancelToken, progress, startOffsetMS, chunkSizeMB);

            // Spit back chunk info by scanning the newly created MPG file            
            double chunkDurationMS = -1;

            var md = new CalneVo.Interview.MediaInfo.MediaDetector(outputFile);
            if (md != null)
            {
                // The detector's duration is divided as 100 ns ticks: 600,000,000 becomes 60,000
                // ms.
                chunkDurationMS = (await md.GetDuration()) / ticksPerMS;
            }

            // A non-positive duration, including the initial -1 when nothing was read, aborts the
            // call instead of returning a chunk.
            if (md == null || chunkDurationMS <= 0)
            {
                throw new Exception("Can't create chunked export - could not get duration of output file");
            }

            // SizeKb uses integer division, so 5,000,000 bytes gives 4,882.
            var result = new ChunkInfo
            {
                Duration = chunkDurationMS,
                SizeKb = (int)(new FileInfo(outputFile).Length / 1024)
            };

            if ((flags & ChunkedExportFlags.CalculateOnly) > 0)
            {
                File.Delete(outputFile);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// The steps run in a fixed order: audio probe, input format choice, offset measurement,
        /// split, then mux. Because the method is async, a disposed instance surfaces
        /// ObjectDisposedException through the task. The defaults, startOffsetMS 0 and chunkSizeMB
        /// -1, mean a whole export from the beginning.
        /// </summary>
        private async Task DoExportVideo(string inputFile, string outputFile, bool hashSourceFile, double? durationMS, CancellationToken cancelToken, IProgress<int> progress, double startOffsetMS = 0, int chunkSizeMB = -1)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("FFMpegConverter");
            }
            m_progress = progress;

            AudioInfo audioInfo = await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(inputFile, default(CancellationToken), logger);
            // LPCM audio (AAC_LOAS_LATM is another name of it) is decoded as big-endian PCM; every
            // other encoding is read as little-endian.
            bool hasLPCM = audioInfo.encoding == AudioEncoding.AAC_LOAS_LATM;

            string inputFormat;
            // Only the extension selects the ffmpeg demuxer: .dvr-ms is read as ASF and .wtv as
            // WTV. Any other extension is rejected before ffmpeg runs.
            switch (Path.GetExtension(inputFile).ToLower())
            {
                case ".dvr-ms":
                    inputFormat = "asf";
                    break;
                case ".wtv":
                    inputFormat = "wtv";
                    break;
                default:
                    throw new Exception("MPEGVideoExporter does not support input file type " + Path.GetExtension(inputFile).ToLower());
            }

            // The offset is measured before splitting, so a chunk under 60 s fails here before any
            // long ffmpeg run starts; a whole export (no chunk size) of a short recording goes on.
            double vidStreamOffsetSec = await GetVidStreamOffsetSeconds(inputFile, inputFormat, hasLPCM, cancelToken, startOffsetMS, chunkSizeMB > 0 ? durationMS : null);
            cancelToken.ThrowIfCancellationRequested();

            // The split's wall-clock time sets the mux estimate: a 100 s split gives 0.56 × 100 =
            // 56 s for the remux progress timer.
            TimeSpan startSplit = new TimeSpan(DateTime.Now.Ticks);
            await SplitStreamsToFile(inputFile, inputFormat, durationMS, audioInfo, cancelToken, startOffsetMS, chunkSizeMB);
            TimeSpan endSplit = new TimeSpan(DateTime.Now.Ticks);
            cancelToken.ThrowIfCancellationRequested();

            // This is set before the mux so that OnProgress maps its reports into the mux share
            // instead of overwriting lastRestreamPct.
            isRemuxing = true;
            // The offset is passed as whole milliseconds, truncated: 0.3456 s becomes 345.
            await RemuxSplitStreams(outputFile, (int)(1000.0 * vidStreamOffsetSec), (double)remuxToRestreamTimeRatio * (endSplit - startSplit).TotalSeconds, audioInfo.channels, cancelToken);

            // Completed is raised only after mplex returns; an exception in any earlier step skips
            // it.
            OnCompleted();
        }

        private async Task SplitStreamsToFile(string inFile, string inputFormat, double? duration, AudioInfo audioInfo, CancellationToken cancelToken, double startOffsetMS, int chunkSizeMB)
        {
            // The watcher receives the folder and this bare name separately, while ffmpeg gets the
            // full path through -progress.
            string progressFileName = "progress.txt";
            string progressFile = Path.Combine(TmpPath, progressFileName);
            string progressArgs = String.Format("-progress \"{0}\"", progressFile);

            string m2vPath = Path.Combine(TmpPath, m2vName);
            string lpcmPath = Path.Combine(TmpPath, lpcmName);
            string pcmPath = Path.Combine(TmpPath, pcmName);

            // Options placed before -i apply to the input. +genpts generates missing timestamps,
            // and -ss seeks to the start offset in seconds, formatted with the invariant culture
            // (90,500 ms gives "90.5"). The audio decoder is big- or little-endian PCM, chosen as
            // in DoExportVideo.
            string inputArgs = String.Format("-fflags +genpts -ss {0} -acodec {1} -vcodec mpeg2video -vsync 0 -f {2} -i \"{3}\"",
                (startOffsetMS / 1000.0).ToString("0.#", CultureInfo.InvariantCulture), 
                audioInfo.encoding == AudioEncoding.AAC_LOAS_LATM ? "pcm_s16be" : "pcm_s16le",
                inputFormat, 
                inFile);

            //TS Export
            
            string tsChunk = "";
            // -fs caps what the first ffmpeg writes, so chunkSizeMB 200 yields "-fs 200M"; without
            // a chunk size, all input after the offset is split.
            if (chunkSizeMB > 0)
            {
                tsChunk += " -fs " + chunkSizeMB.ToString() + "M";
            }            
            // The first process re-encodes audio to two-channel s302m, copies the video, and
            // writes MPEG-TS to stdout ("-") for the second process.
            tsChunk += " -strict -2 -async 1 -ac 2 -acodec s302m -vcodec copy -ss 0 -f mpegts -";

            string tsArgs = String.Format("\"{0}\" {1} -y -loglevel quiet {2} {3}",
                ffmpegExe,
                dumpReports ? "-report " : " ",
                inputArgs,
                tsChunk);

            //remux

            string inputFormatPrefix = "-f mpegts -acodec s302m -vcodec mpeg2video -vsync 0 -i -";
            // The second ffmpeg reads that TS from stdin. It writes headerless big-endian 16-bit
            // PCM with the source's channel count to temp.lpcm, and the copied video to temp.m2v;
            // mplex later reads both.
            string outputArgsAudio = String.Format("-vn -ac {0} -acodec pcm_s16be -async 1 -f s16be ", audioInfo.channels);

            string outputArgsVideo = "-an -vcodec copy";
            string outputArgs = String.Format("{0} \"{1}\" {2} \"{3}\"", outputArgsAudio, lpcmPath, outputArgsVideo, m2vPath);


            string remuxArgs = String.Format("\"{0}\" {1} -y -loglevel quiet {2} {3} {4}",
                ffmpegExe, 
                dumpReports ? "-report " : " ", 
                progressArgs, 
                inputFormatPrefix, 
                outputArgs);

            // Create the progress file first otherwise FFMpeg will exit saying it does not exist
            File.Create(progressFile).Close();

            // cmd /c runs both commands as one pipeline, so the TS stream passes through a pipe
            // instead of a file; the outer quotes keep the pipe inside cmd's command string.
            string fullArgs = String.Format("/c \"{0} | {1}\"", tsArgs, remuxArgs);
            string msg = String.Format("FFMpeg command line: {0}", fullArgs);
            logger.WriteDebugMessage(msg);

            
            // Progress is watched only when the duration is positive. Base and end are the
            // milliseconds scaled by 1000: a 60,000 ms start and a 3,600,000 ms duration give
            // 60,000,000 and 3,600,000,000. Otherwise the pipeline runs with no progress reports.
            if (duration.HasValue && duration > 0)
            {
                await ProcUtils.ProcUtils.RunCommandWithFFMpegWatcher(
                    cmdExe, 
                    fullArgs, 
                    cancelToken, 
                    logger, 
                    TmpPath, progressFileName, 
                    ProcUtils.ProcUtils.ProgressMetric.OutTime, 
                    (long) ((double) 1000 * startOffsetMS), 
                    (long) (1000.0 * duration),
                    -1, 
                    OnProgress);
            }
            else
            {
                await ProcUtils.ProcUtils.RunCommand(cmdExe, fullArgs, cancelToken, logger);
            }
        }

        private async Task<double> GetVidStreamOffsetSeconds(string file, string inputFormat, bool hasLPCM, System.Threading.CancellationToken cancelToken, double startOffsetMS, double? fullDurationMS)
        {
            // This check applies only to chunked exports. With 3,630,000 ms in total and a
            // 3,600,000 ms start, 30,000 ms remain, which is under the 60 s sample.
            // ChunkTooSmallException is then thrown outside the try block and reaches the caller
            // unwrapped.
            if (fullDurationMS.HasValue && fullDurationMS.Value - startOffsetMS < 60000)
            {
                logger.WriteDebugMessage("Chunk is too small to calculate stream offset");
                logger.WriteDebugMessage("fullDurationMS = {0}, startOffsetMS = {1}, diff={2}, secondsToStream={3}", fullDurationMS.Value, startOffsetMS, fullDurationMS.Value - startOffsetMS, 60);
                throw new ChunkTooSmallException("Chunk is too small to calculate stream offset");
            }

            try
            {
                string audioCodec = hasLPCM ? "pcm_s16be" : "pcm_s16le";
                // ffmpeg decodes 60 s from the start offset and re-encodes the video to MJPEG in a
                // NUT stream on stdout. ffprobe then prints each stream's start_time alone on a
                // line, without keys.
                string inputArgs = $"\"{ffmpegExe}\" -y -loglevel quiet -fflags +genpts -acodec {audioCodec} -f {inputFormat} -ss {(startOffsetMS / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)} -i \"{file}\" -t {60} -async 1 -acodec {audioCodec} -vcodec mjpeg -f nut - | \"{ffprobeExe}\" -v 0 -of compact=p=0:nk=1 -show_entries stream=start_time -";

                string msg = String.Format("FFMpeg command line: {0}", inputArgs);
                logger.WriteDebugMessage(msg);

                // The command is logged before wrapping; the quoted /c form lets cmd handle the
                // pipe.
                inputArgs = "/c \"" + inputArgs + "\"";

                ProcessResults ret = await ProcUtils.ProcUtils.RunCommandWithTimeout(cmdExe, inputArgs, cancelToken, logger, 60);
                double firstStreamStart = 0;
                double secondStreamStart = 0;

                // TryParse leaves 0 on failure, so an unparseable line counts as a start time of
                // 0. The result is the first stream's start minus the second's: 1.50 and 1.15 give
                // 0.35 s.
                double.TryParse(ret.StandardOutput[0], out firstStreamStart);
                double.TryParse(ret.StandardOutput[1], out secondStreamStart);

                double vidStreamOffsetSec = firstStreamStart - secondStreamStart;

                return vidStreamOffsetSec;
            }
            catch (Exception)
            {
                // Any exception inside the try, such as indexing past the end of the output, is
                // rethrown as this one message without the original attached.
                throw new Exception("Could not determine relative stream offset to export to MPG format");
            }
        }

        /// <summary>
        /// This counts ticks of the one-second remux timer for the progress estimate.
        /// </summary>
        private int elapsedRemuxTimeSec = 0;

        private async Task RemuxSplitStreams(string outFile, int audioOffsetMillisec, double estimatedRunTimeSec, int channels, CancellationToken cancelToken)
        {
            var defMPEG1Quality = 9;
            // -O passes the measured offset in milliseconds. -L describes the headerless audio
            // file as 48000 Hz, the given channel count and 16 bits.
            string arguments = String.Format("-f {0} -O {1} -L 48000:{5}:16 -o \"{2}\" \"{3}\" \"{4}\" ",
                defMPEG1Quality,
                audioOffsetMillisec,
                outFile,
                Path.Combine(TmpPath, m2vName),
                Path.Combine(TmpPath, lpcmName),
                channels);

            string msg = String.Format("mplex arguments: {0}", arguments);
            logger.WriteDebugMessage(msg);

            // mplex gives no progress here, so a one-second timer estimates it from elapsed
            // seconds against estimatedRunTimeSec: with 56 s estimated, tick 28 reports 50. Once
            // the estimate is passed, it reports 100 and stops itself. Elapsed runs on a
            // thread-pool thread.
            remuxProgressTimer = new System.Timers.Timer(1000);
            remuxProgressTimer.AutoReset = true;
            remuxProgressTimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                elapsedRemuxTimeSec++;
                int percent = (int) (((double)elapsedRemuxTimeSec * 100) / estimatedRunTimeSec);
                if (percent > 100)
                {
                    OnProgress(100);
                    remuxProgressTimer.AutoReset = false;
                    remuxProgressTimer.Enabled = false;
                    return;
                }
                OnProgress(percent);
                return;
            };
            remuxProgressTimer.Enabled = true;
            remuxProgressTimer.Start();
            await ProcUtils.ProcUtils.RunCommand(mplexExe, arguments, cancelToken, logger);
            // Stopping the timer after mplex returns keeps further ticks from reporting.
            remuxProgressTimer.Stop();
            remuxProgressTimer.Enabled = false;
        }

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot null it.
        /// </summary>
        private void OnCompleted()
        {
            var comp = new EventArgs();
            var tmpEvent = Completed;
            if (tmpEvent != null)
            {
                tmpEvent(this, comp);
            }
        }

        public bool ValidateExport(string outputFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            return true;
        }

        /// <summary>
        /// The estimated mux time, as a fraction of the measured split time.
        /// </summary>
        private const double remuxToRestreamTimeRatio = 0.56;

        /// <summary>
        /// The split phase fills 0–64 of the progress scale, and the mux adds to that.
        /// </summary>
        private const int restreamSharePct = 64;
        private const int remuxSharePct = 36;
        private const int timerIntervalSec = 1;

        double lastRestreamPct = 0;
        bool isRemuxing = false;
        System.Timers.Timer remuxProgressTimer;

        /// <summary>
        /// During the split, i=50 reports 32, which is kept in lastRestreamPct. During the mux, the
        /// 36-point share is scaled by lastRestreamPct/100: after a split ending at 64, i=50 gives
        /// 64 + 11.52 → 75 and i=100 gives 87. If the split reported nothing, lastRestreamPct stays
        /// 0 and every mux report is 0.
        /// </summary>
        private void OnProgress(int i)
        {
            int prog;
            if (isRemuxing)
            {
                prog = (int)(lastRestreamPct + i * remuxSharePct * lastRestreamPct / (100 * 100));
            }
            else
            {
                lastRestreamPct = (double)i * restreamSharePct / 100.0;
                prog = (int)lastRestreamPct;
            }
            if (m_progress != null)
            {
                m_progress.Report(prog);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private bool disposed;

        #region Protected Members

        /// <summary>
        /// This deletes the temp folder and every intermediate file in it, ignoring any delete
        /// failure. disposed is set in the branch where the folder existed; after that, export and
        /// validate calls throw ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (Directory.Exists(TmpPath))
                    {
                        try
                        {
                            Directory.Delete(TmpPath, true);
                        }
                        catch (Exception) { }
                        disposed = true;
                    }
                }
            }
        }

        #endregion
    }
}
