using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for AuthenticationCodeDialog.xaml
    /// </summary>
    public partial class AuthenticationCodeDialog : Window
    {
        public AuthenticationCodeDialog()
        {
            InitializeComponent();
        }


    }
}
