/*
 * Uploads the main window's selected recording to Axon Evidence as an integration provider. Its
 * command first shows a modal busy popup, then fetches the Axon users and the formats offered for
 * that recording from the web service, and fills the upload dialog's view model with them. If the
 * user confirms, it uploads with a cancellation source stored on the recording. Each failing step
 * is logged and shown in a message box and ends the sequence early, and the popup is hidden at the
 * end if still shown.
 */
using ErrorLog;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows;

namespace CalneVo.Interview.Integrations.AxonEvidence
{
    class AxonEvidenceIntegration: IntegrationProviderBase
    {
        private IInterviewerWebServiceClient client;
        private IDialogService dialogService;
        private MainWindowViewModel mainVm;
        private readonly ErrorLogger errorLog;

        /// <summary>
        /// The command's can-execute test reads IntegrationMode, which is copied once here from
        /// integrationInfo.
        /// </summary>
        public AxonEvidenceIntegration(MainWindowViewModel mainVM, IInterviewerWebServiceClient apiClient, IDialogService dialogService, ErrorLogger errorLog, IntegrationInfo integrationInfo) : base(apiClient)
        {
            Name = "AxonEvidence";
            DisplayName = "Axon Evidence";
            Icon = "\uE802";
            mainVm = mainVM;
            client = apiClient;
            this.dialogService = dialogService;
            this.errorLog = errorLog;
            Command = new RelayCommand(UploadToAxonEvidence, CanUploadToAxonEvidence);
            IntegrationMode = integrationInfo.Mode;
        }

        public override void ConfigureUI(UIConfiguration uiConfig)
        {
            base.ConfigureUI(uiConfig);
            // The Axon client address comes from the UI configuration after the base class applies
            // its own settings.
            ClientURI = uiConfig.AxonEvidenceClientURI;
        }

