/*
 * Parses email text with MailAddress and returns only its user@host form, dropping any display
 * name.
 */
using System.Net.Mail;

namespace CalneVo.Interview.Utility
{
    public class ValidationHelper
    {
        public static string ToValidEmail(string strEmail)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(strEmail);
                return addr.User + "@" + addr.Host;
            }
            catch { }
            // Any parse failure, including null or malformed input, is caught and turned into an
            // empty string.
            return "";
        }
    }
}
