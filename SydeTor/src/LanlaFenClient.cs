using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.IO;
using System.Threading;

using Common.Logging;
using Common.Logging.Simple;
using CalneVo.LoggingWebRequestHandlers;
using Amazon.S3.Model;
using Amazon.S3;
using Amazon;
using Amazon.S3.Transfer;

using SydeTor.Responses;

namespace SydeTor
{
    /// <summary>
    /// Used to send an OTP to an email address, receive the OTP, exchange it for a user token, and gets upload credentials for uploading content to AWS S3 on the behalf of a given user.
    /// </summary>
    public class LanlaFenClient : ILanlaFenClient
    {
        /// <summary>
        /// Used only while no other address is given; the constructors read BaseAddress when
        /// building the HttpClient, so changing the property later affects only BuildApiEndpoint.
        /// </summary>
        private const string DEFAULT_BASE_ADDRESS = "https://api-alpha.partner-platform.example";

        /// <summary>
        /// Passed to TransferUtilityConfig as the number of parts the upload may send in parallel.
        /// </summary>
        private const int CONCURRENT_SERVICE_REQUEST_COUNT = 10;

        /// <summary>
        /// Part size in bytes for multipart upload: 5242880 is 5 × 1024 × 1024, 5 MiB, so a 100 MiB
        /// file goes up as 20 parts.
        /// </summary>
        private const long PART_SIZE = 5242880L;

        /// <summary>
        /// Defaults to the API in sandbox mode. Used to build the address of every API call.
        /// </summary>
        public string BaseAddress { get; set; } = DEFAULT_BASE_ADDRESS;


        /// <summary>
        /// Uses the DebugLoggerFactoryAdapter to log all calls made to the web API. Use one of the other constructors to 
        /// use a different log-adaptor.
        /// </summary>
        public LanlaFenClient()
        {
            // This constructor always logs through the debug adapter; use a constructor that takes
            // an ILog to choose the destination.
            ILoggerFactoryAdapter loggerFactory = new DebugLoggerFactoryAdapter();
            Logger = loggerFactory.GetLogger("General");

            var commonLoggingHandler = new CommonLoggingWebRequestHandler(Logger);
            // The handler's SslProtocols limit which TLS versions the connection may negotiate.
            commonLoggingHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls11 |
                                                System.Security.Authentication.SslProtocols.Tls12;
            HttpClient client = new HttpClient(commonLoggingHandler)
            {
                BaseAddress = new Uri(BaseAddress)
            };

            // Init sets the User-Agent header and keeps the client for every later call.
            this.Init(client);
        }

        /// <summary>
        /// Uses the injected HttpClient instance to make all http calls. 
        /// Useful for testing, or for setting up pipelines of HttpClient middleware. 
        /// </summary>
        /// <param name="httpClient">HttpClient instance to use when making API calls.</param>
        /// <remarks>
        /// Consumers of this library are unlikely to find a need to use this constructor.
        /// </remarks>
        public LanlaFenClient(HttpClient httpClient)
        {
            this.Init(httpClient);
        }

        /// <summary>
        /// Sets the base address used in HTTP requests, and logs web requests to the diagnosticLogger instance.
        /// </summary>
        /// <param name="apiBaseAddress">The API base URL.</param>
        /// <param name="diagnosticLogger">Logger instance to use when writing log messages to. Use the SimpleLoggerFactoryAdapter to log to the console or AppClassFactoryAdapter to use the App.config file. Use a null to disable logging.</param>
        public LanlaFenClient(string apiBaseAddress, ILog diagnosticLogger)
        {
            // Logger must be set before the handler is built, since the handler receives it here;
            // a null is replaced in Init.
            this.Logger = diagnosticLogger;
            // BaseAddress is set before the Uri is built so the client and BuildApiEndpoint use
            // the same host.
            this.BaseAddress = apiBaseAddress;

            var commonLoggingHandler = new CommonLoggingWebRequestHandler(Logger);
            commonLoggingHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls11 |
                                                System.Security.Authentication.SslProtocols.Tls12;

            HttpClient client = new HttpClient(commonLoggingHandler)
            {
                BaseAddress = new Uri(BaseAddress)
            };
            this.Init(client);
        }