        private async void UploadToAxonEvidence()
        {
            RecordingViewModel selectedRecording;
            UploadResult result;
            // Tracks whether the busy popup still needs hiding; it is set when shown and cleared
            // when hidden before the upload, so the final check hides it only on early exits.
            bool isBusyPopup = false;
            AxonEvidenceUploadInfo uploadInfo;
            int id;

            selectedRecording = mainVm.SelectedRecording;
            isBusyPopup=true;
            mainVm.ShowPopup(MainWindowViewModel.PopupDialogState.ModalSequence);

            // The "s" format gives yyyy-MM-ddTHH:mm:ss; removing colons yields e.g. "Interview 42
            // (yyyy-MM-ddTHHmmss)".
            string targetFilename = $"Interview {selectedRecording.RecordingID}"
                            + $" ({selectedRecording.DateRecordedLocal.ToString("s").Replace(":", "")})";
            List<AxonUser> azUsers = null;
            // get supported Axon Evidence users
            try
            {
                var users= await client.GetAsync<List<AxonUser>>("Integrations/AxonEvidence/Users");
                // Sorted by last name then first name for display in the dialog.
                azUsers = users.OrderBy(u => u.LastName).ThenBy(u=>u.FirstName).ToList();
            }
            catch (Exception ex)
            {
                string message = "Error getting user list from Axon Evidence: " + ex.Message;
                errorLog.WriteErrorMessage(message);
                dialogService.ShowMessageBox(message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
            }
            // azUsers stays null only when fetching or sorting threw, in which case everything up
            // to the popup cleanup is skipped.
            if (azUsers != null)
            {
                
                AxonUploadRecordingDlgVm dialogVm = new AxonUploadRecordingDlgVm(dialogService) { ClientURI = this.ClientURI, DisplayName = this.DisplayName };
                dialogVm.TargetFilename = targetFilename;
                dialogVm.AxonUsers = azUsers;

                try
                {
                    // The recording ID in the path asks the service for the formats offered for
                    // this recording.
                    var uploadFormats = await client.GetAsync<List<UploadFormat>>(String.Format("Integrations/Common/SupportedFormats/{0}", selectedRecording.RecordingID));
                    dialogVm.SetUploadFormats(uploadFormats.ToList());
                    // Preselects the native format with reviewers' notes. If it is not offered,
                    // the first offered format is preselected.
                    dialogVm.SelectUploadFormat(UploadFormatEnum.NativeFormatWithReviewersNotes);
                    // Throwing sends an empty list through the same log and message box path as a
                    // failed request.
                    if (dialogVm.UploadFormats.Count == 0)
                    {
                        throw new Exception("Empty list");
                    }
                }
                catch (Exception ex)
                {
                    string message = "Error getting upload formats: " + ex.Message;
                    errorLog.WriteErrorMessage(message);
                    dialogService.ShowMessageBox(message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                }
                // Covers both a failed request and an empty list, so the dialog opens only with
                // formats to choose from.
                if (dialogVm.UploadFormats != null && dialogVm.UploadFormats.Count > 0)
                {
                    // Only an explicit true result proceeds; cancelling or closing the dialog
                    // skips the upload.
                    if (dialogService.ShowModalDialog(new AxonEvidenceUploadDlg(), dialogVm) == true)
                    {
                        isBusyPopup = false;
                        mainVm.HidePopup();
                        uploadInfo = new AxonEvidenceUploadInfo();
                        uploadInfo.uploadService = UploadServiceEnum.AxonEvidence;
                        uploadInfo.uploadFormat = dialogVm.SelectedUploadFormat.format;
                        uploadInfo.targetFilename = dialogVm.TargetFilename;
                        uploadInfo.userId = dialogVm.SelectedAxonUser.Id;

                        errorLog.WriteInfoMessage($"Uploading recording {selectedRecording.RecordingID} to iLanlaFen");

                        // The source is stored on the recording so code holding the recording can
                        // cancel it; its token is passed to the upload call.
                        selectedRecording.OperationCanceller = new CancellationTokenSource();
                        selectedRecording.IsUploading = true;

                        // Example: with ID 42 and SignalR id "abc" the path becomes
                        // "Integrations/AxonEvidence/Upload/42?clientid=abc"; with no id the query
                        // is omitted.
                        string clientId = String.IsNullOrWhiteSpace(mainVm.SignalRClientId) ? "" : "?clientid=" + mainVm.SignalRClientId;
                        id = selectedRecording.RecordingID;

                        // Preset to failed so a result object exists even if the call throws.
                        result = new UploadResult();
                        result.status = UploadResultEnum.UploadFailed;
                        // Separates the exception path from a returned non-success result, so each
                        // failure is reported only once.
                        bool fail = false;
                        try
                        {
                            result = await client.UploadRecordingAsync(selectedRecording.RecordingData,
                                            String.Format("Integrations/AxonEvidence/Upload/{0}{1}", id, clientId),
                                            uploadInfo, selectedRecording.OperationCanceller.Token);
                        }
                        catch (Exception ex)
                        {
                            fail=true;
                            // A cancelled token marks the exception as a user cancellation, which
                            // is only logged at debug level instead of shown.
                            if (!(selectedRecording.OperationCanceller?.IsCancellationRequested ?? false))
                            {
                                errorLog.WriteErrorMessage(ex.Message ?? "Unexpected error");
                                dialogService.ShowMessageBox((ex.Message ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                            }
                            else
                            {
                                errorLog.WriteDebugMessage("Upload canceled");
                            }
                        }
                        // A call that returned without throwing still fails on a null result or
                        // any status other than success, reporting statusMsg when present.
                        if (!fail  && (result is null || result.status != UploadResultEnum.UploadSuccess))
                        {
                            if (!(selectedRecording.OperationCanceller?.IsCancellationRequested ?? false))
                            {
                                errorLog.WriteErrorMessage(result?.statusMsg ?? "Unexpected error");
                                dialogService.ShowMessageBox((result?.statusMsg ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                            }
                            else
                            {
                                errorLog.WriteDebugMessage("Upload canceled");
                            }
                        }
                    }
                
                }
            }
            

            // Reached on every path; hides the popup when the sequence ended before the upload
            // started.
            if (isBusyPopup)
            {
                mainVm.HidePopup();
            }
        }

        /// <summary>
        /// Enabled in every mode except Disabled.
        /// </summary>
        private bool CanUploadToAxonEvidence()
        {
            return (IntegrationMode != IntegrationMode.Disabled);
        }
    }

}
