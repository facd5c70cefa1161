/*
 * Sends JSON requests to a versioned REST API and logs each exchange. LoggingWebRequestHandler
 * sits under both HttpClient instances. It tags each request with a fresh id and logs the method,
 * the path after "api/v1/" and the bodies, before and after the send. InterviewerWebServiceClient
 * owns one such handler, shared by a client with a five-minute timeout and an upload client with
 * no timeout. Every call prefixes relative routes, checks the status with
 * EnsureSuccessStatusCodeEx and copies any RequestVerificationToken response header into both
 * clients' defaults, so later requests carry it. Only then does it read the body. The typed
 * methods map recordings, bookmarks, exports, logins and users onto fixed routes.
 */
using ErrorLog;
using Security.Cryptography;
using Security.Cryptography.X509Certificates;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.WebClient.Exceptions;
using CalneVo.Interview.WebClient.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.Services
{
    /// <summary>
    /// Wraps the send in logging, writing Information lines for request and status and Verbose
    /// lines with bodies, all under the "Traffic" category.
    /// </summary>
    internal class LoggingWebRequestHandler : WebRequestHandler
    {
        /// <summary>
        /// May be null; Log then drops every message.
        /// </summary>
        private ErrorLogger logger;
        private const string logCategoryTraffic = "Traffic";

        public LoggingWebRequestHandler(ErrorLogger logger)
        {
            this.logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The same id goes into the outgoing header and both log entries, so a request and its
            // response can be matched in the log.
            var requestId = Guid.NewGuid().ToString();
            request.Headers.Add("Request-Id", requestId);
            var endpoint = Regex.Replace(request.RequestUri.AbsoluteUri, @"^.*\/api\/v1\/", "");
            await LogRequest(requestId, endpoint, request).ConfigureAwait(false);

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // Runs only when base.SendAsync returns; a send that throws leaves the request logged
            // without any response entry.
            await LogResponse(requestId, endpoint, request, response, cancellationToken).ConfigureAwait(false);
            return response;
        }

        private void Log(System.Diagnostics.TraceEventType level, string message)
        {
            logger?.Write(logCategoryTraffic, level, message);
        }

        /// <summary>
        /// Null content yields an empty string. Otherwise the whole body is read into memory and
        /// decoded as UTF-8, and text over 32000 characters is cut to 32000 plus "...".
        /// </summary>
        async private Task<string> ContentToString(HttpContent content)
        {
            if (content == null)
                return "";
            var buffer = await content.ReadAsByteArrayAsync();
            var text = System.Text.Encoding.UTF8.GetString(buffer);
            if (text.Length > 32000)
                text = text.Substring(0, 32000) + "...";
            return text;
        }

        /// <summary>
        /// The summary line goes out at Information and the body at Verbose, so a log filtered to
        /// Information shows traffic without payloads.
        /// </summary>
        async private Task LogRequest(String corrId, string endpoint, HttpRequestMessage request)
        {
            Log(System.Diagnostics.TraceEventType.Information, string.Format("REQ : {0} {1}", request.Method, endpoint));

            var sb = new StringBuilder();
            sb.Append("CorrId: " + corrId);
            if (request.Content != null)
            {
                var content = await ContentToString(request.Content);
                sb.Append("\r\nContent: " + content);
            }
            Log(System.Diagnostics.TraceEventType.Verbose, sb.ToString());
        }

        async private Task LogResponse(String corrId, string endpoint, HttpRequestMessage request, HttpResponseMessage response, CancellationToken cancellationToken)
        {
            // The token is checked only after the response arrived; a cancellation seen here is
            // still logged with the response body below.
            if (cancellationToken.IsCancellationRequested)
                Log(System.Diagnostics.TraceEventType.Information, string.Format("RESP CANCELLED: {0} {1}", request.Method, endpoint));
            else
                Log(System.Diagnostics.TraceEventType.Information, string.Format("RESP {0}: {1} {2}", (int)response.StatusCode, request.Method, endpoint));
            var sb = new StringBuilder();
            sb.Append("CorrId: " + corrId);
            // The body is read here before the caller sees the response, so even a streamed
            // download is held fully in memory once.
            if (response.Content != null)
            {
                var content = await ContentToString(response.Content);
                sb.Append("\r\nContent: " + content);
            }
            Log(System.Diagnostics.TraceEventType.Verbose, sb.ToString());
        }
    }

    /// <summary>
    /// Every request method follows the same order: send, check status, store the verification
    /// token, then read the body.
    /// </summary>
    public class InterviewerWebServiceClient : IInterviewerWebServiceClient
    {
        private HttpClient client;
        /// <summary>
        /// Shares the handler with client, so credentials, pre-authentication and the certificate
        /// callback apply to both.
        /// </summary>
        private HttpClient uploadClient;
        /// <summary>
        /// Prepended by BuildEndpointURI to every route that does not start with "/api".
        /// </summary>
        private const string routePrefix = "api/v1/";
        private WebRequestHandler httpHandler;
        private ErrorLogger logger;
        // Sent as the server answers: an object met again in the graph is written as a reference.
        private static readonly JsonMediaTypeFormatter jsonFormatter = new JsonMediaTypeFormatter
        {
            SerializerSettings = { PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.Objects }
        };

        public HttpClient HttpClient { get { return client; } }
        public Uri BaseAddress { get { return client.BaseAddress; } }
        public string ClientName { get; private set; }
        public ErrorLogger Logger { get { return logger; } }

        /// <summary>
        /// baseAddress must be an absolute URI; new Uri throws on a relative or malformed string
        /// before anything else is set up.
        /// </summary>
        public InterviewerWebServiceClient(string clientName, string baseAddress, bool ignoreUntrustedCert = false, ErrorLogger logger_ = null)
        {
            Uri serviceUri = new Uri(baseAddress);
            ClientName = clientName;
            logger = logger_;
            // The handler gets the logger passed in here, which may be null.
            httpHandler = new LoggingWebRequestHandler(logger);
            httpHandler.UseDefaultCredentials = false;
            // Only an untrusted root (a self-signed server certificate) is let through; a name
            // mismatch or any other chain problem still fails.
            if ((serviceUri.Scheme == "https") && ignoreUntrustedCert)
                httpHandler.ServerCertificateValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) =>
                    policyErrors == SslPolicyErrors.None ||
                    (policyErrors == SslPolicyErrors.RemoteCertificateChainErrors && cetChain != null && cetChain.ChainStatus.All(status => status.Status == X509ChainStatusFlags.UntrustedRoot));
            // Both clients get the same base address, so a route resolves identically whichever
            // client sends it.
            client = new HttpClient(httpHandler);
            client.BaseAddress = new Uri(baseAddress);
            // Ordinary calls give up after five minutes; uploads go through uploadClient, which
            // only the caller's cancellation token can stop.
            client.Timeout = new TimeSpan(0, 5, 0);
            uploadClient = new HttpClient(httpHandler);
            uploadClient.BaseAddress = new Uri(baseAddress);
            uploadClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

            // Parsed as two product tokens, for example "Recorder Windows"; if ClientName is not a
            // valid token TryParseAdd returns false and no User-Agent is set, without an
            // exception.
            var userAgentClientName = $"{ClientName} Windows";
            client.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgentClientName);
            uploadClient.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgentClientName);
        }

        private void LogDebug(string msg)
        {
            logger?.WriteDebugMessage(msg);
        }

        /// <summary>
        /// Blocking form of GetAsync. Because it waits on .Result, failures from the send or the
        /// read reach the caller wrapped in AggregateException.
        /// </summary>
        public TResult Get<TResult>(String request)
        {
            var response = client.GetAsync(BuildEndpointURI(request)).Result;
            response.EnsureSuccessStatusCodeEx();

            // The token is taken only after EnsureSuccessStatusCodeEx returns, so a failed status
            // never replaces the stored token.
            this.UpdateVerificationToken(response);

            return response.Content.ReadAsAsync<TResult>().Result;
        }

        public async Task<TResult> GetAsync<TResult>(String request)
        {
            var response = await client.GetAsync(BuildEndpointURI(request)).ConfigureAwait(false);
            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);
            return await response.Content.ReadAsAsync<TResult>().ConfigureAwait(false);
        }

        public async Task<String> GetStringAsync(String request)
        {
            var response = await client.GetAsync(BuildEndpointURI(request)).ConfigureAwait(false);
            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The logging handler has already read the whole body into memory, so this stream does not
        /// avoid buffering large downloads.
        /// </summary>
        public async Task<Stream> GetStreamAsync(String request)
        {
            var response = await client.GetAsync(BuildEndpointURI(request)).ConfigureAwait(false);
            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public T Put<T>(T t, String request)
        {
            var response = client.PutAsync(BuildEndpointURI(request), t, jsonFormatter).Result;

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return response.Content.ReadAsAsync<T>().Result;
        }

        /// <summary>
        /// Sends default(T) as the body, which is null for reference types; used for action routes
        /// whose query string carries the data.
        /// </summary>
        public T Put<T>(String request)
        {
            var response = client.PutAsync(BuildEndpointURI(request), default(T), jsonFormatter).Result;

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return response.Content.ReadAsAsync<T>().Result;
        }

        public async Task<T> PutAsync<T>(String request)
        {
            HttpResponseMessage response = await client.PutAsync(BuildEndpointURI(request), default(T), jsonFormatter);
            
            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return await response.Content.ReadAsAsync<T>();
        }

        public async Task<T> PutAsync<T>(T t, String request)
        {
            HttpResponseMessage response = await client.PutAsync(BuildEndpointURI(request), t, jsonFormatter);
            
            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return await response.Content.ReadAsAsync<T>();
        }
        
        /// <summary>
        /// Blocks on .Result like the other synchronous wrappers; the response is read back as the
        /// same type that was sent.
        /// </summary>
        public T Post<T>(T t, String request)
        {
            var response = client.PostAsync(BuildEndpointURI(request), t, jsonFormatter).Result;

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return response.Content.ReadAsAsync<T>().Result;
        }

        public async Task<T> PostAsync<T>(T t, String request)
        {
            HttpResponseMessage response = await client.PostAsync(BuildEndpointURI(request), t, jsonFormatter).ConfigureAwait(false);

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return await response.Content.ReadAsAsync<T>();
        }

        public void Delete(String request)
        {
            var response = client.DeleteAsync(BuildEndpointURI(request)).Result;

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);
        }

        public async Task DeleteAsync(String request)
        {
            var response = await client.DeleteAsync(BuildEndpointURI(request));

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);
        }

        /// <summary>
        /// All recorder routes address recorder 1 only.
        /// </summary>
        public Recorder GetRecorder() => Get<Recorder>("Recorders/1");
        public async Task<Recorder> GetRecorderAsync() => await GetAsync<Recorder>("Recorders/1");

        public Recorder PutRecorder(Recorder recorder) => Put(recorder, "Recorders");

        public IEnumerable<Recording> GetRecordings() => Get<IEnumerable<Recording>>("Recording");
        public Recording GetRecording(int recid) => Get<Recording>($"Recording/{recid}");
        public async Task<Recording> GetRecordingAsync(int recid) => await GetAsync<Recording>($"Recording/{recid}");
        public async Task<UIConfiguration> GetUIConfigurationAsync() =>
            await GetAsync<UIConfiguration>("UIConfiguration");

        /// <summary>
        /// A bool formats as "True" or "False", so the default call requests
        /// "Recorders/1/StartRecording?privateRecording=False".
        /// </summary>
        public Recording StartRecording(bool PrivateRecording = false) => 
            Put<Recording>($"{"Recorders/1"}/StartRecording?privateRecording={PrivateRecording}");
        public async Task<Recording> StartRecordingAsync(bool PrivateRecording = false) =>
            await PutAsync<Recording>($"{"Recorders/1"}/StartRecording?privateRecording={PrivateRecording}");

        public Recording StopRecording(int newOwnerId)
        {
            // Any id of -1 or lower sends no query; 7 gives
            // "Recorders/1/StopRecording?assignTo=7".
            return Put<Recording>("Recorders/1/StopRecording" + (newOwnerId > -1 ? $"?assignTo={newOwnerId}" : String.Empty));
        }
        public async Task<Recording> StopRecordingAsync(int newOwnerId)
        {
            return await PutAsync<Recording>("Recorders/1/StopRecording" + (newOwnerId > -1 ? $"?assignTo={newOwnerId}" : String.Empty));
        }

        public async Task<Recording> ImportRecordingAsync(Recording recording)
        {
            return await PostAsync<Recording>(recording, "Recording");
        }

        /// <summary>
        /// The route takes its id from the object, so a null recording throws before any request is
        /// made.
        /// </summary>
        public Recording UpdateRecording(Recording recording) => Put(recording, $"Recording/{recording.RecordingID}");
        public Recording ShareRecording(Recording recording) => Put(recording, $"Recording/{recording.RecordingID}/Share");
        public Recording TakeOwnershipRecording(int recordingID) => Put<Recording>($"Recording/{recordingID}/TakeOwnership");
        public Recording AssignOwnershipRecording(int recordingID, int newOwnerId) => Put<Recording>($"Recording/{recordingID}/AssignOwnership?newOwnerID={newOwnerId}");

        public void DeleteRecording(int recordingID) => Delete($"Recording/{recordingID}");
        public async Task DeleteRecordingAsync(int recordingID) => await DeleteAsync($"Recording/{recordingID}");



        public IEnumerable<LookupItem> GetUsersLookup() => Get<IEnumerable<LookupItem>>("User/lookup");
        public IEnumerable<LookupItem> GetUsersLookupPermitted(List<int> recordingIDs)
        {
            // Repeats the id key per entry: [3, 8] gives "id=3&id=8" and an empty list gives
            // "id=". A null list makes string.Join throw ArgumentNullException.
            var s = $"id={string.Join("&id=", recordingIDs)}";
            return Get<IEnumerable<LookupItem>>($"User/lookup/permitted?{s}");
        }
        public IEnumerable<LookupItem> GetPermittedUsersLookup(Recording recording) =>
            Get<IEnumerable<LookupItem>>($"Recording/{recording.RecordingID}/PermittedUsers");

        /// <summary>
        /// Returns the bookmarks for the specified recording.
        /// </summary>
        public IEnumerable<Bookmark> GetBookmarks(Recording recording) => Get<IEnumerable<Bookmark>>($"Recording/{recording.RecordingID}/Bookmarks");

        /// <summary>
        /// Adds a Bookmark for the given recording
        /// </summary>
        public Bookmark CreateBookmark (Bookmark Bookmark) => 
            Post<Bookmark>(Bookmark, $"Recording/{Bookmark.RecordingID}/Bookmarks");

        /// <summary>
        /// Updates an existing Bookmark for a given recording
        /// </summary>
        /// <returns>Updated Bookmark</returns>
        public Bookmark UpdateBookmark(Bookmark Bookmark) =>
            Put<Bookmark>(Bookmark, $"Recording/{Bookmark.RecordingID}/Bookmarks/{Bookmark.BookmarkID}");

        public void DeleteBookmark(Bookmark Bookmark) => Delete($"Recording/{Bookmark.RecordingID}/Bookmarks/{Bookmark.BookmarkID}");

        /// <summary>
        /// Updates the user on the server
        /// </summary>
        public User UpdateUser(User user) =>
            Put<User>(user, $"User");

        /// <summary>
        /// Posts to the recording's Exports collection, and the created export is read back from
        /// the response.
        /// </summary>
        public async Task<Export> CreateExportAsync(Export e) => 
            await PostAsync<Export>(e, $"Recording/{e.RecordingID}/Exports");

        /// <summary>
        /// Gets the playback media file of the recording.
        /// </summary>
        public async Task<MediaFile> GetPlaybackFileAsync(Recording recording) =>
            await GetAsync<MediaFile>($"Recording/{recording.RecordingID}/PlaybackFile?op=play").ConfigureAwait(false);


        public async Task<Login> LoginAsync(User user) 
        {
            // The server's Logins action takes the user and answers with the user it logged in.
            var loggedIn = await PostAsync<User>(user, "Logins");
            // The Login is built locally from the returned user. Because the call goes through
            // PostAsync, any verification token in the login response is stored for all later
            // calls.
            return new Login() { UserID = loggedIn.Id, User = loggedIn };
        }
        public async Task LogoutAsync(int userId) => await DeleteAsync($"Logins/{userId}");

        public async Task<IEnumerable<Trace>> GetTracesAsync() => await GetAsync<IEnumerable<Trace>>($"Traces");

        /// <summary>
        /// Returns true whenever DeleteAsync completes; a failure surfaces as an exception from the
        /// delete, never as false.
        /// </summary>
        public async Task<bool> DeleteExportAsync(Recording recording, int exportId)
        {
            await DeleteAsync($"Recording/{recording.RecordingID}/Exports/{exportId}"); 
            return true;
        }

        /// <summary>
        /// The route names only the recording; the export itself travels in the body.
        /// </summary>
        public async Task<Export> UpdateExportAsync(Export export) => 
            await PutAsync<Export>(export, $"Recording/{export.RecordingID}/Exports");


        public async Task<IEnumerable<Trace>> GetTracesForRecordingAsync(int recordingId) {
            string request = $"Traces/{recordingId}";
            return await GetAsync<IEnumerable<Trace>>(request);
        }

        /// <summary>
        /// Posts uploadInfo to the caller's endpoint through uploadClient. Time is unlimited and
        /// only cancellationToken can end the call, which is why this does not use PostAsync.
        /// </summary>
        public async Task<UploadResult> UploadRecordingAsync(
            Recording recording, 
            String endpoint, 
            UploadInfo uploadInfo, 
            CancellationToken cancellationToken)
        {
            // An endpoint starting with "/api" is sent unchanged; anything else gets the "api/v1/"
            // prefix.
            string request = BuildEndpointURI(endpoint);

            var response = await uploadClient.PostAsync(request, uploadInfo, jsonFormatter, cancellationToken);

            response.EnsureSuccessStatusCodeEx();

            this.UpdateVerificationToken(response);

            return await response.Content.ReadAsAsync<UploadResult>();
        }

        /// <summary>
        /// A response without the header leaves the current token in place. Otherwise the header
        /// value replaces the previous one on both clients.
        /// </summary>
        private void UpdateVerificationToken(HttpResponseMessage response)
        {
            IEnumerable<String> cookies;
            if (response.Headers.TryGetValues("RequestVerificationToken", out cookies))
            {
                // Remove comes first because Add appends; without it each response would add
                // another value to the header.
                client.DefaultRequestHeaders.Remove("RequestVerificationToken");
                client.DefaultRequestHeaders.Add("RequestVerificationToken", cookies);

                uploadClient.DefaultRequestHeaders.Remove("RequestVerificationToken");
                uploadClient.DefaultRequestHeaders.Add("RequestVerificationToken", cookies);
            }
        }

        public async Task<User> GetCurrentUserFromServer() => 
            await GetAsync<User>("User/current");

        public async Task<List<IntegrationInfo>> GetIntegrationsAsync() =>
            await GetAsync<List<IntegrationInfo>>("Integrations/Common/SupportedIntegrations");

        /// <summary>
        /// Sets credentials on the shared handler, so they apply to both clients.
        /// </summary>
        public void SetCredentials(NetworkCredential credentials)
        {
            httpHandler.SetCredentials(credentials);
        }

        public void SetPreAuthenticate(bool value)
        {
            httpHandler.SetPreAuthenticate(value);
        }

        /// <summary>
        /// The check is for a leading "/api" only. "Recording/5" becomes "api/v1/Recording/5",
        /// resolved under the base address. "/api/x" is kept and, being rooted, resolves from the
        /// host root. "api/x" without the slash is still prefixed.
        /// </summary>
        private string BuildEndpointURI(String route)
        {
            var rx = new Regex("^/api");
            return rx.IsMatch(route) ? route : routePrefix + route;
        }

        /// <summary>
        /// Creates a new RSA key and a self-signed certificate whose subject is the local machine
        /// name.
        /// </summary>
        private static X509Certificate CreateClientCert()
        {
            var certSubject = System.Environment.MachineName;

            var cngParams = new CngKeyCreationParameters
            {
                KeyUsage = CngKeyUsages.AllUsages,
                KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
            };
            // The key size is passed to CNG as the four raw bytes of the int 4096 under the
            // "Length" property.
            var keyLengthBytes = BitConverter.GetBytes(4096);
            cngParams.Parameters.Add(new CngProperty("Length", keyLengthBytes, CngPropertyOptions.None));

            // OverwriteExistingKey means an existing persisted key with the same name is replaced
            // rather than causing an error.
            var cngKey = CngKey.Create(CngAlgorithm2.Rsa, "Test", cngParams);
            var ccParams = new X509CertificateCreationParameters(new X500DistinguishedName($"CN={certSubject}")
            {
                Oid = { Value = "1.3.6.1.5.5.7.3.1" }  // Server authentication
            })
            {
                // TakeOwnershipOfKey hands the key's lifetime to the certificate, so cngKey is not
                // disposed here.
                SignatureAlgorithm = X509CertificateSignatureAlgorithm.RsaSha512,
                TakeOwnershipOfKey = true,
                CertificateCreationOptions = X509CertificateCreationOptions.None,
                EndTime = new DateTime(9999, 12, 31, 23, 59, 59, 999, DateTimeKind.Utc)
            };

            return cngKey.CreateSelfSignedCertificate(ccParams);
        }

        /// <summary>
        /// Looks in the local machine's personal store. Exactly one valid certificate with the
        /// subject name is returned; none or several give null.
        /// </summary>
        private static X509Certificate GetClientCert()
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                // OpenExistingOnly makes Open throw if the store does not exist, so that case ends
                // with an exception instead of null.
                store.Open(OpenFlags.OpenExistingOnly);
                var certs = store.Certificates.Find(X509FindType.FindBySubjectName, "Integration Client Certificate", true);

                if (certs.Count == 1)
                {
                    return certs[0];
                }
            }
            finally
            {
                // store stays null if the constructor threw, so Close is only called on a store
                // that was created.
                if (store != null)
                {
                    store.Close();
                }
            }

            return null;
        }
    }
}
