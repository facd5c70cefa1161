using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace CalneVo.Interview
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Forms;

    /// <summary>
    /// An extension methods class to make a window go fullscreen (simulated).
    /// </summary>
    public static class FullScreenHelper
    {
        /// <summary>
        /// Makes the window maximized, hides the border, and in general
        /// makes it look fullscreen on the monitor on which the window resides.
        /// </summary>
        /// <example>
        /// <code>
        /// YourWindow window;
        /// // Makes the window go fullscreen (simulated), auto-detect monitor
        /// window.GoFullscreen();
        /// // Get back to normal size, show border
        /// FullScreenHelper.RestoreWindow(window);
        /// </code>
        /// </example>
        /// <param name="window">The window to make fullscreen (simulated).</param>
        public static void GoFullscreen(this Window window)
        {
            // Hide the border and make resizeable false.
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;

            // Resolve the monitor of the window. If the window
            // does not reside on any monitor, use the nearest monitor.
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
            // MONITOR_DEFAULTTONEAREST makes sure a monitor handle comes back even when the window
            // is off every screen.
            IntPtr windowMonitor = NativeMethods.MonitorFromWindow(windowInteropHelper.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);

            NativeMethods.MONITORINFOEX monitorInfo = new NativeMethods.MONITORINFOEX();
            // cbSize must be set before GetMonitorInfo, which uses it to decide how much of the
            // structure to fill.
            monitorInfo.cbSize = Marshal.SizeOf(monitorInfo);
            NativeMethods.GetMonitorInfo(new HandleRef(window, windowMonitor), monitorInfo);

            // Get WPF visual from device coordinates.
            HwndSource hWnd = HwndSource.FromHwnd(windowInteropHelper.Handle);
            // Before the window has an HWND source there is nothing to convert with, so the window
            // keeps the border changes but is not maximised.
            if (hWnd == null)
            {
                return;
            }
            if (hWnd.CompositionTarget == null)
            {
                return;
            }

            // rcWork is in device pixels, while MaxWidth/MaxHeight are in WPF units; at 150%
            // scaling a 1920x1040 work area becomes 1280x693.33.
            Matrix matrix = hWnd.CompositionTarget.TransformFromDevice;
            NativeMethods.RECT workArea = monitorInfo.rcWork;

            Point wpfSize = matrix.Transform(new Point(workArea.Right - workArea.Left, workArea.Bottom - workArea.Top));
            // Capping the size to the work area keeps the maximised borderless window from
            // covering the taskbar.
            window.MaxWidth = wpfSize.X;
            window.MaxHeight = wpfSize.Y;
            window.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Restores the window to normal mode, that is, shows the
        /// borders, makes it resizeable etc.
        /// </summary>
        /// <param name="window">The window to make go get out of fullscreen.</param>
        public static void RestoreWindow(Window window)
        {
            window.WindowState = WindowState.Normal;
            window.WindowStyle = WindowStyle.SingleBorderWindow;
            window.ResizeMode = ResizeMode.CanResize;
        }

        /// <summary>
        /// Move a window to the "other" monitor that is not showing the window
        /// </summary>
        /// <param name="window">The window whose monitor we need to change</param>
        public static void MoveWindowToSecondaryMonitor(Window window)
        {
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
            IntPtr monitor = NativeMethods.MonitorFromWindow(windowInteropHelper.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);

            NativeMethods.MONITORINFOEX monitorInfo = new NativeMethods.MONITORINFOEX();
            monitorInfo.cbSize = Marshal.SizeOf(monitorInfo);
            NativeMethods.GetMonitorInfo(new HandleRef(window, monitor), monitorInfo);

            // Only acts when the window is on the primary monitor; on any other monitor the window
            // stays where it is.
            if (NativeMethods.MONITORINFOF_PRIMARY == monitorInfo.dwFlags)
            {
                // Returning false stops enumeration at the first non-primary monitor, which then
                // receives the window's top-left corner.
                MonitorEnumProc callback = (IntPtr hDesktop, IntPtr hdc, ref Rect pRect, int dwData) =>
                 {
                     NativeMethods.GetMonitorInfo(new HandleRef(window, hDesktop), monitorInfo);
                     if (NativeMethods.MONITORINFOF_PRIMARY != monitorInfo.dwFlags)
                     {
                         // These are raw device pixels assigned to WPF units, so on a scaled
                         // display the position can differ from the monitor's corner.
                         window.Left = monitorInfo.rcWork.Left;
                         window.Top = monitorInfo.rcWork.Top;
                         return false;
                     }
                     else
                     {
                         return true;
                     }
                 };
                NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, 0);
            }
        }

        private delegate bool MonitorEnumProc(IntPtr hDesktop, IntPtr hdc, ref Rect pRect, int dwData);

        private static class NativeMethods
        {
            internal const int MONITOR_DEFAULTTONEAREST = 0x00000002;
            internal const int MONITOR_DEFAULTTOPRIMARY = 0x00000001;
            internal const int MONITORINFOF_PRIMARY = 0x00000001;

            [DllImport("user32")]
            internal static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lpRect, MonitorEnumProc callback, int dwData);

            // See http://msdn.microsoft.com/en-us/library/dd145062(VS.85).aspx
            // And http://msdn.microsoft.com/en-us/library/dd145061.aspx
            [DllImport("user32.dll")]
            internal static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

            // See http://msdn.microsoft.com/en-us/library/dd145065.aspx
            [DllImport("user32.dll")]
            internal static extern bool GetMonitorInfo(HandleRef hmonitor, [In, Out] MONITORINFOEX monitorInfo);

            // See http://msdn.microsoft.com/en-us/library/dd162897(VS.85).aspx
            // The WPF's Rect works fine, but it requires references to WindowsBase,
            // and it's in the System.Windows namespace 
            // (for a Win32 API, it sounds too specialized!).
            internal struct RECT
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }

            // See http://msdn.microsoft.com/en-us/library/dd145067.aspx
            [StructLayout(LayoutKind.Sequential)]
            internal class MONITORINFOEX
            {
                /// <summary>
                /// Layout must match the native MONITORINFOEX: szDevice is a fixed 32-character
                /// buffer placed after dwFlags.
                /// </summary>
                public int cbSize;
                public RECT rcMonitor;
                public RECT rcWork;
                public int dwFlags;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public char[] szDevice;
            }
        }
    }
}
