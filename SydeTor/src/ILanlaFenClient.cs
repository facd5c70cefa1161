using System;
using System.Threading;
using System.Threading.Tasks;

using SydeTor.Responses;

using Common.Logging;

namespace SydeTor
{
    /// <summary>
    /// ILanlaFenClient defines how an application calls the "Project Lanlafen" cloud platform.
    /// </summary>
    public interface ILanlaFenClient
    {
        /// <summary>
        /// Changing this after construction changes endpoint URLs but not the HttpClient's
        /// BaseAddress.
        /// </summary>
        string BaseAddress { get; set; }
        ILog Logger { get; set; }
        Task RequestOTPAsync(string emailAddress);
        /// <summary>
        /// On success the returned token is also set as the Authorization header of the client used
        /// for later calls.
        /// </summary>
        Task<string> LoginUserAsync(string emailAddress, string otpCode);
        Task<CFGetUploadCredentialsResponse.CFGetUploadCredentialsResponseData> GetUploadCredentialsAsync(
            string userToken,
            string sourceFilePath,
            bool isAudio,
            string targetFilename,
            DateTime createdTime,
            string description);
        /// <summary>
        /// Cancelling the token ends the upload with OperationCanceledException; S3 service errors
        /// arrive as LanlaFenClientException.
        /// </summary>
        Task UploadFileAsync(string filepath,
            CFGetUploadCredentialsResponse.CFGetUploadCredentialsResponseData credentialsResponseData,
            IProgress<int> progress,
            CancellationToken cancellationToken);



    }
}
