/*
 * Shows message boxes, WPF dialogs and file or folder pickers, owning each by the main window when
 * there is one. For file or folder choice and for opening a link, it first looks for the active
 * terminal-services session and gets a duplicated primary token for that session's user. With a
 * token, it starts a child process as that user on the interactive desktop. Without one, it runs
 * the dialog or opens the link from the current process. The out-of-process picker returns its
 * result through a redirected stdout pipe, and the application's windows stay disabled until the
 * child exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using ErrorLog;
using Unity;
using CalneVo.Interview.View;

namespace CalneVo.Interview.Services
{
    /// <summary>
    /// The static unityContainer is shared by every instance and must be assigned before
    /// ShowSettingsDialog or ShowAuthenticationCodeDialog is called, or resolving the view model
    /// throws NullReferenceException.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// A reference to the Unity container
        /// </summary>
        public static Unity.IUnityContainer unityContainer;

        /// <summary>
        /// Magic number for no active console session
        /// </summary>
        const uint noSession = 0xFFFFFFFF;

        /// <summary>
        /// The application logger
        /// </summary>
        private ErrorLogger logger = ErrorLogger.GetLogger();

        /// <summary>
        /// With no main window the box is shown unowned; otherwise the main window owns it, so it
        /// stays above that window and blocks it. The overloads below follow the same rule.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string message)
        {
            if (Application.Current.MainWindow == null)
            {
                return MessageBox.Show(message);
            }
            else
            {
                return MessageBox.Show(Application.Current.MainWindow, message);
            }
        }

        public MessageBoxResult ShowMessageBox(string message, string caption)
        {
	        if (Application.Current.MainWindow == null)
	        {
		        return MessageBox.Show(message, caption);
	        }
	        else
	        {
		        return MessageBox.Show(Application.Current.MainWindow, message, caption);
	        }
        }

        public MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton button)
        {
	        if (Application.Current.MainWindow == null)
	        {
		        return MessageBox.Show(message, caption, button);
	        }
	        else
	        {
		        return MessageBox.Show(Application.Current.MainWindow, message, caption, button);
	        }
        }

	    public MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
	    {
		    if (Application.Current.MainWindow == null)
		    {
			    return MessageBox.Show(message, caption, buttons, image, defaultResult);
		    }
		    else
		    {
			    return MessageBox.Show(Application.Current.MainWindow, message, caption, buttons, image, defaultResult);
		    }
	    }

        /// <summary>
        /// Displays the settings dialog.
        /// </summary>
        /// <returns></returns>
        public bool? ShowSettingsDialog()
        {
            // The view model comes from the static container, and the dialog's nullable result is
            // returned unchanged.
            SettingsDialog dlg = new SettingsDialog { Owner = Application.Current.MainWindow, DataContext = unityContainer.Resolve<ViewModel.SettingsDialogViewModel>() };

            return dlg.ShowDialog();
        }

        /// <summary>
        /// Opens the URI as the active session's user when a duplicated token is available,
        /// otherwise from this process with Process.Start. If no environment block can be built for
        /// the user's token, the method returns without opening anything.
        /// </summary>
        public void OpenDefaultBrowserAsInteractiveUser(Uri uri)
        {
            // Makes handles inheritable with default security; the same structure is used for the
            // duplicated token and for the child's process and thread attributes.
            WinInterop.SECURITY_ATTRIBUTES sa = new WinInterop.SECURITY_ATTRIBUTES
            {
                bInheritHandle = true,
                lpSecurityDescriptor = IntPtr.Zero,
                nLength = (uint)Marshal.SizeOf(typeof(WinInterop.SECURITY_ATTRIBUTES))
            };

            App app = Application.Current as App;
            WindowInteropHelper wih = new WindowInteropHelper(app.MainWindow);

            // The start command treats its first quoted argument as a window title, so the fixed
            // "link" title keeps the quoted URI from being taken as one; for a URI U the command
            // is cmd.exe /c start "link" "U".
            string cmdLine = "cmd.exe /c start \"link\" \"" + uri.AbsoluteUri + "\"";

            IntPtr UserTokenHandle = IntPtr.Zero;
            try
            {
                // Returns a duplicated primary token that this method then owns, or IntPtr.Zero
                // when no active session or token is available; the finally block closes it.
                UserTokenHandle = GetDuplicateUserTokenForLoggedOnUser(logger, ref sa);
                if (UserTokenHandle != IntPtr.Zero)
                {
                    WindowsIdentity wi = new WindowsIdentity(UserTokenHandle);
                    WinInterop.STARTUPINFO si = new WinInterop.STARTUPINFO();
                    si.cb = (uint)Marshal.SizeOf(si);
                    // Puts the child on the interactive window station's default desktop, so the
                    // browser appears to the logged-on user.
                    si.lpDesktop = "winsta0\\default";

                    IntPtr lpEnvironment = IntPtr.Zero;
                    // An environment block built from the user's token gives the child that user's
                    // variables rather than this process's.
                    if (!WinInterop.CreateEnvironmentBlock(out lpEnvironment, UserTokenHandle, false))
                    {
                        return;
                    }

                    logger.WriteDebugMessage("Opening link " + uri.AbsoluteUri + " from context of active windows session/logged in user");
                    WinInterop.PROCESS_INFORMATION pi = new WinInterop.PROCESS_INFORMATION();
                    // CREATE_NO_WINDOW keeps cmd.exe from showing a console;
                    // CREATE_UNICODE_ENVIRONMENT matches the Unicode block that
                    // CreateEnvironmentBlock produces.
                    WinInterop.CreateProcessAsUser(
                        UserTokenHandle,
                        null, 
                        cmdLine,
                        ref sa, 
                        ref sa,
                        true,
                        WinInterop.ProcessCreationFlags.CREATE_NO_WINDOW | WinInterop.ProcessCreationFlags.CREATE_UNICODE_ENVIRONMENT,
                        lpEnvironment,
                        "C:\\\\",
                        ref si,
                        ref pi);

                }
                else
                {
                    logger.WriteDebugMessage("Opening link " + uri.AbsoluteUri + " from context of running process");
                    // Fallback path: the URI is handed to the shell from this process, under its
                    // own identity.
                    Process.Start(uri.AbsoluteUri);
                }
            }
            finally
            {
                if (UserTokenHandle != IntPtr.Zero)
                {
                    WinInterop.CloseHandle(UserTokenHandle);
                }
            }
        }

	    /// <summary>
	    /// Shows the file save dialog as the interactive user.
	    /// </summary>
	    /// <param name="dlgTitle">The title for the dialog.</param>
	    /// <param name="path">The existing path.</param>
	    /// <returns></returns>
	    public async Task<string> ShowFileSaveDialogAsync(string dlgTitle, string path)
	    {
		    return await ShowFileSaveDialogAsync_(dlgTitle, path, false);
	    }

		/// <summary>
		/// Shows the folder browser dialog as the interactive user.
		/// </summary>
		/// <param name="dlgTitle">The title for the dialog.</param>
		/// <param name="path">The existing path.</param>
		/// <returns></returns>
		public async Task<string> ShowFolderBrowserDialogAsync(string dlgTitle, string path)
		{
			return await ShowFileSaveDialogAsync_(dlgTitle, path, true);
		}

		/// <summary>
		/// Both public pickers share this path; the flag selects a save-file dialog (false) or a
		/// folder browser (true). The await sits inside the try, so the token is closed only after
		/// the child process has finished.
		/// </summary>
		async Task<string> ShowFileSaveDialogAsync_(string dlgTitle, string path, bool browseForFolder)
        {
            WinInterop.SECURITY_ATTRIBUTES sa = new WinInterop.SECURITY_ATTRIBUTES
            {
                bInheritHandle = true,
                lpSecurityDescriptor = IntPtr.Zero,
                nLength = (uint)Marshal.SizeOf(typeof(WinInterop.SECURITY_ATTRIBUTES))
            };

            IntPtr UserTokenHandle = IntPtr.Zero;
            try
            {
                UserTokenHandle = GetDuplicateUserTokenForLoggedOnUser(logger, ref sa);
                if (UserTokenHandle == IntPtr.Zero)
                {
                    // Just run the dialog from our process.
                    logger.WriteDebugMessage("Opening file save dialog from context of running process");
                    // No user token is available, so the picker runs in this process and its
                    // result returns synchronously.
                    return ShowNormalDialog(dlgTitle, path, browseForFolder);
                }
                else
                {
                    logger.WriteDebugMessage("Opening file save dialog from context of active windows session/logged in user");
                    // run a separate process to show the dialog from the context of the active windows user.
                    return await ShowOutOfProcessFileDialog(dlgTitle, path, UserTokenHandle, sa, browseForFolder);
                }
            }
            finally
            {
                if (UserTokenHandle != IntPtr.Zero)
                {
                    WinInterop.CloseHandle(UserTokenHandle);
                }
            }
        }

        /// <summary>
        /// Example: ErrorMessage("DuplicateTokenEx", 5) gives "DuplicateTokenEx failed:
        /// (0x00000005) " followed by the system text that Win32Exception supplies for that code.
        /// </summary>
        private static string ErrorMessage(string functionName, int errCode)
        {
            Win32Exception ex = new Win32Exception(errCode);
            return string.Format("{0} failed: (0x{1:X8}) {2}", functionName, errCode, ex.Message);
        }

        /// <summary>
        /// Chains GetActiveSessionId, WTSQueryUserToken and DuplicateTokenEx. The session token is
        /// closed in finally, and only the duplicate, a primary token with query, duplicate and
        /// assign-primary access, is returned for the caller to close. Zero comes back when no
        /// session is active, the query fails, duplication fails or an exception is swallowed
        /// before duplication.
        /// </summary>
        private static IntPtr GetDuplicateUserTokenForLoggedOnUser(ErrorLogger logger, ref WinInterop.SECURITY_ATTRIBUTES sa)
        {
            IntPtr UserTokenHandle = IntPtr.Zero;
            IntPtr DuplicatedHandle = IntPtr.Zero;

            uint sessid = GetActiveSessionId(logger);

            try
            {
                // The query runs only for a real session id; with noSession, UserTokenHandle stays
                // zero and the method returns zero.
                if (sessid != noSession)
                {
                    if (WinInterop.WTSQueryUserToken(sessid, out UserTokenHandle))
                    {
                        logger.WriteDebugMessage(string.Format("User token retrieved for active session {0}", sessid));
                    }
                    else
                    {
                        logger.WriteDebugMessage(string.Format("Could not get user token for active session {0}: {1}", sessid, ErrorMessage("WTSQueryUserToken", Marshal.GetLastWin32Error())));
                    }
                }

                if (UserTokenHandle != IntPtr.Zero)
                {
                    // CreateProcessAsUser needs a primary token; the passed attributes make the
                    // new handle inheritable.
                    if (!WinInterop.DuplicateTokenEx(
                              UserTokenHandle,
                              TokenAccessLevels.Query | TokenAccessLevels.Duplicate | TokenAccessLevels.AssignPrimary,
                              ref sa,
                              WinInterop.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                              WinInterop.TOKEN_TYPE.TokenPrimary,
                              out DuplicatedHandle))
                    {
                        logger.WriteDebugMessage("Could not get duplicate user token: " + ErrorMessage("DuplicateTokenEx", Marshal.GetLastWin32Error()));
                        return IntPtr.Zero;
                    }
                }
            }
            catch (Exception)
            {
                // no-op
            }
            finally
            {
                if (UserTokenHandle != IntPtr.Zero)
                {
                    WinInterop.CloseHandle(UserTokenHandle);
                }
            }

            return DuplicatedHandle;
        }

        /// <summary>
        /// Returns the id of the first session, in enumeration order, whose state is WTSActive. It
        /// returns noSession when none is active, enumeration fails or an exception is caught.
        /// </summary>
        private static uint GetActiveSessionId(ErrorLogger logger)
        {
            IntPtr server = IntPtr.Zero;
            uint rtnSessionId = noSession;

            IntPtr sessPtr = IntPtr.Zero;
            int sCount = 0;

            try
            {
                // A zero server handle means the local server, and the version must be 1. On
                // success, sessPtr points to sCount contiguous WTS_SESSION_INFO records.
                int retval = WinInterop.WTSEnumerateSessions(server, 0, 1, ref sessPtr, ref sCount);
                int dataSize = Marshal.SizeOf(typeof(WinInterop.WTS_SESSION_INFO));
                long current = sessPtr.ToInt64();
                // When enumeration reports failure nothing is read, and rtnSessionId stays
                // noSession.
                if (retval != 0)
                {
                    for (int i = 0; i < sCount; i++)
                    {
                        // Walks the native array by record size: record i is read at sessPtr + i ×
                        // dataSize, so with dataSize 24 the third record is at offset 48.
                        WinInterop.WTS_SESSION_INFO si = (WinInterop.WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)current, typeof(WinInterop.WTS_SESSION_INFO));
                        current += dataSize;
                        if (si.State == WinInterop.WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            // unchecked makes the conversion to uint wrap instead of throwing
                            // under checked arithmetic.
                            rtnSessionId = unchecked((uint)si.SessionID);
                            break;
                        }
                    }
                    // The buffer is freed inside the success branch, after the loop has finished
                    // reading from it.
                    WinInterop.WTSFreeMemory(sessPtr);
                }
            }
            catch (Exception)
            {
                // no-op
            }

            return rtnSessionId;
        }

        /// <summary>
        /// Runs the helper picker as the session user, with its stdout and stderr redirected into a
        /// pipe that this process reads. The helper's dialog is made an owned window of the main
        /// window, and the application's windows are disabled until the child exits. Returns the
        /// first output line, with the original extension added when it is missing, or an empty
        /// string on any failure.
        /// </summary>
        private async Task<string> ShowOutOfProcessFileDialog(string dlgTitle, string path, IntPtr userTokenHandle, WinInterop.SECURITY_ATTRIBUTES sa, bool browseForFolder)
        {
            App app = Application.Current as App;
            WindowInteropHelper wih = new WindowInteropHelper(app.MainWindow);

            WindowsIdentity wi = new WindowsIdentity(userTokenHandle);
            IntPtr SIPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinInterop.STARTUPINFO)));
            // CreatePipe receives this unmanaged copy of sa as its security attributes, so both
            // ends of each pipe start out inheritable.
            Marshal.StructureToPtr(sa, SIPtr, true);
            IntPtr outputReadStream = IntPtr.Zero;
            IntPtr outputWriteStream = IntPtr.Zero;
            IntPtr inputReadStream = IntPtr.Zero;
            IntPtr inputWriteStream = IntPtr.Zero;
            WinInterop.CreatePipe(out outputReadStream, out outputWriteStream, SIPtr, 0);
            // Clearing the inherit flag on the read end keeps it out of the child, so this process
            // is the only reader of the child's output.
            WinInterop.SetHandleInformation(outputReadStream, (uint)WinInterop.HANDLE_FLAGS.INHERIT, 0);
            // The input pipe's write end is likewise made non-inheritable, so the child gets only
            // the read end, as stdin.
            WinInterop.CreatePipe(out inputReadStream, out inputWriteStream, SIPtr, 1024);
            WinInterop.SetHandleInformation(inputWriteStream, (uint)WinInterop.HANDLE_FLAGS.INHERIT, 0);
            WinInterop.STARTUPINFO si = new WinInterop.STARTUPINFO();
            si.cb = (uint)Marshal.SizeOf(si);
            si.dwFlags = 0x1 /* USE SHOW WINDOW */ | 0x100 /* USE STD HANDLES */;
            si.wShowWindow = 5;
            // stdout and stderr share one pipe, so the first line read later may come from either
            // stream.
            si.hStdOutput = outputWriteStream;
            si.hStdError = outputWriteStream;
            si.hStdInput = inputReadStream;
            si.lpDesktop = "winsta0\\default";

            // Example: with path D:\out\a.csv and title Save, the command is the quoted
            // InterviewerFileDialog.exe beside this assembly, then /path "D:\out\a.csv" /title
            // "Save", with /folder appended when browsing for a folder.
            string cmdLine = "\"" + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "InterviewerFileDialog.exe") + "\"" + " /path \"" + path + "\"" + " /title \"" + dlgTitle + "\"";
            if (browseForFolder)
            {
	            cmdLine += " /folder";
            }

			IntPtr lpEnvironment = IntPtr.Zero;
            if (!WinInterop.CreateEnvironmentBlock(out lpEnvironment, userTokenHandle, false))
            {
                // If no environment block can be built, nothing is launched and the windows have
                // not yet been disabled.
                return string.Empty;
            }

            // Disables the application's windows while the child runs; each early return below
            // re-enables them first.
            app.EnableWindows(false);
            WinInterop.PROCESS_INFORMATION pi = new WinInterop.PROCESS_INFORMATION();
            // Unlike the browser launch, this omits CREATE_NO_WINDOW; bInheritHandles true hands
            // the pipe ends set in si to the child.
            if (!WinInterop.CreateProcessAsUser(
                    userTokenHandle,
                    null,
                    cmdLine,
                    ref sa,
                    ref sa,
                    true,
                    WinInterop.ProcessCreationFlags.CREATE_UNICODE_ENVIRONMENT,
                    lpEnvironment,
                    "C:\\\\",
                    ref si,
                    ref pi))
            {
                app.EnableWindows(true);
                return string.Empty;
            }

	        Process _process = null;
	        try
	        {
		        // GetProcessById throws if the child has already exited; the windows are then
		        // re-enabled and the exception propagates.
		        _process = Process.GetProcessById((int)pi.dwProcessId);
	        }
	        catch
	        {
				app.EnableWindows(true);
				throw;
			}

			// Waits until the child's message loop is idle, so its dialog window exists before it
			// is looked up.
			_process.WaitForInputIdle();

			// Setting the main window as owner keeps the dialog above it. If the dialog is not
			// found or the owner cannot be set, the child is killed and an empty string is
			// returned.
			IntPtr openFileDlgHWND = WinInterop.GetProcDialogHwnd(_process.Id);
			if (IntPtr.Zero == openFileDlgHWND || IntPtr.Zero == WinInterop.SetWindowLongPtr(new HandleRef(_process, openFileDlgHWND), WinInterop.GWLP_HWNDPARENT, wih.Handle))
			{
				_process.Kill();
				app.EnableWindows(true);
				return string.Empty;
			}
			WinInterop.SetActiveWindow(openFileDlgHWND);

            // The child holds its own copy of the write end; the parent's copy is closed so the
            // stream ends when the child exits.
            WinInterop.CloseHandle(outputWriteStream);
            // The SafeFileHandle takes ownership of the read end and closes it when disposed.
            var cliOutStream = new Microsoft.Win32.SafeHandles.SafeFileHandle(outputReadStream, true);
            // Output is decoded with the console output encoding unless a byte order mark
            // indicates another one.
            var reader = new StreamReader(new FileStream(cliOutStream, FileAccess.Read, 4096, false), Console.OutputEncoding, true, 4096);

            _process.EnableRaisingEvents = true;
            // Waiting on a pool thread keeps the UI thread responsive while the child runs.
            await Task.Run(() => _process.WaitForExit());

			app.EnableWindows(true);
			// Gives focus back to the main window after the child has gone.
			WinInterop.SetForegroundWindow(wih.Handle);

			try
            {
                // Only the first line of output is used as the chosen path; no output yields an
                // empty string.
                if (reader != null && !reader.EndOfStream && reader.Peek() > -1)
                {
                    string line = reader.ReadLine();

	                if (!string.IsNullOrEmpty(line))
	                {
		                // no extension? add one.
		                string ext = Path.GetExtension(path).ToLower();
		                // Adds the original extension when the result lacks it: with path
		                // report.csv, a returned C:\y\out becomes C:\y\out.csv, and C:\y\OUT.CSV
		                // is left alone. With no extension, ext is empty and EndsWith("") is true,
		                // so folder results stay unchanged.
		                if (!line.EndsWith(ext, StringComparison.CurrentCultureIgnoreCase))
		                {
			                line += ext;
		                }
					}

	                // An empty first line is returned as is.
	                return line;
                }
            }
            catch (ObjectDisposedException) { }

            return string.Empty;
        }

	    /// <summary>
	    /// Chooses the in-process folder browser or save dialog according to the flag.
	    /// </summary>
	    private static string ShowNormalDialog(string dlgTitle, string path, bool browseForFolder)
	    {
			if (browseForFolder)
			{
				return ShowNormalFolderBrowserDlg(dlgTitle, path);
			}

		    return ShowNormalFileSaveDlg(dlgTitle, path);
	    }

	    /// <summary>
	    /// Returns the chosen folder on OK and an empty string for any other result; the title is
	    /// shown as the dialog's description text.
	    /// </summary>
	    private static string ShowNormalFolderBrowserDlg(string dlgTitle, string path)
	    {
		    System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog
		    {
			    ShowNewFolderButton = true,
			    SelectedPath = path,
				Description = dlgTitle
		    };

		    if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
		    {
			    return dlg.SelectedPath;
		    }

		    return string.Empty;
        }

	    /// <summary>
	    /// Runs the save dialog in this process, preset to the existing path, with a one-entry
	    /// filter built from its extension. Returns the chosen name on OK, otherwise an empty
	    /// string.
	    /// </summary>
	    private static string ShowNormalFileSaveDlg(string dlgTitle, string path)
        {
            System.Windows.Forms.SaveFileDialog saveFileDlg = new System.Windows.Forms.SaveFileDialog();
            saveFileDlg.Title = dlgTitle;
            saveFileDlg.FileName = path;
            saveFileDlg.AutoUpgradeEnabled = true;
            saveFileDlg.CheckPathExists = true;
            saveFileDlg.OverwritePrompt = true;

	        // Only the last dotted segment is taken, so a.tar.gz gives .gz; a path with no
	        // extension skips the filter setup entirely.
	        string ext = Path.GetExtension(path).ToLower();
	        if (!string.IsNullOrWhiteSpace(ext))
            {
                string desc;
                switch (ext)
                {
                    case ".wav":
                        desc = "WAVE";
                        break;
                    case ".htm":
                        desc = "HTML";
                        break;
                    case ".csv":
                        desc = "Comma-separated values";
                        break;
                    case ".wma":
                        desc = "Windows Media Audio";
                        break;
                    default:
                        // Unknown extensions are described by their upper-cased text, so .xyz
                        // becomes XYZ.
                        desc = ext.ToUpper().TrimStart('.');
                        break;
                }
                // Example: .wav produces "WAVE file (*.wav)|*.wav", a single filter entry that
                // index 1 selects.
                saveFileDlg.Filter = string.Format("{0} file (*{1})|*{2}", desc, ext, ext);

                saveFileDlg.FilterIndex = 1;
                saveFileDlg.SupportMultiDottedExtensions = true;
		        saveFileDlg.AddExtension = true;
				// With AddExtension and DefaultExt set, the dialog appends this extension to a
				// name typed without one.
				saveFileDlg.DefaultExt = ext;
            }

            if (saveFileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return saveFileDlg.FileName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Displays the authentication code dialog.
        /// </summary>
        public void ShowAuthenticationCodeDialog()
        {
            // Resolves its view model from the static container; the dialog's result is ignored.
            AuthenticationCodeDialog dlg = new AuthenticationCodeDialog { Owner = Application.Current.MainWindow, DataContext = unityContainer.Resolve<ViewModel.AuthenticationCodeDialogVM>() };

            dlg.ShowDialog();
        }

        /// <summary>
        /// Displays the import format selector dialog.
        /// </summary>
        /// <returns></returns>
        public bool? ShowImportDialog(ViewModel.ImportDialogVM vm)
        {
            ImportDialog dlg = new ImportDialog
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow
            };

            // A null or false result both map to false, so this never returns null despite its
            // return type.
            bool? Result = dlg.ShowDialog();
            if (Result.HasValue && Result.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Displays the user selection dialog.
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public bool? ShowUserSelectionDialog(ViewModel.UserSelectionDialogVM vm)
        {
            UserSelectionDialog dlg = new UserSelectionDialog
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow
            };

            // Null and false both become false here too.
            bool? Result = dlg.ShowDialog();
            if (Result.HasValue && Result.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Displays the multiselect dialog for a 3-state checklist.
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public bool? ShowMultiselectThreeStateDialog(ViewModel.UserMultiselectDialogVM vm)
        {
            MultiselectThreeStateDialog dlg = new MultiselectThreeStateDialog
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow
            };

            bool? Result = dlg.ShowDialog();
            if (Result.HasValue && Result.Value)
            {
                return true;
            }

            return false;
        }

        #region Dialogs

        /// <summary>
        /// Displays the AuditLogEntry data in a modal dialog
        /// </summary>
        public bool? ShowAuditLogDialog(ViewModel.AuditLogViewModel vm)
        {
            // Gives the view model this service so it can open further dialogs. modalDialog holds
            // the window only while ShowDialog blocks, and true is returned whatever the outcome.
            vm.DialogService = this;
            AuditLogWindow dlg = new AuditLogWindow(vm);
            dlg.DataContext = vm;
            dlg.Owner = Application.Current.MainWindow;
            modalDialog = dlg;
            dlg.ShowDialog();
            modalDialog = null;
            return true;
        }

        /// <summary>
        /// Displays the stop and assign dialog. 
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public bool ShowStopAndAssignDialog(ViewModel.StopAndAssignDialogVM vm)
        {
            StopAndAssignDialog dlg = new StopAndAssignDialog
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow
            };

            bool? Result = dlg.ShowDialog();
            if (Result.HasValue && Result.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Displays the specified modal dialog via ShowDialog and wires in the specified VM as the DataContext of the window.
        /// </summary>
        /// <param name="dlg"></param>
        /// <param name="vm"></param>
        /// <returns></returns>
        public bool ShowModalDialog(Window dlg, object vm)
        {
            // The caller supplies the window; its DataContext and Owner are overwritten before it
            // is shown, and a null result counts as false.
            dlg.DataContext = vm;
            dlg.Owner = Application.Current.MainWindow;
            bool? Result = dlg.ShowDialog();
            if (Result.HasValue && Result.Value)
            {
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Holds the audit log window during its ShowDialog call and is cleared afterwards.
        /// </summary>
        Window modalDialog = null;

        /// <summary>
        /// Cancels the <see cref="modalDialog"/>
        /// </summary>
        public void CancelModalDialog()
        {
            CloseModalWindows();
        }

        /// <summary>
        /// When the main window is blocked, meaning its interaction state is not
        /// ReadyForUserInteraction, each direct child window that is itself ready for input is
        /// closed through UI Automation. It returns early if the process has no main window handle
        /// or the window exposes no WindowPattern.
        /// </summary>
        public void CloseModalWindows()
        {
            IntPtr ptr = Process.GetCurrentProcess().MainWindowHandle;
            if (ptr == IntPtr.Zero)
            {
                return;
            }

            AutomationElement myWindow = AutomationElement.FromHandle(ptr);
            if (myWindow == null)
            {
                return;
            }

            object objPattern;
            if (!myWindow.TryGetCurrentPattern(WindowPattern.Pattern, out objPattern))
            {
                return;
            }

            if (((WindowPattern)objPattern).Current.WindowInteractionState != WindowInteractionState.ReadyForUserInteraction)
            {
                // Searches only one level below the main window, and only elements whose control
                // type is Window.
                AutomationElementCollection collection = myWindow.FindAll(TreeScope.Children, new System.Windows.Automation.PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));
                foreach (AutomationElement modalWindow in collection)
                {
                    if (modalWindow.TryGetCurrentPattern(WindowPattern.Pattern, out objPattern))
                    {
                        WindowPattern windowPattern = (WindowPattern)objPattern;
                        if (windowPattern.Current.WindowInteractionState == WindowInteractionState.ReadyForUserInteraction)
                        {
                            windowPattern.Close();
                        }
                    }
                }
            }
        }
    }
}
