/*
 * Code-behind for the upload dialog window; it only loads the XAML layout, and its data comes from
 * the view model that the dialog service shows it with.
 */
using CalneVo.Interview.Utility;
using CalneVo.Interview.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace CalneVo.Interview.Integrations.LanlaFen
{
    /// <summary>
    /// Interaction logic for LanlaFenUploadDlg.xaml
    /// </summary>
    public partial class LanlaFenUploadDlg : Window
    {
        #region Constructor/Destructor
        public LanlaFenUploadDlg()
        {
            InitializeComponent();
        }
        #endregion //Constructor/Destructor
    }
}
