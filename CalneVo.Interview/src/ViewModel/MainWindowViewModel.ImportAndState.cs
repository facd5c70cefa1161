/*
 * Connects recording-import jobs, the window's bound state, the local recording list and playback
 * controls to the shared main-window view model. Import job events arrive on a worker thread and
 * are handed to the UI dispatcher. There they find the matching RecordingViewModel by object
 * identity and move it through pending, importing and complete. MergeRecordings reconciles a
 * freshly loaded recording list with the local one by RecordingID, carrying selection, playback,
 * export, edit and burn state over to the replacement view models. Most properties store a backing
 * field and raise change notification, logging any exception a listener throws rather than letting
 * it escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Import;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Properties;
using CalneVo.Interview.Utility;
using CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers;
using Bookmark = CalneVo.Interview.Data.Entities.Client.Portable.Models.Bookmark;
using LookupItem = CalneVo.Interview.Data.Entities.Client.Portable.Models.LookupItem;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        #region import

        /// <summary>
        /// Handles a finished import by posting all of its work to the UI dispatcher, because the
        /// recording collection and bound view models must be touched on that thread. The sender is
        /// expected to be the IRecordingImportJob that raised the event; any other sender type
        /// makes the cast throw inside the dispatched action.
        /// </summary>
        private void importJob_JobCompleted(object sender, AsynchronousJobCompletedEventArgs e)
        {
            uiDispatcher.BeginInvoke(new Action(async () =>
                {
                    IRecordingImportJob importJob = (IRecordingImportJob)sender;
                    errorLog.WriteInfoMessage(
                        $"Import completed: {importJob.BaseName} to {importJob.TranscodedFile}");

                    // The data model is marked complete before the view model is looked up, so the
                    // model ends up complete even when no matching view model is found below.
                    importJob.TargetRecording.RecordingStatus = RecordingStatus.Complete;

                    // The lookup compares Recording instances by reference, so it only succeeds if
                    // the job still holds the same object the view model wraps.
                    RecordingViewModel rvmTarget = FindRecordingVMForRecording(importJob.TargetRecording);
                    if (rvmTarget == null)
                    {
                        var msg = $"Recording view model not found for imported recording {importJob.BaseName}";
                        dialogService.ShowMessageBox(msg, "Error", MessageBoxButton.OK,
                            MessageBoxImage.Error, MessageBoxResult.OK);
                        errorLog.WriteErrorMessage(msg);
                        return;
                    }

                    errorLog.WriteDebugMessage("importJob_JobCompleted - updating properties");
                    rvmTarget.RecordingStatus = RecordingStatus.Complete;

                    // SetDuration runs before the view model leaves the internal collection, while
                    // it is still reachable from the rest of the window state.
                    SetDuration(rvmTarget, 3);
                    rvmTarget.IsImporting = false;

                    // The view model leaves the local list before the server call, and the view
                    // source is told to refresh. The recording is therefore not shown while
                    // ImportRecordingAsync is still in flight.
                    RecordingsInternal.Remove(rvmTarget);

                    RaisePropertyChanged(() => RecordingsViewSource);
                    // This await runs inside an async lambda passed as an Action. BeginInvoke
                    // therefore considers the work done at the first await, and nothing here
                    // observes the task's result or its exceptions.
                    await client.ImportRecordingAsync(rvmTarget.RecordingData);

                }));
        }

        private void importJob_JobStarted(object sender, EventArgs e)
        {
            IRecordingImportJob localJob = (IRecordingImportJob)sender;
            // The start message is logged on the thread that raised the event. Only the view-model
            // updates below are marshalled to the dispatcher.
            errorLog.WriteInfoMessage(
                $"Import started: {localJob.BaseName} to {localJob.TranscodedFile}");

            uiDispatcher.BeginInvoke(new Action(() =>
            {
                RaisePropertyChanged(() => RecordingsViewSource);
                RecordingViewModel rv = FindRecordingVMForRecording(localJob.TargetRecording);
                if (rv != null)
                {
                    // The pending flag is cleared before importing is set, so at no point after
                    // this action are both flags true for the same view model.
                    rv.IsImportPending = false;
                    rv.IsImporting = true;
                }
                else
                {
                    var msg = $"Recording view model not found for imported recording {localJob.BaseName}";
                    dialogService.ShowMessageBox(msg, "Error", MessageBoxButton.OK,
                        MessageBoxImage.Error, MessageBoxResult.OK);
                    errorLog.WriteErrorMessage(msg);
                }
            }));
        }

        /// <summary>
        /// Scans the whole collection instead of stopping at the first hit. If two view models wrap
        /// the same Recording, the last one in collection order is returned. Returns null when the
        /// collection is empty or nothing matches.
        /// </summary>
        private RecordingViewModel FindRecordingVMForRecording(Recording recordingData)
        {
            RecordingViewModel rvm = null;

            foreach (RecordingViewModel r in RecordingsInternal)
            {
                // Reference equality is used, not RecordingID. A Recording that is equal in
                // content but a different instance will not match.
                if(Object.ReferenceEquals(r.RecordingData, recordingData))
                {
                    rvm = r;
                }
            }

            return rvm;
        }

        /// <summary>
        /// Builds a Recording from import metadata, already marked complete and typed Unrecognized,
        /// with its video pointing at the transcoded file. For example, a device with an empty
        /// DeviceName and DeviceId "X1" yields Room "X1".
        /// </summary>
        private Recording CreateImportedRecording(IImportedRecordingInfo recordingInfo, string transcodedFile)
        {
            // A null or empty device name falls back to the device id, so the room is never blank
            // as long as DeviceId is set.
            string roomName =
                string.IsNullOrEmpty(recordingInfo.DeviceName) ? recordingInfo.DeviceId : recordingInfo.DeviceName;

            Recording importedRecording = new Recording()
            {
                DateRecorded = recordingInfo.Created,
                Room = roomName,
                CaseNumber = recordingInfo.CaseNumber,
                Subject = recordingInfo.Subject,
                Interviewer = recordingInfo.Interviewer,
                Notes = recordingInfo.Notes,
                VideoFile = transcodedFile,
                RecordingStatus = RecordingStatus.Complete,
                RecordingType = RecordingType.Unrecognized,
                AuthenticationCode = recordingInfo.AuthenticationCode
            };

            return importedRecording;
        }

        #endregion

        #region State

        public IDVDBurnerViewModel DVDBurnerVM { get; internal set; }

        public bool? RecordingEnabled
        {
            get { return recordingEnabled; }
            set
            {
                recordingEnabled = value;
                RaisePropertyChanged(() => RecordingEnabled);
            }
        }

        public bool RequiresLogin
        {
            get { return requiresLogin; }
            set
            {
                requiresLogin = value;
                RaisePropertyChanged(() => RequiresLogin);
            }
        }

        /// <summary>
        /// The permission properties below compute their value in the getter. Their setters ignore
        /// the assigned value and only raise change notification, so assigning anything just asks
        /// bindings to re-read the getter.
        /// </summary>
        public bool CanAdministrateSystem
        {
            // The && chain stops before touching CurrentUser unless login is required and the user
            // is logged in. CurrentUser is only dereferenced in that state.
            get { return RequiresLogin && IsLoggedIn && CurrentUser.CanAdministrateSystem; }
            set { RaisePropertyChanged(() => CanAdministrateSystem); }
        }

        public bool CanAssignRecordings
        {
            // Assignment permission is computed from the same CanAdministrateSystem flag on the
            // current user as the property above, so both always report the same value.
            get { return RequiresLogin && IsLoggedIn && CurrentUser.CanAdministrateSystem; }
            set { RaisePropertyChanged(() => CanAssignRecordings); }
        }

        public bool CanShareRecordings
        {
            get { return RequiresLogin && IsLoggedIn && CurrentUser.CanShareRecordings; }
            set { RaisePropertyChanged(() => CanShareRecordings); }
        }

        public bool CanTakeOwnership
        {
            // Ownership can only be taken by a user who may claim recordings but is not already
            // able to assign them. For example, an administrator with the claim right gets false
            // here.
            get { return RequiresLogin && IsLoggedIn && CurrentUser.CanClaimRecordings && !CanAssignRecordings; }
            set { RaisePropertyChanged(() => CanTakeOwnership); }
        }

        public bool CanDeleteRecordings
        {
            // Unlike the other permission checks, this one does not look at RequiresLogin or
            // IsLoggedIn; any non-null CurrentUser with the delete right yields true.
            get { return CurrentUser != null && CurrentUser.CanDeleteRecordings; }
            set { RaisePropertyChanged(() => CanDeleteRecordings); }
        }

        public bool CanLogoutUser
        {
            get { return RequiresLogin && IsLoggedIn; }
            set { RaisePropertyChanged(() => CanLogoutUser); }
        }

        /// <summary>
        /// Evaluated on every read through CanUploadRecordingExecute. The SelectedRecording setter
        /// raises its change notification because that result can change with the selection.
        /// </summary>
        public bool CanUploadRecording => CanUploadRecordingExecute();

        public bool SupportsRemoteButton
        {
            get
            {
                return supportsRemoteButton;
            }

            set
            {
                supportsRemoteButton = value;
                RaisePropertyChanged(() => SupportsRemoteButton);
            }
        }

        public bool SupportsWebClient
        {
            get
            {
                return supportsWebClient;
            }

            set
            {
                supportsWebClient = value;
                RaisePropertyChanged(() => SupportsWebClient);
            }
        }

        public string MainWindowTitle
        {
            get
            {
                return mainWindowTitle;
            }


            set
            {
                mainWindowTitle = value;
                RaisePropertyChanged(() => MainWindowTitle);
            }
        }

        public bool UploadSupported
        {
            get
            {
                return uploadSupported;
            }


            set
            {
                uploadSupported = value;
                RaisePropertyChanged(() => UploadSupported);
            }
        }

        public long MinimumAvailableRecordingMinutes { get; private set; }

        public long RecordingBitRate { get; private set; }

        public string RemoteAccessDisplayUrl { get; private set; }

        public bool IsVideoLoaded
        {
            get
            {
                return isVideoLoaded;
            }
            set
            {
                // The field is stored before notification, so a listener that throws still leaves
                // the new value in place; the exception is only logged.
                try
                {
                    isVideoLoaded = value;
                    RaisePropertyChanged(() => IsVideoLoaded);

                    RefreshCommands();
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public bool IsVideoPlaying
        {
            get
            {
                return isVideoPlaying;
            }
            set
            {
                try
                {
                    isVideoPlaying = value;
                    RaisePropertyChanged(() => IsVideoPlaying);

                    RefreshCommands();
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public string RecordingFileDir
        {
            get
            {
                return recordingFileDir;
            }

            private set
            {
                try
                {
                    recordingFileDir = value;
                    RaisePropertyChanged(() => RecordingFileDir);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public string VideoSource
        {
            get
            {
                return videoSource;
            }

            private set
            {
                try
                {
                    // An unchanged value returns early without notification. A null value is
                    // stored as an empty string, so the getter never returns null after a set.
                    if (Object.Equals(videoSource, value))
                    {
                        return;
                    }
                    else
                    {
                        if (value == null)
                        {
                            videoSource = "";
                        }
                        else
                        {
                            videoSource = value;
                        }
                    }
                    RaisePropertyChanged(() => VideoSource);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public bool IsMonoAudio
        {
            get
            {
                return isMonoAudio;
            }

            set
            {
                try
                {
                    isMonoAudio = value;
                    RaisePropertyChanged(() => IsMonoAudio);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        /// <summary>
        /// Reads the application setting on every get, so changes to Settings.Default show up here
        /// but raise no change notification.
        /// </summary>
        public ClockSourceEnum ClockSource
        {
            get { return Settings.Default.ClockSource; }
            // The private setter stores nothing, so the value always comes from settings.
            private set { }
        }


        public PlaybackSourceEnum PlaybackSource
        {
            get
            {
                return playbackSource;
            }

            set
            {
                try
                {
                    playbackSource = value;
                    RaisePropertyChanged(() => PlaybackSource);
                    RaisePropertyChanged(() => PlaybackSourceStatusImage);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public bool PlaybackSourceStatusRecToggle
        {
            get
            {
                return playbackSourceStatusRecToggle;
            }

            set
            {
                try
                {
                    playbackSourceStatusRecToggle = value;
                    RaisePropertyChanged(() => PlaybackSourceStatusRecToggle);
                    RaisePropertyChanged(() => PlaybackSourceStatusImage);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }


        /// <summary>
        /// Picks a status bitmap from application resources from PlaybackSource, the recorder
        /// status and the blink toggle. The PlaybackSource and PlaybackSourceStatusRecToggle
        /// setters both raise its change notification, so the image follows either change.
        /// </summary>
        public object PlaybackSourceStatusImage
        {
            get
            {
                try
                {
                    // File playback always shows the file image, whatever the recorder is doing.
                    if (PlaybackSource == PlaybackSourceEnum.File)
                    {

                        return System.Windows.Application.Current.Resources["bmp_MonitorWindowStatus_File"];
                    }
                    else if ((PlaybackSource == PlaybackSourceEnum.LiveStream) &&
                        (TheRecorder.RecorderStatus != RecorderStatus.Off))
                    {
                        return System.Windows.Application.Current.Resources["bmp_MonitorWindowStatus_LiveStream"];
                    }
                    else if ((PlaybackSource == PlaybackSourceEnum.LiveRecord) ||
                        ((PlaybackSource == PlaybackSourceEnum.LiveStream) &&
                            (TheRecorder.RecorderStatus == RecorderStatus.Off)))
                    {
                        // A live stream with the recorder Off reaches this branch too, so it shows
                        // the same alternating record images as LiveRecord. Flipping the toggle
                        // swaps between the steady and the blink bitmap.
                        if (playbackSourceStatusRecToggle)
                        {
                            return System.Windows.Application.Current.Resources["bmp_MonitorWindowStatus_LiveRecord"];
                        }
                        else
                        {
                            return System.Windows.Application.Current.Resources["bmp_MonitorWindowStatus_LiveRecordBlink"];
                        }
                    }
                    else
                    {
                        // None, or any other source value, shows the blank image.
                        return System.Windows.Application.Current.Resources["bmp_MonitorWindowStatus_Blank"];
                    }
                }
                catch (Exception e)
                {
                    // A failed lookup, such as Application.Current being null, is logged, and the
                    // image binding receives null.
                    errorLog.WriteException(e);
                    return null;
                }
            }
        }

        public string SignalRClientId
        {
            get
            {
                // Null when no hub connection exists, and otherwise whatever id the connection
                // currently reports.
                return hubConnection?.ConnectionId;
            }
        }

        public RecordingViewModel SelectedRecording
        {
            get
            {
                return this.selectedRecording;
            }

            // Replacing the selection reloads the recording's bookmarks from the server. When the
            // same RecordingID is selected again, the previously selected bookmark is restored by
            // its BookmarkID. For example, reselecting recording 12 with bookmark 40 selected puts
            // bookmark 40 back if the server still returns it.
            set
            {
                //attempt to save the existing selected bookmark id if it exists
                int selectedBookmarkID = -1;
                // The bookmark id is only carried over when both the old and the new selection are
                // non-null, share a RecordingID, and the old one had a bookmark selected.
                // Otherwise it stays at the sentinel -1.
                if (
                    this.selectedRecording != null &&
                    value != null &&
                    this.selectedRecording.RecordingID == value.RecordingID &&
                    this.selectedRecording.SelectedBookmark != null)
                {
                    selectedBookmarkID = this.selectedRecording.SelectedBookmark.BookmarkData.BookmarkID;
                }

                this.selectedRecording = value;

                if (this.selectedRecording != null)
                {
                    // Selecting a recording first calls ApplyCheckStateToRecordings, before its
                    // bookmarks are rebuilt.
                    ApplyCheckStateToRecordings(false, false);

                    List<Bookmark> bmDataList = new List<Bookmark>();

                    //Clear out any existing bookmarks specified
                    this.selectedRecording.Bookmarks.Clear();

                    //Add in updates from server
                    try
                    {
                        // If fetching bookmarks throws, the list stays empty and the recording is
                        // shown with no bookmarks.
                        bmDataList = client.GetBookmarks(this.selectedRecording.RecordingData).ToList();
                    }
                    catch (Exception)
                    {
                    }
                    foreach (Bookmark bmData in bmDataList)
                    {
                        // The creator name comes from UsersLookup. An unknown creator id gives an
                        // empty name, and more than one lookup entry with that id makes
                        // SingleOrDefault throw.
                        LookupItem userLookup = UsersLookup.SingleOrDefault(u => u.ID == bmData.CreatedByID);
                        this.selectedRecording.AddBookmark(bmData, userLookup != null ? userLookup.Description : "");
                    }
                }
                //Attempt to reestablish the existing selected bookmark if it exists       
                if (selectedBookmarkID != -1)
                {
                    // Reads through the property, which now returns the new selection. If the
                    // saved bookmark is no longer present, SelectedBookmark becomes null.
                    SelectedRecording.SelectedBookmark = SelectedRecording.Bookmarks.Where(b => b.BookmarkData.BookmarkID == selectedBookmarkID)
                        .SingleOrDefault();
                }

                RaisePropertyChanged(() => SelectedRecording);
                RaisePropertyChanged(() => CanUploadRecording);
            }
        }

        public UserVM CurrentUser
        {
            get { return currentUser; }
            set
            {
                currentUser = value;

                // Every permission getter depends on CurrentUser, so all properties are
                // re-announced instead of naming each one.
                RaiseAllPropertiesChanged();
            }
        }

        public RecordingViewModel RecordingBeingViewed
        {
            get
            {
                return recordingBeingViewed;
            }

            set
            {
                try
                {
                    //if the new recording is the same as the existing, do nothing
                    if ((recordingBeingViewed != null) &&
                        (value != null) &&
                        (recordingBeingViewed.RecordingID == value.RecordingID))
                    {
                        return;
                    }
                    // Switching recordings stops the current playback source and clears IsPlaying
                    // on the previous view model before the new one is stored. Selecting the same
                    // RecordingID again returns earlier and leaves playback untouched.
                    StopSBESource();

                    if (recordingBeingViewed != null)
                    {
                        recordingBeingViewed.IsPlaying = false;
                    }

                    recordingBeingViewed = value;

                    // A null recording resets playback to an unloaded, stopped state with no
                    // source and an empty video path.
                    if (recordingBeingViewed == null)
                    {
                        IsVideoLoaded = false;
                        IsVideoPlaying = false;
                        PlaybackSource = PlaybackSourceEnum.None;
                        VideoSource = "";
                    }
                    else
                    {

                        recordingBeingViewed.IsPlaying = true;

                        // A match with the recorder's current RecordingId means the recording is
                        // still being captured, so playback shows it live after waiting
                        // TransitionDelayMS on the calling thread. Any other recording plays from
                        // its file.
                        if (recordingBeingViewed.RecordingID == TheRecorder.RecordingId)
                        {
                            //The recording begin viewed is actively live recording
                            //  wait for the transition animation to complete
                            System.Threading.Thread.Sleep(TransitionDelayMS);
                            PlaybackSource = PlaybackSourceEnum.LiveRecord;
                        }
                        else
                        {
                            //The recording being viewed is am imported file on the hard disk
                            PlaybackSource = PlaybackSourceEnum.File;
                        }

                        // Blocks the calling thread until the playback file has been fetched and
                        // VideoSource set. The flags below are therefore only raised after the
                        // load has finished or thrown.
                        Task.Run(async () => await LoadVideoSourceAsync(recordingBeingViewed)).ConfigureAwait(false).GetAwaiter().GetResult();

                        // If the load throws, these two lines are skipped and the catch logs the
                        // exception. PlaybackSource has already been changed by then.
                        IsVideoLoaded = true;
                        IsVideoPlaying = true;
                    }


                    RaisePropertyChanged(() => RecordingBeingViewed);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        private async Task LoadVideoSourceAsync(RecordingViewModel recordingBeingViewed)
        {
            // The server supplies the playback file. When it returns null, VideoSource keeps its
            // previous value.
            MediaFile media = await client.GetPlaybackFileAsync(recordingBeingViewed.RecordingData);

            if ((recordingBeingViewed!= null)&&(media!=null))
            {
                VideoSource = media.FileURI.LocalPath;
            }
        }

        public Recorder TheRecorder
        {
            get
            {
                return theRecorder;
            }

            set
            {
                try
                {
                    theRecorder = value;
                    RaisePropertyChanged(() => TheRecorder);
                    RefreshCommands();
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        private RecordingViewModel GetRecording(int id)
        {
            // SingleOrDefault returns null for an unknown id and throws if two view models share
            // the id.
            return
                recordingsInternal.Where(r => r.RecordingID == id)
                .SingleOrDefault();
        }

        public RecordingViewModel RecordingBeingEdited
        {
            get
            {
                return recordingBeingEdited;
            }

            set
            {
                try
                {
                    recordingBeingEdited = value;
                    RaisePropertyChanged(() => RecordingBeingEdited);
                    RefreshCommands();
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public bool IsDeletingRecording
        {
            get { return isDeletingRecording; }
        }

        public bool IsReconnecting
        {
            get
            {
                return isReconnecting;
            }

            set
            {
                isReconnecting = value;
                RaisePropertyChanged(() => IsReconnecting);
                RefreshCommands();
            }
        }

        public bool IsLoggedIn
        {
            get
            {
                return isLoggedIn;
            }

            set
            {
                try
                {
                    isLoggedIn = value;
                    RaisePropertyChanged(() => IsLoggedIn);
                    // Assigning CanLogoutUser only raises its change notification; the value
                    // itself is recomputed from RequiresLogin and IsLoggedIn.
                    CanLogoutUser = value;
                    RefreshCommands();
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public bool? AllChecked
        {
            get
            {
                return allChecked;
            }

            set
            {
                try
                {
                    // Notification and command refresh run only on an actual change. null is the
                    // third state that UpdateAllChecked uses for a partial selection.
                    if (allChecked != value)
                    {
                        allChecked = value;
                        RaisePropertyChanged(() => AllChecked);
                        RefreshCommands();
                    }
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public void UpdateAllChecked()
        {
            // Grouping every recording under one key yields a single group, or none when the
            // collection is empty. That gives the total and checked counts in one pass.
            var checkGroups = RecordingsInternal.GroupBy(r => 0).Select(
                g => new
                {
                    TotalCount = g.Count(),
                    CheckedCount = g.Count(r => r.IsChecked == true)

                }).FirstOrDefault();
            // An empty list or nothing checked clears the tri-state box and the summary text.
            if (checkGroups == null ||
                checkGroups.CheckedCount == 0)
            {
                AllChecked = false;
                CheckedInfo = "";
                return;
            }
            else if (checkGroups.CheckedCount == checkGroups.TotalCount)
            {
                // For example, 5 recordings with 5 checked gives true, and 5 with 2 checked gives
                // null. Either way the summary reads "5 checked" or "2 checked".
                AllChecked = true;
            }
            else
            {
                AllChecked = null;
            }
            CheckedInfo = checkGroups.CheckedCount.ToString() + " checked";
        }

        public string CheckedInfo
        {
            get
            {
                return checkedInfo;
            }

            set
            {
                checkedInfo = value;
                RaisePropertyChanged(() => CheckedInfo);
            }
        }

        public RecordingViewModel RecordingBeingBookmarked
        {
            get { return this.recordingBeingBookmarked; }
        }

        public PopupDialogState PopupState
        {
            get
            {
                return popupState;
            }

            set
            {
                try
                {
                    popupState = value;
                    RaisePropertyChanged(() => PopupState);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        /// <summary>
        /// The popup title follows isEditingNewBookmark: one title for a new bookmark, the other
        /// for editing an existing one.
        /// </summary>
        public string BookmarkOperationTitle => isEditingNewBookmark ? ADD_NEW_BOOKMARK_TITLE : EDIT_BOOKMARK_TITLE;

        public bool ScreenShotMode => Settings.Default.ScreenShotMode;
        #endregion

        #region internal collections

        /// <summary>
        /// Replaces an old view model with a freshly loaded one for the same RecordingID, moving
        /// transient UI state across so the swap is invisible to the user. It is called by
        /// MergeRecordings only when the IDs match.
        /// </summary>
        void UpdateRecording(RecordingViewModel rvmOld, RecordingViewModel rvmNew)
        {
            int oldSelID = (SelectedRecording == null) ? -1 : SelectedRecording.RecordingID;
            int oldBookmarkID = (RecordingBeingBookmarked == null) ? -1 : RecordingBeingBookmarked.RecordingID;
            int oldEditID = (RecordingBeingEdited == null) ? -1 : RecordingBeingEdited.RecordingID;

            // This assignment copies the playing flag to the new view model and then tests the
            // copied value. The playing, exporting, editing and burning references move to the new
            // instance only when the old one had that flag set.
            if (rvmNew.IsPlaying = rvmOld.IsPlaying)
            {
                recordingBeingViewed = rvmNew;
            }
            if ((rvmNew.IsExporting = rvmOld.IsExporting))
            {
                recordingBeingExported = rvmNew;
            }
            if (rvmNew.IsEditing = rvmOld.IsEditing)
            {
                recordingBeingEdited = rvmNew;
            }


            rvmNew.IsImporting = rvmOld.IsImporting;
            // The check state is copied through SetIsChecked with the second argument set to true,
            // instead of through the IsChecked property.
            rvmNew.SetIsChecked(rvmOld.IsChecked, true);
            rvmNew.IsImportPending = rvmOld.IsImportPending;

            // The canceller and export objects are moved by reference, so cancelling a running
            // operation still reaches it through the new view model.
            rvmNew.OperationCanceller = rvmOld.OperationCanceller;
            rvmNew.Export = rvmOld.Export;

            // Selection goes through the public setter, which reloads the bookmarks and keeps the
            // selected bookmark because the RecordingID is unchanged.
            if (rvmNew.RecordingID == oldSelID)
            {
                SelectedRecording = rvmNew;
            }

            if (rvmNew.RecordingID == oldBookmarkID)
            {
                recordingBeingBookmarked = rvmNew;
            }

            // When burning, the DVD burner is pointed at the new instance so its progress updates
            // reach the view model that stays in the list.
            if ((rvmNew.IsBurning = rvmOld.IsBurning))
            {
                DVDBurnerVM.UpdateRecordingBeingBurned(rvmNew);
            }

            // The new view model is added before the old one is removed, so the collection never
            // loses the recording in between.
            recordingsInternal.Add(rvmNew);
            recordingsInternal.Remove(rvmOld);
        }

        void RemoveRecording(RecordingViewModel rvmOld)
        {
            int oldSelID = (SelectedRecording == null) ? -1 : SelectedRecording.RecordingID;
            int oldBookmarkID = (RecordingBeingBookmarked == null) ? -1 : RecordingBeingBookmarked.RecordingID;
            int oldEditID = (RecordingBeingEdited == null) ? -1 : RecordingBeingEdited.RecordingID;

            // References to the departing view model are cleared before it is removed, so
            // selection, bookmarking and editing never point at a recording that is gone.
            if (rvmOld.RecordingID == oldSelID)
            {
                SelectedRecording = null;
            }

            if (rvmOld.RecordingID == oldBookmarkID)
            {
                recordingBeingBookmarked = null;
            }

            if (rvmOld.RecordingID == oldEditID)
            {
                recordingBeingEdited = null;
            }

            // A recording that is pending import or still importing is kept in the local list. Its
            // removal is left to the import completion handler.
            if ((!rvmOld.IsImportPending) && (!rvmOld.IsImporting))
            {
                if (rvmOld.IsBurning)
                {
                    // A running DVD burn is cancelled through its own command; any other operation
                    // goes through the general cancel command.
                    rvmOld.CancelBurnDVDCommand.Execute(null);
                }
                else
                {
                    rvmOld.CancelOperationCommand.Execute(null);
                }

                recordingsInternal.Remove(rvmOld);
            }
        }

        public void RefreshRecordingSort(RecordingViewModel rvm)
        {
            // Editing and committing an unchanged item through IEditableCollectionView makes the
            // view re-evaluate where the item sorts. Views that do not support editing are left as
            // they are.
            if (RecordingsViewSource.View is IEditableCollectionView editableView)
            {
                editableView.EditItem(rvm);
                editableView.CommitEdit();
            }
        }


        private ObservableCollection<RecordingViewModel> RecordingsInternal
        {
            get { return recordingsInternal; }
        }

        /// <summary>
        /// Reconciles the local list with a freshly loaded one as a sorted merge by RecordingID.
        /// Matching IDs swap view models through UpdateRecording, IDs found only in the new list
        /// are added, and IDs found only locally go through RemoveRecording. For example, new {1,3}
        /// against local {1,2}: 1 is updated, 2 is removed, then 3 is added.
        /// </summary>
        private void MergeRecordings(ObservableCollection<RecordingViewModel> value)
        {
            try
            {
                //for merging, value and recordingsInternal lists
                //should be sorted.
                IEnumerator<RecordingViewModel> rPersisted
                    = value.OrderBy(r => r.RecordingID).GetEnumerator();

                // OrderBy copies its source into a sorted buffer on the first MoveNext, which
                // happens below before any change. Adding to and removing from recordingsInternal
                // during the loop therefore does not disturb this enumeration.
                IEnumerator<RecordingViewModel> rCurrent
                    = recordingsInternal.OrderBy(r => r.RecordingID).GetEnumerator();


                RecordingViewModel newR;
                RecordingViewModel curR;

                // Each cursor holds the current item, or null once its sequence is exhausted.
                if (rPersisted.MoveNext())
                {
                    newR = rPersisted.Current;
                }
                else
                {
                    newR = null;
                }
                if (rCurrent.MoveNext())
                {
                    curR = rCurrent.Current;

                }
                else
                {
                    curR = null;
                }

                // An exhausted side counts as int.MaxValue, so the remaining items of the other
                // side are all added or all removed. For example, with local {1} and new {1,5,7},
                // after 1 matches, 5 and 7 are both compared with MaxValue and added.
                while ((newR != null) || (curR != null))
                {
                    //resolve optional ends of lists
                    int newID = (newR == null) ? int.MaxValue : newR.RecordingID;
                    int curID = (curR == null) ? int.MaxValue : curR.RecordingID;


                    //transfer internal observable property values
                    if (newID == curID)
                    {
                        // Both cursors advance together after a match.
                        UpdateRecording(curR, newR);
                        if (rPersisted.MoveNext())
                        {
                            newR = rPersisted.Current;
                        }
                        else
                        {
                            newR = null;
                        }
                        if (rCurrent.MoveNext())
                        {
                            curR = rCurrent.Current;
                        }
                        else
                        {
                            curR = null;
                        }
                    }
                    else if (newID < curID)
                    {
                        //add from server
                        recordingsInternal.Add(newR);
                        // Only the new-list cursor moves here, so the same local item is compared
                        // again with the next new item.
                        if (rPersisted.MoveNext())
                        {
                            newR = rPersisted.Current;
                        }
                        else
                        {
                            newR = null;
                        }
                    }
                    else
                    {
                        //remove from client
                        RemoveRecording(curR);
                        // After removing a local-only item, only the local cursor moves on and the
                        // new item waits for the next comparison.
                        if (rCurrent.MoveNext())
                        {
                            curR = rCurrent.Current;
                        }
                        else
                        {
                            curR = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and then rethrown, so the caller still sees the failure
                // even though some items may already have been merged.
                errorLog.WriteException(e);
                throw;
            }
        }

        #endregion
        /// <summary>
        /// The sorted and filtered view bound by the window. Code in this class raises its change
        /// notification when recordings move between import states.
        /// </summary>
        public CollectionViewSource RecordingsViewSource { get; set; }
        #region production DVD

        public int BurnProgress
        {
            get { return burnProgress; }
            set
            {
                burnProgress = value;
                RaisePropertyChanged(() => BurnProgress);
            }
        }

        public string BurnStatus
        {
            get { return burnStatus; }
            set
            {
                burnStatus = value;
                RaisePropertyChanged(() => BurnStatus);
            }
        }

        public bool IsBurning
        {
            // Reads straight through to the burner view model, so it throws if DVDBurnerVM has not
            // been set yet.
            get { return DVDBurnerVM.IsBurning; }
        }


        #endregion

        #region Playback

        public long MediaSliderMaximumValueRU
        {
            get { return mediaSliderMaximumValueRU; }
            set
            {
                try
                {
                    mediaSliderMaximumValueRU = value;
                    RaisePropertyChanged(() => MediaSliderMaximumValueRU);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public double MediaSliderPosition
        {
            get { return mediaSliderPosition; }

            set
            {
                try
                {
                    // The requested position is capped at the available position. For example,
                    // asking for 0.9 when 0.6 is available stores 0.6.
                    mediaSliderPosition = Math.Min(value, MediaSliderAvailablePosition);

                    if (IsVideoLoaded && null != sbeSourceElement)
                    {
                        // The media position is the stored slider value multiplied by the maximum.
                        // For example, 0.25 with a maximum of 40,000,000 gives 10,000,000. The
                        // player is only moved when a video is loaded and a source element exists.
                        long newTime = (long)(mediaSliderPosition * MediaSliderMaximumValueRU);
                        sbeSourceElement.MediaPosition = newTime;

                        RaisePropertyChanged(() => MediaPositionString);
                    }


                    RaisePropertyChanged(() => MediaSliderPosition);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        double MediaSliderPositionNoGraphUpdate
        {
            set
            {
                try
                {
                    // Applies the same cap and notification as MediaSliderPosition but never
                    // touches the player. This lets slider updates that come from the player avoid
                    // seeking it again.
                    mediaSliderPosition = Math.Min(value, MediaSliderAvailablePosition);
                    RaisePropertyChanged(() => MediaSliderPosition);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public double MediaSliderAvailablePosition
        {
            get { return mediaSliderAvailablePosition; }

            set
            {
                try
                {
                    mediaSliderAvailablePosition = value;
                    RaisePropertyChanged(() => MediaSliderAvailablePosition);
                }
                catch (Exception e)
                {
                    errorLog.WriteException(e);
                }
            }
        }

        public string MediaStartTimeString
        {
            get
            {
                if (sbeSourceElement != null)
                {
                    // A start time is only shown for file or live-record playback with a source
                    // element and a recording being viewed. Every other case falls through to the
                    // placeholder.
                    if (PlaybackSource == PlaybackSourceEnum.File ||
                        PlaybackSource == PlaybackSourceEnum.LiveRecord)
                    {
                        if (RecordingBeingViewed != null)
                        {
                            // USE_CLOCK_TIME selects the recording's local time of day, so a
                            // recording made at 14:05 starts its scale there. Otherwise the scale
                            // starts at zero.
                            if (USE_CLOCK_TIME)
                            {
                                return CalneVo.Interview.Utility.MediaTime.FormatMediaTime(RecordingBeingViewed.DateRecordedLocal.TimeOfDay.Ticks);
                            }
                            else
                            {
                                return CalneVo.Interview.Utility.MediaTime.FormatMediaTime(0);
                            }
                        }
                    }
                }
                return "--:--:--";
            }
        }

        #endregion
    }
}
