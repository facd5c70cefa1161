/*
 * Tests importing a file, playback and download, deleting a recording and its file, the audit
 * trail, and a batch of GET requests sent as one multipart POST. Media is made with ffmpeg in the
 * server's recordings folder or by server.Record, and results are checked against the files on
 * disk. The delete test waits for a background job to remove the file, so it polls the file system
 * instead of asserting at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using Xunit;

namespace ServerJobs.Tests
{
    [Collection("Server")]
    public class FileJobsTests
    {
        readonly ServerFixture server;
        public FileJobsTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void ImportRecording()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var file = Path.Combine(server.RecordingsDir, "imported.mp4");
            // ffmpeg writes a 2 s test pattern with tone into the recordings folder; an exit code
            // of 0 means the file was made.
            Assert.Equal(0, ServerFixture.Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration=2:size=320x240:rate=15 -f lavfi -i sine=duration=2 -c:v mpeg4 -c:a aac \"{file}\""));
            var rec = client.ImportRecordingAsync(new Recording
            {
                CaseNumber = "IMP-1", Subject = "Imported", DateRecorded = DateTime.Now, RecordingType = RecordingType.Imported,
                RecordingStatus = RecordingStatus.Completed, VideoFile = file, OriginalRecording = file,
            }).Result;
            // Duration is in ticks; a 2 s file must come back between 1.9 s and 2.5 s, that is
            // 19,000,000 to 25,000,000 ticks.
            Assert.InRange(rec.Duration.Value, TimeSpan.FromSeconds(1.9).Ticks, TimeSpan.FromSeconds(2.5).Ticks);
            Assert.Contains(client.GetRecordings(), r => r.RecordingID == rec.RecordingID && r.CaseNumber == "IMP-1");
            // Only a video message may be posted; a recording comes from a recorder.
            Assert.Equal(HttpStatusCode.BadRequest, Jobs.StatusOf(() => client.ImportRecordingAsync(new Recording
            {
                DateRecorded = DateTime.Now, RecordingType = RecordingType.Local, RecordingStatus = RecordingStatus.Completed, VideoFile = file,
            }).Wait()));
        }

        [Fact]
        public void PlaybackAndDownload()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var rec = server.Record(client);
            var media = client.GetPlaybackFileAsync(rec).Result;
            // The playback URI must point at the recording's own file on disk.
            Assert.Equal(rec.VideoFile, media.FileURI.LocalPath);
            using (var download = client.GetStreamAsync($"Recording/{rec.RecordingID}/Download?op=1").Result)
            using (var copy = new MemoryStream())
            {
                download.CopyTo(copy);
                // The download must match the file on disk byte for byte.
                Assert.Equal(File.ReadAllBytes(rec.VideoFile), copy.ToArray());
            }
            var other = server.SignIn(ServerFixture.Other);
            // A user the recording was not shared with may not play it back.
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => other.GetPlaybackFileAsync(rec).Wait()));
        }

        [Fact]
        public void DeleteAndPurgeFiles()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var admin = server.SignIn(ServerFixture.Admin);
            var rec = server.Record(client);
            Assert.True(File.Exists(rec.VideoFile));
            // An interviewer may not delete; the administrator may.
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => client.DeleteRecording(rec.RecordingID)));
            admin.DeleteRecording(rec.RecordingID);
            Assert.DoesNotContain(admin.GetRecordings(), r => r.RecordingID == rec.RecordingID);
            // The delete job removes the recording's file.
            for (int i = 0; i < 60 && File.Exists(rec.VideoFile); i++) Thread.Sleep(1000);
            Assert.False(File.Exists(rec.VideoFile));
        }

        [Fact]
        public void AuditTrail()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var admin = server.SignIn(ServerFixture.Admin);
            var rec = server.Record(client);
            // An explicit login adds a login entry to the trail, which the report checks below
            // look for.
            client.LoginAsync(client.GetCurrentUserFromServer().Result).Wait();
            client.GetPlaybackFileAsync(rec).Wait();
            // Each trace is read as its formatted message, or its raw payload when there is none.
            var traces = client.GetTracesForRecordingAsync(rec.RecordingID).Result.Select(t => t.FormattedMessage ?? t.Payload).ToList();
            Assert.Contains(traces, t => t.Contains("tart"));
            // On failure the assertion message lists every trace that was found.
            Assert.True(traces.Count >= 3, string.Join("\n", traces));
            Assert.Contains(admin.GetTracesAsync().Result, t => (t.Payload ?? "").Contains(ServerFixture.Interviewer));
            // The login is in the user's trail and in the audit report.
            Assert.Contains(ServerFixture.Interviewer + " logged in", admin.GetStringAsync("Traces?userName=" + ServerFixture.Interviewer).Result);
            Assert.Contains(ServerFixture.Interviewer + " logged in", admin.GetStringAsync("Report/Audit").Result);
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => client.GetTracesAsync().Wait()));
        }

        [Fact]
        public void BatchRequest()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var rec = server.Record(client);
            var bookmark = client.CreateBookmark(new Bookmark { RecordingID = rec.RecordingID, MediaTime = 1, Description = "in batch" });
            // Each GET becomes one part of a multipart/mixed body, and the server answers with one
            // part per request in the same order.
            var batch = new MultipartContent("mixed");
            foreach (var path in new[] { $"Recording/{rec.RecordingID}/Bookmarks/{bookmark.BookmarkID}", "Recorders/1", "Recording/999999" })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(client.BaseAddress, "api/v1/" + path));
                // Each inner request carries the same verification token the client sends on its
                // own calls.
                request.Headers.Add("RequestVerificationToken", client.HttpClient.DefaultRequestHeaders.GetValues("RequestVerificationToken"));
                var part = new HttpMessageContent(request);
                part.Headers.Remove("Content-Type");
                // The header is added without validation so the parameter is kept as written.
                part.Headers.TryAddWithoutValidation("Content-Type", "application/http; msgtype=request");
                batch.Add(part);
            }
            var response = client.HttpClient.PostAsync("api/v1/batch", batch).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var answers = response.Content.ReadAsMultipartAsync().Result.Contents.Select(c => c.ReadAsHttpResponseMessageAsync().Result).ToList();
            // The missing recording gives 403 inside the batch while the batch itself is 200, as a
            // missing recording did for bookmarks.
            Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.Forbidden }, answers.Select(a => a.StatusCode).ToArray());
            Assert.Contains("in batch", answers[0].Content.ReadAsStringAsync().Result);
            Assert.Contains("Field Interviewer", answers[1].Content.ReadAsStringAsync().Result);
        }
    }
}
