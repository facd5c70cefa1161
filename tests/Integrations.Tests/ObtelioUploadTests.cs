using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using PelleTra;
using Xunit;

namespace Integrations.Tests
{
    /// <summary>
    /// Obtelio (014) as the server's PelleTraController drives it, one client per request as the
    /// controller makes them: partner sign-in, the users list and an MFA code; the user token for
    /// the code; then the interview, its upload credentials and the upload to S3.
    /// </summary>
    [Collection("partner services")]
    public class ObtelioUploadTests
    {
        const string email = "interviewer@example.org";
        readonly PartnerServicesFixture partners;
        readonly ILog log = new Common.Logging.Simple.NoOpLogger();

        public ObtelioUploadTests(PartnerServicesFixture partners) => this.partners = partners;

        IObtelioClient NewClient() =>
            new ObtelioClient(partners.Address, partners.Setting("Obtelio.ApiAccount"), partners.Setting("Obtelio.ApiPassword"), log) { Logger = log };

        /// <summary>The login request: partner token and user id, and a code mailed to the user.</summary>
        async Task<(string partnerToken, Guid userId)> LoginAsync()
        {
            var client = NewClient();
            var partnerToken = await client.AuthenticateClientAsync();
            var user = (await client.GetUsersAsync()).Find(u => u.Email == email);
            await client.RequestMFACode(email);
            return (partnerToken, user.Id);
        }

        [Fact]
        public async Task Recording_IsUploadedToS3_WithTheMailedCode()
        {
            var (partnerToken, userId) = await LoginAsync();
            var validate = NewClient();
            validate.PartnerToken = partnerToken;
            var userToken = await validate.GetUserTokenAsync(email, partners.Mailed("obtelio", email));

            var client = NewClient();
            client.PartnerToken = partnerToken;
            client.UserToken = userToken;
            var interviewId = await client.AddInterviewAsync(email, userId, new ObtelioInterviewInfo
            {
                InterviewDate = new DateTime(2026, 12, 1, 10, 30, 5),
                CaseNumber = "CASE-12",
                SubjectFirstName = "Alex",
                SubjectLastName = "",
            });
            var upload = await client.GetUploadCredentialsAsync(email, interviewId, "Interview 12 (2026-12-01T103005).mkv");
            var file = PartnerServicesFixture.NewRecording(200000);
            var progress = new Reports<int>();
            IObtelioUploader uploader = new Uploader(upload) { Logger = log };

            Assert.True(await uploader.UploadAsync(file, upload, progress, CancellationToken.None));

            Assert.Equal(email, upload.Email);
            Assert.Equal(File.ReadAllBytes(file), partners.S3Object(upload.Bucket, upload.Key));
            Assert.Equal(100, progress.Values[progress.Values.Count - 1]);
            File.Delete(file);
        }

        [Fact]
        public async Task WrongMfaCode_IsRefused()
        {
            var (partnerToken, _) = await LoginAsync();
            var wrong = ((int.Parse(partners.Mailed("obtelio", email)) + 1) % 1000000).ToString("D6");
            var validate = NewClient();
            validate.PartnerToken = partnerToken;

            var e = await Assert.ThrowsAsync<ObtelioClientException>(() => validate.GetUserTokenAsync(email, wrong));
            Assert.Equal("Invalid MFA code", e.Message);
        }
    }
}
