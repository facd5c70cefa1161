/*
 * Connects to the server's SignalR hub over the long-polling transport with plain HTTP calls, and
 * checks that starting a recording and the disk-space job push messages to it. HubConnection
 * negotiates a connection id in its constructor, then WaitFor polls and keeps every received
 * message in Messages, so a test can look at messages that arrived while it waited for another
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalneVo.Interview.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerJobs.Tests
{
    /// <summary>A client connected to the hub at /signalr by long polling.</summary>
    sealed class HubConnection
    {
        readonly InterviewerWebServiceClient client;
        readonly string token;
        /// <summary>
        /// Every message received by any WaitFor call stays here, including ones that did not
        /// match.
        /// </summary>
        public readonly List<JToken> Messages = new List<JToken>();

        public HubConnection(InterviewerWebServiceClient client)
        {
            this.client = client;
            // Negotiate returns JSON whose ConnectionId is escaped here, because it goes into
            // query strings as connectionToken.
            token = Uri.EscapeDataString((string)JObject.Parse(client.HttpClient.GetStringAsync("signalr/negotiate").Result)["ConnectionId"]);
            // Connect must come before any poll; messages sent after this call are delivered to
            // the polls.
            client.HttpClient.GetStringAsync("signalr/connect?transport=longPolling&connectionToken=" + token).Wait();
        }

        /// <summary>Polls until a message with the method (and passing the filter) arrives, up to the timeout.</summary>
        public JToken WaitFor(string method, TimeSpan timeout, Func<JToken, bool> filter = null)
        {
            var end = DateTime.Now + timeout;
            while (true)
            {
                // Messages already held are checked before each poll, so one received while
                // waiting for another method is still found.
                var found = Messages.FirstOrDefault(m => (string)m["M"] == method && (filter == null || filter(m)));
                // Null on timeout lets the caller fail with Assert.NotNull; a poll that is already
                // running can go past the timeout.
                if (found != null || DateTime.Now > end) return found;
                var poll = JObject.Parse(client.HttpClient.GetStringAsync("signalr/poll?transport=longPolling&connectionToken=" + token).Result);
                // The poll's top-level M is the array of hub messages; each message's own M is the
                // hub method name and A its arguments.
                Messages.AddRange(poll["M"]);
                Thread.Sleep(500);
            }
        }
    }

    [Collection("Server")]
    public class LiveNotificationsTests
    {
        readonly ServerFixture server;
        public LiveNotificationsTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void RecordingAndDiskSpaceMessages()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var hub = new HubConnection(client);
            var rec = server.Record(client);
            // Starting a recording must send recorderUpdate within 5 s.
            Assert.NotNull(hub.WaitFor("recorderUpdate", TimeSpan.FromSeconds(5)));
            // recordingUpdate is not waited for: it must already be among the messages polled
            // while waiting for recorderUpdate, with the recording's id as its first argument.
            Assert.Contains(hub.Messages, m => (string)m["M"] == "recordingUpdate" && (int)m["A"][0] == rec.RecordingID);
            // The disk-space job reports the recording drive every ten seconds.
            var space = hub.WaitFor("UpdateDriveSpace", TimeSpan.FromSeconds(25));
            Assert.NotNull(space);
            Assert.True((long)space["A"][0]["TotalSize"] > 0, space.ToString());
        }
    }
}
