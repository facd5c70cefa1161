/*
 * Starts the interviewer client as a single instance. Main checks for another running copy, and
 * then the constructor logs the version, builds the web service client and the authentication
 * service against this machine's host name, sets the inactivity interval and registers shared
 * services in a Unity container. OnStartup adds select-all handlers for text boxes and crash
 * handlers, reads command-line switches, unlocks the multimedia modules, and opens a main window
 * and a monitor window that share one view model. These windows go across two screens or side by
 * side on one. On exit the modules are locked again, and any unhandled exception is logged and
 * shown in a message box.
 */
using ErrorLog;
using Unity;
using Microsoft.Shell;
using CalneVo.Interview.Properties;
using CalneVo.Interview.Services;
using CalneVo.Interview.Services.Security;
using CalneVo.Interview.Utility;
using CalneVo.Interview.View;
using CalneVo.Interview.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace CalneVo.Interview
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp, IDisposable
    {
        private ErrorLogger errLog;
        /// <summary>
        /// Name that SingleInstance uses in Main to detect an already running copy of the client.
        /// </summary>
        private const string Unique = "CalneVoInterviewerClient";
        private bool disposed = false;
        IUnityContainer unityContainer = new UnityContainer();
        /// <summary>
        /// Static so that OnStartup and App_Exit unlock and relock with the same object.
        /// </summary>
        private static UnlockSupport unlockSupport = new UnlockSupport();

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <remarks>
        /// Set up global error handling.
        /// </remarks>
        public App()
        {
            // Turns off the process's caching of predefined registry key handles before any other
            // startup work reads the registry.
            RegDisablePredefinedCacheEx();
            // Makes thread principals in this domain Windows principals for the logged-on user.
            AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
            errLog = ErrorLogger.GetLogger();
            errLog.WriteInfoMessage("----------------------------------------------------------------------------------------------------");
            errLog.WriteInfoMessage("CalneVo Interviewer " + ProductVersionString);
            errLog.WriteInfoMessage("----------------------------------------------------------------------------------------------------");
            errLog.WriteInfoMessage("Starting CalneVo Interviewer application");

            CalneVo.Interview.Properties.Settings appSettings = CalneVo.Interview.Properties.Settings.Default;

            // Only the host is replaced, with this machine's fully qualified DNS name; the scheme,
            // port and path from ServiceBaseAddress are kept.
            string baseAddress = new UriBuilder(appSettings.ServiceBaseAddress) {
                Host = System.Net.Dns.GetHostEntry(System.Environment.MachineName).HostName
            }.ToString();

            errLog.WriteInfoMessage("Resolving service base address to {0}", baseAddress);
            bool ignoreUntrustedCert = appSettings.IgnoreUntrustedCert;

            errLog.WriteDebugMessage("Create web service client and auth service");

            IInterviewerWebServiceClient svc = new InterviewerWebServiceClient("InterviewerUI/" + ProductVersionString, baseAddress, ignoreUntrustedCert, errLog);
            IAuthenticationService authSvc = new AuthenticationService(svc, System.Net.CredentialCache.DefaultCredentials, errLog);
            int autoLogoffTimeoutSeconds = appSettings.AutoLogoffTimeoutSeconds;
            // The setting is in seconds and the monitor takes milliseconds, so 300 seconds becomes
            // an interval of 300000.
            InactivityMonitor.Current.Interval = autoLogoffTimeoutSeconds * 1000;

            errLog.WriteDebugMessage("Instance/type registration");
            // Types registered with RegisterType get a new instance on each resolve, while
            // RegisterInstance hands out the same object each time, keyed by the variable's
            // declared type (for example IInterviewerWebServiceClient for svc).
            unityContainer.RegisterType<IDialogService, DialogService>();
            unityContainer.RegisterType<IToastNotificationService, ToastNotificationService>();
            unityContainer.RegisterInstance(errLog);
            unityContainer.RegisterInstance(svc);
            unityContainer.RegisterInstance(authSvc);
            unityContainer.RegisterType<IAuthorizationService, AuthorizationService>();
            unityContainer.RegisterInstance(InactivityMonitor.Current);
            // Registering the container itself lets resolved classes ask it for more objects, and
            // DialogService receives the same container through its static field.
            unityContainer.RegisterInstance(unityContainer);
            errLog.WriteDebugMessage("Instance/type registration complete");
            DialogService.unityContainer = unityContainer;

        }

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern long RegDisablePredefinedCacheEx();

        public static string ProductVersionString
        {
            get
            {
                var attr = Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                    typeof(AssemblyInformationalVersionAttribute))
                    as AssemblyInformationalVersionAttribute;
                return "v" + attr.InformationalVersion;
            }
            private set { }
        }

        private MainWindowViewModel MainWindowVM
        {
            get;
            set;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //need to select all content of text box when the user uses the tab key on the keyboard or keeps the mouse button down while it moves into it so that the functionality expected from the apps is there
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SelectivelyHandleMouseButton), true);
            // Both handlers are registered with handledEventsToo set to true, so they run even
            // when another handler has already marked the event handled.
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.GotKeyboardFocusEvent, new RoutedEventHandler(SelectAllText), true);

            base.OnStartup(e);

            // Crash handlers are attached before any startup work that can throw.
            this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            this.ParseCommandLine(e.Args);
            try
            {
                // Unlocking happens before the windows are built, and it uses the default
                // application ID with no extra keys.
                unlockSupport.Unlock(null, new string[] { });
                ShowMainWindows();
            }
            catch (Exception ex)
            {
                HandleException(ex);
                // Main sets ShutdownMode to OnExplicitShutdown, so without this call a failed
                // startup would leave the process running with no windows.
                Application.Current.Shutdown();
            }
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // Relocks the modules that OnStartup unlocked. ShutdownUI runs only if ShowMainWindows
            // got as far as creating the view model.
            unlockSupport.Lock(null);
            if (MainWindowVM != null)
            {
                MainWindowVM.ShutdownUI();
            }
            errLog.WriteInfoMessage("Exiting application");
        }

        /// <summary>
        /// Matches are case-sensitive prefix matches, and a later switch overrides an earlier one.
        /// For example, "/geometry:1280x720" stores Size(1280,720) under "screenGeometry" for
        /// ShowMainWindows, and "/noservices" turns StartServices off in memory for this run.
        /// </summary>
        private void ParseCommandLine(string[] Args)
        {
            if (Args.Length > 0)
            {
                for (int i = 0; i < Args.Length; i++)
                {
                    if (string.Compare(Args[i], 0, "/geometry", 0, "/geometry".Length) == 0)
                    {
                        string geom = Args[i].Split(new char[] { ':' })[1];
                        var geomnumbers = geom.Split(new char[] { 'x' });
                        Size scrgeom = new Size(int.Parse(geomnumbers[0]), int.Parse(geomnumbers[1]));
                        this.Properties["screenGeometry"] = scrgeom;
                    }

                    if (string.Compare(Args[i], 0, "/noservices", 0, "/noservices".Length) == 0)
                    {
                        CalneVo.Interview.Properties.Settings.Default["StartServices"] = false;
                    }
                }
            }
        }

        /// <summary>
        /// If a text box that is not yet focused is clicked on its inner TextBoxView, the click is
        /// swallowed and the box is only focused, so SelectAllText's selection is not replaced by a
        /// caret.
        /// </summary>
        private static void SelectivelyHandleMouseButton(object sender, MouseButtonEventArgs e)
        {
            var textbox = sender as TextBox;
            if (textbox != null && !textbox.IsKeyboardFocusWithin)
            {
                if (e.OriginalSource.GetType().Name == "TextBoxView")
                {
                    e.Handled = true;
                    textbox.Focus();
                }
            }
        }

        private static void SelectAllText(object sender, RoutedEventArgs e)
        {
            var textBox = e.OriginalSource as TextBox;
            if (textBox != null)
            {
                textBox.SelectAll();
            }
        }

        private bool IsUsingSecondScreen
        {
            get
            {
                return CalneVo.Interview.Properties.Settings.Default.UseSecondScreen;
            }
        }

        private MainWindow w1 { get; set; }

        private MonitorWindow w2 { get; set; }

        /// <summary>
        /// Each window is passed by its native handle to WinInterop.EnableWindow, and windows not
        /// yet created are skipped.
        /// </summary>
        public void EnableWindows(bool enable)
        {
            EnableWindow(w2, enable);
            EnableWindow(w1, enable);
        }
        private void EnableWindow(Window w, bool enable)
        {
            if (w != null)
            {
                System.Windows.Interop.WindowInteropHelper w1h = new System.Windows.Interop.WindowInteropHelper(w);
                WinInterop.EnableWindow(w1h.Handle, enable);
            }
        }

        /// <summary>
        /// Both windows are bound to one view model, and StartUI is called only after both exist
        /// and are shown.
        /// </summary>
        private void ShowMainWindows()
        {
            errLog.WriteDebugMessage("Show main windows");
            MainWindowVM = unityContainer.Resolve<MainWindowViewModel>();
            w1 = new MainWindow(MainWindowVM);
            w2 = new MonitorWindow(MainWindowVM);

            // Check if there is more than one screen and the setting of IsUsingSecondScreen to see which one is the primary screen
            if (WF.Screen.AllScreens.Length > 1 && IsUsingSecondScreen)
            {
                // With more than two screens, ss ends up as the last non-primary screen in
                // AllScreens.
                WF.Screen ps = null;
                WF.Screen ss = null;
                foreach (var s in WF.Screen.AllScreens)
                {
                    if (s.Primary)
                    {
                        ps = s;
                    }
                    else
                    {
                        ss = s;
                    }
                }
                System.Drawing.Rectangle primary = ps.WorkingArea;
                System.Drawing.Rectangle second = ss.WorkingArea;
                // The main window is maximized on the screen it opens on, and the monitor window
                // is moved to the top-left corner of the secondary screen's working area.
                w1.WindowState = WindowState.Maximized;
                w2.Top = second.Top;
                w2.Left = second.Left;
                w1.Show();

                w2.Show();
            }
            else
            {
                System.Drawing.Rectangle scr = WF.Screen.AllScreens[0].WorkingArea;
                if (this.Properties.Contains("screenGeometry"))
                {
                    Size g = (Size)this.Properties["screenGeometry"];
                    // A /geometry size can only shrink the screen area. For example, 1280x720 on a
                    // 1920x1040 area gives 1280x720.
                    scr.Width = (int)g.Width < scr.Width ? (int)g.Width : scr.Width;
                    scr.Height = (int)g.Height < scr.Height ? (int)g.Height : scr.Height;
                }

                System.Drawing.Rectangle workingArea = scr;
                w1.Top = workingArea.Top;
                w1.Left = workingArea.Left;
                w1.Height = workingArea.Height > w1.MinHeight ? workingArea.Height : w1.MinHeight;
                // The main window takes half the width, or its MinWidth if that is larger. With a
                // width of 1280 it gets 640, and the monitor window is placed at left + 640 with
                // width 1280 - 640 = 640.
                w1.Width = workingArea.Width / 2 > w1.MinWidth ? workingArea.Width / 2 : w1.MinWidth;
                w1.Show();

                w2.Top = workingArea.Top;
                w2.Left = w1.Left + w1.Width;
                w2.Height = w1.Height > w2.MinHeight ? w1.Height : w2.MinHeight;
                w2.Width = (workingArea.Width - w1.Width) > w2.MinWidth ? (workingArea.Width - w1.Width) : w2.MinWidth;
                w2.Show();
            }
            // As an owned window the monitor stays above the main window and closes with it, and
            // ShowInTaskbar keeps a separate taskbar button for it.
            w2.Owner = w1;
            w2.ShowInTaskbar = true;
            MainWindowVM.StartUI();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            HandleException(e.Exception as Exception);
            // Marking the exception handled keeps the application running after the error dialog.
            e.Handled = true;
        }

        /// <summary>
        /// The crash is logged before anything else, so it is recorded even if a resource lookup
        /// below throws. The three strings must exist in the application resources, and
        /// moreDetailsMsg's {0} receives the log file path under the common application data
        /// folder.
        /// </summary>
        private void HandleException(Exception e)
        {
            errLog.WriteCrash(e);
            var unhandledExceptionMsg = (string)FindResource("unhandledExceptionMsg");
            var moreDetailsMsg = (string)FindResource("moreDetailsMsg");
            var exceptionDialogTitle = (string)FindResource("exceptionDialogTitle");

            string interviewLogFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                        "Ralrodor\\CalneVo Interviewer\\Logs\\InterviewRoom.log");

            System.Windows.Forms.MessageBox.Show(unhandledExceptionMsg + string.Format(Environment.NewLine + Environment.NewLine + moreDetailsMsg, interviewLogFilePath),
                    exceptionDialogTitle,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event covers exceptions from non-UI threads. It reports them but cannot stop
            // the process from ending.
            Exception ex = (e.ExceptionObject as Exception);
            HandleException(ex);
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Arguments passed by a second launch are ignored.
            return true;
        }

        [STAThread]
        public static void Main()
        {
            if (SingleInstance<App>.InitializeAsFirstInstance(App.Unique))
            {
                App app = new CalneVo.Interview.App();

                // Loads App.xaml, including the resources that HandleException looks up.
                app.InitializeComponent();
                // Only an explicit Shutdown ends Run, so closing windows alone does not exit the
                // application.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                app.Exit += app.App_Exit;
                app.Run();
                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
                return;
            }

            String message = "CalneVo Interviewer is already running in another session.";
            // A second copy shows this message and returns without creating an App.
            MessageBox.Show(message, "Error");
        }


        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // dispose managed resources
                    unityContainer.Dispose();
                }
            }
            // The container is disposed at most once, and later calls do nothing.
            disposed = true;
        }

        /// <summary>
        /// Dispose method for IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
