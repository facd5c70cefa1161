/*
 * Connects this main window view model to the interview server and keeps its recording list and
 * live monitor in step with the server. ConfigureUI reads the server's UI configuration and sets
 * the flags that Login then checks to choose between the login popup and signing in as the running
 * user. Every successful login ends in RefreshRecordingList, which reloads UsersLookup, rebuilds
 * or merges the recording list and then reads the recorder. ReturnToLive and the command guards
 * later depend on TheRecorder and RecordingBeingViewed as set there. The command properties pair
 * each action with a can-execute check, and most of those checks refuse while a popup is showing.
 */
using ErrorLog;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Win32;
using CalneVo.Interview;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.DataExporters;
using CalneVo.Interview.FileExporter;
using CalneVo.Interview.Import;
using CalneVo.Interview.Integrations;
using CalneVo.Interview.MediaInfo;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Properties;
using CalneVo.Interview.Services;
using CalneVo.Interview.Services.Security;
using CalneVo.Interview.SignalRUtils;
using CalneVo.Interview.Utility;
using CalneVo.Interview.VideoExport;
using CalneVo.Interview.View;
using CalneVo.Interview.WPFMediaKitExtensions.Controls;
using CalneVo.USBButtonController;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Starts the hub connection with one of two transports. It uses an
        /// IgnoreUntrustedRootHttpClient only when the client's base address is https and the
        /// IgnoreUntrustedCert setting is on. Every other case, plain http included, uses long
        /// polling.
        /// </summary>
        private async Task StartHub()
        {
            if(client.BaseAddress.Scheme == "https" && Settings.Default.IgnoreUntrustedCert)
            {
                await hubConnection.Start(new IgnoreUntrustedRootHttpClient());
            }
            else
            {
                await hubConnection.Start(new LongPollingTransport()); 
            }
        }

        /// <summary>
        /// Must finish before Login, because Login branches on the RequiresLogin value stored here.
        /// Integrations are configured last, after the product name and the feature flags have been
        /// applied.
        /// </summary>
        private async Task ConfigureUI()
        {
            uiConfig = await client.GetUIConfigurationAsync();
            RecordingEnabled = uiConfig.SupportsRecording;
            RequiresLogin = uiConfig.RequiresLogin;
            SupportsRemoteButton = uiConfig.SupportsRemoteButton;
            SupportsWebClient = uiConfig.SupportsWebClient;
            MainWindowTitle = uiConfig.ProductName;
            await ConfigureIntegrationsAsync();
        }

        /// <summary>
        /// When no login is required, this signs in with runningPrincipal straight away and
        /// rebuilds the list (merge false). That replaces the list and view source instead of
        /// merging into them.
        /// </summary>
        private async Task Login()
        {
            if (RequiresLogin)
            {
                ShowLoginView();
            }
            else
            {
                await LoginAsync(runningPrincipal);
                RefreshRecordingList(false);
            }
        }

        /// <summary>
        /// Builds a fresh LoginViewModel each time it is called and shows it as the Login popup.
        /// All follow-up work runs in the PropertyChanged handler once that view model reports
        /// "LoggedIn".
        /// </summary>
        private void ShowLoginView()
        {
            var lvm = new LoginViewModel(authenticationService);
            lvm.DialogService = dialogService;
            lvm.UserName = "";
            // The handler is an async lambda, so it runs as async void. Any exception has to be
            // caught inside it, which is why the whole sequence sits in a try block.
            lvm.PropertyChanged += async (o, e) =>
            {
                if (e.PropertyName == "LoggedIn")
                {
                    try
                    {
                        await LoginAsync(lvm.LoggedInPrincipal);
                        errorLog.WriteInfoMessage("User '{0}' successfully logged in", LoggedInUserName);
                        HidePopup();
                        RefreshRecordingList(false);
                        ReturnToLive();
                        // The inactivity monitor is switched on only for a positive interval. For
                        // example, an Interval of 0 leaves it disabled, while 300 enables it.
                        inactivityMonitor.Enabled = inactivityMonitor.Interval > 0;
                    }
                    catch (Exception ex)
                    {
                        errorLog.WriteExceptionAndShowMessageBox(ex, "Error logging in");
                        // LoginAsync sets IsLoggedIn only after the server login succeeds. A
                        // failure in the server call therefore leaves IsLoggedIn false and skips
                        // the logout. A failure after that point, such as during the list refresh,
                        // logs the user out again.
                        if (IsLoggedIn)
                        {
                            LogoutCommand.Execute(null);
                        }
                    }
                }
            };

            ShowPopup(PopupDialogState.Login, lvm);
        }

        /// <summary>
        /// The principal's Identity is cast to InterviewerIdentity, so any other identity type
        /// throws an InvalidCastException here. loggedInPrincipal is stored before the server call,
        /// so it stays set even if client.LoginAsync throws.
        /// </summary>
        private async Task LoginAsync(InterviewerPrincipal ip)
        {
            loggedInPrincipal = ip;
            await client.LoginAsync(((InterviewerIdentity)loggedInPrincipal.Identity).User);
            LoggedInUserName = loggedInPrincipal.Identity.Name;
            IsLoggedIn = true;
            CurrentUser = new UserVM(((InterviewerIdentity)loggedInPrincipal.Identity).User);
        }



        /// <summary>
        /// The order matters. The server logout needs CurrentUser.Id, so it has to run before
        /// CurrentUser is cleared. Afterwards, popups and integrations are closed and the running
        /// user is signed back in as the system account.
        /// </summary>
        private async Task Logout()
        {
            RecordingBeingViewed = null;
            await client.LogoutAsync(CurrentUser.Id);
            IsLoggedIn = false;
            loggedInPrincipal = null;
            CurrentUser = null;
            LoggedInUserName = "";
            CurrentUser = null;
            ClearPopupStack();
            LogoutIntegrations();
            await authenticationService.AuthenticateRunningUserAsSystemAccountAsync();
        }

        private void LogoutIntegrations()
        {
            // Calls Logout on each integration UI provider in list order.
            integrationUIProviders.ForEach(i => i.Logout());
        }

        /// <summary>
        /// Returns the Description of the single UsersLookup entry whose ID equals
        /// TheRecorder.OwnerId, or an empty string when there is no match. A duplicate ID in
        /// UsersLookup makes SingleOrDefault throw.
        /// </summary>
        private string UserNameFromID(int userID)
        {
            LookupItem lookup = UsersLookup.SingleOrDefault(l => l.ID == TheRecorder.OwnerId);
            if(lookup == null)
            {
                lookup = new LookupItem { Description = ""};
            }
            return lookup.Description;
        }

        /// <summary>
        /// Reads the recorder state from the server synchronously and copies it into the properties
        /// the status display binds to.
        /// </summary>
        private void UpdateRecorder()
        {
            TheRecorder = client.GetRecorder();
            CanMuteMicrophones = TheRecorder.CanMuteMicrophones;
            RecordingBitRate = TheRecorder.RecordingBitRate;
            if (TheRecorder.RecorderStatus == RecorderStatus.Recording)
            {
                RecordingInProgressText = "Recording";
                var userName = UserNameFromID(TheRecorder.OwnerId);
                // An empty or whitespace owner name reads as "wall button". For example, an
                // OwnerId with no lookup entry shows "Started by wall button".
                RecordingOwnerText = "Started by " + (String.IsNullOrWhiteSpace(userName) ? "wall button" : userName);
            }
            else
            {
                RecordingInProgressText = "Idle";
                RecordingOwnerText = "";
            }
        }

        /// <summary>
        /// With merge true, the fresh server list is merged into the existing collection, so the
        /// current view and its sort are kept. With merge false, a new collection and
        /// CollectionViewSource are built. The users lookup is reloaded first because each row's
        /// owner and recorder names are resolved from it.
        /// </summary>
        private void RefreshRecordingList(bool merge = true)
        {
            errorLog.WriteDebugMessage("Refreshing recording list");
            UsersLookup = client.GetUsersLookup().ToList();
            errorLog.WriteDebugMessage("   Users lookup refreshed");
            // When logged out, the server is not asked for recordings, and the list becomes empty
            // either way.
            if (isLoggedIn)
            {
                IEnumerable<Recording> recordings = client.GetRecordings();
                errorLog.WriteDebugMessage("   Recording list retrieved");
                var rvms = recordings.Select(r =>
                {
                    Recording rTemp = r;
                    // An owner or recorder ID missing from the lookup gives an empty name instead
                    // of null. For example, an OwnerID of 12 with no entry 12 gives an owner name
                    // of "".
                    LookupItem lookup = UsersLookup.SingleOrDefault(kvp => kvp.ID == r.OwnerID);
                    if (lookup == null)
                    {
                        lookup = new LookupItem { Description = ""};
                    }
                    string ownerName = lookup.Description;
                    lookup = UsersLookup.SingleOrDefault(kvp => kvp.ID == r.RecordedByID);
                    if (lookup == null)
                    {
                        lookup = new LookupItem { Description = "" };
                    }
                    return CreateRecordingViewModel(rTemp, ownerName, lookup.Description);
                }
                    ).ToList();
                errorLog.WriteDebugMessage("   RecordingViewModel list created");
                if (merge)
                {
                    // MergeRecordings receives a new collection even when logged out, so rows that
                    // are no longer returned can be taken off the shown list.
                    MergeRecordings(new ObservableCollection<RecordingViewModel>(rvms));
                }
                else
                {
                    recordingsInternal = new ObservableCollection<RecordingViewModel>(rvms);
                }
            }
            else
            {
                if (merge)
                {
                    MergeRecordings(new ObservableCollection<RecordingViewModel>());
                }
                else
                {
                    recordingsInternal = new ObservableCollection<RecordingViewModel>();
                }

                errorLog.WriteDebugMessage("   Using empty recording list (not logged in)");
            }
            if (!merge)
            {
                // A new view source is created only on a rebuild. Its sort descriptions are
                // cleared before the change notification and the RecordingID sort is added after
                // it.
                RecordingsViewSource = new CollectionViewSource();
                RecordingsViewSource.Source = recordingsInternal;
                RecordingsViewSource.SortDescriptions.Clear();
            }
            RaisePropertyChanged(() => RecordingsViewSource);
            if(!merge)
            {
                // Newest first by RecordingID. For example, IDs 3, 7 and 5 show as 7, 5, 3.
                RecordingsViewSource.SortDescriptions.Add(new SortDescription("RecordingID", ListSortDirection.Descending));
            }
            errorLog.WriteDebugMessage("   Updating recorder");
            // The recorder is read after the list is in place, because its status and owner text
            // depend on the users lookup loaded above.
            UpdateRecorder();
            errorLog.WriteDebugMessage("   Recorder updated");
            UpdateAllChecked();
            RefreshCommands();
            errorLog.WriteDebugMessage("Recording list refreshed");
        }

        /// <summary>
        /// Refreshes one row. A recording that is passed in is used as given; a null one is fetched
        /// by id. The list entry found by id is then updated, removed or added depending on whether
        /// the fetch produced a view model. The check state and commands are refreshed only if the
        /// list changed.
        /// </summary>
        private async Task RefreshRecording(Recording r, int id = -1)
        {
            bool modified = false;
            if (isLoggedIn)
            {
                RecordingViewModel rvmNew = null;
                try
                {
                    if (r == null)
                    {
                        r = await client.GetRecordingAsync(id);
                    }

                    // Names are resolved against the UsersLookup loaded by the last full refresh.
                    // A user added since then gives an empty name.
                    LookupItem lookup = UsersLookup.SingleOrDefault(kvp => kvp.ID == r.OwnerID);
                    if (lookup == null)
                    {
                        lookup = new LookupItem { Description = "" };
                    }
                    string ownerName = lookup.Description;
                    lookup = UsersLookup.SingleOrDefault(kvp => kvp.ID == r.RecordedByID);
                    if (lookup == null)
                    {
                        lookup = new LookupItem { Description = "" };
                    }
                    rvmNew = CreateRecordingViewModel(r, ownerName, lookup.Description);
                }
                catch (Exception)
                {
                    // leave rvmNew as null - means recording not found or access denied, so remove it from list
                } 
                // There are three outcomes. An existing row with a new view model is updated in
                // place. An existing row without one is removed, for example when the fetch
                // failed. A missing row is added only when a view model was built.
                RecordingViewModel rvmOld = GetRecording(id);
                if(rvmOld != null)
                {
                    modified = true;
                    if(rvmNew != null)
                    {
                        UpdateRecording(rvmOld, rvmNew);
                    }
                    else
                    {
                        RemoveRecording(rvmOld);
                    }
                }
                else
                {
                    if(rvmNew != null)
                    {
                        modified = true;
                        RecordingsInternal.Add(rvmNew);
                    }
                }
            }

            if(modified)
            {
                UpdateAllChecked();
                RefreshCommands();
            }
            // Runs whether or not the list changed. It returns to the live view when nothing is
            // being viewed or when the viewed recording is the one just refreshed.
            if (isLoggedIn)
            {
                if (RecordingBeingViewed == null || RecordingBeingViewed.RecordingID == id)
                {
                    ReturnToLive();
                }
            }
        }

        private RecordingViewModel CreateRecordingViewModel(Recording r, string ownerName, string createdByName)
        {
            // The view model is given this main view model as well as the resolved owner and
            // creator names.
            RecordingViewModel rvm = new RecordingViewModel(r, this, ownerName, createdByName);
            return rvm;
        }

        #region Commands

        public void ShutdownUI()
        {
        }

        /// <summary>
        /// Each command property below creates a new RelayCommand every time it is read, so a
        /// binding keeps whichever instance it read.
        /// </summary>
        public ICommand TogglePlaybackCommand
        {
            get
            {
                return new RelayCommand(TogglePlaybackExecute, CanTogglePlaybackExecute);
            }
        }

        public ICommand StartRecordingCommand
        {
            get { return new RelayCommand(StartRecordingExecute, CanStartRecordingExecute); }
        }

        public ICommand StopRecordingCommand
        {
            get { return new RelayCommand(StopRecordingExecute, CanStopRecordingExecute); }
        }

        public ICommand StartPrivateRecordingCommand
        {
            get { return new RelayCommand(StartPrivateRecordingExecute, CanStartPrivateRecordingExecute); }
        }

        public ICommand DeleteRecordingCommand
        {
            get
            {
                return new RelayCommand(DeleteRecordingExecute, CanDeleteRecordingExecute);
            }
        }

        public ICommand PlayRecordingCommand
        {
            get { return new RelayCommand(PlayRecordingExecute, CanPlayRecordingExecute); }
        }

        public ICommand CancelDeleteRecordingCommand
        {
            get { return new RelayCommand(CancelDeleteRecordingExecute, CanCancelDeleteRecordingExecute); }
        }

        public ICommand DoDeleteRecordingCommand
        {
            get { return new RelayCommand(DoDeleteRecordingExecute, CanDoDeleteRecordingExecute); }
        }

        public ICommand CancelTakeOwnershipCommand
        {
            get { return new RelayCommand(CancelTakeOwnershipExecute, CanCancelTakeOwnershipExecute); }
        }

        public ICommand DoTakeOwnershipCommand
        {
            get { return new RelayCommand(DoTakeOwnershipExecute, CanDoTakeOwnershipExecute); }
        }

        public ICommand VideoSourceOpenedCommand
        {
            get
            {
                return new RelayCommand<object>(VideoSourceOpenedExecute);
            }
        }

        public ICommand VideoSourceClosedCommand
        {
            get
            {
                return new RelayCommand<SBESourceElement>(VideoSourceClosedExecute);
            }
        }

        public ICommand VideoSourceFailedCommand
        {
            get
            {
                return new RelayCommand<SBESourceElement>(VideoSourceFailedExecute);
            }
        }

        public ICommand JumpToStartCommand
        {
            get
            {
                return new RelayCommand(JumpToStartExecute, CanJumpToStartExecute);
            }
        }

        public ICommand StepForwardCommand
        {
            get
            {
                return new RelayCommand(StepForwardExecute, CanStepForwardExecute);
            }
        }

        public ICommand StepBackwardCommand
        {
            get
            {
                return new RelayCommand(StepBackwardExecute, CanStepBackwardExecute);
            }
        }

        public ICommand ReturnToLiveCommand
        {
            get
            {
                return new RelayCommand(ReturnToLiveExecute, CanReturnToLiveExecute);
            }
        }

        public ICommand MediaPositionSliderMouseDownCommand
        {
            get
            {
                return new RelayCommand<MouseButtonEventArgs>(MediaPositionSliderMouseDownExecute);
            }
        }

        public ICommand MediaPositionSliderMouseUpCommand
        {
            get
            {
                return new RelayCommand<MouseButtonEventArgs>(MediaPositionSliderMouseUpExecute);
            }
        }

        public ICommand EditRecordingCommand
        {
            get
            {
                return new RelayCommand(EditRecordingExecute, CanEditRecordingExecute);
            }
        }

        public ICommand ViewRecordingCommand
        {
            get { return new RelayCommand(ViewRecordingExecute, CanViewRecordingExecute); }
        }

        public ICommand AddBookmarkCommand
        {
            get { return new RelayCommand(AddBookmarkExecute, CanAddBookmarkExecute); }
        }

        public ICommand EditBookmarkCommand
        {
            get { return new RelayCommand(EditBookmarkExecute, CanEditBookmarkExecute); }
        }

        public ICommand ViewBookmarkCommand
        {
            get { return new RelayCommand(ViewBookmarkExecute, CanViewBookmarkExecute); }
        }

        public ICommand CancelBookmarkEditCommand
        {
            get { return new RelayCommand(CancelBookmarkEditExecute, CanCancelBookmarkEditExecute); }
        }
        public ICommand ApplyBookmarkEditCommand
        {
            get { return new RelayCommand(ApplyBookmarkEditExecute, CanApplyBookmarkEditExecute); }
        }

        public ICommand GoToBookmarkCommand
        {
            get { return new RelayCommand(GoToBookmarkExecute, CanGoToBookmarkExecute); }
        }

        public ICommand TestBookmarkCommand
        {
            get { return new RelayCommand<long>(TestBookmarkExecute); }
        }

        public ICommand DeleteBookmarkCommand
        {
            get { return new RelayCommand(DeleteBookmarkExecute, CanDeleteBookmarkExecute); }
        }

        /// <summary>
        /// The DVD commands are taken from DVDBurnerVM, so their enabled state comes from that view
        /// model rather than from this one.
        /// </summary>
        public ICommand BurnRecordingToDVDCommand
        {
            get
            {
                return DVDBurnerVM.BurnRecordingToDVDCommand;
            }
        }

        public ICommand CancelBurnDVDCommand
        {
            get
            {
                return DVDBurnerVM.CancelBurnDVDCommand;
            }
        }

        public ICommand SkipDiscDVDCommand
        {
            get
            {
                return DVDBurnerVM.SkipDiscDVDCommand;
            }
        }

        public ICommand ShowSettingsDialogCommand
        {
            get
            {
                return new RelayCommand(ShowSettingsDialogExecute, CanShowSettingsDialogExecute);
            }
        }

        public ICommand ToggleMicrophoneMuteCommand
        {
            get { return new RelayCommand(ToggleMicrophoneMuteExecute, CanToggleMicrophoneMuteExecute); }
        }

        /// <summary>
        /// The execute action does nothing. The command only carries CanUploadRecordingExecute,
        /// which decides whether the upload dropdown is enabled.
        /// </summary>
        public ICommand ShowUploadDropdownCommand
        {
            get
            {
                return new RelayCommand(() => { }, CanUploadRecordingExecute);
            }
        }

        public ICommand ShowAuthenticationCodeDialogCommand
        {
            get
            {
                // Enabled only for a logged-in user with no popup open.
                return new RelayCommand(ShowAuthenticationCodeDialogExecute, () => IsLoggedIn && !IsPopupShowing());
            }
        }

        public ICommand ShowAuditLogWindowCommand
        {
            get { return new RelayCommand(ShowAuditLogWindowExecute, CanShowAuditLogWindowExecute); }
        }

        /// <summary>
        /// Enabled when no popup is open and there is at least one recording. It applies the
        /// current AllChecked value to every row and clears the selection.
        /// </summary>
        public ICommand CheckAllRecordingsCommand
        {
            get
            {
                // Only an AllChecked of exactly true checks all rows; false or null unchecks them.
                return new RelayCommand(
                    () => ApplyCheckStateToRecordings(AllChecked == true, true),
                    () => !IsPopupShowing() && RecordingsInternal.Count() > 0
                );
            }
        }

        /// <summary>
        /// Only rows whose state differs from the target are changed. For example, with 5 rows of
        /// which 2 are checked, a value of true makes 3 SetIsChecked calls. The all-checked state
        /// is then recomputed.
        /// </summary>
        private void ApplyCheckStateToRecordings(bool value, bool clearSelectedRecording)
        {
            foreach (var r in RecordingsInternal.Where(z => z.IsChecked == !value))
            {
                r.SetIsChecked(value, true);
            }
            UpdateAllChecked();
            if (clearSelectedRecording)
            {
                this.SelectedRecording = null;
            }
        }

        public ICommand DeleteCheckedRecordingsCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        // Nothing is deleted unless the user confirms. Errors from the delete are
                        // reported in a message box rather than rethrown.
                        if(ConfirmDeleteChecked())
                        {
                            try
                            {
                                // skips recordings in use and takes the deleted ones off the list
                                DeleteRecordings(RecordingsInternal.Where(r => r.IsChecked));
                            }
                            catch (Exception ex)
                            {
                                errorLog.WriteExceptionAndShowMessageBox(ex, "Error deleting recordings");
                            }
                        }
                    },
                    () => !IsPopupShowing() && RecordingsInternal.Count(r => r.IsChecked) > 0);
            }
        }

        public ICommand TakeOwnershipCheckedRecordingsCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        // Ownership is taken only after the user confirms, and any failure is
                        // shown in a message box.
                        if (ConfirmTakeOwnershipChecked())
                        {
                            try
                            {
                                // merges the server's answer into each recording shown
                                TakeOwnership(RecordingsInternal.Where(r => r.IsChecked));
                            }
                            catch (Exception ex)
                            {
                                errorLog.WriteExceptionAndShowMessageBox(ex, "Error taking ownership of recordings");
                            }
                        }
                    },
                    () => !IsPopupShowing() && RecordingsInternal.Count(r => r.IsChecked) > 0);
            }
        }

        public ICommand AssignCheckedRecordingsCommand
        {
            get
            {
                // Like the other bulk commands, this one needs at least one checked row and no
                // open popup.
                return new RelayCommand(AssignCheckedRecordingsExecute, () => !IsPopupShowing() && RecordingsInternal.Count(r => r.IsChecked) > 0);
            }
        }

        /// <summary>
        /// Logging out is blocked while any export, import, DVD burn, reconnect or upload is
        /// running, or while a popup is open.
        /// </summary>
        private bool CanLogout()
        {
            return isLoggedIn && !IsPopupShowing() && !IsExporting && !IsImporting && !IsBurning && !IsReconnecting && !IsUploading;
        }

        public ICommand LogoutCommand
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    // The name is logged before Logout, because Logout clears loggedInPrincipal.
                    errorLog.WriteInfoMessage("User '{0}' logged off", loggedInPrincipal.Identity.Name);
                    await Logout();
                    // After Logout the user is no longer logged in, so this rebuild produces an
                    // empty list. The login popup is shown last, once the monitor is stopped and
                    // any modal dialog is cancelled.
                    RefreshRecordingList(false);
                    ReturnToLive();
                    inactivityMonitor.Enabled = false;
                    dialogService.CancelModalDialog();
                    ShowLoginView();
                }
                , () =>
                {
                    return CanLogout();
                });
            }
        }

        
        private void ReturnToLiveExecute()
        {
            ReturnToLive();
        }

        /// <summary>
        /// Points the player at the live picture. It returns early when recording is disabled (null
        /// counts as off), when nobody is logged in (the viewed recording is also cleared), or when
        /// the current user may not start recordings. With force true, a new live source is built
        /// even if the live stream is already showing.
        /// </summary>
        private void ReturnToLive(bool force = false)
        {
            if (!RecordingEnabled.GetValueOrDefault())
            {
                return;
            }
            if (!IsLoggedIn)
            {
                RecordingBeingViewed = null;
                return;
            }
            if (!CurrentUser.CanStartRecording)
            {
                return;
            }
            bool transitionDelay = false;
            if (TheRecorder.RecorderStatus == RecorderStatus.Recording)
            {
                // While recording, there are two cases. If the recording being viewed is the one
                // in progress, the source jumps to its live point and playback starts if it was
                // stopped. Otherwise that recording is selected from the list, or the selection is
                // cleared when it is not listed.
                if (RecordingBeingViewed != null && RecordingBeingViewed.RecordingID == TheRecorder.RecordingId)
                {
                    sbeSourceElement?.GoLive();
                    try
                    {
                        if (!IsVideoPlaying)
                        {
                            PlaySBESource();
                        }
                    }
                    catch (Exception ex)
                    {
                        errorLog.WriteException(ex);
                    }
                }
                else
                {
                    RecordingViewModel rvm = GetRecording(TheRecorder.RecordingId);
                    if (rvm != null)
                    {
                        RecordingBeingViewed = rvm;
                    }
                    else
                    {
                        RecordingBeingViewed = null;
                    }
                }
            }
            else
            {
                // When not recording and already on the live stream, jumping to live is enough,
                // unless force is set or no source element exists.
                if (PlaybackSource == PlaybackSourceEnum.LiveStream && !force && sbeSourceElement != null)
                {
                    sbeSourceElement.GoLive();
                    return;
                }
                // Note: SBESource is awkward - build a new one each time
                try
                {
                    if (RecordingBeingViewed != null)
                    {
                        // The viewed recording is stopped and then cleared through its backing
                        // field, with the change notification raised by hand.
                        RecordingBeingViewed.IsPlaying = false;
                        recordingBeingViewed = null;
                        RaisePropertyChanged(() => RecordingBeingViewed);
                    }
                    Uri u = new Uri(TheRecorder.StreamURI);
                    LiveMonitorStubFileName = u.LocalPath;
                    startOfLiveStream = TheRecorder.StartTime;
                    // Thread.Sleep blocks the calling thread for TransitionDelayMS before the new
                    // source is assigned.
                    Thread.Sleep(TransitionDelayMS);
                    // The recorder status is read again after the delay. If it now reports
                    // Recording, the live stream is chosen; otherwise the live stub is chosen.
                    // VideoSource is set last, after PlaybackSource.
                    PlaybackSource = TheRecorder.RecorderStatus == RecorderStatus.Recording && !transitionDelay ? PlaybackSourceEnum.LiveStream : PlaybackSourceEnum.LiveStub;
                    VideoSource = LiveMonitorStubFileName;
                }
                catch (Exception ex)
                {
                    errorLog.WriteException(ex);
                    dialogService.ShowMessageBox("Could not start live monitor");
                }
            }
        }

        private bool CanReturnToLiveExecute()
        {
            // Needs no open popup and a current user who may start recordings. While a recording
            // runs, that recording must also be in the list, because ReturnToLive selects it from
            // there.
            return !IsPopupShowing() && CurrentUser != null && CurrentUser.CanStartRecording && ((TheRecorder.RecorderStatus != RecorderStatus.Recording) || GetRecording(TheRecorder.RecordingId) != null);
        }

        private long GetAvailableRecordingSpace()
        {
            // Reports 0 bytes while no disk information is available.
            if (diskSpaceInfo == null)
            {
                return 0;
            }
            return (long)diskSpaceInfo.AvailableFreeSpace;
        }

        private bool IsEnoughSpaceForRecording()
        {
            // Only the LessThanSafeMinimum status counts as too little space; every other status
            // allows recording.
            return DiskSpaceStatus != Interview.Data.Entities.Client.Portable.Models.DiskSpaceStatus.LessThanSafeMinimum;
        }

        private async void StartRecordingExecute()
        {
            // Starts a normal, non-private recording only when the recorder is Idle. A failure is
            // written to the error log and not shown to the user.
            if (TheRecorder.RecorderStatus == RecorderStatus.Idle)
            {
                try
                {
                    await StartRecording(false);
                }
                catch
                {
                    errorLog.WriteErrorMessage("Error starting recording");
                }
            }
        }

        private async void StopRecordingExecute()
        {
            if (TheRecorder.RecorderStatus == RecorderStatus.Recording)
            {
                RecordingViewModel rvm = GetRecording(TheRecorder.RecordingId);
                int recordingToSelectAfterStop = -1;
                // The recording is stopped only if the running recording is in the list and the
                // user confirms. The confirmation also picks the recording to select afterwards,
                // which is -1 unless the dialog sets one.
                if(rvm != null && ConfirmStopRecording(rvm, out recordingToSelectAfterStop))
                {
                    try
                    {
                        await StopRecording(recordingToSelectAfterStop);
                    }
                    catch
                    {
                        errorLog.WriteErrorMessage("Error stopping recording");
                    }
                }
                else
                {
                    // On cancel or when the recording is not listed, the TheRecorder notification
                    // makes bound controls read the still-recording state again.
                    RaisePropertyChanged(() => TheRecorder);
                }
            }
        }

        /// <summary>
        /// A null RecordingEnabled counts as disabled. Otherwise a private recording is allowed for
        /// a logged-in user whenever the recorder is not currently recording.
        /// </summary>
        private bool CanStartPrivateRecordingExecute()
        {
            if (!RecordingEnabled.GetValueOrDefault() || !IsLoggedIn)
            {
                return false;
            }
            if (TheRecorder.RecorderStatus != RecorderStatus.Recording)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// No recorder status check is made here; the command's can-execute check is the only
        /// guard. The info message is written only after the start succeeds.
        /// </summary>
        private async void StartPrivateRecordingExecute()
        {
            try
            {
                await StartRecording(true);
                errorLog.WriteInfoMessage("Private recording started from user interface");
            }
            catch
            {
                errorLog.WriteErrorMessage("Error starting recording");
            }
        }

        #endregion
    }
}
