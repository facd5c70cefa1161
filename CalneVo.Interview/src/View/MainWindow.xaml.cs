/*
 * Runs the main window: its view model is the data context, and closing and every native window
 * message are passed to it. Maximizing the window sends the first owned window full screen on a
 * second monitor, and restoring it brings that window back. The message hook is added once the
 * native handle exists and removed only if the close is not cancelled.
 */
using CalneVo.Interview.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        MainWindowViewModel viewModel;
        public MainWindow(MainWindowViewModel viewModel)
        {
            // Assigned before InitializeComponent so bindings created from the XAML already find
            // the view model.
            this.DataContext = this.viewModel = viewModel;
            InitializeComponent();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // Only with more than one screen and the UseSecondScreen setting on; otherwise
                // maximizing leaves the owned window as it is.
                if (System.Windows.Forms.Screen.AllScreens.Length > 1 && Properties.Settings.Default.UseSecondScreen)
                {
                    // more than one display
                    this.OwnedWindows[0].WindowState = WindowState.Normal;
                    FullScreenHelper.MoveWindowToSecondaryMonitor(this.OwnedWindows[0]);
                    FullScreenHelper.GoFullscreen(this.OwnedWindows[0]);
                }
            }
            else if (this.WindowState == WindowState.Normal)
            {
                FullScreenHelper.RestoreWindow(this.OwnedWindows[0]);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            viewModel.Closing(e);
            // The view model may set e.Cancel; a cancelled close keeps the window alive, so its
            // hook stays in place.
            if (!e.Cancel && msgHook != null)
            {
                var hs = PresentationSource.FromVisual(this) as HwndSource;
                hs.RemoveHook(msgHook);
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            #region Enable listening for Windows device notifications
            viewModel.RegisterForDeviceNotifications();
            #endregion

            var hs = PresentationSource.FromVisual(this) as HwndSource;
            msgHook = new HwndSourceHook(MsgHookProc);
            // The delegate is held in msgHook so RemoveHook later receives the same instance.
            hs.AddHook(msgHook);
        }

        HwndSourceHook msgHook;

        private IntPtr MsgHookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            return viewModel.ViewHookProc(hwnd, msg, wParam, lParam, ref handled);
        }
    }
}
