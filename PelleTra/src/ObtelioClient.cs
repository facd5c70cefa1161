/*
 * Talks to the partner HTTP API through one HttpClient, whose base address is set by Init and
 * whose default headers carry the session tokens. Calls must follow an order.
 * AuthenticateClientAsync obtains the partner token and adds it as the pToken header, which
 * GetUsersAsync, RequestMFACode and GetUserTokenAsync require. GetUserTokenAsync then sets the
 * user token as the uToken header, which AddInterviewAsync and GetUploadCredentialsAsync require.
 * Each endpoint is ApiPath plus a suffix, with arguments in the query string and JSON bodies on
 * posts. Responses are checked by HTTP status and then, for most calls, by the JSON rc flag, whose
 * message becomes an ObtelioClientException.
 */
using Common.Logging;
using Common.Logging.Factory;
using Common.Logging.Simple;
using CalneVo.LoggingWebRequestHandlers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PelleTra.Requests;
using PelleTra.Responses;

namespace PelleTra
{
    public class ObtelioClient : IObtelioClient
    {
        public const string DEFAULT_API_PATH = "api/obtelio-partner.php";
        public const string DEFAULT_BASE_ADDRESS = "https://cac-api.partner.example";

        /// <summary>
        /// Assigned only in Init; the token setters and every request dereference it, so they
        /// depend on a constructor having run Init.
        /// </summary>
        private HttpClient httpClient;
        private string partnerToken;
        private string userToken;

        public string BaseAddress { get; private set; }
        public string ApiPath { get; private set; }
        public string ApiAccount { get; private set; }
        public string ApiPassword { get; private set; }

        /// <summary>
        /// Both flags read the backing fields, so they turn true however a token arrives:
        /// AuthenticateClientAsync writes the field directly, and GetUserTokenAsync goes through
        /// the UserToken setter.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(partnerToken);
        public bool IsLoggedIn => !string.IsNullOrEmpty(userToken);

        /// <summary>
        /// Default debug logger. The full-argument constructor overwrites it with its logger
        /// argument even when that is null, while the HttpClient constructor keeps this default.
        /// </summary>
        private ILog logger = new DebugLoggerFactoryAdapter().GetLogger("General");

        public ILog Logger { get => logger; set => logger = value; }
        /// <summary>
        /// Setting the token also adds it as a pToken default header, so every later request on
        /// this client sends it.
        /// </summary>
        public string PartnerToken {
            get => partnerToken;
            set {
                partnerToken = value;
                httpClient.DefaultRequestHeaders.Add("pToken", partnerToken);
            }
        }
        public string UserToken
        {
            get => userToken;
            set
            {
                userToken = value;
                httpClient.DefaultRequestHeaders.Add("uToken", userToken);
            }
        }

        public ObtelioClient(string baseAddress, string apiUser, string apiPassword, ILog logger=null)
            : this(baseAddress, DEFAULT_API_PATH, apiUser, apiPassword, logger)
        {
        }

        public ObtelioClient(string apiUser, string apiPassword, ILog logger=null)
            : this(DEFAULT_BASE_ADDRESS, DEFAULT_API_PATH, apiUser, apiPassword, logger)
        {
        }

        public ObtelioClient(string baseAddress, string apiPath, string apiUser, string apiPassword, ILog logger=null)
        {
            this.logger = logger;

            // The handler receives the logger so HTTP traffic goes through it, and SslProtocols
            // limits the connection to TLS 1.1 or 1.2.
            HttpClient client = new HttpClient(new CommonLoggingWebRequestHandler(this.logger)
            {
                SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12
            });
            Init(client, baseAddress, apiPath, apiUser, apiPassword);
        }

        /// <summary>
        /// Uses a caller-supplied HttpClient, such as one with a test handler; Init overwrites that
        /// client's BaseAddress.
        /// </summary>
        public ObtelioClient(HttpClient client, string baseAddress, string apiPath, string apiUser, string apiPassword)
        {
            Init(client, baseAddress, apiPath, apiUser, apiPassword);
        }

        /// <summary>
        /// All four strings are checked for null or empty before any field is assigned, so an
        /// ArgumentException leaves the client unchanged. A malformed baseAddress only fails at new
        /// Uri, after the fields are already set.
        /// </summary>
        public void Init(HttpClient client, string baseAddress, string apiPath, string apiUser, string apiPassword)
        {
            if (string.IsNullOrEmpty(baseAddress))
            {
                throw new ArgumentException("baseAddress cannot be null");
            }
            if (string.IsNullOrEmpty(apiPath))
            {
                throw new ArgumentException("apiPath cannot be null");
            }
            if (string.IsNullOrEmpty(apiUser))
            {
                throw new ArgumentException("user cannot be null");
            }
            if (string.IsNullOrEmpty(apiPassword))
            {
                throw new ArgumentException("password cannot be null");
            }

            this.BaseAddress = baseAddress;
            this.ApiPath = apiPath;
            this.ApiAccount = apiUser;
            this.ApiPassword = apiPassword;

            httpClient = client;
            httpClient.BaseAddress = new Uri(BaseAddress);
        }

