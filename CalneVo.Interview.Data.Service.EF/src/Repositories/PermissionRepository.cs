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
    
    /// <summary>
    /// PermissionRepository
    /// </summary>
    /// <seealso cref="TrackableEntities.Patterns.EF6.Repository{CalneVo.Interview.Data.Entities.Service.Net45.Models.Permission}" />
    /// <seealso cref="CalneVo.Interview.Data.Service.Persistence.Repositories.IPermissionRepository" />
    public class PermissionRepository : Repository<Permission>, IPermissionRepository
    {

        /// <summary>
        /// The _context
        /// </summary>
        private readonly IInterviewerDataContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="PermissionRepository"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public PermissionRepository(IInterviewerDataContext context)
            : base(context as DbContext)
        {
            _context = context;
        }

        /// <summary>
        /// Gets the permissions.
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Permission>> GetPermissions()
        {
            return await _context.Permissions.ToListAsync();
        }

        /// <summary>
        /// Gets the permissions by role.
        /// </summary>
        /// <param name="roleId">The role identifier.</param>
        /// <returns></returns>
        public async Task<IEnumerable<Permission>> GetPermissionsByRole(int roleId)
        {
            // Role membership is tested in the database, so permissions without roles are never
            // returned.
            return await _context.Permissions.Where(p => p.Roles.Any(r => r.Id == roleId)).ToListAsync();
        }

        /// <summary>
        /// Gets the permission.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<Permission> GetPermission(int id)
        {
            // Roles are included so that role links can be read or edited on the returned
            // permission.
            return await _context.Permissions.Include(p => p.Roles).SingleOrDefaultAsync(t => t.Id == id);
        }

        /// <summary>
        /// Deletes the permission.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<bool> DeletePermission(int id)
        {
            // Roles are loaded before the delete so that EF tracks the many-to-many links and
            // removes those join rows along with the permission.
            var permission = await _context.Permissions.Include(p => p.Roles).SingleOrDefaultAsync(t => t.Id == id);
            if (permission == null)
            {
                return false;
            }
            // Only marks the permission for deletion; the unit of work's SaveChanges carries it
            // out.
            base.ApplyDelete(permission);
            return true;
        }
    }
}
