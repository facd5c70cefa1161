using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;

namespace CalneVo.Interview.DVD
{
	/// <summary>
	/// Class that handles the creation of DVDs for CalneVo.Interview
	/// </summary>
	/// <remarks>
	/// The DVDCreator also serves as a factory class for building the appropriate
	/// IDvdVolumeCreator based on the DVDFormat requested.
	/// </remarks>
	public class DVDCreator4 : IAuthoredDVDCreator2, IDVDCreator2
    {

        #region Event declarations

        /// <summary>
        /// The disc progress changed event for disc writing operations
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

		/// <summary>
		/// This is also raised when the reason is Ready, so handlers must check Reason.
		/// </summary>
		public event EventHandler<EventArgs> MediaNotReady;

        #endregion Event declarations



        #region Properties

        /// <summary>
        /// The format of the DVD media that will be created
        /// </summary>
        public DVDFormats DVDFormat { get; set; } 

        /// <summary>
        /// The target IMAPI2 Writer for the data disc
        /// </summary>
        public DiscBurnerInfo Writer { get; set; }
        
        /// <summary>
        /// The maximum record speed of the DVD burner. Lower speeds allows for more accurate burns.
        /// </summary>
        public int MaxWriteSpeed { get; set; } = 16;

        private ErrorLogger logger = ErrorLogger.GetLogger();

        /// <summary>
        /// Optional user-friendly name of the recording
        /// </summary>
        /// <remarks>
        /// If used, this value is the prefix of the ISO image name for each segmented volume.
        /// </remarks>
		public string RecordingName { get; set; }

		/// <summary>
		/// The disc verification (post-burn integrity check) level
		/// </summary>
		/// <remarks>
		/// Verification typically increases the total burn time. 
		/// </remarks>
		public DVDBurnVerificationLevels DVDBurnVerificationLevel { get; set; } = DVDBurnVerificationLevels.Quick;

		#endregion Properties

		#region Private members
        
        
        /// <summary>
        /// These defaults are always replaced by the constructor arguments.
        /// </summary>
        private int volumeOverlapSec = 30;
        private int volumeCalcTimeoutSec = 600;
        private int authorTitleTimeoutSec = 1800;
        private int authorTOCTimeoutSec = 300;

		private bool testMode;      // Used for development testing only
        /// <summary>
        /// The test multipliers and overlap apply only when Interview.DVD.TestMode is true.
        /// </summary>
        private static double TEST_DVD_CUSHION_MULTIPLIER = 0.2; // Force small gaps in DVD for testing (results in small disc size) 
        private static double TEST_DISC_CAPACITY_MULTIPLIER = 0.2; // Force shorter discs for testing
        private static int TEST_OVERLAP_TIME_SEC = 15; // Force 15 secs for test purposes

		private DataDiscCreator discCreator;
		private bool bBurnToISO;
		private string isoTarget;
		private bool dumpReports;

        private Queue<VolumeInfo> workQueue = new Queue<VolumeInfo>();
		private AuthorStatus status = default(AuthorStatus);

        private bool skipNext = false;
        CancellationTokenSource skipCancelTokenSource;
        #endregion
        
        #region Constructors/Destructors

		/// <summary>
		/// Initializes an instance of CalneVo.Interview.DVD.DVDCreator4.
		/// </summary>
		/// <param name="_burnToIso">True to burn to ISO image, otherwise burn to disc</param>
		/// <param name="_isoTarget">Directory location that receives the ISO image if _burnToIso is true</param>
		/// <param name="_volumeCalcTimeoutSec">Timeout for determining how to split recording job between discs</param>
		/// <param name="_authorTitleTimeoutSec">Timeout for building a DVD volume</param>
		/// <param name="_authorTOCTimeoutSec">Timeout for building table-of-contents (menus) for a DVD volume</param>
		/// <param name="_volumeOverlapSec">Amount of video to overlap between DVD volumes. 
		/// Allows for uninterrupted viewing of multiple DVD volumes.</param>
		/// <param name="_createFFMpegReports">Creates FF Mpeg analysis reports to be written to disc with video. Useful
		/// for debugging only.</param>
		/// <param name="verificationLevel">Identifies the disc verification behaviors after burning a disc.</param>
		public DVDCreator4(bool _burnToIso, string _isoTarget, int _volumeCalcTimeoutSec, int _authorTitleTimeoutSec,
					int _authorTOCTimeoutSec, int _volumeOverlapSec, bool _createFFMpegReports, 
					DVDBurnVerificationLevels verificationLevel)
        {
			bBurnToISO = _burnToIso;
			isoTarget = _isoTarget;
			volumeCalcTimeoutSec = _volumeCalcTimeoutSec;
			authorTitleTimeoutSec = _authorTitleTimeoutSec;
			authorTOCTimeoutSec = _authorTOCTimeoutSec;
			volumeOverlapSec = _volumeOverlapSec;
            MaxWriteSpeed = 16;
			dumpReports = _createFFMpegReports;
			DVDBurnVerificationLevel = verificationLevel;
			
			Init();
        }

