/*
 * Backs the dialog that edits one recording's details. The recording's data is put under change
 * tracking when the view model is built, and applying sends only the tracked changes to the web
 * client, then raises Saved or Cancelled for the owner to act on. Server rejections are reported
 * through the dialog service: not-found still ends in Cancelled, while forbidden and other HTTP
 * errors raise neither event. A separate command opens an audit log whose traces are fetched for
 * this recording when queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using ErrorLog;
using TrackableEntities.Client;

using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

using Trace = CalneVo.Interview.Data.Entities.Client.Portable.Models.Trace;

using CalneVo.Interview.WebClient.Exceptions;

namespace CalneVo.Interview.ViewModel
{
    /// <summary>
    /// View model for the recording details and editing.
    /// </summary>
    public class RecordingDetailsViewModel : ObservableObject
    {
        #region Global

        #region Private
        private RecordingViewModel recording;

        private IInterviewerWebServiceClient webClient;
        private ErrorLogger errorLog;
        private IDialogService dialogService;

        /// <summary>
        /// Holds only the edited recording, so GetChanges yields at most one entity, which the
        /// SingleOrDefault in ApplyRecordingEditExecute relies on.
        /// </summary>
        private ChangeTrackingCollection<Recording> recEditChangeTracker;
        #endregion //Private

        #region Properties

        public RecordingViewModel Recording
        {
            get { return recording; }
            private set
            {
                recording = value;
                RaisePropertyChanged(() => Recording);
            }
        }

        #endregion //Properties
        #region Constructor
        public RecordingDetailsViewModel(RecordingViewModel recording, IInterviewerWebServiceClient webClient, ErrorLogger errorLog, IDialogService dialogService)
        {
            this.Recording = recording;

            this.webClient = webClient;
            this.dialogService = dialogService;
            this.errorLog = errorLog;

            this.ViewRecordingLogCommand = new RelayCommand(ViewRecordingLogExecute);

            this.CancelRecordingEditCommand = new RelayCommand(CancelRecordingEditExecute);
            this.ApplyRecordingEditCommand = new RelayCommand(ApplyRecordingEditExecute);

            // Tracking starts here, so only edits made to RecordingData after construction count
            // as changes; a null recording throws here because RecordingData is read.
            this.recEditChangeTracker = new ChangeTrackingCollection<Recording>(new Recording[] { recording.RecordingData });
        }
        #endregion //Constructors
        #endregion //Global

        #region Events

        #region Saved Event
        /// <summary>
        /// Raised only after UpdateRecording returns without an exception.
        /// </summary>
        public event EventHandler Saved;
        #endregion //Saved Event

        #region Cancelled Event
        /// <summary>
        /// Raised when the user cancels, when nothing was changed, or when the server reports the
        /// recording as not found.
        /// </summary>
        public event EventHandler Cancelled;
        #endregion //Cancelled Event

        #endregion //Events

        #region Commands

        #region ViewRecordingLogCommand
        public ICommand ViewRecordingLogCommand { get; private set; }

        #endregion

        #region CancelRecordingEditCommand
        public ICommand CancelRecordingEditCommand { get; private set; }

        private bool CanCancelRecordingEditExecute()
        {
            return true;
        }

        private void CancelRecordingEditExecute()
        {
            FireCancelled();
        }
        #endregion //CancelRecordingEditCommand

        #region ApplyRecordingEditCommand
        public ICommand ApplyRecordingEditCommand { get; private set; }

        private bool CanApplyRecordingEditExecute()
        {
            return true;
        }

        private void ApplyRecordingEditExecute()
        {
            try
            {
                bool success = false;
                // Null when nothing was edited; that case skips the server call and falls through
                // to FireCancelled.
                Recording recToSave = recEditChangeTracker.GetChanges().SingleOrDefault();
                if (recToSave != null)
                {
                    try
                    {
                        this.webClient.UpdateRecording(recToSave);
                        success = true;
                    }
                    catch (SimpleHttpRequestException ex)
                    {
                        // A 404 means the recording no longer exists on the server, so the edit is
                        // abandoned and the owner is told through Cancelled.
                        if (ex.StatusCode == HttpStatusCode.NotFound)
                        {
                            dialogService.ShowMessageBox("Recording has been deleted by another user.  Changes cannot be saved.", "Concurrency error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                            success = false;
                        }
                        else if (ex.StatusCode == HttpStatusCode.Forbidden)
                        {
                            dialogService.ShowMessageBox("Access denied.  Changes cannot be saved.", "Concurrency error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                            // Returning here raises neither event, so the dialog stays open and
                            // the edits remain tracked.
                            return;
                        }
                        else
                        {
                            dialogService.ShowMessageBox($"Server Error {ex.Message}.  Changes cannot be saved.", "Server error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                            return;
                        }
                    }
                }
                if (success)
                    FireSaved();
                else
                    FireCancelled();
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by a message box or an event handler,
                // is logged and then rethrown with its stack intact.
                this.errorLog.WriteException(ex);
                throw;
            }
        }

        private void FireSaved()
        {
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot leave a null delegate.
            EventHandler saved = this.Saved;
            if (saved != null)
            {
                saved(this, new EventArgs());
            }
        }

        private void FireCancelled()
        {
            EventHandler cancelled = this.Cancelled;
            if (cancelled != null)
            {
                cancelled(this, new EventArgs());
            }
        }

        #endregion //ApplyRecordingEditCommand

        #region TraceQueryFunc

        /// <summary>
        /// Passed to the audit log view model as its query; the recording ID is read when the query
        /// runs, and each run asks the server for the traces.
        /// </summary>
        private async Task<IEnumerable<Trace>> TraceQueryFunc()
        {
            int recordingId = Recording.RecordingID;
            var result = await webClient.GetTracesForRecordingAsync(recordingId);
            return result;
        }

        #endregion //TraceQueryFunc

        #region ViewRecordingLogExecute

        private void ViewRecordingLogExecute()
        {
            AuditLogViewModel al_vm = new AuditLogViewModel(webClient, TraceQueryFunc);

            dialogService.ShowAuditLogDialog(al_vm);
        }
        #endregion
        #endregion //Commands
    }
}
