/*
 * Turns the credentials returned by GetUploadCredentialsAsync into an S3 upload. UploadInfo copies
 * the response's results, and UploadCredentials copies its temporary key, secret, session token
 * and region. Uploader builds an S3 client from those once, in its constructor. UploadAsync then
 * sends a local file to the bucket and key named in an UploadInfo through TransferUtility,
 * reporting percent progress. S3 service errors are logged and rethrown as ObtelioClientException,
 * and Logger must be set before UploadAsync because it is used without a null check.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Threading;
using System.Text.Json.Serialization;
using CalneVo.LoggingWebRequestHandlers;
using Common.Logging.Factory;

namespace PelleTra
{
    public class UploadCredentials
    {
        /// <summary>
        /// Internal, so only code in this library builds credentials, always from a deserialized
        /// response.
        /// </summary>
        internal UploadCredentials(Responses.GetUploadCredentialsResponse.CredentialsInfo info)
        {
            this.Reg = info.reg;
            this.AccessKey = info.accessKey;
            this.SecretKey = info.secretKey;
            this.SessionToken = info.sessionToken;
            this.Expiration = info.expiration;
            this.Region = info.region;
            this.MaxUploadDuration = info.maxUploadDuration;
        }

        public string Reg { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string SessionToken { get; set; }
        public DateTime Expiration { get; set; }
        public string Region { get; set; }
        public long MaxUploadDuration { get; set; }
    }

    public class Uploader : IObtelioUploader
    {
        public Common.Logging.ILog Logger { get; set; }

        UploadCredentials credentials;
        IAmazonS3 s3Client;

        /// <summary>
        /// The constructor's UploadInfo fixes the credentials and region, while UploadAsync takes
        /// the bucket and key from its own UploadInfo argument, so both normally come from the same
        /// GetUploadCredentialsAsync call.
        /// </summary>
        public Uploader(UploadInfo ui)
        {
            this.credentials = ui.Credentials;
            // The region string, such as "us-east-1", is looked up by its system name to choose
            // the S3 endpoint.
            this.s3Client = new AmazonS3Client(credentials.AccessKey, credentials.SecretKey, credentials.SessionToken, Amazon.RegionEndpoint.GetBySystemName(credentials.Region));
        }

        public async Task<Boolean> UploadAsync(String sourceFilePath, UploadInfo uploadInfo, IProgress<int> progress, CancellationToken cancellationToken)
        {
            Logger.Debug("Enter PelleTra.Uploader.UploadAsync (source file = " + sourceFilePath + ")");

            try
            {
                // Allows up to 10 parts to be sent in parallel.
                TransferUtilityConfig config = new TransferUtilityConfig { ConcurrentServiceRequests = 10 };
                using (TransferUtility fileTransferUtility = new TransferUtility(s3Client, config))
                {
                    // Parts are 5 MiB (5 × 1024 × 1024 bytes), so a 23 MiB file sent in parts goes
                    // up as four full parts and a final 3 MiB part.
                    TransferUtilityUploadRequest fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = uploadInfo.Bucket,
                        Key = uploadInfo.Key,
                        FilePath = sourceFilePath,
                        PartSize = 5242880 // minimum allowed
                    };

                    if (progress != null)
                    {
                        // PercentDone (0 to 100) is forwarded as-is; the event fires on transfer
                        // threads, so the IProgress implementation decides how it reaches the
                        // caller's context.
                        fileTransferUtilityRequest.UploadProgressEvent += delegate (object o, UploadProgressArgs e)
                        {
                            progress.Report(e.PercentDone);
                        };
                    }

                    Logger.Debug(String.Format("   Calling Amazon.S3.Transfer.TransferUtility.UploadAsync using {0} threads", config.ConcurrentServiceRequests));
                    // A cancelled token surfaces as OperationCanceledException, and like any error
                    // that is not an AmazonS3Exception (a missing file, for example), it passes
                    // through uncaught.
                    await fileTransferUtility.UploadAsync(fileTransferUtilityRequest, cancellationToken);
                    Logger.Debug("   TransferUtility.UploadAsync returned successfully");
                }
            }
            catch (AmazonS3Exception ex)
            {
                Logger.Error("Exception uploading to Amazon S3 service", ex);
                // Only the message is carried over; the original exception goes to the log, not to
                // the new exception.
                throw new ObtelioClientException(ex.Message);
            }

            Logger.Debug("Exit PelleTra.Uploader.UploadAsync ");
            // Failures throw, so this method only ever returns true.
            return true;
        }
    }

    public class UploadInfo
    {
        public UploadCredentials Credentials { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public long UploadLimit { get; set; }
        public string Bucket { get; set; }
        public Guid AttachmentId { get; set; }
        public string Key { get; set; }

        /// <summary>
        /// Expects ucr.results and its Credentials to be non-null, or construction throws
        /// NullReferenceException.
        /// </summary>
        internal UploadInfo(Responses.GetUploadCredentialsResponse ucr)
        {
            var results = ucr.results;
            this.Credentials = new UploadCredentials(results.Credentials);
            this.FirstName = results.FirstName;
            this.LastName = results.LastName;
            this.Email = results.Email;
            this.UploadLimit = results.UploadLimit;
            this.Bucket = results.Bucket;
            this.Key = results.Key;
            this.AttachmentId = results.AttachmentId;
        }
    }
}
