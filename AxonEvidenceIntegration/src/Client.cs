using CalneVo.LoggingWebRequestHandlers;
using AxonEvidenceIntegration.Requests;
using AxonEvidenceIntegration.Responses;
using Common.Logging;
using Polly;
using Polly.Extensions.Http;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AxonEvidenceIntegration
{
    /// <summary>
    /// A time-offset marker sent with an attached file; property names are lower-case so
    /// System.Text.Json writes them as the JSON field names unchanged.
    /// </summary>
    public class AxonMarker
    {
        public AxonMarker() { }
        public AxonMarker(long offset, string title, string text)
        {
            this.offset = offset;
            this.title = title;
            this.text = text; 
        }

        public long offset { get; set; }
        public string title { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// HTTP client for the evidence ingestion API. LoginAsync must run first, because every later
    /// call relies on the bearer token it sets on the shared HttpClient.
    /// </summary>
    public class AxonClient : IAxonClient
    {
        private HttpClient httpClient;
        private AsyncRetryPolicy<HttpResponseMessage> retryPolicy;
        private ILog logger;

        public string ClientSecret { get; set; }
        public string ClientID { get; set; }
        public string PartnerID { get; set; }
        /// <summary>
        /// Exchanges the client credentials for an access token and stores it as the default
        /// Authorization header, so it applies to all later requests from this instance.
        /// </summary>
        public async Task LoginAsync()
        {
            var formFields = new[]
            {
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("partner_id", PartnerID),
                new KeyValuePair<string, string>("client_id", ClientID),
                new KeyValuePair<string, string>("client_secret", ClientSecret),
            };

            // A new form content object is built from the same fields on every retry attempt.
            var response = await retryPolicy.ExecuteAsync(async () =>
            {
                var formContent = new FormUrlEncodedContent(formFields);
                var r = await httpClient.PostAsync("api/oauth2/token", formContent);
                // A 400 or 401 throws AxonEvidenceException, which the retry policy does not
                // handle, so it fails at once. Other error codes become HttpRequestException and
                // are retried.
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            var content = await response.Content.ReadAsStringAsync();
            var x = JsonSerializer.Deserialize<TokenResponse>(content);
            this.AccessToken = x.access_token;

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AccessToken);
        }

        public async Task<IList<AxonUser>> GetUsersAsync()
        {
            var response = await retryPolicy.ExecuteAsync(async () =>
            {
                // PartnerID is used as the agency id in the path, so it must be set before this is
                // called.
                var r = await httpClient.GetAsync($"api/v1/agencies/{PartnerID}/users");
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                var x = await JsonSerializer.DeserializeAsync<UsersResponse>(contentStream);

                // Flattens the nested id/attributes shape into AxonUser. A response with no data
                // array throws a NullReferenceException here.
                return x.data.Select(u => new AxonUser
                {
                    UserName = u.attributes.username,
                    FirstName = u.attributes.firstName,
                    LastName = u.attributes.lastName,
                    Id = u.id,
                })
                .ToList();
            }
        }

        /// <summary>
        /// Returns only the count from the response metadata, not the evidence items themselves.
        /// </summary>
        public async Task<int> GetEvidenceAsync()
        {
            var response = await retryPolicy.ExecuteAsync(async () =>
            {
                var r = await httpClient.GetAsync($"api/v1/agencies/{PartnerID}/evidence");
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            // The body is read once as a string for logging and again as a stream. This relies on
            // HttpClient having buffered the content.
            logger.Debug("GetEvidence response body: " + await response.Content.ReadAsStringAsync());

            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                var x = await JsonSerializer.DeserializeAsync<EvidenceResponse>(contentStream);
                return x.meta.count;
            }
        }
        /// <summary>
        /// Opens an ingestion session. The new session's GUID ingestion key goes in the request,
        /// and the server must answer with status "active" or the call throws.
        /// </summary>
        public async Task<EvidenceSession> CreateEvidenceAsync(EvidenceInfo evidenceInfo)
        {
            var session = new EvidenceSession();

            var content = await retryPolicy.ExecuteAsync(async () =>
            {
                // The request is built inside the retry lambda, so each attempt sends the same
                // ingestion key from the one session object.
                var request = new CreateEvidenceRequest(session.IngestionKey, evidenceInfo);

                var requestContent = new StringContent(JsonSerializer.Serialize(request));
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

                logger.Debug("CreateEvidence request body: " + await requestContent.ReadAsStringAsync());

                var r = await httpClient.PostAsync($"api/v2/ingestion/agency/{PartnerID}/create-evidence", requestContent);
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                    
                }
                return r;
            });

            var body = await content.Content.ReadAsStringAsync();
            logger.Debug("CreateEvidence response body: " + body);
            var o = JsonSerializer.Deserialize<CreateEvidenceResponse>(body);

            if (o.ingestion.status != EvidenceStatus.active)
            {
                throw new Exception($"CreateEvidence API returned unexpected status {o.ingestion.status}");
            }

            // The session is only useful to later calls once it has EvidenceId, because every
            // later URL is built from it.
            session.EvidenceId = o.id;

            return session;
        }

        /// <summary>
        /// Closes the ingestion session. It must come after CompleteFileAsync in the upload flow,
        /// and a status other than "completed" throws.
        /// </summary>
        public async Task<string> CompleteEvidenceAsync(EvidenceSession session, EvidenceInfo evidenceInfo)
        {
            var content = await retryPolicy.ExecuteAsync(async () =>
            {
                var request = new CompleteEvidenceRequest(session.IngestionKey, evidenceInfo);

                var requestContent = new StringContent(JsonSerializer.Serialize(request));
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

                logger.Debug("CompleteEvidence request body: " + await requestContent.ReadAsStringAsync());

                var r = await httpClient.PostAsync($"api/v2/ingestion/agency/{PartnerID}/evidence/{session.EvidenceId}/complete-evidence", requestContent);
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            var body = await content.Content.ReadAsStringAsync();
            logger.Debug("CompleteEvidence response body: " + body);
            var o = JsonSerializer.Deserialize<CompleteEvidenceResponse>(body);

            if (o.ingestion.status != EvidenceStatus.completed)
            {
                throw new Exception($"CompleteEvidence API returned unexpected status {o.ingestion.status}");
            }

            return o.id;
        }

        /// <summary>
        /// Registers a file under the evidence record and returns the file id needed by write-block
        /// and complete-file. The server must answer "active".
        /// </summary>
        public async Task<string> AttachFileAsync(EvidenceSession session, string filename, long filesize, string fileType, List<AxonMarker> markers)
        {
            var content = await retryPolicy.ExecuteAsync(async () =>
            {
                var request = new AttachFileRequest(session.IngestionKey, filename, filesize, fileType, markers );

                var requestContent = new StringContent(JsonSerializer.Serialize(request));
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

                logger.Debug("AttachFile request body: " + await requestContent.ReadAsStringAsync());

                var r = await httpClient.PostAsync($"api/v2/ingestion/agency/{PartnerID}/evidence/{session.EvidenceId}/attach-file", requestContent);
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            var body = await content.Content.ReadAsStringAsync();
            logger.Debug("AttachFile response body: " + body);
            var o = JsonSerializer.Deserialize<AttachFileResponse>(body);

            if (o.ingestion.status != EvidenceStatus.active)
            {
                throw new Exception($"AttachFile API returned unexpected status {o.ingestion.status}");
            }

            return o.id;

        }

        /// <summary>
        /// Sends one block of raw bytes. The block index and size travel as base64 JSON in the
        /// X-File-Block header, e.g. index 0 and size 5242880. The response is parsed but not
        /// checked, so this returns true whenever the HTTP call succeeds.
        /// </summary>
        public async Task<bool> UploadFileBlockAsync(EvidenceSession session, string fileId, int blockIndex, byte[] data)
        {
            var content = await retryPolicy.ExecuteAsync(async () =>
            {
                var jsonString = JsonSerializer.Serialize( new UploadFileBlockInfo() { index = blockIndex, size = data.Length });
                // ASCII is enough here because the serialized JSON holds only digits and field
                // names.
                var xheader = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(jsonString));
                logger.Debug("UploadFileBlockAsync X-File-Block: " + jsonString + " [" + xheader + "]");

                var requestContent = new ByteArrayContent(data);
                requestContent.Headers.Add("X-File-Block", xheader);
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

                var r = await httpClient.PostAsync($"api/v2/ingestion/agency/{PartnerID}/evidence/{session.EvidenceId}/file/{fileId}/write-block", requestContent);
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            var body = await content.Content.ReadAsStringAsync();
            logger.Debug("UploadFileBlockAsync response body: " + body);
            var o = JsonSerializer.Deserialize<UploadFileBlockResponse>(body);

            return true;

        }

        /// <summary>
        /// Finalizes a file after all of its blocks are written. The name, size and MIME type sent
        /// should match those given to AttachFileAsync, and the server must answer "completed".
        /// </summary>
        public async Task<string> CompleteFileAsync(EvidenceSession session, string fileId, string fileName, long fileSize, string mimeType)
        {
            var content = await retryPolicy.ExecuteAsync(async () =>
            {
                var request = new CompleteFileRequest(session.IngestionKey, fileName, fileSize, mimeType);

                var requestContent = new StringContent(JsonSerializer.Serialize(request));
                requestContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

                logger.Debug("CompleteFile request body: " + await requestContent.ReadAsStringAsync());

                var r = await httpClient.PostAsync($"api/v2/ingestion/agency/{PartnerID}/evidence/{session.EvidenceId}/file/{fileId}/complete-file", requestContent);
                if (!r.IsSuccessStatusCode)
                {
                    await HandleAxonApiErrorResponseAsync(r).ConfigureAwait(false);
                }
                return r;
            });

            var body = await content.Content.ReadAsStringAsync();
            logger.Debug("CompleteFile response body: " + body);
            var o = JsonSerializer.Deserialize<CompleteFileResponse>(body);

            if (o.ingestion.status != EvidenceStatus.completed)
            {
                throw new Exception($"CompleteFile API returned unexpected status {o.ingestion.status}");
            }

            return o.id;

        }

        /// <summary>
        /// Turns an error response into an exception and never returns normally for a non-success
        /// status. Only 400 includes the response body in the message.
        /// </summary>
        private async Task HandleAxonApiErrorResponseAsync(HttpResponseMessage r)
        {
            string body;

            switch (r.StatusCode)
            {
                case System.Net.HttpStatusCode.BadRequest:
                    body = await r.Content.ReadAsStringAsync();
                    throw new AxonEvidenceException("Bad Axon request: " + body);
                case System.Net.HttpStatusCode.Unauthorized:
                    throw new AxonEvidenceException("Unauthorized");
                default:
                    r.EnsureSuccessStatusCode();
                    break;
            }
        }

        /// <summary>
        /// Uses EnsureSuccessStatusCode directly, so 400 and 401 become HttpRequestException and
        /// are retried like transient errors. There is no request body; the evidence id in the path
        /// identifies the record.
        /// </summary>
        public async Task CancelEvidenceAsync(EvidenceSession session)
        {
            logger.Debug($"CancelEvidence request: evidenceId = {session.EvidenceId}");

            var content = await retryPolicy.ExecuteAsync(async () =>
            {
                var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"api/v2/ingestion/agency/{PartnerID}/evidence/{session.EvidenceId}/cancel-evidence");
                var r = await httpClient.SendAsync(requestMessage);
                r.EnsureSuccessStatusCode();
                return r;
            });

            var body = await content.Content.ReadAsStringAsync();

            logger.Debug("CancelEvidence response body: " + body);

            var response = JsonSerializer.Deserialize<CancelEvidenceResponse>(body);

            if (response.ingestion.status != EvidenceStatus.cancelled)
            {
                throw new Exception($"CancelEvidence API returned unexpected status {response.ingestion.status}");
            }
        }

        /// <summary>
        /// The logger-based constructor builds its HttpClient on this address; setting it later
        /// (as an object initializer does) moves that client to the new address.
        /// </summary>
        public string BaseAddress
        {
            get { return baseAddress; }
            set { baseAddress = value; if (httpClient != null) httpClient.BaseAddress = new Uri(value); }
        }
        private string baseAddress = "https://api.evidence.com/api";

        public AxonClient(ILog logger = null)
        {
            logger = logger ?? new Common.Logging.Simple.DebugLoggerFactoryAdapter().GetLogger("General");
            this.logger = logger;

            // Restricts the connection to TLS 1.1 and 1.2 on .NET Framework 4.7.2.
            var loggingHandler = new CommonLoggingWebRequestHandler(logger)
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11
            };
            this.Init(new HttpClient(loggingHandler) { BaseAddress = new Uri(BaseAddress) });
        }

        /// <summary>
        /// Uses the given HttpClient as is, so its BaseAddress and handlers must already be
        /// configured. This path leaves the logger field null.
        /// </summary>
        public AxonClient(HttpClient httpClient)
        {
            this.Init(httpClient);
        }

        private void Init(HttpClient httpClient)
        {
            this.httpClient = httpClient;
            // Five retries with exponential backoff starting from one second, so up to six
            // attempts per call.
            var delay2 = Polly.Contrib.WaitAndRetry.Backoff.ExponentialBackoff(TimeSpan.FromSeconds(1), retryCount: 5);

            this.retryPolicy = Policy
                .Handle<HttpRequestException>()
                .OrTransientHttpStatusCode()
                .WaitAndRetryAsync(
                    delay2,
                    (result, sleepDuration, attemptNumber, context) =>
                    {
                        // For a retry caused by a transient status code, result.Exception is null.
                        // sleepDuration is a TimeSpan, so it prints as hh:mm:ss, not as a number
                        // of seconds.
                        logger.Error($"Error connecting to server: {result.Exception.Message} - retrying in {sleepDuration} seconds");
                        logger.Error(result.Exception);
                    });

            logger = logger ?? new Common.Logging.Simple.DebugLoggerFactoryAdapter().GetLogger("General");
        }

        private string AccessToken { get; set; }

        /// <summary>
        /// Becomes true after the first successful LoginAsync. Token expiry is never checked.
        /// </summary>
        public bool IsLoggedIn { get => AccessToken != null; }

    }

    public class AxonEvidenceException : Exception
    {
        public AxonEvidenceException(string msg) : base(msg)
        {
        }
    }
}
