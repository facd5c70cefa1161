using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for UserMultiselectDialog.xaml
    /// </summary>
    public partial class UserMultiselectDialog : Window
    {
        /// <summary>
        /// Builds the window from its XAML; the multiselect behaviour lives in the markup and
        /// bindings.
        /// </summary>
        public UserMultiselectDialog()
        {
            InitializeComponent();
        }
    }
}
