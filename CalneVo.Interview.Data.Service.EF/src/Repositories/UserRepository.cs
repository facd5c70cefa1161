/*
 * Reads users from the interview data context, mostly as untracked queries, and turns them into
 * full entities or ID and name lookup items. The lookup methods leave out disabled, system and
 * anonymous accounts. GetUsersLookupPermitted counts, for each user, how many of a given list of
 * recordings they own or are permitted on, and turns that count into a three-state selection flag.
 * Deletion loads a tracked user and marks it through the base repository.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.EF.Contexts;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using TrackableEntities.Patterns.EF6;

namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    public class UserRepository : Repository<User>, IUserRepository
    {
        private readonly IInterviewerDataContext _context;

        /// <summary>
        /// The context is passed to the base class with an "as" cast, so it must also be a
        /// DbContext or the base receives null.
        /// </summary>
        public UserRepository(IInterviewerDataContext context)
            : base(context as DbContext)
        {
            _context = context;
        }

        /// <summary>
        /// Builds a three-state flag. Example with totalCount 3: sharedCount 3 gives true, 0 gives
        /// false, and 2 gives null for a partial share. When both counts are 0 the first check wins
        /// and the result is true.
        /// </summary>
        private LookupItem CreateShareLookupItem(int id, string desc, int sharedCount, int totalCount)
        {
            var item = new LookupItem {ID = id, Description = desc};

            bool? selected = null;

            if (sharedCount == totalCount)
                selected = true;
            else if (sharedCount == 0)
                selected = false;

            item.IsSelected = selected;

            return item;
        }

        public async Task<IEnumerable<User>> GetUsers()
        {
            return
                await _context.Users.AsNoTracking().ToListAsync();
        }

        public async Task<IEnumerable<LookupItem>> GetUsersLookup()
        {
            var users =
                await
                    _context.Users.Where(u => !u.Disabled && !u.SystemAccount && !u.AnonymousUser).AsNoTracking()
                        .ToListAsync();

            return users.Select(u => new LookupItem {ID = u.Id, Description = u.UserName});
        }

        public async Task<IEnumerable<LookupItem>> GetAdminsLookup()
        {
            // The permission query loads all matching users, and the account filters then run in
            // memory on the loaded list.
            var users = await GetUsersWithPermission("AdministrateSystem");
            return users
                .Where(u => !u.Disabled && !u.SystemAccount && !u.AnonymousUser)
                .Select(u => new LookupItem {ID = u.Id, Description = u.UserName});
        }

        public async Task<IEnumerable<LookupItem>> GetUsersLookupPermitted(List<int> recidlist)
        {
            // These three queries are only composed here, so they run together as one database
            // query when ToListAsync is called below.
            var users = _context.Users.Where(u => !u.Disabled && !u.SystemAccount && !u.AnonymousUser).AsNoTracking();
            var owners = _context.Recordings.Where(r => recidlist.Contains(r.RecordingID)).Select(r => r.Owner)
                .Where(u => !u.Disabled && !u.SystemAccount && !u.AnonymousUser).AsNoTracking();
            var shared =
                _context.Recordings.Include(r => r.PermittedUsers)
                    .Where(r => recidlist.Contains(r.RecordingID))
                    .SelectMany(r => r.PermittedUsers)
                    .Where(u => !u.Disabled && !u.SystemAccount && !u.AnonymousUser)
                    .AsNoTracking();

            // Concat keeps duplicates. An eligible user appears once from the users query, plus
            // once for each listed recording they own and once for each listed recording they are
            // permitted on.
            var recsUsers = users.Concat(owners).Concat(shared);
            var groupedUsers = recsUsers.GroupBy(p => new {ID = p.Id, Description = p.UserName});

            // Subtracting one removes the base row from the users query. Example: with two
            // recording IDs, a user who owns one and is permitted on the other has 3 rows, giving
            // a count of 2 and a flag of true. A user with no link has count 0 and a flag of
            // false.
            var result = await groupedUsers.Select(
                p =>
                    new
                    {
                        p.Key.ID,
                        p.Key.Description,
                        Count = p.Count() - 1
                    }).ToListAsync();

            // recidlist.Count counts every entry, so a repeated ID raises the total without adding
            // rows.
            return result.Select(u => CreateShareLookupItem(u.ID, u.Description, u.Count, recidlist.Count));
        }

        public async Task<IEnumerable<User>> GetUsersWithPermissions()
        {
            return await
                _context.Users.Include(u => u.Roles)
                    .Include("Roles.Permissions")
                    .AsNoTracking()
                    .ToListAsync();
        }

        public async Task<IEnumerable<User>> GetUsersByRole(int roleId)
        {

            return await _context.Users.Where(u => u.Roles.Any(r => r.Id == roleId)).AsNoTracking().ToListAsync();
        }

        public async Task<IEnumerable<User>> GetUsersWithPermission(string permissionName)
        {
            return await _context.Users.Where(u => u.Roles.Any(r => r.Permissions.Any(p => p.Name == permissionName))).AsNoTracking().ToListAsync();
        }
	        
		public async Task<IEnumerable<User>> GetPermittedUsers(int recordingId)
		{
			return await _context.Users.Where(u => u.SharedRecordings.Any(r => r.RecordingID == recordingId)).AsNoTracking().ToListAsync();
		}
        
        public async Task<User> GetUser(int id)
        {
            return
                await _context.Users.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id);
        }

        /// <summary>
        /// The recordings are loaded untracked, then Deleted and DeletePending recordings are
        /// removed in memory by replacing both collections on the returned entity. Returns null
        /// when no user has the ID.
        /// </summary>
        public User GetUserWithRecordings_(int id)
        {
            var user =
                _context.Users.Include(u => u.SharedRecordings)
                    .Include(u => u.Recordings)
                    .Include("Recordings.PermittedUsers")
                    .AsNoTracking()
                    .SingleOrDefault(t => t.Id == id);
            if (user != null)
            {
                user.Recordings =
                    user.Recordings.Where(r => r.RecordingStatus != RecordingStatus.Deleted &&  r.RecordingStatus != RecordingStatus.DeletePending).ToList();
                user.SharedRecordings =
                    user.SharedRecordings.Where(r => r.RecordingStatus != RecordingStatus.Deleted && r.RecordingStatus != RecordingStatus.DeletePending).ToList();
            }
            return user;
        }

        public async Task<User> GetUserWithRecordings(int id)
        {
           // Runs the synchronous query on a thread-pool thread so the caller can await it.
           return await Task.Run(() => GetUserWithRecordings_(id));
        }

        public async Task<User> GetUserPermissions(int id)
        {
            return
                await _context.Users.Include(u => u.Roles).Include("Roles.Permissions").AsNoTracking().SingleOrDefaultAsync(t => t.Id == id);
        }

        /// <summary>
        /// Gets the user permissions.
        /// </summary>
        /// <param name="sid">The User Security Identifier.</param>
        /// <param name="domain">The User Domain Name.</param>
        /// <returns>The user and associated roles/permissions.</returns>
        public async Task<User> GetUserPermissions(string sid, string domain)
        {
            // Ordering by Id means that, if several users share the same SID and domain, the one
            // with the lowest Id is returned.
            return await _context.Users.Include(u => u.Roles).Include("Roles.Permissions").AsNoTracking().OrderBy(t => t.Id).FirstOrDefaultAsync(t => t.SID == sid && t.DomainName == domain);
        }

        public async Task<bool> DeleteUser(int id)
        {
            // This query is tracked, unlike the others, because ApplyDelete works on an entity
            // attached to the context.
            var user =
                await
                    _context.Users.Include(u => u.Roles).SingleOrDefaultAsync(t => t.Id == id);
            if (user == null) return false;

            // Nothing is saved here, so true means the user was found and marked for deletion, not
            // that the row has been removed.
            ApplyDelete(user);
            return true;
        }
    }
}
