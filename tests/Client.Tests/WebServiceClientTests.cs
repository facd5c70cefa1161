/*
 * Runs InterviewerWebServiceClient against an HttpListener on a free loopback port and checks what
 * reaches the wire: the method, path, JSON body and authenticated user of each request. Each test
 * starts Answer before calling the client and then awaits it, so the captured fields are read only
 * after the background handler has filled them in. The tests cover a change-tracked update that
 * carries only the modified field, and sharing sent as a delta of added and removed users, then
 * merged back into the tracker. They also cover a refusal status surfacing as an exception, and
 * credentials set after a first request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Services;
using CalneVo.Interview.WebClient.Exceptions;
using Newtonsoft.Json.Linq;
using TrackableEntities;
using TrackableEntities.Client;
using Xunit;

namespace Client.Tests
{
    /// <summary>InterviewerWebServiceClient against a local listener that records one request and answers it.</summary>
    public class WebServiceClientTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string baseAddress;
        /// <summary>
        /// Written by the handler on a pool thread and read by the test only after awaiting that
        /// handler's task.
        /// </summary>
        private string method, path, body, user;

        public WebServiceClientTests()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseAddress = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(baseAddress);
            listener.Start();
        }

        public void Dispose() { listener.Close(); }

        /// <summary>Answers the next request with status and reply, or else the request's own body (as a PUT of an entity returns it).</summary>
        private Task Answer(HttpStatusCode status, string reply = null)
        {
            return Task.Run(() =>
            {
                // Blocks until one request arrives, so each Answer call serves exactly one
                // request.
                var context = listener.GetContext();
                method = context.Request.HttpMethod;
                path = context.Request.Url.AbsolutePath;
                user = context.User?.Identity?.Name;
                using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                // With no reply given, the request body is echoed back, or "{}" when the body was
                // empty, so the client always receives JSON.
                var bytes = System.Text.Encoding.UTF8.GetBytes(reply ?? (body.Length > 0 ? body : "{}"));
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }

        [Fact]
        public async Task UpdateRecording_SendsOnlyTheEditedFieldOfATrackedRecording()
        {
            var recording = new Recording { RecordingID = 7, Subject = "Old", CaseNumber = "C-1" };
            recording.Bookmarks.Add(new Bookmark { BookmarkID = 1, MediaTime = 10 });
            // As RecordingDetailsViewModel: track the recording, edit, send GetChanges().
            var tracker = new ChangeTrackingCollection<Recording>(new[] { recording });
            // A collection just built from the recording reports no changes, so everything sent
            // later comes from the single edit below.
            Assert.Empty(tracker.GetChanges());
            recording.Subject = "New";

            var client = new InterviewerWebServiceClient("Client.Tests", baseAddress);
            var served = Answer(HttpStatusCode.OK);
            client.UpdateRecording(tracker.GetChanges().Single());
            await served;

            Assert.Equal("PUT", method);
            Assert.Equal("/api/v1/Recording/7", path);
            var json = JObject.Parse(body);
            Assert.Equal((int)TrackingState.Modified, (int)json["TrackingState"]);
            // Only Subject was set after tracking began, so it is the only entry in
            // ModifiedProperties.
            Assert.Equal(new[] { "Subject" }, json["ModifiedProperties"].Select(p => (string)p));
            Assert.Equal("New", (string)json["Subject"]);
            // The unchanged bookmark is left out of GetChanges, so the bookmark list arrives
            // empty.
            Assert.Empty(json["Bookmarks"]);
        }

        [Fact]
        public async Task ShareRecording_SendsOnlyTheAddedAndRemovedUsers()
        {
            var recording = new Recording { RecordingID = 9, Subject = "Kept" };
            // As MainWindowViewModel.UpdateSharing: the permitted users become just the delta.
            var tracker = new ChangeTrackingCollection<Recording>(new[] { recording });
            recording.PermittedUsers = new ChangeTrackingCollection<User>(new[]
            {
                new User { Id = 3, TrackingState = TrackingState.Added },
                new User { Id = 4, TrackingState = TrackingState.Deleted },
            }, false);
            recording.PermittedUsers.Tracking = true;

            var client = new InterviewerWebServiceClient("Client.Tests", baseAddress);
            var served = Answer(HttpStatusCode.OK);
            var updated = client.ShareRecording(tracker.GetChanges().Single());
            await served;
            // The echoed body comes back as the updated recording and is merged into the tracker.
            tracker.MergeChanges(new[] { updated });

            Assert.Equal("/api/v1/Recording/9/Share", path);
            var json = JObject.Parse(body);
            Assert.Equal((int)TrackingState.Unchanged, (int)json["TrackingState"]);
            // In TrackableEntities, Added is 1 and Deleted is 3. So "3:1" and "4:3" mean user 3
            // added and user 4 removed, while the recording itself stays Unchanged.
            Assert.Equal(new[] { "3:1", "4:3" }, json["PermittedUsers"].Select(u => $"{u["Id"]}:{u["TrackingState"]}"));
            // After the merge, only the added user remains in the local list.
            Assert.Equal(new[] { 3 }, recording.PermittedUsers.Select(u => u.Id));
        }

        [Fact]
        public async Task UpdateRecording_ServerRefusal_IsThrownWithItsStatusCode()
        {
            var client = new InterviewerWebServiceClient("Client.Tests", baseAddress);
            var served = Answer(HttpStatusCode.NotFound);
            // UpdateRecording is called synchronously, so the 404 must be thrown from the call
            // itself, with the status kept on the exception.
            var e = Assert.Throws<SimpleHttpRequestException>(() => client.UpdateRecording(new Recording { RecordingID = 3 }));
            await served;
            Assert.Equal(HttpStatusCode.NotFound, e.StatusCode);
        }

        [Fact]
        public async Task SetCredentials_AfterARequest_AreSentWithTheNextRequest()
        {
            // Because anonymous requests are allowed, the listener accepts a request without
            // credentials, so a user name appears only when the client sends them on its own.
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic | AuthenticationSchemes.Anonymous;
            var client = new InterviewerWebServiceClient("Client.Tests", baseAddress);
            var served = Answer(HttpStatusCode.OK);
            await client.GetStringAsync("User/current");
            await served;
            // The first request is made before any credentials are set, so no identity is seen.
            Assert.Null(user);

            client.SetCredentials(new NetworkCredential("interviewer", "secret"));
            client.SetPreAuthenticate(true);
            served = Answer(HttpStatusCode.OK);
            await client.GetStringAsync("User/current");
            await served;
            Assert.Equal("interviewer", user);
        }
    }
}
