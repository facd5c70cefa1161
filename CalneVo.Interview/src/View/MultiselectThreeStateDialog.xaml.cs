/*
 * Dialog window with no code beyond loading its markup in the constructor.
 */
using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for MultiselectThreeStateDialog.xaml
    /// </summary>
    public partial class MultiselectThreeStateDialog : Window
    {
        public MultiselectThreeStateDialog()
        {
            InitializeComponent();
        }

    }
}
