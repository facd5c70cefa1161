using System.Net;
using System.Net.Http;
using System.Reflection;

namespace CalneVo.Interview.Services
{
    public static class HttpClientHandlerExtensions
    {
        private static FieldInfo PreAuthenticateFieldInfo = typeof(HttpClientHandler)
            .GetField("_preAuthenticate", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo CredentialsFieldInfo = typeof(HttpClientHandler)
            .GetField("_credentials", BindingFlags.NonPublic | BindingFlags.Instance);

        public static void SetCredentials(this HttpClientHandler handler, NetworkCredential value)
        {
            if (null == CredentialsFieldInfo)
            {
                CredentialsFieldInfo = typeof(HttpClientHandler).GetField(
                       "credentials", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            CredentialsFieldInfo.SetValue(handler, value);
        }

        public static void SetPreAuthenticate(this HttpClientHandler handler, bool value)
        {
            if (null == PreAuthenticateFieldInfo)
            {
                PreAuthenticateFieldInfo = typeof(HttpClientHandler).GetField(
                       "preAuthenticate", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            PreAuthenticateFieldInfo.SetValue(handler, value);
        }
    }
}
