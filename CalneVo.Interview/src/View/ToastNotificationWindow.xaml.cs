using System;
using System.Windows;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for ToastNotificationWindow.xaml
    /// </summary>
    public partial class ToastNotificationWindow : Window
    {
        public ToastNotificationWindow()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // position the window
            var workingArea = SystemParameters.WorkArea;
            // Sizes the window to the measured container, which only has a real ActualHeight once
            // loaded.
            this.Height = this.container.ActualHeight;
            this.Width = this.container.ActualWidth;
            // Uses the work area so the notice sits above the taskbar, flush with the lower right
            // corner.
            this.Top = workingArea.Bottom - this.container.ActualHeight;
            this.Left = workingArea.Right - this.container.ActualWidth;
        }

        /// <summary>
        /// Closes the window when the animation finishes, so each notice disposes itself after
        /// fading.
        /// </summary>
        private void DoubleAnimationUsingKeyFrames_Completed(object sender, EventArgs e)
        {
            //need to close the window after the animation is complete
            this.Close();
        }
    }
}
