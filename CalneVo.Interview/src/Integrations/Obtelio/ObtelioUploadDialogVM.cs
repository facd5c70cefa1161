/*
 * View model for the dialog that gathers a Guardify email address, subject names, dates and a case
 * number before an upload. Each setter stores its value and raises a change notification, so bound
 * controls stay in step. The OK command is enabled only while HasErrors is false. It normalizes
 * the email and sets DialogResult to true, and the caller then reads the fields. IDataErrorInfo
 * checks only the email address and the target file name. Reset is called before each showing of
 * the dialog.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.Utility;

namespace CalneVo.Interview.Integrations.Obtelio
{
    class ObtelioUploadDialogVM
        : IntegrationDlgVmBase, IDataErrorInfo
    {
        #region Construction

        public ObtelioUploadDialogVM(IDialogService _dialogService) : base(_dialogService, 1)
        {
        }

        #endregion Construction

        #region Properties

        private System.Nullable<bool> dialogResult = null;

        private string emailAddress = "";
        public string EmailAddress
        {
            get { return emailAddress; }
            set
            {
                emailAddress = value;
                RaisePropertyChanged(() => EmailAddress);
            }
        }

        private string clientFirstName;
        public string SubjectFirstName
        {
            get { return clientFirstName; }
            set
            {
                clientFirstName = value;
                RaisePropertyChanged(() => SubjectFirstName);
            }
        }

        private string clientLastName;
        public string SubjectLastName
        {
            get { return clientLastName; }
            set
            {
                clientLastName = value;
                RaisePropertyChanged(() => SubjectLastName);
            }
        }

        private DateTime? subjectDob;
        public DateTime? SubjectDob
        {
            get { return subjectDob; }
            set
            {
                subjectDob = value;
                RaisePropertyChanged(() => SubjectDob);
            }
        }
        /// <summary>
        /// Starts at construction time; the upload flow replaces it with the selected recording's
        /// date.
        /// </summary>
        public DateTime SubjectDobMax { get; set; } = DateTime.Now;

        private DateTime? incidentDate;
        public DateTime? IncidentDate
        {
            get { return incidentDate; }
            set
            {
                incidentDate = value;
                RaisePropertyChanged(() => IncidentDate);
            }
        }
        /// <summary>
        /// Replaced with the recording's date in the same way as SubjectDobMax.
        /// </summary>
        public DateTime IncidentDateMax { get; set; } = DateTime.Now;

        private string leaCaseNumber;
        public string LeaCaseNumber
        {
            get { return leaCaseNumber; }
            set
            {
                leaCaseNumber = value;
                RaisePropertyChanged(() => LeaCaseNumber);
            }
        }

        /// <summary>
        /// Setting this raises PropertyChanged; Reset clears the backing field directly and raises
        /// nothing.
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
        #endregion Properties

        #region Commands

        /// <summary>
        /// A new RelayCommand is built on every read. Executing it rewrites EmailAddress with the
        /// normalized form from ToValidEmail before setting DialogResult, so the caller reads the
        /// normalized address.
        /// </summary>
        public ICommand DoOkCommand
         => new RelayCommand(() => { EmailAddress = ValidationHelper.ToValidEmail(EmailAddress); DialogResult = true; }, () => !HasErrors);

        #endregion Commands

        #region IDataErrorInfo
        /// <summary>
        /// Returns null for a valid property and for any property name not listed. The email is
        /// checked after normalization, so input that ToValidEmail reduces to blank counts as
        /// missing.
        /// </summary>
        string IDataErrorInfo.this[string prop]
        {
            get
            {
                switch (prop)
                {
                    case "EmailAddress":
                        if (string.IsNullOrWhiteSpace(ValidationHelper.ToValidEmail(EmailAddress)))
                            return "Enter the email address for the Guardify account.";
                        break;

                    case "TargetFilename":
                        if (string.IsNullOrWhiteSpace(TargetFilename))
                            return "Enter the name to be used for the uploaded content.";
                        break;

                }

                return null;
            }
        }
        #endregion IDataErrorInfo

        /// <summary>
        /// Clears a true result left by an earlier showing, so the same view model can be shown
        /// again in the login loop.
        /// </summary>
        public void Reset()
        {
            dialogResult = null;
        }
    }
}
