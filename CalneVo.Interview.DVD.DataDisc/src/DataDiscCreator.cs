/*
 * Burns data DVDs through the IMAPI2 COM interfaces, or writes the same image to an ISO file when
 * BurnToIso is set. A caller picks a drive (usually from GetBurnableDrives) and can wait for
 * usable media with WaitForBlankSingleLayerDVD, where the UI steps in through the MediaNotReady
 * event and the ResumeBurn or SkipDisc calls. It then starts one of the CreateDisc variants. Each
 * variant builds or loads a UDF image stream, checks the media again, and passes the stream to
 * BurnImageToDisc or BurnImageToIso. Progress is reported through IProgress. Every IMAPI2 object
 * is created inside the method that uses it and is released in that method's finally block.
 */
namespace CalneVo.Interview.DVD
{
    using IMAPI2Interop;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.InteropServices;
    using global::System.Threading;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using System.IO;
    using System.Runtime.InteropServices.ComTypes;
    using System.Diagnostics;

    /// <summary>
    /// An instance keeps its target drive, its queued files and the pause state between calls.
    /// Queue files with AddFile before calling CreateDisc, and set BurnToIso and IsoPath before any
    /// burn or media check.
    /// </summary>
    public class DataDiscCreator
    {
        #region Class constants

        /// <summary>
        /// Converts between IMAPI2 sector rates and "Nx" speed ratings. For example, a reported
        /// write speed of 5,440 sectors per second divided by 680 gives 8x.
        /// </summary>
        private static readonly int IMAPI_SECTORS_PER_SECOND_AT_1X_DVD = 680;
        private static readonly string CLIENT_NAME = "CalneVoInterviewer";
        /// <summary>
        /// Serves as the assumed size of the target media and also as the minimum free space that
        /// CheckMediaReady accepts as a blank single-layer disc.
        /// </summary>
        private static long UNIVERSAL_SINGLE_LAYER_DISC_CAPACITY_BYTES = 4700000000;

        #endregion

        #region Initialization

        public DataDiscCreator()
        {
            // GetBurnableDrives always appends the ISO pseudo-drive, so index 0 exists. It is the
            // first physical DVD burner found, or the ISO entry when there is no burner.
            this.drive = GetBurnableDrives()[0];
        }

        public DataDiscCreator(DiscBurnerInfo drive)
        {
            // A null drive falls back to the same first-entry choice as the parameterless
            // constructor.
            this.drive = drive ?? GetBurnableDrives()[0];
        }

        #endregion

        /// <summary>
        /// Add a file to the list of files to be burned.
        /// </summary>
        /// <param name="srcPath"></param>
        public void AddFile(string srcPath)
        {
            // An empty destination name tells CreateDisc to use the source file's own name inside
            // the image.
            files.Add(new Tuple<string, string>(srcPath, string.Empty));
        }

        /// <summary>
        /// Add a file to be burned.
        /// </summary>
        /// <param name="srcPath">Source path to file to burn</param>
        /// <param name="destName">Destination name in ISO image</param>
        public void AddFile(string srcPath, string destName)
        {
            files.Add(new Tuple<string, string>(srcPath, destName));
        }

        /// <summary>
        /// Lists every recorder IMAPI2 reports and appends an ISO pseudo-drive. For each recorder
        /// it fills the device id, product id and first volume path. It probes the inserted media
        /// only when the drive advertises a writable DVD profile. Recorders without such a profile
        /// keep the default MediaStatus of DiscBurnerInfo.
        /// </summary>
        public static List<DiscBurnerInfo> GetBurnableDrives()
        {
            List<DiscBurnerInfo> drives = new List<DiscBurnerInfo>();
            MsftDiscMaster2 discMaster = null;
            MsftDiscRecorder2 discRecorder = null;
            MsftDiscFormat2Data discFormatData = null;

            try
            {
                discMaster = (MsftDiscMaster2)new MsftDiscMaster2Class();

                // Enumerating the disc master yields the device id strings that
                // InitializeDiscRecorder expects.
                foreach (string deviceName in (IDiscMaster2)discMaster)
                {
                    discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();

                    discRecorder.InitializeDiscRecorder(deviceName);

                    string productId = discRecorder.ProductId;
                    string volName = discRecorder.VolumeName;
                    object[] pathes = (object[])discRecorder.VolumePathNames;

                    DiscBurnerInfo drive = new DiscBurnerInfo
                    {
                        DeviceId = deviceName,
                        DeviceName = productId,
                        VolumePath = (string)pathes[0]
                    };
                    // Determine if media check is necessary:
                    foreach (IMAPI_PROFILE_TYPE profileType in (object[])discRecorder.SupportedProfiles)
                    {
                        // Only check DVD media (for now):
                        if (profileType != IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_RECORDABLE &&
                            profileType != IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_REWRITABLE &&
                            profileType != IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_R &&
                            profileType != IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_RW)
                        {
                            continue;
                        }
                        // A fresh format object is bound to this recorder for each probe and
                        // released before the next profile is checked.
                        discFormatData = (MsftDiscFormat2Data)new MsftDiscFormat2DataClass();
                        discFormatData.Recorder = discRecorder;
                        try
                        {
                            var mediaType = discFormatData.CurrentPhysicalMediaType;
                            drive.MediaPhysicalType = mediaType;
                            switch (mediaType)
                            {
                                case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSR:
                                case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSRW:
                                case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHR:
                                case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHRW:
                                    drive.MediaStatus = MediaReadyResult.Ready;
                                    break;
                                default:
                                    drive.MediaStatus = MediaReadyResult.MediaNotSupported;
                                    break;
                            }
                        }
                        catch (COMException)
                        {
                            // Reading the physical media type throws a COMException when the drive
                            // reports no usable media. That case is recorded as NotDetected rather
                            // than aborting the whole enumeration.
                            drive.MediaStatus = MediaReadyResult.NotDetected;
                        }
                        ReleaseComObject(discFormatData);
                        // Nulling the reference after release keeps the finally block from
                        // releasing the same object a second time.
                        discFormatData = null;
                    }
                    drives.Add(drive);
                    LogInfo("Found burner: Volume {0}, DeviceName = {1}", drive.VolumePath, drive.DeviceName);

                    ReleaseComObject(discRecorder);
                    // Cleared for the same reason, so only a recorder still live when an exception
                    // escapes is released in finally.
                    discRecorder = null;
                }
            }
            finally
            {
                // Releases whatever COM objects were still held when the loop exited by an
                // exception. On normal exit only discMaster is non-null here.
                if (discFormatData != null)
                {
                    ReleaseComObject(discFormatData);
                }
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
                if (discMaster != null)
                {
                    ReleaseComObject(discMaster);
                }
            }

            // Add the pseudo-drive for ISO image creation (no file system and media checking)
            drives.Add(new DiscBurnerInfo { IsIsoWriter = true, DeviceName = "Image file (ISO)" });

            // The ISO pseudo-drive has no DeviceId or VolumePath and is always the final entry.
            return drives;
        }

