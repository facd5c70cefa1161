/*
 * Round-trips a secret through DPAPI. EncryptString turns the SecureString into UTF-16 bytes,
 * protects them for the current Windows user, and returns them as base 64. DecryptString reverses
 * those steps, so decrypting needs the same Windows user account.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace CalneVo.Interview.Utility
{
    /// <summary>
    /// Encrypts a string for the current Windows user (DPAPI) as base 64, and converts between
    /// plain and secure strings.
    /// </summary>
    public static class StringEncryptor
    {
        public static string EncryptString(SecureString input)
        {
            // Both directions use Encoding.Unicode and pass no extra entropy; changing either on
            // one side only would make earlier ciphertext unreadable.
            byte[] encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), null,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static SecureString DecryptString(string encryptedData)
        {
            // FromBase64String throws FormatException on malformed text, and Unprotect throws
            // CryptographicException for damaged data or data protected by another user.
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null,
                DataProtectionScope.CurrentUser);
            return ToSecureString(Encoding.Unicode.GetString(decrypted));
        }

        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input)
                secure.AppendChar(c);
            // Made read-only so that holders of the returned SecureString cannot change it.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // Overwrites the unmanaged copy with zeros before freeing it, even when the
                // conversion throws; the managed string already returned is not cleared.
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
