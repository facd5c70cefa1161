/*
 * Keeps the recordings grid's column sort arrows in line with the view model's sort after the view
 * is reset. It also refreshes the bookmarks sub-grid in the selected row's details, sorts a
 * selected recording's bookmarks by media time, and toggles checkboxes by hand.
 */
using CalneVo.Interview.ViewModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Specialized;

namespace CalneVo.Interview.View
{
	/// <summary>
	/// Interaction logic for RecordingsView.xaml
	/// </summary>
	public partial class RecordingsView : UserControl
	{
		public RecordingsView()
		{
			InitializeComponent();
            // Event handler must be applied after InitializeComponent, otherwise it won't be called.
			((ICollectionView)CollectionViewSource.GetDefaultView(dgRecordings.Items)).CollectionChanged += DataGrid_CollectionChanged;
		}

        /// <summary>
        /// Only Reset is handled. Each column whose SortMemberPath matches a sort description in
        /// RecordingsViewSource gets that direction; the last match wins.
        /// </summary>
        private void DataGrid_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ( e.Action != NotifyCollectionChangedAction.Reset ) return;

            var recordingsCollectionViewSource = (this.DataContext as MainWindowViewModel).RecordingsViewSource;
            var view = recordingsCollectionViewSource.View;

            foreach (var column in dgRecordings.Columns)
            {
                // This is null when there is no view. When no description matches, it holds
                // default(SortDescription), which the next check also skips.
                var sortDescription = view?.SortDescriptions.Where(s => s.PropertyName == column.SortMemberPath).LastOrDefault();
                if (sortDescription != null && sortDescription != default(SortDescription))
                    column.SortDirection = sortDescription.Value.Direction;
            }
        }

		/// <summary>
		/// Walks from the selected row to its details presenter, then to the nested "dgBookmarks"
		/// grid, and refreshes that grid's view.
		/// </summary>
		public void UpdateBookmarksView()
		{
			var container = (DataGridRow)dgRecordings.ItemContainerGenerator.ContainerFromItem(dgRecordings.SelectedItem);
			// Badly timed updates may result in selectedItem being null. eg. deletion of bookmarks.
			if (container == null) return;

			var details = FindVisualChild<DataGridDetailsPresenter>(container);
			var subGrid = (DataGrid)details.ContentTemplate.FindName("dgBookmarks", details);
			if (subGrid != null)
				(subGrid.ItemsSource as ICollectionView).Refresh();
		}

		/// <summary>
		/// Depth-first search that returns the first descendant of the requested type, checking
		/// each child before its own children, or null if there is none.
		/// </summary>
		private childItem FindVisualChild<childItem>(DependencyObject obj)
			   where childItem : DependencyObject
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				DependencyObject child = (DependencyObject)VisualTreeHelper.GetChild(obj, i);
				if (child != null && child is childItem)
					return (childItem)child;
				childItem childOfChild = FindVisualChild<childItem>(child);
				if (childOfChild != null)
					return childOfChild;
			}
			return null;
		}

		private void dgRecordings_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dgRecordings.SelectedItem == null) return;
			var bookmarksView = CollectionViewSource.GetDefaultView((dgRecordings.SelectedItem as RecordingViewModel).Bookmarks) as ListCollectionView;


			// Bookmarks show in ascending MediaTime order.
			bookmarksView.SortDescriptions.Add(new SortDescription("MediaTime", ListSortDirection.Ascending));
		}

		private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e )
		{
			var sender_ = (CheckBox) sender;
			// Null becomes false, true becomes false and false becomes true. Handling the event
			// stops the checkbox's own toggle from running as well.
			sender_.IsChecked = sender_.IsChecked == null ? false : !sender_.IsChecked;
			e.Handled = true;
		}
    }
}
