using System.Security.Principal;

namespace CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers
{
    /// <summary>
    /// Looks up the security identifier of a Windows account, as the stream buffer source takes
    /// it (binary SID).
    /// </summary>
    public static class clsLookupAccountName
    {
        public static void LookupAccountName(string accountName, out byte[] sid)
        {
            var identifier = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            sid = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(sid, 0);
        }
    }
}
