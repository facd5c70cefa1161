using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Server.Tests
{
    [Collection("Server")]
    public class ServerTests
    {
        private readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task RestartKeepsTheSignedInUser()
        {
            int id = UserId(await Current(ServerFixture.User, ServerFixture.UserPassword));
            server.Stop();
            server.Start();
            Assert.Equal(2, Regex.Matches(server.ServerLog, "WebApi Initialization complete").Count);
            Assert.Equal(id, UserId(await Current(ServerFixture.User, ServerFixture.UserPassword)));
        }

        [Fact]
        public async Task RequestWithoutCredentialsIsChallenged()
        {
            using (var client = server.Client())
            {
                var response = await client.GetAsync("api/v1/User/current");
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Equal("Basic", response.Headers.WwwAuthenticate.Single().Scheme);
            }
        }

        [Fact]
        public async Task SignedInAccountReachesTheControllerAsItsUser()
        {
            Assert.Contains("\"UserName\":\"" + ServerFixture.User + "\"", await Current(ServerFixture.User, ServerFixture.UserPassword));
            using (var client = server.Client(ServerFixture.User, "wrong password"))
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/v1/User/current")).StatusCode);
        }

        [Fact]
        public async Task BatchPostWithoutCredentialsGets401()
        {
            using (var client = server.Client())
            {
                var response = await client.PostAsync("api/v1/batch", new StringContent("", Encoding.UTF8, "multipart/mixed"));
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
        }

        [Fact]
        public async Task LoginIsInTheAuditTrailAndItsReport()
        {
            using (var user = server.Client(ServerFixture.User, ServerFixture.UserPassword))
            {
                var current = await user.GetAsync("api/v1/User/current");
                user.DefaultRequestHeaders.Add("RequestVerificationToken", current.Headers.GetValues("RequestVerificationToken").Single());
                var login = await user.PostAsync("api/v1/Logins", new StringContent("{}", Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            }
            using (var admin = server.Client(ServerFixture.Admin, ServerFixture.AdminPassword))
            {
                var current = await admin.GetAsync("api/v1/User/current");
                admin.DefaultRequestHeaders.Add("RequestVerificationToken", current.Headers.GetValues("RequestVerificationToken").Single());
                string expected = ServerFixture.User + " logged in";
                Assert.Contains(expected, await admin.GetStringAsync("api/v1/Traces?userName=" + ServerFixture.User));
                Assert.Contains(expected, await admin.GetStringAsync("api/v1/Report/Audit"));
            }
        }

        [Fact]
        public async Task RecordingStartedAndStoppedIsCompleteWithItsDuration()
        {
            using (var admin = server.Client(ServerFixture.Admin, ServerFixture.AdminPassword))
            {
                var current = await admin.GetAsync("api/v1/User/current");
                admin.DefaultRequestHeaders.Add("RequestVerificationToken", current.Headers.GetValues("RequestVerificationToken").Single());
                var started = await admin.PutAsync("api/v1/Recorders/1/StartRecording", new StringContent(""));
                string body = await started.Content.ReadAsStringAsync();
                Assert.True(started.StatusCode == HttpStatusCode.Created, body);
                int id = int.Parse(Regex.Match(body, "\"RecordingID\":(\\d+)").Groups[1].Value);
                await Task.Delay(2000);
                var stopped = await admin.PutAsync("api/v1/Recorders/1/StopRecording", new StringContent(""));
                Assert.True(stopped.StatusCode == HttpStatusCode.OK, await stopped.Content.ReadAsStringAsync());
                string recording = await admin.GetStringAsync("api/v1/Recording/" + id);
                Assert.Contains("\"RecordingStatus\":1,", recording);
                Assert.True(long.Parse(Regex.Match(recording, "\"Duration\":(\\d+)").Groups[1].Value) > 0, recording);
            }
        }

        [Fact]
        public async Task HelpPageListsTheApi()
        {
            using (var client = server.Client())
                Assert.Contains("GET api/v1/User/current", await client.GetStringAsync("Help"));
        }

        private async Task<string> Current(string user, string password)
        {
            using (var client = server.Client(user, password))
            {
                var response = await client.GetAsync("api/v1/User/current");
                string body = await response.Content.ReadAsStringAsync();
                Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                return body;
            }
        }

        private static int UserId(string userJson)
        {
            return int.Parse(Regex.Match(userJson, "\"Id\":(\\d+)").Groups[1].Value);
        }
    }
}
