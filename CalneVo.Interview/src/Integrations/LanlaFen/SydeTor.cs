/*
 * Adds CloudScape as an upload target and runs the whole upload flow when its command fires. The
 * flow fetches the upload formats for the selected recording, then loops over a login dialog. Each
 * accepted email requests a one-time code, and a nested loop shows the verification dialog until
 * the code validates or the dialog is dismissed. A validated login leads to one upload attempt,
 * which ends the loop. Any failure shows a message box and returns to the previous dialog. A
 * modal-sequence popup is shown at the start and hidden exactly once, tracked by popupShown.
 */
using ErrorLog;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.ViewModel;
using System;
using System.Windows;

namespace CalneVo.Interview.Integrations.LanlaFen
{
  internal class LanlaFenIntegration : IntegrationProviderBase
    {
        #region Private Fields
        private MainWindowViewModel mainVm;
        private IInterviewerWebServiceClient apiClient;
        private IDialogService dialogService;
        private readonly ErrorLogger errorLog;
        #endregion // Private Fields

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public LanlaFenIntegration(MainWindowViewModel mainVm, IInterviewerWebServiceClient apiClient, IDialogService dialogService, ErrorLogger errorLog, IntegrationInfo integrationInfo)
            : base(apiClient)
        {
            this.Name = "LanlaFen";
            this.DisplayName = "CalneVo CloudScape";
            this.Icon = "\xE804";
            this.mainVm = mainVm;
            this.apiClient = apiClient;
            this.dialogService = dialogService;
            this.errorLog = errorLog;

            // CanUploadToLanlaFen always returns true, so the command is always enabled.
            // UploadToLanlaFenAsync is async void, so the command has nothing to await, and the
            // method catches its own failures.
            this.Command = new RelayCommand(UploadToLanlaFenAsync, CanUploadToLanlaFen);
            this.IntegrationMode = integrationInfo.Mode;
        }

        #endregion //Constructors

        #region Public Properties

        /// <summary>
        /// Appended to messages from thrown exceptions during login, validation and upload, but not
        /// to the status messages the service returns for login and validation.
        /// </summary>
        public override string ErrorGuidance
        {
            get { return "Check your internet connection and refer basic connectivity issues to your IT team or internet service provider.\n\nContact CalneVo Technical Support for additional help."; }
        }

        #endregion //Public Properties

        #region Command Functions

        /// <summary>
        /// The upload command is always enabled
        /// </summary>
        /// <returns>Always true</returns>
        private bool CanUploadToLanlaFen()
        {
            return true;
        }

        /// <summary>
        /// Show the UI to login and get the file name for the upload
        /// </summary>
        /// <returns></returns>
        private bool ShowLoginDlg(LanlaFenUploadDialogVm vm, IDialogService svc)
        {
            // A fresh window is built for every showing because a closed WPF Window cannot be
            // shown again. The same view model is reused, so the entered email and filename
            // persist between attempts, and Reset clears the previous result first.
            LanlaFenUploadDlg dlg = new LanlaFenUploadDlg();
            vm.Reset();
            return svc.ShowModalDialog(dlg, vm);
        }

        /// <summary>
        /// Show the verification code UI
        /// </summary>
        /// <returns></returns>
        private bool ShowVerificationCodeDlg(VerificationCodeDlgVm vm, IDialogService svc)
        {
            // Same pattern as the login dialog: a new window each time, with the shared view model
            // reset before showing.
            VerificationCodeDlg dlg = new VerificationCodeDlg();
            vm.Reset();
            return svc.ShowModalDialog(dlg, vm);
        }

