/*
 * Builds an ffmpeg command line and runs it through cmd.exe to re-mux a .mkv source into matroska
 * with stream copy. It can seek to a start offset, cap the output size, or discard the output to
 * measure a chunk. Every export goes through DoExportVideo, which probes the source audio
 * encoding, assembles the arguments and truncates a progress file in a per-instance temp folder.
 * It then runs ffmpeg with or without the progress watcher and parses that file into a ChunkInfo.
 * The folder is created in the constructor and removed by Dispose; once a disposal has found the
 * folder, later exports throw ObjectDisposedException.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using CalneVo.Interview;
using CalneVo.Interview.Import;
using CalneVo.Interview.ProcUtils;

using ErrorLog;

namespace CalneVo.Interview.VideoExport
{
    public class ChunkTooSmallException : Exception
    {
        public ChunkTooSmallException() { }
        public ChunkTooSmallException(string message) : base(message) { }
        public ChunkTooSmallException(string message, Exception innerException) : base(message, innerException) { }

        protected ChunkTooSmallException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// VideoExporter that takes .mkv source files and re-muxes them into matroska using ffmpeg,
    /// forcing the 16bit pcm format the source audio is read with.
    /// Also supports size limited chunked exports starting at an offset.
    /// </summary>
    public class MKVVideoExporter : IVideoExporter, IDisposable, IChunkedVideoExporter
    {
        private const int ticksPerMS = 10000;
        /// <summary>
        /// ffmpeg is not started directly; the whole command line is handed to cmd.exe after /c.
        /// </summary>
        private const string cmdExe = "cmd.exe";

        public event EventHandler Completed;

        /// <summary>
        /// Replaced on each export and read by OnProgress, so watcher progress goes to the
        /// IProgress of the latest export started on this instance.
        /// </summary>
        private IProgress<int> m_progress;

        private string ffmpegExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        private string ffprobeExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffprobe.exe");
        private WASPFFMpegConverter converter = new WASPFFMpegConverter();

        private ErrorLogger logger;

        /// <summary>
        /// Unique per instance through a new GUID, so separate instances never share a
        /// progress.txt.
        /// </summary>
        private string TmpPath;
        private bool dumpReports;

        private bool disposed = false;

        public MKVVideoExporter(ErrorLogger logger, bool createFFMpegReports)
        {
            // get us a random folder
            TmpPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(TmpPath);

            this.logger = logger;
            dumpReports = createFFMpegReports;
        }

        /// <summary>
        /// Not supported, we don't need a hash for this exporter
        /// </summary>
        public byte[] Hash
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Implements IVideoExporter.ValidateExport
        /// </summary>
        /// <param name="outputFile"></param>
        /// <param name="cancelToken"></param>
        /// <param name="progress"></param>
        /// <returns>Awaitable task with return value</returns>
        public Task<bool> ValidateExportAsync(string outputFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            // Runs the synchronous ValidateExport on a task; since that method returns true, the
            // result is always true.
            return Task<bool>.Factory.StartNew(() => ValidateExport(outputFile, cancelToken, progress));
        }

        /// <summary>
        /// Implements IVideoExporter.ExportVideo(Async), output file here will be a matroska file
        /// </summary>
        /// <param name="videoFile"></param>
        /// <param name="outputFile"></param>
        /// <param name="hashSourceFile"></param>
        /// <param name="cancelToken"></param>
        /// <param name="progress"></param>
        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            await ExportVideoAsync(videoFile, outputFile, hashSourceFile, null, cancelToken, progress);
        }

        public async Task ExportVideoAsync(string videoFile, string outputFile, bool hashSourceFile, double? duration, CancellationToken cancelToken, IProgress<int> progress)
        {
            await DoExportVideo(videoFile, outputFile, hashSourceFile, duration, cancelToken, progress);
        }

        /// <summary>
        /// Chunks never hash the source, and fullDurationMS is passed on as the duration that turns
        /// on the progress watcher.
        /// </summary>
        public async Task<ChunkInfo> ExportVideoChunkAsync(string videoFile, double startOffsetMS, int chunkSizeMB, string outputFile, double fullDurationMS, CancellationToken cancelToken, IProgress<int> progress, ChunkedExportFlags flags = ChunkedExportFlags.None)
        {            
            return await DoExportVideo(videoFile, outputFile, false, fullDurationMS, cancelToken, progress, startOffsetMS, chunkSizeMB, flags);
        }

        async Task<ChunkInfo> DoExportVideo(string inputFile, string outputFile, bool hashSourceFile, double? durationMS, CancellationToken cancelToken, IProgress<int> progress, double startOffsetMS = 0, int chunkSizeMB = -1, ChunkedExportFlags flags = ChunkedExportFlags.None)
        {
            ChunkInfo chunkResults = new ChunkInfo();

            if (disposed)
                throw new ObjectDisposedException("FFMpegConverter");

            // The audio probe runs before the extension check, so a non-.mkv input is still probed
            // before the exception is thrown.
            bool isMuAlawTargetFormat = (await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(inputFile, cancelToken, logger)).encoding == StreamBufferSrcInfo.AudioEncoding.MuAlaw;
            
            m_progress = progress;

            string ext = Path.GetExtension(inputFile).ToLower();
            string format = "matroska";
            string inputFormat = "";
            string filters = "";
            string extraInArgs = "";

            // force the pcm format the source audio is read with
            if (ext == ".mkv")
            {                
                inputFormat = "matroska";
                // LPCM sources (MuAlaw is another name of it) read their audio as big-endian
                // 16-bit PCM and everything else as little-endian.
                extraInArgs = string.Join(" ", "-acodec", isMuAlawTargetFormat ? "pcm_s16be" : "pcm_s16le");
            }
            else
                throw new Exception("unsupported MKV export source file type:" + ext);

            // add any offsets we have
            filters += " -ss " + (startOffsetMS / 1000).ToString("0.#", CultureInfo.InvariantCulture);
            
            string progressFile = "progress.txt";
            string progressFilePath = Path.Combine(TmpPath, progressFile);
            string progressOpts = string.Format("-progress \"{0}\"", progressFilePath);
            extraInArgs += " -async 1";

            string acodec = "-acodec copy";
            string vcodec = "-vcodec copy";
            // Only a positive chunkSizeMB adds the size cap, for example 50 yields "-fs 50M"; the
            // default -1 leaves the output unlimited.
            if (chunkSizeMB > 0)
                vcodec += " -fs " + chunkSizeMB + "M";

            // filters holds the -ss seek and is placed before -i; startOffsetMS 90500 gives -ss
            // 90.5, while 1234 gives -ss 1.2, because "0.#" keeps one decimal and the invariant
            // culture forces a dot.
            string inputOpts = string.Format(" {0} {1} -f {2} -i \"{3}\"", extraInArgs, filters, inputFormat, inputFile);
            // Output goes to NUL only when flags equals CalculateOnly exactly, so ffmpeg still
            // processes the chunk and fills the progress file without writing an output file.
            string outputOpts = string.Format(" {0} {1} -f {2}  \"{3}\"", acodec, vcodec, format, flags == ChunkedExportFlags.CalculateOnly? "NUL" : outputFile);
            // -y overwrites an existing output file, -loglevel quiet silences console output, and
            // -report is added only when reports were requested in the constructor.
            string cmdline = string.Format("\"{0}\" {1} -y -loglevel quiet {2} {3} {4}", ffmpegExe, dumpReports ? "-report " : " ", progressOpts, inputOpts, outputOpts);

            // Creating the file truncates any progress left by an earlier export in this folder,
            // so the parse below never reads stale values, and the file exists before ffmpeg or
            // the watcher use it.
            File.Create(progressFilePath).Close();

            // The command line, which itself begins with a quoted executable path and holds quoted
            // file paths, is wrapped in one more pair of quotes for cmd's /c handling.
            string args = string.Format("/c \"{0} \"", cmdline);

            logger.WriteDebugMessage( string.Format("FFMpeg command line: {0}", args) );

            // The watcher runs only for a positive duration, with mode 0, base 0, an end value of
            // 1000 times durationMS (60000 gives 60000000) and -1 for endWithPct; without a
            // duration no progress is reported.
            if (durationMS != null && durationMS > 0)
                await ProcUtils.ProcUtils.RunCommandWithFFMpegWatcher(cmdExe, args, cancelToken, logger, TmpPath, progressFile, 0 /*mode*/, 0, (long)(1000 * durationMS.Value), -1, OnProgress);
            else
                await ProcUtils.ProcUtils.RunCommand(cmdExe, args, cancelToken, logger);

            // Uses the same parse as FFMpegRunner: later lines win, out_time_ms is divided by 1000
            // and total_size by 1024.
            using (StreamReader sr = new StreamReader(progressFilePath))
            {
                while (!sr.EndOfStream)
                {
                    string line = await sr.ReadLineAsync();
                    string[] vals = line.Split('=');
                    if (vals[0] == "out_time_ms" && long.TryParse(vals[1], out long ms))
                        chunkResults.Duration = ms / 1000d;
                    else if (vals[0] == "total_size" && long.TryParse(vals[1], out long bytes))
                        chunkResults.SizeKb = (int)(bytes / 1024);
                }
            }

            // A field whose key never appeared in the file stays 0.
            return chunkResults;
        }

        public bool ValidateExport(string outputFile, CancellationToken cancelToken, IProgress<int> progress)
        {
            return true;
        }

        /// <summary>
        /// Copying the event to a local first means a handler removed after the null check cannot
        /// turn the call into a null invocation.
        /// </summary>
        private void OnCompleted()
        {
            EventHandler handler = Completed;
            if (handler != null)
                handler(this, new EventArgs());
        }

        /// <summary>
        /// Forwards watcher callbacks to the current export's IProgress, and drops them when none
        /// was given.
        /// </summary>
        private void OnProgress(int i)
        {
            if (m_progress != null)
                m_progress.Report(i);
        }

        #region Disposal Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposed becomes true only when the folder existed; a failed delete is swallowed and
        /// still marks the instance disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (Directory.Exists(TmpPath))
                {
                    try // clean up now, if that fails, it'll be cleaned up by the OS later
                    {
                        Directory.Delete(TmpPath, true);
                    }
                    catch (Exception) { }

                    disposed = true;
                }
            }
        }
        #endregion
    }
}
