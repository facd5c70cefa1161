using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace CalneVo.Interview.Utility
{
    /// <summary>
    /// Identifies this machine by the MAC address of its network adapters; the address string is
    /// the device ID written into authentication codes.
    /// </summary>
    public static class MachineInfo
    {
        /// <summary>
        /// The MAC address (12 hex digits) of the first adapter that has a 6-byte one, preferring
        /// adapters that are up; empty when there is none.
        /// </summary>
        public static string GetMACAddressString()
        {
            var address = GetMACAddresses()
                .OrderBy(a => a.Item1.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                .Select(a => a.Item2)
                .FirstOrDefault();
            return address ?? string.Empty;
        }

        /// <summary>True when one of this machine's adapters has that MAC address.</summary>
        public static bool HasMACAddress(string macAddress)
        {
            string wanted = Normalize(macAddress);
            return GetMACAddresses().Any(a => a.Item2 == wanted);
        }

        private static System.Collections.Generic.IEnumerable<Tuple<NetworkInterface, string>> GetMACAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => Tuple.Create(n, n.GetPhysicalAddress().GetAddressBytes()))
                .Where(t => t.Item2.Length == 6 && t.Item2.Any(b => b != 0))
                .Select(t => Tuple.Create(t.Item1, BitConverter.ToString(t.Item2).Replace("-", "")));
        }

        private static string Normalize(string macAddress)
        {
            return (macAddress ?? string.Empty).Replace("-", "").Replace(":", "").ToUpperInvariant();
        }
    }
}
