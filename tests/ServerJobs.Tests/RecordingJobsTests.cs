/*
 * Holds Jobs.StatusOf, which the tests here and in the other server test classes use to get the
 * HTTP status of a refused call, and tests sign-in and sign-out, a server restart, the help page
 * and a start and stop of a recording. Calls go through the signed-in web client or, for anonymous
 * requests, a plain HttpClient or WebClient. The start and stop test depends on timing: a stop
 * right after a start is refused with 429, so it sleeps before stopping and bounds the duration.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.WebClient.Exceptions;
using Xunit;

namespace ServerJobs.Tests
{
    static class Jobs
    {
        /// <summary>The HTTP status of the error answer that the client's call throws.</summary>
        public static HttpStatusCode StatusOf(Action call)
        {
            // The call must throw; an error from an async call waited on arrives wrapped in an
            // AggregateException.
            var e = Assert.ThrowsAny<Exception>(call);
            // Flatten reaches HTTP errors nested in more than one AggregateException; an error
            // thrown directly is taken as it is.
            var http = (e as AggregateException)?.Flatten().InnerExceptions.OfType<SimpleHttpRequestException>().FirstOrDefault() ?? e as SimpleHttpRequestException;
            // An error that is not an HTTP error answer fails the test here.
            Assert.NotNull(http);
            return http.StatusCode;
        }
    }

    [Collection("Server")]
    public class RecordingJobsTests
    {
        readonly ServerFixture server;
        public RecordingJobsTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void SignInAndOut()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var user = client.GetCurrentUserFromServer().Result;
            Assert.Equal(ServerFixture.Interviewer, user.UserName);
            Assert.True(user.CanStartStopWebRecording);
            Assert.False(user.CanAdministrateSystem);
            var login = client.LoginAsync(user).Result;
            // The login result must name the same user as the current-user call.
            Assert.Equal(user.Id, login.UserID);
            Assert.Equal(ServerFixture.Interviewer, login.User.UserName);
            client.LogoutAsync(user.Id).Wait();
            // A wrong password is not signed in; no credentials get a Basic challenge.
            Assert.Equal(HttpStatusCode.Unauthorized, Jobs.StatusOf(() => server.SignIn(ServerFixture.Interviewer, "wrong")));
            using (var anonymous = new HttpClient())
            {
                var challenge = anonymous.GetAsync(server.Url + "api/v1/User/current").Result;
                Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
                Assert.Equal("Basic", challenge.Headers.WwwAuthenticate.Single().Scheme);
            }
        }

        [Fact]
        public void RestartKeepsTheSignedInUser()
        {
            int id = server.SignIn(ServerFixture.Interviewer).GetCurrentUserFromServer().Result.Id;
            // The log marker is counted before the restart, so the check after it needs exactly
            // one more start, whatever ran earlier.
            int started = Regex.Matches(server.ServerLog, "WebApi Initialization complete").Count;
            server.Restart();
            Assert.Equal(started + 1, Regex.Matches(server.ServerLog, "WebApi Initialization complete").Count);
            // Signing in again after the restart must give the same user id.
            Assert.Equal(id, server.SignIn(ServerFixture.Interviewer).GetCurrentUserFromServer().Result.Id);
        }

        [Fact]
        public void HelpPageListsTheApi()
        {
            using (var anonymous = new WebClient())
                Assert.Contains("GET api/v1/User/current", anonymous.DownloadString(server.Url + "Help"));
        }

        [Fact]
        public void StartAndStopRecording()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var me = client.GetCurrentUserFromServer().Result;
            var started = client.StartRecording();
            Assert.Equal(RecordingStatus.InProgress, started.RecordingStatus);
            // The new recording's file must lie under the server's recordings folder.
            Assert.StartsWith(server.RecordingsDir, started.VideoFile);
            var recorder = client.GetRecorder();
            // The recorder reports the recording now in progress.
            Assert.Equal(started.RecordingID, recorder.RecordingId);
            // A second start while recording, and a stop too soon after the start, are refused.
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => client.StartRecording()));
            // 429 is Too Many Requests, the answer to a stop too soon after the start.
            Assert.Equal((HttpStatusCode)429, Jobs.StatusOf(() => client.StopRecording(-1)));
            // Waiting 3 s makes the stop allowed and gives a duration above the 2.5 s lower bound
            // checked below.
            Thread.Sleep(3000);
            var stopped = client.StopRecording(-1);
            Assert.Equal(started.RecordingID, stopped.RecordingID);
            Assert.Equal(RecordingStatus.Completed, stopped.RecordingStatus);
            // Duration is in ticks: between 25,000,000 (2.5 s) and 150,000,000 (15 s).
            Assert.InRange(stopped.Duration.Value, TimeSpan.FromSeconds(2.5).Ticks, TimeSpan.FromSeconds(15).Ticks);
            var listed = client.GetRecordings().Single(r => r.RecordingID == started.RecordingID);
            Assert.Equal(me.Id, listed.OwnerID);
            Assert.Equal(RecordingStatus.Completed, listed.RecordingStatus);
            // The listed recording must carry the same duration the stop returned.
            Assert.Equal(stopped.Duration, listed.Duration);
            // Nothing is recording now: nothing to stop.
            Assert.Equal(HttpStatusCode.NotFound, Jobs.StatusOf(() => client.StopRecording(-1)));
        }
    }
}
