/*
 * Loads the recording export view's markup and supplies three handlers for a scroll viewer's
 * focus, keyboard focus and focus-within changes, each with an empty body, so those events do
 * nothing here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for ExportRecordingView.xaml
    /// </summary>
    public partial class ExportRecordingView : UserControl
    {
        public ExportRecordingView()
        {
            this.InitializeComponent();
        }

        private void ScrollViewer_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void ScrollViewer_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void ScrollViewer_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
