using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using TrackableEntities;
using Xunit;

namespace Data.Tests
{
    /// <summary>Users, their roles and permissions, changed the way sign-in re-checks a user's groups.</summary>
    [Collection("Database")]
    public class UserStoreTests
    {
        [Fact]
        public async Task SignInAddsAndRemovesRoleLinksAndReadsThePermissions()
        {
            var sid = "S-1-5-21-" + Guid.NewGuid().GetHashCode();
            // A new user in a role: the role, read on its own, is marked Added to link it.
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var interviewer = (await uow.RoleRepository.GetRoles()).Single(r => r.Name == "Interviewer");
                interviewer.TrackingState = TrackingState.Added;
                uow.UserRepository.Insert(new User { SID = sid, UserName = "alice", DomainName = "CORP", Roles = new List<Role> { interviewer } });
                await uow.SaveChangesAsync();
            }

            int roleCount;
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var user = await uow.UserRepository.GetUserPermissions(sid, "CORP");
                var role = Assert.Single(user.Roles);
                Assert.Equal("Interviewer", role.Name);
                Assert.Contains(role.Permissions, p => p.Name == "PlayRecording");
                Assert.DoesNotContain(role.Permissions, p => p.Name == "AdministrateSystem");

                // The user's groups changed: Administrator is linked, Interviewer unlinked.
                var roles = (await uow.RoleRepository.GetRoles()).ToList();
                roleCount = roles.Count;
                var admin = roles.Single(r => r.Name == "Administrator");
                admin.TrackingState = TrackingState.Added;
                user.Roles.Add(admin);
                role.Users = null;
                role.Permissions = null;
                role.TrackingState = TrackingState.Deleted;
                uow.UserRepository.Update(user);
                await uow.SaveChangesAsync();
            }

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var user = await uow.UserRepository.GetUserPermissions(sid, "CORP");
                Assert.Equal("Administrator", Assert.Single(user.Roles).Name);
                Assert.Contains(user.Roles[0].Permissions, p => p.Name == "AdministrateSystem");
                var roles = (await uow.RoleRepository.GetRoles()).ToList();
                Assert.Equal(roleCount, roles.Count);
                var interviewer = await uow.RoleRepository.GetRole(roles.Single(r => r.Name == "Interviewer").Id);
                Assert.NotEmpty(interviewer.Permissions);
            }
        }
    }
}
