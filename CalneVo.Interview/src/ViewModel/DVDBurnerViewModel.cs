/*
 * Drives burning one recording to optical disc or to an ISO file, and keeps the burn state shown
 * in the UI. BurnToDVDExecute opens the burn dialog. When the dialog finishes, it sends the
 * recording to one of two paths: BurnDataDVD, which builds a data volume from export items, or
 * BurnDVDVideo, which authors a video or spanned disc through DVDCreator4. Both paths share
 * burnJob, burnCanceller, RecordingBeingBurned, IsBurning and BurnOpStatus, so only one burn can
 * run at a time; the resume, skip and cancel commands act on the current burnJob. The burn paths
 * end by calling OnDVDBurnComplete, which records the export status, reports the result and resets
 * the shared state through PostBurnCleanup.
 */
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Properties;
using CalneVo.Interview.Services;
using CalneVo.Interview.Utility;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using ErrorLog;
using System.Collections.Generic;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.VideoExport;
using CalneVo.Interview.Data.Entities.Client.Portable;
using CalneVo.Interview.DataExporters;
using CalneVo.Interview.DVD;
using System.Linq;
using CalneVo.Interview.StreamBufferSrcInfo;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using CalneVo.Interview.AudioExport;
using Leadtools;
using System.Text;

namespace CalneVo.Interview.ViewModel
{
    using System.Windows.Threading;
    using CalneVo.Interview.DVD;
    using static CalneVo.Interview.DVD.DataDiscCreator;

    public class DVDBurnerViewModel : ObservableObject, IDVDBurnerViewModel, IDisposable
    {
        #region static constructor

        /// <summary>
        /// These texts are looked up once, when the class is first initialised, through
        /// GetStringResource. Resource changes made after that point are not picked up.
        /// </summary>
        private static string burnStatusInsertDiscMsg = GetStringResource(StringResourceNames.BurnStatus_InsertDisc);
        private static string burnStatusCheckingMediaMsg = GetStringResource(StringResourceNames.BurnStatus_CheckingMedia);
        private static string burnStatusIdleMsg = GetStringResource(StringResourceNames.BurnStatus_Idle);
        private static string burnStatusWritingMsg = GetStringResource(StringResourceNames.BurnStatus_Writing);
        private static string burnStatusPreparingMsg = GetStringResource(StringResourceNames.BurnStatus_Prepping);

        private static string burnCheckMediaNotBlankMsg = GetStringResource(StringResourceNames.BurnCheck_MediaNotBlank);
        private static string burnCheckNotSingleLayerDVDMsg = GetStringResource(StringResourceNames.BurnCheck_NotSingleLayerDVD);
        private static string burnCheckMediaNotDetectedMsg = GetStringResource(StringResourceNames.BurnCheck_MediaNotDetected);
        private static string burnCheckMediaNotSupportedMsg = GetStringResource(StringResourceNames.BurnCheck_MediaNotSupported);
        private static string burnCheckRecorderNotSupportedMsg = GetStringResource(StringResourceNames.BurnCheck_RecorderNotSupported);
        private static string burnCheckMediaNotInCurrentProfileMsg = GetStringResource(StringResourceNames.BurnCheck_MediaNotInCurrentProfile);
        private static string burnCheckMediaUnexpectedCapacityMsg = GetStringResource(StringResourceNames.BurnCheck_MediaUnexpectedCapacity);
        private static string burnCheckMediaUnexpectedTypeMsg = GetStringResource(StringResourceNames.BurnCheck_MediaUnexpectedType);
        private static string burnCheckDlgTitle = GetStringResource(StringResourceNames.BurnCheck_DlgTitle);
        #endregion

        #region StringResourceNames enum

        /// <summary>
        /// Each member name is used as a resource key through ToString(), so a name must match its
        /// resource key exactly. A misspelt or renamed member finds no resource and falls back to
        /// the not-found text built by GetStringResource.
        /// </summary>
        private enum StringResourceNames
        {
            errorDialogTitle,
            exceptionDialogTitle,
            infoDialogTitle,
            BurnStatus_InsertDisc,
            BurnStatus_CheckingMedia,
            BurnStatus_Idle,
            BurnStatus_Writing,
            BurnStatus_Prepping,
            BurnCheck_MediaNotBlank,
            BurnCheck_NotSingleLayerDVD,
            BurnCheck_MediaNotDetected,
            BurnCheck_MediaNotSupported,
            BurnCheck_RecorderNotSupported,
            BurnCheck_MediaNotInCurrentProfile,
            BurnCheck_MediaUnexpectedCapacity,
            BurnCheck_MediaUnexpectedType,
            BurnCheck_DlgTitle,
            DVD_WriteComplete,
            DVD_Cancelled,
            DVD_GeneralError,
            DVD_FileTooLargeForMedia,
            DVD_DiscCounterFormat,
            UnhandleExceptionMsgFormat
        }
        #endregion

        /// <summary>
        /// Used only by the authored and spanned path; BurnDVDVideo clears it and then replaces it
        /// on each run.
        /// </summary>
        private IAuthoredDVDCreator2 dvdCreator;
        /// <summary>
        /// The job of the burn now running. The cancel, resume and skip commands forward to it, and
        /// cancellation callbacks read it when the token fires. PostBurnCleanup sets it back to
        /// null.
        /// </summary>
        private DVDBurnJob burnJob;

        private ErrorLogger errorLog = ErrorLogger.GetLogger();

        /// <summary>
        /// Starts true and is set to false by PostBurnCleanup once any burn ends.
        /// </summary>
        private bool isFirstDVD = true;

        /// <summary>
        /// Public field behind RecordingBeingBurned. UpdateRecordingBeingBurned writes it directly,
        /// which skips the IsBurning bookkeeping done by the property setter.
        /// </summary>
        public RecordingViewModel recordingBeingBurned;

        private int burnProgress = 0;

        private bool isBurning = false;

        private Dispatcher uiDispatcher;

        /// <summary>
        /// Starts as a literal; after a burn ends, PostBurnCleanup sets it to the resource text for
        /// idle.
        /// </summary>
        private string burnStatus = "Idle";

        private bool canSkip = false;

        private MainWindowViewModel mainVM;

        /// <summary>
        /// Created fresh for each burn and also handed to the recording as its OperationCanceller.
        /// Cancelling from either side therefore stops the same job. Null while no burn is running.
        /// </summary>
        private System.Threading.CancellationTokenSource burnCanceller = null;

        private BurnOpState burnOpStatus;

        private string discCounterString;

        private IDialogService dialogService;
        private IToastNotificationService toastService;

        /// <summary>
        /// Leaves mainVM, the dialog and toast services and the dispatcher null, so burn operations
        /// can't run on an instance made this way.
        /// </summary>
        public DVDBurnerViewModel() { }

        /// <summary>
        /// The dispatcher is captured here so that progress and media events raised on worker
        /// threads can be marshalled back to the UI thread. The DVD options are read from settings
        /// once; only Fill4GB can be changed afterwards.
        /// </summary>
        public DVDBurnerViewModel(MainWindowViewModel mainVM, IDialogService dialogService, IToastNotificationService toastService)
        {
            this.mainVM = mainVM;
            this.dialogService = dialogService;
            this.toastService = toastService;

            uiDispatcher = Application.Current.Dispatcher;

            Settings settings = Settings.Default;
            Fill4GB = settings.DVDFill4GB;
            MaxWriteSpeed = settings.DVDMaxWriteSpeed;
            DVDVideoBurningEnabled = settings.DVDEnableDVDVideoBurning;
        }

        public bool Fill4GB { get; set; }

        public int MaxWriteSpeed { get; private set; }

        public bool DVDVideoBurningEnabled { get; private set; }

        public long MinimumAvailableRecordingMinutes { get; private set; }

