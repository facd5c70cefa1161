/*
 * Integration tests that each start a server with one setting overridden and check that a
 * background job ends or removes a recording: a free-space minimum no drive can meet, an auto-stop
 * after zero minutes, and a purge scheduled a minute ahead with zero days to expiry. Through
 * IClassFixture, xUnit builds one server per test class and hands it to that class's constructor.
 * Each test signs in as an interviewer, opens a hub connection to collect pushed messages, then
 * starts or makes a recording. It waits, with a timeout, for the job's message and checks the
 * result through the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using Xunit;

namespace ServerJobs.Tests
{
    /// <summary>A server whose recording drive counts as too full to record on.</summary>
    public sealed class LowSpaceServer : ServerFixture
    {
        /// <summary>
        /// The minimum is in megabytes and is shown in bytes, so the test expects 100000000 × 1024
        /// × 1024 = 104,857,600,000,000.
        /// </summary>
        public LowSpaceServer() : base(() => new Dictionary<string, string> { ["FreeSpaceMinimumMB"] = "100000000" }) { }
    }

    /// <summary>A server that stops every recording at its next auto-stop check.</summary>
    public sealed class AutoStopServer : ServerFixture
    {
        public AutoStopServer() : base(() => new Dictionary<string, string> { ["AutoStopAfterDurationMinutes"] = "0" }) { }
    }

    /// <summary>A server whose daily purge of expired recordings runs a minute after it starts, every recording expired.</summary>
    public sealed class AutoPurgeServer : ServerFixture
    {
        public AutoPurgeServer() : base(() => new Dictionary<string, string>
        {
            ["AutoPurgeEnabled"] = "true", ["AutoPurgeDaysToExpired"] = "0", ["AutoPurgeTimeToRun"] = DateTime.Now.AddSeconds(60).ToString("HH:mm:ss"),
        }) { }
    }

    public class AutoPurgeTests : IClassFixture<AutoPurgeServer>
    {
        readonly ServerFixture server;
        public AutoPurgeTests(AutoPurgeServer server) { this.server = server; }

        [Fact]
        public void AutoPurgeJobPurgesExpiredRecordings()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var hub = new HubConnection(client);
            var rec = server.Record(client);
            // The 90-second wait covers the 60-second delay before the purge runs, plus slack.
            Assert.NotNull(hub.WaitFor("PurgeCompleted", TimeSpan.FromSeconds(90)));
            Assert.DoesNotContain(client.GetRecordings(), r => r.RecordingID == rec.RecordingID);
            // The delete job then removes its file.
            for (int i = 0; i < 60 && File.Exists(rec.VideoFile); i++) Thread.Sleep(1000);
            Assert.False(File.Exists(rec.VideoFile));
        }
    }

    public class LowSpaceTests : IClassFixture<LowSpaceServer>
    {
        readonly ServerFixture server;
        public LowSpaceTests(LowSpaceServer server) { this.server = server; }

        [Fact]
        public void DiskSpaceJobStopsRecording()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var hub = new HubConnection(client);
            var started = client.StartRecording();
            var space = hub.WaitFor("UpdateDriveSpace", TimeSpan.FromSeconds(25));
            Assert.Equal(100000000L * 1024 * 1024, (long)space["A"][0]["MinimumFreeSpace"]);
            // Waits for a recorderUpdate whose first argument is false.
            Assert.NotNull(hub.WaitFor("recorderUpdate", TimeSpan.FromSeconds(25), m => (bool)m["A"][0] == false));
            var stopped = client.GetRecording(started.RecordingID);
            Assert.Equal(RecordingStatus.Completed, stopped.RecordingStatus);
            Assert.True(stopped.Duration > 0);
            // A RecordingId of -1 is what the recorder must report once the job has stopped it.
            Assert.Equal(-1, client.GetRecorder().RecordingId);
        }
    }

    public class AutoStopTests : IClassFixture<AutoStopServer>
    {
        readonly ServerFixture server;
        public AutoStopTests(AutoStopServer server) { this.server = server; }

        [Fact]
        public void AutoStopJobStopsRecording()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var hub = new HubConnection(client);
            var started = client.StartRecording();
            // The job checks once a minute.
            Assert.NotNull(hub.WaitFor("recorderUpdate", TimeSpan.FromSeconds(75), m => (bool)m["A"][0] == false));
            // Searches every message collected so far, so the recordingUpdate for this recording
            // may have arrived before or after the recorderUpdate.
            Assert.Contains(hub.Messages, m => (string)m["M"] == "recordingUpdate" && (int)m["A"][0] == started.RecordingID);
            var stopped = client.GetRecording(started.RecordingID);
            Assert.Equal(RecordingStatus.Completed, stopped.RecordingStatus);
            Assert.True(stopped.Duration > 0);
        }
    }
}
