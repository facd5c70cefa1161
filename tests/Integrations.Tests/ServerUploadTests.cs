/*
 * Drives the server's Integrations routes through the partner-services fixture and checks each
 * upload end to end: the HTTP reply, the last Export row, the hub messages and the bytes the
 * partner side stored. Upload is shared by all four services: it drains old hub messages, posts
 * the request, checks the reply and Export row, then polls for progress messages. The LanlaFen and
 * Obtelio tests first sign in with a code the fixture captured from mail. The Graph and Axon tests
 * pass a token or user id directly. Stored files are compared byte for byte with the recording or
 * the converted MP4.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Integrations.Tests
{
    /// <summary>
    /// The uploads as the client asks the server for them (client job 17, server jobs 12 to 14):
    /// each ends with the file held by the partner service's stand-in, the Export row with its
    /// final status, and the progress messages sent to the client's hub connection.
    /// </summary>
    [Collection("partner services")]
    public class ServerUploadTests
    {
        /// <summary>
        /// Export status that LastExport reports for a finished upload.
        /// </summary>
        const int Succeeded = 0;
        readonly PartnerServicesFixture partners;

        public ServerUploadTests(PartnerServicesFixture partners) => this.partners = partners;

        /// <summary>Posts the upload and checks what the client and the server's database are told.</summary>
        List<(string method, JsonElement[] args)> Upload(UploadServer server, int recid, string route, object uploadInfo, string service, string target)
        {
            // Draining the hub first drops messages from earlier calls, so those checked below
            // come from this upload.
            server.HubMessages();
            var result = server.Send(HttpMethod.Post, $"Integrations/{route}/{recid}?clientid={server.ConnectionId}", uploadInfo);
            Assert.True(result.GetProperty("status").GetInt32() == 0 /* success */, result.GetProperty("statusMsg").GetString());

            // The Export row holds the service and the target filename with the extension of the
            // file sent: Case L becomes Case L.dvr-ms.
            Assert.Equal((Succeeded, service + "/" + target), server.LastExport(recid));
            var messages = server.HubMessages();
            // Polls at most 20 times 250 ms, about five seconds, until a progress message arrives,
            // since one can come after the reply.
            for (int i = 0; i < 20 && !messages.Any(m => m.method == "recordingUploadProgress"); i++)
            {
                Thread.Sleep(250); // progress reports are posted to the request's context
                messages.AddRange(server.HubMessages());
            }
            var upload = messages.Where(m => m.method.StartsWith("recordingUpload")).ToList();
            Assert.Contains(upload, m => m.method == "recordingUploadStarted" && m.args[0].GetInt32() == recid);
            Assert.Contains(upload, m => m.method == "recordingUploadComplete" && m.args[0].GetInt32() == recid);
            // The second argument of a progress message is a percentage, which must lie between 0
            // and 100.
            Assert.All(upload.Where(m => m.method == "recordingUploadProgress"), m => Assert.InRange(m.args[1].GetDouble(), 0, 100));
            Assert.Contains(upload, m => m.method == "recordingUploadProgress");
            return upload;
        }

        /// <summary>An MP4 made from a recording decodes through, lasts as long as the recording and holds its tone (about -21 dB; read in the wrong byte order, about -5).</summary>
        static void AssertPlaysAsTheRecording(string mp4, long durationTicks)
        {
            // -loglevel +level tags each log line with its level, so any decode error shows as
            // [error]; volumedetect adds the mean level.
            var psi = new ProcessStartInfo("ffmpeg", $"-nostdin -loglevel +level -i \"{mp4}\" -af volumedetect -f null -") { UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string log = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.DoesNotContain("[error]", log);
                // The last time= value is the position decoding reached, which must be within one
                // second, 10,000,000 ticks, of the recording's length.
                var time = Regex.Matches(log, @"time=([\d:.]+)").Cast<Match>().Last().Groups[1].Value;
                Assert.InRange(TimeSpan.Parse(time, CultureInfo.InvariantCulture).Ticks, durationTicks - 10000000, durationTicks + 10000000);
                // The -24 to -18 dB range brackets the tone's expected -21 dB and excludes the -5
                // dB of wrongly ordered samples.
                Assert.InRange(double.Parse(Regex.Match(log, @"mean_volume: (-?[\d.]+) dB").Groups[1].Value, CultureInfo.InvariantCulture), -24, -18);
            }
        }

        /// <summary>What the client loads before it offers an upload: the services and a recording's formats.</summary>
        [Fact]
        public void SupportedIntegrationsAndFormats_AsTheClientLoadsThem()
        {
            var server = partners.Server;
            int recid = server.AddRecording("formats.mkv", "CASE-F");

            var integrations = UploadServer.Items(server.Get("Integrations/Common/SupportedIntegrations"))
                .Select(i => (i.GetProperty("Name").GetString(), i.GetProperty("Mode").GetInt32())).ToList();
            // Order is checked too, and each service has Mode 1.
            Assert.Equal(new[] { ("LanlaFen", 1), ("AxonEvidence", 1), ("Obtelio", 1), ("MicrosoftGraph", 1) }, integrations);
            var formats = UploadServer.Items(server.Get($"Integrations/Common/SupportedFormats/{recid}")).Select(f => f.GetProperty("Format").GetInt32());
            // A recording just added offers only the Original format (0).
            Assert.Equal(new[] { 0 /* Original */ }, formats);
        }

        [Fact]
        public void LanlaFen_UploadThroughTheServer()
        {
            const string email = "analyst@example.org";
            var server = partners.Server;
            // Record returns the new recording's id and its duration in ticks for the playback
            // check.
            var (recid, duration) = server.Record(6);

            Assert.Equal(0, server.Get($"Integrations/LanlaFen/request_otp?emailAddress={email}").GetProperty("result").GetProperty("status").GetInt32());
            // The OTP is the one the partner fixture recorded as mailed to this address.
            var login = server.Get($"Integrations/LanlaFen/validate_otp?emailAddress={email}&otp={partners.Mailed("lanlafen", email)}");
            var userToken = login.GetProperty("userToken").GetString();
            // Standard MP4: converted (020) and cached before the upload.
            var messages = Upload(server, recid, "LanlaFen/upload_recording", new { uploadService = 4, uploadFormat = 3, userToken, emailAddress = email, targetFilename = "Case L" },
                "LanlaFen", "Case L.dvr-ms");
            // The first message is the preparing notice, since conversion runs before the upload
            // starts.
            Assert.Equal("recordingUploadPreparing", messages.First().method);

            // The object key starts with the email address and ends with the target filename;
            // Single requires exactly one match.
            var key = partners.S3Keys(partners.Setting("LanlaFen.Bucket")).Single(k => k.StartsWith(email + "/") && k.EndsWith("/Case L.dvr-ms"));
            // The converted MP4 sits in the cache folder, and its bytes must equal the uploaded
            // object.
            var mp4 = Directory.GetFiles(Path.Combine(server.RecordingsDir, "cache"), "*.mp4").Single();
            Assert.Equal(File.ReadAllBytes(mp4), partners.S3Object(partners.Setting("LanlaFen.Bucket"), key));
            AssertPlaysAsTheRecording(mp4, duration);
        }

        [Fact]
        public void Obtelio_UploadThroughTheServer()
        {
            const string email = "advocate@example.org";
            var server = partners.Server;
            var (recid, duration) = server.Record(6);

            var login = server.Get($"Integrations/Obtelio/login?emailAddress={email}");
            var info = new
            {
                uploadService = 3, uploadFormat = 3 /* StandardMp4: converted beside the recording */, targetFilename = "Case O",
                PartnerToken = login.GetProperty("PartnerToken").GetString(),
                UserId = login.GetProperty("UserId").GetString(),
                EmailAddress = email,
                SubjectFirstName = "Alex", SubjectLastName = "Ray",
                UserToken = (string)null,
            };
            // The MFA code is posted with the login details; UserToken is still null at this
            // point.
            var validated = server.Send(HttpMethod.Post, $"Integrations/Obtelio/validate_mfa?mfaCode={partners.Mailed("obtelio", email)}", info);
            Assert.Equal(0, validated.GetProperty("result").GetProperty("status").GetInt32());
            // The upload sends the same details with the UserToken the validation returned.
            Upload(server, recid, "Obtelio/upload_recording", new
            {
                info.uploadService, info.uploadFormat, info.targetFilename, info.PartnerToken, info.UserId, info.EmailAddress, info.SubjectFirstName, info.SubjectLastName,
                UserToken = validated.GetProperty("UserToken").GetString(),
            }, "Obtelio", "Case O.dvr-ms");

            var key = partners.S3Keys(partners.Setting("Obtelio.Bucket")).Single(k => k.EndsWith("/Case O.dvr-ms"));
            // For Obtelio the converted MP4 lies in the recordings folder itself, not in cache.
            var mp4 = Directory.GetFiles(server.RecordingsDir, "*.mp4").Single();
            Assert.Equal(File.ReadAllBytes(mp4), partners.S3Object(partners.Setting("Obtelio.Bucket"), key));
            AssertPlaysAsTheRecording(mp4, duration);
        }

        [Fact]
        public void WrongCodes_AreRefusedThroughTheServer()
        {
            var server = partners.Server;
            const string lanlaFenUser = "detective@example.org", obtelioUser = "interviewer@example.org";
            server.Get($"Integrations/LanlaFen/request_otp?emailAddress={lanlaFenUser}");
            var otp = server.Get($"Integrations/LanlaFen/validate_otp?emailAddress={lanlaFenUser}&otp={Wrong(partners.Mailed("lanlafen", lanlaFenUser))}");
            Assert.Equal(1 /* failure */, otp.GetProperty("result").GetProperty("status").GetInt32());
            Assert.Equal("Invalid OTP code", otp.GetProperty("result").GetProperty("statusMsg").GetString());
            // A refused code yields an empty user token.
            Assert.Equal("", otp.GetProperty("userToken").GetString());

            var login = server.Get($"Integrations/Obtelio/login?emailAddress={obtelioUser}");
            var mfa = server.Send(HttpMethod.Post, $"Integrations/Obtelio/validate_mfa?mfaCode={Wrong(partners.Mailed("obtelio", obtelioUser))}", new
            {
                PartnerToken = login.GetProperty("PartnerToken").GetString(), EmailAddress = obtelioUser,
            });
            Assert.Equal(1 /* failure */, mfa.GetProperty("result").GetProperty("status").GetInt32());
            Assert.Equal("Invalid MFA code", mfa.GetProperty("result").GetProperty("statusMsg").GetString());
        }

        /// <summary>
        /// Adds one and wraps at a million, keeping six digits, so the result always differs from
        /// the code: 123456 gives 123457, 999999 gives 000000.
        /// </summary>
        static string Wrong(string code) => ((int.Parse(code) + 1) % 1000000).ToString("D6");

        /// <summary>OneDrive through Microsoft Graph, signed in on behalf of the user through the Azure AD stand-in.</summary>
        [Fact]
        public void MicrosoftGraph_UploadThroughTheServer()
        {
            var server = partners.Server;
            // Long enough for more than one 320 KiB chunk: progress is reported while the upload runs.
            int recid = server.AddRecording("graph.mkv", "CASE-G", 20);
            Upload(server, recid, "MicrosoftGraph/Upload", new { uploadService = 0, uploadFormat = 0, targetFilename = "Case G", oboToken = "user-assertion" },
                "OneDrive", "Case G.mkv");

            // OneDrive files land under the graph data folder in a directory named by the second
            // '|'-separated field of Graph.User.
            var stored = Path.Combine(partners.DataDir, "graph", "onedrive", partners.Setting("Graph.User").Split('|')[1], "Case G.mkv");
            // Format 0 sends the recording unchanged, so the stored bytes equal graph.mkv.
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.RecordingsDir, "graph.mkv")), File.ReadAllBytes(stored));
        }

        [Fact]
        public void Axon_UploadThroughTheServer()
        {
            var server = partners.Server;
            int recid = server.AddRecording("axon.mkv", "CASE-A");

            // The Axon user jsmith is looked up in the server's list, and its Id is chosen as the
            // upload's user.
            var owner = UploadServer.Items(server.Get("Integrations/AxonEvidence/Users")).Single(u => u.GetProperty("UserName").GetString() == "jsmith");
            Upload(server, recid, "AxonEvidence/Upload", new { uploadService = 2, uploadFormat = 0, targetFilename = "Case A", userId = owner.GetProperty("Id").GetString() },
                "AxonEvidence", "Case A.mkv");

            // Axon keeps the source file name at some depth under its data folder, and exactly one
            // such file must exist.
            var stored = Directory.GetFiles(Path.Combine(partners.DataDir, "axon"), "axon.mkv", SearchOption.AllDirectories).Single();
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.RecordingsDir, "axon.mkv")), File.ReadAllBytes(stored));
        }
    }
}
