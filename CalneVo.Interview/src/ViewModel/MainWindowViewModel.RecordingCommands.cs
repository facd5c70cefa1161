/*
 * Drives the recording lifecycle and the recording-list commands of the main window view model:
 * starting and stopping the recorder through the web client, deleting, taking ownership of,
 * reassigning and sharing recordings, and reacting to video player events. StartRecording and
 * StopRecording raise recorderTransitioning around the server call and clear it in finally, which
 * CanStartRecordingExecute reads to refuse a second start in the meantime. Commands work on
 * SelectedRecording or on the RecordingsInternal items whose IsChecked is set. Ownership and
 * sharing changes are made on a ChangeTrackingCollection wrapping one RecordingData, so only
 * tracked changes are sent and the server's reply is merged back. When the player closes, queued
 * pendingDeletedRecordings go through the same DeleteRecordings path as user deletions.
 */
using Unity;
using Microsoft.Win32;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MediaInfo;
using CalneVo.Interview.MVVM;
using System.Diagnostics.CodeAnalysis;
using CalneVo.Interview.WebClient;
using CalneVo.Interview.WebClient.Exceptions;
using CalneVo.Interview.WPFMediaKitExtensions.Controls;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Input;
using System.ComponentModel;
using System.Security.Principal;
using TrackableEntities;
using TrackableEntities.Client;
using System.Windows.Threading;
using System.Windows.Resources;
using ErrorLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNet.SignalR.Client;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Shows a confirmation dialog to the user before recording is stopped. 
        /// </summary>
        /// <returns>True if the user confirms that recording is to be stopped; False if they cancel the operation.</returns>
        private bool ConfirmStopRecording(RecordingViewModel rec, out int newOwnerId)
        {
            // -1 is what the caller gets on every path that returns before the assignment dialog,
            // the same value StopRecording takes as its default.
            newOwnerId = -1;
            string msg;

            // Anonymous recording
            if (rec.IsAnonymous)
            {
                var title = (string)Application.Current.FindResource("StopRecordingDialogTitle");

                // Not logged in
                if (!IsLoggedIn)
                {
                    msg = (string)Application.Current.FindResource("StopRecordingAnonymouslyMsg");
                    // The default result is No, so only an explicit Yes confirms. Because this
                    // returns here, a logged-out user never sees the assignment dialog and
                    // newOwnerId stays -1.
                    return dialogService.ShowMessageBox(msg, title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes;
                }

                // Logged in and current user can claim anonymous recording
                if (rec.CanTakeOwnership)
                {
                    // Only the message is chosen here; control falls through to the
                    // stop-and-assign dialog below.
                    msg = (string)Application.Current.FindResource("StopUnownedRecordingMsg");
                }

                // Logged in and current user cannt claim anonymous recording
                else
                {
                    msg = (string)Application.Current.FindResource("NoStopRecordingPermissionMsg");
                    // No permission: the user can only acknowledge, and false reports that the
                    // stop was not confirmed.
                    dialogService.ShowMessageBox(msg, title, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                    return false;
                }
            }

            // Recording started by a user other than the current user
            else if (CurrentUser != null && rec.RecordingData.OwnerID != CurrentUser.Id)
            {
                // Current user is admin - ask before stopping another user's recording
                if (CurrentUser.CanAdministrateSystem)
                {
                    var title = (string)Application.Current.FindResource("StopRecordingDialogTitle");
                    // The resource text is a format string; rec.OwnerName fills its placeholder so
                    // the admin sees whose recording is being stopped.
                    msg = string.Format((string)Application.Current.FindResource("AdminStopRecordingStartedByDifferentUserMsg"), rec.OwnerName);
                }

                // Show no permission message
                else
                {
                    var title = (string)Application.Current.FindResource("StopRecordingDialogTitle");
                    msg = (string)Application.Current.FindResource("NoStopRecordingPermissionMsg");
                    dialogService.ShowMessageBox(msg, title, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                    return false;
                }
            }

            // Stop recording confirmation
            else
            {
                // Also reached when CurrentUser is null for a non-anonymous recording, since the
                // owner comparison above needs a current user.
                var title = (string)Application.Current.FindResource("StopRecordingDialogTitle");
                msg = (string)Application.Current.FindResource("StopRecordingMsg");
            }

            // Show stop recording dialog with message and user selection list
            var users = UsersLookup.ToList();
            // The dialog gets the full user lookup, the current user and whether the recording is
            // anonymous, and offers a choice of new owner alongside the stop confirmation.
            var stopAssignDlg = new StopAndAssignDialogVM(dialogService, users, CurrentUser, rec.IsAnonymous);
            stopAssignDlg.Title = (string)Application.Current.FindResource("StopRecordingDialogTitle");
            stopAssignDlg.Message = msg;
            var result = dialogService.ShowStopAndAssignDialog(stopAssignDlg);
            // newOwnerId is read from SelectedUser whether or not the user confirmed; the returned
            // bool tells the caller whether to act on it.
            newOwnerId = stopAssignDlg.SelectedUser.ID;
            return result;
        }

        /// <summary>
        /// Start a recording.
        /// </summary>
        private async Task StartRecording(bool privateRecording = false)
        {
            try
            {
                // Should never happen but haven't bothered to find why
                if (TheRecorder.RecorderStatus == RecorderStatus.Recording)
                {
                    errorLog.WriteInfoMessage("Recording already started, do nothing");
                    return;
                }

                errorLog.WriteInfoMessage("Starting recording");
                // Set before the await so CanStartRecordingExecute returns false while the request
                // is in flight. The early return above also passes through finally, which clears
                // the flag either way.
                recorderTransitioning = true;
                await client.StartRecordingAsync(privateRecording);
            }
            catch (SimpleHttpRequestException e)
            {
                // 507 is HTTP Insufficient Storage; it gets a specific message and log line
                // instead of the generic retry message used for every other failure.
                if (e.StatusCode == (HttpStatusCode)507)
                {
                    // Not enough storage
                    dialogService.ShowMessageBox("Not enough disk space available to start recording", "Error", MessageBoxButton.OK);
                    errorLog.WriteErrorMessage("Error starting recording.  Insufficient storage on server");
                }
                else
                    WriteExceptionAndShowMessageBox(e, "Could not start recording.  Please wait a few seconds and try again.");
            }
            catch (Exception e)
            {
                WriteExceptionAndShowMessageBox(e, "Could not start recording.  Please wait a few seconds and try again.");
            }
            finally
            {
                recorderTransitioning = false;
            }
        }

        /// <summary>
        /// Generate a name for a new recording file based on the current local date/time.
        /// </summary>
        private string CreateRecordingFileName(DateTime date)
        {
            // Colons are stripped because they are not allowed in Windows file names. The result
            // is a path inside recordingFileDir with no extension added.
            string timestamp = date.ToString(RECORDING_DATETIME_FORMAT).Replace(":", "");
            return Path.Combine(recordingFileDir, timestamp);
        }

        private void StopMonitoring()
        {
        }

        /// <summary>
        /// Stops a recording.
        /// </summary>
        private async Task StopRecording(int newOwnerId = -1)
        {
            Recording durableRecording = null;

            try
            {
                // Nothing to stop; the finally block still runs and resets recorderTransitioning.
                if (TheRecorder.RecorderStatus != RecorderStatus.Recording)
                    return;
                recorderTransitioning = true;

                errorLog.WriteInfoMessage("Stopping recording");
                // The server stops the recorder and returns the stored Recording; newOwnerId is
                // passed through unchanged, including -1.
                durableRecording = await client.StopRecordingAsync(newOwnerId);
                // The edit view is opened only when no popup is already showing, so a dialog such
                // as a delete confirmation is not covered by it.
                if (!IsPopupShowing())
                    DoEditRecording(GetRecording(durableRecording.RecordingID), durableRecording, false);
            }
            catch (SimpleHttpRequestException e) when (e.StatusCode == (HttpStatusCode)429)
            {
                // 429 means the recording was stopped too soon after it started. Any other HTTP
                // failure goes to the general catch below.
                var msg = (string)Application.Current.FindResource("RecordingStoppedTooSoon");
                // Only a 429 reaches this handler because of the when filter; it is shown as a
                // message rather than logged as an exception.
                var title = (string)Application.Current.FindResource("RecordingStoppedTooSoonTitle");
                dialogService.ShowMessageBox(msg, title, MessageBoxButton.OK);
            }
            catch (Exception e)
            {
                WriteExceptionAndShowMessageBox(e, "Could not stop recording");
            }
            finally
            {
                recorderTransitioning = false;
            }
        }

        /// <summary>
        /// Reads the video's duration into rec.Duration, trying up to maxTries times. A missing
        /// file gives 0 at once, and if every attempt throws the duration also ends as 0.
        /// </summary>
        void SetDuration(RecordingViewModel rec, int maxTries = 1)
        {
            if(!File.Exists(rec.VideoFile))
            {
                rec.Duration = 0;
                return;
            }
            long duration = 0;
            // Each failed attempt sleeps one second before the next, blocking the calling thread,
            // as does .Result on GetDuration. With maxTries = 3 and two failures, the value
            // arrives after about two seconds.
            for (int i = 0; i < maxTries; i++)
            {
                try
                {
                    var mediaDetector = new MediaDetector(rec.VideoFile);
                    if (mediaDetector != null)
                        duration = mediaDetector.GetDuration().Result;
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                // Reached only when the attempt did not throw, ending the retries.
                break;
            }
            rec.Duration = duration;
        }

        #region Start Recording

        /// <summary>
        /// A null RecordingEnabled counts as disabled. Start is also refused while reconnecting,
        /// while already recording or transitioning, and when the user lacks start permission.
        /// </summary>
        private bool CanStartRecordingExecute()
        {
            if (!(RecordingEnabled ?? false) || !IsLoggedIn || IsReconnecting)
                return false;

            // Cannot start recording when it is already in progress
            if (TheRecorder.RecorderStatus == RecorderStatus.Recording || recorderTransitioning)
                return false;

            // Cannot start recording when not authenticated
            if (CurrentUser == null || !CurrentUser.CanStartRecording)
                return false;

            return true;
        }

        #endregion

        #region Stop Recording

        /// <summary>
        /// Looks up the view model of the recording currently on the recorder and leaves the
        /// permission decision to CurrentUser.CanStopRecording; with no user logged in the answer
        /// is false.
        /// </summary>
        private bool CanStopRecordingExecute()
        {
            var rec = GetRecording(TheRecorder.RecordingId);
            if (CurrentUser != null && CurrentUser.CanStopRecording(rec))
                return true;
            return false;
        }

        #endregion

        #region DeleteRecording

        bool CanCancelDeleteRecordingExecute()
        {
            return true;
        }

        /// <summary>
        /// Cancelling the delete popup only hides it; any exception is logged, not shown.
        /// </summary>
        void CancelDeleteRecordingExecute()
        {
            try
            {
                HidePopup();
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        bool CanDoDeleteRecordingExecute()
        {
            return true;
        }

        /// <summary>
        /// Confirm handler for the DeletingRecording popup shown by DeleteRecordingExecute; the
        /// popup is hidden whatever the outcome.
        /// </summary>
        void DoDeleteRecordingExecute()
        {
            try
            {
                // The popup is shown for the selected recording (DeleteRecordingCommand) or for the
                // checked ones; selecting a recording clears the checks. Where is deferred, so the
                // checked set is evaluated inside DeleteRecordings, which materialises it with Count.
                var dealt = SelectedRecording != null ? new[] { SelectedRecording } : RecordingsInternal.Where(r => r.IsChecked);
                DeleteRecordings(dealt);
            }
            catch(Exception e)
            {
                errorLog.WriteException(e);
            }
            finally
            {
                // Runs even if deletion throws, so the check-all state matches the shrunken list
                // and the popup always closes.
                UpdateAllChecked();
                HidePopup();
            }
        }

        /// <summary>
        /// Works in two passes: the first skips recordings in use, clears references to the ones
        /// being removed, flags them IsDeleted and collects them; the second removes them from
        /// RecordingsInternal and asks the server to delete them. recs may be a deferred query over
        /// RecordingsInternal, so removing inside the first loop would change the collection being
        /// enumerated.
        /// </summary>
        void DeleteRecordings(IEnumerable<RecordingViewModel> recs)
        {
            var selectedRecordingDeleted = false;
            // Sized to every candidate, not to those that pass. With 5 checked and 2 in use, the
            // array has 5 slots, recsToDeleteIndex ends at 3, and the second loop visits only
            // those 3.
            var recsToDelete = new RecordingViewModel[recs.Count()];
            int recsToDeleteIndex = 0;
            foreach (var rec in recs)
            {
                // In use means being bookmarked, burned, edited, exported or imported, waiting for
                // import, not deletable, or the recording the recorder is currently writing. Such
                // recordings are logged and left in the list.
                if (rec == RecordingBeingBookmarked ||
                    rec.IsBurning ||
                    rec.IsEditing ||
                    rec.IsExporting ||
                    !rec.IsDeletable ||
                    rec.IsImporting ||
                    rec.IsImportPending ||
                    rec.RecordingID == TheRecorder.RecordingId)
                {
                    errorLog.WriteWarningMessage(string.Format("Recording NOT deleted because it is in use: ID = {0}", rec.RecordingID));
                    continue;
                }

                // The binding is notified explicitly so the view drops its selection before the
                // item disappears.
                if (rec == SelectedRecording)
                {
                    SelectedRecording = null;
                    RaisePropertyChanged(() => SelectedRecording);
                }
                if (rec == RecordingBeingViewed)
                {
                    RecordingBeingViewed = null;
                    // Remembered so that, once the list is updated, the player leaves the deleted
                    // recording and returns to live.
                    selectedRecordingDeleted = true;
                }
                rec.IsDeleted = true;
                recsToDelete[recsToDeleteIndex++] = rec;
            }
            for (int i = 0; i < recsToDeleteIndex; i++)
            {
                var rec = recsToDelete[i];
                if (rec.IsDeleted)
                {
                    // The log names the logged-in Windows identity, or "System" when no principal
                    // is set, for example when pending deletions run on player close.
                    var whoDeleted = (loggedInPrincipal != null) ? loggedInPrincipal.Identity.Name : "System";
                    errorLog.WriteInfoMessage("'{3}' Deleted recording: ID = {0}, Date = {1}, VideoFile = {2}", rec.RecordingID, rec.DateRecordedLocal, Path.GetFileName(rec.VideoFile), whoDeleted);
                    RecordingsInternal.Remove(rec);
                    client.DeleteRecording(rec.RecordingID);
                }
            }
            // Raised once after all removals so the list view refreshes a single time.
            RaisePropertyChanged(() => RecordingsViewSource);

            if (selectedRecordingDeleted)
            {
                // Revert to Live mode and DELETE any "Unnamed" segment files
                ReturnToLive(false);
            }
        }

        #endregion

        #region TakeOwnership

        bool CanCancelTakeOwnershipExecute()
        {
            return true;
        }

        void CancelTakeOwnershipExecute()
        {
            try
            {
                HidePopup();
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        bool CanDoTakeOwnershipExecute()
        {
            return true;
        }

        /// <summary>
        /// Applies the take-ownership confirmation to every checked recording; the Where is
        /// evaluated inside TakeOwnership, which does not remove items, so enumerating it there is
        /// fine.
        /// </summary>
        void DoTakeOwnershipExecute()
        {
            try
            {
                var dealt = RecordingsInternal.Where(r => r.IsChecked);
                TakeOwnership(dealt);
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
            finally
            {
                HidePopup();
            }
        }

        /// <summary>
        /// For each recording, RecordingData is wrapped in a ChangeTrackingCollection before
        /// SetOwner so the owner change is recorded as a modification. Only when a change is
        /// tracked is the server called, and its result is merged back into the local entity.
        /// </summary>
        void TakeOwnership(IEnumerable<RecordingViewModel> recs)
        {
            var deletedSelectedRecording = false;

            foreach (var rec in recs)
            {
                // Must be created before SetOwner; changes made before the entity is tracked would
                // not be seen by GetChanges.
                TrackableEntities.Client.ChangeTrackingCollection<Recording> recordings = new ChangeTrackingCollection<Recording>(new[] { rec.RecordingData });				

                // Change owner in local IQ
                rec.SetOwner(CurrentUser.Id, CurrentUser.UserName);

                // Change owner in Azure and local DB
                var changes = recordings.GetChanges().SingleOrDefault();

                // Null when SetOwner left nothing tracked as changed, in which case no server call
                // is made for this recording.
                if (changes != null)
                {
                    // Only the recording id is sent; the returned entity is what gets merged
                    // locally.
                    var newRecUpdated = client.TakeOwnershipRecording(changes.RecordingID);
                    // Set entity identifier to copy TrackingStates from original item
                    newRecUpdated.SetEntityIdentifier(changes);

                    // Merge changes from an items returned by service with original items
                    recordings.MergeChanges(new[] { changes, newRecUpdated });

                    // Re-raises the recording's bound properties so the list shows the new owner.
                    rec.RefreshAllBoundData();

                    if (rec.IsRecording)
                        deletedSelectedRecording = true;
                }
            }
            RaisePropertyChanged(() => RecordingsViewSource);
        }

        #endregion

        #region Delete Recording

        /// <summary>
        /// Only opens the confirmation popup; the deletion itself happens in
        /// DoDeleteRecordingExecute, or not at all through CancelDeleteRecordingExecute.
        /// </summary>
        private void DeleteRecordingExecute()
        {
            try
            {
                if (!CanDeleteRecording(SelectedRecording))
                    return;
                // wait for the user to approve or decline the delete
                ShowPopup(PopupDialogState.DeletingRecording, null);
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }
        }

        private bool CanDeleteRecordingExecute()
        {
            if (SelectedRecording == null)
                return false;
            return CanDeleteRecording(SelectedRecording);
        }

        /// <summary>
        /// An exception from IsDeletable is logged and treated as not deletable, so command
        /// availability checks never throw.
        /// </summary>
        private bool CanDeleteRecording(RecordingViewModel r)
        {
            try
            {
                return r.IsDeletable;
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
                return false;
            }
        }

        #endregion

        #region Share Recording

        /// <summary>
        /// A new RelayCommand is built on every read of the property.
        /// </summary>
        public ICommand ShareRecordingCommand
        {
            get { return new RelayCommand(ShareRecordingExecute, CanShareRecordingExecute); }
        }

        private Boolean CanShareRecordingExecute()
        {
            // Needs a shareable selected recording, no open popup and a logged-in user.
            return SelectedRecording != null && SelectedRecording.IsShareable && !IsPopupShowing() && isLoggedIn;
        }

        /// <summary>
        /// User role changes will be saved to database
        /// </summary>
        /// <param name="userChanges"></param>
        void UpdateSharing(RecordingViewModel r, List<User> userChanges)
        {
            // Wrapping the recording first means the replaced PermittedUsers collection below is
            // picked up by GetChanges. The incoming users already carry Added or Deleted tracking
            // states set by the caller.
            TrackableEntities.Client.ChangeTrackingCollection<Recording> recordings = new ChangeTrackingCollection<Recording>(new[] { r.RecordingData });
            r.RecordingData.PermittedUsers = new ChangeTrackingCollection<User>(userChanges, false);
            r.RecordingData.PermittedUsers.Tracking = true;
            var changes = recordings.GetChanges().SingleOrDefault();

            // With no tracked change nothing is sent; otherwise the server's updated recording is
            // merged into the local one.
            if (changes != null)
            {
                var updatedRec = client.ShareRecording(changes);
                recordings.MergeChanges(new[] { updatedRec });
            }

            // Reset IQ display
            r.RecordingData.PermittedUsers.Tracking = false;
            // Tracking is off for this Clear so emptying the local list is not recorded as user
            // deletions for a later GetChanges; it is then turned back on.
            r.RecordingData.PermittedUsers.Clear();
            r.RecordingData.PermittedUsers.Tracking = true;
            r.RefreshAllBoundData();
        }

        private void ShareRecordingExecute()
        {
            // Included is already shared users and the logged in user
            var shared = client.GetPermittedUsersLookup(SelectedRecording.RecordingData);
            // Offers only users who are neither the owner nor in the permitted list returned by
            // the server for this recording.
            var users = UsersLookup.Where(u => u.ID != SelectedRecording.RecordingData.OwnerID
                && !shared.Contains(u)).ToList();
            // The dialog receives the number of checked recordings, not a count tied to
            // SelectedRecording.
            UserMultiselectDialogVM viewModel = new UserMultiselectDialogVM(dialogService, RecordingsInternal.Where(r => r.IsChecked).Count(), users);
            try
            {
                var response = dialogService.ShowMultiselectThreeStateDialog(viewModel);
                if (response.HasValue)
                {
                    var dealOk = response.Value;
                }
            }
            catch (Exception e)
            {
                WriteExceptionAndShowMessageBox(e);
            }
        }

        public ICommand DoRemoteAccessHyperlinkClick
        {
            get { return new RelayCommand(OpenBrowserForRemoteAccess); }
        }

        private void OpenBrowserForRemoteAccess()
        {
            dialogService.OpenDefaultBrowserAsInteractiveUser(new Uri(RemoteAccessDisplayUrl));
        }

        #endregion

        #region Reassign Ownership

        /// <summary>
        /// Lets the user pick one user and makes them owner of every checked recording, each going
        /// through the same tracked change, server call and merge as TakeOwnership.
        /// </summary>
        private void AssignCheckedRecordingsExecute()
        {
            var users = UsersLookup.ToList();
            UserSelectionDialogVM viewModel = new UserSelectionDialogVM(dialogService, RecordingsInternal.Where(r => r.IsChecked).Count(), users);
            try
            {
                var deleteRecording = false;
                var response = dialogService.ShowUserSelectionDialog(viewModel);
                // Only an explicit true result applies changes; null or false leaves every
                // recording as it was.
                if (response.HasValue && response.Value == true)
                {
                    foreach (var rec in RecordingsInternal.Where(r => r.IsChecked))
                    {
                        TrackableEntities.Client.ChangeTrackingCollection<Recording> recordings = new ChangeTrackingCollection<Recording>(new[] { rec.RecordingData });

						// Change owner in local IQ
						if (viewModel.SelectedUser != null)
						{
							rec.SetOwner(viewModel.SelectedUser.ID, viewModel.SelectedUser.Description);
						}

                        // Change owner in Azure and local DB
                        var changes = recordings.GetChanges().SingleOrDefault();
                        // When no user was selected SetOwner is skipped, normally leaving nothing
                        // tracked, so no server call is made for that recording.
                        if (changes != null)
                        {
                            var newRecUpdated = client.AssignOwnershipRecording(changes.RecordingID, viewModel.SelectedUser.ID);
                            // Set entity identifier to copy TrackingStates from original item
                            newRecUpdated.SetEntityIdentifier(changes);

                            // Merge changes from an items returned by service with original items
                            recordings.MergeChanges(new[] { changes, newRecUpdated });

							rec.RefreshAllBoundData();

							if (rec.IsRecording)
                                deleteRecording = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteExceptionAndShowMessageBox(e);
            }
        }

        	#endregion

        #region Share Checked Recordings

		public ICommand ShareCheckedRecordingsCommand
		{
			get { return new RelayCommand(ShareCheckedRecordingsExecute, CanShareCheckedRecordingsExecute); }
		}

		/// <summary>
		/// Share is allowed only when checked recordings exist, no popup is open, the user is
		/// logged in, and every checked recording in the first owner group can be shared.
		/// </summary>
		private Boolean CanShareCheckedRecordingsExecute()
		{
            // Only the first group in RecordingsInternal order is inspected. With checked owners
            // A, A, B and both A recordings shareable, the result is true without looking at B's
            // recording.
            var selection = RecordingsInternal
                .Where(r => r.IsChecked)
                .GroupBy(r => r.OwnerID)
                .Select(g => new { 
                    CanCount = g.Count(x => x.CanShare),
                    CheckedCount = g.Count()
                }).FirstOrDefault();
            return (selection != null && 
                selection.CheckedCount > 0 && 
                selection.CanCount == selection.CheckedCount
                && !IsPopupShowing() && isLoggedIn);
        }

        /// <summary>
        /// Shows a three-state user list for all checked recordings and sends to each recording
        /// only the users whose state the user changed, as Added or Deleted permitted users.
        /// </summary>
        private void ShareCheckedRecordingsExecute()
		{
            // Included is already shared users and the logged in user
            var users = client.GetUsersLookupPermitted(RecordingsInternal
                .Where(r => r.IsChecked)
                .Select(r => r.RecordingID).ToList()).ToList();
            // Non-administrators do not see themselves in the list, so they cannot change their
            // own access.
            if (!CurrentUser.CanAdministrateSystem)
            {
                users.RemoveAll(u => u.ID == CurrentUser.Id);
            }
            // The starting state is saved so that, after the dialog, only users whose selection
            // actually changed are sent.
            foreach(var u in users) {
                u.IsSelectedInitial = u.IsSelected;
            }

			UserMultiselectDialogVM viewModel = new UserMultiselectDialogVM(dialogService, RecordingsInternal.Where(r => r.IsChecked).Count(), users);
            try
            {
                var response = dialogService.ShowMultiselectThreeStateDialog(viewModel);
                if (response.HasValue && response.Value == true)
                {
                    var changedUsers = new List<User>();
                    foreach (var u in users)
                    {
                        // IsSelected is three-state: true adds the user, false removes them, and a
                        // user left at null (mixed) is not sent even if it differs from the start.
                        if (u.IsSelected != u.IsSelectedInitial)
                        {
                            if(u.IsSelected == true)
                            {
                                changedUsers.Add(new User() { Id = u.ID, TrackingState = TrackableEntities.TrackingState.Added });
                            } else if(u.IsSelected == false)
                            {
                                changedUsers.Add(new User() { Id = u.ID, TrackingState = TrackableEntities.TrackingState.Deleted });
                            }
                        }
                    }
                    foreach (var r in RecordingsInternal.Where(r => r.IsChecked))
                    {
                        // ConvertAll gives each recording its own new User instances, so one
                        // recording's tracking collection never shares entities with another.
                        UpdateSharing(r, changedUsers.ConvertAll(u => new User() { Id = u.Id, TrackingState = u.TrackingState } ));
                    }
                }
            }
            catch (Exception e)
            {
                WriteExceptionAndShowMessageBox(e);
            }
        }

        #endregion

        #region Video Player

        /// <summary>
        /// Event triggered when a media source fails to open. Happens if the playback file is open in another application.
        /// </summary>
        private void VideoSourceFailedExecute(object parm)
        {
            // Queued on uiDispatcher so the toast is raised on the UI thread; nothing else is
            // reset here.
            uiDispatcher.BeginInvoke(new Action(() =>
            {
                toastService.Notify("Error opening media file. Check the log file.");
            }));
        }

        /// <summary>
        /// Runs when a source element finishes opening: adopts the element if it is new, positions
        /// it for live or file playback, starts the slider and plays.
        /// </summary>
        private void VideoSourceOpenedExecute(object parm)
        {
            errorLog.WriteDebugMessage("VideoSourceOpenedExecute");
            try
            {
                // If the media element player has been closed, we need to restart it.
                if (sbeSourceElement != (parm as SBESourceElement))
                {
                    // Handlers are attached only when the element instance changes, so reopening
                    // the same element does not subscribe MediaEnded twice.
                    sbeSourceElement = parm as SBESourceElement;
                    sbeSourceElement.MediaEnded += sbeSourceElement_MediaEnded;
                    sbeSourceElement.SetVUMetersCallback(SendVULevelsToApp);
                }

                // Live sources jump to the live edge; file playback starts at mediaStartPosition.
                if ((PlaybackSource == PlaybackSourceEnum.LiveRecord) || (PlaybackSource == PlaybackSourceEnum.LiveStream))
                    sbeSourceElement.GoLive();
                else
                    sbeSourceElement.MediaPosition = mediaStartPosition;
                IsVideoLoaded = true;

                // Start up a timer to display playback time
                UpdateMediaSlider(false);

				PlaySBESource();
            }
            catch (Exception e)
            {
                // On failure the player state is reset so nothing treats a half-opened source as
                // loaded; errors during that reset are ignored.
                WriteExceptionAndShowMessageBox(e, "Could not display video");
                try
                {
                    IsVideoLoaded = false;
                    PlaybackSource = PlaybackSourceEnum.None;
                    sbeSourceElement = null;
                }
                catch { }
            }

        }

        /// <summary>
        /// Event triggered when a media source is closed.
        /// </summary>
        public void VideoSourceClosedExecute(SBESourceElement element)
        {
            try
            {
                // The MediaEnded handler is detached before the reference is dropped, matching the
                // attach in VideoSourceOpenedExecute.
                if (sbeSourceElement != null)
                {
                    sbeSourceElement.MediaEnded -= sbeSourceElement_MediaEnded;
                    sbeSourceElement = null;
                }
				
				StopSBESource();
                IsVideoLoaded = false;
                // Stop the playback position display
                UpdateMediaSlider(false);
                // Deletions deferred while the video was playing are run now through the normal
                // DeleteRecordings filters. ToArray copies the list first, so clearing it
                // afterwards is independent of what DeleteRecordings did with its input.
                if (pendingDeletedRecordings.Count > 0)
                {
                    DeleteRecordings(pendingDeletedRecordings.ToArray());
                    pendingDeletedRecordings.Clear();
                }
            }
            catch (Exception e)
            {
                WriteExceptionAndShowMessageBox(e, "Could not close displayed video");
                try
                {
                    IsVideoLoaded = false;
                    sbeSourceElement = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Handles auto-stop and looping
        /// </summary>
        private void sbeSourceElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Playback stops at the end: the source is paused and rewound to 0, not restarted.
            try
            {
				PauseSBESource();
				JumpToStartExecute();
            }
            catch (Exception exception)
            {
                errorLog.WriteException(exception);
            }
        }

        /// <summary>
        /// Display an updated playback position
        /// </summary>
        private void mediaPositionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Sometimes the timer will continue to run on its own, so we need to check that MediaElementPlus is loaded
                if (sbeSourceElement != null)
                {
					// The timer fires on a thread-pool thread, so the update is marshalled to the
					// element's dispatcher. Exceptions inside and outside the callback are
					// swallowed because the timer keeps firing.
					sbeSourceElement.Dispatcher.BeginInvoke(
						new Action(() =>
						{
							try
							{
								// Live stream and file playback update the slider with true; only
								// live recording uses false.
								if (PlaybackSource == PlaybackSourceEnum.LiveStream)
								{
									UpdateMediaSlider(true);
								}
								else if (PlaybackSource == PlaybackSourceEnum.LiveRecord)
								{
									UpdateMediaSlider(false);
								}
								else
								{
									UpdateMediaSlider(true);
								}
							}
							catch (Exception)
							{
							}
						}));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Flash the video loaded indicator.
        /// </summary>
        void recordIndicatorBlinkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Each tick inverts the flag, so the indicator alternates once per timer interval.
                PlaybackSourceStatusRecToggle = !PlaybackSourceStatusRecToggle;
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Jumps the current video player to 0:0:0.0.
        /// </summary>
        private void JumpToStartExecute()
        {
            try
            {
                // Does nothing unless a video is loaded; otherwise both the player position and
                // the slider go to 0 and the position text is refreshed.
                if (IsVideoLoaded && sbeSourceElement != null)
                {
                    sbeSourceElement.MediaPosition = 0;
                    MediaSliderPosition = 0;
                    RaisePropertyChanged(() => MediaPositionString);
                }
            }
            catch (Exception e)
            {
                errorLog.WriteException(e);
            }

        }
        #endregion
    }
}
