using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNet.SignalR.Client.Http;

namespace CalneVo.Interview.SignalRUtils
{
    /// <summary>
    /// A custom http client (for SignalR) to ignore self signed certificates
    /// for the purposes of testing
    /// </summary>
    public class IgnoreUntrustedRootHttpClient : DefaultHttpClient
    {
        /// <summary>
        /// Accepts a certificate only when an untrusted root is the sole reported problem; a
        /// non-null chain with no status entries also passes.
        /// </summary>
        private readonly RemoteCertificateValidationCallback _serverCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
        {
            // any problem other than the chain (e.g. a host name mismatch) still fails
            if ((sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None || chain == null)
            {
                return false;
            }
            //return false on failure - here, we only want to ignore scenarios where the
            // certificate is untrusted
            if (chain.ChainStatus.Any(status => status.Status != X509ChainStatusFlags.UntrustedRoot))
            {
                return false;
            }
            return true;
        };

        protected override HttpMessageHandler CreateHandler()
        {
            var msgHandler = base.CreateHandler() as WebRequestHandler;
            // Always set, so this client never uses the handler's default validation.
            msgHandler.ServerCertificateValidationCallback = _serverCertificateValidationCallback;
            return msgHandler;
        }
    }
}
