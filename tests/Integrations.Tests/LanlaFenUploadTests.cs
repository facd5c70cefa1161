using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using SydeTor;
using Xunit;

namespace Integrations.Tests
{
    /// <summary>
    /// LanlaFen (026) as the server's SydeTorController drives it, one client per request as the
    /// controller makes them: request a one-time code, validate it, get upload credentials, then
    /// the upload to S3.
    /// </summary>
    [Collection("partner services")]
    public class LanlaFenUploadTests
    {
        const string email = "detective@example.org";
        readonly PartnerServicesFixture partners;
        readonly ILog log = new Common.Logging.Simple.NoOpLogger();

        public LanlaFenUploadTests(PartnerServicesFixture partners) => this.partners = partners;

        ILanlaFenClient NewClient() => new LanlaFenClient(partners.Address + "/lanlafen", log);

        [Fact]
        public async Task Recording_IsUploadedToS3_WithTheMailedCode()
        {
            await NewClient().RequestOTPAsync(email);
            var token = await NewClient().LoginUserAsync(email, partners.Mailed("lanlafen", email));

            var file = PartnerServicesFixture.NewRecording(300000);
            var client = NewClient();
            var credentials = await client.GetUploadCredentialsAsync(token, file, false, "Interview 12 (2026-12-01T103005).mkv",
                new DateTime(2026, 12, 1, 10, 30, 5), "Case: 12\nSubject: A");
            var progress = new Reports<int>();
            await client.UploadFileAsync(file, credentials, progress, CancellationToken.None);

            Assert.EndsWith("/Interview 12 (2026-12-01T103005).mkv", credentials.key);
            Assert.Equal(File.ReadAllBytes(file), partners.S3Object(credentials.bucket, credentials.key));
            Assert.Equal(100, progress.Values[progress.Values.Count - 1]);
            File.Delete(file);
        }

        [Fact]
        public async Task WrongCode_IsRefused()
        {
            await NewClient().RequestOTPAsync(email);
            var wrong = ((int.Parse(partners.Mailed("lanlafen", email)) + 1) % 1000000).ToString("D6");

            var e = await Assert.ThrowsAsync<LanlaFenClient.LanlaFenClientException>(() => NewClient().LoginUserAsync(email, wrong));
            Assert.Equal("Invalid OTP code", e.Message);
        }
    }
}
