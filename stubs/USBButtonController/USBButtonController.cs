// Plain stand-in for the USB wall button controller (a HID device with a lamp per room; its
// driver library is not in the code). Device arrival and removal are recognised from the
// window's WM_DEVICECHANGE messages, but no controller is ever found here: creating one throws
// ControllerNotFoundException, which the client reports and carries on without the button.
using System;
using System.Runtime.InteropServices;

namespace CalneVo.USBButtonController
{
    public sealed class USBButtonController : IDisposable
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private static readonly Guid HidInterfaceClass = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        public enum RoomID : byte
        {
            All = 0,
            One = 1,
            Two = 2,
        }

        public class ControllerNotFoundException : Exception
        {
            public ControllerNotFoundException() : base("No USB button controller is connected.") { }
        }

        public USBButtonController()
        {
            throw new ControllerNotFoundException();
        }

        /// <summary>Lamp timing: on and off time in steps; 0/0 is off, 255/0 steady on.</summary>
        public void SetLEDTimeConstants(RoomID room, byte onTime, byte offTime) { }

        /// <summary>Puts every lamp out.</summary>
        public void Reset() { }

        public void Dispose() { }

        /// <summary>True for the message that tells a device was plugged in.</summary>
        public static bool DeviceArrived(int msg, IntPtr wParam, IntPtr lParam)
        {
            return msg == WM_DEVICECHANGE && wParam.ToInt64() == DBT_DEVICEARRIVAL;
        }

        /// <summary>True for the message that tells a device was removed.</summary>
        public bool DeviceRemoveComplete(int msg, IntPtr wParam, IntPtr lParam)
        {
            return msg == WM_DEVICECHANGE && wParam.ToInt64() == DBT_DEVICEREMOVECOMPLETE;
        }

        /// <summary>Asks Windows to send the window device messages for HID devices.</summary>
        public static void RegisterForDeviceNotifications(IntPtr hWnd, ref IntPtr notificationHandle, int flags)
        {
            var filter = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = HidInterfaceClass,
            };
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                notificationHandle = RegisterDeviceNotification(hWnd, buffer, flags);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);
    }
}