        #region Logging
#pragma warning disable 0169
        /// <summary>
        /// These four helpers format their arguments with string.Format and forward the result with
        /// a trace level. Format errors in fmt therefore surface as FormatException at the call
        /// site.
        /// </summary>
        private static void LogDebug(string fmt, params object[] args)
        {
            WriteLogEntry(string.Format(fmt, args), System.Diagnostics.TraceEventType.Verbose);
        }

        private static void LogInfo(string fmt, params object[] args)
        {
            WriteLogEntry(string.Format(fmt, args), System.Diagnostics.TraceEventType.Information);
        }

        private static void LogError(string fmt, params object[] args)
        {
            WriteLogEntry(string.Format(fmt, args), System.Diagnostics.TraceEventType.Error);
        }

        private static void LogWarning(string fmt, params object[] args)
        {
            WriteLogEntry(string.Format(fmt, args), System.Diagnostics.TraceEventType.Warning);
        }

        private static void WriteLogEntry(string msg, System.Diagnostics.TraceEventType level)
        {
            // Nothing is written when the Enterprise Library logger reports logging as disabled,
            // but the message has already been formatted by then.
            if (Logger.IsLoggingEnabled())
            {
                string category = typeof(DataDiscCreator).FullName;
                // Uses the class's full name as the category, with priority -1 and event id 0.
                Logger.Write(msg, category, -1, 0, level);
            }
        }
        #endregion

