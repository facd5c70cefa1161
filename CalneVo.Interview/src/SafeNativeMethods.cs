using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalneVo.Interview
{
    /// <summary>
    /// Windows logon: checks a user name and password and returns the user's token.
    /// </summary>
    internal static class SafeNativeMethods
    {
        public enum LogonType : uint
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK = 3,
        }

        public enum LogonProvider : uint
        {
            LOGON32_PROVIDER_DEFAULT = 0,
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            uint dwLogonType, uint dwLogonProvider, out SafeAccessTokenHandle phToken);
    }
}
