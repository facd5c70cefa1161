using System.Windows;

namespace CalneVo.Interview.Integrations
{
    /// <summary>
    /// Interaction logic for VerificationCodeDlg.xaml
    /// </summary>
    public partial class VerificationCodeDlg : Window
    {
        public VerificationCodeDlg()
        {
            InitializeComponent();
        }
    }
}
