/*
 * Integration provider that exposes a command to upload the selected recording to Guardify. The
 * command shows a modal popup and prefills the upload dialog view model from the recording. It
 * then fetches the upload formats. It loops through the login dialog, the login call and a
 * verification-code loop, and finally makes one upload attempt. A failed login or code check
 * returns to the matching dialog with earlier input kept. Cancelling the login dialog ends the
 * sequence. ConfigureUI later supplies the client URI and replaces the integration mode taken at
 * construction.
 */
using System;
using System.Windows;
using ErrorLog;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Integrations;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.Utility;
using CalneVo.Interview.ViewModel;

namespace CalneVo.Interview.Integrations.Obtelio
{
    class ObtelioIntegration
        : IntegrationProviderBase
    {
        #region Fields
        /// <summary>
        /// Supplies the selected recording, the status popup and the SignalR client id sent with
        /// the upload.
        /// </summary>
        MainWindowViewModel mainVm;

        IInterviewerWebServiceClient apiClient;

        IDialogService dialogService;

        private readonly ErrorLog.ErrorLogger errorLog;

        #endregion Fields

        #region Construction

        public ObtelioIntegration(MainWindowViewModel mainVM,
                                     IInterviewerWebServiceClient apiClient,
                                     IDialogService dialogService,
                                     ErrorLogger errorLog,
                                     IntegrationInfo integrationInfo)
        : base(apiClient)
        {
            Name = "Obtelio";
            DisplayName = "Guardify";
            Icon = "\xe800";

            this.mainVm = mainVM;
            this.apiClient = apiClient;
            this.dialogService = dialogService;
            this.errorLog = errorLog;

            // CanUploadToObtelio returns true, so this class never disables the command.
            Command = new RelayCommand(UploadToObtelio, CanUploadToObtelio);
            IntegrationMode = integrationInfo.Mode;
        }

        #endregion Construction

        #region Commands

        private bool CanUploadToObtelio()
        {
            return true;
        }

        /// <summary>
        /// A new window is built each time, but the same view model is reused, so fields typed
        /// earlier reappear. A false return ends the outer loop in UploadToObtelio.
        /// </summary>
        bool ShowLoginDlg(ObtelioUploadDialogVM vm, IDialogService svc)
        {
            ObtelioUploadDlg dlg = new ObtelioUploadDlg();
            vm.Reset();
            return svc.ShowModalDialog(dlg, vm);
        }

        bool ShowVerificationCodeDlg(VerificationCodeDlgVm vm, IDialogService svc)
        {
            VerificationCodeDlg dlg = new VerificationCodeDlg();
            vm.Reset();
            return svc.ShowModalDialog(dlg, vm);
        }

        /// <summary>
        /// Each await returns control to the caller while the popup shown at the start stays up.
        /// The popup flag records whether the upload branch has already hidden it.
        /// </summary>
        async void UploadToObtelio()
        {
            var recordingToExport = mainVm.SelectedRecording;
            bool popup = true;

            // Pop up the status popup
            mainVm.ShowPopup(MainWindowViewModel.PopupDialogState.ModalSequence);

            // The "s" format gives yyyy-MM-ddTHH:mm:ss, and removing the colons leaves, for
            // recording 42, "Interview 42 (yyyy-MM-ddTHHmmss)".
            string fname = "Interview " + recordingToExport.RecordingID + " (" +
                              recordingToExport.DateRecordedLocal.ToString("s").Replace(":", "") + ")";

            var vm = new ObtelioUploadDialogVM(dialogService)
            {
                TargetFilename = fname,
                ClientURI = ClientURI,
                DisplayName = DisplayName
            };

            // Whitespace runs collapse to single spaces. The last word becomes the last name and
            // the rest the first name, so "  Ann  Marie Lee " gives "Ann Marie" and "Lee". A
            // single word gives an empty first name. A blank subject leaves both names null.
            string sub = System.Text.RegularExpressions.Regex.Replace(recordingToExport.Subject ?? "", @"\s+", " ").Trim();
            if (!string.IsNullOrEmpty(sub))
            {
                string[] words = sub.Split(new char[] { ' ' });
                vm.SubjectFirstName = string.Join(" ", words, 0, words.Length - 1);
                vm.SubjectLastName = words[words.Length - 1];
            }

            // Caps both dates at the recording's date instead of the view model's construction
            // time.
            vm.IncidentDateMax = mainVm.SelectedRecording.DateRecorded;
            vm.SubjectDobMax = mainVm.SelectedRecording.DateRecorded;

            try
            {
                var fmts = await GetSupportedUploadFormatsAsync(recordingToExport.RecordingID);
                vm.SetUploadFormats(fmts);
                // MP3 is preselected when offered. Otherwise the first offered format is used,
                // because the upload step reads its format field.
                vm.SelectUploadFormat(UploadFormatEnum.MP3);

                // An empty list is sent through the same catch so it is logged and reported like a
                // failed fetch.
                if (vm.UploadFormats.Count == 0)
                    throw new Exception("Empty list");

            }
            catch (Exception e)
            {
                // After this error the while condition is false at once, so no dialog opens and
                // control goes straight to hiding the popup.
                string err = $"Error getting upload formats: {e.Message}";
                errorLog.WriteErrorMessage(err);
                dialogService.ShowMessageBox(err, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // Repeats until the login dialog is cancelled or one upload attempt has run.
            while (vm.UploadFormats != null && vm.UploadFormats.Count > 0 && ShowLoginDlg(vm, dialogService))
            {
                string emailAddress = vm.EmailAddress;

                errorLog.WriteInfoMessage($"Logging into Guardify as user: {emailAddress}");

                ObtelioUploadInfo obtelioUploadInfo = null;
                try
                {
                    obtelioUploadInfo = await apiClient.LoginObtelioUserAsync(emailAddress);
                }
                catch (Exception e)
                {
                    errorLog.WriteErrorMessage($"Error logging into Guardify: {e.Message}");
                    dialogService.ShowMessageBox($"{e.Message}\n\n{ErrorGuidance}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    continue;
                }
                // A reply that arrives but carries a non-success status is reported like an
                // exception and returns to the login dialog; a null statusMsg is shown as an empty
                // message.
                if (obtelioUploadInfo.result.status != UploadResultEnum.Success)
                {
                    errorLog.WriteErrorMessage($"Error logging into Guardify: {obtelioUploadInfo.result.statusMsg}");
                    dialogService.ShowMessageBox(obtelioUploadInfo.result.statusMsg ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    continue;
                }

                bool validated = false;

                // A fresh verification view model is made for each successful login.
                var vmVcode = new VerificationCodeDlgVm(dialogService);
                vmVcode.VerificationCodeTarget = "your mobile device";

                // Retries the code until it validates or the dialog is cancelled. A non-success
                // reply still replaces obtelioUploadInfo, so the next try posts that reply back.
                while (ShowVerificationCodeDlg(vmVcode, dialogService))
                {
                    errorLog.WriteInfoMessage($"Validating Guardify verification code");
                    try
                    {
                        obtelioUploadInfo = await apiClient.ValidateObtelioMFACodeAsync(obtelioUploadInfo, vmVcode.VerificationCode, emailAddress);
                    }
                    catch (Exception e)
                    {
                        errorLog.WriteErrorMessage($"Error validating with Guardify: {e.Message}");
                        dialogService.ShowMessageBox($"{e.Message}\n\n{ErrorGuidance}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        continue;
                    }
                    if (obtelioUploadInfo.result.status != UploadResultEnum.Success)
                    {
                        errorLog.WriteErrorMessage($"Error validating with Guardify: {obtelioUploadInfo.result.statusMsg}");
                        dialogService.ShowMessageBox(obtelioUploadInfo.result.statusMsg ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        continue;
                    }
                    validated = true;
                    break;
                }

                // Only a validated code reaches the upload; otherwise control goes to the else
                // branch and the login dialog opens again.
                if (validated)
                {
                    popup = false;
                    mainVm.HidePopup();

                    // Copies the dialog's inputs onto the login info, which is sent as the
                    // upload's data. SelectedUploadFormat must have been set by
                    // SelectUploadFormat.
                    obtelioUploadInfo.SubjectFirstName = vm.SubjectFirstName;
                    obtelioUploadInfo.SubjectLastName = vm.SubjectLastName;
                    obtelioUploadInfo.EmailAddress = vm.EmailAddress;
                    obtelioUploadInfo.uploadFormat = vm.SelectedUploadFormat.format;
                    obtelioUploadInfo.targetFilename = vm.TargetFilename;
                    obtelioUploadInfo.uploadService = UploadServiceEnum.obtelio;
                    obtelioUploadInfo.SubjectDob = vm.SubjectDob;
                    obtelioUploadInfo.IncidentDate = vm.IncidentDate;
                    obtelioUploadInfo.LeaCaseNumber = vm.LeaCaseNumber;

                    errorLog.WriteInfoMessage($"Uploading recording {recordingToExport.RecordingID} to Guardify");
                    // A new source for each upload replaces any earlier one, and its token is the
                    // one passed down with the upload.
                    recordingToExport.OperationCanceller = new System.Threading.CancellationTokenSource();
                    recordingToExport.IsUploading = true;
                    UploadResult uploadResult = new UploadResult { status = UploadResultEnum.Error };
                    bool error = false;

                    try
                    {
                        uploadResult = await apiClient.UploadRecordingToObtelioAsync(recordingToExport, mainVm.SignalRClientId, obtelioUploadInfo);
                    }
                    catch (Exception e)
                    {
                        error = true;
                        // A cancellation that was asked for is logged at debug level and shows no
                        // message box.
                        if (recordingToExport.OperationCanceller?.IsCancellationRequested ?? false)
                        {
                            errorLog.WriteDebugMessage("Upload canceled");
                        }
                        else
                        {
                            errorLog.WriteErrorMessage(e.Message ?? "Unexpected error");
                            dialogService.ShowMessageBox((e.Message ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    if (!error)
                    {
                        // A null result counts as Error. The cancellation check is repeated
                        // because a cancelled upload can also end with a non-success status.
                        if ((uploadResult?.status ?? UploadResultEnum.Error) != UploadResultEnum.Success)
                        {
                            if (recordingToExport.OperationCanceller?.IsCancellationRequested ?? false)
                            {
                                errorLog.WriteDebugMessage("Upload canceled");
                            }
                            else
                            {
                                errorLog.WriteErrorMessage(uploadResult?.statusMsg ?? "Unexpected error");
                                dialogService.ShowMessageBox((uploadResult?.statusMsg ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                    }
                    // Leaves after one upload attempt, whatever its outcome, without showing the
                    // login dialog again.
                    break;
                }
                else
                {
                    // Verification was cancelled, so the login state is dropped and the login
                    // dialog opens again.
                    emailAddress = null;
                    obtelioUploadInfo = null;
                    vmVcode = null;
                }
            }
            
            // Hides the popup on every path that did not reach the upload branch.
            if (popup)
            {
                mainVm.HidePopup();
            }
        }

#endregion Commands
        #region Config

        /// <summary>
        /// Runs the base setup first, then takes the client URI and mode from the UI configuration.
        /// This replaces the mode that the constructor read from integrationInfo.
        /// </summary>
        public override void ConfigureUI(UIConfiguration uiConfig)
        {
            base.ConfigureUI(uiConfig);

            ClientURI       = uiConfig.ObtelioClientURI;
            IntegrationMode = uiConfig.PelleTraMode;
        }
        #endregion Config
    }
}
