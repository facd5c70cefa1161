// Stand-in for the Microsoft Graph client library of the v3/v4 era (GraphServiceClient with request
// builders, ChunkedUploadProvider, LargeFileUploadTask), which is not served: only the members the
// OneDrive/SharePoint upload (009 MicrosoftGraphIntegrationController) calls. Requests carry the
// token the given credential issues and go to BaseUrl, which the appSetting MicrosoftGraph.BaseUrl
// sets (Graph's own address otherwise). An upload session's ranges are PUT to its upload URL.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface IBaseClient
    {
        string BaseUrl { get; }
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, bool authenticate, CancellationToken cancellationToken = default(CancellationToken));
    }

    public class GraphServiceClient : IBaseClient
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private readonly TokenCredential credential;
        private readonly string[] scopes;

        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
            credential = tokenCredential;
            this.scopes = (scopes ?? new[] { "https://graph.microsoft.com/.default" }).ToArray();
            // Reads the base address from the appSetting MicrosoftGraph.BaseUrl, which the library
            // client does not consult. A trailing slash is cut so the request builders can append
            // paths that start with one.
            BaseUrl = (ConfigurationManager.AppSettings["MicrosoftGraph.BaseUrl"] ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');
        }

        public string BaseUrl { get; set; }

        public IUserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);

        public ISitesCollectionRequestBuilder Sites => new SitesCollectionRequestBuilder(BaseUrl + "/sites", this);

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, bool authenticate, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (authenticate)
            {
                var token = await credential.GetTokenAsync(new TokenRequestContext(scopes), cancellationToken).ConfigureAwait(false);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
            }
            return await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        internal async Task<T> SendAsync<T>(HttpMethod method, string url, object body, bool authenticate = true)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await SendAsync(request, authenticate).ConfigureAwait(false))
            {
                return await Read<T>(response).ConfigureAwait(false);
            }
        }

        internal static async Task<T> Read<T>(HttpResponseMessage response)
        {
            var text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new ServiceException($"Code: {(int)response.StatusCode} {response.StatusCode}\nMessage: {text}");
            }
            return string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
        }
    }

    public class Entity
    {
        [JsonProperty("id")] public string Id { get; set; }
    }

    public class User : Entity
    {
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("userPrincipalName")] public string UserPrincipalName { get; set; }
    }

    public class DriveItem : Entity
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("size")] public long? Size { get; set; }
        [JsonProperty("webUrl")] public string WebUrl { get; set; }
    }

    public class UploadSession
    {
        [JsonProperty("uploadUrl")] public string UploadUrl { get; set; }
        [JsonProperty("expirationDateTime")] public DateTimeOffset? ExpirationDateTime { get; set; }
        [JsonProperty("nextExpectedRanges")] public IEnumerable<string> NextExpectedRanges { get; set; }
    }

    public interface IUserRequestBuilder
    {
        IUserRequest Request();
        IDriveRequestBuilder Drive { get; }
    }

    public interface IUserRequest
    {
        Task<User> GetAsync();
    }

    public interface ISitesCollectionRequestBuilder
    {
        ISiteRequestBuilder Root { get; }
    }

    public interface ISiteRequestBuilder
    {
        IDriveRequestBuilder Drive { get; }
    }

    public interface IDriveRequestBuilder
    {
        IDriveItemRequestBuilder Root { get; }
    }

    public interface IDriveItemRequestBuilder
    {
        IDriveItemRequestBuilder ItemWithPath(string path);
        IDriveItemCreateUploadSessionRequestBuilder CreateUploadSession();
    }

    public interface IDriveItemCreateUploadSessionRequestBuilder
    {
        IDriveItemCreateUploadSessionRequest Request();
    }

    public interface IDriveItemCreateUploadSessionRequest
    {
        Task<UploadSession> PostAsync();
    }

    internal class RequestBuilder
    {
        protected readonly string url;
        protected readonly GraphServiceClient client;
        public RequestBuilder(string url, GraphServiceClient client) { this.url = url; this.client = client; }
    }

    internal class UserRequestBuilder : RequestBuilder, IUserRequestBuilder, IUserRequest
    {
        public UserRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IUserRequest Request() => this;
        public Task<User> GetAsync() => client.SendAsync<User>(HttpMethod.Get, url, null);
        public IDriveRequestBuilder Drive => new DriveRequestBuilder(url + "/drive", client);
    }

    internal class SitesCollectionRequestBuilder : RequestBuilder, ISitesCollectionRequestBuilder, ISiteRequestBuilder
    {
        public SitesCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public ISiteRequestBuilder Root => new SitesCollectionRequestBuilder(url + "/root", client);
        public IDriveRequestBuilder Drive => new DriveRequestBuilder(url + "/drive", client);
    }

    internal class DriveRequestBuilder : RequestBuilder, IDriveRequestBuilder
    {
        public DriveRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }
        public IDriveItemRequestBuilder Root => new DriveItemRequestBuilder(url + "/root", client);
    }

    internal class DriveItemRequestBuilder : RequestBuilder, IDriveItemRequestBuilder, IDriveItemCreateUploadSessionRequestBuilder, IDriveItemCreateUploadSessionRequest
    {
        public DriveItemRequestBuilder(string url, GraphServiceClient client) : base(url, client) { }

        /// <summary>An item addressed by its path under this one: root:/a/b.mp4:</summary>
        public IDriveItemRequestBuilder ItemWithPath(string path) =>
            new DriveItemRequestBuilder(url + ":/" + string.Join("/", path.TrimStart('/').Split('/').Select(Uri.EscapeDataString)) + ":", client);

        public IDriveItemCreateUploadSessionRequestBuilder CreateUploadSession() => new DriveItemRequestBuilder(url + "/createUploadSession", client);
        public IDriveItemCreateUploadSessionRequest Request() => this;
        /// <summary>
        /// Always sends conflictBehavior replace in the item body. The library's
        /// CreateUploadSession takes the item properties from its caller and sends only those.
        /// </summary>
        public Task<UploadSession> PostAsync() => client.SendAsync<UploadSession>(HttpMethod.Post, url, new { item = new Dictionary<string, string> { ["@microsoft.graph.conflictBehavior"] = "replace" } });
    }

    /// <summary>One range of the file to PUT to the session's upload URL.</summary>
    public class UploadChunkRequest
    {
        public long RangeBegin { get; internal set; }
        public long RangeEnd { get; internal set; }
        public long TotalSessionLength { get; internal set; }
        public int RangeLength => (int)(RangeEnd - RangeBegin + 1);
    }

    public class UploadChunkResult
    {
        public UploadSession UploadSession { get; internal set; }
        public DriveItem ItemResponse { get; internal set; }
        public bool UploadSucceeded => ItemResponse != null;
    }

    public class UploadResult<T>
    {
        public T ItemResponse { get; internal set; }
        public bool UploadSucceeded => ItemResponse != null;
    }

    /// <summary>Sends a file through an upload session in ranges of at most maxChunkSize bytes.</summary>
    public class ChunkedUploadProvider
    {
        private readonly UploadSession session;
        private readonly IBaseClient client;
        private readonly Stream stream;
        private readonly int maxChunkSize;

        public ChunkedUploadProvider(UploadSession session, IBaseClient client, Stream uploadStream, int maxChunkSize = 5 * 1024 * 1024)
        {
            this.session = session;
            this.client = client;
            stream = uploadStream;
            // A size of zero or less falls back to 5 MiB, and any positive size is accepted. The
            // library's provider rejects a chunk size that is not a multiple of 320 KiB.
            this.maxChunkSize = maxChunkSize <= 0 ? 5 * 1024 * 1024 : maxChunkSize;
        }

        public IEnumerable<UploadChunkRequest> GetUploadChunkRequests()
        {
            long total = stream.Length;
            for (long begin = 0; begin < total; begin += maxChunkSize)
            {
                yield return new UploadChunkRequest { RangeBegin = begin, RangeEnd = Math.Min(begin + maxChunkSize, total) - 1, TotalSessionLength = total };
            }
        }

        public async Task<UploadChunkResult> GetChunkRequestResponseAsync(UploadChunkRequest request, ICollection<Exception> exceptionTrackingList)
        {
            var bytes = new byte[request.RangeLength];
            stream.Seek(request.RangeBegin, SeekOrigin.Begin);
            for (int read = 0, n; read < bytes.Length; read += n)
            {
                n = await stream.ReadAsync(bytes, read, bytes.Length - read).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException();
            }
            var put = new HttpRequestMessage(HttpMethod.Put, session.UploadUrl) { Content = new ByteArrayContent(bytes) };
            put.Content.Headers.ContentRange = new ContentRangeHeaderValue(request.RangeBegin, request.RangeEnd, request.TotalSessionLength);
            try
            {
                // The upload URL carries its own authorization.
                using (var response = await client.SendAsync(put, false).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        return new UploadChunkResult { ItemResponse = await GraphServiceClient.Read<DriveItem>(response).ConfigureAwait(false) };
                    }
                    return new UploadChunkResult { UploadSession = await GraphServiceClient.Read<UploadSession>(response).ConfigureAwait(false) };
                }
            }
            catch (ServiceException e)
            {
                exceptionTrackingList?.Add(e);
                throw;
            }
        }

        public async Task DeleteSession()
        {
            using (var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, session.UploadUrl), false).ConfigureAwait(false))
            {
                await GraphServiceClient.Read<object>(response).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The whole upload through a session, reporting the bytes sent after each range.</summary>
    public class LargeFileUploadTask<T> where T : DriveItem
    {
        private readonly ChunkedUploadProvider provider;

        public LargeFileUploadTask(UploadSession uploadSession, Stream uploadStream, int maxSliceSize = 5 * 1024 * 1024, IBaseClient baseClient = null)
        {
            provider = new ChunkedUploadProvider(uploadSession, baseClient ?? new GraphServiceClient(null), uploadStream, maxSliceSize);
        }

        /// <summary>
        /// maxTries is ignored here. Each range is sent once, in fixed order without following
        /// NextExpectedRanges, and a failed range throws out of the loop. The library retries a
        /// range up to maxTries times.
        /// </summary>
        public async Task<UploadResult<T>> UploadAsync(IProgress<long> progress = null, int maxTries = 3)
        {
            var exceptions = new List<Exception>();
            foreach (var request in provider.GetUploadChunkRequests())
            {
                var result = await provider.GetChunkRequestResponseAsync(request, exceptions).ConfigureAwait(false);
                progress?.Report(request.RangeEnd + 1);
                if (result.UploadSucceeded) return new UploadResult<T> { ItemResponse = (T)result.ItemResponse };
            }
            return new UploadResult<T>();
        }
    }
}
