/*
 * Implements the execute and can-execute handlers behind the main window's playback, bookmark,
 * recording-detail, settings, microphone and closing commands, plus the popup stack, integration
 * loading and status text that these handlers use. Playback actions move the position of
 * sbeSourceElement, clamp it to the slider range, and then go through PlaySBESource,
 * PauseSBESource or StopSBESource. Those three methods keep IsVideoPlaying, mediaPositionTimer and
 * the audio volumes in step. Bookmark edits share state across calls: adding, editing or viewing
 * fills bookmarkChangeTracker, BookmarkBeingEdited and recordingBeingBookmarked and opens a popup,
 * and ApplyBookmarkEditExecute or CancelBookmarkEditExecute must later consume and clear that
 * state. Popups nest through popupStack, so each ShowPopup over an open popup needs a matching
 * HidePopup.
 */
using ErrorLog;
using Unity;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.DataExporters;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.WebClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml.Serialization;
using CalneVo.Interview.Integrations;
using static CalneVo.Interview.MVVM.ObservableObject;
using System.Reflection;
using TrackableEntities;
using TrackableEntities.Client;
using TrackableEntities.Common;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        #region Command-related methods (cont'd)

        #region Skip forward & Skip backward

        /// <summary>
        /// Enabled only for a loaded video whose source is a file or a live recording; any other
        /// PlaybackSource returns false. The step, toggle and add-bookmark checks repeat the same
        /// test, so a change to the allowed sources has to be made in each of them.
        /// </summary>
        private bool CanJumpToStartExecute()
        {
            try
            {
                if (IsVideoLoaded == true)
                {
                    if (this.PlaybackSource == PlaybackSourceEnum.File || this.PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        private void StepForwardExecute()
        {
            try
            {
                if (IsVideoLoaded == true)
                {
                    // Moves ahead by PLAYBACK_STEP_IN_SECONDS converted to reference units. A
                    // position within one step of the end would overshoot, so the next line caps
                    // it. For example, a position half a step short of MediaSliderMaximumValueRU
                    // lands exactly on that maximum.
                    long mediaPos = sbeSourceElement.MediaPosition + PLAYBACK_STEP_IN_SECONDS * ONE_SECOND_IN_REFERENCE_UNITS;

                    mediaPos = Math.Min(mediaPos, MediaSliderMaximumValueRU);
                    sbeSourceElement.MediaPosition = mediaPos;
                    // Runs only after the new position has been written to the source element.
                    UpdateMediaSlider(true);
                }
            }
            catch (Exception e)
            {
                // Errors are only logged here, unlike toggling playback, which also shows a
                // message box.
                errorLog.WriteException(e);
            }
        }

        private bool CanStepForwardExecute()
        {
            try
            {
                if (IsVideoLoaded == true)
                {
                    if (this.PlaybackSource == PlaybackSourceEnum.File || this.PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        private void StepBackwardExecute()
        {
            try
            {
                if (IsVideoLoaded == true)
                {
                    long mediaPos = sbeSourceElement.MediaPosition - PLAYBACK_STEP_IN_SECONDS * ONE_SECOND_IN_REFERENCE_UNITS;

                    // Stepping back from a position nearer the start than one step gives a
                    // negative value, which is raised to 0, so the earliest reachable point is the
                    // start of the media.
                    mediaPos = Math.Max(mediaPos, 0);

                    sbeSourceElement.MediaPosition = mediaPos;
                    UpdateMediaSlider(true);
                }
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        private bool CanStepBackwardExecute()
        {
            try
            {
                if (IsVideoLoaded == true)
                {
                    if (this.PlaybackSource == PlaybackSourceEnum.File || this.PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }
        #endregion

        #region Play
        private void PlayRecordingExecute()
        {
            if (SelectedRecording != null)
            {
                // If a different recording is selected, switching RecordingBeingViewed is enough.
                // If the same recording is selected, playback resumes only when it is loaded and
                // paused. A recording that is already playing is left alone.
                if (RecordingBeingViewed != SelectedRecording)
                {
                    // We need to set the playback source.  When that is done,
                    // PlaySBESource gets called, so we're done.
                    this.RecordingBeingViewed = SelectedRecording;
                }
                else if (IsVideoLoaded == true && IsVideoPlaying == false)
                {
                    // We need to unpause the sBElement
                    PlaySBESource();
                }
            }
        }

        private bool CanPlayRecordingExecute()
        {
            // Because && stops at IsLoggedIn, CurrentUser.CanPlay is only reached in a logged-in
            // session. An open popup also disables playing.
            return IsLoggedIn && CurrentUser.CanPlay(SelectedRecording) && !IsPopupShowing();
        }
        #endregion

        #region Play / Pause

        private void TogglePlaybackExecute()
        {
            if (IsVideoLoaded == true)
            {
                // The state is captured before the call, so the error text names the attempted
                // action whatever the state is afterwards.
                bool isPausing = IsVideoPlaying;
                try
                {
                    if (IsVideoPlaying)
                    {
                        PauseSBESource();
                    }
                    else
                    {
                        PlaySBESource();
                    }
                }
                catch (Exception ex)
                {
                    WriteExceptionAndShowMessageBox(ex, (isPausing ? "Could not pause video" : "Could not play video"));
                }
            }
        }

        private bool CanTogglePlaybackExecute()
        {
            try
            {
                if (IsVideoLoaded == true)
                {
                    if (this.PlaybackSource == PlaybackSourceEnum.File || this.PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        #endregion

        #region Position slider handlers
        // Pause/unpause the player when the user starts/stops seeking
        private void MediaPositionSliderMouseDownExecute(System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Pauses the element directly instead of through PauseSBESource, so IsVideoPlaying
                // stays true and the timer keeps running while the user drags. The mouse-up
                // handler reads that unchanged flag to know that playback should resume. A video
                // that was paused before the drag stays paused, because both handlers skip it.
                if (IsVideoPlaying)
                {
                    sbeSourceElement.Pause();
                }
            }
            catch (Exception exc)
            {
                errorLog.WriteException(exc);
            }
        }
        private void MediaPositionSliderMouseUpExecute(System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Resumes only because mouse-down left IsVideoPlaying true. Neither the timer nor
                // the volume was changed on mouse-down, so nothing here restores them.
                if (IsVideoPlaying)
                    sbeSourceElement.Play();
            }
            catch (Exception exc)
            {
                errorLog.WriteException(exc);
            }
        }
        #endregion

        #region Bookmarks
        private bool CanGoToBookmarkExecute()
        {
            try
            {
                // The bookmark's recording does not need to be loaded, because GoToBookmarkExecute
                // switches to it when needed.
                return SelectedRecording != null && SelectedRecording.IsPlayable && SelectedRecording.SelectedBookmark != null;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        private void GoToBookmarkExecute()
        {
            try
            {
                // When the selection differs from the recording on screen, the bookmark time is
                // stored in mediaStartPosition before the switch, so it is already in place when
                // the new source starts.
                if (SelectedRecording != RecordingBeingViewed)
                {
                    // We need to set the playback source.  When that is done, PlaySBESource gets called, so we're done.
                    this.mediaStartPosition = SelectedRecording.SelectedBookmark.MediaTime;
                    this.RecordingBeingViewed = SelectedRecording;
                }
            }
            catch (Exception exc)
            {
                errorLog.WriteException(exc);
            }

            // Runs outside the try, whether or not a switch happened. GoToPositionExecute does
            // nothing unless a video is loaded.
            GoToPositionExecute(SelectedRecording.SelectedBookmark.MediaTime);
        }

        /// <summary>
        /// Follows the same sequence as GoToBookmarkExecute, but for an arbitrary pos in
        /// RecordingBeingBookmarked. It switches to that recording first when it is not the one
        /// being viewed.
        /// </summary>
        private void TestBookmarkExecute(long pos)
        {
            try
            {
                if (RecordingBeingBookmarked != RecordingBeingViewed)
                {
                    // We need to set the playback source.  When that is done, PlaySBESource gets called, so we're done.
                    this.mediaStartPosition = pos;
                    this.RecordingBeingViewed = RecordingBeingBookmarked;
                }
            }
            catch (Exception exc)
            {
                errorLog.WriteException(exc);
            }

            GoToPositionExecute(pos);
        }

        private void GoToPositionExecute(long pos)
        {
            try
            {
                if (this.IsVideoLoaded && this.sbeSourceElement != null)
                {
                    // Only the upper end is capped. For example, a time past the end of the loaded
                    // video lands on MediaSliderMaximumValueRU.
                    long mediaPos = Math.Min(pos, MediaSliderMaximumValueRU);

                    sbeSourceElement.MediaPosition = mediaPos;
                    UpdateMediaSlider(true);

                    // A jump always leaves the video playing: a paused video is started through
                    // PlaySBESource, which also starts the position timer.
                    if (isVideoPlaying == false) { PlaySBESource(); }
                }
            }
            catch (Exception exc)
            {
                errorLog.WriteException(exc);
            }
        }
        private bool CanDeleteBookmarkExecute()
        {
            try
            {
                // && short-circuits, so SelectedBookmark's members are read only once the bookmark
                // is known to exist.
                return SelectedRecording != null && SelectedRecording.SelectedBookmark != null && SelectedRecording.IsPlayable && SelectedRecording.SelectedBookmark.IsDeletable;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        private void DeleteBookmarkExecute()
        {
            try
            {
                if (IsVideoLoaded)
                {
                    // The server copy is deleted first. If that call throws, the local list and
                    // the selection stay unchanged and the catch reports the error.
                    this.client.DeleteBookmark(SelectedRecording.SelectedBookmark.BookmarkData); //delete in DB asap
                    SelectedRecording.DeleteBookmark(SelectedRecording.SelectedBookmark);
                    // The selection is cleared after removal so nothing still points at the
                    // deleted bookmark. The two notifications make bindings reread the recording
                    // and the marker positions.
                    SelectedRecording.SelectedBookmark = null;
                    RaisePropertyChanged(() => SelectedRecording);
                    RaisePropertyChanged(() => BookmarkPositions);
                }
            }
            catch (Exception exc)
            {
                WriteExceptionAndShowMessageBox(exc, "Could not delete bookmark");
            }
        }
        #endregion

        private void WriteExceptionAndShowMessageBox(Exception ex, string message = null)
        {
            errorLog.WriteException(ex);
            // The caller's message replaces the exception text when one is given; a null message
            // shows ex.Message. The full exception is always logged.
            this.dialogService.ShowMessageBox(string.Format("An application error occurred.  See log for more details:\n\n   {0}", message ?? ex.Message), "Exception handled", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        }

        #region View the recording
        private bool CanViewRecordingExecute()
        {
            try
            {
                return IsLoggedIn && CurrentUser.CanView(SelectedRecording) && !IsPopupShowing();
            }
            catch
            {
                return false;
            }
        }

        private void ViewRecordingExecute()
        {
            // The server copy supplies the data to show, and the list item is passed only as the
            // row to mark. The third argument opens the details read-only.
            var rec = client.GetRecording(SelectedRecording.RecordingID); //we need everything
            DoEditRecording(SelectedRecording, rec, true);
        }
        #endregion

        #region Edit the recording
        private bool CanEditRecordingExecute()
        {
            try
            {
                return IsLoggedIn && CurrentUser.CanEdit(SelectedRecording) && !IsPopupShowing();
            }
            catch
            {
                return false;
            }
        }

        private void EditRecordingExecute()
        {
            var rec = client.GetRecording(SelectedRecording.RecordingID); //we need everything
            DoEditRecording(SelectedRecording, rec);
        }

        /// <summary>
        /// rvmListItem is the list row that is flagged IsEditing while the popup is open, and
        /// recFromServer supplies the displayed data. The Saved or Cancelled event of the details
        /// view model clears the flag and calls HidePopup, which returns to any popup that was open
        /// before.
        /// </summary>
        private void DoEditRecording(RecordingViewModel rvmListItem, Recording recFromServer, bool viewOnly = false)
        {
            try
            {
                Recording editItem = recFromServer;

                // Names are resolved by ID in UsersLookup. An unknown ID gives an empty name. Two
                // entries with the same ID make SingleOrDefault throw, which ends in the catch,
                // and the popup is not shown.
                LookupItem userInfo = UsersLookup.SingleOrDefault(kvp => kvp.ID == recFromServer.OwnerID);
                if (userInfo == null)
                {
                    userInfo = new LookupItem();
                    userInfo.Description = "";
                }
                var ownerName = userInfo.Description;

                LookupItem recorderInfo = UsersLookup.SingleOrDefault(kvp => kvp.ID == recFromServer.RecordedByID);
                if (recorderInfo == null)
                {
                    recorderInfo = new LookupItem();
                    recorderInfo.Description = "";
                }
                var recordedByName = recorderInfo.Description;

                var vm = new RecordingDetailsViewModel(CreateRecordingViewModel(editItem, ownerName, recordedByName), client, errorLog, dialogService);

                // In view-only mode no Saved handler is attached, so only Cancelled closes the
                // popup.
                if (!viewOnly)
                {
                    vm.Saved += (object o, EventArgs e) =>
                    {
                        // The handlers read RecordingBeingEdited when they fire, not the captured
                        // rvmListItem, so they act on whatever row is current at that moment.
                        RecordingBeingEdited.IsEditing = false;
                        RecordingBeingEdited = null;
                        RaisePropertyChanged(() => RecordingsViewSource);
                        HidePopup();
                    };
                }

                vm.Cancelled += (object o, EventArgs e) =>
                {
                    RecordingBeingEdited.IsEditing = false;
                    RecordingBeingEdited = null;
                    HidePopup();
                };
                // Set only after the handlers are wired, so an exception in an earlier step leaves
                // no row marked as editing.
                RecordingBeingEdited = rvmListItem;
                RecordingBeingEdited.IsEditing = true;

                ShowPopup(PopupDialogState.EditingRecording, vm);
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }
        #endregion

        #region Upload Recording
        private bool CanUploadRecordingExecute()
        {
            if (!UploadSupported)
            {
                return false;
            }

            bool canExecute = true;

            // Any one of these states blocks upload: an upload already running, no selection, the
            // selection uploading, preparing, missing, burning or exporting, or an open popup.
            // UploadSupported is checked first and is turned on by ConfigureIntegrationsAsync.
            if (
            IsUploading
            || SelectedRecording == null
            || SelectedRecording.IsUploading == true || SelectedRecording.IsPreparingUpload == true
            || SelectedRecording.RecordingStatus == RecordingStatus.Missing
            || SelectedRecording.IsBurning == true || SelectedRecording.IsExporting == true
            || IsPopupShowing())
                canExecute = false;

            return canExecute;
        }
        #endregion

        #region Edit or View Bookmark
        private bool CanEditBookmarkExecute()
        {
            try
            {
                return SelectedRecording != null && SelectedRecording.SelectedBookmark != null && SelectedRecording.IsPlayable && SelectedRecording.SelectedBookmark.IsEditable;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        private void EditBookmarkExecute()
        {
            // The bookmark stays in its list, so isEditingNewBookmark is false and a cancel will
            // not remove it.
            this.isEditingNewBookmark = false;
            this.recordingBeingBookmarked = SelectedRecording;
            this.BookmarkBeingEdited = SelectedRecording.SelectedBookmark;
            // Tracking starts off so that adding the existing bookmark does not mark it as Added.
            // After Tracking is switched on, edits mark it Modified, and applying sends an update
            // instead of a create.
            this.bookmarkChangeTracker = new ChangeTrackingCollection<Bookmark>(false);
            this.bookmarkChangeTracker.Add(BookmarkBeingEdited.BookmarkData);

            // This call will update the change tracker with actual changes.
            // Changes will be accumulated until the Tracking property is set back to false.
            this.bookmarkChangeTracker.Tracking = true;

            ShowPopup(PopupDialogState.EditingBookmark);
        }

        private bool CanCancelBookmarkEditExecute()
        {
            // Always enabled, so the bookmark popup can be dismissed in any state.
            return true;
        }

        private bool CanViewBookmarkExecute()
        {
            try
            {
                // Exact opposite of CanEditBookmarkExecute on IsEditable, so for a given bookmark
                // only one of Edit and View is offered.
                return SelectedRecording != null && SelectedRecording.SelectedBookmark != null && SelectedRecording.IsPlayable && !SelectedRecording.SelectedBookmark.IsEditable;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }

        private void ViewBookmarkExecute()
        {
            // Sets up the same state and opens the same EditingBookmark popup as
            // EditBookmarkExecute. Only the enabling condition differs.
            this.isEditingNewBookmark = false;
            this.recordingBeingBookmarked = SelectedRecording;
            this.BookmarkBeingEdited = SelectedRecording.SelectedBookmark;
            this.bookmarkChangeTracker = new ChangeTrackingCollection<Bookmark>(false);
            this.bookmarkChangeTracker.Add(BookmarkBeingEdited.BookmarkData);

            // This call will update the change tracker with actual changes.
            // Changes will be accumulated until the Tracking property is set back to false.
            this.bookmarkChangeTracker.Tracking = true;

            ShowPopup(PopupDialogState.EditingBookmark);
        }
        #endregion
        #endregion

        #region Popup Dialogs
        //Generalise the binding so we can show any arbitrary view model.
        public Object PopupViewModel
        {
            get
            {
                // With no stored popup view model, bindings receive the main view model itself.
                return popupViewModel ?? (Object)this;
            }
            set
            {
                popupViewModel = value;
                RaisePropertyChanged(() => PopupViewModel);
            }
        }

        public void ShowPopup(PopupDialogState popup, Object viewModel = null)
        {
            // An open popup is saved only when another real popup replaces it. For example, with
            // EditingRecording open, ShowPopup(EditingBookmark) pushes EditingRecording and its
            // view model; one HidePopup brings it back, and a second returns to None. Passing None
            // while a popup is open replaces it without a push, and the stack keeps its older
            // entries.
            if (this.PopupState != PopupDialogState.None && popup != PopupDialogState.None)
            {
                PopupStackEntry e = new PopupStackEntry { state = this.PopupState, viewModel = this.PopupViewModel };
                this.popupStack.Push(e);
            }

            // A null viewModel makes the popup bind to this view model, as the bookmark popups do.
            this.PopupViewModel = viewModel == null ? this : viewModel;
            this.PopupState = popup;
        }

        public void HidePopup() //note no args, just pop
        {
            // Each call undoes one nested ShowPopup. With an empty stack it closes everything.
            if (this.popupStack.Count > 0)
            {
                var poppedState = this.popupStack.Pop();
                this.PopupState = poppedState.state;
                this.PopupViewModel = poppedState.viewModel;
            }
            else
            {
                this.PopupState = PopupDialogState.None;
                this.PopupViewModel = this;
            }
        }

        public void ClearPopupStack()
        {
            // Drops all saved popups at once, whereas HidePopup restores them one at a time.
            this.popupStack.Clear();
            this.PopupState = PopupDialogState.None;
            this.PopupViewModel = this;
        }

        public bool IsPopupShowing()
        {
            return PopupState != PopupDialogState.None;
        }
        #endregion

        #region Cancel or apply bookmark edit
        private void CancelBookmarkEditExecute()
        {
            // A bookmark made by AddBookmarkExecute is already in the recording's list, so
            // cancelling must remove it and restore the selection saved in lastSelectedBookmark.
            // An existing bookmark that was edited is left in place.
            if (isEditingNewBookmark == true)
            {
                isEditingNewBookmark = false;
                RecordingBeingBookmarked.Bookmarks.Remove(BookmarkBeingEdited);
                RecordingBeingBookmarked.SelectedBookmark = lastSelectedBookmark;
                RaisePropertyChanged(() => RecordingBeingBookmarked);
                RaisePropertyChanged(() => SelectedRecording);
                RaisePropertyChanged(() => BookmarkPositions);
            }

            // Clears all bookmark-edit state so the next add, edit or view starts fresh. No server
            // call is made on cancel.
            this.lastSelectedBookmark = null;
            this.isEditingNewBookmark = false;
            this.BookmarkBeingEdited = null;
            this.recordingBeingBookmarked = null;
            HidePopup();
            this.bookmarkChangeTracker = null;
        }

        private bool CanApplyBookmarkEditExecute()
        {
            return true;
        }

        private void ApplyBookmarkEditExecute()
        {
            // GetChanges returns only changed items, and the tracker holds a single bookmark, so
            // the result is that bookmark or null. A new bookmark shows up as Added; an existing
            // one shows up only if it was modified.
            Bookmark changedBookmark = bookmarkChangeTracker.GetChanges().SingleOrDefault();
            if (changedBookmark != null)  //0 or 1 item
            {
                if (changedBookmark.TrackingState == TrackingState.Added)
                {
                    // The server's returned copy, not the locally built one, is added to the
                    // recording with the current user's name.
                    Bookmark newBookmark = client.CreateBookmark(changedBookmark);
                    RecordingBeingBookmarked.AddBookmark(newBookmark, CurrentUser.UserName);
                }
                else
                {
                    //The MergeChanges method is used to merge updated items back from a service
                    //Merge updated entity back into change tracker
                    bookmarkChangeTracker.MergeChanges(client.UpdateBookmark(changedBookmark));
                }
            }
            // The tracker is single-use; the next add, edit or view builds a new one.
            this.bookmarkChangeTracker = null;
            RaisePropertyChanged(() => BookmarkBeingEdited);
            RaisePropertyChanged(() => SelectedRecording);
            RaisePropertyChanged(() => BookmarkPositions);

            lastSelectedBookmark = null;
            isEditingNewBookmark = false;
            this.BookmarkBeingEdited = null;
            this.recordingBeingBookmarked = null;
            HidePopup();
        }
        #endregion

        #region Add bookmark
        private void AddBookmarkExecute()
        {
            if (IsVideoLoaded)
            {
                // The bookmark is placed at the position current when the command runs, even while
                // playback continues.
                long pos = sbeSourceElement.MediaPosition;

                // Tracking is on from the start, so the Add below marks the bookmark as Added, and
                // applying creates it on the server.
                this.bookmarkChangeTracker = new ChangeTrackingCollection<Bookmark>(true);
                Bookmark newBookmark = new Bookmark();
                newBookmark.MediaTime = pos;
                newBookmark.Description = null; // ask for description
                newBookmark.RecordingID = RecordingBeingViewed.RecordingID;
                newBookmark.CanEdit = true; // Allowed since just created. Real value will come from database.

                // The current selection is saved so that a cancel can restore it. It is then
                // cleared so that no existing bookmark appears selected while the new one is
                // edited.
                this.lastSelectedBookmark = RecordingBeingViewed.SelectedBookmark;
                this.isEditingNewBookmark = true;
                BookmarkViewModel bvm = new BookmarkViewModel(newBookmark, this, CurrentUser.UserName);
                RecordingBeingViewed.SelectedBookmark = null;
                this.recordingBeingBookmarked = RecordingBeingViewed;


                RaisePropertyChanged(() => RecordingBeingViewed);
                RaisePropertyChanged(() => BookmarkPositions);
                this.BookmarkBeingEdited = bvm;
                this.bookmarkChangeTracker.Add(bvm.BookmarkData);
                ShowPopup(PopupDialogState.EditingBookmark);
            }
        }

        private bool CanAddBookmarkExecute()
        {
            try
            {
                if (IsVideoLoaded && !IsPopupShowing())
                {
                    // We're only good if we're displaying a playable video AND a popup isn't currently shown.
                    if (this.PlaybackSource == PlaybackSourceEnum.File || this.PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        // Besides the shared playback checks, bookmarking is refused while the
                        // viewed recording is being burned, is the one being exported, or does not
                        // allow bookmarks.
                        return !RecordingBeingViewed.IsBurning && RecordingBeingViewed != RecordingBeingExported && RecordingBeingViewed.CanBookmark;
                    }
                }
                return false;
            }
            catch
            {
                // During start-up, this can get called while the view model isn't fully constructed yet.
                return false;
            }
        }
        #endregion

        #region Settings & Audit (or activity log)

        private bool CanShowSettingsDialogExecute()
        {
            // Settings are blocked while a popup is open, a burn is running or the recorder is
            // recording. They also need a user allowed to configure the system, and the null test
            // guards the CanConfigureSystem read.
            return !IsPopupShowing() && !IsBurning && TheRecorder.RecorderStatus != RecorderStatus.Recording
                    && CurrentUser != null && CurrentUser.CanConfigureSystem;
        }

        private void ShowSettingsDialogExecute()
        {
            this.dialogService.ShowSettingsDialog();
        }

        private bool CanShowAuditLogWindowExecute()
        {
            return !IsPopupShowing();
        }

        private void ShowAuditLogWindowExecute()
        {
            // A new AuditLogViewModel is built each time the log is opened, with null as its
            // second argument.
            this.dialogService.ShowAuditLogDialog(new AuditLogViewModel(client, null));
        }

        private void ShowAuthenticationCodeDialogExecute()
        {
            this.dialogService.ShowAuthenticationCodeDialog();
        }
        #endregion

        #region Microphone muting
        private bool CanToggleMicrophoneMuteExecute()
        {
            // Offered only while muting is supported, recording is enabled and the recorder is
            // recording; beyond that it follows the same rule as stopping the recording.
            if (CanMuteMicrophones && RecordingEnabled == true && TheRecorder.RecorderStatus == RecorderStatus.Recording)
            {
                return CanStopRecordingExecute();
            }
            return false;
        }

        private void ToggleMicrophoneMuteExecute()
        {
            // The confirmation dialogs in MuteMicrophones and UnmuteMicrophones decide whether the
            // state really changes.
            if (this.isMicrophoneMuted == true)
                this.UnmuteMicrophones();
            else
                this.MuteMicrophones();
        }
        #endregion

        #region Closing
        /// <summary>
        /// Because this is async void, the code before the first await runs synchronously, so
        /// e.Cancel is set before control returns to the window. The first active burn, export,
        /// import or upload, in that order, shows its message and cancels the close.
        /// </summary>
        public async void Closing(CancelEventArgs e)
        {
            if (this.DVDBurnerVM.IsBurning)
            {
                // Don't close while a burn is in progress.
                System.Windows.Forms.MessageBox.Show("A DVD creation operation is in progress.  Wait for the operation to complete or cancel it before exiting.", "Unable to exit at this time", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                e.Cancel = true;
                return;
            }

            if (this.IsExporting)
            {
                // Don't close while a export is in progress.
                System.Windows.Forms.MessageBox.Show("An export operation is in progress.  Wait for the operation to complete or cancel it before exiting.", "Unable to exit at this time", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                e.Cancel = true;
                return;
            }

            if (this.IsImporting)
            {
                // Don't close while a import is in progress.
                System.Windows.Forms.MessageBox.Show("An import operation is in progress.  Wait for the operation to complete or cancel it before exiting.", "Unable to exit at this time", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                e.Cancel = true;
                return;
            }

            if (this.IsUploading)
            {
                // Don't close while an upload is in progress.
                System.Windows.Forms.MessageBox.Show("An upload operation is in progress.  Wait for the operation to complete or cancel it before exiting.", "Unable to exit at this time", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                e.Cancel = true;
                return;
            }

            // Past this point the close is not cancelled. isClosing is set before the source is
            // stopped.
            isClosing = true;
            StopSBESource();

            if (this.recordingImporter != null)
            {
                this.recordingImporter.Jobs.CompleteAdding();
                // CompleteAdding stops new jobs from being queued. The await hands control back to
                // the caller, so the close continues while the rest of this method waits for the
                // importer task.
                await this.recordingImporterTask;
            }
        }
        #endregion

        private void MuteMicrophones()
        {
            // Returns early when already muted, so reaching the dialog means the flag was false.
            if (this.IsMicrophoneMuted)
            {
                return;
            }

            var result = this.dialogService.ShowMessageBox("You are about to mute the microphones in the current recording.  No audio will be recorded while the microphones are muted.\nAre you sure you want to do this?", "Mute microphones", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
            // Only Yes mutes. No, Cancel or closing the dialog keeps the microphones live.
            if (result == MessageBoxResult.Yes)
            {
                // Tell the recorder to mute the microphones.
                var changes = new ChangeTrackingCollection<Recorder>(new Recorder[] { this.TheRecorder });
                this.TheRecorder.MicrophonesMuted = true;
                // IsMicrophoneMuted is set only after PutRecorder returns, so a call that throws
                // leaves the flag unchanged and the exception leaves this method.
                this.client.PutRecorder(this.TheRecorder);

                // Now mute the playback audio to match the recording...
                this.IsMicrophoneMuted = true;
            }
            else
            {
                // Reached only when the flag was already false, so this writes the same value
                // again.
                this.IsMicrophoneMuted = false;
            }
        }

        private void UnmuteMicrophones()
        {
            if (!this.IsMicrophoneMuted)
            {
                return;
            }

            var result = this.dialogService.ShowMessageBox("You are about to unmute the microphones.  Audio recording will resume.\nAre you sure you want to do this?", "Unmute microphones", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                // Tell the recorder to unmute the microphones.
                var changes = new ChangeTrackingCollection<Recorder>(new Recorder[] { this.TheRecorder });
                this.TheRecorder.MicrophonesMuted = false;
                // Mirrors MuteMicrophones: the recorder is updated first, and the local flag
                // follows only after PutRecorder returns.
                this.client.PutRecorder(this.TheRecorder);

                // Now unmute the playback audio to match the recording...
                this.IsMicrophoneMuted = false;
            }
            else
            {
                // Reached only when the flag was already true, so the microphones stay muted.
                this.IsMicrophoneMuted = true;
            }
        }

        #region Integrations
        private async Task LoadIntegrationsAsync()
        {
            List<IIntegrationProvider> integrationUIProviders = new List<IIntegrationProvider>();
            try
            {
                var integrations = await client.GetIntegrationsAsync();

                integrations.ForEach(ii =>
                {
                    // The class name uses the integration's Name twice; a Name of Foo gives
                    // CalneVo.Interview.Integrations.Foo.FooIntegration. Type.GetType with a name
                    // that is not assembly-qualified searches only the calling assembly and the
                    // core library.
                    string typeName = "CalneVo.Interview.Integrations." + ii.Name + "." + ii.Name + "Integration";
                    Type type = Type.GetType(typeName);
                    if (type != null)
                    {
                        try
                        {
                            // Arguments are passed in this order: this view model, client, dialog
                            // service, log, then the integration record. A type with no matching
                            // constructor throws, and that failure is logged and skips only this
                            // entry. A type that does not implement IIntegrationProvider is
                            // dropped without a log entry.
                            var instance = Activator.CreateInstance(type, new object[] { this, client, dialogService, errorLog, ii }) as IIntegrationProvider;
                            if (instance != null)
                                integrationUIProviders.Add(instance);
                        }
                        catch (Exception e)
                        {
                            errorLog.WriteException(e);
                        }
                    }
                    else
                        errorLog.WriteErrorMessage("Unable to load integration: " + typeName);
                });

                // Integrations is replaced once, after every entry has been tried. If fetching the
                // list fails, the catch leaves it as it was.
                Integrations = integrationUIProviders;
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        private async Task ConfigureIntegrationsAsync()
        {
            // The load must finish first. The loop then reads the integrationUIProviders field,
            // not the local list built inside LoadIntegrationsAsync.
            await LoadIntegrationsAsync();
            integrationUIProviders.ForEach(i =>
            {
                i.ConfigureUI(uiConfig);
                // Because of the OR, UploadSupported turns on if any provider's IntegrationMode is
                // not None and is never turned off here.
                UploadSupported = UploadSupported || i.IntegrationMode != IntegrationMode.None;
            });
        }
        #endregion Integrations

        #region sBElement playback
        private void PlaySBESource()
        {
            errorLog.WriteDebugMessage("PlaySBESource");

            // The timer starts before playback and stops after pausing, so it runs for the whole
            // time the element plays.
            mediaPositionTimer.Start();

            sbeSourceElement.Play();

            IsVideoPlaying = true;
        }

        private void PauseSBESource()
        {
            errorLog.WriteDebugMessage("PauseSBESource");

            sbeSourceElement.Pause();

            mediaPositionTimer.Stop();
            // IsVideoPlaying is cleared here, unlike the slider's mouse-down pause, which leaves
            // it set.
            IsVideoPlaying = false;

            // The following are necessary since the system might still process a few video and/or audio frames after pausing before it stops.
            // This way we'll suppress that audio.
            AudioVolumeMain = -80;
            AudioVolumePip = -80;
        }

        private void StopSBESource()
        {
            errorLog.WriteDebugMessage("StopSBESource");

            // Unlike play and pause, stop tolerates a missing source element, because Closing
            // calls it whether or not a video was ever loaded.
            if (sbeSourceElement != null) sbeSourceElement.Stop();
            mediaPositionTimer.Stop();

            // Raised after the timer stops, so the displayed position is refreshed one last time.
            RaisePropertyChanged(() => MediaPositionString);

            IsVideoPlaying = false;

            // The following are necessary since the system might still process a few video and/or audio frames after pausing before it stops.
            // This way we'll suppress that audio.
            AudioVolumeMain = -80;
            AudioVolumePip = -80;
        }
        #endregion sBElement playback

        private void RefreshCommands()
        {
            // Invoke runs InvalidateRequerySuggested on the UI thread and waits for it. This lets
            // timers or background threads make WPF re-evaluate the CanExecute methods.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }));
        }

        private void UpdateDiskSpaceRemaining()
        {
            // Update the disk space status
            if (diskSpaceInfo != null)
            {
                // The Warning text mentions auto-stop only while recording. Any other status, or a
                // missing diskSpaceInfo, clears the text.
                switch (diskSpaceInfo.DiskSpaceStatus)
                {
                    case DiskSpaceStatus.Warning: DiskSpaceWarningText = "Available disk space is low" + (TheRecorder.RecorderStatus == RecorderStatus.Recording ? ". Recording will stop if the level becomes critical." : ""); break;
                    case DiskSpaceStatus.Critical: DiskSpaceWarningText = "Available disk space is critically low"; break;
                    default: DiskSpaceWarningText = ""; break;
                }
            }
            else
            {
                DiskSpaceWarningText = "";
            }

            // True once AutoStopWarningTime has passed during a recording. Without a recorder or a
            // warning time it is false.
            bool isAutoStopWarn = theRecorder != null && theRecorder.AutoStopWarningTime.HasValue && theRecorder.RecorderStatus == RecorderStatus.Recording && theRecorder.AutoStopWarningTime.Value < DateTime.Now;

            // Comparing the new value with the stored field detects a change. The text and one
            // toast come only on the step from false to true, and the text is cleared only on the
            // step from true to false, so repeated calls in the same state change nothing.
            if ((isAutoStopWarn == true && this.isAutoStopWarn == false))
            {
                AutoStopWarningText = "Nearing max duration - recording will stop at " + theRecorder.AutoStopTime.Value.ToShortTimeString();
                toastService.NotifyWithHeader("Auto-stop warning", AutoStopWarningText);
            }
            else if (this.isAutoStopWarn == true && isAutoStopWarn == false)
            {
                AutoStopWarningText = "";
            }

            this.IsAutoStopWarn = isAutoStopWarn;

            // Both warnings are suppressed while recorderTransitioning is true. The start warning
            // needs an idle recorder with disk status not OK. The stop warning needs a recording
            // recorder with either the auto-stop warning or disk status not OK.
            RecordStartWarn = recorderTransitioning == false && theRecorder != null && theRecorder.RecorderStatus != RecorderStatus.Recording && diskSpaceInfo != null && diskSpaceInfo.DiskSpaceStatus != DiskSpaceStatus.OK;
            RecordStopWarn = recorderTransitioning == false && theRecorder != null && theRecorder.RecorderStatus == RecorderStatus.Recording && (this.isAutoStopWarn == true || (diskSpaceInfo != null && diskSpaceInfo.DiskSpaceStatus != DiskSpaceStatus.OK));

            RaisePropertyChanged(() => DiskSpaceUsedPercent);
            RaisePropertyChanged(() => DiskSpaceRemainingString);
            RaisePropertyChanged(() => DiskSpaceStatus);
        }
    }
}