        private void Init()
        {
			// TestMode is a dev tool to force small dVD disc determinations for shorter defs and earlier failures
			testMode = false;
			// TryParse yields false for unparsable text, so only a value parsing as true enables
			// test mode.
			if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Interview.DVD.TestMode"]))
			{
				Boolean.TryParse(ConfigurationManager.AppSettings["Interview.DVD.TestMode"], out testMode);
			}
        }

        #endregion

        #region AuthorAndBurn

        public void ResumeAuthorAndBurnAsync(object taskId)
        {
            discCreator.ResumeBurn();
        }

        /// <summary>
        /// Forces a skip of the current disc.
        /// </summary>
        public void SkipDisc()
        {
            // skipNext is set before either signal. This lets the waits below, which may return
            // normally after DataDiscCreator.SkipDisc, still see the skip and continue.
            skipNext = true;
            if (status.discStatus == DiscStatus.Waiting)
            {
                discCreator.SkipDisc();
            }
            else skipCancelTokenSource.Cancel();
        }

        private bool TaskCancelled(CancellationToken cancel)
        {
            // An uncancellable token is treated as never cancelled.
            if (CancellationToken.None == cancel)
                return false;
            return (cancel.IsCancellationRequested);
        }

        public async Task<DVDResult> AuthorAndBurnAsync(DVDTitle title, string jobDir, Boolean bBurnToISO, int cushionMB, 
					Boolean bAutoEject, CancellationToken uiCancelToken)
        {
			DVDResult result = new DVDResult(DVDResultCode.Success);

            status.canSkip = false;

			OnProgressChanged(0);

			// This affects ISO naming and auto-eject only. discCreator.BurnToIso, which BurnMedia
			// checks, comes from the selected writer's IsIsoWriter.
			this.bBurnToISO = bBurnToISO; // override configured property with current settings (in case user changes setting prior to disc burning)

            EventHandler<DataDiscCreator.MediaNotReadyEventArgs> OnMediaNotReady = (sender, e) => 
            {
                // Ready is reported as Idle; every other reason means the user must act, so
                // Waiting is reported.
                status.discStatus = (e.Reason == MediaReadyResult.Ready) ? DiscStatus.Idle : DiscStatus.Waiting;
                OnProgressChanged(0);
                HandleMediaNotReady(e.Reason);
            };
            
			try
			{
				// With no writer configured, the first burnable drive reported is used.
				var selectedWriter = Writer == null? DataDiscCreator.GetBurnableDrives()[0] : Writer;

				discCreator = new DataDiscCreator(selectedWriter);
                discCreator.MaxWriteSpeed = MaxWriteSpeed;
                discCreator.VerificationLevel = DVDBurnVerificationLevel;
				discCreator.BurnToIso = selectedWriter.IsIsoWriter;
                discCreator.MediaNotReady += OnMediaNotReady;

                long discFreeBytes;

				if (testMode)
				{
					// In test mode (aka development, force small cushion which results in smaller discs 
					// and our ability to debug processes using real-world sized files without burning 
					// a lot of DVD discs
					discFreeBytes = (long)(discCreator.GetTargetMediaSizeBytes() * TEST_DISC_CAPACITY_MULTIPLIER) - 
								(long)((cushionMB * 1024 * 1024) * TEST_DVD_CUSHION_MULTIPLIER);
					// In test mode, use a short video overlap
					volumeOverlapSec = TEST_OVERLAP_TIME_SEC;
				}
				else
				{
					// cushionMB is multiplied as int before subtraction. For example, a 100 MB
					// cushion removes 104,857,600 bytes from the media size.
					discFreeBytes = discCreator.GetTargetMediaSizeBytes() - (cushionMB * 1024 * 1024);
				}

				// Remove old job folder

				if (Directory.Exists(jobDir))
					Directory.Delete(jobDir, true);

				Directory.CreateDirectory(jobDir);
                
				if (TaskCancelled(uiCancelToken))
				{
					throw new OperationCanceledException();
				}
                                                                
                status.statusDesc = "Calculating";

                var opStartTime = DateTime.Now;
                LogStart(status.statusDesc);

                IDvdVolumeCreator volumeCreator = BuildVolumeCreator(DVDFormat, logger, volumeOverlapSec,
                    volumeCalcTimeoutSec, authorTitleTimeoutSec, authorTOCTimeoutSec, dumpReports);
                // Creator progress is forwarded with the shared status as user state.
                volumeCreator.ProgressChanged += (o, e) => OnProgressChanged(e.ProgressPercentage);    

                workQueue = await volumeCreator.CalculateVolumes(jobDir, title, discFreeBytes, uiCancelToken);
                // The total is fixed before any dequeue and is used for the canSkip and progress
                // numbering.
                status.totalDiscs = workQueue.Count;

				LogEnd(status.statusDesc, opStartTime);

                status.currDisc = 0;

                while (workQueue.Count > 0)
                {
                    // This is reset per volume so a skip aimed at the previous disc does not carry
                    // over.
                    skipNext = false;

                    VolumeInfo volume = workQueue.Dequeue();
                    status.currDisc++;
                    
                    status.mediaStartTime = volume.MediaStartTime;
                    status.mediaEndTime = volume.MediaEndTime;

                    // Each volume gets a fresh skip source, so a skip cancels only the current
                    // volume and never a later one.
                    skipCancelTokenSource = new CancellationTokenSource();

                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(uiCancelToken, skipCancelTokenSource.Token))
                    {
                        try
                        {
                            // Only non-final discs can be skipped. With 3 discs, discs 1 and 2 are
                            // skippable and disc 3 is not.
                            status.canSkip = status.currDisc < status.totalDiscs;
                            OnProgressChanged(0);

                            if (TaskCancelled(linkedCts.Token))
                            {
                                throw new OperationCanceledException();
                            }

                            status.discStatus = DiscStatus.Waiting;
                            // This is the first wait, before authoring. A skip here needs no
                            // cleanup because nothing has been authored yet.
                            await Task.Run(() => discCreator.WaitForBlankSingleLayerDVD(linkedCts.Token, !bBurnToISO));

                            if (skipNext)
                            {
                                logger.WriteInfoMessage("Skipping disc {0}", status.currDisc);
                                continue;
                            }

                            if (TaskCancelled(linkedCts.Token))
                            {
                                throw new OperationCanceledException();
                            }

                            status.discStatus = DiscStatus.Writing;
                            LogStart("Burn disc " + status.currDisc);

                            var burnStartTime = DateTime.Now;

                            string volumeRoot = volume.VolumeTargetDir;
                            if (bBurnToISO)
                            {
                                // The ISO name is RecordingName, '_', then the last segment of the
                                // volume dir with .iso. For example, "Rec" and "C:\job\VOL1" give
                                // isoTarget\Rec_VOL1.iso. A null RecordingName gives "_VOL1.iso".
                                discCreator.IsoPath = Path.Combine(isoTarget, RecordingName + '_' + Path.GetFileName(Path.ChangeExtension(volumeRoot, ".iso")));
                            }


                            status.statusDesc = "Authoring";

                            OnProgressChanged(0);
                            opStartTime = DateTime.Now;
                            LogStart(status.statusDesc);

                            // The volume was already dequeued, so an empty queue means this is the
                            // last volume. For example, with 3 volumes the flags are (true,
                            // false), (false, false), (false, true).
                            await volumeCreator.AuthorVolume(volume, linkedCts.Token, (status.currDisc == 1), (workQueue.Count == 0));

							LogEnd(status.statusDesc, opStartTime);

							if (TaskCancelled(linkedCts.Token))
								throw new OperationCanceledException();
                                
                            status.statusDesc = "Creating image";
							opStartTime = DateTime.Now;
						    LogStart(status.statusDesc);

                            string isoFile = await volumeCreator.CreateVolumeImage(volume, linkedCts.Token);
							
							LogEnd(status.statusDesc, opStartTime);
							
							if (TaskCancelled(linkedCts.Token)) throw new OperationCanceledException();


                            status.discStatus = DiscStatus.Waiting;
                            // The second wait happens after the image exists and right before
                            // writing.
                            await Task.Run(() => discCreator.WaitForBlankSingleLayerDVD(linkedCts.Token, false));

                            // A skip at this point comes after authoring, so the per-volume
                            // directories already exist and are removed.
                            if (skipNext)
                            {
                                logger.WriteInfoMessage("Skipping disc {0}", status.currDisc);
                                CleanupDirectoriesInBackground(new[] { volume.ImageSourceDir, volume.TempDir });
                                continue;
                            }

							if (TaskCancelled(linkedCts.Token))
								throw new OperationCanceledException();
                            
							status.discStatus = DiscStatus.Writing;

                            // Once writing starts, a skip is no longer offered.
                            status.canSkip = false;

                            status.statusDesc = "Writing" + (bBurnToISO ? " ISO" : "");

                            OnProgressChanged(0);

                            opStartTime = DateTime.Now;
						    LogStart(status.statusDesc);
                                
                            await BurnMedia(isoFile, volume.VolumeName, linkedCts.Token);

                            LogEnd(status.statusDesc, opStartTime);

													
							LogEnd("Burn disc " + status.currDisc, burnStartTime);
                            CleanupDirectoriesInBackground(new[] { volume.ImageSourceDir, volume.TempDir });

							// Eject applies only to physical discs, never to ISO output.
							if (bAutoEject && (!bBurnToISO))
							{
								discCreator.EjectDisc();
							}
                        }
                        catch (OperationCanceledException)
                        {
                            // A skip cancels only the per-disc token, so it lands here with the UI
                            // token still clear; that moves on to the next volume. Any other
                            // cancellation is rethrown and becomes a Cancel result.
                            if (skipCancelTokenSource.Token.IsCancellationRequested && !uiCancelToken.IsCancellationRequested) // We were supposed to skip the current disc
                            {
                                logger.WriteInfoMessage("Skipping disc {0}", status.currDisc);
                                CleanupDirectoriesInBackground(new[] { volume.ImageSourceDir, volume.TempDir });
                                continue;
                            }
                            else // The task was canceled externally
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result.ResultCode = DVDResultCode.Cancel;
            }
			catch (TimeoutException ex1)
			{
				result.ResultCode = DVDResultCode.TimeOut;
                logger.WriteException(ex1);
			}
            catch (Exception ex1)
            {
                result.ResultCode = DVDResultCode.Error;
                result.ErrorMessage = ex1.Message;
                logger.WriteException(ex1);
            }
            finally
            {
                // The handler is detached because discCreator outlives this call;
                // ResumeAuthorAndBurnAsync still uses it.
                if (discCreator != null)
                    discCreator.MediaNotReady -= OnMediaNotReady;
                // The whole job directory is removed in the background whatever the outcome.
                CleanupDirectoriesInBackground(new[] { jobDir });
            }

            return result;
        }


		/// <summary>
		/// Creates an implementation of IDvdVolumn for the indicated DVD format
		/// to create a DVD volume
		/// </summary>
		protected virtual IDvdVolumeCreator BuildVolumeCreator(DVDFormats dvdFormat, ErrorLogger logger, 
                    int volumeOverlapSec, int volumeCalcTimeoutSec, int authorTitleTimeoutSec, 
                    int authorTOCTimeoutSec, bool dumpReports)
		{
			switch (dvdFormat)
			{
				case DVDFormats.DVDVideo:
					var dvdVolumeCreator = new DvdVideoVolumeCreator(logger, volumeOverlapSec, volumeCalcTimeoutSec,
							authorTitleTimeoutSec, authorTOCTimeoutSec, dumpReports);
					return dvdVolumeCreator;

				// The MP4 and MOV formats share one creator, which is told which format it builds.
				case DVDFormats.Mp4DVD:
                case DVDFormats.MovDVD:
					var dvdMovVolumeCreator = new MovDvdVolumeCreator(dvdFormat, logger, volumeOverlapSec, volumeCalcTimeoutSec,
					        authorTitleTimeoutSec, authorTOCTimeoutSec, dumpReports);
					return dvdMovVolumeCreator;

				case DVDFormats.MpgDVD:
					var mpgVolumeCreator = new MpgDvdVolumeCreator(logger, volumeOverlapSec, volumeCalcTimeoutSec,
						authorTitleTimeoutSec, authorTOCTimeoutSec, dumpReports);
				        return mpgVolumeCreator;

				case DVDFormats.MkvDVD:
					 var mkvVolumeCreator = new MkvDvdVolumeCreator(logger, volumeOverlapSec, volumeCalcTimeoutSec,
					        authorTitleTimeoutSec, authorTOCTimeoutSec, dumpReports);
				        return mkvVolumeCreator;

				// Formats not listed here yield no creator.
				default:
					return null;
			}


		}


		#endregion AuthorAndBurn


		private void LogEnd(string op, DateTime opStartTime)
        {
			logger.WriteInfoMessage("End {0}; Elapsed Time: {1:c}", op, DateTime.Now.Subtract(opStartTime));
        }

        private void LogStart(string op)
        {
			logger.WriteInfoMessage("Start " + op);
        }

        private async Task BurnMedia(string isoFile, string volumeName, CancellationToken cancel)
        {
			if (discCreator.BurnToIso)
			{
				logger.WriteInfoMessage("Writing to ISO image at {0}", discCreator.IsoPath);
			}
			else
			{
				logger.WriteInfoMessage("Writing to media type {0} at {1}", discCreator.Drive.MediaPhysicalType.ToString(), discCreator.Drive.VolumePath);
			}
            // Progress<T> posts callbacks to the context captured here, not to the burn thread.
            var progress = new Progress<DataDiscCreatorProgressArgs>(e =>
            {
                // A phase is logged only when it differs from the current description, ignoring
                // case.
                if (!status.statusDesc.Equals(e.Phase, StringComparison.CurrentCultureIgnoreCase))
                    logger.WriteInfoMessage("Burning phase: " + e.Phase);
                // An empty phase keeps the previous description shown.
                status.statusDesc = e.Phase == string.Empty ? status.statusDesc : e.Phase;
                OnProgressChanged(e.ProgressPercentage);
            });

            await Task.Run(() => discCreator.CreateDiscFromISOFile(isoFile, volumeName, progress, cancel));
        }


        private static double ReferenceTimeToSeconds(long rt)
        {
            return rt / 10000000.0;
        }

        private static long SecondsToReferenceTime(double secs)
        {
            return (long)(secs * 10000000);
        }

        ////Wrapper for ProgressChanged event that packages the percentage plus status into the userState object.
        private void OnProgressChanged(int percent)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressChangedEventArgs(percent, status));
        }

