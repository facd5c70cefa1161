/*
 * Offline version of the LanlaFen client. It accepts a fixed set of addresses for code requests
 * and one fixed code for login, and it returns constant upload credentials. Its upload only
 * reports progress on a timer and never reads the file. A login token from LoginUserAsync is never
 * checked by the later calls, so they succeed whatever token or credentials they receive.
 */
using SydeTor;
using static SydeTor.Responses.CFGetUploadCredentialsResponse;
using Common.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.Controllers.Integrations.LanlaFen
{
    internal class DemoLanlaFenClient : ILanlaFenClient
    {
        // This is not felt to be a security risk because this code runs only in demo mode and because no real 
        // credentials are ever sent to LanlaFen anyway.
        #pragma warning disable S2068 // Hidden Credentials
        private static List<string> Users = new List<string>(){
                "demo.user1@demo.example",
                "demo.user2@demo.example",
                "demo.user3@demo.example",
                "demo.user4@demo.example",
                "demo.user5@demo.example",
                "demo.user6@demo.example",
                "demo.user7@demo.example",
                "demo.user8@demo.example" };

        public DemoLanlaFenClient()
        {
        }

        public string BaseAddress { get; set; }
        public ILog Logger { get; set; }
        /// <summary>
        /// The arguments are not read. Every call gets the same constant fields, and expiration is
        /// simply the current local time.
        /// </summary>
        public Task<CFGetUploadCredentialsResponseData> GetUploadCredentialsAsync(string userToken, string sourceFilePath, bool isAudio, string targetFilename, DateTime createdTime, string description)
        {
            return Task.FromResult<CFGetUploadCredentialsResponseData>(new CFGetUploadCredentialsResponseData()
            {
                bucket = "bucket",
                accessKeyId = "accessKeyId",
                expiration = DateTime.Now,
                file_id = 1,
                key = "key",
                region = "region",
                secretAccessKey = "secretAccessKey",
                sessionToken = "sessionToken"
            });
        }

        public Task<string> LoginUserAsync(string emailAddress, string otpCode)
        {
            // The email address is ignored. Any code other than the literal here makes the call
            // throw the same exception type as the real client, so the controller's catch handles
            // demo failures the same way.
            if (otpCode.Equals("111111"))
            {
                return Task.FromResult("token");
            }
            else
            {
                throw new LanlaFenClient.LanlaFenClientException("Validation Code Is Invalid");
            }
        }

        public Task RequestOTPAsync(string emailAddress)
        {
            // Users holds only lowercase entries and the input is lowercased before the check, so
            // the match ignores case. A null address throws NullReferenceException rather than the
            // client exception.
            if (emailAddress.ToLower().Equals("support@demo.example") || Users.Contains(emailAddress.ToLower()))
            {
                return Task.CompletedTask;
            }
            else
            {
                throw new LanlaFenClient.LanlaFenClientException("User Not Found Or Active");
            }
        }

        public async Task UploadFileAsync(string filepath, CFGetUploadCredentialsResponseData credentialsResponseData, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Reports 0, 10 … 90, each followed by a 2-second wait, so a full run takes about 20
            // seconds and 100 is never reported. Cancellation is checked before each step, so it
            // takes effect within one wait.
            for (int progressvalue = 0; progressvalue < 10; progressvalue++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // The controller catches this exception type and marks the export as
                    // cancelled.
                    throw new OperationCanceledException();
                }

                progress.Report(10 * progressvalue);
                await Task.Delay(2 * 1000);
            }
        }
        #pragma warning restore S2068 // Hidden Credentials
    }
}
