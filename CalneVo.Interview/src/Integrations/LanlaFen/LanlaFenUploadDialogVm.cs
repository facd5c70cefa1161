/*
 * Holds the state behind the CloudScape upload dialog: an email address, a dialog result and
 * per-field validation for the email and target filename. The OK command runs only while the base
 * reports no errors. When it runs, it swaps the typed email for its ToValidEmail form and sets
 * DialogResult to true. Callers invoke Reset before each showing.
 */
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.Utility;
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace CalneVo.Interview.Integrations.LanlaFen
{
    internal class LanlaFenUploadDialogVm : IntegrationDlgVmBase, IDataErrorInfo
    {
        #region Constructor/Destructor
        public LanlaFenUploadDialogVm(IDialogService _dialogService) : base(_dialogService, 1)
        {
            
        }
        #endregion //Constructor/Destructor

        #region Variables/Properties

        string emailAddress = "";
        public string EmailAddress
        {
            get { return emailAddress; }
            set
            {
                emailAddress = value;
                RaisePropertyChanged(() => EmailAddress);
            }
        }

        private bool? dialogResult = null;
        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                RaisePropertyChanged<bool?>(() => DialogResult);
            }
        }

        /// <summary>
        /// A new RelayCommand is built on every read, and its can-execute check follows HasErrors,
        /// so OK stays disabled while validation fails.
        /// </summary>
        public ICommand DoOkCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        // The stored address is overwritten with the ToValidEmail result, so the
                        // caller reads the same value that the EmailAddress rule validated.
                        EmailAddress = ValidationHelper.ToValidEmail(EmailAddress);
                        DialogResult = true;
                    },
                    () => !HasErrors);
            }
        }

        #endregion //Variables/Properties

        #region Functions
        /// <summary>
        /// Returns a error message to display for the field with given property name.
        /// </summary>
        /// <param name="prop">The name of the property whose error message to get.</param>
        /// <returns>Returns a string if there is an error; otherwise it returns null.</returns>
        string IDataErrorInfo.this[string prop]
        {
            get
            {
                // Null means no error, and any property name other than the two below also gets
                // null.
                string result = null;
                switch (prop)
                {
                    case "EmailAddress":
                        // The test runs on the ToValidEmail result rather than the raw text, so
                        // input that this helper turns into null or whitespace counts as missing.
                        if (String.IsNullOrWhiteSpace(ValidationHelper.ToValidEmail(EmailAddress)))
                        {
                            result = "Enter the email address for the CalneVo CloudScape account.";
                        }
                        break;

                    case "TargetFilename":
                        if (String.IsNullOrWhiteSpace(TargetFilename))
                        {
                            result = "Enter the name to be used for the uploaded content.";
                        }
                        break;
                }
                return result;
            }
        }

        public void Reset()
        {
            // Writes the backing field directly, so no change notification is raised for the
            // reset.
            dialogResult = null;
        }
        #endregion //Functions
    }
}
