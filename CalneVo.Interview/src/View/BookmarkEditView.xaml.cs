/*
 * Code-behind for a bookmark editing control whose two handlers commit or cancel the pending edits
 * held by the BindingGroup on its grid, so bound values reach their sources only on commit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for BookmarkEditView.xaml
    /// </summary>
    public partial class BookmarkEditView : UserControl
    {
        public BookmarkEditView()
        {
            InitializeComponent();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Exposed datacontext is safe")]
        private void CommitEdit(object sender, RoutedEventArgs e)
        {
            // Runs the group's validation rules and updates every binding source at once,
            // returning false if validation fails.
            this.BookmarkEditViewGrid.BindingGroup.CommitEdit();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Exposed datacontext is safe")]
        private void CancelEdit(object sender, RoutedEventArgs e)
        {
            // Discards the pending edits and restores the bound targets to their source values.
            this.BookmarkEditViewGrid.BindingGroup.CancelEdit();
        }
    }
}
