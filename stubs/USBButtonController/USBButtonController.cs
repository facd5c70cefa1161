// Plain stand-in for the USB wall button controller's device library (a HID device with a lamp per
// room; the library is not in the code), compiled into the client (008). No controller is ever
// found here: creating one throws ControllerNotFoundException, which the client reports and carries
// on without the button; so no device notifications are asked for and no message is a controller's
// arrival or removal.
using System;

namespace CalneVo.USBButtonController
{
    public sealed class USBButtonController : IDisposable
    {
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

        /// <summary>True for the message that tells a controller was plugged in: none is, here.</summary>
        public static bool DeviceArrived(int msg, IntPtr wParam, IntPtr lParam)
        {
            return false;
        }

        /// <summary>True for the message that tells this controller was removed: none is, here.</summary>
        public bool DeviceRemoveComplete(int msg, IntPtr wParam, IntPtr lParam)
        {
            return false;
        }

        /// <summary>The real library asks Windows for the controller's device messages; there is no controller to hear of here.</summary>
        public static void RegisterForDeviceNotifications(IntPtr hWnd, ref IntPtr notificationHandle, int flags)
        {
        }
    }
}
