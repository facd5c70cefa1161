/*
 * Window code-behind that only loads its markup; ShowLoginDlg pairs a new instance with the view
 * model for each showing.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.Integrations.Obtelio
{
    /// <summary>
    /// Interaction logic for ObtelioUploadDlg.xaml
    /// </summary>
    public partial class ObtelioUploadDlg : Window
    {
        public ObtelioUploadDlg()
        {
            InitializeComponent();
        }
    }
}