        /// <summary>
        /// Logs web requests to the diagnosticLogger instance.
        /// </summary>
        /// <param name="diagnosticLogger">Logger instance to use when writing log messages to. Use the SimpleLoggerFactoryAdapter to log to the console or AppClassFactoryAdapter to use the App.config file. Use a null to disable logging.</param>
        public LanlaFenClient(ILog diagnosticLogger)
        {
            this.Logger = diagnosticLogger;

            // The handler gets the raw argument, so a null logger reaches it even though Init
            // later sets a debug logger for this class.
            var commonLoggingHandler = new CommonLoggingWebRequestHandler(diagnosticLogger);
            commonLoggingHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls11 |
                                                System.Security.Authentication.SslProtocols.Tls12;

            HttpClient httpClient = new HttpClient(commonLoggingHandler)
            {
                BaseAddress = new Uri(BaseAddress)
            };
            this.Init(httpClient);
        }

        /// <summary>
        /// Shared by all constructors; every request goes through the client stored here.
        /// </summary>
        private void Init(HttpClient httpClient)
        {
            this.httpClient = httpClient;
            this.httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "calnevo");

            // Keeps Logger non-null so the Logger.Debug and Logger.Error calls in UploadFileAsync
            // can run.
            if (Logger == null)
            {
                ILoggerFactoryAdapter loggerFactory = new DebugLoggerFactoryAdapter();
                Logger = loggerFactory.GetLogger("General");
            }
        }


        /// <summary>
        /// The instance of HttpClient used to make web requests
        /// </summary>
        private HttpClient httpClient;

        
        /// <summary>
        /// Instance of Common.Logging.Log to write debug log messages to.
        /// </summary>
        /// <remarks>
        /// Typically this is implemented using SimpleLoggerFactoryAdapter or AppClassFactoryAdapter
        /// </remarks>
        public ILog Logger { get; set; }

        
        private Uri BuildApiEndpoint(string endpoint)
        {
            // Builds an absolute URI from BaseAddress, so the HttpClient's own BaseAddress is not
            // used for these calls. A trailing slash on BaseAddress gives a double slash in the
            // path.
            return new Uri(BaseAddress + "/partner/v1/" + endpoint);
        }

        /// <summary>
        /// Property names are lower-case with underscores because they are serialized as the JSON
        /// field names.
        /// </summary>
        private class RequestOTPData
        {
            public string user_email { get; set; }
            public RequestOTPData(string email)
            {
                user_email = email;
            }
        }

