/*
 * Changes users' role links and roles as sign-in and role administration would, each change
 * through its own unit of work, and reads the results back from fresh units. Existing roles and
 * permissions are attached by marking them Added inside a new or updated entity's collection,
 * which creates the link rows. Marking one Deleted in a collection removes the link. The tests
 * check that these link changes leave the roles, permissions and users themselves in place.
 */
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
            // A SID unique to this run keeps alice apart from users that other tests put in the
            // shared database.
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
                // Reads the user with roles and their permissions by SID and domain name, as
                // sign-in looks a user up.
                var user = await uow.UserRepository.GetUserPermissions(sid, "CORP");
                var role = Assert.Single(user.Roles);
                Assert.Equal("Interviewer", role.Name);
                Assert.Contains(role.Permissions, p => p.Name == "PlayRecording");
                Assert.DoesNotContain(role.Permissions, p => p.Name == "AdministrateSystem");

                // The user's groups changed: Administrator is linked, Interviewer unlinked.
                var roles = (await uow.RoleRepository.GetRoles()).ToList();
                // The count is kept to show later that unlinking Interviewer did not delete the
                // role.
                roleCount = roles.Count;
                var admin = roles.Single(r => r.Name == "Administrator");
                admin.TrackingState = TrackingState.Added;
                user.Roles.Add(admin);
                // Users and Permissions are cleared before the role is marked Deleted; the last
                // read finds Interviewer still with its permissions, so only the user's link goes.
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

        [Fact]
        public async Task DeletedRoleTakesOnlyItsLinksWithIt()
        {
            int roleId, userId;
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                // Role administration: a new role linked to two existing permissions, then a user in it.
                var permissions = (await uow.PermissionRepository.GetPermissions()).Take(2).ToList();
                permissions.ForEach(p => p.TrackingState = TrackingState.Added);
                var role = new Role { Name = "Reviewer", Permissions = permissions };
                uow.RoleRepository.Insert(role);
                await uow.SaveChangesAsync();
                roleId = role.Id;

                var stored = await uow.RoleRepository.GetRole(roleId);
                // The stored role is marked Added in bob's Roles for the same reason: it links bob
                // to Reviewer without a second role row.
                stored.TrackingState = TrackingState.Added;
                var user = new User { UserName = "bob", SID = "S-1-5-21-7", Roles = new List<Role> { stored } };
                uow.UserRepository.Insert(user);
                await uow.SaveChangesAsync();
                userId = user.Id;
            }

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var role = await uow.RoleRepository.GetRole(roleId);
                Assert.Equal(2, role.Permissions.Count);
                Assert.Equal(userId, Assert.Single(role.Users).Id);
                // DeleteRole returns true here and the save removes the role; the next unit shows
                // the permissions and bob remain, with bob left in no role.
                Assert.True(await uow.RoleRepository.DeleteRole(roleId));
                await uow.SaveChangesAsync();
            }

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                Assert.Null(await uow.RoleRepository.GetRole(roleId));
                Assert.Equal(16, (await uow.PermissionRepository.GetPermissions()).Count());
                Assert.Empty((await uow.UserRepository.GetUserPermissions(userId)).Roles);
            }
        }
    }
}
