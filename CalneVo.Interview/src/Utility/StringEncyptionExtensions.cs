/*
 * Extension methods that round-trip a string through StringEncryptor, wrapping it as a
 * SecureString before encryption and unwrapping it after decryption.
 */
namespace CalneVo.Interview.Utility
{
    public static class StringEncyptionExtensions
    {

        public static string Encrypt(this string str)
        {
            return StringEncryptor.EncryptString(StringEncryptor.ToSecureString(str));
        }

        public static string Decrypt(this string str)
        {
            return StringEncryptor.ToInsecureString(StringEncryptor.DecryptString(str));
        }
    }
}
