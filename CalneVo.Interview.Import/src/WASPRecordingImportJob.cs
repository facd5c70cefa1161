/*
 * Imports one recording from removable media into a repository folder, leaving
 * <device>_<name>.mkv, .vob and a copy of the .json metadata there. StartJob runs ImportInternal
 * on the calling thread. It copies the metadata, then either byte-joins chunks whose later members
 * begin with a Matroska header into a .dat file and rewraps that, or lets ffmpeg concatenate the
 * chunks directly. It then transcodes the .mkv to .vob. Phase progress is mapped onto one overall
 * percentage, and events report start, progress, completion, cancellation or failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using ErrorLog;
using CalneVo.AsynchJobQueue;

namespace CalneVo.Interview.Import
{
    public class WASPRecordingImportJob : IRecordingImportJob, IAsynchronousJob
    {
        /// <summary>
        /// When true, the source metadata and chunk files are deleted from the media after a
        /// successful transcode, before JobCompleted fires.
        /// </summary>
        public bool DeleteSourceAfterImport { get; set; }

        public string BaseName { get; set; }

        public event EventHandler<EventArgs> JobStarted;
        public event EventHandler<AsynchronousJobCompletedEventArgs> JobCompleted;
        public event EventHandler<AsynchronousJobProgressArgs> JobProgress;
        public event EventHandler<EventArgs> JobCancelled;
        public event EventHandler<AsynchronousJobFailedEventArgs> JobFailed;

        /// <summary>
        /// The phase the Progress&lt;int&gt; callback in ImportInternal reads when it reports, so
        /// converter percentages are weighted for the current phase.
        /// </summary>
        private ImportPhase phase;

        /// <summary>
        /// Checked before and during joining and between phases, and passed to the converter, which
        /// aborts ffmpeg once it is cancelled.
        /// </summary>
        public CancellationToken CancelToken { get; set; }
        private bool dumpReports;


        public IImportedRecordingInfo RecordingInfo { get { return srcRecInfo; } }

        public string TranscodedFile { get; set; }
        public CalneVo.Interview.Data.Entities.Client.Portable.Models.Recording TargetRecording { get; set; }
        public string SourceFileBase { get; set; }

        public string ConcatenatedFile { get; set; }
        public string RecontaineredFile { get; set; }

        /// <summary>
        /// The target base name joins the repository path with the device id, stripped of invalid
        /// file-name characters, and the recording name: device "A:1" and name "rec" give
        /// &lt;repo&gt;/A1_rec, and the three output paths add .vob, .dat and .mkv.
        /// </summary>
        public WASPRecordingImportJob(IImportedRecordingInfo sourceRecording,
            string recordingRepositoryPath, bool createFFMpegReports = false, bool deleteAfterImport = false)
        {
            DeleteSourceAfterImport = deleteAfterImport;
            dumpReports = createFFMpegReports;
            logger = ErrorLogger.GetLogger();

            srcRecInfo = sourceRecording;
            BaseName = srcRecInfo.Name;
            TargetBaseName = Path.Combine(recordingRepositoryPath,
                String.Format("{0}_{1}", RemoveInvalidFileNameChars(srcRecInfo.DeviceId), BaseName));

            TranscodedFile = Path.ChangeExtension(TargetBaseName, ".vob");
            ConcatenatedFile = Path.ChangeExtension(TargetBaseName, ".dat");
            RecontaineredFile = Path.ChangeExtension(TargetBaseName, ".mkv");
        }

        /// <summary>
        /// Verifies that there is enough space to import this recording
        /// </summary>
        /// <returns></returns>
        public bool VerifySpaceRequired()
        {
            // Compares the CalculateDiskSpace estimate with free space on the drive that holds the
            // target path; the test is strictly greater, so equal amounts fail.
            var needed = srcRecInfo.CalculateDiskSpace();
            var di = new DriveInfo(Path.GetPathRoot(TargetBaseName)); 
            return (di.AvailableFreeSpace > needed);
        }

        /// <summary>
        /// Converts the metadata duration to whole milliseconds, the unit the converter divides by
        /// when it computes progress.
        /// </summary>
        public long GetDurationFromMetadata()
        {
            return (long)srcRecInfo.Duration.TotalMilliseconds;
        }

        /// <summary>
        /// Drops every character the platform forbids in file names; on Windows "A:1" becomes "A1".
        /// </summary>
        private static string RemoveInvalidFileNameChars(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(value.Where(c => !invalid.Contains(c)).ToArray());
        }

        private IImportedRecordingInfo srcRecInfo;
        private ErrorLogger logger;

        public string TargetBaseName { get; set; }

        /// <summary>
        /// The transcoded flag splits failures: before the .vob is finished every output is
        /// removed, but a failure after that point, such as deleting the source from the media,
        /// keeps the imported files and still raises JobFailed.
        /// </summary>
        internal void ImportInternal()
        {
            var targetMetadataFilePath = string.Format("{0}.json", TargetBaseName);
            bool transcoded = false;

            try
            {
                OnImportStarted();

                // The metadata copy overwrites any earlier one and comes first, so
                // CleanupFailedImport must delete it again on cancel or early failure.
                File.Copy(srcRecInfo.MetadataFilePath, targetMetadataFilePath, true);
                using (IWASPFileImporter importer = new WASPFileImporterNReco(dumpReports))
                {
                    var durationMilliseconds = GetDurationFromMetadata();
                    var progressMonitor = new Progress<int>((p) => OnProgress(p, this.phase));
                    // Chunks are byte-joined here only when a later chunk begins with its own
                    // Matroska header, which has to be skipped; otherwise ffmpeg's concat input
                    // joins them unchanged.
                    if (ChunksNeedRepair(
                        srcRecInfo.DataFiles))
                    {
                        phase = ImportPhase.Joining;
                        ConcatenateChunks(
                            ConcatenatedFile,
                            srcRecInfo.DataFiles);

                        phase = ImportPhase.Recontainering;
                        importer.RecontainerFiles(
                            ConcatenatedFile,
                            RecontaineredFile,
                            durationMilliseconds,
                            CancelToken,
                            progressMonitor);
                        try
                        {
                            File.Delete(ConcatenatedFile);
                        }
                        catch (Exception)
                        {
                          // ignore, faile to delete this file after ffmpeg is finished with it just means that it gets left
                          // lying around and the user has to clean it up
                        }
                    }
                    else
                    {
                        phase = ImportPhase.Recontainering;
                        importer.RecontainerFiles(
                            srcRecInfo.DataFiles,
                            RecontaineredFile,
                            durationMilliseconds,
                            CancelToken,
                            progressMonitor);
                    }

                    // Stops the job before transcoding begins when a cancel arrived after the last
                    // progress event of the rewrap.
                    CancelToken.ThrowIfCancellationRequested();
                    phase = ImportPhase.Transcoding;
                    importer.Transcode(
                        RecontaineredFile,
                        TranscodedFile,
                        durationMilliseconds,
                        CancelToken,
                        progressMonitor);

                    transcoded = true;

                    if (DeleteSourceAfterImport)
                    {
                        srcRecInfo.DeleteFilesFromMedia();
                    }

                    OnImportCompleted();
                }
            }
            catch (OperationCanceledException)
            {
                logger.WriteDebugMessage("WASPRecordingImportJob.ImportInternal - OperationCanceledExeception caught");
                // Cancellation removes every output and raises JobCancelled instead of JobFailed.
                CleanupFailedImport(targetMetadataFilePath);
                OnImportCancelled();
            }
            catch (Exception ex)
            {
                logger.WriteDebugMessage("WASPRecordingImportJob.ImportInternal - Exeception caught");
                logger.WriteException(ex);
                if (!transcoded)
                    CleanupFailedImport(targetMetadataFilePath);
                OnImportFailed(ex);
            }
        }

        /// <summary>
        /// File.Delete ignores missing files, but any other error ends the attempt, and the files
        /// after it in this order are kept.
        /// </summary>
        private void CleanupFailedImport(string metaDataFilename)
        {
            try
            {
                File.Delete(TranscodedFile);
                File.Delete(ConcatenatedFile);
                File.Delete(RecontaineredFile);
                File.Delete(metaDataFilename);
            }
            catch
            {
                // Doesn't matter
            }

        }

        /// <summary>
        /// Writes the chunks end to end into a new file, skipping the leading Matroska header of
        /// every chunk after the first, and reports joining progress as bytes written against the
        /// total chunk size; the skipped header bytes keep the final figure slightly under 100.
        /// </summary>
        private void ConcatenateChunks(string joinedFileName, List<string> chunkFiles)
        {
            logger.WriteDebugMessage("Concatenating chunks...");
            CancelToken.ThrowIfCancellationRequested();
            // The sizes are summed first only so that bytes written can be turned into a
            // percentage.
            long totalLength = 0;
            foreach (string strFile in chunkFiles)
            {
                FileInfo fi = new FileInfo(strFile);
                totalLength += fi.Length;
            }

            CancelToken.ThrowIfCancellationRequested();
            // CreateNew throws if the .dat file already exists, for example one left after a
            // failed delete, and that fails the import.
            using (FileStream writeStream = new FileStream(joinedFileName, System.IO.FileMode.CreateNew))
            {
                var buff = new byte[4096];
                int bytesReceived;

                long processed = 0;
                bool isFirstFile = true;
                
                foreach (string file in chunkFiles)
                {
                    logger.WriteDebugMessage(string.Format("   {0}", file));
                    using (FileStream readStream = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read))
                    {
                        if (!isFirstFile)
                        {
                            SeekPastMatroskaHeader(readStream);
                        }

                        while ((bytesReceived = readStream.Read(buff, 0, buff.Length)) > 0)
                        {
                            processed += bytesReceived;

                            writeStream.Write(buff, 0, bytesReceived);
                            CancelToken.ThrowIfCancellationRequested();
                            // 2,048,000 bytes written of 8,192,000 reports 25 for joining, which
                            // OnProgress maps to 2 overall.
                            OnProgress((int)((processed * 100d) / totalLength), ImportPhase.Joining);
                        }

                        if (isFirstFile)
                        {
                            isFirstFile = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any chunk after the first begins with a Matroska header; the
        /// first chunk is never tested, so a single chunk always gives false.
        /// </summary>
        private bool ChunksNeedRepair(List<string> chunkFiles)
        {
            CancelToken.ThrowIfCancellationRequested();

            bool isFirstFile = true;
            foreach (string file in chunkFiles)
            {
                logger.WriteDebugMessage(string.Format("   {0}", file));
                using (FileStream readStream = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read))
                {
                    if (!isFirstFile)
                    {
                        if (SeekPastMatroskaHeader(readStream))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        isFirstFile = false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the first four bytes and compares them with the Matroska start code; on a match
        /// the stream is left at offset 365, where copying resumes, otherwise it is rewound to the
        /// start.
        /// </summary>
        private bool SeekPastMatroskaHeader(FileStream inputStream)
        {
            byte[] MKV_START = new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }; // Matroska start code
            byte[] bytesReceived = new byte[4];

            inputStream.Read(bytesReceived, 0, 4);

            if (bytesReceived.SequenceEqual(MKV_START))
            {
                logger.WriteWarningMessage("Matroska header found in {0}.  Seeking past it", inputStream.Name);
                inputStream.Seek(365, SeekOrigin.Begin);
                return true;
            }
            else
            {
                inputStream.Seek(0, SeekOrigin.Begin);
            }

            return false;
        }

        private void OnImportCancelled()
        {
            if (JobCancelled != null)
                JobCancelled(this, new EventArgs());
        }

        /// <summary>
        /// Maps a phase percentage onto one overall scale: joining covers 0-10, rewrapping 10-20
        /// and transcoding 20-100. Rewrapping at 50 gives 10 + 5 = 15, and transcoding at 50 gives
        /// 20 + 40 = 60. Without a joining phase the overall figure starts at 10.
        /// </summary>
        private void OnProgress(int phasePercent, ImportPhase state)
        {
           if (JobProgress != null)
           {
               int weightedPercent = 0;
               int phaseWeight = 0;
               switch(state)
               {
                   case ImportPhase.Recontainering:
                       phaseWeight = 10;
                       weightedPercent = 10 + (int)(phasePercent * 0.1);
                       break;
                   case ImportPhase.Transcoding:
                       phaseWeight = 80;
                       weightedPercent = 20 + (int)(phasePercent * 0.8);
                       break;
                   default: // joining
                       phaseWeight = 10;
                       weightedPercent = (int)(phasePercent * 0.1);
                       break;

               }
               var args = new RecordingImportJobProcessArgs() 
                                    { PhasePct = phasePercent, 
                                        Phase = state, 
                                        PhaseWeight = phaseWeight, 
                                        Percent = weightedPercent};
               JobProgress(this, args);
           }
        }

        private void OnImportStarted()
        {
            if (JobStarted != null)
                JobStarted(this, new EventArgs());
        }

        private void OnImportCompleted()
        {
            if (JobCompleted != null)
                JobCompleted(this, new WASPImportCompleteEventArgs());
        }

        private void OnImportFailed(Exception ex)
        {
            if (JobFailed != null)
                JobFailed(this, new AsynchronousJobFailedEventArgs(ex));
        }

        #region IRecordingImportJob Members

        /// <summary>
        /// Runs the whole import on the calling thread; ImportInternal catches exceptions from the
        /// import itself and reports them through the events rather than throwing.
        /// </summary>
        public void StartJob()
        {
            ImportInternal();
        }


        #endregion
    }
}
