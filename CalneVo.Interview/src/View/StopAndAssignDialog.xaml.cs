using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for StopAndAssignDialog.xaml
    /// </summary>
    public partial class StopAndAssignDialog : Window
    {
        /// <summary>
        /// Builds the window from its XAML; the stop and assign behaviour lives in markup.
        /// </summary>
        public StopAndAssignDialog()
        {
            InitializeComponent();
        }
    }
}
