/*
 * Imports one recording from a connected media device into a local folder, as a job that raises
 * start, progress, completion, cancellation and failure events. StartJob blocks on ImportInternal,
 * which finds the device by serial number, downloads the metadata file, and then downloads each
 * data chunk into a temporary folder. One chunk is moved straight to the target video path.
 * Several chunks are joined by ffmpeg in stream-copy mode. Download and merge progress share one
 * shared CancelToken and are folded into a single overall percentage by OnProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;
using MediaDevices;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.ProcUtils;

namespace CalneVo.Interview.Import.Lorvatra
{
    public class RecordingImportJob : IRecordingImportJob
    {
        private IImportedRecordingInfo recordingToImport;
        private ErrorLogger logger = ErrorLogger.GetLogger();
        private string recordingFileDir;
        /// <summary>
        /// Path to the ffmpeg executable that JoinChunks runs, expected next to the application's
        /// base directory.
        /// </summary>
        private string ffmpegExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg_asfseek.exe");
        private bool createFFMpegReport;
        private bool deleteAfterImport;

        /// <summary>
        /// Builds all output paths from recordingFileDir plus the device id and recording name, so
        /// the same recording always maps to the same target files.
        /// </summary>
        public RecordingImportJob(IImportedRecordingInfo recordingToImport, string recordingFileDir, bool createFFMpegReport, bool deleteAfterImport)
        {
            this.recordingToImport = recordingToImport;
            this.recordingFileDir = recordingFileDir;
            this.createFFMpegReport = createFFMpegReport;
            this.deleteAfterImport = deleteAfterImport;
            this.BaseName = recordingToImport.Name;
            // Colons are stripped from DeviceId, so DeviceId "AB:CD" and Name "rec1" give
            // "<recordingFileDir>\ABCD_rec1".
            TargetBaseName = Path.Combine(recordingFileDir, $"{recordingToImport.DeviceId.Replace(":", "")}_{BaseName}");
            // Path.ChangeExtension replaces anything after the last dot, so a Name containing a
            // dot loses that part in the derived file names.
            TranscodedFile = Path.ChangeExtension(TargetBaseName, ".mp4");
            ConcatenatedFile = Path.ChangeExtension(TargetBaseName, ".dat");
            RecontaineredFile = Path.ChangeExtension(TargetBaseName, ".mp4");
        }

        public CancellationToken CancelToken { get; set; }

        public IImportedRecordingInfo RecordingInfo
        {
            get
            {
                return recordingToImport;
            }
        }

        public string RecontaineredFile { get; set; }
        public Recording TargetRecording { get; set; }
        public string TranscodedFile { get; set; }

        public string BaseName { get; set; }
        public string SourceFileBase { get; set; }
        public string ConcatenatedFile { get; set; }
        public string TargetBaseName { get; set; }

        public event EventHandler<EventArgs> JobStarted;
        public event EventHandler<AsynchronousJobCompletedEventArgs> JobCompleted;
        public event EventHandler<AsynchronousJobProgressArgs> JobProgress;
        public event EventHandler<EventArgs> JobCancelled;
        public event EventHandler<AsynchronousJobFailedEventArgs> JobFailed;

        public void StartJob()
        {
            // Blocks the calling thread until the whole import finishes; outcomes are reported
            // through the events, not as exceptions.
            this.ImportInternal().Wait();
        }

        private async Task ImportInternal()
        {
            // The concrete type is needed for DeviceSerialNumber, MetadataFilePath and
            // DeleteFilesFromMedia, which the interface does not expose.
            var rec = RecordingInfo as ImportedRecordingInfo;
            if (rec == null)
            {
                OnImportFailed(new ApplicationException($"Could not cast RecordingInfo to {typeof(ImportedRecordingInfo).Name}"));
                return;
            }

            // The metadata (.json) and video (.mp4) targets share TargetBaseName; existing copies
            // are deleted first so every import starts from empty targets.
            string targetMetadataFilename = Path.Combine(this.recordingFileDir, Path.ChangeExtension(this.TargetBaseName, ".json"));
            if (File.Exists(targetMetadataFilename)) File.Delete(targetMetadataFilename);
            var targetVideoFilename = Path.ChangeExtension(targetMetadataFilename, ".mp4");
            if (File.Exists(targetVideoFilename)) File.Delete(targetVideoFilename);
            var chunkFileNames = new List<string>();
            MediaDevice device = null;
            bool imported = false;

            // The temp folder is named after the target, so two jobs for different recordings do
            // not share chunk folders.
            string tempDir = Path.Combine(this.recordingFileDir, Path.GetFileNameWithoutExtension(targetMetadataFilename) + "_tmp");

            try
            {
                OnImportStarted();

                // Get media device
                device = RecordingFinder.GetDeviceBySerialNumber(rec.DeviceSerialNumber);
                // Turned into DriveNotFoundException so the dedicated catch below can report the
                // unplug-devices message.
                if (device == null) throw new DriveNotFoundException();
                device.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);

                // A leftover temp folder is wiped, and the target files are cleaned up, before a
                // fresh empty one is created; DownloadChunkFile relies on this because it opens
                // chunks with FileMode.CreateNew.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                    CleanupFailedImport(targetMetadataFilename);
                }
                Directory.CreateDirectory(tempDir);

                // Get the meta data file
                using (var localMetadataFile = new FileStream(targetMetadataFilename, FileMode.Create))
                {
                    device.DownloadFile(rec.MetadataFilePath, localMetadataFile);
                }

                // Copy the chunks
                logger.WriteDebugMessage("Downloading chunks to {0}", tempDir);
                // copied is shared by reference across all chunk downloads, so download progress
                // spans the whole recording rather than restarting per chunk.
                long copied = 0;
                long fileLen = recordingToImport.CalculateDiskSpace();
                recordingToImport.DataFiles.ForEach((df) =>
                {
                    // Checked once per chunk here and again per buffer inside DownloadChunkFile;
                    // the resulting OperationCanceledException reaches the cancel handler below.
                    if (this.CancelToken.IsCancellationRequested) this.CancelToken.ThrowIfCancellationRequested();
                    var targetChunkFilename = Path.Combine(tempDir, Path.GetFileName(df));
                    DownloadChunkFile(targetChunkFilename, device, df, ref copied, fileLen);
                    chunkFileNames.Add(targetChunkFilename);
                });

                if (chunkFileNames.Count > 1)
                {

                    logger.WriteDebugMessage("Joining chunks to {0}", targetVideoFilename);
                    await JoinChunks(chunkFileNames, targetVideoFilename, tempDir);
                }
                else
                {
                    // A single chunk needs no ffmpeg pass. With zero data files this index throws,
                    // and the general catch reports a failure.
                    File.Move(chunkFileNames[0], targetVideoFilename);
                }
                // From this point the target files stay in place even if a later step, such as
                // deleting from the device, throws.
                imported = true;

                if (deleteAfterImport) rec.DeleteFilesFromMedia(device, logger);

                device.Disconnect();
                OnImportCompleted();
            }
            catch (OperationCanceledException)
            {
                logger.WriteDebugMessage($"RecordingImportJob.ImportInternal - OperationCanceledExeception caught");
                CleanupFailedImport(targetMetadataFilename);
                OnImportCancelled();
            }
            catch (DriveNotFoundException dex)
            {
                logger.WriteException(dex);
                CleanupFailedImport(targetMetadataFilename);
                OnImportFailed(new Exception("Error importing recording.  Please unplug all USB devices except Field Interviewer HD, mouse, and keyboard and try again."));
            }
            catch (Exception ex)
            {
                logger.WriteException(ex);
                // Target files are only removed when the failure happened before the video was in
                // place.
                if (!imported)
                    CleanupFailedImport(targetMetadataFilename);
                OnImportFailed(new Exception("Error importing recording: " + ex.Message));
            }
            finally
            {
                // Runs on every outcome; errors are swallowed so cleanup cannot replace the event
                // already raised.
                try { Directory.Delete(tempDir, true); } catch { }
                try { if (device != null && device.IsConnected) device.Disconnect(); } catch { }
            }
        }

        private void DownloadChunkFile(string targetChunkFilename, MediaDevice device, string sourceFilePath, ref long copied, long fileLen)
        {
            var sourceFile = device.GetFileInfo(sourceFilePath);
            // Chunks are streamed in 64 KB buffers, with a cancellation check and a progress event
            // per buffer.
            int BUFFER_SIZE = 64 * 1024; // 64kb
            byte[] buffer = new byte[BUFFER_SIZE];
            Int32 bytesRead = 0;

            logger.WriteDebugMessage("Downloading {0} to {1}", sourceFile.FullName, targetChunkFilename);

            using (var localVideoFile = new FileStream(targetChunkFilename, FileMode.CreateNew))
            {
                using (Stream sourceStream = sourceFile.OpenRead())
                {
                    while ((bytesRead = sourceStream.Read(buffer, 0, BUFFER_SIZE)) != 0)
                    {
                        if (this.CancelToken.IsCancellationRequested) this.CancelToken.ThrowIfCancellationRequested();

                        // Progress is computed before this buffer is written, from bytes already
                        // copied. With fileLen 1,000,000 and copied 500,000 this gives 50, which
                        // OnProgress maps to 15 overall.
                        int percentDone = (int)((copied * 100) / fileLen);
                        OnProgress(percentDone, ImportPhase.Downloading);
                        localVideoFile.Write(buffer, 0, bytesRead);
                        copied += bytesRead;
                    }
                }
            }
        }


        private async Task JoinChunks(List<string> chunkFileNames, string targetVideoFilename, string tempDir)
        {
            // Split with one capture group returns the text before the match, then the captured
            // digits. For "...\REC_12.mp4", parts[1] is "12", and the chunk is keyed as 12.
            var rgx = new Regex(@"_(\d*)\.mp4$");
            // Sorting by the parsed integer orders _2 before _10, which plain string sorting would
            // not. A duplicate number makes Add throw, and a name without digits makes int.Parse
            // throw.
            var sortedChunkFileNames = new SortedDictionary<int, string>();
            chunkFileNames.ForEach((fn) =>
            {
                var parts = rgx.Split(fn);
                sortedChunkFileNames.Add(int.Parse(parts[1]), fn);
            });

            var filesTxtFileName = Path.Combine(tempDir, "files.txt");
            using (StreamWriter scriptFile = new StreamWriter(filesTxtFileName, false, Encoding.ASCII))
            {
                // Writes ffmpeg concat-demuxer lines of the form file '<path>'; -safe 0 in the
                // arguments lets these absolute paths be accepted.
                sortedChunkFileNames.ToList().ForEach((pair) => { scriptFile.WriteLine("file '{0}'", pair.Value); });
            }

            var progressTxtFileName = Path.Combine(tempDir, "progress.txt");
            // The progress file is created empty up front so it exists before ffmpeg starts
            // writing to it.
            File.Create(progressTxtFileName).Close();
            // -c copy joins the chunks without re-encoding, and -y overwrites any existing target
            // video.
            string args = string.Format(" -y -report -progress \"{0}\" -f concat -safe 0 -i \"{1}\" -c copy -f mp4 \"{2}\"", progressTxtFileName, filesTxtFileName, targetVideoFilename);
            await ProcUtils.ProcUtils.RunCommandWithFFMpegWatcher(
                this.ffmpegExe,
                args,
                this.CancelToken,
                logger,
                tempDir,
                "progress.txt",
                ProcUtils.ProcUtils.ProgressMetric.Time,
                0,
                ((long)(this.recordingToImport.Duration.TotalMilliseconds * 1000)),
                100,
                (p) =>
                {
                    // The callback's percentage is mapped into the merge part of the overall
                    // progress.
                    OnProgress(p, ImportPhase.Merging);
                });
        }

        private void OnProgress(int phasePercent, ImportPhase state)
        {

            // Downloading covers overall 0–30 and merging covers 30–100. A phase not listed keeps
            // weight 0 and prev 0, so it always reports 0 overall.
            var phaseWeight = 0;
            var prev = 0;

            switch (state)
            {
                case ImportPhase.Downloading:
                    prev = 0;
                    phaseWeight = 30;
                    break;
                case ImportPhase.Merging:
                    prev = 30;
                    phaseWeight = 70;
                    break;
            }
            // Example: merging at 50 gives 30 + (int)(50 × 0.7) = 65, and downloading at 50 gives
            // 0 + (int)(50 × 0.3) = 15.
            var percent = prev + ((int)(phasePercent * (phaseWeight / 100.0)));
            if (JobProgress != null) JobProgress(this, new RecordingImportJobProcessArgs() { PhasePct = phasePercent, Phase = state, PhaseWeight = phaseWeight, Percent = percent });
        }

        private void OnImportFailed(Exception ex)
        {
            if (this.JobFailed != null) JobFailed(this, new AsynchronousJobFailedEventArgs(ex));
        }

        private void OnImportCancelled()
        {
            if (this.JobCancelled != null) JobCancelled(this, new EventArgs());
        }

        /// <summary>
        /// Errors are swallowed so cleanup never masks the failure or cancellation being reported.
        /// </summary>
        private void CleanupFailedImport(string metaDataFilename)
        {
            try
            {
                File.Delete(metaDataFilename);
                // Derives the video path from the metadata path, matching how ImportInternal
                // derives targetVideoFilename.
                File.Delete(Path.ChangeExtension(metaDataFilename, ".mp4"));
            }
            catch { }
        }

        private void OnImportCompleted()
        {
            if (this.JobCompleted != null) JobCompleted(this, new WASPImportCompleteEventArgs());
        }

        private void OnImportStarted()
        {
            if (this.JobStarted != null) JobStarted(this, new EventArgs());
        }

        /*
         * Verifies space through calculations
         * */
        public bool VerifySpaceRequired()
        {
            // Uses the same CalculateDiskSpace figure that drives download progress as the space
            // requirement.
            long fileLen = recordingToImport.CalculateDiskSpace();

            //Establish target drive
            DriveInfo targetDrive = new DriveInfo(Path.GetPathRoot(this.TargetBaseName));

            // The drive holding TargetBaseName must have strictly more free space than required,
            // so free space exactly equal to the requirement returns false.
            if (targetDrive.AvailableFreeSpace > fileLen)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
    }
}
