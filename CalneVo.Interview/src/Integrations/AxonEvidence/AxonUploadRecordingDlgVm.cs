/*
 * Dialog view model for an Axon Evidence upload: holds the offered users and chosen user, exposes
 * an OK command that sets DialogResult, and validates the user choice and target file name through
 * IDataErrorInfo.
 */
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace CalneVo.Interview.Integrations.AxonEvidence
{
    class AxonUploadRecordingDlgVm : IntegrationDlgVmBase, IDataErrorInfo
    {
        /// <summary>
        /// Filled by the integration before the dialog is shown.
        /// </summary>
        public List<AxonUser> AxonUsers { get; set; } = null;
        public AxonUser SelectedAxonUser { get; set; } = null;

        public AxonUploadRecordingDlgVm(IDialogService _dialogService) : base(_dialogService, WebClientSupport.UploadTarget.AxonEvidence) { }
        private bool? dialogResult = null;
        /// <summary>
        /// Raises a change notification so bindings see the result the OK command sets.
        /// </summary>
        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                RaisePropertyChanged(() => DialogResult);
            }
        }

        /// <summary>
        /// Each read builds a new command; OK stays disabled while HasErrors is true.
        /// </summary>
        public ICommand DoOkCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        DialogResult = true;
                    },
                    () => !HasErrors
                );
            }
        }

        /// <summary>
        /// Returns a message for a null user or a blank file name and null for anything else,
        /// meaning valid; e.g. a TargetFilename of "   " gives the file name message.
        /// </summary>
        string IDataErrorInfo.this[string prop]
        {
            get
            {
                switch (prop)
                {
                    case nameof(SelectedAxonUser):
                        if (SelectedAxonUser is null)
                        {
                            return "Choose the Axon account to upload as.";
                        }
                        break;
                    case nameof(TargetFilename):
                        if (string.IsNullOrWhiteSpace(TargetFilename))
                        {
                            return "Enter the name to be used for the uploaded content.";
                        }
                        break;
                    default:
                        break;
                }
                return null;
            }
        }
    }
}
