using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AxonEvidenceIntegration;
using Common.Logging;
using Xunit;

namespace Integrations.Tests
{
    /// <summary>
    /// Axon Evidence (023) as the server's AxonEvidenceIntegrationController drives it: a client
    /// built with the settings in an object initializer, sign-in, the users list, then
    /// EvidenceUploader's create/attach/write-blocks/complete steps.
    /// </summary>
    [Collection("partner services")]
    public class AxonUploadTests
    {
        readonly PartnerServicesFixture partners;
        readonly ILog log = new Common.Logging.Simple.NoOpLogger();

        public AxonUploadTests(PartnerServicesFixture partners) => this.partners = partners;

        /// <summary>
        /// The secret argument replaces only ClientSecret, and null falls back to the configured
        /// value, so one test can spoil that single credential while keeping the rest valid.
        /// </summary>
        IAxonClient NewClient(string secret = null) => new AxonClient(log)
        {
            BaseAddress = partners.Address + "/axon/api",
            PartnerID = partners.Setting("Axon.PartnerID"),
            ClientID = partners.Setting("Axon.ClientID"),
            ClientSecret = secret ?? partners.Setting("Axon.ClientSecret"),
        };

        EvidenceInfo Info(string owner, string file) => new EvidenceInfo
        {
            OwnerId = owner,
            SourceFilePath = file,
            Title = "Interview 12 (2026-12-01T103005).mkv",
            Description = "Subject: A\nInterviewer: B\nSource: Room 1",
            ExternalId = "CASE-12",
            RecordedOn = new DateTime(2026, 12, 1, 10, 30, 5, DateTimeKind.Utc),
            Notes = "notes",
            MimeType = "video/mp4",
        };

        [Fact]
        public async Task CancelledUpload_CancelsTheEvidence()
        {
            var axon = NewClient();
            await axon.LoginAsync();
            var owner = (await axon.GetUsersAsync()).First();
            var file = PartnerServicesFixture.NewRecording(1000);
            var cancelled = new CancellationTokenSource();
            // The token is already cancelled before UploadAsync is called, so the uploader must
            // stop without sending the recording.
            cancelled.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                new EvidenceUploader(axon, log).UploadAsync(Info(owner.Id, file), new Progress<double>(), cancelled.Token));

            // The axon folder exists only once some upload has reached it, so a missing folder
            // counts as no files.
            Assert.Empty(Directory.Exists(Path.Combine(partners.DataDir, "axon"))
                ? Directory.GetFiles(Path.Combine(partners.DataDir, "axon"), Path.GetFileName(file), SearchOption.AllDirectories) : new string[0]);
            File.Delete(file);
        }

        [Fact]
        public async Task ReadOnlyRecording_IsUploaded()
        {
            var axon = NewClient();
            await axon.LoginAsync();
            var owner = (await axon.GetUsersAsync()).First();
            var file = PartnerServicesFixture.NewRecording(1000);
            File.SetAttributes(file, FileAttributes.ReadOnly);
            // root may write a file whatever its mode says, so the file is made immutable as well
            Assert.Equal(0, PartnerServicesFixture.Run("chattr", $"+i \"{file}\""));
            try
            {
                // UploadAsync returns true on success.
                Assert.True(await new EvidenceUploader(axon, log).UploadAsync(Info(owner.Id, file), new Progress<double>(), CancellationToken.None));
            }
            finally
            {
                // The immutable flag is cleared before deleting, since File.Delete fails on an
                // immutable file; this is in finally so a failed upload still cleans up.
                PartnerServicesFixture.Run("chattr", $"-i \"{file}\"");
                File.Delete(file);
            }

            // Exactly one stored copy with the recording's name must exist.
            Assert.Single(Directory.GetFiles(Path.Combine(partners.DataDir, "axon"), Path.GetFileName(file), SearchOption.AllDirectories));
        }

        [Fact]
        public async Task WrongClientSecret_IsRefused()
        {
            var e = await Assert.ThrowsAsync<AxonEvidenceException>(() => NewClient("not-the-secret").LoginAsync());
            Assert.Equal("Unauthorized", e.Message);
        }
    }
}
