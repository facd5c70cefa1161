using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for DVDBurnDialog.xaml
    /// </summary>
    public partial class DVDBurnDialog : UserControl
    {
        /// <summary>
        /// Builds the control from XAML; it is hosted as content rather than a window.
        /// </summary>
        public DVDBurnDialog()
        {
            InitializeComponent();
        }
    }
}
