using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNet.SignalR.Client.Http;

namespace CalneVo.Interview.SignalRUtils
{
    /// <summary>
    /// A custom http client to provide custom SSL certificate validation
    /// See http://www.asp.net/signalr/overview/signalr-clients/netnet-client/connections-in-the-signalr-net-client
    /// for a description of validation callbacks
    /// </summary>
    public class CustomCertValidationHttpClient : DefaultHttpClient
    {

        /// <summary>
        /// Holds null when the constructor is given null; CreateHandler then returns the handler
        /// with no callback of its own.
        /// </summary>
        readonly RemoteCertificateValidationCallback _serverCertificateValidationCallback;

        public CustomCertValidationHttpClient(RemoteCertificateValidationCallback serverCertificateValidationCallback)
        {
            _serverCertificateValidationCallback = serverCertificateValidationCallback;
        }

        /// <summary>
        /// Every handler this client builds receives the same callback instance passed to the
        /// constructor.
        /// </summary>
        protected override HttpMessageHandler CreateHandler()
        {
            var msgHandler = base.CreateHandler() as WebRequestHandler;
            // its assumed that we'd only create this if need had one defined earlier, but,
            // lets be defensive anyway
            if (_serverCertificateValidationCallback != null)
            {
                msgHandler.ServerCertificateValidationCallback = _serverCertificateValidationCallback;
            }
            return msgHandler;
        }
    }
}
