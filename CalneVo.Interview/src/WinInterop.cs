/*
 * Declares the Win32 functions the client calls, together with the constants, enums and structs
 * passed to them. It also adds two managed helpers. SetWindowLongPtr picks the 64-bit or 32-bit
 * export by pointer size. GetProcDialogHwnd walks the top-level windows to find a process's
 * visible standard dialog. Handles returned as IntPtr are closed with CloseHandle, and the session
 * array from WTSEnumerateSessions is released with WTSFreeMemory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CalneVo.Interview
{
    /// <summary>
    /// Win32 calls the client makes: processes started as the logged-on user, pipes, window
    /// ownership and volume information.
    /// </summary>
    public static class WinInterop
    {
        /// <summary>
        /// Used as the index in SetWindowLongPtr, it sets a top-level window's owner rather than
        /// its parent.
        /// </summary>
        public const int GWLP_HWNDPARENT = -8;
        /// <summary>
        /// CreateFile needs this flag to open a handle to a directory, such as a volume root passed
        /// to GetVolumeInformationByHandleW.
        /// </summary>
        public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        [Flags]
        public enum ProcessCreationFlags : uint
        {
            /// <summary>
            /// The flags combine with bitwise OR; CREATE_UNICODE_ENVIRONMENT is required when the
            /// environment block comes from CreateEnvironmentBlock, which builds a Unicode block.
            /// </summary>
            CREATE_NO_WINDOW = 0x08000000,
            CREATE_UNICODE_ENVIRONMENT = 0x00000400,
        }

        [Flags]
        public enum HANDLE_FLAGS : uint
        {
            /// <summary>
            /// Passed to SetHandleInformation as both mask and flags to make a handle inheritable,
            /// or as the mask alone with zero flags to stop inheritance.
            /// </summary>
            INHERIT = 1,
        }

        /// <summary>
        /// Numbered from 0 in declaration order, which matches the Win32 values.
        /// </summary>
        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation,
        }

        public enum TOKEN_TYPE
        {
            /// <summary>
            /// Starts at 1, so TokenImpersonation is 2; CreateProcessAsUser needs a primary token.
            /// </summary>
            TokenPrimary = 1,
            TokenImpersonation,
        }

        /// <summary>
        /// Numbered from 0, so WTSActive is 0 and WTSInit is 9, in the Win32 order.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of this struct before it is passed.
            /// </summary>
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            /// <summary>
            /// Marshals as a 4-byte Win32 BOOL.
            /// </summary>
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            /// <summary>
            /// Must hold Marshal.SizeOf of this struct, or CreateProcessAsUser rejects it.
            /// </summary>
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            /// <summary>
            /// Must stay zero, and lpReserved2 must stay IntPtr.Zero.
            /// </summary>
            public short cbReserved2;
            public IntPtr lpReserved2;
            /// <summary>
            /// The three standard handles are used only when dwFlags includes STARTF_USESTDHANDLES
            /// and the handles are inherited.
            /// </summary>
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            /// <summary>
            /// Both the process handle and the thread handle filled in here must be closed with
            /// CloseHandle.
            /// </summary>
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTS_SESSION_INFO
        {
            public int SessionID;
            /// <summary>
            /// The native struct holds a pointer to a Unicode string, which the marshaler copies
            /// into a managed string.
            /// </summary>
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
            ProcessCreationFlags dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, TokenAccessLevels dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL ImpersonationLevel,
            TOKEN_TYPE TokenType, out IntPtr phNewToken);

        /// <summary>
        /// Returns nonzero on success and writes an array of pCount WTS_SESSION_INFO entries at
        /// ppSessionInfo.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version,
            ref IntPtr ppSessionInfo, ref int pCount);

        /// <summary>
        /// Succeeds only for a caller running as LocalSystem, which holds the
        /// act-as-part-of-the-operating-system privilege.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// An nSize of 0 asks for the system's default buffer size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreatePipe(out IntPtr hReadPipe, out IntPtr hWritePipe, IntPtr lpPipeAttributes, uint nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetHandleInformation(IntPtr hObject, uint dwMask, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetVolumeInformationByHandleW(SafeFileHandle hFile, StringBuilder lpVolumeNameBuffer,
            uint nVolumeNameSize, ref uint lpVolumeSerialNumber, ref uint lpMaximumComponentLength,
            ref uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, uint nFileSystemNameSize);

        [DllImport("user32.dll")]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong32(HandleRef hWnd, int nIndex, int dwNewLong);

        /// <summary>Sets a window value; returns the previous one (zero on failure).</summary>
        public static IntPtr SetWindowLongPtr(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            // IntPtr.Size is 8 in a 64-bit process. Only 64-bit user32 exports SetWindowLongPtr;
            // the 32-bit one has just SetWindowLong.
            if (IntPtr.Size == 8)
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            // In a 32-bit process pointers fit in 32 bits, so ToInt32 does not overflow here.
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// The callback returns true to continue the enumeration and false to stop it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// The visible top-level dialog window (class "#32770") of the process, or zero.
        /// </summary>
        public static IntPtr GetProcDialogHwnd(int processId)
        {
            // The lambda captures this variable and sets it from inside the callback.
            IntPtr found = IntPtr.Zero;
            // One buffer is reused for every window; GetClassName overwrites it and adds a
            // terminating null.
            var className = new StringBuilder(256);
            // EnumWindows calls the callback synchronously, so the delegate stays referenced for
            // as long as it is needed.
            EnumWindows((hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                // Windows owned by other processes, and hidden windows, are skipped and the
                // enumeration continues.
                if (pid != (uint)processId || !IsWindowVisible(hWnd))
                    return true;
                GetClassName(hWnd, className, className.Capacity);
                if (className.ToString() != "#32770")
                    return true;
                found = hWnd;
                // The first matching window wins, and returning false ends the enumeration.
                return false;
            }, IntPtr.Zero);
            // Still IntPtr.Zero when no visible window of that class belongs to the process.
            return found;
        }
    }
}
