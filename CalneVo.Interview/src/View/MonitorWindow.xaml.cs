/*
 * Shows the video monitor window, bound to the main view model. It applies the configured video
 * renderer on load, goes full screen when a second screen is present and enabled, and refuses
 * every close request, while its Closed handler shuts down the application.
 */
using CalneVo.Interview.ViewModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;

namespace CalneVo.Interview.View {
    /// <summary>
    /// Interaction logic for MonitorWindow.xaml
    /// </summary>
    public partial class MonitorWindow : Window
    {
        public MonitorWindow(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

       
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Applied in Loaded from settings, so a changed renderer takes effect the next time
            // the window loads.
            mediaElement1.VideoRenderer = Properties.Settings.Default.VideoRenderer;

            if (System.Windows.Forms.Screen.AllScreens.Length > 1 && Properties.Settings.Default.UseSecondScreen)
                // more than one display
                FullScreenHelper.GoFullscreen(this);
        }

        private void SBESlider_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marks the press handled so it goes no further up the element tree.
            e.Handled = true;
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Exit code 0 ends the whole application, not just this window.
            System.Windows.Application.Current.Shutdown(0);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Close only when primary window closes
            e.Cancel = true;
        }
    }
}
