/*
 * Shows a startup window that waits on a worker thread for a configured Windows service to reach
 * Running, sends it a custom command, then closes. Loading parses the timeout from settings, seeds
 * the countdown with it and starts a one-second timer that decrements it. Each countdown change
 * refreshes the text binding through the dispatcher. On timeout an error box appears before the
 * window closes, and the cancel button closes the window at any time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ServiceProcess;
using System.Timers;
using Launcher.Properties;
using Type = System.Type;


namespace Launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private System.Timers.Timer countdownTimer = new System.Timers.Timer();
        private TimeSpan timeRemaining;

        public MainWindow()
        {
            InitializeComponent();
            // Binding to the window itself lets the XAML read AppVersion and the countdown
            // properties.
            this.DataContext = this;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var serviceStartupTimeout = TimeSpan.Parse(Launcher.Properties.Settings.Default.ServicesStartTimeout);
            TimeRemaining = serviceStartupTimeout;
            this.countdownTimer.Interval = 1000;
            // With Interval at 1000, each tick subtracts 1000 / 1000 = 1 second.
            this.countdownTimer.Elapsed += delegate { this.TimeRemaining -= new TimeSpan(0, 0, (int)this.countdownTimer.Interval / 1000); };
            this.countdownTimer.Start();
            try
            {
                await WaitForLauncherServiceAsync(serviceStartupTimeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                countdownTimer.Stop();
                MessageBox.Show(this, "CalneVo Interviewer services took too long to start.  Please contact CalneVo Technical Support at 555-0100.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs both after success and after the timeout message.
            Close();
        }

        private enum ServiceCommands
        {
            /// <summary>
            /// Custom service control codes must lie in the range 128 to 255.
            /// </summary>
            LaunchApplication = 128
        }

        private Task WaitForLauncherServiceAsync(TimeSpan timeout)
        {
            return Task.Run(() =>
            {
                using (ServiceController controller = new ServiceController(Launcher.Properties.Settings.Default.ServiceName))
                {
                    // On timeout this throws, and the exception surfaces at the await in
                    // Window_Loaded.
                    controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        controller.ExecuteCommand((int)ServiceCommands.LaunchApplication);
                    }
                }
            });
        }

        public string AppVersion
        {
            get
            {
                return App.ProductVersionString;
            }
        }

        public TimeSpan TimeRemaining
        {
            get { return timeRemaining; }
            set
            {
                timeRemaining = value;
                // Elapsed fires on a pool thread, so the refresh is marshalled to the UI thread.
                // The explicit UpdateTarget call takes the place of change notification.
                this.Dispatcher.Invoke(() => { CountdownTimer.GetBindingExpression(TextBlock.TextProperty).UpdateTarget(); });
            }
        }

        public string TimeRemainingStr
        {
            get { return string.Format("[Aborting in {0} seconds]", timeRemaining.TotalSeconds); }
            set { return; }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