        public async Task<String> AuthenticateClientAsync()
        {
            // The account and password go in the JSON body of a POST to ApiPath/auth.
            var requestText = JsonSerializer.Serialize<AuthRequest>(new AuthRequest(ApiAccount, ApiPassword));
            var content = new StringContent(requestText);
            UriBuilder builder = new UriBuilder(BaseAddress);
            // Setting Path replaces the whole path of BaseAddress instead of appending to it, so
            // any path given in the base address is dropped for every endpoint.
            builder.Path = ApiPath + "/auth";

            // Acquire partner token
            var resp = await httpClient.PostAsync(builder.Uri, content);

            // A non-2xx status throws HttpRequestException here, before the body is read.
            resp.EnsureSuccessStatusCode();

            // HttpClient buffers the response body by default, so the stream read below still sees
            // the full JSON after this string read.
            var text = await resp.Content.ReadAsStringAsync();

            AuthResponse ar = null;
            using (var respStream = await resp.Content.ReadAsStreamAsync())
            {
                ar = await JsonSerializer.DeserializeAsync<AuthResponse>(respStream);
                // An HTTP success can still carry rc = false. That case throws
                // ObtelioClientAuthException with the server's message and leaves the partner
                // token unset.
                if (!ar.rc)
                {
                    throw new ObtelioClientAuthException(ar.message);
                }
            }

            // Writes the field and adds the header by hand, which has the same effect as the
            // PartnerToken setter.
            partnerToken = ar.results.ptoken;
            httpClient.DefaultRequestHeaders.Add("pToken", partnerToken);
            return partnerToken;
        }

        public async Task<List<ObtelioUser>> GetUsersAsync()
        {
            // Only checks that some partner token is present; it does not verify it with the
            // server.
            if (string.IsNullOrEmpty(partnerToken))
            {
                throw new UnauthorizedAccessException("Must call LoginAsync first to aquire partner token");
            }

            // Get users
            UriBuilder getUsersBuilder = new UriBuilder(BaseAddress);
            getUsersBuilder.Path = ApiPath + "/get_users";

            var resp = await httpClient.GetAsync(getUsersBuilder.Uri);

            resp.EnsureSuccessStatusCode();

            var text = await resp.Content.ReadAsStringAsync();

            List<ObtelioUser> users = new List<ObtelioUser>();

            using (var respStream = await resp.Content.ReadAsStreamAsync())
            {
                var gur = await JsonSerializer.DeserializeAsync<GetUsersResponse>(respStream);
                if (!gur.rc)
                {
                    throw new ObtelioClientException(gur.message);
                }
                // Copies each wire UserInfo into the public ObtelioUser, renaming userId to Id.
                gur.results.Users.ForEach(u =>
                {
                    users.Add(new ObtelioUser() { Email = u.email, FirstName = u.firstName, LastName = u.lastName, Id = u.userId });
                });
            }
            return users;
        }

        public async Task RequestMFACode(String userEmail)
        {
            if (string.IsNullOrEmpty(partnerToken))
            {
                throw new UnauthorizedAccessException("Must call LoginAsync first to aquire partner token");
            }

            UriBuilder builder = new UriBuilder(BaseAddress);
            builder.Path = ApiPath + "/user_mfa";
            builder.Query = "email=" + userEmail;

            // Only the HTTP status is checked here; the code the user receives is later passed by
            // the caller to GetUserTokenAsync.
            var req = await httpClient.GetAsync(builder.Uri);

            req.EnsureSuccessStatusCode();

            var text = await req.Content.ReadAsStringAsync();
        }

        public async Task<String> GetUserTokenAsync(String email, String mfaCode)
        {
            if (string.IsNullOrEmpty(partnerToken))
            {
                throw new UnauthorizedAccessException("Must call LoginAsync first to aquire partner token");
            }

            UriBuilder builder = new UriBuilder(BaseAddress);
            builder.Path = ApiPath + "/user_token";
            // Both the email and the MFA code travel as query parameters of a GET.
            builder.Query = "email=" + email + "&mfa=" + mfaCode;

            var req = await httpClient.GetAsync(builder.Uri);

            req.EnsureSuccessStatusCode();

            var text = await req.Content.ReadAsStringAsync();

            using (var respStream = await req.Content.ReadAsStreamAsync())
            {
                var ar = await JsonSerializer.DeserializeAsync<UserTokenResponse>(respStream);
                if (!ar.rc)
                {
                    throw new ObtelioClientException(ar.message);
                }
                // Set through the UserToken setter so the uToken header is added as well.
                UserToken = ar.results.token;
            }
            // Returns the field just set through the UserToken setter.
            return userToken;
        }