        /// <summary>
        /// Holds at most one recording flagged as burning: the setter clears IsBurning on the old
        /// recording before flagging the new one. Setting it to null only clears the old flag. Any
        /// exception is logged and not rethrown.
        /// </summary>
        public RecordingViewModel RecordingBeingBurned
        {
            get { return recordingBeingBurned;} 
            set 
            { 
                try 
                { 
                    if (recordingBeingBurned != null)
                        recordingBeingBurned.IsBurning = false; 
                    
                    recordingBeingBurned = value; 
                    
                    if (recordingBeingBurned != null)
                        recordingBeingBurned.IsBurning = true; 
                    
                    RaisePropertyChanged(() => RecordingBeingBurned); 
                } 
                catch (Exception ex) { errorLog.WriteException(ex); } 
            } 
        }

        /// <summary>
        /// Each new value is copied to the burning recording's OperationProgress, so the
        /// recording's own view shows the same percentage.
        /// </summary>
        public int BurnProgress
        {
            get { return burnProgress; }
            set 
            {
                burnProgress = value;

                if(RecordingBeingBurned != null)
                    RecordingBeingBurned.OperationProgress = burnProgress;
             
                RaisePropertyChanged(() => BurnProgress); 
            }
        }

        public string BurnStatus
        {
            get { return burnStatus; }
            set { burnStatus = value; RaisePropertyChanged(() => BurnStatus); }
        }

        public bool IsBurning
        {
            get { return isBurning; }
            set { isBurning = value; RaisePropertyChanged(() => IsBurning); }
        }

        public bool CanSkip
        {
            get { return canSkip; }
            set { canSkip = value; RaisePropertyChanged(() => CanSkip); }
        }

        /// <summary>
        /// Commands depend on this state, so every change also asks WPF to re-query CanExecute.
        /// </summary>
        public BurnOpState BurnOpStatus 
        { 
            get { return burnOpStatus; }
            set 
            { 
                burnOpStatus = value; 
                RaisePropertyChanged(() => BurnOpStatus); 
                RefreshCommands(); 
            }
        }

        public string DiscCounterString
        {
            get { return discCounterString; }
            set { discCounterString = value; RaisePropertyChanged(() => DiscCounterString); }
        }

        public bool IsFirstDVD 
        { 
            get { return isFirstDVD; }
            set { isFirstDVD = value; RaisePropertyChanged(() => IsFirstDVD); } 
        }

        /// <summary>
        /// Each read builds a new RelayCommand; whether the button is enabled comes from
        /// CanBurnToDVDExecute for the recording passed as the parameter.
        /// </summary>
        public ICommand BurnRecordingToDVDCommand
        {
            get
            {
                return new RelayCommand<RecordingViewModel>(
                    BurnToDVDExecute, CanBurnToDVDExecute);
            }
        }

        public ICommand ResumeBurnDVDCommand
        {
            get
            {
                return new RelayCommand(
                    ResumeBurnDVDExecute, CanBurnDVDExecute);
            }
        }

        /// <summary>
        /// Replaces the recording and raises the change without clearing or setting IsBurning on
        /// either recording, unlike the property setter.
        /// </summary>
        public void UpdateRecordingBeingBurned(RecordingViewModel rvm)
        {
            recordingBeingBurned = rvm;
            RaisePropertyChanged(() => RecordingBeingBurned);
        }

        public ICommand CancelBurnDVDCommand
        {
            get
            {
                return new RelayCommand(
                    CancelBurnDVDExecute, CanCancelBurnDVDExecute);
            }
        }

        public ICommand SkipDiscDVDCommand
        {
            get
            {
                return new RelayCommand(
                    SkipDiscDVDExecute, CanSkipDiscDVDExecute);
            }
        }