        /// <summary>
        /// Opens the tray of the selected drive. It does nothing in ISO mode and ignores any
        /// failure from IMAPI2.
        /// </summary>
        public void EjectDisc()
        {
            if (this.BurnToIso == false)
            {
                MsftDiscRecorder2 discRecorder = null;
                try
                {
                    discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                    discRecorder.InitializeDiscRecorder(this.drive.DeviceId);
                    discRecorder.EjectMedia();
                }
                catch {}
                finally {
                    if (discRecorder != null)
                    {
                        ReleaseComObject(discRecorder);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the tray of the selected drive. Unlike EjectDisc it does not check BurnToIso, and
        /// all exceptions are swallowed.
        /// </summary>
        public void CloseTray()
        {
            MsftDiscRecorder2 discRecorder = null;
            try
            {
                discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                discRecorder.InitializeDiscRecorder(this.drive.DeviceId);
                discRecorder.CloseTray();
            }
            catch { }
            finally {
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
            }
        }

        /// <summary>
        /// Get the assumed capacity of the target media.
        /// </summary>
        /// <returns>The media size in bytes</returns>
        public long GetTargetMediaSizeBytes()
        {
            // Returns the fixed constant regardless of what media is inserted.
            return UNIVERSAL_SINGLE_LAYER_DISC_CAPACITY_BYTES;
        }

        /// <summary>
        /// Get the actual media size for the inserted DVD+R media in the selected drive.
        /// </summary>
        /// <param name="discRecorder"></param>
        /// <param name="discFormatter"></param>
        /// <returns>The disc capacity in bytes</returns>
        private long GetActualMediaSizeBytes(MsftDiscRecorder2 discRecorder, MsftDiscFormat2Data discFormatter)
        {
            // The local holds a byte count, not a block count. In ISO mode it is the assumed
            // target size, which passes the >= test in CheckMediaReady exactly.
            long blocks = 0;
            if (BurnToIso == false)
            {
                MsftFileSystemImage image = null;
                IFileSystemImageResult result = null;
                try
                {
                    image = (MsftFileSystemImage)new MsftFileSystemImageClass();
                    // Image defaults are taken from the recorder's current media, so
                    // FreeMediaBlocks reflects the inserted disc.
                    image.ChooseImageDefaults(discRecorder);
                    result = image.CreateResultImage();
                    // The multiplication is done in long to avoid int overflow. For example,
                    // 2,048-byte blocks × 2,295,104 free blocks = 4,700,372,992 bytes, just above
                    // the single-layer threshold.
                    blocks = (long)result.BlockSize * image.FreeMediaBlocks;
                }
                finally
                {
                    if (result != null)
                    {
                        ReleaseComObject(result);
                    }
                    if (image != null) {
                        ReleaseComObject(image);
                    }
                }
            }
            else
            {
                blocks = this.GetTargetMediaSizeBytes();
            }

            return blocks;
        }

        /// <summary>
        /// Request by caller to continue burning the disc. This is used to "pause" the burning while the user swaps DVD media.
        /// </summary>
        public void ResumeBurn()
        {
            // Releases one wait in WaitForBlankSingleLayerDVD. Because the event is auto-reset,
            // each call lets exactly one waiting WaitOne through.
            continueBurnEvent.Set();
        }

        /// <summary>
        /// Signal the caller to skip the current disc. They should stop, eject or the disc, and signal to continue.
        /// </summary>
        public void SkipDisc()
        {
            // skipNext is set before the event is signalled, so the woken waiter sees the skip
            // request when it tests the flag.
            skipNext = true;
            continueBurnEvent.Set();
        }

        /// <summary>
        /// Handlers can be added for this event to be notified when the drive is not ready for burning.
        /// </summary>
        public event EventHandler<MediaNotReadyEventArgs> MediaNotReady;

        /// <summary>
        /// Handlers can be added to this event to be notified when the drives media is ready for burning
        /// </summary>
        public event EventHandler<EventArgs> MediaReady;

        /// <summary>
        /// Blocks the calling thread until the selected drive holds usable media, the user skips,
        /// or cancellation is seen after a wake-up. It returns true only when media is ready (or at
        /// once in ISO mode). With forceNotReady it first raises InitialCheck and waits for
        /// ResumeBurn or SkipDisc before any check.
        /// </summary>
        public bool WaitForBlankSingleLayerDVD(CancellationToken cancel, bool forceNotReady)
        {
            // Clears any signal and skip request left over from an earlier wait, so a stale
            // ResumeBurn cannot skip the first pause.
            continueBurnEvent.Reset();
            skipNext = false;
            // If caller specified that we need to notify first, do it now:
            if (forceNotReady)
            {
                OnMediaNotReady(MediaReadyResult.InitialCheck);
                // Blocks until ResumeBurn or SkipDisc. Cancelling the token alone does not wake
                // this wait.
                continueBurnEvent.WaitOne();
                if (cancel.IsCancellationRequested || skipNext)
                {
                    return false;
                }
            }
            if (this.BurnToIso == false)
            {
                do
                {
                    // Each pass first announces Checking and then reports the specific reason if
                    // the media is still not usable.
                    OnMediaNotReady(MediaReadyResult.Checking);
                    MediaReadyResult ready = CheckMediaReady();
                    if (cancel.IsCancellationRequested)
                    {
                        return false;
                    }
                    if (ready != MediaReadyResult.Ready)
                    {
                        OnMediaNotReady(ready);
                    }
                    else
                    {
                        return true;
                    }
                    // The loop only re-checks after ResumeBurn or SkipDisc signals the event.
                    // Cancellation is tested after the wake-up, not while waiting.
                    continueBurnEvent.WaitOne();
                } while (!cancel.IsCancellationRequested && !skipNext);
                return false;
            }
            // In ISO mode no media check is needed, so the method reports ready.
            return true;
        }

        /// <summary>
        /// Builds a UDF image from the files queued by AddFile, then writes it to the ISO path or
        /// burns it to the selected drive. The total source size is checked against the target
        /// capacity before any image work. It throws DataDiscCreatorTooMuchDataException when the
        /// data is too large, and DataDiscCreatorException when the media is not ready at burn
        /// time.
        /// </summary>
        public void CreateDisc(IProgress<DataDiscCreatorProgressArgs> burnProgress, CancellationToken canceller)
        {
            LogDebug($"Writing to {drive}");
            // This default media type is used only in ISO mode, where there is no recorder to
            // query, so image defaults follow DVD-R.
            IMAPI_MEDIA_PHYSICAL_TYPE mediaType = IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHR;
            MsftFileSystemImage isoImage = null;
            IFsiFileItem fileItem = null;
            IFileSystemImageResult resultImage = null;
            MsftDiscFormat2Data discFormatter = null;
            MsftDiscRecorder2 discRecorder = null;

            try
            {
                discFormatter = (MsftDiscFormat2Data)new MsftDiscFormat2DataClass();
                if (BurnToIso == false)
                {
                    discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                    discRecorder.InitializeDiscRecorder(drive.DeviceId);

                    discFormatter.ClientName = CLIENT_NAME;
                    discFormatter.Recorder = discRecorder;

                    mediaType = discFormatter.CurrentPhysicalMediaType;
                }

                // Base image creation
                isoImage = (MsftFileSystemImage)new MsftFileSystemImageClass();
                isoImage.ChooseImageDefaultsForMediaType(mediaType);
                // UDF only is selected after the media defaults, overriding whatever file systems
                // those defaults chose.
                isoImage.FileSystemsToCreate = FsiFileSystems.FsiFileSystemUDF;

                // Check that data files are small enough to fit on disc
                long dataSize = 0;
                // Sums the source file lengths. FileInfo.Length throws FileNotFoundException for a
                // missing file, so the check also fails early on bad paths.
                foreach (var file in files)
                {
                    FileInfo fl = new FileInfo(file.Item1);
                    dataSize += fl.Length;
                }
                // For example, files of 3,000,000,000 and 2,000,000,000 bytes total 5e9, which
                // exceeds 4.7e9 and throws before anything is written.
                if (dataSize > GetTargetMediaSizeBytes())
                {
                    throw new DataDiscCreatorTooMuchDataException();
                }

                // Populate the image with our corpus of files:
                foreach (var fileInfo in files)
                {
                    // We need an ISO appropriate name for the file
                    string inFile = fileInfo.Item1;
                    string outFile = fileInfo.Item2;
                    // A null, empty or whitespace destination falls back to the source file's
                    // name, so entries are placed flat at the image root.
                    if (string.IsNullOrWhiteSpace(outFile))
                    {
                        // Caller did not specify, use the current name
                        outFile = System.IO.Path.GetFileName(inFile);
                    }
                    fileItem = isoImage.CreateFileItem(outFile);
                    ReleaseComObject(fileItem);
                    // The item is released at once and the reference cleared, so the finally block
                    // does not release it again; the root entry is made by AddFile below.
                    fileItem = null;
                    // The file's contents are supplied as a shell IStream opened on the source
                    // path. That stream is passed directly into AddFile.
                    isoImage.Root.AddFile(outFile, CreateStreamOnFile(inFile));
                    LogDebug("Adding: {0}", outFile);
                }

                // The result image exposes one stream holding the complete file system, and both
                // output paths consume it.
                resultImage = isoImage.CreateResultImage();

                if (BurnToIso)
                {
                    BurnImageToIso(resultImage.ImageStream, burnProgress, canceller);
                }
                else
                {
                    // Media is checked again just before burning, using the same recorder and
                    // formatter that will write the disc.
                    if (CheckMediaReady(discRecorder, discFormatter) == MediaReadyResult.Ready)
                    {
                        BurnImageToDisc(discRecorder, discFormatter, burnProgress, resultImage.ImageStream, canceller);
                    }
                    else
                    {
                        throw new DataDiscCreatorException("Media in drive is not ready");
                    }
                }
            }
            finally
            {
                // Releases the formatter and recorder first, then the image objects, covering both
                // success and exceptions thrown part-way.
                if (discFormatter != null)
                {
                    ReleaseComObject(discFormatter);
                }
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
                if (fileItem != null)
                {
                    ReleaseComObject(fileItem);
                }
                if (resultImage != null)
                {
                    ReleaseComObject(resultImage);
                }
                if (isoImage != null)
                {
                    ReleaseComObject(isoImage);
                }
            }
        }

        /// <summary>
        /// Turns an IMAPI2 progress update into a percentage and phase text for burnProgress.
        /// Nothing is reported when burnProgress is null. It is also the place where a cancellation
        /// request is acted on during a burn, because the write itself is synchronous.
        /// </summary>
        private void HandleDiscEvent(IProgress<DataDiscCreatorProgressArgs> burnProgress, int currSpeed, CancellationToken canceller, IDiscFormat2DataEventArgs args, MsftDiscFormat2Data discFormatter)
        {
            int progress = 0;
            if (burnProgress != null)
            {
                string phase = "";
                switch (args.CurrentAction)
                {
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA:
                        phase = string.Format("Writing ({0}x)", currSpeed);
                        // The percentage counts sectors written since the start LBA. For example,
                        // StartLba 0, LastWrittenLba 1,000,000 and SectorCount 2,000,000 give 50.
                        long sectorsWritten = args.LastWrittenLba - args.StartLba;
                        long totalSectors = args.SectorCount;
                        progress = (int)((100.0 * sectorsWritten) / totalSectors);
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING:
                        phase = "Verifying";
                        // Phases after writing all report 100, so the percentage does not fall
                        // back once data writing ends. Early hardware phases report 0.
                        progress = 100;
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_INITIALIZING_HARDWARE:
                        phase = "Initializing hardware";
                        progress = 0;
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_CALIBRATING_POWER:
                        phase = "Calibrating power";
                        progress = 0;
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION:
                        phase = "Finalizing";
                        progress = 100;
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED:
                        phase = "Completed";
                        progress = 100;
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA:
                        phase = "Validating media";
                        progress = 100;
                        break;

                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FORMATTING_MEDIA:
                        phase = "Formatting media";
                        progress = 100;
                        break;
                }
                // CancelWrite is issued from inside the update callback. The pending Write then
                // ends, and BurnImageToDisc maps one specific COM error code to
                // OperationCanceledException.
                if (canceller.IsCancellationRequested)
                {
                    discFormatter.CancelWrite();
                    phase = "Aborting";
                    progress = 0;
                }
                var pa = new DataDiscCreatorProgressArgs { ProgressPercentage = progress, Phase = phase };
                burnProgress.Report(pa);
            }
        }

        /// <summary>
        /// Burns the whole contents of sourceDirectory as a UDF volume named volumeName, or writes
        /// it to IsoPath in ISO mode. In disc mode the media is rechecked before burning, and
        /// DataDiscCreatorException is thrown if it is not ready.
        /// </summary>
        public void CreateDiscFromDirectory(string sourceDirectory, string volumeName, IProgress<DataDiscCreatorProgressArgs> burnProgress, CancellationToken canceller)
        {
            LogDebug("CreateDiscFromDirectory: Burning disc from {0} to {1}", sourceDirectory, BurnToIso ? IsoPath : drive.ToString());

            MsftFileSystemImage isoImage = null;
            IFileSystemImageResult resultImage = null;
            IFsiDirectoryItem dirItem = null;
            IStream resultImageStream = null;
            MsftDiscFormat2Data discFormatter = null;
            MsftDiscRecorder2 discRecorder = null;
            try
            {
                // In ISO mode no recorder exists, so image defaults are chosen for DVD-R.
                IMAPI_MEDIA_PHYSICAL_TYPE mediaType = IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHR;
                if (BurnToIso == false)
                {
                    discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                    discRecorder.InitializeDiscRecorder(drive.DeviceId);
                    discFormatter = (MsftDiscFormat2Data)new MsftDiscFormat2DataClass();
                    discFormatter.ClientName = CLIENT_NAME;
                    discFormatter.Recorder = discRecorder;
                    mediaType = discFormatter.CurrentPhysicalMediaType;
                }
                // Base image creation
                isoImage = (MsftFileSystemImage)new MsftFileSystemImageClass();
                isoImage.ChooseImageDefaultsForMediaType(mediaType);
                isoImage.FileSystemsToCreate = FsiFileSystems.FsiFileSystemUDF;
                isoImage.VolumeName = volumeName;
                dirItem = isoImage.Root;
                // With false, the directory's contents go to the image root rather than under a
                // folder named after sourceDirectory.
                dirItem.AddTree(sourceDirectory, false);

                resultImage = isoImage.CreateResultImage();
                // The stream is held in its own variable so the finally block can release it
                // separately from the result image.
                resultImageStream = resultImage.ImageStream;

                if (BurnToIso)
                {
                    BurnImageToIso(resultImageStream, burnProgress, canceller);
                }
                else
                {
                    if (CheckMediaReady(discRecorder, discFormatter) == MediaReadyResult.Ready)
                    {
                        BurnImageToDisc(discRecorder, discFormatter, burnProgress, resultImageStream, canceller);
                    }
                    else
                    {
                        throw new DataDiscCreatorException("Media in drive is not ready");
                    }
                }
            }
            finally
            {
                if (discFormatter != null)
                {
                    ReleaseComObject(discFormatter);
                }
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
                // Releases each interface obtained during the build, including the Root directory
                // item and the image stream, not just the top-level objects.
                if (dirItem != null)
                {
                    ReleaseComObject(dirItem);
                }
                if (resultImageStream != null)
                {
                    ReleaseComObject(resultImageStream);
                }
                if (resultImage != null)
                {
                    ReleaseComObject(resultImage);
                }
                if (isoImage != null)
                {
                    ReleaseComObject(isoImage);
                }
            }
        }

        /// <summary>
        /// Burns an existing ISO file to disc, or copies it to IsoPath in ISO mode. volumeName is
        /// only used in the log message here, because the loaded image is written as it is.
        /// </summary>
        public void CreateDiscFromISOFile(string isoFile, string volumeName, IProgress<DataDiscCreatorProgressArgs> burnProgress, CancellationToken canceller)
        {
            LogDebug("CreateDiscFromISOFile: Burning disc from {0} to {1}", isoFile, BurnToIso ? IsoPath : drive.ToString());

            IStream resultImageStream = null;
            MsftIsoImageManager imageManager = null;
            MsftDiscFormat2Data discFormatter = null;
            MsftDiscRecorder2 discRecorder = null;
            try
            {
                if (BurnToIso == false)
                {
                    discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                    discRecorder.InitializeDiscRecorder(drive.DeviceId);
                    discFormatter = (MsftDiscFormat2Data)new MsftDiscFormat2DataClass();
                    discFormatter.ClientName = CLIENT_NAME;
                    discFormatter.Recorder = discRecorder;
                }

                imageManager = (MsftIsoImageManager)new MsftIsoImageManagerClass();
                imageManager.SetPath(isoFile);
                // Validate throws when the file is not a usable image, before any disc or output
                // file is touched.
                imageManager.Validate();
                resultImageStream = imageManager.Stream;

                if (BurnToIso)
                {
                    BurnImageToIso(resultImageStream, burnProgress, canceller);
                }
                else
                {
                    if (CheckMediaReady(discRecorder, discFormatter) == MediaReadyResult.Ready)
                    {
                        BurnImageToDisc(discRecorder, discFormatter, burnProgress, resultImageStream, canceller);
                    }
                    else
                    {
                        throw new DataDiscCreatorException("Media in drive is not ready");
                    }
                }
            }
            finally
            {
                if (discFormatter != null)
                {
                    ReleaseComObject(discFormatter);
                }
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
                if (resultImageStream != null)
                {
                    ReleaseComObject(resultImageStream);
                }
                // Besides the stream reference taken earlier, the manager's Stream property is
                // read again here and that reference is released too, before the manager itself is
                // released.
                if (imageManager != null && imageManager.Stream != null)
                {
                    ReleaseComObject(imageManager.Stream);
                }
                if (imageManager != null)
                {
                    ReleaseComObject(imageManager);
                }
            }
        }

        /// <summary>
        /// Performs the actual disc write from resultStream. It sets closing and speed, hooks
        /// progress, applies the verification level, and then blocks in Write. Feature pages
        /// current before and after the burn are logged for diagnosis. COM failures are rethrown,
        /// except one error code that becomes OperationCanceledException.
        /// </summary>
        private void BurnImageToDisc(MsftDiscRecorder2 discRecorder, MsftDiscFormat2Data discFormatter, IProgress<DataDiscCreatorProgressArgs> burnProgress, IStream resultStream, CancellationToken canceller)
        {
            DiscFormat2Data_EventHandler handler = null;
            IDiscRecorder2Ex discRecorderEx = null;
            IDiscRecorder2Ex discRecorder2Ex = null;
            IntPtr supportedFeaturesBeforeBurn = IntPtr.Zero;
            IntPtr supportedFeaturesAfterBurn = IntPtr.Zero;
            int[] supportedFeaturesBeforeArray = new int[] { };
            int[] supportedFeaturesAfterArray = new int[] { };
            uint supportedFeaturesBeforeCount = 0;
            uint supportedFeaturesAfterCount = 0;
            try
            {
                // Asks IMAPI2 to close the media after writing, so nothing more can be appended to
                // the disc.
                discFormatter.ForceMediaToBeClosed = true;
                // The speed the drive actually accepted is captured once and shown in every
                // "Writing" phase message.
                int currSpeed = SetWriteSpeed(discFormatter);
                // The lambda captures the progress sink, token and formatter, so HandleDiscEvent
                // can report progress and call CancelWrite.
                handler = (o, e) =>
                {
                    this.HandleDiscEvent(burnProgress, currSpeed, canceller, (IDiscFormat2DataEventArgs)e, discFormatter);
                };

                discFormatter.Update += handler;

                // Set burn verification level
                EnableBurnVerification(discFormatter, VerificationLevel);

                discRecorderEx = discRecorder as IDiscRecorder2Ex;
                // The recorder may not expose IDiscRecorder2Ex. In that case the pointer stays
                // zero and the before list stays empty.
                discRecorderEx?.GetSupportedFeaturePages(1, ref supportedFeaturesBeforeBurn, ref supportedFeaturesBeforeCount);

                if (supportedFeaturesBeforeBurn != IntPtr.Zero && supportedFeaturesBeforeCount > 0)
                {
                    supportedFeaturesBeforeArray = new int[supportedFeaturesBeforeCount];
                    // Copies the native array into managed memory. The native buffer itself is
                    // freed in the finally block.
                    Marshal.Copy(supportedFeaturesBeforeBurn, supportedFeaturesBeforeArray, 0, (int)supportedFeaturesBeforeCount);
                }
                // Write blocks until the burn completes, fails or is cancelled. Update events
                // arrive during this call.
                discFormatter.Write(resultStream);
            }
            catch (COMException comex)
            {
                // Only this one error code is translated into OperationCanceledException carrying
                // the token. Every other COMException propagates unchanged.
                if (comex.ErrorCode == -1062600702)
                {
                    throw new OperationCanceledException(canceller);
                }
                else
                {
                    throw;
                }
            }
            catch (InvalidComObjectException)
            {
                throw;
            }
            finally
            {
                // The after-burn feature pages are read even when Write threw, so the comparison
                // is logged on failures too.
                if (discRecorder != null)
                {
                    discRecorder2Ex = discRecorder as IDiscRecorder2Ex;
                    discRecorder2Ex?.GetSupportedFeaturePages(1, ref supportedFeaturesAfterBurn, ref supportedFeaturesAfterCount);

                    if (supportedFeaturesAfterBurn != IntPtr.Zero && supportedFeaturesAfterCount > 0)
                    {
                        supportedFeaturesAfterArray = new int[supportedFeaturesAfterCount];
                        Marshal.Copy(supportedFeaturesAfterBurn, supportedFeaturesAfterArray, 0, (int)supportedFeaturesAfterCount);
                    }
                }


                // The before list is always logged at Information level and may be empty.
                LogInfo("Supported feature pages current before burn: {0}", string.Join(", ", supportedFeaturesBeforeArray.Select(by => ((IMAPI_FEATURE_PAGE_TYPE)by).ToString())));
                if (supportedFeaturesBeforeCount > 0 && supportedFeaturesAfterCount > 0)
                {
                    // Set arithmetic on the two page lists. For example, before {A,B,C} and after
                    // {B,C,D} give same {B,C}, no longer {A} and new {D}, which are logged as
                    // warnings.
                    var sameFeaturePages = supportedFeaturesAfterArray.Distinct().Intersect(supportedFeaturesBeforeArray.Distinct()).ToArray();
                    var noLongerFeaturePages = supportedFeaturesBeforeArray.Distinct().Except(sameFeaturePages).ToArray();
                    var newFeaturePages = supportedFeaturesAfterArray.Distinct().Except(sameFeaturePages).ToArray();
                    // Now log them appropriately:
                    if (noLongerFeaturePages.Length > 0)
                    {
                        LogWarning("Supported feature pages no longer current after burn: {0}", string.Join(", ", noLongerFeaturePages.Select(by => ((IMAPI_FEATURE_PAGE_TYPE)by).ToString())));
                    }
                    if (newFeaturePages.Length > 0)
                    {
                        LogWarning("Supported feature pages newly current after burn: {0}", string.Join(", ", newFeaturePages.Select(by => ((IMAPI_FEATURE_PAGE_TYPE)by).ToString())));    
                    }
                }

                // Unhooks the progress handler so a formatter reused elsewhere no longer calls
                // into this burn's closure.
                if (discFormatter != null && handler != null)
                {
                    discFormatter.Update -= handler;
                }
                // Both feature buffers are allocated by IMAPI2 and must be freed with
                // CoTaskMemFree, which is done here for each non-zero pointer.
                if (supportedFeaturesBeforeBurn != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(supportedFeaturesBeforeBurn);
                }
                if (supportedFeaturesAfterBurn != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(supportedFeaturesAfterBurn);
                }
            }
        }

        /// <summary>
        /// Applies MaxWriteSpeed to the formatter and returns the rating the formatter then
        /// reports. ISO mode touches no hardware and returns 16.
        /// </summary>
        private int SetWriteSpeed(MsftDiscFormat2Data discFormatter)
        {
            // Get the Write speeds, convert them to ordinal "speed" numbers and sort them, then write 
            // at the requested one.
            if (BurnToIso == false)
            {
                // Each supported rate in sectors per second becomes a rounded rating. For example,
                // 11,080 / 680 ≈ 16.3 rounds to 16. The query is lazy and is enumerated again for
                // the log and by Last().
                var actualSpeeds = ((object[])discFormatter.SupportedWriteSpeeds).Cast<int>().Select(s => Convert.ToInt32(s / (double)IMAPI_SECTORS_PER_SECOND_AT_1X_DVD)).OrderBy(s => s);
                LogDebug("Supported DVD write speeds: {0}", string.Join(", ", actualSpeeds.Select(s => $"{s}x")));

                // Default to '16x' if not specified or '-1' (fastest available) if specified
                int requestedSpeed = MaxWriteSpeed == -1 ? actualSpeeds.Last() : MaxWriteSpeed;
                LogDebug("DVD write speed requested: {0}x", requestedSpeed);
                // Last() of the ascending list is the fastest rating, and it throws
                // InvalidOperationException if the drive reports no speeds. A 16x request is sent
                // as 16 × 680 = 10,880 sectors per second.
                discFormatter.SetWriteSpeed(requestedSpeed * IMAPI_SECTORS_PER_SECOND_AT_1X_DVD, false);
                // The speed is read back from the formatter rather than assumed from the request,
                // so the returned value reflects what the formatter reports.
                int currSpeed = Convert.ToInt32(discFormatter.CurrentWriteSpeed / (double)IMAPI_SECTORS_PER_SECOND_AT_1X_DVD);
                LogInfo("DVD write speed set to: {0}x", currSpeed);
                return currSpeed;
            }
            else
            {
                return 16;
            }
        }

        /// <summary>
        /// Maps the DVDBurnVerificationLevels setting onto IMAPI2's IBurnVerification when the
        /// formatter supports that interface. If it does not, verification stays at IMAPI2's
        /// default and only a debug line is logged.
        /// </summary>
        private static void EnableBurnVerification(MsftDiscFormat2Data discFormatter, DVDBurnVerificationLevels level)
        {
            IBurnVerification verifyBurn = null;
            verifyBurn = discFormatter as IBurnVerification;
            if (verifyBurn != null)
            {
                // Any level not listed leaves the formatter's current verification setting
                // unchanged. The log line shows the effective value.
                switch (level)
                {
                    case DVDBurnVerificationLevels.Quick:
                        verifyBurn.BurnVerificationLevel = IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_QUICK;
                        break;
                    case DVDBurnVerificationLevels.Full:
                        verifyBurn.BurnVerificationLevel = IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_FULL;
                        break;
                    case DVDBurnVerificationLevels.None:
                        verifyBurn.BurnVerificationLevel = IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_NONE;
                        break;
                }
                LogDebug($"Enabling burn verification: {verifyBurn.BurnVerificationLevel}");
            }
            else
            {
                LogDebug("Unable to get IBurnVerification interface");
            }
        }

        /// <summary>
        /// Copies the image stream into the file at IsoPath, creating missing parent directories
        /// and replacing any existing file. Progress goes from 0 to 100 in chunks, and cancellation
        /// is checked between chunks. A non-zero HRESULT from opening the output file becomes an
        /// Exception carrying that code in hex.
        /// </summary>
        private void BurnImageToIso(IStream imageStream, IProgress<DataDiscCreatorProgressArgs> progress, CancellationToken cancel)
        {
            if (imageStream == null)
            {
                throw new ArgumentNullException("imageStream cannot be null");
            }

            if (string.IsNullOrEmpty(IsoPath))
            {
                throw new ArgumentNullException("IsoPath cannot be null or empty");
            }

            string dirPath = Path.GetDirectoryName(IsoPath);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            DataDiscCreatorProgressArgs pa = new DataDiscCreatorProgressArgs()
            {
                ProgressPercentage = 0,
                Phase = "Writing ISO file"
            };
            // An initial 0% report is sent before any bytes move.
            progress.Report(pa);

            System.Runtime.InteropServices.ComTypes.STATSTG stats;
            // Stat is called without the name only to learn cbSize, the total byte count that ends
            // the copy loop.
            imageStream.Stat(out stats, (int)NativeMethods.STATFLAG.STATFLAG_NONAME);

            IStream outImageStream;
            int ret;

            // STGM_CREATE with write access truncates or creates the file. Write-through asks the
            // OS not to defer the writes.
            ret = NativeMethods.SHCreateStreamOnFileEx(IsoPath, NativeMethods.STGM.STGM_WRITE | NativeMethods.STGM.STGM_CREATE, NativeMethods.FILE_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL | NativeMethods.FILE_ATTRIBUTES.FILE_FLAG_WRITE_THROUGH, true, IntPtr.Zero, out outImageStream);
            if (ret == 0)
            {
                if (outImageStream != null)
                {
                    // IStream.CopyTo writes its read and written byte counts through pointers, so
                    // two unmanaged 8-byte slots are allocated and freed in finally.
                    IntPtr pcbReadPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int64)));
                    IntPtr pcbWritePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int64)));
                    long destBytes = 0;
                    try
                    {
                        // The loop ends once the bytes written reach the source size. Each pass
                        // copies at most one chunk from the source stream's current position.
                        while (destBytes < stats.cbSize)
                        {
                            if (cancel.IsCancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }
                            // Copies data from input to output iStream; data is read in chunks, 
                            // no more than 64 MB at a time. 
                            imageStream.CopyTo(outImageStream, 67108864L, pcbReadPtr, pcbWritePtr);
                            // For example, with a 200 MiB image the first 64 MiB chunk adds
                            // 67,108,864 bytes, and the percentage becomes 67,108,864 /
                            // 209,715,200 = 32.
                            destBytes += (long)Marshal.PtrToStructure(pcbWritePtr, typeof(Int64));
                            pa.ProgressPercentage = (int)(100.0 * destBytes / (double)stats.cbSize);
                            progress.Report(pa);
                            // Each chunk is committed before the next, so data reaches the file as
                            // the copy proceeds.
                            outImageStream.Commit((int)NativeMethods.STGC.STGC_DEFAULT);
                        }
                    }
                    finally
                    {
                        // The output stream is released even on cancellation, which closes the
                        // file, possibly leaving it partly written.
                        ReleaseComObject(outImageStream);
                        Marshal.FreeHGlobal(pcbReadPtr);
                        Marshal.FreeHGlobal(pcbWritePtr);
                    }

                    pa.ProgressPercentage = 100;
                    progress.Report(pa);
                }
            }
            else
            {
                throw new Exception(string.Format("Unable to create ISO file: 0x{0:X}", ret));
            }
        }

        /// <summary>
        /// Builds a temporary recorder and formatter for the selected drive, runs the full check
        /// and releases both. It needs a physical drive, since it initializes from drive.DeviceId.
        /// </summary>
        public MediaReadyResult CheckMediaReady()
        {
            MsftDiscRecorder2 discRecorder = null;
            MsftDiscFormat2Data discFormatter = null;
            try
            {
                discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                discRecorder.InitializeDiscRecorder(drive.DeviceId);

                MsftDiscFormat2Data newFormatter = (MsftDiscFormat2Data)new MsftDiscFormat2DataClass();
                newFormatter.ClientName = CLIENT_NAME;
                newFormatter.Recorder = discRecorder;
                discFormatter = newFormatter;
                // The finally block runs after this call returns, so both objects stay alive for
                // the whole check.
                return CheckMediaReady(discRecorder, discFormatter);
            }
            finally
            {
                if (discFormatter != null)
                {
                    ReleaseComObject(discFormatter);
                }
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
            }
        }

        /// <summary>
        /// Runs the readiness checks in order and returns the first failing reason: physical media
        /// type, match with a current drive profile, recorder support, media support, blankness,
        /// then free capacity. Ready is returned only when all pass. Most COM failures are logged
        /// and turned into the matching failure reason; the blank test is not guarded, so its
        /// exceptions propagate.
        /// </summary>
        public MediaReadyResult CheckMediaReady(MsftDiscRecorder2 discRecorder, MsftDiscFormat2Data discFormatter)
        {
            IMAPI_MEDIA_PHYSICAL_TYPE mediaType = 0;
            try
            {
                // First make sure we're talking to a drive that's supported.
                IMAPI_MEDIA_PHYSICAL_TYPE temp = mediaType = discFormatter.CurrentPhysicalMediaType;

                // Only the four writable single-layer DVD types continue. Unknown means nothing
                // detected, pressed DVD-ROM counts as non-blank, and any other type is reported as
                // not single-layer DVD.
                switch (temp)
                {
                    case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_UNKNOWN:
                        return MediaReadyResult.NotDetected;
                    case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDROM:
                        return MediaReadyResult.NonblankMedia;
                    case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSR:
                    case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSRW:
                    case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHR:
                    case IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHRW:
                        break;
                    default:
                        return MediaReadyResult.NotSingleLayerDVD;
                }
            }
            catch (COMException e)
            {
                LogError("IMAPI Error: {0} - {1}", e.ErrorCode, e.Message);
                return MediaReadyResult.NotDetected;
            }
            catch
            {
                // Any non-COM exception while reading the type is also treated as no media
                // detected, but without logging.
                return MediaReadyResult.NotDetected;
            }
            // And that's the right type of media:
            bool isSupported = false;
            try
            {
                // The media type must match one of the drive's current profiles. For example,
                // DVD+R media needs the DVD+R profile to be current.
                foreach (IMAPI_PROFILE_TYPE profle in (object[])discRecorder.CurrentProfiles)
                {
                    if ((profle == IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_RECORDABLE && mediaType == IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHR) ||
                        (profle == IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_REWRITABLE && mediaType == IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDDASHRW) ||
                        (profle == IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_R && mediaType == IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSR) ||
                        (profle == IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_RW && mediaType == IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DVDPLUSRW)
                        )
                    {
                        isSupported = true;
                        break;
                    }
                }
            }
            catch (COMException e)
            {
                LogError("IMAPI Error: {0} - {1}", e.ErrorCode, e.Message);
            }
            catch { }
            // An exception while reading profiles leaves isSupported false, so it reports
            // NotInCurrentProfile.
            if (!isSupported)
            {
                return MediaReadyResult.NotInCurrentProfile;
            }

            isSupported = false;
            try
            {
                // Each later check starts from false, so a thrown exception counts as unsupported.
                isSupported = discFormatter.IsRecorderSupported(discRecorder);
            }
            catch (COMException e)
            {
                LogError("IMAPI Error: {0} - {1}", e.ErrorCode, e.Message);
            }
            catch { }
            if (!isSupported)
            {
                return MediaReadyResult.RecorderNotSupported;
            }

            isSupported = false;
            try
            {
                isSupported = discFormatter.IsCurrentMediaSupported(discRecorder);
            }
            catch (COMException e)
            {
                LogError("IMAPI Error: {0} - {1}", e.ErrorCode, e.Message);
            }
            catch { }
            if (!isSupported)
            {
                return MediaReadyResult.MediaNotSupported;
            }

            // The blankness test is outside any try, so a COM error here goes to the caller
            // instead of becoming a MediaReadyResult.
            if (!discFormatter.MediaHeuristicallyBlank)
            {
                return MediaReadyResult.NonblankMedia;
            }

            // Some drives and media lie about the blank nature of the media. 
            // So we need to check the remaining blocks left.
            isSupported = false;
            try
            {
                // Free space must be at least 4.7e9 bytes. For example, 2,048 × 2,295,104 =
                // 4,700,372,992 passes, while any shortfall gives UnexpectedCapacity.
                isSupported = GetActualMediaSizeBytes(discRecorder, discFormatter) >= UNIVERSAL_SINGLE_LAYER_DISC_CAPACITY_BYTES;
            }
            catch (COMException e)
            {
                LogError("IMAPI Error: {0} - {1}", e.ErrorCode, e.Message);
            }
            catch { }
            if (!isSupported)
            {
                return MediaReadyResult.UnexpectedCapacity;
            }

            return MediaReadyResult.Ready;
        }

        /// <summary>
        /// When true, image output goes to IsoPath and every drive operation is skipped, except
        /// CloseTray and the parameterless CheckMediaReady.
        /// </summary>
        public bool BurnToIso { get; set; }
        /// <summary>
        /// Used only in ISO mode. It must be non-empty by the time BurnImageToIso runs.
        /// </summary>
        public string IsoPath { get; set; }
        /// <summary>
        /// Write speed rating in "Nx" units. -1 selects the fastest speed the drive reports.
        /// </summary>
        public int MaxWriteSpeed { get; set; } = 16;
        /// <summary>
        /// Applied to the formatter just before each disc write.
        /// </summary>
        public DVDBurnVerificationLevels VerificationLevel { get; set; } = DVDBurnVerificationLevels.Quick;

        public DiscBurnerInfo Drive { get { return drive; } }

        /// <summary>
        /// Each entry is a source path and a destination name, where empty means keep the source
        /// file name. Entries persist across CreateDisc calls because nothing clears the list.
        /// </summary>
        private List<Tuple<string, string>> files = new List<Tuple<string, string>>();
        /// <summary>
        /// Starts unsignalled, so the first WaitOne blocks until ResumeBurn or SkipDisc signals it.
        /// </summary>
        private AutoResetEvent continueBurnEvent = new AutoResetEvent(false);
        protected LogWriter logger = new LogWriterFactory().Create();
        /// <summary>
        /// Fixed at construction. Every drive operation initializes its recorder from this entry's
        /// DeviceId.
        /// </summary>
        private DiscBurnerInfo drive;
        protected IMAPI_MEDIA_PHYSICAL_TYPE lastMediaPhysicalType;
        /// <summary>
        /// Set by SkipDisc and cleared at the start of each WaitForBlankSingleLayerDVD call.
        /// </summary>
        private bool skipNext = false;

        /// <summary>
        /// Releases an IMAPI2 object: a COM object through Marshal, a managed one (as the IMAPI2
        /// stand-in hands out where COM is not available) by disposing it.
        /// </summary>
        private static void ReleaseComObject(object o)
        {
            // Marshal.IsComObject throws on null, which is why every caller tests its reference
            // before calling this.
            if (Marshal.IsComObject(o))
                Marshal.ReleaseComObject(o);
            else
                (o as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Opens the source file read-only with share-deny-none so other processes may keep it
        /// open. The existing file is opened and never created.
        /// </summary>
        private IStream CreateStreamOnFile(string file)
        {
            IStream s = null;
            NativeMethods.SHCreateStreamOnFileEx(file, NativeMethods.STGM.STGM_SHARE_DENY_NONE, NativeMethods.FILE_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL, false, IntPtr.Zero, out s);
            return s;
        }

        /// <summary>
        /// Helper method to fire MediaNotReady events
        /// </summary>
        /// <param name="reason"></param>
        private void OnMediaNotReady(MediaReadyResult reason)
        {
            // Copying the delegate to a local keeps a handler removed on another thread from
            // causing a null call between the test and the invoke.
            EventHandler<MediaNotReadyEventArgs> handler = MediaNotReady;
            if (handler != null)
            {
                handler(this, new MediaNotReadyEventArgs(reason));
            }
        }

        /// <summary>
        /// Helper method to fire MediaReady events
        /// </summary>
        private void OnMediaReady()
        {
            EventHandler<EventArgs> handler = MediaReady;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Carries the MediaReadyResult that explains why the media is not yet usable. The reason
        /// is fixed at construction.
        /// </summary>
        public class MediaNotReadyEventArgs : EventArgs
        {
            public MediaReadyResult Reason { get; private set; }

            public MediaNotReadyEventArgs(MediaReadyResult reason)
            {
                Reason = reason;
            }
        }

        /// <summary>
        /// Returns the drive's write speed ratings in ascending order. It queries hardware only for
        /// a physical drive whose MediaStatus is Ready. Otherwise, or on any exception, it returns
        /// the list built so far, which is empty unless the query completed.
        /// </summary>
        public static IEnumerable<DiscWriterSpeedInfo> GetDiscSupportedBurnerSpeeds(DiscBurnerInfo discBurner)
        {
            List<DiscWriterSpeedInfo> speedList = new List<DiscWriterSpeedInfo>();
            MsftDiscRecorder2 discRecorder = null;
            MsftDiscFormat2Data discFormatter = null;
            try
            {
                if (discBurner != null && !discBurner.IsIsoWriter && discBurner.MediaStatus == MediaReadyResult.Ready)
                {
                    discRecorder = (MsftDiscRecorder2)new MsftDiscRecorder2Class();
                    discRecorder.InitializeDiscRecorder(discBurner.DeviceId);

                    MsftDiscFormat2Data newFormatter = (MsftDiscFormat2Data)new MsftDiscFormat2DataClass();
                    newFormatter.ClientName = CLIENT_NAME;
                    newFormatter.Recorder = discRecorder;
                    discFormatter = newFormatter;
                    // Uses the same conversion as SetWriteSpeed. For example, 5,440 sectors per
                    // second becomes WriteSpeed 8.
                    speedList = ((object[])discFormatter.SupportedWriteSpeeds).Cast<int>()
                        .Select(s => new DiscWriterSpeedInfo() { WriteSpeed = Convert.ToInt32(s / (double)IMAPI_SECTORS_PER_SECOND_AT_1X_DVD) })
                        .OrderBy(s => s.WriteSpeed).ToList();
                }
            }
            catch { }
            finally
            {
                if (discFormatter != null)
                {
                    ReleaseComObject(discFormatter);
                }
                if (discRecorder != null)
                {
                    ReleaseComObject(discRecorder);
                }
            }
            return speedList;
        }
    }
}
