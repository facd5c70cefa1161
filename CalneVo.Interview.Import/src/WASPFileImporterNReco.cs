/*
 * Runs ffmpeg through NReco to turn a recording's Matroska chunk data into one Matroska file with
 * its streams copied, and then that file into a DVD-format MPEG-2 file. Each public conversion
 * first stores its cancellation token, progress sink and duration in fields and then blocks in
 * ConvertMedia. The converter's progress event feeds OnProgress, which reads those fields to
 * report a percentage and aborts ffmpeg once cancellation is requested. Failures are rethrown, as
 * OperationCanceledException if the token was cancelled. The constructor creates a unique temp
 * directory for the ffmpeg tool, and Dispose deletes it.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ErrorLog;
using NReco.VideoConverter;
using System;
using System.Text;
using System.IO;

namespace CalneVo.Interview.Import
{
    public class WASPFileImporterNReco : IWASPFileImporter
    {
        public ErrorLogger Logger { get; set; }
        public string FFMpegToolPath { get; private set; }

        /// <summary>
        /// Per-call state that OnProgress reads on each progress event; every conversion overwrites
        /// all three fields, so one instance must run only one conversion at a time.
        /// </summary>
        private CancellationToken cancelToken;
        private IProgress<int> progress;
        private long durationMilliseconds;
        /// <summary>
        /// Created once in the constructor and reused for every conversion; its tool path is the
        /// temp directory that Dispose removes.
        /// </summary>
        private WASPFFMpegConverter converter;
        private bool dumpReports;
        private bool disposed;

        /// <summary>
        /// createFFMpegReports adds ffmpeg's -report flag to every conversion this instance runs.
        /// </summary>
        public WASPFileImporterNReco(bool createFFMpegReports)
        {
            Logger = ErrorLogger.GetLogger();
            dumpReports = createFFMpegReports;

            //temp directory for ffmpeg to write output logs file and copy ffmpeg.exe from embedded sources
            var tmpDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tmpDir);

            converter = new WASPFFMpegConverter();
            converter.FFMpegToolPath = tmpDir; //directory where ffmpeg tool is located
            converter.LogLevel = "info";

            //C# event handler style conversion progress notifications
            converter.ConvertProgress += (o, e) => { OnProgress(e); };
        }

        #region IWASPFileImporter

        /// <summary>
        /// Rewraps one Matroska input, the byte-joined chunk file, into a new Matroska file without
        /// re-encoding; the stream data is copied as is.
        /// </summary>
        public void RecontainerFiles(string inputFile, string outputFile, long durationMilliseconds, CancellationToken cancelToken, Progress<int> progress)
        {
            try
            {
                this.progress = progress;
                this.cancelToken = cancelToken;
                this.durationMilliseconds = durationMilliseconds;

                var convertSettings = new ConvertSettings();
                convertSettings.VideoCodec = "copy";
                convertSettings.AudioCodec = "copy";
                // +genpts has ffmpeg generate missing presentation timestamps and -nostdin stops
                // it from reading console input; all three conversions use these input args, and
                // Transcode adds -async 1.
                convertSettings.CustomInputArgs = (dumpReports ? "-report " : "") + 
                    "-nostdin -fflags +genpts -c:a pcm_s16be"; // basic settings
                var fmt = "matroska";

                var msg = string.Format("FFMpeg arguments: {0}", converter.ComposeFFMpegCommandLineArgs(inputFile.ToString(), fmt, outputFile, fmt, convertSettings));
                if (Logger != null)
                    Logger.WriteDebugMessage(msg);

                converter.ConvertMedia(inputFile.ToString(), fmt, outputFile, fmt, convertSettings);
            }
            catch (Exception)
            {
                cancelToken.ThrowIfCancellationRequested(); // in case FFMpeg aborted due to an exception cancellation
                throw;
            }
        }

        /// <summary>
        /// Hands the chunk files to ffmpeg's concat: protocol, which reads them back to back as one
        /// byte stream, and rewraps the result into Matroska with copied streams; chunk order is
        /// the list order.
        /// </summary>
        public void RecontainerFiles(List<string> chunkFiles, string outputFile, long durationMilliseconds, CancellationToken cancelToken, Progress<int> progress)
        {
            try
            {
                this.progress = progress;
                this.cancelToken = cancelToken;
                this.durationMilliseconds = durationMilliseconds;

                var convertSettings = new ConvertSettings();
                convertSettings.VideoCodec = "copy";
                convertSettings.AudioCodec = "copy";
                convertSettings.CustomInputArgs = (dumpReports ? "-report " : "") + "-nostdin -fflags +genpts -c:a pcm_s16be"; // basic settings
                var fmt = "matroska";
                // For ["a_001.dat", "a_002.dat"] the input becomes "concat:a_001.dat|a_002.dat".
                var inputFiles = new StringBuilder("concat:");
                chunkFiles.ForEach(s =>
                {
                    inputFiles.AppendFormat("{0}|", s);
                });
                inputFiles.Remove(inputFiles.Length - 1, 1); // remove trailing '|'
                var msg = string.Format("FFMpeg arguments: {0}", converter.ComposeFFMpegCommandLineArgs(inputFiles.ToString(), fmt, outputFile, fmt, convertSettings));

                if (Logger != null)
                    Logger.WriteDebugMessage(msg);

                converter.ConvertMedia(inputFiles.ToString(), fmt, outputFile, fmt, convertSettings);
            }
            catch (Exception)
            {
                cancelToken.ThrowIfCancellationRequested(); // in case FFMpeg aborted due to an exception cancellation
                throw;
            }
        }

        /// <summary>
        /// Re-encodes the Matroska file to MPEG-2 video and 16-bit big-endian PCM audio in the dvd
        /// muxer format, which is the .vob file the import job keeps.
        /// </summary>
        public void Transcode(string inputFile, string outputFile, long durationMilliseconds, CancellationToken cancelToken, IProgress<int> progress)
        {
            try
            {
                this.durationMilliseconds = durationMilliseconds;
                this.progress = progress;
                this.cancelToken = cancelToken;

                ConvertSettings convertSettings = new ConvertSettings();
                convertSettings.VideoCodec = "mpeg2video";
                convertSettings.AudioCodec = "pcm_s16be";
                convertSettings.CustomInputArgs = (dumpReports ? "-report " : "") + "-nostdin -fflags +genpts -c:a pcm_s16be -async 1"; // basic settings
                // Fixes the output at 720x480, 30 frames per second, 48 kHz audio and a 15-frame
                // keyframe interval, with bitrate and buffer limits on both streams.
                convertSettings.CustomOutputArgs = "-s 720x480 -g 15 -r 30 -ar 48000 -b:v 3300K -b:a 1536K -bufsize 1835k -maxrate 4836K";

                var msg = string.Format("FFMpeg arguments: {0}", converter.ComposeFFMpegCommandLineArgs(inputFile.ToString(), "matroska", outputFile, "dvd", convertSettings));

                if (Logger != null)
                    Logger.WriteDebugMessage(msg);

                converter.ConvertMedia(inputFile.ToString(), "matroska", outputFile, "dvd", convertSettings);
            }
            catch (Exception)
            {
                cancelToken.ThrowIfCancellationRequested(); // in case FFMpeg aborted due to an exception cancellation
                throw;
            }
        }
        #endregion

        //handler for ffmpeg conversion progress notifications
        private void OnProgress(ConvertProgressEventArgs e)
        {
            // Progress is processed time over the duration the caller gave: 30,000 ms processed of
            // 120,000 reports 25. A zero or negative duration suppresses reports, and nothing here
            // caps the value at 100.
            if (progress != null && durationMilliseconds > 0)
                progress.Report((int)((e.Processed.TotalMilliseconds * 100) / durationMilliseconds));

            // Cancellation is checked only when a progress event arrives; if ConvertMedia then
            // fails, its catch rethrows the failure as OperationCanceledException.
            if (cancelToken.IsCancellationRequested)
                converter.Abort();
        }

        /// <summary>
        /// Runs the synchronous Transcode on a new task; it shares this instance's fields, so the
        /// one-conversion-at-a-time rule still applies.
        /// </summary>
        public Task TranscodeAsync(string inputFile, string outputFile, long durationMilliseconds, CancellationToken cancelToken, IProgress<int> progress)
        {
            return Task.Factory.StartNew(() => Transcode(inputFile, outputFile, durationMilliseconds, cancelToken, progress));
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Removes the temp tool directory with everything in it and swallows any delete failure;
        /// the disposed flag is set only when the directory was found.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (Directory.Exists(converter.FFMpegToolPath))
                {
                    try
                    {
                        Directory.Delete(converter.FFMpegToolPath, true);
                    }
                    catch (Exception)
                    {
                        // whatever, leaving any even partially undeleted temp directories behind doesn't cause any problems
                    }

                    disposed = true;
                }
            }
        }

        #endregion
    }
}