        public async Task<Guid> AddInterviewAsync(String email, Guid interviewerId, DateTime interviewDateTime, String clientFirstName, String clientLastName, String caseNumber)
        {
            // Wraps the flat arguments in ObtelioInterviewInfo, leaving SubjectDob, IncidentDate
            // and LeaCaseNumber null.
            return await AddInterviewAsync(email, interviewerId, new ObtelioInterviewInfo() { InterviewDate = interviewDateTime, SubjectFirstName = clientFirstName, SubjectLastName = clientLastName, CaseNumber = caseNumber });
        }

        public async Task<Guid> AddInterviewAsync(String email, Guid interviewerId, ObtelioInterviewInfo interviewInfo)
        {
            // Only the user token is checked here; the partner token is assumed to be in the
            // headers from the earlier steps.
            if (string.IsNullOrEmpty(userToken))
            {
                throw new UnauthorizedAccessException("Must call LoginUserAsync first to acquire user token");
            }

            // Dates go out as UTC, and a null date stays null through ?. For example, 10:00 local
            // time in a UTC-5 zone is sent as 15:00 UTC, because a DateTime of Unspecified kind is
            // treated as local.
            var request = new AddInterviewRequest(interviewerId, interviewInfo.InterviewDate?.ToUniversalTime(), interviewInfo.SubjectFirstName, interviewInfo.SubjectLastName)
            {
                ClientDOB = interviewInfo.SubjectDob?.ToUniversalTime(),
                IncidentDate = interviewInfo.IncidentDate?.ToUniversalTime(),
                CaseLE = interviewInfo.LeaCaseNumber
            };
            // An empty or null case number leaves Case at the request's own default instead of
            // sending an empty string.
            if (!string.IsNullOrEmpty(interviewInfo.CaseNumber))
            {
                request.Case = interviewInfo.CaseNumber;
            }

            var jsonData = request.Serialize();

            var content = new StringContent(jsonData);
            UriBuilder builder = new UriBuilder(BaseAddress);
            builder.Path = ApiPath + "/add_interview";
            builder.Query = "email=" + email;

            var req = await httpClient.PostAsync(builder.Uri, content);

            req.EnsureSuccessStatusCode();

            var text = await req.Content.ReadAsStringAsync();
            Guid id = Guid.Empty;
            using (var respStream = await req.Content.ReadAsStreamAsync())
            {
                var ar = await JsonSerializer.DeserializeAsync<AddInterviewResponse>(respStream);
                if (!ar.rc)
                {
                    throw new ObtelioClientException(ar.message);
                }
                // The interview id comes from the "results" object, which AddInterviewResponse
                // maps onto interviewInfo.
                id = ar.interviewInfo.InterviewId;
            }
            return id;
        }

        public async Task<UploadInfo> GetUploadCredentialsAsync(String email, Guid interviewId, String filename)
        {
            if (string.IsNullOrEmpty(userToken))
            {
                throw new UnauthorizedAccessException("Must call LoginUserAsync first to acquire user token");
            }

            var gucr = new GetUploadCredentialsRequest(filename);
            var content = new StringContent(gucr.Serialize());
            UriBuilder builder = new UriBuilder(BaseAddress);
            builder.Path = ApiPath + "/get_upload_credentials";
            // The Guid is formatted by string.Format in its default hyphenated form.
            builder.Query = string.Format("email={0}&interviewId={1}", email, interviewId);

            var req = await httpClient.PostAsync(builder.Uri, content);

            req.EnsureSuccessStatusCode();

            UploadInfo uploadInfo = null;
            using (var strm = await req.Content.ReadAsStreamAsync())
            {
                var ar = await JsonSerializer.DeserializeAsync<GetUploadCredentialsResponse>(strm);
                if (!ar.rc)
                {
                    throw new ObtelioClientException(ar.message);
                }
                // UploadInfo copies the results and credentials into the public form that Uploader
                // consumes.
                uploadInfo = new UploadInfo(ar);
            }
            return uploadInfo;
        }

        /// <summary>
        /// Email and AttachmentId are read from uploadInfo, so it should be the object that
        /// GetUploadCredentialsAsync returned for this interview; a null uploadInfo throws
        /// NullReferenceException. No token check is made here.
        /// </summary>
        public async Task CancelUploadAsync(String filename, Guid interviewId, UploadInfo uploadInfo)
        {
            var gucr = new CancelUploadCredentialsRequest(filename);
            var content = new StringContent(gucr.Serialize());
            UriBuilder builder = new UriBuilder(BaseAddress ?? "");
            builder.Path = ApiPath + "/cancel_upload_credentials";
            builder.Query = string.Format("email={0}&interviewId={1}&attachmentId={2}", uploadInfo.Email, interviewId, uploadInfo.AttachmentId);
            var req = await httpClient.PostAsync(builder.Uri, content);

            req.EnsureSuccessStatusCode();

            using (var strm = await req.Content.ReadAsStreamAsync())
            {
                var ar = await JsonSerializer.DeserializeAsync<CancelUploadCredentialsResponse>(strm).ConfigureAwait(false);
           }
        }
    }
}
