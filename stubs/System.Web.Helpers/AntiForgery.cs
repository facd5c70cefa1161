// Stand-in for AntiForgery in System.Web.Helpers (ASP.NET Web Pages), which Mono does not ship and
// no registry serves without packages that are not served either. A cookie token is a random
// value; its form token is an HMAC, under a key made when the application starts, of the cookie
// token and the signed-in user's name. Validate accepts a pair only if the form token was made for
// that cookie token and the current user.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace System.Web.Helpers
{
    public class HttpAntiForgeryException : HttpException
    {
        public HttpAntiForgeryException(string message) : base(message)
        {
        }
    }

    public static class AntiForgery
    {
        private static readonly byte[] key = NewBytes(32);

        public static void GetTokens(string oldCookieToken, out string newCookieToken, out string formToken)
        {
            string cookie = string.IsNullOrEmpty(oldCookieToken) ? Convert.ToBase64String(NewBytes(16)) : oldCookieToken;
            newCookieToken = string.IsNullOrEmpty(oldCookieToken) ? cookie : null;
            formToken = FormToken(cookie, CurrentUser());
        }

        public static void Validate(string cookieToken, string formToken)
        {
            if (string.IsNullOrEmpty(cookieToken) || string.IsNullOrEmpty(formToken))
                throw new HttpAntiForgeryException("The anti-forgery tokens are missing.");
            if (!FixedTimeEquals(FormToken(cookieToken, CurrentUser()), formToken))
                throw new HttpAntiForgeryException("The anti-forgery token does not match the cookie token and the current user.");
        }

        private static string CurrentUser()
        {
            var user = HttpContext.Current?.User;
            return user?.Identity?.IsAuthenticated == true ? user.Identity.Name : "";
        }

        private static string FormToken(string cookieToken, string userName)
        {
            using (var hmac = new HMACSHA256(key))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(cookieToken + "\n" + userName)));
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length)
                return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] NewBytes(int n)
        {
            var bytes = new byte[n];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }
    }
}
