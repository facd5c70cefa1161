/*
 * Tracks the USB remote button controller and drives the main window's export workflow, as one
 * part of the main window view model. Device arrival and removal reach the controller through the
 * window message hook or the public forwarders, which create or dispose buttonController.
 * SetUSBButton, FlashAll and ResetUSBButton write its LED state and cache it in usbButtonState.
 * For exports, the dialog command preselects MOV and opens the export popup. SelectedExportMode
 * and SelectedChunkMode then gate the export command, and DoExportRecordingExecute sends the
 * choice to a video, audio, HTML report or CSV bookmark export before it resets the chunk mode.
 * Two helpers ask the user to confirm bulk delete or take-ownership of checked recordings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.Services.Security;
using ErrorLog;
using Microsoft.AspNet.SignalR.Client;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.DataExporters;
using CalneVo.Interview.Import;
using CalneVo.Interview.VideoExport;
using CalneVo.Interview.WebClient;
using CalneVo.Interview.WebClient.Exceptions;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Utility;
using CalneVo.Interview.WPFMediaKitExtensions.Controls;
using CalneVo.USBButtonController;
using TrackableEntities.Client;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        private double chunkStartPosMS;
        private int fileCounter;
        private double durationMS;
        private CancellationTokenSource importCanceller;
        private RecordingImporter recordingImporter;
        private Task<int> recordingImporterTask;
        /// <summary>
        /// Ten million units per second, so one unit is 100 nanoseconds.
        /// </summary>
        private const long ONE_SECOND_IN_REFERENCE_UNITS = 10000000;
        private UIConfiguration uiConfig;
        private ErrorLogger errorLog;
        private SBESourceElement sbeSourceElement;
        private ChangeTrackingCollection<Bookmark> bookmarkChangeTracker;
        private AuthenticationCodeMaker authCodeMaker;
        public IInterviewerWebServiceClient client;
        private System.Timers.Timer mediaPositionTimer;
        private System.Timers.Timer recordIndicatorBlinkTimer;
        /// <summary>
        /// Non-null while an export can be cancelled; IsExporting and CancelExportCommand are both
        /// derived from it being non-null.
        /// </summary>
        private CancellationTokenSource exportCanceller;
        private DiskSpaceInfo diskSpaceInfo;
        private DateTime startOfLiveStream;
        public IDialogService dialogService;
        private IToastNotificationService toastService;
        private FileSystemWatcher configFileWatcher;
        private InterviewerPrincipal runningPrincipal;
        private InterviewerPrincipal loggedInPrincipal;
        private long mediaStartPosition;
        private bool recorderTransitioning;
        private IAuthenticationService authenticationService;
        private HubConnection hubConnection;
        private bool? recordingEnabled;
        private bool supportsRemoteButton;
        private bool supportsWebClient;
        private string mainWindowTitle;
        private bool uploadSupported;
        private bool isVideoLoaded;
        private bool isVideoPlaying;
        private bool isMonoAudio;
        private PlaybackSourceEnum playbackSource;
        private RecordingViewModel selectedRecording;
        private List<LookupItem> UsersLookup;
        private UserVM currentUser;
        private RecordingViewModel recordingBeingViewed;
        public RecordingViewModel recordingBeingEdited;
        private bool isDeletingRecording;
        private bool isReconnecting;
        public bool isLoggedIn;
        public RecordingViewModel recordingBeingBookmarked;
        private PopupDialogState popupState;
        private bool isEditingNewBookmark;
        private ObservableCollection<RecordingViewModel> recordingsInternal;
        private int burnProgress;
        private long mediaSliderMaximumValueRU;
        private double mediaSliderPosition;
        private double mediaSliderAvailablePosition;
        private string LiveMonitorStubFileName;
        private BookmarkViewModel lastSelectedBookmark;
        private bool isClosing;
        private BookmarkViewModel bookmarkBeingEdited;
        private bool isMicrophoneMuted;
        private bool canMuteMicrophones;
        private Dispatcher uiDispatcher;
        private InactivityMonitor inactivityMonitor;
        private object popupViewModel;
        private bool disposed;

        #region Buttoncontroller stuff
        private bool buttonControllerIsConnected;
        /// <summary>
        /// Null whenever no controller is attached; every LED method returns early on null, so LED
        /// calls are harmless without hardware.
        /// </summary>
        private USBButtonController.USBButtonController buttonController;
        /// <summary>
        /// Last LED state written or requested, used by SetUSBButton to skip writes that would not
        /// change anything.
        /// </summary>
        private USBButtonStateEnum usbButtonState;

        public bool ButtonControllerIsConnected
        {
            get { return buttonControllerIsConnected; }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                buttonControllerIsConnected = value;
                RaisePropertyChanged(() => ButtonControllerIsConnected);
            }
        }

        /// <summary>
        /// Public entry point for device arrival; it behaves the same as a WM-level arrival seen by
        /// ViewHookProc.
        /// </summary>
        public void DeviceArrived()
        {
            ButtonControllerAttached();
        }

        public void DeviceRemoveComplete()
        {
            ButtonControllerRemoved();
        }

        /// <summary>
        /// Logs and shows a toast, then opens the controller. IsConnected is set true first and
        /// InitializeButtonController flips it back to false if the device cannot be found.
        /// Exceptions other than ControllerNotFoundException propagate to the caller.
        /// </summary>
        public void ButtonControllerAttached()
        {
			errorLog.WriteInfoMessage("Button controller attached");
            toastService.Notify("Button controller attached");
            ButtonControllerIsConnected = true;

            InitializeButtonController();
        }

        public void ButtonControllerRemoved()
        {
            // Only an open controller is disposed and announced to the user, but the warning is
            // logged on every call, including repeated removals.
            if (buttonController != null)
            {
                buttonController.Dispose();
                buttonController = null;
                ButtonControllerIsConnected = false;
                toastService.Notify("Button controller disconnected!");
            }
            errorLog.WriteWarningMessage("Button controller removed!");
        }
        /// <summary>
        /// Registers once: a non-zero deviceNotificationHandle means registration already happened.
        /// It uses the main window's native handle, so the main window must already have one when
        /// this runs.
        /// </summary>
        public void RegisterForDeviceNotifications()
        {
            if (deviceNotificationHandle == IntPtr.Zero)
            {
                var hWnd = new WindowInteropHelper(System.Windows.Application.Current.MainWindow);
                CalneVo.USBButtonController.USBButtonController.RegisterForDeviceNotifications(hWnd.Handle, ref deviceNotificationHandle, 0);
            }
        }

        /// <summary>
        /// Replaces buttonController with a fresh instance. Callers reach this from the attach
        /// path, which does not dispose a previous controller first.
        /// </summary>
        private void InitializeButtonController()
        {
            try
            {
                buttonController = new USBButtonController.USBButtonController();
                ButtonControllerIsConnected = true;
            }
            catch (USBButtonController.USBButtonController.ControllerNotFoundException)
            {
				errorLog.WriteWarningMessage("Button controller not found.");
                toastService.Notify("Remote button controller not found.   Please make sure it is connected.");
                ButtonControllerIsConnected = false;
            }
        }

        private void UpdateUSBButton()
        {
        }

        /// <summary>
        /// Flashes every button with 5/5 on/off constants, unlike SetUSBButton, which only drives
        /// button One. usbButtonState is set to Flash before the null check. Without a controller,
        /// a later SetUSBButton(Flash) therefore returns early and writes nothing.
        /// </summary>
        private void FlashAll()
        {
            usbButtonState = USBButtonStateEnum.Flash;
            if (buttonController == null)
            {
                return;
            }

            buttonController.SetLEDTimeConstants(USBButtonController.USBButtonController.RoomID.All, 5, 5);
        }

        /// <summary>
        /// Turns the cached state into LED on/off time constants. On is 255/0, Flash is 5/5, and
        /// Off or any other value is 0/0. Returning on an equal state avoids redundant device
        /// writes. Returning on a missing controller leaves usbButtonState untouched, so the same
        /// request applies once a controller exists.
        /// </summary>
        private void SetUSBButton(USBButtonStateEnum state)
        {
            if (state == usbButtonState)
                return;
            if (buttonController == null)
            {
                return;
            }

            // we only support button 1 right now.
            USBButtonController.USBButtonController.RoomID buttonID = USBButtonController.USBButtonController.RoomID.One;
            // 0 and 0 means it's off
            byte onTime = 0;
            byte offTime = 0;

            switch (state)
            {
                case USBButtonStateEnum.On:
                    onTime = 255;
                    break;
                case USBButtonStateEnum.Flash:
                    onTime = 5;
                    offTime = 5;
                    break;
                case USBButtonStateEnum.Off:
                default:
                    break;
            }
            buttonController.SetLEDTimeConstants(buttonID, onTime, offTime);
            // Recorded only after a successful write, so a throwing SetLEDTimeConstants leaves the
            // old state cached.
            usbButtonState = state;
        }

        /// <summary>
        /// Resets the hardware and records Off, so the next SetUSBButton(On) or SetUSBButton(Flash)
        /// always writes.
        /// </summary>
        private void ResetUSBButton()
        {
            if (buttonController == null)
            {
                return;
            }

            buttonController.Reset();
            usbButtonState = USBButtonStateEnum.Off;
        }

        /// <summary>
        /// Window procedure hook in the HwndSource signature. It returns 1 with handled set when it
        /// consumes an arrival or removal message, and zero otherwise so WPF keeps processing the
        /// message.
        /// </summary>
        public IntPtr ViewHookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (USBButtonController.USBButtonController.DeviceArrived(msg, wParam, lParam))
            {
                ButtonControllerAttached();
                handled = true;
                return new IntPtr(1);
            }

            // Removal is only checked through an existing controller, so removal messages are
            // ignored while none is open.
            if (buttonController != null && buttonController.DeviceRemoveComplete(msg, wParam, lParam))
            {
                ButtonControllerRemoved();
                handled = true;
                return new IntPtr(1);
            }
            return IntPtr.Zero;
        }
        #endregion

        #region Export stuff
        public RecordingViewModel recordingBeingExported;

        /// <summary>
        /// Moves the per-recording IsExporting flag from the previous recording to the new one and
        /// restarts the new one's OperationProgress at 0. Setting null just clears the old flag.
        /// Failures are logged and swallowed, so callers never see an exception from this setter.
        /// </summary>
        public RecordingViewModel RecordingBeingExported
        {
            get
            {
                return recordingBeingExported;
            }
            set
            {
                try
                {
                    if (recordingBeingExported != null)
                    {
                        recordingBeingExported.IsExporting = false;
                    }
                    recordingBeingExported = value;
                    if (recordingBeingExported != null)
                    {
                        recordingBeingExported.IsExporting = true;
                        recordingBeingExported.OperationProgress = 0;
                    }
                    RaisePropertyChanged(() => this.RecordingBeingExported);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        /// <summary>
        /// Not raised by PropertyChanged here; bindings see it only when something re-queries it.
        /// </summary>
        public bool IsExporting
        {
            get
            {
                return exportCanceller != null;
            }
        }

        /// <summary>
        /// SelectedRecording.Duration is compared against this cap; longer recordings disable
        /// ExportWAVECommand.
        /// </summary>
        public const long WAVEExportMaxDuration = 216000000000;
        private int exportProgress;

        public int ExportProgress
        {
            get { return exportProgress; }
            set
            {
                exportProgress = value;
                RaisePropertyChanged(() => this.ExportProgress);
            }
        }

        public string ExportStatus
        {
            get
            {
                return exportStatus;
            }
            set
            {
                exportStatus = value;
                RaisePropertyChanged(() => this.ExportStatus);
            }
        }


        /// <summary>
        /// Each get builds a new RelayCommand, so the enable checks run against current state
        /// whenever the command is queried.
        /// </summary>
        public ICommand ExportRecordingDialogCommand
        {
            get
            {
                return new RelayCommand(() => this.ExportRecordingDialogExecute(),
                                           () => this.CanExportRecordingDialogExecute());
            }
        }

        public ICommand CancelExportRecordingDialogCommand
        {
            get { return new RelayCommand(() => this.CancelExportRecordingDialogExecute(), () => this.CanCancelExportRecordingDialogExecute()); }
        }

        public ICommand ExportRecordingCommand
        {
            get { return new RelayCommand(() => this.DoExportRecordingExecute(), () => this.CanDoExportRecordingExecute()); }
        }

        public ICommand CancelExportCommand
        {
            // The can-execute check keeps Cancel from being called on a null canceller.
            get { return new RelayCommand(() => this.exportCanceller.Cancel(), () => this.exportCanceller != null); }
        }
        

        private ExportFileType? selectedExportMode;
        public ExportFileType? SelectedExportMode
        {
            get { return this.selectedExportMode; }
            set
            {
                this.selectedExportMode = value;
                this.RaisePropertyChanged(() => this.SelectedExportMode);
            }
        }

        /// <summary>
        /// Static cache shared by every instance, built on first read and never rebuilt, so later
        /// changes to ChunkMBSizes are not reflected.
        /// </summary>
        private static List<string> chunkModes = null;
        public List<string> ChunkModes
        {
            get
            {
                // Entry i describes ChunkMBSizes[i], so SelectedChunkMode indexes both lists. Size
                // 0 becomes "Single file"; a size of 100 becomes "100 MB chunks".
                if (MainWindowViewModel.chunkModes != null)
                {
                    return MainWindowViewModel.chunkModes;
                }
                MainWindowViewModel.chunkModes = new List<string>();
                for (int i = 0; i < MainWindowViewModel.ChunkMBSizes.Length; ++i)
                {
                    if (MainWindowViewModel.ChunkMBSizes[i] == 0)
                    {
                        MainWindowViewModel.chunkModes.Add("Single file");
                    }
                    else
                    {
                        MainWindowViewModel.chunkModes.Add(String.Format("{0:d} MB chunks", MainWindowViewModel.ChunkMBSizes[i]));
                    }
                }
                return MainWindowViewModel.chunkModes;
            }
        }

        //index
        private int chunkMode = 0;
        public int SelectedChunkMode
        {
            get
            {
                return chunkMode;
            }
            set
            {
                // Picking a chunked size while the current format cannot be chunked clears
                // SelectedExportMode. CanDoExportRecordingExecute then stays false until a
                // chunkable format is chosen.
                chunkMode = value;

                // If the user is chunking, check file types again, and "uncheck" if they're no longer valid.
                if (chunkMode != 0 && !canChunk())
                {
                    SelectedExportMode = null;
                }

                this.RaisePropertyChanged(() => SelectedChunkMode);
            }
        }

        /// <summary>
        /// True only for a selected video format that can be split. WAV, MP3, the reports,
        /// OriginalAVI and OriginalMPG return false, and so does no selection. OriginalMOV
        /// qualifies only when SelectedRecording is remuxable.
        /// </summary>
        private bool canChunk()
        {
            if (selectedExportMode.HasValue)
            {
                // The original MOV can only be chunked when the recording is remuxable.
                if ((selectedExportMode == ExportFileType.OriginalMOV && SelectedRecording.IsRemuxable) ||
                     selectedExportMode == ExportFileType.MOV ||
                     selectedExportMode == ExportFileType.MOVLargeConvert ||
                     selectedExportMode == ExportFileType.MOVLargeUpload ||
                     selectedExportMode == ExportFileType.AVI ||
                     selectedExportMode == ExportFileType.MOVCompatible)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public ICommand ExportWAVECommand
        {
            get { return new RelayCommand(() => { }, () => SelectedRecording.Duration <= WAVEExportMaxDuration); }
        }

        /// <summary>
        /// Reads and writes one bit of the shared reportOptions flags; the other bits are
        /// preserved. DoExportReportAsync passes the whole value to the HTML report generator.
        /// </summary>
        public Boolean ReportOptionsIncludeBookmarks
        {
            get
            {
                return 0 != (reportOptions & ReportOptionsEnum.IncludeBookmarks);
            }
            set
            {
                if (value)
                {
                    reportOptions |= ReportOptionsEnum.IncludeBookmarks;
                }
                else
                {
                    reportOptions &= ~ReportOptionsEnum.IncludeBookmarks;
                }
                this.RaisePropertyChanged(() => ReportOptionsIncludeBookmarks);
            }
        }

        public Boolean ReportOptionsIncludeNotes
        {
            get
            {
                return 0 != (reportOptions & ReportOptionsEnum.IncludeNotes);
            }
            set
            {
                if (value)
                {
                    reportOptions |= ReportOptionsEnum.IncludeNotes;
                }
                else
                {
                    reportOptions &= ~ReportOptionsEnum.IncludeNotes;
                }
                this.RaisePropertyChanged(() => ReportOptionsIncludeNotes);
            }
        }

        private Boolean isRemuxable;

        public Boolean IsRemuxable
        {
            get { return isRemuxable; }
            set
            {
                isRemuxable = value;
                this.RaisePropertyChanged(() => IsRemuxable);
            }
        }

        public String NativeExportExtension 
        {
            get { return nativeExportExtension; }
            set
            {
                nativeExportExtension = value;
                this.RaisePropertyChanged(() => NativeExportExtension);
            }
        }

        public String CompatibleExportExtension
        {
             get { return compatibleExportExtension; }
            set
            {
                compatibleExportExtension = value;
                this.RaisePropertyChanged(() => CompatibleExportExtension);
            }
        }

        /// <summary>
        /// Prepares the labels the export popup shows, then opens it. AVI recordings take their
        /// native extension from VideoFile and others from OriginalRecording; for example "rec.mkv"
        /// becomes "(MKV)". The compatible label is "(MPG)" only for AVI recordings whose
        /// CanExportOriginalMPG result is true, and "(MOV)" otherwise. The call waits on
        /// CanExportOriginalMPG.Result. Errors are logged and the popup is not shown.
        /// </summary>
        private void ExportRecordingDialogExecute()
        {
            try
            {
                // Determine native extensions. AVI recordings use the video file, others the original recording.
                string nativeFilename = SelectedRecording.RecordingType == RecordingType.AVI ? SelectedRecording.VideoFile : SelectedRecording.OriginalRecording;
                NativeExportExtension = $"({Path.GetExtension(nativeFilename).Replace(".","").ToUpper()})";

                // Determine compatible extensions. AVI recordings may offer MPG, otherwise MOV.
                CompatibleExportExtension = SelectedRecording.RecordingType == RecordingType.AVI ? 
                    (SelectedRecording.CanExportOriginalMPG.Result ? "(MPG)" : "(MOV)") : 
                    "(MOV)";

                // MOV is preselected so the export command is enabled as soon as the popup opens.
                this.SelectedExportMode = ExportFileType.MOV;
                this.ShowPopup(PopupDialogState.ExportingRecording, this);
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        /// <summary>
        /// Enabled only when no popup is open, no export is running, and a selected recording is
        /// complete, exportable, and not burning, uploading or preparing an upload.
        /// </summary>
        private bool CanExportRecordingDialogExecute()
        {
            bool canExport = !IsPopupShowing();

            if (IsExporting || SelectedRecording == null || SelectedRecording.RecordingStatus == RecordingStatus.Incomplete ||
                SelectedRecording.IsBurning || !SelectedRecording.IsExportable || SelectedRecording.IsUploading || SelectedRecording.IsPreparingUpload)
            {
                canExport = false;
            }

            return canExport;
        }

        private bool CanCancelExportRecordingDialogExecute()
        {
            return true;
        }

        /// <summary>
        /// Hides the popup and clears RecordingBeingExported, which clears that recording's
        /// IsExporting flag. The finally block resets the chunk choice even when hiding fails, so
        /// the next dialog starts single-file.
        /// </summary>
        private void CancelExportRecordingDialogExecute()
        {
            try
            {
                this.HidePopup();
                this.RecordingBeingExported = null;
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
            finally
            {
                // Reset chunk mode
                SelectedChunkMode = 0;
            }
        }

        /// <summary>
        /// Needs a selected format. A chunked choice is also checked against canChunk, because
        /// SelectedExportMode can change after the chunk size was picked.
        /// </summary>
        private bool CanDoExportRecordingExecute()
        {
            return this.SelectedExportMode != null 
                   && (this.SelectedChunkMode == 0 || this.canChunk())
                   ;
        }

        private bool CanDoExportRecordingExecute(ExportFileType targetType)
        {
            return CanDoExportRecordingExecute();
        }

        /// <summary>
        /// async void, so this method has to catch everything itself; nothing awaits it. Video
        /// formats go to DoExport with the chunk size in MB for the selected index. WAV and MP3 go
        /// to the audio export, and the two report types go to their writers. Modes not listed
        /// leave exportTask null, so nothing is awaited.
        /// </summary>
        private async void DoExportRecordingExecute()
        {
            try
            {
                Task exportTask = null;
                if ( selectedExportMode == ExportFileType.OriginalAVI ||
                     selectedExportMode == ExportFileType.OriginalMPG ||
                     selectedExportMode == ExportFileType.OriginalMOV ||
                     selectedExportMode == ExportFileType.MOV ||
                     selectedExportMode == ExportFileType.MOVLargeConvert ||
                     selectedExportMode == ExportFileType.MOVLargeUpload ||
                     selectedExportMode == ExportFileType.MOVCompatible)
                {
                    exportTask = DoExport(this.SelectedExportMode.Value, MainWindowViewModel.ChunkMBSizes[SelectedChunkMode]);
                }

                else if (selectedExportMode == ExportFileType.WAV ||
                         selectedExportMode == ExportFileType.MP3)
                {
                    exportTask = DoAudioExport(this.SelectedExportMode.Value);
                }

                else if (selectedExportMode == ExportFileType.HTMLRecordingReport)
                {
                    exportTask = DoExportReportAsync();
                }

                else if (selectedExportMode == ExportFileType.CSVBookmarkReport)
                {
                    exportTask = DoExportBookmarksAsync();
                }

                if (exportTask != null)
                {
                    await exportTask;
                }
            }
            catch (SimpleHttpRequestException err)
            {
                // Server rejections get specific messages: 403 means access denied and 404 means
                // another user deleted the recording. Any other status shows the server message.
                // This branch does not write to the error log.
                if (err.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    dialogService.ShowMessageBox("Access Denied. Recording cannot be exported", "Concurrency Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
                else if (err.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    dialogService.ShowMessageBox("Recording has been deleted by another user. Recording cannot be exported", "Concurrency Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
                else
                {
                    dialogService.ShowMessageBox($"Server error: {err.Message}. Recording cannot be exported", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
                dialogService.ShowMessageBox($"Error: {e.Message}. Recording cannot be exported", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            finally
            {
                // Reset chunk mode
                SelectedChunkMode = 0;
            }
        }

        /// <summary>
        /// Builds a default name from the recording ID and its local date in sortable "s" format.
        /// Colons are removed, so hh:mm:ss becomes hhmmss, which keeps the name legal on Windows.
        /// The popup is hidden before the save dialog, and a blank or cancelled file name ends the
        /// method without creating an export record.
        /// </summary>
        private async Task DoExportReportAsync()
        {
            var initialFileName = "Interview " + selectedRecording.RecordingID + " (" + selectedRecording.DateRecordedLocal.ToString("s").Replace(":", "") + ") Recording Report";
            initialFileName = Path.ChangeExtension(initialFileName, ".html");

            this.HidePopup();
            var fileName = await dialogService.ShowFileSaveDialogAsync("Save report", initialFileName);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                Export exportRecord = null;
                var exportStatus = Data.Entities.Client.Portable.Models.ExportStatus.Success;
                try
                {
                    // The export record is created on the server before the file is written. Its
                    // final status is therefore always reported, unless this call itself fails.
                    exportRecord = await CreateExportAsync(selectedRecording, ExportMediaType.None, ExportFileType.HTMLRecordingReport, fileName);
                    errorLog.WriteInfoMessage("Creating HTML report of recording {0} to {1}", selectedRecording.RecordingID, fileName);
                    using (var reportWriter = new StreamWriter(fileName, false, Encoding.ASCII))
                    {
                        IRecordingReport reportGenerator = new HTMLRecordingReport();
                        reportGenerator.ReportOptions = this.reportOptions;
                        string reportHTML = reportGenerator.Generate( SelectedRecording.RecordingData);
                        reportWriter.Write(reportHTML);
                    }
                    SetFileAccessControl(fileName);
                    errorLog.WriteInfoMessage("Report created");
                }
                catch (Exception)
                {
                    // Removes a partially written report before rethrowing. File.Delete does not
                    // throw when the file was never created, for example when CreateExportAsync
                    // failed.
                    File.Delete(fileName);
                    exportStatus = Data.Entities.Client.Portable.Models.ExportStatus.Fail;
                    throw;
                }
                finally
                {
                    // exportRecord is null when record creation failed, so status is only updated
                    // for a record that exists, with Success or Fail as set above.
                    if (exportRecord != null)
                    {
                        await UpdateExportStatusAsync(exportRecord, exportStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the HTML report, but writes the selected recording's bookmark data as ASCII
        /// CSV under a default name ending in "Bookmarks.csv".
        /// </summary>
        private async Task DoExportBookmarksAsync()
        {
            var initialFileName = "Interview " + selectedRecording.RecordingID + " (" + selectedRecording.DateRecordedLocal.ToString("s").Replace(":", "") + ") Bookmarks";
            initialFileName = Path.ChangeExtension(initialFileName, ".csv");

            this.HidePopup();
            var fileName = await dialogService.ShowFileSaveDialogAsync("Save bookmarks", initialFileName);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                Export exportRecord = null;
                var exportStatus = Data.Entities.Client.Portable.Models.ExportStatus.Success;
                try
                {
                    exportRecord = await CreateExportAsync(selectedRecording, ExportMediaType.None, ExportFileType.CSVBookmarkReport, fileName);
                    errorLog.WriteInfoMessage("Creating bookmark report of recording {0} to {1}", selectedRecording.RecordingID, fileName);
                    using (var reportWriter = new StreamWriter(fileName, false, Encoding.ASCII))
                    {
                        IBookmarkListFormatter reportGenerator = new CSVBookmarkListFormatter();
                        string reportCSV = reportGenerator.FormatBookmarks(SelectedRecording.Bookmarks.Select(b => b.BookmarkData).ToList());
                        reportWriter.Write(reportCSV);
                    }
                    SetFileAccessControl(fileName);
                    errorLog.WriteInfoMessage("Report created");
                }
                catch (Exception)
                {
                    File.Delete(fileName);
                    errorLog.WriteInfoMessage("Error writing report");
                    exportStatus = Data.Entities.Client.Portable.Models.ExportStatus.Fail;
                    throw;
                }
                finally
                {
                    if (exportRecord != null)
                    {
                        await UpdateExportStatusAsync(exportRecord, exportStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the exporter class and mode for a target type. Unchunked OriginalMOV,
        /// OriginalMPG and OriginalAVI are plain file copies. MOV, or chunked remuxable
        /// OriginalMOV, re-encode through the MPG, MKV or MOV exporter depending on the recording.
        /// Large-convert, large-upload and compatible types use MOV exporter modes. Any other
        /// combination returns null, including AVI, the audio and report types, and chunked
        /// OriginalMOV that is not remuxable.
        /// </summary>
        private IVideoExporter CreateVideoExporter(string sourceExtension, ExportFileType fileType, bool isRemuxable, bool chunking)
        {
            IVideoExporter exporter = null;
            // && binds tighter than ||, so the !chunking condition applies only to OriginalMOV;
            // OriginalMPG and OriginalAVI are copied whether or not chunking is requested.
            if (fileType == ExportFileType.OriginalMOV && !chunking ||
                fileType == ExportFileType.OriginalMPG ||
                fileType == ExportFileType.OriginalAVI)
            {
                exporter = new FileCopyExporter();
            }
            else if (fileType == ExportFileType.MOV ||
                     ((fileType == ExportFileType.OriginalMOV && chunking && isRemuxable)))
            {
                // An AVI recording that can yield original MPG gets the MPG exporter even though a
                // MOV file type was requested. This waits on CanExportOriginalMPG.Result.
                if (selectedRecording.RecordingType == RecordingType.AVI && selectedRecording.CanExportOriginalMPG.Result)
                {
                    exporter = new MPGVideoExporter(this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports);
                }
                else if (selectedRecording.RecordingType == RecordingType.MKV && 
                         (sourceExtension == ".mkv" || sourceExtension == ".vob") )
                {
                    exporter = new MKVVideoExporter(this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports);
                }
                else
                {
                    // Chunked OriginalMOV keeps the source's video settings, while plain MOV uses
                    // the standard settings.
                    if (fileType == ExportFileType.OriginalMOV)
                    {
                        exporter = new MOVVideoExporter(MOVExportMode.OriginalVideoSettings, this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports);
                    }
                    else
                    {
                        exporter = new MOVVideoExporter(MOVExportMode.Standard, this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports);
                    }
                }
            }
            else if (fileType == ExportFileType.MOVLargeConvert)
            {
                // Half-size conversion is refused with an exception, not a null exporter, when the
                // recording does not allow it.
                if (selectedRecording.CanExportLargeConversion)
                {
                    exporter = new MOVVideoExporter(MOVExportMode.HalfSize, this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports);
                }
                else
                {
                    throw new Exception("Large conversion file export not available for this video");
                }
            }
            else if (fileType == ExportFileType.MOVLargeUpload)
            {
                exporter = new MOVVideoExporter(MOVExportMode.ForUpload, this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports);
            }
            else if (fileType == ExportFileType.MOVCompatible)
            {
                // Compatible MOV takes every encoding parameter from application settings: video
                // bitrate, profile, level, target CRF, scale factor, buffer factor, audio bitrate
                // and channels.
                exporter = new MOVVideoExporter(this.errorLog, Interview.Properties.Settings.Default.CreateFFMpegReports, (int)Interview.Properties.Settings.Default.ExportVideoBitRate, Interview.Properties.Settings.Default.ExportVideoProfile, Interview.Properties.Settings.Default.ExportVideoLevel, (int)Interview.Properties.Settings.Default.ExportVideoTargetCRF, Interview.Properties.Settings.Default.ExportVideoScaleFactor, (int)Interview.Properties.Settings.Default.ExportVideoBufferFactor, (int)Interview.Properties.Settings.Default.ExportAudioBitRate, (int)Interview.Properties.Settings.Default.ExportAudioChannels);
            }

            return exporter;
        }

        /// <summary>
        /// The name an export of the selected recording is offered under, as "Interview 42
        /// (2024-03-05T140709)".
        /// </summary>
        public string CurrentSuggestedBaseName
        {
            get { return "Interview " + SelectedRecording.RecordingID + " (" + SelectedRecording.DateRecordedLocal.ToString("s").Replace(":", "") + ")"; }
        }

        /// <summary>
        /// False, after telling the user, when ffprobe found the source unreadable (corrupt) or
        /// encrypted and the export type has to decode it.
        /// </summary>
        private bool SupportsExportFormat(MKVFileInfo fileInfo, ExportFileType targetFileType, bool detectEncryption, bool detectCorrupt)
        {
            // The corrupt check is tested first, so it wins when both flags are set. A status that
            // matches only a disabled check passes; for example, status -2 with detectEncryption
            // false returns true. The message names the target by its enum name.
            string problem = detectCorrupt && fileInfo.Status == -1 ? "could not be read (it may be damaged)"
                : detectEncryption && fileInfo.Status == -2 ? "is encrypted" : null;
            if (problem == null)
                return true;
            dialogService.ShowMessageBox($"The recording {problem} and cannot be exported as {targetFileType}.", "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        #endregion

        #region Checked recordings
        /// <summary>
        /// Counts checked recordings for the prompt; a count of zero still asks. No is the default
        /// button, so only an explicit Yes returns true.
        /// </summary>
        private bool ConfirmDeleteChecked()
        {
            int count = RecordingsInternal.Count(r => r.IsChecked);
            return dialogService.ShowMessageBox($"Delete the {count} checked recording(s)? This cannot be undone.", "Delete recordings",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Same confirmation pattern as bulk delete, with a question icon; true only when the user
        /// answers Yes.
        /// </summary>
        private bool ConfirmTakeOwnershipChecked()
        {
            int count = RecordingsInternal.Count(r => r.IsChecked);
            return dialogService.ShowMessageBox($"Take ownership of the {count} checked recording(s)?", "Take ownership",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }
        #endregion
    }
}