        private void HandleMediaNotReady(MediaReadyResult reason)
        {
			if (MediaNotReady != null)
			{
				MediaNotReady(this, new DataDiscCreator.MediaNotReadyEventArgs(reason));
			}
        }
        #region Helper Methods
        private bool FilesExist(string rootDir, string[] paths)
        {
            foreach (var path in paths)
            {
                if (!File.Exists(Path.Combine(rootDir, path)))
                    return false;
            }
            return true;

        }

        /// <summary>
        /// The setting is re-read on every call. A missing value keeps cleanup on. A non-empty
        /// value that does not parse as a boolean turns it off, because TryParse yields false on
        /// failure.
        /// </summary>
        private void CleanupDirectoriesInBackground(string[] dirs)
        {
            var cleanupDirectories = true;
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["CalneVo.Interview.DVD.DVDCreator4.CleanupDirectories"]))
            {
                Boolean.TryParse(ConfigurationManager.AppSettings["CalneVo.Interview.DVD.DVDCreator4.CleanupDirectories"], out cleanupDirectories);
            }
            
            if (!cleanupDirectories)
            {
                logger.WriteWarningMessage("Cleanup of DVD burning temporary directories is disabled");
                return;
            }
            
            
            // give the user some time to remove disc from the writer
            int maxRetries = 20;
            int msRetryWaitTime = 60 * 1000;

