/*
 * Tests, against the shared server fixture, that an administrator can list users, permissions and
 * roles, create, rename and delete a role, and change the UI configuration, while an interviewer
 * is refused those calls with 403. Each update wraps an entity read from the server in a
 * change-tracking collection, so that GetChanges yields the one modified entity to send. Refused
 * calls are checked through Jobs.StatusOf, which reads the HTTP status from the thrown error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using TrackableEntities;
using TrackableEntities.Client;
using Xunit;

namespace ServerJobs.Tests
{
    [Collection("Server")]
    public class AdminJobsTests
    {
        readonly ServerFixture server;
        public AdminJobsTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void UserRoleAndPermissionAdministration()
        {
            var admin = server.SignIn(ServerFixture.Admin);
            var interviewer = server.SignIn(ServerFixture.Interviewer);
            // The interviewer's own record supplies the id used below to fetch that user by route
            // as the administrator.
            var me = interviewer.GetCurrentUserFromServer().Result;

            Assert.Contains(admin.Get<IEnumerable<User>>("User"), u => u.UserName == ServerFixture.Interviewer);
            var user = admin.Get<User>($"User/{me.Id}");
            Assert.Equal(ServerFixture.Interviewer, user.UserName);
            Assert.Contains(admin.Get<IEnumerable<Permission>>("Permission"), p => p.Name == "AdministrateSystem");
            var roles = admin.Get<IEnumerable<Role>>("Role").Select(r => r.Name).ToList();
            Assert.Contains("Interviewer", roles);
            Assert.Contains("Administrator", roles);

            // Post returns the role as the server created it, so its Id comes from the server and
            // must be positive.
            var role = admin.Post(new Role { Name = "Reviewer" }, "Role");
            Assert.True(role.Id > 0);
            var read = admin.Get<Role>($"Role/{role.Id}");
            // Tracking starts on the copy read back, so renaming it marks it modified and
            // GetChanges().Single() holds just that role.
            var tracker = new ChangeTrackingCollection<Role>(new[] { read });
            read.Name = "Senior reviewer";
            admin.Put(tracker.GetChanges().Single(), "Role");
            Assert.Equal("Senior reviewer", admin.Get<Role>($"Role/{role.Id}").Name);
            admin.Delete($"Role/{role.Id}");
            // After the delete the role must be gone from the full list, not only unreachable by
            // its id.
            Assert.DoesNotContain(admin.Get<IEnumerable<Role>>("Role"), r => r.Id == role.Id);

            // An interviewer administers nothing.
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => interviewer.Get<IEnumerable<Role>>("Role")));
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => interviewer.Get<IEnumerable<Permission>>("Permission")));
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => interviewer.Get<IEnumerable<User>>("User")));
        }

        [Fact]
        public void UIConfigurationReadAndWrite()
        {
            var admin = server.SignIn(ServerFixture.Admin);
            var config = admin.GetUIConfigurationAsync().Result;
            var tracker = new ChangeTrackingCollection<UIConfiguration>(new[] { config });
            // Setting a delete password must make the configuration read back report
            // SupportsDeletePassword.
            config.DeletePassword = "let-me-delete";
            admin.Put(tracker.GetChanges().Single(), "UIConfiguration");
            Assert.True(admin.GetUIConfigurationAsync().Result.SupportsDeletePassword);
            var interviewer = server.SignIn(ServerFixture.Interviewer);
            var mine = interviewer.GetUIConfigurationAsync().Result;
            // The interviewer sends back the configuration unchanged, so the 403 comes from the
            // role alone and not from what was sent.
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => interviewer.Put(mine, "UIConfiguration")));
        }
    }
}
