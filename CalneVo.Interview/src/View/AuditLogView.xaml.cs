using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for AuditLogView.xaml
    /// </summary>
    public partial class AuditLogView : UserControl
    {
        public AuditLogView()
        {
            InitializeComponent();
        }
    }
}
