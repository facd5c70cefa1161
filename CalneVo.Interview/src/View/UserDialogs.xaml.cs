using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for UserSelectionDialog.xaml
    /// </summary>
    public partial class UserSelectionDialog : Window
    {
        /// <summary>
        /// Builds the window from its XAML; selection behaviour comes from markup and bindings.
        /// </summary>
        public UserSelectionDialog()
        {
            InitializeComponent();
        }
    }
}