        /// <summary>
        /// Upload recording to iLanlaFen
        /// </summary>
        private async void UploadToLanlaFenAsync()
        {
            RecordingViewModel selectedRecording = mainVm.SelectedRecording;
            bool popupShown = true;
            // popupShown records that this popup is up, so it is hidden only once, either before
            // the upload or at the end of the method.
            mainVm.ShowPopup(MainWindowViewModel.PopupDialogState.ModalSequence);

            // The default name combines the recording ID with its local recording time in sortable
            // "s" form with colons removed, giving the pattern Interview 17 (yyyy-MM-ddTHHmmss).
            string defaultFilename = "Interview " + selectedRecording.RecordingID + " (" + selectedRecording.DateRecordedLocal.ToString("s").Replace(":","") + ")";

            LanlaFenUploadDialogVm vm = new LanlaFenUploadDialogVm(dialogService)
            {
                TargetFilename = defaultFilename,
                ClientURI = ClientURI,
                DisplayName = this.DisplayName
            };

            try
            {
                var uploadFormats = await GetSupportedUploadFormatsAsync(selectedRecording.RecordingID);
                vm.SetUploadFormats(uploadFormats);
                // Mp4 is preselected. If the service does not offer it, the first offered format
                // is used.
                vm.SelectUploadFormat(UploadFormatEnum.Mp4);
                // An empty list is turned into an exception so it takes the same logged
                // message-box path as a failed request.
                if (vm.UploadFormats.Count == 0) throw new Exception("Empty list");

            }
            catch (Exception e1)
            {
                string msg= "Error getting upload formats: " + e1.Message;
                errorLog.WriteErrorMessage(msg);
                dialogService.ShowMessageBox(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
            }
            // The login flow starts only when at least one format is available; otherwise control
            // falls through to hiding the popup.
            if ( !(vm.UploadFormats == null || vm.UploadFormats.Count <=0)) //Happens if exception above or if threw exception above
            {
                // Re-shows the login dialog after every failure and ends when the user dismisses
                // it or after one upload attempt.
                while (ShowLoginDlg(vm, dialogService))
                {
                    string emailAddress = vm.EmailAddress;
                    errorLog.WriteInfoMessage("Logging into iLanlaFen as user: " + emailAddress);
                    LanlaFenUploadInfo lanlaFenUploadInfo = null;
                    try
                    {
                        lanlaFenUploadInfo = await apiClient.RequestLanlaFenOtp(emailAddress);
                    }
                    catch (Exception ex)
                    {
                        errorLog.WriteErrorMessage("Error logging into iLanlaFen: " + ex.Message);
                        dialogService.ShowMessageBox(ex.Message + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                        continue;
                    }

                    // A call that returns normally can still report failure through result.status;
                    // a null statusMsg is shown as an empty message.
                    if (lanlaFenUploadInfo.result.status != UploadResultEnum.ok)
                    {
                        errorLog.WriteErrorMessage("Error logging into iLanlaFen: " + lanlaFenUploadInfo.result.statusMsg);
                        dialogService.ShowMessageBox(lanlaFenUploadInfo.result.statusMsg ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                        continue;
                    }

                    bool requestIsSuccess = false;
                    // A new verification view model is made for each login attempt, targeting the
                    // email just used.
                    VerificationCodeDlgVm verifyVM = new VerificationCodeDlgVm(dialogService)
                    {
                        VerificationCodeTarget = emailAddress
                    };
                    // Re-shows the code dialog after each failed validation. Dismissing it leaves
                    // requestIsSuccess false, which sends control back to the login dialog.
                    while (ShowVerificationCodeDlg(verifyVM, dialogService))
                    {
                        errorLog.WriteInfoMessage("Validating iLanlaFen verification code");
                        try
                        {
                            // The returned info replaces the one from the code request and is the
                            // object later filled in and sent with the upload.
                            lanlaFenUploadInfo = await apiClient.LoginLanlaFenUserAsync(verifyVM.VerificationCode, emailAddress);
                        }
                        catch (Exception ex)
                        {
                            errorLog.WriteErrorMessage("Error validating with iLanlaFen: " + ex.Message);
                            dialogService.ShowMessageBox(ex.Message + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);

                            continue;
                        }

                        if (lanlaFenUploadInfo.result.status != UploadResultEnum.ok)
                        {
                            errorLog.WriteErrorMessage("Error validating with iLanlaFen: " + lanlaFenUploadInfo.result.statusMsg);
                            dialogService.ShowMessageBox(lanlaFenUploadInfo.result.statusMsg ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                            continue;
                        }

                        requestIsSuccess = true;
                        break;

                    }
                    if (!requestIsSuccess)
                    {
                        continue;
                    }
                    else
                    {
                        // The popup is hidden before the upload starts, and clearing the flag
                        // stops the final check from hiding it a second time.
                        if (popupShown)
                        {
                            popupShown = false;
                            mainVm.HidePopup();
                        }
                        // The upload info carries the choices from the login dialog: the selected
                        // format, the target filename and the email address.
                        lanlaFenUploadInfo.uploadFormat = vm.SelectedUploadFormat.format;
                        lanlaFenUploadInfo.uploadService = UploadServiceEnum.CalneVoLanlaFen;
                        lanlaFenUploadInfo.targetFilename = vm.TargetFilename;
                        lanlaFenUploadInfo.emailAddress = emailAddress; //This will be used if we need to reauthenticate

                        errorLog.WriteInfoMessage($"Uploading recording {selectedRecording.RecordingID} to iLanlaFen");
                        //Prepare for upload cancellation
                        selectedRecording.OperationCanceller = new System.Threading.CancellationTokenSource();
                        selectedRecording.IsUploading = true;

                        // The call's return value, even null, replaces this default. When the call
                        // throws, isFailure skips the status check, so the cancel default is never
                        // read there.
                        var uploadResult = new UploadResult { status = UploadResultEnum.cancel };
                        bool isFailure = false;
                        try
                        {
                            uploadResult = await apiClient.UploadRecordingToLanlaFenAsync(selectedRecording, mainVm.SignalRClientId, lanlaFenUploadInfo);
                        }

                        catch (Exception ex)
                        {
                            isFailure = true;
                            // If cancellation was requested on the token source, the exception is
                            // treated as a user cancel: logged at debug level with no message box.
                            if (!(selectedRecording.OperationCanceller?.IsCancellationRequested ?? false))
                            {
                                errorLog.WriteErrorMessage((ex.Message ?? "Unexpected error")                                                           );
                                dialogService.ShowMessageBox((ex.Message ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                            }
                            else
                            {
                                errorLog.WriteDebugMessage("Upload canceled");
                            }
                        }

                        if (!isFailure)
                        {
                            // A null result or any status other than ok is reported the same way,
                            // unless cancellation was requested.
                            if (uploadResult is null || uploadResult.status != UploadResultEnum.ok)
                            {
                                if (!(selectedRecording.OperationCanceller?.IsCancellationRequested ?? false))
                                {
                                    errorLog.WriteErrorMessage(uploadResult?.statusMsg ?? "Unexpected error");
                                    dialogService.ShowMessageBox((uploadResult?.statusMsg ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                                }
                                else
                                {
                                    errorLog.WriteDebugMessage("Upload canceled");
                                }
                            }
                        }
                        // Cleared on every path after the attempt, since each exception from the
                        // upload is caught above.
                        selectedRecording.IsUploading = false;
                        //Back to Original while loops
                        break; //From while (ShowLoginDlg(vm, dialogService))
                    }
                } //While(ShowLoginDlg(vm,dialogService))
            }
            // Still true when no upload was started: the format lookup failed or the user
            // dismissed the login dialog.
            if (popupShown)
            {
                mainVm.HidePopup();
            }
        }



        /// <summary>
        /// Performs any client UI setup required by the service.
        /// </summary>
        /// <param name="uiConfig">Contains the server supplied UI configuration parameters.</param>
        public override void ConfigureUI(UIConfiguration uiConfig)
        {
            base.ConfigureUI(uiConfig);
            // The ClientURI set here is copied into each new upload dialog view model when the
            // command runs.
            this.ClientURI = uiConfig.LanlaFenClientURI;
        }

        /// <summary>
        /// Can be used to disconnect from the service
        /// </summary>
        public override void Logout()
        {
            // Adds nothing to the base logout.
            base.Logout();
            return;
        }
        #endregion //Command Functions
    }
}