        /// <summary>
        /// Returns false when the popup is open. Any exception also gives false, so a failed check
        /// during requery disables the button instead of throwing.
        /// </summary>
        private bool CanBurnToDVDExecute(RecordingViewModel recording)
        {
            try
            {
                return CanBurn(recording) && !mainVM.IsPopupShowing();
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// A recording is blocked while another burn runs or is being cancelled. It is also blocked
        /// when the recording is null, not burnable, or busy preparing an upload, uploading or
        /// exporting. Example: with IsBurning false and the recording idle and burnable, the result
        /// stays true.
        /// </summary>
        private bool CanBurn(RecordingViewModel recording)
        {
            bool result = true;


            if (IsBurning || BurnOpStatus == BurnOpState.Cancelling
                || recording == null || !recording.IsBurnable
                || recording.IsPreparingUpload || recording.IsUploading || recording.IsExporting)
                result = false;

            return result;
        }

        /// <summary>
        /// Resume is only offered while the job waits for a disc (Waiting).
        /// </summary>
        private bool CanBurnDVDExecute()
        {
            return BurnOpStatus == BurnOpState.Waiting;
        }

        private bool CanCancelBurn()
        {
            return IsBurning && BurnOpStatus != BurnOpState.Cancelling;
        }

        private bool CanCancelBurnDVDExecute()
        {
            return IsBurning && BurnOpStatus != BurnOpState.Cancelling;
        }

        /// <summary>
        /// CanSkip comes from the authoring status in OnDVDBurnProgress; data burns set it to
        /// false, so skipping is never offered for them.
        /// </summary>
        private bool CanSkipDiscDVDExecute()
        {
            return CanSkip && IsBurning && BurnOpStatus != BurnOpState.Cancelling;
        }

        /// <summary>
        /// Fills the burn dialog from the recording's capabilities and subscribes to its
        /// completion, then shows it. The burn itself starts only from the DialogComplete handler.
        /// </summary>
        private void BurnToDVDExecute(RecordingViewModel recording)
        {
            try
            {
                // Native recordings burn their VideoFile; other recordings burn OriginalRecording.
                var videoFile = recording.RecordingType == RecordingType.Native ? recording.VideoFile : recording.OriginalRecording;
                var isVOBFormat = Path.GetExtension(videoFile).Equals(".vob", StringComparison.CurrentCultureIgnoreCase);

                // NativeExportExtension shows the source's extension, upper case and without its
                // dot, in brackets: a source ending ".mp4" gives "(MP4)". Authored DVD is offered
                // only when the recording allows it and DVD-Video burning is enabled in settings.
                DVDBurnDialogViewModel dlgVM = new DVDBurnDialogViewModel()
                {
                    IsRemotePlayable = recording.IsRemotePlayable,
                    IsRemuxable = recording.IsRemuxable,
                    CanExportLargeConversion = recording.CanExportLargeConversion,
                    CanExportLargeMP4 = recording.CanExportLargeMP4,
                    CanExportSpannedDvd = true,
                    SupportedSpannedDVDOptions = GetSpannedDVDOptions(recording),
                    CanExportAuthoredDvd = recording.CanExportAuthoredDvd && DVDVideoBurningEnabled,
                    AuthoredDvdDesc = (recording.RecordingType == RecordingType.Native) ? "Original quality DVD-Video disc" : "DVD-Video disc",
                    NativeExportExtension = $"({Path.GetExtension(videoFile).Replace(".", "").ToUpper()})",
                    CompatibleExportExtension = "(" + GetCompatibleExportExtension(recording) + ")",
                    SelectedSpannedDVDFormat = GetDefaultSpannedDVDFormat(recording)
                };

                // The handler is async void, so a failure inside it can't reach the caller; the
                // catch below logs it and, if needed, ends the burn itself.
                dlgVM.DialogComplete += new EventHandler<EventArgs>(async (o, e) =>
                {
                    // The popup is hidden before anything else, so a cancelled dialog also closes
                    // it, and returns without touching burn state.
                    mainVM.HidePopup();

                    if (dlgVM.IsCancelled == true)
                    { return; }

                    try
                    {
                        // Authored and data types have their own paths; any other choice is
                        // treated as a spanned DVD.
                        if (dlgVM.DVDType == DVDBurnDialogViewModel.DVDTypes.AuthoredDVD)
                        {
                            await BurnDVDVideo(recording, dlgVM);
                        }
                        else if (dlgVM.DVDType == DVDBurnDialogViewModel.DVDTypes.DataDVD)
                        {
                            await BurnDataDVD(recording, dlgVM);
                        }
                        else
                        {
                            await BurnSpannedDVD(recording, dlgVM);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure before the burn's own try (creating the export, a remote
                        // source, no writer) ends the burn as failed, so the burner is released;
                        // one after it has already been reported and cleaned up.
                        errorLog.WriteException(ex);
                        if (IsBurning)
                            await OnDVDBurnError(ex.Message);
                    }
                });

                // Shown only after DialogComplete is subscribed, so the handler is already
                // attached whenever the dialog finishes.
                mainVM.ShowPopup(MainWindowViewModel.PopupDialogState.DVDBurnDialog, dlgVM);
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        /// <summary>
        /// The spanned format chosen before the user picks one: MP4 for native recordings, MOV for
        /// all others.
        /// </summary>
        private static DVDBurnDialogViewModel.SpannedDVDOptionFlags GetDefaultSpannedDVDFormat(RecordingViewModel recording)
        {
            return (recording.RecordingType == RecordingType.Native) ? DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMP4 : DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMOV;
        }

        /// <summary>
        /// Builds the set of spanned formats as flags. Native recordings get MP4 only. Other
        /// recordings add MOV, and MKV too when VideoFile ends in .mkv or .vob. Example: a
        /// non-native ".VOB" file gives MP4|MOV|MKV.
        /// </summary>
        private static DVDBurnDialogViewModel.SpannedDVDOptionFlags GetSpannedDVDOptions(RecordingViewModel recording)
        {
            DVDBurnDialogViewModel.SpannedDVDOptionFlags supportedSpannedDVDOptions = DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMP4;
            if (recording.RecordingType != RecordingType.Native)
            {
                supportedSpannedDVDOptions = supportedSpannedDVDOptions | DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMOV;
                string ext = Path.GetExtension(recording.VideoFile).ToLower();
                if (ext == ".mkv" || ext == ".vob")
                    supportedSpannedDVDOptions |= DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMKV;
            }

            return supportedSpannedDVDOptions;
        }

        private static string GetCompatibleExportExtension(RecordingViewModel recording)
        {
            // Reading .Result blocks the calling thread until the CanExportOriginalMPG task
            // completes. A native recording shows MPG when that task returns true and MOV
            // otherwise; every other recording shows MOV.
            return (recording.RecordingType == RecordingType.Native) ? (recording.CanExportOriginalMPG.Result ? "MPG" : "MOV") : "MOV";
        }

        /// <summary>
        /// Spanned discs go through the same authoring path; BurnDVDVideo uses the dialog's DVDType
        /// and SelectedSpannedDVDFormat to pick the spanned format.
        /// </summary>
        private async Task BurnSpannedDVD(RecordingViewModel recording, DVDBurnDialogViewModel dlgVM)
        {
            await BurnDVDVideo(recording, dlgVM);
        }

        private void ResumeBurnDVDExecute()
        {
            try
            {
                // The state is checked again here, because it can change between the CanExecute
                // query and the click.
                if (IsBurning && BurnOpStatus == BurnOpState.Waiting)
                {
                    ResumeBurn();
                }
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        private void SkipDiscDVDExecute()
        {
            try
            {
                if (IsBurning)
                {
                    SkipDisc();
                   
                }
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        private void CancelBurnDVDExecute()
        {
            try
            {
                if (IsBurning)
                {
                    CancelBurn();
                }
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        /// <summary>
        /// Shows a warning box explaining why the inserted media can't be used. Ready, blank
        /// single-layer and the transient NotReady state return without a dialog. Any result not
        /// listed falls back to the unexpected-type message.
        /// </summary>
        private void ShowMediaNotReadyReason(MediaReadyResult r)
        {
            string alertMsg = "";

            switch (r)
            {
                case MediaReadyResult.BlankSingleLayerDVD:
                case MediaReadyResult.NotReady:
                case MediaReadyResult.Ready:
                    return;
                case MediaReadyResult.MediaNotBlank:
                    alertMsg = burnCheckMediaNotBlankMsg;
                    break;
                case MediaReadyResult.MediaNotDVD:
                    alertMsg = burnCheckNotSingleLayerDVDMsg;
                    break;
                case MediaReadyResult.MediaNotDetected:
                    alertMsg = burnCheckMediaNotDetectedMsg;
                    break;
                case MediaReadyResult.MediaNotSupported:
                    alertMsg = burnCheckMediaNotSupportedMsg;
                    break;
                case MediaReadyResult.RecorderNotSupported:
                    alertMsg = burnCheckRecorderNotSupportedMsg;
                    break;
                case MediaReadyResult.MediaNotInCurrentProfile:
                    alertMsg = burnCheckMediaNotInCurrentProfileMsg;
                    break;
                case MediaReadyResult.MediaUnexpectedCapacity:
                    alertMsg = burnCheckMediaUnexpectedCapacityMsg;
                    break;
                default:
                    alertMsg = burnCheckMediaUnexpectedTypeMsg;
                    break;
            }

            // ShowMessageBox is given the OK button, the warning icon and OK as default result.
            dialogService.ShowMessageBox(
                alertMsg,
                burnCheckDlgTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation,
                MessageBoxResult.OK);
        }

        /// <summary>
        /// Burns the selected export items as plain files, either to a disc or to an ISO file. It
        /// runs in this order: check size, choose the target, wait for blank media, create the
        /// export, build a temporary volume, write it, eject, delete the temp folder. Then it
        /// reports the result. Cancellation anywhere ends as Cancelled; any other exception is
        /// logged and reported as an error.
        /// </summary>
        private async Task BurnDataDVD(RecordingViewModel recording, DVDBurnDialogViewModel burnDlgVM)
        {
            // The same source is stored on the recording and in burnCanceller, so a cancel from
            // the recording's side is seen by every step here.
            recording.OperationCanceller = burnCanceller = new System.Threading.CancellationTokenSource();
            // The callback reads burnJob when the token fires, so it reaches whichever job is
            // current at that moment.
            recording.OperationCanceller.Token.Register(() =>
            {
                burnJob.CancelBurn();
            });

            try
            {

                // Data burns always produce one disc, so the counter is formatted with 1 and 1.
                DiscCounterString = string.Format(GetStringResource(StringResourceNames.DVD_DiscCounterFormat), 1, 1);

                RecordingBeingBurned = recording;
                RecordingBeingBurned.IsBurning = true;
                IsBurning = true;
                // Data burns have no discs to skip, so the skip command stays off.
                CanSkip = false;

                DiscBurnerInfo writerInfo = burnDlgVM.SelectedWriter.BurnerInfo;
                // Thrown inside the try, so it is logged and reported through OnDVDBurnError like
                // any other failure.
                if (writerInfo == null)
                {
                    throw new Exception("No optical media burner found!");
                }

                var discCreator = new DataDiscCreator(writerInfo);

                discCreator.BurnToIso = writerInfo.IsIsoWriter;

                // The size is the source recording file only. The report files and converted files
                // chosen in the dialog are not counted.
                var volSize = CalculateVolumeSize(recording, burnDlgVM);

                FileInfo recordingFile = new FileInfo(RecordingBeingBurned.RecordingType == RecordingType.Native ? RecordingBeingBurned.VideoFile : RecordingBeingBurned.OriginalRecording);

                // The size check applies only when the native recording is among the chosen items.
                // Example: a 5,000,000,000-byte file against a target of about 4,700,000,000 bytes
                // fails here, before any export or media wait.
                if (volSize > discCreator.GetTargetMediaSizeBytes() && burnDlgVM.ExportOptionsNativeRecording)
                {
                    string alertMsg = GetStringResource(StringResourceNames.DVD_FileTooLargeForMedia);

                    await OnDVDBurnError(alertMsg);
                    // OnDVDBurnError has already reported the failure and cleaned up; returning
                    // skips the final report at the end of the try.
                    return;
                }

                if (discCreator.BurnToIso)
                {
                    // The default ISO name is the export base name with .iso; only the file name
                    // part goes to the save dialog as a suggestion.
                    string file = Path.ChangeExtension(CreateExportedFileBaseName(recording, Path.GetTempPath()), ".iso");
                    file = Path.GetFileName(file);
                    discCreator.IsoPath = await dialogService.ShowFileSaveDialogAsync("Create ISO file", file);
                    // An empty path means the save dialog was dismissed, which ends the burn as
                    // Cancelled.
                    if (string.IsNullOrEmpty(discCreator.IsoPath))
                    {
                        await OnDVDBurnComplete(DVDResultCode.Cancelled);
                        return;
                    }
                    errorLog.WriteInfoMessage(string.Format("Burning Data ISO from recording: {0} to {1}", recording.RecordingID, discCreator.IsoPath));
                }
                else
                {
                    errorLog.WriteInfoMessage(string.Format("Burning Data DVD from recording: {0} to {1}", recording.RecordingID, discCreator.Drive.VolumePath));
                    discCreator.MaxWriteSpeed = burnDlgVM.SelectedWriteSpeed.WriteSpeed;
                }

                // Wraps the creator and the shared canceller, so the cancel, resume and skip
                // commands reach this burn.
                burnJob = new DataDVDBurnJob(discCreator, burnCanceller);

                // Raised while waiting for media. NotReady means the drive is still checking;
                // every other reason means the user must change the disc. ShowMediaNotReadyReason
                // shows no dialog for NotReady, so only the unusable cases open a message box.
                discCreator.MediaNotReady += (o, e) =>
                {
                    uiDispatcher.BeginInvoke(new Action(() =>
                    {
                        if (e.Reason == MediaReadyResult.NotReady)
                        {
                            BurnOpStatus = BurnOpState.Checking;
                            BurnStatus = burnStatusCheckingMediaMsg;
                        }
                        else
                        {
                            BurnOpStatus = BurnOpState.Waiting;
                            BurnStatus = burnStatusInsertDiscMsg;
                        }

                        ShowMediaNotReadyReason(e.Reason);
                    }));
                };

                // ISO output needs no media, so the check is skipped. For a drive, the wait for a
                // blank single-layer DVD blocks, so it runs on the thread pool and stops when the
                // token is cancelled.
                bool media_check = discCreator.BurnToIso ? true : 
                    await Task.Run(() => discCreator.WaitForBlankSingleLayerDVD(burnCanceller.Token, true));

                bool proceed = media_check;

                // Turns a cancel during the media wait into OperationCanceledException, which the
                // outer catch reports as Cancelled.
                if (burnCanceller != null && burnCanceller.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                BurnOpStatus = BurnOpState.Running;

                if (proceed)
                {
                    // The export items are given target paths under the drive's VolumePath.
                    // Storing the export on the recording lets OnDVDBurnComplete update its status
                    // later.
                    Export export = await mainVM.CreateExportAsync(RecordingBeingBurned,
                        ExportMediaType.Data,
                        GetExportItems(recording, burnDlgVM, discCreator.Drive.VolumePath));

                    recording.Export = export;

                    var progress = new Progress<DataDiscCreatorProgressArgs>();

                    // Updates are posted to the UI thread. The phase is compared with the current
                    // status before the status is replaced, so a phase is logged each time it
                    // differs from the text on screen. An empty phase keeps the current text.
                    progress.ProgressChanged += (o, e) =>
                    {
                        uiDispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!BurnStatus.Equals(e.Phase, StringComparison.CurrentCultureIgnoreCase))
                            {
                                errorLog.WriteInfoMessage("Burning phase: " + e.Phase);
                            }

                            // Progress that arrives after cleanup has set IsBurning to false is
                            // dropped, so it can't overwrite the reset state.
                            if (IsBurning)
                            {
                                BurnProgress = e.ProgressPercentage;
                                BurnStatus = e.Phase == string.Empty ? BurnStatus : e.Phase;
                            }
                        }));
                    };

                    BurnStatus = burnStatusPreparingMsg;
                    

                    // Returns the temporary folder holding files made during preparation.
                    // Cancellation inside the per-item steps is swallowed there and shows up only
                    // as the canceller's flag, which is checked next.
                    string volumeTmpPath = await CreateVolume(recording.Export, recording, discCreator, burnDlgVM, progress);

                    if (!burnCanceller.IsCancellationRequested)
                    {       
                        BurnStatus = burnStatusWritingMsg;
                        bool ejectDisc = true;
                        try
                        {
                            await Task.Run(() =>
                            {
                                // Writing blocks, so it runs on the thread pool; the token lets
                                // the creator stop part way.
                                discCreator.CreateDisc(progress, burnCanceller.Token);
                            });
                            Toastify(StringResourceNames.DVD_WriteComplete);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (DataDiscCreatorTooMuchDataException tmde)
                        {
                            // Too much data to fit: the disc is not ejected. The canceller is
                            // flagged, the error is reported (which also cleans up), and the
                            // method returns so no second result is reported.
                            ejectDisc = false;
                            burnCanceller.Cancel();
                            await OnDVDBurnError(tmde.Message);
                            return;
                        }
                        
                        if (ejectDisc)
                        {
                            await Task.Run(() => discCreator.EjectDisc());
                        }
                    }
                    // Deleting the temporary folder is best effort; any failure is ignored so it
                    // can't change the burn's outcome.
                    try
                    {
                        Directory.Delete(volumeTmpPath, true);
                    }
                    catch
                    { }
                }

                // The final result comes from the cancel flag. A cancel that was swallowed in
                // preparation or writing is still reported as Cancelled here.
                await OnDVDBurnComplete((burnCanceller.IsCancellationRequested) ? DVDResultCode.Cancelled : DVDResultCode.Success);
            }
            catch (OperationCanceledException oc)
            {
                await OnDVDBurnComplete(DVDResultCode.Cancelled);
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
                await OnDVDBurnError(e.Message);
            }
            finally
            {
                // Runs on every exit, including after OnDVDBurnComplete has already disposed the
                // source through PostBurnCleanup.
                recording.OperationCanceller = burnCanceller = null;
            }
        }

        /// <summary>
        /// Turns the dialog's export option flags into export items, checked in a fixed order. Each
        /// target is the base name from CreateExportedFileBaseName with a type-specific suffix.
        /// Example: only HTMLReport and WAVFile selected gives two items, ending ".HTML" and
        /// ".WAV".
        /// </summary>
        private TrackableEntities.Client.ChangeTrackingCollection<CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem> GetExportItems(RecordingViewModel recording, DVDBurnDialogViewModel burnDlgVM, string targetDir)
        {
            int recordingID = recording.RecordingID;
            var items = new TrackableEntities.Client.ChangeTrackingCollection<CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem>();

            string basename = CreateExportedFileBaseName(recording, targetDir);

            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.NativeRecording) != 0)
            {
                // Native recordings keep their own extension in upper case.
                string ext = "";
                if (recording.RecordingType == RecordingType.Native)
                {
                    ext = Path.GetExtension(recording.VideoFile).ToUpper();
                }
                else
                {
                    // if we are changing a remotely recorded file to a dvd video
                    // the ones that are AVC will have the mp4 extension
                    // while the ones that are DIVX will have .mkv extension
                    ext = Path.GetExtension(recording.VideoFile).Equals(".vob", StringComparison.InvariantCultureIgnoreCase) ? ".MKV" : ".MP4";
                }

                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.OriginalRecording,
                    Target = basename + ext
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.HTMLReport) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.HTMLReport,
                    Target = basename + ".HTML"
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.CSVReport) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.CSVBookmarkReport,
                    Target = basename + ".CSV"
                });
            }
            // A compatible copy targets .MPG for native recordings and .MOV for all others.
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.CompatibleRecording) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.StandardMediaRecording,
                    Target = basename + (recording.RecordingType == RecordingType.Native ? ".MPG" : ".MOV"),
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.LargeConversion) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.MOVLargeRecording,
                    Target = basename + ".MOV",
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.LargeMP4) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.MP4LargeRecording,
                    Target = basename + ".MP4",
                });
            }
            // Both VOD items share the base name and are told apart by their suffixes ".audio.TS"
            // and ".TS".
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.VodAudio) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.VodAudio,
                    Target = basename + ".audio.TS"
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.VodVideo) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.VodVideo,
                    Target = basename + ".TS"
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.SmallerRecording) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.SmallerRecording,
                    Target = basename + ".small.MOV",
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.WAVFile) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.WAVFile,
                    Target = basename + ".WAV",
                });
            }
            if ((burnDlgVM.ExportOptions & DVDBurnDialogViewModel.ExportOptionFlags.WMAFile) != 0)
            {
                items.Add(new CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem()
                {
                    ExportFileType = ExportFileType.WMAFile,
                    Target = basename + ".WMA",
                });
            }
            return items;
        }

        /// <summary>
        /// Makes a new temporary folder named by a GUID in braces, then adds each export item in
        /// the export's order, awaiting each before the next. Original and VOD items are added
        /// straight from their source path. Reports, converted video and audio are first written
        /// into the folder. An unknown item type throws and ends the burn as an error.
        /// </summary>
        private async Task<string> CreateVolume(Export export, RecordingViewModel recording, DataDiscCreator discCreator, DVDBurnDialogViewModel burnDlgVM, IProgress<DataDiscCreatorProgressArgs> progress)
        {

            string tmpDir = Path.Combine(Path.GetTempPath(), string.Format("{{{0}}}", Guid.NewGuid().ToString()));
            Directory.CreateDirectory(tmpDir);

            foreach (var item in export.ExportItems)
            {
                switch (item.ExportFileType)
                {
                    case ExportFileType.OriginalRecording:
                    case ExportFileType.VodVideo:
                    case ExportFileType.VodAudio:
                        await AddOriginalToVolume(recording, discCreator, item, tmpDir);
                        break;
                    case ExportFileType.HTMLReport:
                        await AddHTMLReportToVolume(recording, discCreator, item, burnDlgVM, tmpDir);
                        break;
                    case ExportFileType.CSVBookmarkReport:
                        await AddCSVReportToVolume(recording, discCreator, item, tmpDir);
                        break;
                    case ExportFileType.StandardMediaRecording:
                    case ExportFileType.SmallerRecording:
                    case ExportFileType.MOVLargeRecording:
                    case ExportFileType.MP4LargeRecording:
                        await AddConvertedVideoFileToVolumeAsync(recording, discCreator, item, tmpDir, progress);
                        break;
                    case ExportFileType.WAVFile:
                    case ExportFileType.WMAFile:
                        await AddAudioFileToVolumeAsync(recording, discCreator, item, tmpDir, progress);
                        break;
                    default:
                        throw new Exception("Export file type not supported:" + item.ExportFileType.ToString());
                }
            }
            return tmpDir;
        }

        /// <summary>
        /// Converts the recording's audio to WAV or WMA in the temporary folder, then adds the
        /// result to the disc. Conversion progress is reported as the burn's progress, with the
        /// phase showing the target extension, for example "Preparing content (.wav)".
        /// </summary>
        private async Task AddAudioFileToVolumeAsync(RecordingViewModel recording, 
            DataDiscCreator discCreator, 
            CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem item, 
            string tmpDir,
            IProgress<DataDiscCreatorProgressArgs> burnProgress)
        {
            var targetFilename = Path.Combine(tmpDir, Path.GetFileName(item.Target));

            var progress = new Progress<int>((pctComplete) =>
            {
                burnProgress.Report(new DataDiscCreatorProgressArgs() { ProgressPercentage = pctComplete, Phase = "Preparing content (" + Path.GetExtension(targetFilename).ToLower() + ")" }); ;
            });

            IAudioExporter exporter = 
                item.ExportFileType == ExportFileType.WAVFile ? 
                    new WAVAudioExporter(Settings.Default.CreateFFMpegReports) as IAudioExporter : 
                    new WMAAudioExporter2(errorLog, Settings.Default.CreateFFMpegReports);

            try
            {
                var targetPath = Path.Combine(discCreator.Drive.VolumePath, Path.GetFileName(targetFilename));

                // DownloadURI is taken as a URI and only its local path is used, so the item must
                // point to a local file.
                string fileToExport = new Uri(item.DownloadURI).LocalPath;

                var audioInfo = await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(fileToExport, default, errorLog);
                // The exporter is told whether the source audio is LPCM, as reported by the stream
                // info probe.
                bool hasLPCM = audioInfo.encoding == AudioEncoding.LPCM;

                // The conversion runs on the thread pool and watches the shared burn token.
                await Task.Run(() => exporter.ExportAudio(hasLPCM, fileToExport, targetFilename, burnCanceller.Token, progress));
               
                errorLog.WriteInfoMessage(string.Format("Adding file to image: {0}", Path.GetFileName(targetFilename)));
                discCreator.AddFile(targetFilename);
            }
            catch (OperationCanceledException)
            {
                // A cancel is swallowed, so no file is added and the volume loop carries on. The
                // burn then sees the canceller's flag and skips writing.
                return;
            }
            catch (AudioExporterException aex)
            {
                errorLog.WriteException(aex);
                throw;
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
                throw;
            }
        }

        /// <summary>
        /// Builds "Interview &lt;RecordingID&gt; (&lt;local recorded time&gt;)" under the given
        /// folder. The time uses the sortable "s" format (yyyy-MM-ddTHH:mm:ss) with its colons
        /// removed, since ':' can't appear in a Windows file name. With an empty folder, the bare
        /// name is returned.
        /// </summary>
        private static string CreateExportedFileBaseName(RecordingViewModel recording, string tmpDir)
        {
            return Path.Combine(
                        tmpDir,
                        "Interview " + recording.RecordingID.ToString() + " (" + recording.DateRecordedLocal.ToString("s").Replace(":","") + ")");
        }

        /// <summary>
        /// Picks the video exporter for an export type. A standard copy is MPG for native
        /// recordings and MOV otherwise. Large MOV needs CanExportLargeConversion and throws
        /// without it. Large MP4 uses the MOV exporter in MP4 mode. The smaller copy takes its bit
        /// rate, profile, level, CRF, scale, buffer and audio settings from application settings.
        /// Other types return null; CreateVolume only calls this for the four handled types.
        /// </summary>
        private IVideoExporter CreateVideoExporter(RecordingViewModel recording, Data.Entities.Client.Portable.Models.ExportFileType fileType)
        {
            IVideoExporter exporter = null;
            if (fileType == ExportFileType.StandardMediaRecording)
            {
                if (recording.RecordingType  == RecordingType.Native)
                {
                    exporter = new MPGVideoExporter(errorLog, Settings.Default.CreateFFMpegReports);
                }
                else
                {
                    exporter = new MOVVideoExporter(MOVExportMode.Standard, errorLog, Settings.Default.CreateFFMpegReports);
                }
            }
            else if (fileType == ExportFileType.MOVLargeRecording)
            {
                if (recording.CanExportLargeConversion)
                {
                    exporter = new MOVVideoExporter(MOVExportMode.Large, errorLog, Settings.Default.CreateFFMpegReports);
                }
                else
                {
                    throw new System.Exception("Large conversion file export not available for this video");
                }
            }
            else if (fileType == ExportFileType.MP4LargeRecording)
            {
                exporter = new MOVVideoExporter(MOVExportMode.MP4, errorLog, Settings.Default.CreateFFMpegReports);
            }
            else if (fileType == ExportFileType.SmallerRecording)
            {
                Settings settings = Settings.Default;
                exporter = new MOVVideoExporter(errorLog, settings.CreateFFMpegReports,
                                                                       (int)settings.ExportVideoBitRate,
                                                                       settings.ExportVideoProfile,
                                                                       settings.ExportVideoLevel,
                                                                       (int)settings.ExportVideoTargetCRF,
                                                                       settings.ExportVideoScaleFactor,
                                                                       (int)settings.ExportVideoBufferFactor,
                                                                       (int)settings.ExportAudioBitRate,
                                                                       (int)settings.ExportAudioChannels);
            }
            return exporter;
        }

        /// <summary>
        /// Converts the source to the target format in the temporary folder, validates the output,
        /// and adds it to the disc only if validation passes. A file that fails validation is
        /// silently left off the disc. The exporter is disposed when the step ends.
        /// </summary>
        private async Task AddConvertedVideoFileToVolumeAsync(RecordingViewModel recording, 
            DataDiscCreator discCreator, 
            CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem item, 
            string tmpDir,
            IProgress<DataDiscCreatorProgressArgs> burnProgress)
        {
            var targetFilename = Path.Combine(tmpDir, Path.GetFileName(item.Target));

            string filename = new Uri(item.DownloadURI).LocalPath;

            using (var exporter = CreateVideoExporter(recording, item.ExportFileType))
            {
                try
                {
                    var progress = new Progress<int>((pctComplete) =>
                    {
                        burnProgress.Report(new DataDiscCreatorProgressArgs() { ProgressPercentage = pctComplete, Phase = "Preparing content (" + Path.GetExtension(targetFilename).ToLower() + ")" }); ;
                    });

                    // A null Duration counts as 0, and the value is divided by 10000 before being
                    // passed to the exporter; for example 600000000 becomes 60000.
                    double elapsed = (recording.Duration ?? 0)/10000d;
                    
                    await exporter.ExportVideoAsync(filename, targetFilename, true, elapsed, burnCanceller.Token, progress);
                    if (await exporter.ValidateExportAsync(targetFilename, burnCanceller.Token, progress))
                    {
                        errorLog.WriteInfoMessage(string.Format("Adding file to image: {0}", Path.GetFileName(targetFilename)));
                        discCreator.AddFile(targetFilename);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancel returns quietly; the burn later reads the cancel flag and ends as
                    // Cancelled.
                    return;
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes the bookmark list as ASCII CSV into the temporary folder on the thread pool,
        /// replacing any file of that name, then adds it to the disc. The using block closes and
        /// flushes the file before it is added.
        /// </summary>
        private async Task AddCSVReportToVolume(RecordingViewModel recording, 
            DataDiscCreator discCreator, 
            CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem item, 
            string tmpDir)
        {
            await Task.Run(() =>
            {
                var targetFilename = Path.Combine(tmpDir, Path.GetFileName(item.Target));
                errorLog.WriteInfoMessage(string.Format("Adding file to image: {0}", Path.GetFileName(targetFilename)));

                try
                {
                    using (StreamWriter csvFile = new StreamWriter(targetFilename, false, Encoding.ASCII))
                    {
                        string data = new CSVBookmarkListFormatter().FormatBookmarks(recording.Bookmarks.Select(b => b.BookmarkData).ToList());
                        csvFile.Write(data);
                    }
                    discCreator.AddFile(targetFilename);
                }
                catch (Exception)
                {
                    // A partly written file is deleted before the error is rethrown, so nothing
                    // half-finished is left in the folder.
                    File.Delete(targetFilename);
                    throw;
                }
            });
        }

        /// <summary>
        /// Writes an ASCII HTML report of the recording into the temporary folder on the thread
        /// pool, then adds it to the disc. A failure deletes the partial file and rethrows.
        /// </summary>
        private async Task AddHTMLReportToVolume(RecordingViewModel recording,
            DataDiscCreator discCreator, 
            CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem item,
            DVDBurnDialogViewModel burnDlgVM, 
            string tmpDir)
        {
            await Task.Run(() =>
            {
                var targetFilename = Path.Combine(tmpDir, Path.GetFileName(item.Target));
                errorLog.WriteInfoMessage(string.Format("Adding file to image: {0}", Path.GetFileName(targetFilename)));
                try
                {
                    using (StreamWriter htmlFile = new StreamWriter(targetFilename, false, Encoding.ASCII))
                    {
                        IRecordingReport generator = new HTMLRecordingReport();
                        // Bookmarks and notes are added to the report options separately from the
                        // dialog's report flags; either, both or neither may be set.
                        generator.ReportOptions |=
                            (burnDlgVM.ReportOptions & DVDBurnDialogViewModel.ReportOptionFlags.IncludeBookmarks) != 0 ? ReportOptionsEnum.IncludeBookmarks : ReportOptionsEnum.None;
                        generator.ReportOptions |=
                            (burnDlgVM.ReportOptions & DVDBurnDialogViewModel.ReportOptionFlags.IncludeNotes) != 0 ? ReportOptionsEnum.IncludeNotes : ReportOptionsEnum.None;

                        var data = generator.Generate(recording.RecordingData);
                        htmlFile.Write(data);
                    }
                    discCreator.AddFile(targetFilename);
                }
                catch (Exception)
                {
                    File.Delete(targetFilename);
                    throw;
                }
            });
        }

        /// <summary>
        /// Adds the source file as it is: nothing is written to the temporary folder. The file is
        /// placed on the disc under the file name from item.Target.
        /// </summary>
        private async Task AddOriginalToVolume(RecordingViewModel recording, 
            DataDiscCreator discCreator, 
            CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportItem item, 
            string tmpDir)
        {
            await Task.Run(() =>
            {
                string filename = new Uri(item.DownloadURI).LocalPath;
                errorLog.WriteInfoMessage(string.Format("Adding file to image: {0}", Path.GetFileName(filename)));
                discCreator.AddFile(filename, Path.GetFileName(item.Target));
            });
        }

        /// <summary>
        /// Returns the byte length of the source file only; the file must exist, or FileInfo.Length
        /// throws.
        /// </summary>
        private long CalculateVolumeSize(RecordingViewModel recording, DVDBurnDialogViewModel burnDlgVM)
        {
            FileInfo recordingFile = new FileInfo(RecordingBeingBurned.RecordingType == RecordingType.Native ? recording.VideoFile : recording.OriginalRecording);
            return recordingFile.Length;
        }

        /// <summary>
        /// Authors and burns a DVD-Video or spanned disc. It creates the export, checks that the
        /// source is a local file, and builds the title. It then chooses a disc or ISO folder, sets
        /// up DVDCreator4 and its job, and hands off to AuthorAndBurnAsync. A failure before the
        /// try is reported by the dialog handler's catch, because IsBurning is already true.
        /// </summary>
        private async Task BurnDVDVideo(RecordingViewModel recording, DVDBurnDialogViewModel vm)
        {
            var DVDType = vm.DVDType;
            var spannedDVDOptions = vm.SelectedSpannedDVDFormat;

            errorLog.WriteInfoMessage(string.Format("Burning {1} from recording: {0}", recording.RecordingID, DVDType.ToString()));

            // The UI is reset and marked busy before any await, so the burn buttons turn off while
            // the export is being created.
            BurnProgress = 0;
            BurnStatus = burnStatusIdleMsg;

            RecordingBeingBurned = recording;
            recordingBeingBurned.IsBurning = true;
            IsBurning = true;
            // Skipping starts out allowed; later progress updates replace it with the creator's
            // own canSkip value.
            CanSkip = true;
            RefreshCommands();

            ExportMediaType exportMediaType = ExportMediaType.Video;
            ExportFileType fileType = ExportFileType.AuthoredDVDRecording;
            // An authored disc exports the DVD-Video recording; a spanned disc exports the
            // original recording as data.
            if (DVDType != DVDBurnDialogViewModel.DVDTypes.AuthoredDVD)
            {
                exportMediaType = ExportMediaType.Data;
                fileType = ExportFileType.OriginalRecording;
            }

            var export = await mainVM.CreateExportAsync(recordingBeingBurned,
                exportMediaType,
                fileType,
                "");

            recording.Export = export;

            // Only the first export item is used as the source.
            var srcUri = new Uri(export.ExportItems[0].DownloadURI);

            if(!srcUri.IsFile)
            {
                throw new NotImplementedException("remote burning not implemented yet");
            }

            string filename = srcUri.LocalPath;

            string suffix = System.DateTime.Now.Millisecond.ToString(); // hack -- dvdauthor took issue with duplicate filenames (even in different directories)
            // The authoring folder sits beside the source, named after it plus "-" and the current
            // millisecond; for example, C:\rec\a.mp4 at millisecond 437 gives C:\rec\a-437.
            string dvdTargetDir = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "-" + suffix);

            List<DVDTitle> titles = new List<DVDTitle>();

            // One title named "Case #<CaseNumber>: <Subject>" with a single chapter holding the
            // whole file and its Duration, or 0 when that is null.
            DVDTitle t = new DVDTitle("Case #" + recordingBeingBurned.CaseNumber + ": " + recordingBeingBurned.Subject);
            t.Chapters.Add(new DVDChapter(filename, recordingBeingBurned.Duration ?? 0));

            // hack to replicate repeated titles (and their menus) until DVD volume is mostly full
            if (Fill4GB)
            {
                // The repeat count is 4294967296 (2^32) divided by the file size, capped at 36 and
                // at least 1. Examples: a 1,073,741,824-byte file gives 4; a 50,000,000-byte file
                // gives 85, capped to 36; a file over 2^32 bytes gives 0, raised to 1.
                var fi = new FileInfo(filename);
                long numReps = Math.Min((long)(4294967296 / fi.Length), 36);
                numReps = Math.Max(numReps, 1);

                for (int i = 0; i < numReps; i++)
                    titles.Add(t);
            }
            else
            {
                titles.Add(t);
            }

            Settings settings = Settings.Default;
            this.dvdCreator = null;

            DiscBurnerInfo dbi = vm.SelectedWriter.BurnerInfo;

            if (dbi == null)
            {
                // The canceller doesn't exist yet at this point; PostBurnCleanup allows for that
                // when the handler reports this error.
                throw new Exception("No DVD burner found!");
            }

            // Created only once the writer is known, and shared with the recording so either side
            // can cancel.
            recording.OperationCanceller = burnCanceller = new System.Threading.CancellationTokenSource();

            string isoTargetDir = string.Empty;
            bool BurnISO = dbi.IsIsoWriter;
            if(BurnISO) 
            {
               // ISO output asks for a folder, starting in the user's Documents folder. Dismissing
               // the dialog ends the burn as Cancelled.
               isoTargetDir = await dialogService.ShowFolderBrowserDialogAsync("Select the folder in which to save the ISO files",Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                if (string.IsNullOrEmpty(isoTargetDir))
                {
                    await OnDVDBurnComplete(DVDResultCode.Cancelled);
                    return;
                }
            }

            // The constructor takes the timeouts, overlap, report and verification settings.
            // RecordingName uses the export base name with no folder.
            dvdCreator = new DVDCreator4(
                BurnISO,
                isoTargetDir,
                settings.DVDVolumeCalcTimeoutSec,
                settings.DVDAuthorTitleTimeoutSec,
                settings.DVDAuthorTOCTimeoutSec,
                settings.DVDVolumeOverlapSec,
                settings.CreateFFMpegReports,
                settings.DVDBurnVerificationLevel)
            {
                Writer = dbi,
                RecordingName = CreateExportedFileBaseName(recordingBeingBurned, "")
            };

            if (!BurnISO)
            {
                // Write speed only matters for a real drive, so ISO output leaves it unset.
                dvdCreator.MaxWriteSpeed = vm.SelectedWriteSpeed.WriteSpeed;
            }

            burnJob = new AuthoredDVDBurnJob(dvdCreator, burnCanceller);

            // Cancelling through the recording's canceller also tells the job to stop.
            recording.OperationCanceller.Token.Register(() =>
            {
                burnJob.CancelBurn();
            });

            // Starts as a failure, so if anything in the try throws, the finally block reports
            // "Unknown error". The exception then reaches the dialog handler, which finds
            // IsBurning false after cleanup and doesn't report it again.
            DVDResult result = new DVDResult(DVDResultCode.Failure) { ErrorMessage = "Unknown error" };

            try
            {
                // Both handlers are attached before the format is chosen and before
                // AuthorAndBurnAsync starts.
                dvdCreator.ProgressChanged += authorOp_ProgressChanged;
                dvdCreator.MediaNotReady += authorOp_MediaNotReady;

                if (exportMediaType == ExportMediaType.Video)
                {
                    dvdCreator.DVDFormat = DVDFormats.dvdStandard;
                }
                else
                {
                    // The spanned selection must be exactly one of the three flags; a combined or
                    // empty value throws and is reported as a failure.
                    switch (spannedDVDOptions)
                    {
                        case DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMP4:
                            dvdCreator.DVDFormat = DVDFormats.dvdSpanningMP4;
                            break;
                        case DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMOV:
                            dvdCreator.DVDFormat = DVDFormats.dvdSpanningMOV;
                            break;
                        case DVDBurnDialogViewModel.SpannedDVDOptionFlags.SpannedMKV:
                            dvdCreator.DVDFormat = DVDFormats.dvdSpanningMKV;
                            break;
                        default:
                            throw new Exception("Unexpected spanned DVD option");
                    }
                }

                // Only titles[0] is passed to AuthorAndBurnAsync, together with the target folder,
                // the cushion in MB, the auto-eject setting and the shared token.
                result = await dvdCreator.AuthorAndBurnAsync(titles[0], dvdTargetDir, BurnISO, settings.DVDCushionMB, settings.DVDAutoEject, burnCanceller.Token);
            }
            finally
            {
                // The result is reported exactly once whether authoring succeeds, fails or throws;
                // this call also runs PostBurnCleanup.
                await OnDVDBurnComplete(result);
            }
        }

        /// <summary>
        /// Status switches to Cancelling first, which turns off the commands and makes
        /// OnDVDBurnProgress ignore further updates. The job is then asked to cancel, and only
        /// after that is it resumed, so when it resumes the cancel request is already set.
        /// </summary>
        private void CancelBurn()
        {
            errorLog.WriteInfoMessage("Cancelling DVD burn operation");
            BurnOpStatus = BurnOpState.Cancelling;
            BurnStatus = "Cancelling";
            burnJob.CancelBurn();
            burnJob.ResumeBurn();
        }

        /// <summary>
        /// Marks the burn as running before the job continues, so the resume command turns off at
        /// once.
        /// </summary>
        public void ResumeBurn()
        {
            BurnOpStatus = BurnOpState.Running;
            burnJob.ResumeBurn();
        }

        public void SkipDisc()
        {
            BurnOpStatus = BurnOpState.Running;
            burnJob.SkipDisc();
        }

        /// <summary>
        /// UserState must hold an AuthorStatus. Calls from worker threads are sent to the UI thread
        /// with Invoke, which waits until OnDVDBurnProgress has finished.
        /// </summary>
        private void authorOp_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (uiDispatcher.CheckAccess())
                OnDVDBurnProgress(sender as IAuthoredDVDCreator2, e.ProgressPercentage, (AuthorStatus)e.UserState);
            else
                uiDispatcher.Invoke(new Action(() => OnDVDBurnProgress(sender as IAuthoredDVDCreator2, e.ProgressPercentage, (AuthorStatus)e.UserState)));
        }

        /// <summary>
        /// Shows the reason on the UI thread and waits for it there. Unlike the data path, no state
        /// change is made here; BurnOpStatus follows the authoring status in progress events.
        /// </summary>
        private void authorOp_MediaNotReady(object sender, EventArgs e)
        {
            var r = ((MediaNotReadyEventArgs)e).Reason;
            if (uiDispatcher.CheckAccess())
                ShowMediaNotReadyReason(r);
            else
                uiDispatcher.Invoke(new Action(() => ShowMediaNotReadyReason(r)));
        }

        /// <summary>
        /// Turns authoring status into UI state. Updates are ignored once the burn has ended or is
        /// cancelling, so "Cancelling" is not overwritten. A disc waiting for retry maps to
        /// Waiting, checking media to Checking, writing to Running; anything else maps to Idle and
        /// shows the creator's own text.
        /// </summary>
        private void OnDVDBurnProgress(IAuthoredDVDCreator2 d, int progressPercentage, AuthorStatus status)
        {
            if (IsBurning && BurnOpStatus != BurnOpState.Cancelling)
            {
                BurnProgress = progressPercentage;
                CanSkip = status.canSkip;

                if (d != null)
                {
                    if (status.discStatus == DiscStatus.WaitingForRetry)
                    {
                        BurnOpStatus = BurnOpState.Waiting;
                        BurnStatus = burnStatusInsertDiscMsg;
                    }
                    else if (status.discStatus == DiscStatus.CheckingMedia)
                    {
                        BurnOpStatus = BurnOpState.Checking;
                        BurnStatus = burnStatusCheckingMediaMsg;
                    }
                    else if (status.discStatus == DiscStatus.Writing)
                    {
                        BurnOpStatus = BurnOpState.Running;
                        BurnStatus = status.statusDesc;
                    }
                    else
                    {
                        BurnOpStatus = BurnOpState.Idle;
                        BurnStatus = status.statusDesc;
                    }

                    string discCounter = "";

                    // Example: currDisc 2 and totalDiscs 3 give "2/3 (start: <media time>)". With
                    // only totalDiscs 3 the text is "3". Without totalDiscs, or with a total of 0
                    // and no current disc, it is empty.
                    if (status.totalDiscs.HasValue)
                    {
                        if (status.currDisc.HasValue)
                        {
                            discCounter = string.Format("{0}/{1} (start: {2})", status.currDisc, status.totalDiscs, MediaTime.FormatMediaTime(status.mediaStartTime));
                        }
                        else if (status.totalDiscs > 0)
                        {
                            discCounter = status.totalDiscs.ToString();
                        }
                    }

                    DiscCounterString = discCounter;
                }
            }
        }

        /// <summary>
        /// Returns the view model and the recording to the idle state after any burn: clears the
        /// recording's canceller, flag and export, then disposes the canceller and resets progress,
        /// status and commands. IsFirstDVD becomes false from here on.
        /// </summary>
        private void PostBurnCleanup()
        {
            burnJob = null;

            if (RecordingBeingBurned != null)
            {
                RecordingBeingBurned.OperationCanceller = null;
                RecordingBeingBurned.IsBurning = false;
                RecordingBeingBurned.Export = null;
                // Setting the property to null also clears IsBurning on the old recording and
                // raises the change.
                RecordingBeingBurned = null;
            }

            DiscCounterString = "";
            IsFirstDVD = false;
            // A burn that failed before its canceller was created has none to dispose.
            burnCanceller?.Dispose();
            burnCanceller = null;
            burnJob = null;
            IsBurning = CanSkip = false;
            BurnOpStatus = BurnOpState.Idle;
            BurnStatus = burnStatusIdleMsg;
            BurnProgress = 0;
            
            RefreshCommands();
        }

        /// <summary>
        /// Reports a failure carrying the given message; like every completion call, it also cleans
        /// up.
        /// </summary>
        private async Task OnDVDBurnError(string msg)
        {
            await OnDVDBurnComplete(new DVDResult(DVDResultCode.Failure) { ErrorMessage = msg });
        }

        private Task OnDVDBurnComplete(DVDResultCode code)
        {
            return OnDVDBurnComplete(new DVDResult(code));
        }

        /// <summary>
        /// Skipped entirely while the main window is closing, so neither a result nor cleanup
        /// happens then. Otherwise it sets the final status and records the export's outcome. It
        /// shows a message box for anything but success, then runs PostBurnCleanup.
        /// RecordingBeingBurned is set by both burn paths before any call reaches here.
        /// </summary>
        private async Task OnDVDBurnComplete(DVDResult result)
        {
            if (mainVM.IsClosing)
            {
                // don't show burn result if exiting application...
                return;
            }

            Export export = RecordingBeingBurned.Export;
            string title = string.Empty;
            string message = string.Empty;
            MessageBoxImage img = MessageBoxImage.None;
            // A successful burn leaves this as Success; cancellation and failure set their own
            // final status below.
            ExportStatus updateExportStatus = ExportStatus.Success;

            switch (result.ResultCode)
            {
                case DVDResultCode.Success:
                    errorLog.WriteInfoMessage("DVD burn successful");
                    Toastify(StringResourceNames.DVD_WriteComplete);
                    break;
                case DVDResultCode.Cancelled:
                    BurnStatus = "Cancelled";
                    BurnOpStatus = BurnOpState.Idle;
                    updateExportStatus = ExportStatus.Cancelled;
                    title = GetStringResource(StringResourceNames.infoDialogTitle);
                    message = GetStringResource(StringResourceNames.DVD_Cancelled);
                    errorLog.WriteInfoMessage(message);
                    img = MessageBoxImage.Asterisk;
                    break;
                // Failure and any other code land here; a null message becomes empty so the log
                // and the dialog still get a string.
                default:
                    BurnStatus = "Error";
                    updateExportStatus = ExportStatus.Failed;
                    title = GetStringResource(StringResourceNames.errorDialogTitle);
                    message = result.ErrorMessage;
                    if (message == null) message = "";
                    errorLog.WriteErrorMessage(message);
                    img = MessageBoxImage.Hand;
                    break;
            }

            if (export != null)
            {
                try
                {
                    // An error while saving the export status is logged and swallowed, so the
                    // result dialog and cleanup still run.
                    await mainVM.UpdateExportStatusAsync(export, updateExportStatus);
                }
                catch (Exception e)
                {
                    errorLog.WriteCrash(e);
                }
            }

            // Success is reported only by toast; a cancel or a failure gets a modal box using the
            // title, text and icon chosen above.
            if (result.ResultCode != DVDResultCode.Success)
            {
                dialogService.ShowMessageBox(message, title,
                    MessageBoxButton.OK, 
                    img, 
                    MessageBoxResult.OK);
            }

            PostBurnCleanup();
        }

        private void RefreshCommands()
        {
            // Asks WPF to query CanExecute again for bound commands, since their conditions depend
            // on state changed outside the command system.
            CommandManager.InvalidateRequerySuggested();
        }

        private void Toastify(string msg)
        {
            if (toastService != null) toastService.Notify(msg);
        }

        private void Toastify(StringResourceNames notificationId)
        {
            // Passes the enum name as a resource key, so the toast service looks up the text
            // itself; nothing is shown without a toast service.
            if (toastService != null) toastService.NotifyResource(notificationId.ToString());
        }

        /// <summary>
        /// Retrieve string from resource or use resource id if comment resource is missing
        /// </summary>
        private static string GetStringResource(string resourceName)
        {
            // A resource that is not a string fails the cast and throws; a missing one returns
            // null and uses the fallback below.
            string str = (string)Application.Current.TryFindResource(resourceName);
            if (str == null)
            {
                // The fallback format can itself be overridden by a resource. Without one, a
                // missing key such as DVD_Cancelled yields "<<< String resource 'DVD_Cancelled'
                // not found >>>". A warning is logged on each miss.
                var missingResourceFormat =
                    (string)Application.Current.TryFindResource("StringResourceNotFoundFormat")
                    ?? "<<< String resource '{0}' not found >>>";

                str = string.Format(missingResourceFormat, resourceName);
                ErrorLogger.GetLogger().WriteWarningMessage(str);
            }
            return str;
        }

        private static string GetStringResource(StringResourceNames stringId)
        {
            return GetStringResource(stringId.ToString());
        }

        private void WriteExceptionAndShowMessageBox(Exception ex, string message)
        {
            errorLog.WriteException(ex);
            // Logs the exception, then shows the message inside the resource format text, titled
            // with the exception dialog title.
            dialogService.ShowMessageBox(string.Format(GetStringResource(StringResourceNames.UnhandleExceptionMsgFormat), message),
                GetStringResource(StringResourceNames.exceptionDialogTitle),
                MessageBoxButton.OK, MessageBoxImage.Exclamation,
                MessageBoxResult.OK);
        }

        #region IDispose

        /// <summary>
        /// Forwards to Dispose(true) and suppresses finalisation, as in the standard dispose
        /// pattern.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