        /// <summary>
        /// Issues a request temporary the OTP (one-time password) code used to login and identity you. 
        /// The OTP code is sent to an email address.
        /// </summary>
        /// <param name="emailAddress">email address to send the OTP code to</param>
        public async Task RequestOTPAsync(string emailAddress)
        {
            using (var requestContent = JsonContent.Create(new RequestOTPData(emailAddress)))
            {
                // Any status other than 200 is read as an error body; if that body has no error
                // object, error.message throws a NullReferenceException instead of
                // LanlaFenClientException.
                using (HttpResponseMessage response = await httpClient.PostAsync(this.BuildApiEndpoint("user/auth/otp"), requestContent))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // The body is read but its status field is not checked, so a 200 counts as
                        // success either way.
                        var resp = await response.Content.ReadFromJsonAsync<CFResponseBase>();

                        return;
                    }
                    else
                    {
                        CFErrorResponse errorResponse = await response.Content.ReadFromJsonAsync<CFErrorResponse>();
                        throw new LanlaFenClientException(errorResponse.error.message);
                    }
                }
            }
        }

        private class ValidateCodeData
        {
            public string user_email { get; set; }
            public string auth_pin { get; set; }
            public ValidateCodeData(string email, string authPin)
            {
                user_email = email;
                auth_pin = authPin;
            }
        }

        /// <summary>
        /// Exchanges the emailed OTP code for an auth_token. This auth_token is then used to retrieve the credentials needed to upload 
        /// content.
        /// </summary>
        /// <param name="emailAddress">The email address the OTP was sent to</param>
        /// <param name="otpCode">The received OTP passcode</param>
        /// <returns>Sets and returns the new auth_token. Also updates the Authorization header in the HttpClient it uses. </returns>
        public async Task<string> LoginUserAsync(string emailAddress, string otpCode)
        {
            using (var reqContent = JsonContent.Create(new ValidateCodeData(emailAddress, otpCode)))
            {
                using (HttpResponseMessage resp = await httpClient.PostAsync(this.BuildApiEndpoint("user/auth/validatecode"), reqContent))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var response = await resp.Content.ReadFromJsonAsync<CFValidateCodeResponse>();

                        // A 200 with status false means the code was rejected, which gets its own
                        // message instead of the server's.
                        if (response.status)
                        {
                            // Remove comes first because TryAddWithoutValidation appends a value,
                            // so a second login would leave two Authorization values.
                            httpClient.DefaultRequestHeaders.Remove("Authorization");
                            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                                "Authorization",
                                "Bearer " + response.data.auth_token);

                            return response.data.auth_token;
                        }
                        else
                        {
                            throw new LanlaFenClientException("Invalid OTP code");
                        }
                    }
                    else
                    {
                        CFErrorResponse errorResponse = await resp.Content.ReadFromJsonAsync<CFErrorResponse>();
                        throw new LanlaFenClientException(errorResponse.error.message);
                    }
                }
            }
        }

        /// <summary>
        /// Field names match the JSON the upload endpoint expects.
        /// </summary>
        private class GetUploadCredentialsData
        {
            public string filename { get; set; }
            public long filesize { get; set; }
            public string content_type { get; set; }
            public DateTime time { get; set; }
            public string description { get; set; }

            public GetUploadCredentialsData(string targetFilename, long sourceFilesize, string contentType, DateTime createdTime, string fileDescription)
            {
                filename = targetFilename;
                filesize = sourceFilesize;
                content_type = contentType;
                time = createdTime;
                description = fileDescription;
            }
        }

        /// <summary>
        /// Gets the temporary S3 credentials used to upload a file for the given user token. Issue a temporary AWS S3 token an with upload 
        /// permission for 1 hour worth of access to the Project Lanlafen platform. 
        /// </summary>
        /// <param name="userToken">The user token returned by either the LoginAsync method</param>
        /// <param name="sourceFilePath">The source pathname of the content to be uploaded. 
        /// It is only used to get the content filesize.</param>
        /// <param name="isAudio">Is the content being uploaded audio content</param>
        /// <param name="targetFileName">The target filename of the uploaded content. The same file will be used for both  for transcription and reporting.</param>
        /// <param name="createdTime">The Created date of the source file, or date of upload.</param>
        /// <param name="description">User-specified description. Sets the ‘description’ field on the associated video in the cloud platform.</param>
        /// <returns>Upload credentials</returns>
        public async Task<CFGetUploadCredentialsResponse.CFGetUploadCredentialsResponseData> GetUploadCredentialsAsync(
            string userToken, 
            string sourceFilePath,
            bool isAudio,
            string targetFileName,
            DateTime createdTime, 
            string description)
        {
            // Only the length is read; FileInfo.Length throws FileNotFoundException if the file
            // does not exist.
            var source = new FileInfo(sourceFilePath);

            using (var reqContent = JsonContent.Create(new GetUploadCredentialsData(
                targetFileName,
                source.Length,
                isAudio ? "audio" : "video",
                createdTime.ToUniversalTime(),
                description
                )))
            {
                // The token passed in replaces whatever login set, so the header on the shared
                // HttpClient holds the last token used.
                httpClient.DefaultRequestHeaders.Remove("Authorization");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                    "Authorization",
                    "Bearer " + userToken);

                using (HttpResponseMessage resp = await httpClient.PostAsync(this.BuildApiEndpoint("user/upload"), reqContent))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var response = await resp.Content.ReadFromJsonAsync<CFGetUploadCredentialsResponse>();

                        // Returns only the data part; status in the body is not checked on a 200.
                        return response.data;
                    }
                    else
                    {
                        CFErrorResponse errorResponse = await resp.Content.ReadFromJsonAsync<CFErrorResponse>();
                        throw new LanlaFenClientException(errorResponse.error.message);
                    }
                }
            }
        }

        /// <summary>
        /// A special LanlaFenClientException exception class with a useful exception message passed back from the CF web API, but doesn't expose 
        /// Amazon S3 specific exception classes to consumers.
        /// </summary>
        public class LanlaFenClientException : Exception
        {
            public LanlaFenClientException(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// Uploads a file using the upload credentials gotten by calling GetUploadCredentialsAsync
        /// </summary>
        /// <param name="filepath">Path to the content to upload</param>
        /// <param name="credentials">Credentials needed to upload the content</param>
        /// <param name="progress">IProgress interface to track progress during uploads</param>
        /// <param name="cancellationToken">Cancellation token so caller can cancel task</param>
        /// <exception cref="System.OperationCanceledException">If cancellationToken is cancelled, procssing this task will be cancelled and 
        /// thrown an OperationCanceledException</exception>
        public async Task UploadFileAsync(string filepath, 
            CFGetUploadCredentialsResponse.CFGetUploadCredentialsResponseData credentials,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            try
            {
                // Built from the temporary credentials each time, so each upload uses the session
                // token from its own GetUploadCredentialsAsync call.
                var amazonClient = new AmazonS3Client(
                    credentials.accessKeyId,
                    credentials.secretAccessKey,
                    credentials.sessionToken,
                    RegionEndpoint.GetBySystemName(credentials.region)
                    );

                var transferUtilityConfig = new TransferUtilityConfig()
                {
                    ConcurrentServiceRequests = CONCURRENT_SERVICE_REQUEST_COUNT
                };

                // Disposing the TransferUtility at the end of the block releases its S3 client
                // resources.
                using (var fileTransferUtility = new TransferUtility(amazonClient, transferUtilityConfig))
                {
                    var uploadRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = credentials.bucket,
                        Key = credentials.key,
                        FilePath = filepath,
                        PartSize = PART_SIZE
                    };

                    // The handler calls progress without a null check, so a null progress throws
                    // once upload events arrive.
                    uploadRequest.UploadProgressEvent +=
                        new EventHandler<UploadProgressArgs>
                            (delegate (object o, UploadProgressArgs e)
                            {
                                progress.Report(e.PercentDone);
                            }
                            );

                    Logger.Debug(string.Format("   Calling Amazon.S3.Transfer.TransferUtility.UploadAsync using {0} threads", 
                        transferUtilityConfig.ConcurrentServiceRequests));

                    try
                    {
                        // Cancellation is logged and then rethrown unchanged so callers see
                        // OperationCanceledException, not LanlaFenClientException.
                        await fileTransferUtility.UploadAsync(uploadRequest, cancellationToken);
                    } catch (OperationCanceledException)
                    {
                        Logger.Debug(string.Format("TransferUtility.UploadAsync cancelled"));
                        throw;
                    }

                    Logger.Debug("   TransferUtility.UploadAsync returned successfully");
                }
            } catch (AmazonS3Exception ex)
            {
                Logger.Error("Exception uploading to Amazon S3 service", ex);
                throw new LanlaFenClientException(ex.Message);
            }
        }
    }
}
