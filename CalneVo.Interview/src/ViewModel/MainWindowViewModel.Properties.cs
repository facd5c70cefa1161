/*
 * Holds the main window view model's bindable state and wires it to the recording server. Most
 * properties either wrap a field and raise a change notification when set, or build a caption on
 * each read from shared state such as sbeSourceElement, RecordingBeingViewed and diskSpaceInfo.
 * The constructor stores the injected services, resolves the recordings folder from settings and
 * creates the playback and blink timers without starting them. StartUI then runs the startup
 * sequence: connecting popup, running-user authentication, UI configuration, recording list, live
 * view, SignalR connection, and finally Login and the recording importer. Messages pushed by the
 * server reach the hub proxy handlers, and each handler marshals onto the UI dispatcher before it
 * touches view-model state.
 */
using ErrorLog;

using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;


using CalneVo.Interview;
using CalneVo.Interview.Data.Entities.Client.Portable;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.DataExporters;
using CalneVo.Interview.FileExporter;
using CalneVo.Interview.Import;
using CalneVo.Interview.MediaInfo;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.Services.Security;
using CalneVo.Interview.Utility;
using CalneVo.Interview.WebClient;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;


using MessageBox = System.Windows.MessageBox;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Native handle for device-change notifications; it starts at IntPtr.Zero, the no-handle
        /// value, until one is stored.
        /// </summary>
        IntPtr deviceNotificationHandle = IntPtr.Zero;

        #region Properties that are visible outside this class

        /// <summary>
        /// Gets the caption text for the media position element
        /// </summary>
        public string MediaPositionString
        {
            // A formatted position is returned only when a source element exists, playback comes
            // from a file or a live recording, and a recording is selected; any other case,
            // including live stream preview, shows the placeholder. With USE_CLOCK_TIME,
            // MediaPosition is added to the recording's local start time of day in ticks: a
            // recording started at 14:00:00 and played 90 seconds in sums to the tick count for
            // 14:01:30, giving wall-clock time instead of elapsed time.
            get
            {
                if (sbeSourceElement != null)
                {
                    if (PlaybackSource == PlaybackSourceEnum.File || PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        if (RecordingBeingViewed != null)
                        {
                            if (USE_CLOCK_TIME)
                            {
                                return MediaTime.FormatMediaTime(RecordingBeingViewed.DateRecordedLocal.TimeOfDay.Ticks + sbeSourceElement.MediaPosition);
                            }
                            else
                            {
                                return MediaTime.FormatMediaTime(sbeSourceElement.MediaPosition);
                            }
                        }
                    }
                }

                return "--:--:--";
            }
        }

        /// <summary>
        /// Gets the caption text for the media end time element
        /// </summary>
        public string MediaEndTimeString
        {
            // Uses the same guards and placeholder as MediaPositionString but reads MediaDuration.
            // With clock time enabled it therefore shows the wall-clock time the recording ends,
            // not its length.
            get
            {
                if (sbeSourceElement != null)
                {
                    if (PlaybackSource == PlaybackSourceEnum.File || PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        if (RecordingBeingViewed != null)
                        {
                            if (USE_CLOCK_TIME)
                            {
                                return MediaTime.FormatMediaTime(RecordingBeingViewed.DateRecordedLocal.TimeOfDay.Ticks + sbeSourceElement.MediaDuration);
                            }
                            else
                            {
                                return MediaTime.FormatMediaTime(sbeSourceElement.MediaDuration);
                            }
                        }
                    }
                }

                return "--:--:--";
            }
        }

        private string exportStatus = "";

        /// <summary>
        /// Export settings kept between export operations; both extensions start empty and the
        /// report option defaults to producing both PDF and Word.
        /// </summary>
        ReportOptionsEnum reportOptions = ReportOptionsEnum.Create_PDF_and_Word;
        string nativeExportExtension = "";
        string compatibleExportExtension = "";

        /// <summary>
        /// Main and picture-in-picture volumes on a scale of -80 to 0, which the setters below
        /// enforce; both start at -80, the lowest end of that range.
        /// </summary>
        int audioVolumeMain = -80;
        int audioVolumePip = -80;

        public int AudioVolumeMain
        {
            get { return this.audioVolumeMain; }
            set
            {
                // Clamps the value into [-80, 0] before storing it: 5 becomes 0, -100 becomes -80,
                // and -30 is kept. An exception raised during notification is written to the error
                // log instead of propagating back into the binding.
                try
                {
                    int v = Math.Min(value, 0);
                    v = Math.Max(v, -80);
                    this.audioVolumeMain = v;
                    RaisePropertyChanged(() => this.AudioVolumeMain);
                }
                catch (Exception ex)
                {
                    this.errorLog.WriteException(ex);
                }
            }
        }

        public int AudioVolumePip
        {
            get { return this.audioVolumePip; }
            set
            {
                // Applies the same [-80, 0] clamp as AudioVolumeMain, independently, to the
                // picture-in-picture channel.
                try
                {
                    int v = Math.Min(value, 0);
                    v = Math.Max(v, -80);
                    this.audioVolumePip = v;
                    RaisePropertyChanged(() => this.AudioVolumePip);
                }
                catch (Exception ex)
                {
                    this.errorLog.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Gets a read-only list of floats containing the media positions of all bookmarks for the current Recording being viewed.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<BookmarkPos> BookmarkPositions
        {
            // Divides each bookmark's MediaTime by the media duration to get a 0-to-1 fraction for
            // placing marks along the slider; a bookmark at 30 in a duration of 120 yields 0.25.
            // Returns null rather than an empty list when there is no recording, no source element
            // or a zero duration, which also rules out dividing by zero.
            get
            {
                IList<BookmarkPos> positions = null;

                if (RecordingBeingViewed != null && sbeSourceElement != null)
                {
                    long mediaDuration = sbeSourceElement.MediaDuration;
                    if (mediaDuration > 0)
                    {
                        positions = new List<BookmarkPos>();
                        foreach (BookmarkViewModel bm in RecordingBeingViewed.Bookmarks)
                        {
                            // The cast to float keeps the division fractional; if both values are
                            // integers, dividing them directly would truncate toward 0.
                            positions.Add(new BookmarkPos((float)bm.MediaTime / mediaDuration));
                        }

                        return new ReadOnlyCollection<BookmarkPos>(positions);
                    }
                }

                return null;
            }
        }

        #region IsClosing property

        /// <summary>
        /// Indicates whether the window is in the process of shutting down.
        /// </summary>
        public bool IsClosing
        {
            get { return isClosing; }
        }

        #endregion // IsClosing property

        /// <summary>
        /// Gets/sets the BookmarkViewModel that is being edited by the user.
        /// </summary>
        public BookmarkViewModel BookmarkBeingEdited
        {
            get { return bookmarkBeingEdited; }
            // Raises the dependent BookmarkOperationTitle rather than this property's own name,
            // then refreshes commands so any command whose availability depends on an edit in
            // progress is re-evaluated.
            set
            {
                bookmarkBeingEdited = value;
                RaisePropertyChanged(() => this.BookmarkOperationTitle);
                RefreshCommands();
            }
        }

        /// <summary>
        /// Initial burn status text, Idle, used before any burn has reported.
        /// </summary>
        string burnStatus = "Idle";

        #region DiskSpaceUsedPercent property

        /// <summary>
        /// Gets a number to show on a progress bar indicating % of disk space in use
        /// </summary>
        public int DiskSpaceUsedPercent
        {
            get
            {
                // Stays 0 when no disk information has arrived yet or the calculation throws.
                int percentUsed = 0;
                try
                {
                    if (diskSpaceInfo != null)
                    {
                        // Used space is the total size minus the space available for recording, as
                        // a percentage of the total: with 500 GB total and 100 GB available, (500
                        // - 100) / 500 * 100 = 80. The float cast avoids integer division, and the
                        // int cast truncates, so 79.9 shows as 79.
                        percentUsed = (int)((diskSpaceInfo.TotalSize - GetAvailableRecordingSpace()) / (float)diskSpaceInfo.TotalSize * 100.0f);
                    }
                }
                catch (Exception ex)
                {
                    errorLog.WriteException(ex);
                }

                return percentUsed;
            }
        }

        #endregion // DiskSpaceUsedPercent property

        #region DiskSpaceRemainingString property

        /// <summary>
        /// Gets a string containing information about disk space remaining for recording
        /// </summary>
        public string DiskSpaceRemainingString
        {
            get
            {
                // Returns an empty string, not a placeholder, until the server has sent disk
                // information.
                if (diskSpaceInfo == null)
                {
                    return "";
                }

                try
                {
                    long availableRecordingSpace = GetAvailableRecordingSpace();

                    string timeRemaining = "";

                    // When no bit rate is known (the constructor sets 0), the time estimate stays
                    // empty and only the space figures are shown.
                    if (RecordingBitRate > 0)
                    {
                        // Converts free bytes to bits and divides by RecordingBitRate, treated as
                        // bits per second, to estimate the recording seconds left. For example, 45
                        // GB (48,318,382,080 bytes) at 4,000,000 bit/s gives about 96,637 s, which
                        // truncates to 26 hours.
                        double estimatedSeconds = (availableRecordingSpace * 8) / (double)RecordingBitRate;

                        int estimatedHours = (int)(estimatedSeconds / (60.0d * 60.0d));

                        // Counts whole hours only. Anything under 3,600 estimated seconds is
                        // reported as less than 1 hour, and exactly 1 hour uses the singular.
                        if (estimatedHours > 0)
                        {
                            timeRemaining = string.Format("(about {0} {1})", estimatedHours, estimatedHours > 1 ? "hours" : "hour");
                        }
                        else
                        {
                            timeRemaining = string.Format("(less than 1 hour)");
                        }
                    }

                    string result = "";

                    float totalSpaceGB = diskSpaceInfo.TotalSize / (float)(1024 * 1024 * 1024);
                    const float MB_SIZE = (1024 * 1024);
                    const float GB_SIZE = (1024 * 1024 * 1024);

                    // Picks the largest unit the free space exceeds: GB above 1 GB, MB above 1 MB,
                    // otherwise raw bytes, while the total is always given in GB. The #,# format
                    // rounds to a whole number with group separators, so 1234.6 prints as 1,235,
                    // and a value that rounds to 0 prints as nothing.
                    if (GB_SIZE < availableRecordingSpace)
                    {
                        result = string.Format("{0:#,#} GB free of {1:#,#} GB {2}", availableRecordingSpace / (float)GB_SIZE, totalSpaceGB, timeRemaining);
                    }
                    else if (MB_SIZE < availableRecordingSpace)
                    {
                        result = string.Format("{0:#,#} MB free of {1:#,#} GB {2}", availableRecordingSpace / (float)MB_SIZE, totalSpaceGB, timeRemaining);
                    }
                    else
                    {
                        result = string.Format("{0:#,#} bytes free of {1:#,#} GB {2}", availableRecordingSpace, totalSpaceGB, timeRemaining);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // On any failure the error is logged and an empty string is shown.
                    errorLog.WriteException(ex);
                }

                return "";
            }
        }

        #endregion // DiskSpaceRemainingString property

        #region DiskSpaceStatus property

        /// <summary>
        /// Gets the current disk space status of the Recorder
        /// </summary>
        public DiskSpaceStatus DiskSpaceStatus
        {
            get
            {
                // Reports Unknown until the first disk-space update has been stored; after that it
                // passes the server's status through.
                if (diskSpaceInfo == null)
                {
                    return DiskSpaceStatus.Unknown;
                }

                return diskSpaceInfo.DiskSpaceStatus;
            }
        }

        #endregion // DiskSpaceStatus property
        #region ProductVersionString property

        /// <summary>
        /// Gets a string containing the product version number
        /// </summary>
        public string ProductVersionString
        {
            get
            {
                // Reads the entry assembly's informational version attribute on every get and
                // prefixes it with v, so 2.1.0 appears as v2.1.0.
                var productVersion = Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                return "v" + productVersion.InformationalVersion;
            }
            private set { }
        }

        #endregion // ProductVersionString property

        #region IsMicrophoneMuted property

        /// <summary>
        /// Gets whether the microphones are muted or not.
        /// </summary>
        public bool IsMicrophoneMuted
        {
            get { return isMicrophoneMuted; }
            set
            {
                // Also raises MicMuteTooltipText, because that text is computed from the same
                // field and would otherwise stay stale in the UI.
                isMicrophoneMuted = value;
                RaisePropertyChanged(() => this.IsMicrophoneMuted);
                RaisePropertyChanged(() => this.MicMuteTooltipText);
            }
        }

        #endregion // IsMicrophoneMuted property
        #region CanMuteMicrophones property

        /// <summary>
        /// Gets/sets whether the microphones can be muted
        /// </summary>
        public bool CanMuteMicrophones
        {
            // Muting is offered only when recording is enabled and the stored flag is set; a null
            // RecordingEnabled counts as false.
            get { return this.RecordingEnabled.GetValueOrDefault() && this.canMuteMicrophones; }
            set
            {
                canMuteMicrophones = value;
                RaisePropertyChanged(() => this.CanMuteMicrophones);
            }
        }

        #endregion // CanMuteMicrophones property
        #region MicMuteTooltipText property

        /// <summary>
        /// Gets the tooltip text for the microphone mute toggle button
        /// </summary>
        public string MicMuteTooltipText
        {
            get
            {
                if (!isMicrophoneMuted)
                    return "Mute microphones";
                else
                    return "Unmute microphones";
            }
        }

        #endregion // MicMuteTooltipText property
        #region IsAutoStopWarn property

        /// <summary>
        /// These three warning flags start false and can only be set from inside the class; each
        /// setter raises its own change so bound indicators appear or clear.
        /// </summary>
        bool isAutoStopWarn = false;
        public bool IsAutoStopWarn
        {
            get { return isAutoStopWarn; }
            private set
            {
                isAutoStopWarn = value;
                RaisePropertyChanged(() => this.IsAutoStopWarn);
            }
        }

        #endregion // IsAutoStopWarn property

        #region RecordStopWarn property
        bool recordStopWarn = false;
        public bool RecordStopWarn
        {
            get { return recordStopWarn; }
            private set
            {
                recordStopWarn = value;
                RaisePropertyChanged(() => this.RecordStopWarn);
            }
        }

        #endregion // RecordStopWarn property
        #region RecordStartWarn property
        bool recordStartWarn = false;
        public bool RecordStartWarn
        {
            get { return recordStartWarn; }
            private set
            {
                recordStartWarn = value;
                RaisePropertyChanged(() => this.RecordStartWarn);
            }
        }

        #endregion // RecordStartWarn property

        /// <summary>
        /// DefaultValue is metadata only and assigns nothing. The value actually comes from the
        /// TransitionDelayMS setting in the constructor, and as an int it is 0 until then anyway.
        /// </summary>
        [DefaultValue(0)]
        int TransitionDelayMS { get; set; }

        #region LoggedInUserName property

        string loggedInUserName;
        public string LoggedInUserName
        {
            get
            {
                // make sure this is empty if not logged in /login required
                if (!this.RequiresLogin)
                {
                    return "";
                }

                return this.loggedInUserName;
            }
            set
            {
                // The setter stores the name whatever RequiresLogin is, so the getter hides it
                // only while login is not required.
                this.loggedInUserName = value;
                RaisePropertyChanged(() => this.LoggedInUserName);
            }
        }

        #endregion // LoggedInUserName property

        #region RecordingInProgressText property

        /// <summary>
        /// These status texts are plain notifying properties; the setters only store the value and
        /// notify.
        /// </summary>
        string recordingInProgressText;
        public string RecordingInProgressText
        {
            get { return recordingInProgressText; }
            set
            {
                recordingInProgressText = value;
                RaisePropertyChanged(() => this.RecordingInProgressText);
            }
        }

        #endregion // RecordingInProgressText property

        #region DiskSpaceWarningText property

        string diskSpaceWarningText;
        public string DiskSpaceWarningText
        {
            get { return diskSpaceWarningText; }
            set
            {
                diskSpaceWarningText = value;
                RaisePropertyChanged(() => this.DiskSpaceWarningText);
            }
        }

        #endregion // DiskSpaceWarningText property

        #region AutoStopWarningText property

        string autoStopWarningText;
        public string AutoStopWarningText
        {
            get { return autoStopWarningText; }
            set
            {
                autoStopWarningText = value;
                RaisePropertyChanged(() => this.AutoStopWarningText);
            }
        }

        #endregion // AutoStopWarningText property

        #region RecordingOwnerText property

        string recordingOwnerText;
        public string RecordingOwnerText
        {
            get { return recordingOwnerText; }
            set
            {
                recordingOwnerText = value;
                RaisePropertyChanged(() => this.RecordingOwnerText);
            }
        }

        #endregion RecordingOwnerText property

        #region CanShowAuditLogWindow property

        /// <summary>
        /// Returns whether the user can administer the recording service
        /// </summary>
        public bool CanShowAuditLogWindow
        {

            get
            {
                // True only for a current user whose CanConfigureSystem flag is set; with no
                // current user it is false.
                return CurrentUser != null && CurrentUser.CanConfigureSystem;
            }

            private set
            {
                // The private setter ignores its value and only raises the change, so assigning
                // anything makes bindings re-read the getter after the current user changes.
                RaisePropertyChanged(() => this.CanShowAuditLogWindow);
            }
        }

        #endregion // CanShowAuditLogWindow property

        #region CanShowSettingsDialog property

        /// <summary>
        /// Gets whether the user has permission to show the settings dialog.
        /// </summary>
        public bool CanShowSettingsDialog
        {
            get
            {
                // Uses the same condition as CanShowAuditLogWindow, and the private setter
                // likewise only triggers a re-read.
                return CurrentUser != null && CurrentUser.CanConfigureSystem;
            }

            private set
            {

                RaisePropertyChanged(() => this.CanShowSettingsDialog);
            }
        }

        #endregion // CanShowSettingsDialog property

        #region IsUploading property

        public bool IsUploading
        {
            get
            {
                // Recomputed on each read from RecordingsInternal; true when any recording is
                // either preparing or actively uploading.
                return (RecordingsInternal.Where(r => r.IsUploading || r.IsPreparingUpload).Count() > 0);
            }
        }

        #endregion // IsUploading property

        /// <summary>
        /// Replacing the list raises a change notification; adding items to the existing list does
        /// not.
        /// </summary>
        public List<CalneVo.Interview.Integrations.IIntegrationProvider> Integrations
        {
            get => integrationUIProviders;
            set
            {
                integrationUIProviders = value;
                RaisePropertyChanged(() => Integrations);
            }
        }

        List<CalneVo.Interview.Integrations.IIntegrationProvider> integrationUIProviders = new List<Integrations.IIntegrationProvider>();

        #endregion // Properties that are visible outside this class

        #region Private and internal members

        /// <summary>
        /// Absolute folder for recordings, resolved in the constructor.
        /// </summary>
        string recordingFileDir = "";
        string videoSource = "";

        /// <summary>
        /// Starts as a default AuthorizationService, which the constructor replaces with the
        /// injected one.
        /// </summary>
        private IAuthorizationService authorizationService = new AuthorizationService();

        /// <summary>
        /// Holds popup entries in last-in, first-out order.
        /// </summary>
        Stack<PopupStackEntry> popupStack = new Stack<PopupStackEntry>();

        /// <summary>
        /// Login is treated as required until something changes this flag.
        /// </summary>
        bool requiresLogin = true;

        bool playbackSourceStatusRecToggle = true;

        /// <summary>
        /// Contains the latest Recorder state from the server.
        /// </summary>
        public Recorder theRecorder = new Recorder();

        /// <summary>
        /// A nullable bool, so null is available as a third selection state besides true and false;
        /// it starts false.
        /// </summary>
        public Nullable<bool> allChecked = false;

        public string checkedInfo = "";

        #endregion // Private and internal members

        private IList<RecordingViewModel> pendingDeletedRecordings = new List<RecordingViewModel>();

        /// <summary>
        /// Stores the injected services and prepares state without starting anything:
        /// System.Timers.Timer instances are created disabled, and no server connection is made
        /// until StartUI. Any exception is written to the crash log and rethrown, so construction
        /// either completes or fails outright.
        /// </summary>
        public MainWindowViewModel(
            ErrorLogger errLog,
            IDialogService dialogService,
            IToastNotificationService toastService,
            AuthenticationCodeMaker serialNumberMaker,
            IInterviewerWebServiceClient client,
            IAuthenticationService authenticationService_,
            IAuthorizationService authorizationService_,
            InactivityMonitor inactivityMonitor)
        {
            try
            {
                // The burner view model is created first, and its property changes are forwarded
                // so BurnProgress and BurnStatus here follow it.
                DVDBurnerVM = new DVDBurnerViewModel(this, dialogService, toastService);
                DVDBurnerVM.PropertyChanged += DVDBurnerVM_PropertyChanged;

                // Captured here so handlers running on SignalR or timer threads can marshal work
                // back onto the UI thread; this requires a running WPF Application.
                this.uiDispatcher = System.Windows.Application.Current.Dispatcher;

                errorLog = errLog;

                this.authCodeMaker = serialNumberMaker;

                this.dialogService = dialogService;
                this.toastService = toastService;
                this.client = client;

                this.authenticationService = authenticationService_;
                this.authorizationService = authorizationService_;

                this.inactivityMonitor = inactivityMonitor;

                this.recordingsInternal = new ObservableCollection<RecordingViewModel>();

                var settings = Properties.Settings.Default;

                // Get the directory where recordings are imported
                recordingFileDir = settings.RecordingFileDir;

                // Fall back to LocalApplicationData.
                if (string.IsNullOrEmpty(recordingFileDir))
                {
                    recordingFileDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Ralrodor\CalneVo Interviewer\Recordings");
                }

                // If the setting is a relative path, make it an absolute path based on the current directory.
                if (!System.IO.Path.IsPathRooted(recordingFileDir))
                {
                    recordingFileDir = System.IO.Path.Combine(Directory.GetCurrentDirectory(), settings.RecordingFileDir);
                }

                // Settings are copied once, so later changes to the saved settings are not seen by
                // this instance.
                this.TransitionDelayMS = settings.TransitionDelayMS;

                this.MinimumAvailableRecordingMinutes = settings.MinimumAvailableRecordingMinutes;

                // Starting the bit rate at 0 makes DiskSpaceRemainingString omit the time estimate
                // until a rate is known.
                this.RecordingBitRate = 0L;

                // The position timer ticks every 100 ms while enabled, and the record indicator
                // blinks on a 750 ms cycle.
                this.mediaPositionTimer = new System.Timers.Timer();
                this.mediaPositionTimer.Elapsed += mediaPositionTimer_Elapsed;
                this.mediaPositionTimer.Interval = 100;

                this.recordIndicatorBlinkTimer = new System.Timers.Timer();
                this.recordIndicatorBlinkTimer.Elapsed += recordIndicatorBlinkTimer_Elapsed;
                this.recordIndicatorBlinkTimer.Interval = 750;

                var builder = new UriBuilder();

                if (!string.IsNullOrEmpty(settings.RemoteAccessDisplayUrl))
                {
                    builder = new UriBuilder(settings.RemoteAccessDisplayUrl);
                }

                builder.Host = System.Net.Dns.GetHostEntry(Environment.MachineName).HostName;

                this.RemoteAccessDisplayUrl = builder.Uri.AbsoluteUri;
            }
            catch (Exception ex)
            {
                errorLog.WriteCrash(string.Format("MainWindowViewModel::MainWindowViewModel - Could not construct MainWindowViewModel class: {0}", ex.ToString()));
                throw;
            }
        }

        private void DVDBurnerVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copies only the two burner properties this view model exposes and ignores any other
            // property name. The cast throws if the sender does not implement IDVDBurnerViewModel.
            var vm = (IDVDBurnerViewModel)sender;

            if (e.PropertyName == "BurnProgress")
            {
                BurnProgress = vm.BurnProgress;
            }

            if (e.PropertyName == "BurnStatus")
            {
                BurnStatus = vm.BurnStatus;
            }
        }

        async void OnRecordingServiceError()
        {
            // Runs on the UI thread through BeginInvoke because SignalR delivers messages on
            // another thread. Recording is disabled before the prompt, so it stays disabled
            // whatever the user answers. No is the default button, and Yes starts the Windows
            // shutdown command with /r, which restarts the PC.
            await uiDispatcher.BeginInvoke(new Action(() =>
            {
                this.RecordingEnabled = false;

                if (this.dialogService.ShowMessageBox($"The recording service failed and recording functionality has been disabled.  " +
                    $"Please restart your PC, and if this problem persists, contact CalneVo support.{Environment.NewLine}{Environment.NewLine}" +
                     "Restart PC now?", "Critical error", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Error, System.Windows.MessageBoxResult.No)
                        == System.Windows.MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start("ShutDown", "/r");
                }
            }));
        }

        async void OnRecorderRecycled(int recorderId)
        {
            // Refreshes the recorder state first, then switches to live view only when no
            // recording is being viewed and the recorder is not idle. A recycle therefore goes
            // unnoticed by someone watching playback or with an idle recorder. Errors are logged
            // as crashes instead of escaping onto the dispatcher.
            await uiDispatcher.BeginInvoke(new Action<int>(recorderNum =>
            {
                try
                {
                    UpdateRecorder();

                    // If watching a recording, don't change view
                    if (RecordingBeingViewed != null)
                        return;

                    // If the recorder is idle, the user doesn't need to know it has been recycled
                    if (TheRecorder.RecorderStatus == RecorderStatus.Idle)
                    {
                        return;
                    }

                    // Return to live view of Recorder
                    ReturnToLive(true);
                }
                catch (Exception ex)
                {
                    errorLog.WriteCrash(ex);
                }
            }), recorderId);
        }

        async void OnRecorderRecycling(int recorderId, bool isScheduled)
        {
            await uiDispatcher.BeginInvoke(new Action<int>(recorderNum =>
            {
                try
                {
                    // Shows the recorder's location, or Location Unknown when it is null;
                    // isScheduled only chooses the message.
                    if (isScheduled)
                    {
                        toastService.NotifyWithHeader(TheRecorder.Location ?? "Location Unknown", "Scheduled recycle in progress...");
                    }
                    else
                    {
                        toastService.NotifyWithHeader(TheRecorder.Location ?? "Location Unknown", "Unscheduled service recycle in progress...");
                    }
                }
                catch (Exception ex)
                {
                    errorLog.WriteCrash(ex);
                }
            }), recorderId);
        }

        async void OnRecorderUpdate(bool isRecording)
        {
            // UpdateRecorder runs first so the toast uses the current location. On stop, the
            // handler notifies, returns from a live record or live stream view to live preview,
            // and re-raises RecordingBeingViewed so bindings pick up the stopped state; on start
            // it only notifies. Disk space is refreshed in both cases because recording changes
            // free space.
            await uiDispatcher.BeginInvoke(new Action<bool>(isRecording_ =>
                {
                    UpdateRecorder();

                    if (isRecording_ == false)
                    {
                        toastService.NotifyWithHeader(TheRecorder.Location, "Recording stopped");

                        if (this.PlaybackSource == PlaybackSourceEnum.LiveRecord || this.PlaybackSource == PlaybackSourceEnum.LiveStream)
                        {
                            // If no longer recording, return to live preview
                            ReturnToLive(false);
                        }

                        RaisePropertyChanged(() => this.RecordingBeingViewed);
                    }
                    else
                    {
                        toastService.NotifyWithHeader(TheRecorder.Location, "Recording started");
                    }

                    UpdateDiskSpaceRemaining();
                }), isRecording);
        }

        async void OnRecordingUpdate(int recordingId)
        {
            // The dispatcher runs this async lambda as async void, so the BeginInvoke operation
            // completes at the first await inside RefreshRecording, not when the refresh finishes.
            await uiDispatcher.BeginInvoke(new Action<int>(async recId =>
            {
                await RefreshRecording(null, recId);
            }), recordingId);
        }

        async void OnRecordingUploadPreparing(int recordingId)
        {
            // Marks the recording as preparing and resets its progress to 0 so the bar starts
            // empty; IsUploading reports true for a recording in this state.
            await uiDispatcher.BeginInvoke(new Action<int>(recId =>
            {
                // Upload events are dropped while no user is logged in, and an id that
                // GetRecording cannot find is also ignored.
                if (!this.isLoggedIn)
                    return;

                RecordingViewModel rvm = GetRecording(recId);
                if (rvm != null)
                {
                    if (rvm != null)
                    {
                        rvm.OperationProgress = 0;
                        rvm.IsPreparingUpload = true;
                    }
                }
            }), recordingId);
        }

        async void OnRecordingUploadStarted(int recordingId)
        {
            // Moves the recording into the uploading state with progress reset to 0.
            await uiDispatcher.BeginInvoke(new Action<int>(recId =>
            {
                if (!this.isLoggedIn)
                    return;

                RecordingViewModel rvm = GetRecording(recId);
                if (rvm != null)
                {
                    if (rvm != null)
                    {
                        rvm.OperationProgress = 0;
                        rvm.IsUploading = true;
                    }
                }
            }), recordingId);
        }
        async void OnRecordingUploadComplete(int recordingId)
        {
            // Clears the uploading state and the canceller, so the operation can no longer be
            // cancelled, and announces completion with the recording id.
            await uiDispatcher.BeginInvoke(new Action<int>(recId =>
            {
                if (!this.isLoggedIn)
                    return;

                RecordingViewModel rvm = GetRecording(recId);
                if (rvm != null)
                {
                    if (rvm != null)
                    {
                        rvm.IsUploading = false;
                        rvm.OperationCanceller = null;
                        toastService.Notify($"Upload of recording {recId} complete");
                    }
                }
            }), recordingId);
        }

        async void OnRecordingUploadFailed(int recordingId, string message)
        {
            // Does the same clean-up as completion and appends the server's failure message to the
            // toast.
            await uiDispatcher.BeginInvoke(new Action<int, string>((recId, msg) =>
            {
                if (!this.isLoggedIn)
                    return;

                RecordingViewModel rvm = GetRecording(recId);
                if (rvm != null)
                {
                    if (rvm != null)
                    {
                        rvm.IsUploading = false;
                        rvm.OperationCanceller = null;
                        toastService.Notify($"Upload of recording {recId} failed: {msg}");
                    }
                }
            }), recordingId, message);
        }

        async void OnRecordingUploadProgress(int recordingId, int uploadProgress)
        {
            // Sets IsUploading as well as progress, so a progress message shows the upload as
            // active even if its start message never arrived.
            await uiDispatcher.BeginInvoke(new Action<int, int>((recId, progress) =>
            {
                if (!this.isLoggedIn)
                    return;

                RecordingViewModel rvm = GetRecording(recId);
                if (rvm != null)
                {
                    if (rvm != null)
                    {
                        rvm.IsUploading = true;
                        rvm.OperationProgress = progress;
                    }
                }
            }), recordingId, uploadProgress);
        }


        async void OnUpdateDiskSpace(DiskSpaceInfo dsi)
        {
            // Task.Run only queues the dispatcher call. The field is assigned on the UI thread,
            // where the disk-space getters read it, and UpdateDiskSpaceRemaining runs right after
            // so the new figures are shown. The await ends once the work is queued, not after it
            // has run.
            await Task.Run(() =>
            {
                uiDispatcher.BeginInvoke(new System.Action(() =>
                {
                    this.diskSpaceInfo = dsi;
                    UpdateDiskSpaceRemaining();
                }));
            });
        }

        async void OnPurgeCompleted()
        {
            await uiDispatcher.BeginInvoke(new System.Action(() =>
            {
                this.toastService.Notify("Auto-purge completed");
            }));
        }

        /// <summary>
        /// The order matters. The running user is authenticated before ConfigureUI runs, the
        /// recording list and live view are started before the SignalR connection begins pushing
        /// updates, and Login comes last, after the connecting popup is hidden.
        /// </summary>
        public async void StartUI()
        {
            ShowPopup(PopupDialogState.Connecting, null);

            errorLog.WriteDebugMessage("Authenticating running user account");

            // Authenticate the interactive local user's account
            runningPrincipal = await this.authenticationService.AuthenticateRunningUserAsSystemAccountAsync();
            // Cleared so that no name is shown before Login completes.
            LoggedInUserName = "";

            errorLog.WriteDebugMessage("Configuring UI");

            // Update the UI based on requiresLogin and the current configuration state
            await ConfigureUI();

            errorLog.WriteDebugMessage("UI configured");

            if (SupportsRemoteButton)
            {
                InitializeButtonController();
            }

            errorLog.WriteDebugMessage("Retrieving recording list");
            // Start loading the recording list
            RefreshRecordingList();

            errorLog.WriteDebugMessage("Recording list refreshed");

            // Start in live view
            ReturnToLive();

            UpdateDiskSpaceRemaining();
            UpdateMediaSlider();

            // The timeout handler is attached only when the monitor has a positive interval.
            // Logout goes through the dispatcher so the command runs on the UI thread, whatever
            // thread raised Timeout. When logout is not allowed, Enabled is cycled off and back
            // on, which leaves the monitor enabled.
            if (inactivityMonitor.Interval > 0)
            {
                inactivityMonitor.Timeout += (o, e) =>
                {
                    // If we can logout, do it
                    if (CanLogout())
                    {
                        uiDispatcher.BeginInvoke(new Action(() => LogoutCommand.Execute(null)));
                    }
                    else // Couldn't logout, don't let idle timeout occur again.
                    {
                        inactivityMonitor.Enabled = false;
                        inactivityMonitor.Enabled = true;
                    }
                };
            }

            await EnsureSignalRConnection();

            // The resource strings are read before the try so the catch below can format its
            // message; the {0} slot in serviceStartErrorMsg receives the exception message.
            string msgFormat = (string)Application.Current.FindResource("serviceStartErrorMsg");
            string errorDialogTitle = (string)Application.Current.FindResource("errorDialogTitle");
            string servicesStartingMsg = (string)Application.Current.FindResource("servicesStartingMsg");

            HidePopup();

            try
            {
                // Only Login and the importer start are covered here. An exception from either is
                // shown to the user and logged, and if Login throws the importer is not started.
                await Login();

                recordingImporter = new RecordingImporter(recordingFileDir);
                // The task from StartQueue is kept in recordingImporterTask rather than awaited,
                // so StartUI returns while importing carries on.
                recordingImporterTask = recordingImporter.StartQueue();
            }
            catch (Exception ex)
            {
                string msg = string.Format(msgFormat, ex.Message);

                // Appends one level of inner exception, so a wrapping error is shown together with
                // its cause's message.
                if (ex.InnerException != null)
                {
                    msg += " " + ex.InnerException.Message;
                }

                dialogService.ShowMessageBox(msg, errorDialogTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                errorLog.WriteException(ex);
            }
        }

        /// <summary>
        /// Builds and starts the hub connection only once; while hubConnection is set, later calls
        /// do nothing. Every handler and proxy subscription is registered before StartHub, because
        /// the SignalR client requires hub proxies to exist before the connection starts. Any
        /// failure is logged and shown in a message box.
        /// </summary>
        private async Task EnsureSignalRConnection()
        {
            try
            {
                if (this.hubConnection == null)
                {
                    errorLog.WriteInfoMessage("Creating SignalR hub connection");
                    // The hub uses the same base address as the web service client, and the
                    // default network credentials send the current Windows user's identity.
                    this.hubConnection = new HubConnection(client.BaseAddress.ToString());
                    // SignalR's trace output goes into the error log at the level chosen in
                    // settings.
                    hubConnection.TraceLevel = Properties.Settings.Default.SignalRTraceLevel;
                    hubConnection.TraceWriter = new ErrorLog.ErrorLogTraceWriter(errorLog);
                    hubConnection.Credentials = CredentialCache.DefaultNetworkCredentials;

                    errorLog.WriteDebugMessage("Assigning SignalR event handlers");
                    hubConnection.Error += (ex) =>
                    {
                        errorLog.WriteException(ex);
                    };

                    hubConnection.ConnectionSlow += () =>
                    {
                        errorLog.WriteInfoMessage("SignalR connection slow");
                    };

                    hubConnection.StateChanged += (stateChange) =>
                    {
                        errorLog.WriteDebugMessage("SignalR stateChange from {0} to {1}", stateChange.OldState.ToString(), stateChange.NewState.ToString());
                    };

                    // After an automatic reconnect, the popup is hidden, the reconnecting flag is
                    // cleared, recorder state is refreshed as after a recycle of recorder 1, and
                    // the recording list is reloaded synchronously on the UI thread to catch up on
                    // changes made while disconnected.
                    hubConnection.Reconnected += () =>
                    {
                        try
                        {
                            errorLog.WriteInfoMessage("SignalR reconnected");

                            HidePopup();

                            IsReconnecting = false;

                            OnRecorderRecycled(1);

                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    RefreshRecordingList(true);
                                }
                                catch (Exception ex)
                                {
                                    errorLog.WriteException(ex);
                                }
                            }));
                        }
                        catch (Exception ex)
                        {
                            errorLog.WriteException(ex);
                        }
                    };
                    // Shows the lost-connection popup and sets IsReconnecting before refreshing
                    // commands, so commands that check the flag are re-evaluated with it set.
                    hubConnection.Reconnecting += () =>
                    {
                        errorLog.WriteInfoMessage("SignalR reconnecting");

                        ShowPopup(PopupDialogState.LostConnection);

                        this.IsReconnecting = true;
                        RefreshCommands();
                    };
                    // Once the connection has closed, a one-shot timer retries StartHub after 5
                    // seconds. With AutoReset false the timer fires once per Closed event, and a
                    // failed retry is only logged.
                    hubConnection.Closed += () =>
                    {
                        errorLog.WriteInfoMessage("SignalR connection closed");

                        System.Timers.Timer reconnectTimer = new System.Timers.Timer()
                        {
                            Interval = 5000,
                            AutoReset = false,
                        };

                        reconnectTimer.Elapsed += async (o, e) =>
                        {
                            try
                            {
                                errorLog.WriteInfoMessage("Retrying SignalR connection");

                                await StartHub();

                                errorLog.WriteInfoMessage("SignalR connection re-established");

                                HidePopup();

                                this.IsReconnecting = false;
                                RefreshCommands();
                            }
                            catch (Exception ex)
                            {
                                errorLog.WriteException(ex);
                            }
                        };

                        reconnectTimer.Enabled = true;
                    };

                    errorLog.WriteDebugMessage("Creating SignalR hub proxy");
                    // Each On registration below maps a server message name to its handler, and
                    // every handler marshals its work onto the UI thread.
                    IHubProxy proxy = hubConnection.CreateHubProxy("InterviewerHub");

                    errorLog.WriteDebugMessage("Assigning SignalR message handlers");
                    proxy.On<bool>("recorderUpdate", (isRec) =>
                    {
                        OnRecorderUpdate(isRec);
                    });

                    proxy.On<int>("recordingUpdate", (recid) =>
                    {
                        OnRecordingUpdate(recid);
                    });

                    proxy.On<DiskSpaceInfo>("UpdateDriveSpace", (dsi) =>
                    {
                        this.OnUpdateDiskSpace(dsi);
                    });

                    // PurgeCompleted and recordingServiceError carry no arguments, so the handler
                    // methods are passed directly.
                    proxy.On("PurgeCompleted", OnPurgeCompleted);

                    proxy.On<int, bool>("recorderRecycling", (recorderId, isScheduled) =>
                    {
                        this.OnRecorderRecycling(recorderId, isScheduled);
                    });

                    proxy.On<int>("recorderRecycled", (recorderId) =>
                    {
                        this.OnRecorderRecycled(recorderId);
                    });

                    proxy.On("recordingServiceError", OnRecordingServiceError);

                    // read as a number of any form: Microsoft Graph's upload sends its percentage as a double
                    proxy.On<int, double>("recordingUploadProgress", (recId, progress) =>
                    {
                        // The cast truncates, so 42.7 percent shows as 42.
                        this.OnRecordingUploadProgress(recId, (int)progress);
                    });

                    proxy.On<int>("recordingUploadStarted", (recId) =>
                    {
                        this.OnRecordingUploadStarted(recId);
                    });

                    proxy.On<int>("recordingUploadPreparing", (recId) =>
                    {
                        this.OnRecordingUploadPreparing(recId);
                    });

                    proxy.On<int>("recordingUploadComplete", (recId) =>
                    {
                        this.OnRecordingUploadComplete(recId);
                    });

                    proxy.On<int, string>("recordingUploadFailed", (recId, message) =>
                    {
                        this.OnRecordingUploadFailed(recId, message);
                    });

                    errorLog.WriteDebugMessage("Starting SignalR hub");

                    // Started last, after all registrations, so no early message arrives without a
                    // handler.
                    await StartHub();

                    errorLog.WriteDebugMessage("SignalR hub started");
                }
            }
            catch (Exception ex)
            {
                // Logs and shows the error but does not rethrow, so StartUI goes on to Login even
                // when the hub could not be set up.
                errorLog.WriteExceptionAndShowMessageBox(ex, "Exception creating SignalR connection");
            }
        }
    }
}
