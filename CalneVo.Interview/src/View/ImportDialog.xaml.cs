using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for ImportDialog.xaml
    /// </summary>
    public partial class ImportDialog : Window
    {
        /// <summary>
        /// Builds the window from its XAML; import logic lives in markup and bindings.
        /// </summary>
        public ImportDialog()
        {
            InitializeComponent();
            
        }

    }

}
