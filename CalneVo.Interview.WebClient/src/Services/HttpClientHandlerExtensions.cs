/*
 * Sets the credentials and pre-authenticate flag on an HttpClientHandler by writing its private
 * fields through reflection. The underscore-named fields are looked up once, when the class is
 * first used, and cached in static fields that every handler shares. If a "_delegatingHandler"
 * field exists and holds an object, values are written to that object instead of the handler. If
 * an underscore field is missing, each setter looks up the name without the underscore on the
 * first call and reuses it afterwards.
 */
using System;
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
        // Mono keeps these settings on the handler that its HttpClientHandler delegates to; .NET
        // Framework keeps them on HttpClientHandler itself.
        private static FieldInfo MonoDelegatingHandlerFieldInfo = typeof(HttpClientHandler)
            .GetField("_delegatingHandler", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Falls back to the handler itself when there is no delegating-handler field or it holds
        /// null.
        /// </summary>
        private static object FieldOwner(HttpClientHandler handler) => MonoDelegatingHandlerFieldInfo?.GetValue(handler) ?? handler;
        private static Type FieldOwnerType(HttpClientHandler handler) => MonoDelegatingHandlerFieldInfo?.GetValue(handler)?.GetType() ?? typeof(HttpClientHandler);

        public static void SetCredentials(this HttpClientHandler handler, NetworkCredential value)
        {
            if (null == CredentialsFieldInfo)
            {
                // This lookup uses the type of the first handler passed in, and later calls reuse
                // it for every handler.
                CredentialsFieldInfo = FieldOwnerType(handler).GetField(
                       "credentials", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            CredentialsFieldInfo.SetValue(FieldOwner(handler), value);
        }

        public static void SetPreAuthenticate(this HttpClientHandler handler, bool value)
        {
            if (null == PreAuthenticateFieldInfo)
            {
                PreAuthenticateFieldInfo = FieldOwnerType(handler).GetField(
                       "preAuthenticate", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            PreAuthenticateFieldInfo.SetValue(FieldOwner(handler), value);
        }
    }
}
