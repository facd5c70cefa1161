using System;
using System.Collections.Generic;
using System.Linq;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using Xunit;

namespace ServerJobs.Tests
{
    /// <summary>A server whose recording drive counts as too full to record on.</summary>
    public sealed class LowSpaceServer : ServerFixture
    {
        public LowSpaceServer() : base(new Dictionary<string, string> { ["FreeSpaceMinimumMB"] = "100000000" }) { }
    }

    /// <summary>A server that stops every recording at its next auto-stop check.</summary>
    public sealed class AutoStopServer : ServerFixture
    {
        public AutoStopServer() : base(new Dictionary<string, string> { ["AutoStopAfterDurationMinutes"] = "0" }) { }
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
            Assert.NotNull(hub.WaitFor("recorderUpdate", TimeSpan.FromSeconds(25), m => (bool)m["A"][0] == false));
            var stopped = client.GetRecording(started.RecordingID);
            Assert.Equal(RecordingStatus.Completed, stopped.RecordingStatus);
            Assert.True(stopped.Duration > 0);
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
            Assert.Contains(hub.Messages, m => (string)m["M"] == "recordingUpdate" && (int)m["A"][0] == started.RecordingID);
            var stopped = client.GetRecording(started.RecordingID);
            Assert.Equal(RecordingStatus.Completed, stopped.RecordingStatus);
            Assert.True(stopped.Duration > 0);
        }
    }
}