            foreach (var dir in dirs)
            {
                // Each directory is deleted on its own fire-and-forget task. Results are visible
                // only in the log.
                Task.Run(() => { CleanupDirectory(dir, maxRetries, msRetryWaitTime); });
            }
        }

        /// <summary>
        /// This deletes with retries. Any exception, including a directory that no longer exists,
        /// counts as a failed attempt and is followed by a full wait.
        /// </summary>
        private void CleanupDirectory(string path, int maxRetries, int msRetryWaitTime)
        {
            int retries = maxRetries;
            Exception err = null;
            do
            {
                try
                {
                    logger.WriteDebugMessage("Attempting to delete {0}", path);
                    Directory.Delete(path, true);
                    // Breaking before the decrement leaves retries at maxRetries when the first
                    // attempt succeeds, which the checks below rely on.
                    break; // if no exception occurs, break the loop
                }
                catch (Exception ex)
                {
                    err = ex;
                }

                Thread.Sleep(msRetryWaitTime);
                retries--;

            } while (retries > 0);

            // Zero is reached only after every attempt failed. Err then holds the last exception.
            if (retries == 0)
            {
                logger.WriteWarningMessage("Unable to delete {0} after {2} retries: {1}", path, err.Message, maxRetries);
            }
            else if (retries < maxRetries)
            {
                // maxRetries minus retries is the number of failed attempts before success.
                logger.WriteDebugMessage("Took {0} retries to delete folder {1}", maxRetries - retries, path);
            }
            else
            {
                logger.WriteDebugMessage("Successfully deleted {0} on first attempt", path);
            }
        }

        #endregion
    }
}
