/*
 * Stands in for the partner API client without any network traffic. Each method that succeeds
 * completes at once through Task.FromResult or Task.CompletedTask. Interview calls return a fresh
 * random Guid, the token calls return fixed strings, and the user list is built once and then
 * shared by every instance through a static field. The user-token step rejects every MFA code but
 * one fixed value, so callers can still exercise the failure path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelleTra
{
    /// <summary>
    /// Offline IObtelioClient with fixed sample users; it performs no network calls and keeps no
    /// authentication state.
    /// </summary>
    public class MockObtelioClient : IObtelioClient
    {
        public string ApiAccount => throw new NotImplementedException();

        public string ApiPassword => throw new NotImplementedException();

        public string ApiPath => throw new NotImplementedException();

        public string BaseAddress => throw new NotImplementedException();

        public bool IsAuthenticated => throw new NotImplementedException();

        public bool IsLoggedIn => throw new NotImplementedException();

        public Common.Logging.ILog Logger { get; set; }

        /// <summary>
        /// Plain auto-properties: unlike the real client, setting them adds no request headers, and
        /// neither AuthenticateClientAsync nor GetUserTokenAsync here writes to them.
        /// </summary>
        public string PartnerToken { get ; set ; }
        public string UserToken { get; set; }

        public Task<Guid> AddInterviewAsync(string email, Guid interviewerId, DateTime interviewDateTime, string clientFirstName, string clientLastName, string caseNumber)
        {
            // A new Guid is made on each call, so two calls with identical arguments get different
            // interview ids.
            return Task.FromResult(Guid.NewGuid());
        }

        public Task<Guid> AddInterviewAsync(string email, Guid interviewerId, ObtelioInterviewInfo interviewInfo)
        {
            return Task.FromResult(Guid.NewGuid());
        }

        public Task<string> AuthenticateClientAsync()
        {
            // Returns a fixed token without storing it, so PartnerToken stays as the caller left
            // it.
            return Task.FromResult("partnerToken");
        }

        public Task CancelUploadAsync(string filename, Guid interviewId, UploadInfo uploadInfo)
        {
            return Task.CompletedTask;
        }

        public Task<UploadInfo> GetUploadCredentialsAsync(string email, Guid interviewId, string filename)
        {
            // The nested Credentials object is empty, so every credential string in the result is
            // null, Expiration is default(DateTime) and AttachmentId is Guid.Empty.
            return Task.FromResult(new UploadInfo(new Responses.GetUploadCredentialsResponse() { results = new Responses.GetUploadCredentialsResponse.CredentialsResponseInfo() {Credentials = new Responses.GetUploadCredentialsResponse.CredentialsInfo()} }));
        }

        /// <summary>
        /// Static, so it is shared by all instances and is filled lazily on the first GetUsersAsync
        /// call; the user ids are random per process but stay the same for its lifetime.
        /// </summary>
        static List<ObtelioUser> users = null;
        public Task<List<ObtelioUser>> GetUsersAsync()
        {
            if (users == null)
            {
                users = new List<ObtelioUser>()
                {
                    new ObtelioUser() { FirstName="Jack", LastName="Reacher", Email="jreacher@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="Harry", LastName="Bosch", Email="hbosch@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="Renee", LastName="Ballard", Email="rballard@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="Atlee", LastName="Pine", Email="apine@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="John", LastName="Puller", Email="jpuller@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="Sam", LastName="Tester", Email="stester@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="Alex", LastName="Sample", Email="asample@mail.example", Id=Guid.NewGuid() },
                    new ObtelioUser() { FirstName="Jordan", LastName="Demo", Email="jdemo@mail.example", Id=Guid.NewGuid() }
                };
            }
            // Returns the same list instance each time, so a caller that adds or removes users
            // changes what later calls see.
            return Task.FromResult(users);
        }

        public Task<string> GetUserTokenAsync(string email, string mfaCode)
        {
            // Only the exact string "111111" passes; any other value, including null, throws
            // synchronously before a Task is returned, and the email is ignored.
            if (mfaCode != "111111")
            {
                throw new ObtelioClientException("Invalid MFA code");
            }
            return Task.FromResult("userToken");
        }

        public Task RequestMFACode(string userEmail)
        {
            return Task.CompletedTask;
        }
    }
}
