using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for RecordingCommandPanel.xaml
    /// </summary>
    public partial class RecordingCommandPanel : UserControl
    {
        public RecordingCommandPanel()
        {
            InitializeComponent();
        }
    }
}
