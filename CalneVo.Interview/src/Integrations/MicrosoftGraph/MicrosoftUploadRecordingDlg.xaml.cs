using System.Windows;

namespace CalneVo.Interview.Integrations.MicrosoftGraph
{
  /// <summary>
  /// Interaction logic for UploadRecordingDlg.xaml
  /// </summary>
  public partial class UploadRecordingDlg : Window
  {
    /// <summary>
    /// The window has no code-behind logic. It works through the view model bound by the dialog
    /// service.
    /// </summary>
    public UploadRecordingDlg()
    {
      InitializeComponent();
    }
  }
}
