using System.Windows.Input;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;

namespace CalneVo.Interview.Integrations
{
    /// <summary>
    /// View model for the dialog that asks for the code a service sent to the user
    /// (VerificationCodeTarget says where it was sent).
    /// </summary>
    public class VerificationCodeDlgVm : ObservableObject
    {
        private string verificationCode = "";
        private bool? dialogResult;

        public VerificationCodeDlgVm(IDialogService dialogService)
        {
            DialogService = dialogService;
        }

        protected IDialogService DialogService { get; }

        public string VerificationCodeTarget { get; set; }

        public string Prompt
        {
            get { return "Enter the verification code sent to " + VerificationCodeTarget + ":"; }
        }

        public string VerificationCode
        {
            get { return verificationCode; }
            set
            {
                verificationCode = (value ?? "").Trim();
                RaisePropertyChanged(() => VerificationCode);
            }
        }

        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                RaisePropertyChanged(() => DialogResult);
            }
        }

        public ICommand DoOkCommand
        {
            get { return new RelayCommand(() => DialogResult = true, () => VerificationCode.Length > 0); }
        }

        /// <summary>Clears the code and the result before the dialog is shown again.</summary>
        public void Reset()
        {
            dialogResult = null;
            VerificationCode = "";
        }
    }
}
