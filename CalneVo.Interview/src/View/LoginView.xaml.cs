/*
 * Loads the login view's markup and puts keyboard focus in the user name box.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();

            
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs on Loaded because an element not yet in the visual tree cannot take focus.
            txtUserName.Focus();
        }

    }
}
