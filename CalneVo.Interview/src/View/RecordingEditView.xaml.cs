/*
 * Commits or discards the pending edits of the panel's binding group.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for RecordingEditView.xaml
    /// </summary>
    public partial class RecordingEditView : UserControl
    {
        public RecordingEditView()
        {
            InitializeComponent();
        }

        private void CommitEdit(object sender, RoutedEventArgs e)
        {
            // Runs the group's validation and writes the pending values to their sources together.
            RecordingEditViewPanel.BindingGroup.CommitEdit();
        }

        private void CancelEdit(object sender, RoutedEventArgs e)
        {
            RecordingEditViewPanel.BindingGroup.CancelEdit();
        }
    }
}
