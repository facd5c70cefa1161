// Stand-in for IIS's Windows authentication, a sign-in service that cannot be had here. A request
// signs in with HTTP Basic and a local account of this machine: the password is checked against
// the account's hash in /etc/shadow (crypt(3)), and the request's user becomes that account's
// WindowsPrincipal, as Windows authentication would set it. The credentials are then taken off
// the request, as the host consumes them. A 401 answer challenges for Basic credentials.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace LocalAccountAuthentication
{
    public class BasicAuthenticationModule : IHttpModule
    {
        public const string Realm = "CalneVo Interviewer";

        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += (s, e) => Authenticate(((HttpApplication)s).Context);
            context.EndRequest += (s, e) => Challenge(((HttpApplication)s).Context);
        }

        private static void Authenticate(HttpContext context)
        {
            string header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return;
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return;
            }
            int colon = decoded.IndexOf(':');
            if (colon < 0)
                return;
            string user = decoded.Substring(0, colon);
            string password = decoded.Substring(colon + 1);
            if (user.Contains('\\'))
            {
                string domain = user.Substring(0, user.IndexOf('\\'));
                if (domain != "." && !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return;
                user = user.Substring(user.IndexOf('\\') + 1);
            }
            if (!CheckPassword(user, password))
                return;

            var token = new WindowsIdentity(user).Token;
            context.User = new WindowsPrincipal(new WindowsIdentity(token, "Basic", WindowsAccountType.Normal, true));
            RemoveHeader(context.Request.Headers, "Authorization");
        }

        private static void Challenge(HttpContext context)
        {
            if (context.Response.StatusCode == 401)
                context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"" + Realm + "\"");
        }

        /// <summary>Checks the password against the account's hash in /etc/shadow.</summary>
        public static bool CheckPassword(string user, string password)
        {
            string hash;
            try
            {
                hash = File.ReadLines("/etc/shadow").Select(l => l.Split(':'))
                    .Where(f => f.Length > 1 && f[0] == user).Select(f => f[1]).FirstOrDefault();
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            if (string.IsNullOrEmpty(hash) || hash[0] == '!' || hash[0] == '*')
                return false;
            IntPtr result = crypt(password, hash);
            return result != IntPtr.Zero && Marshal.PtrToStringAnsi(result) == hash;
        }

        [DllImport("libcrypt.so.1", SetLastError = true)]
        private static extern IntPtr crypt(string key, string salt);

        /// <summary>Mono keeps the request headers read-only; the collection is opened to take one out.</summary>
        private static void RemoveHeader(NameValueCollection headers, string name)
        {
            var readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            bool was = (bool)readOnly.GetValue(headers);
            readOnly.SetValue(headers, false);
            headers.Remove(name);
            readOnly.SetValue(headers, was);
        }

        public void Dispose()
        {
        }
    }
}
