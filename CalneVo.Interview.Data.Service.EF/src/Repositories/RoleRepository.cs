namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    /// <summary>
    /// Repository for roles
    /// </summary>
    using Contexts;

    using CalneVo.Interview.Data.Entities.Service.Net45.Models;
    using CalneVo.Interview.Data.Service.Persistence.Repositories;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    using TrackableEntities.Patterns.EF6;
    using TrackableEntities.Patterns;

    /// <summary>
    /// Repository for Roles.
    /// </summary>
    public class RoleRepository : TrackableEntities.Patterns.EF6.Repository<Role>, IRoleRepository
    {
        /// <summary>
        /// The context.
        /// </summary>
        private readonly IInterviewerDataContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="RoleRepository"/> class.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        public RoleRepository(IInterviewerDataContext context)
            : base(context as DbContext)
        {
            // The same instance is both the base repository's DbContext and the typed context used
            // for queries, so ApplyDelete and these queries share one change tracker.
            this._context = context;
        }

        /// <summary>
        /// Gets all roles.
        /// </summary>
        /// <returns>
        /// A list of all roles.
        /// </returns>
        public async Task<IEnumerable<Role>> GetRoles()
        {
            return await this._context.Roles.AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Returns only roles held by the user, each with its permissions loaded; a user with no
        /// roles gives an empty list.
        /// </summary>
        public async Task<IEnumerable<Role>> GetUserRolesAndPermissions(int userId)
        {
            // AsNoTracking means the returned roles are detached; changing them saves nothing
            // unless they are reattached.
            return await this._context.Roles.Include(r => r.Permissions).Where(r => r.Users.Any(u => u.Id == userId)).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Gets the roles by permission.
        /// </summary>
        /// <param name="permissionId">
        /// The permission Id.
        /// </param>
        /// <returns>
        /// The roles.
        /// </returns>
        public async Task<IEnumerable<Role>> GetRolesByPermission(int permissionId)
        {
            return await this._context.Roles.Where(r => r.Permissions.Any(p => p.Id == permissionId)).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Gets a specific Role by Id.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<Role> GetRole(int id)
        {
            // SingleOrDefaultAsync throws if two roles share the id and returns null if none do.
            return
                await
                this._context.Roles.Include(r => r.Permissions).Include(r => r.Users).AsNoTracking().SingleOrDefaultAsync(t => t.Id == id);
        }

        /// <summary>
        /// Gets the role.
        /// </summary>
        /// <param name="name">
        /// The name of the role.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<Role> GetRole(string name)
        {
            // Throws when more than one role has the same name, so role names are expected to be
            // unique.
            return
               await
               this._context.Roles.AsNoTracking().SingleOrDefaultAsync(t => t.Name == name);
        }

        /// <summary>
        /// Deletes a Role.
        /// </summary>
        /// <param name="id">
        /// The id of the Role to delete.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<bool> DeleteRole(int id)
        {
            // Permissions and Users are loaded with the role so ApplyDelete can see its related
            // graph.
            var itemToDelete = await this._context.Roles.Include(r => r.Permissions).Include(r => r.Users).AsNoTracking().SingleOrDefaultAsync(t => t.Id == id);

            if (itemToDelete == null)
            {
                return false;
            }

            // Marks the role for deletion only; nothing is removed until the context saves
            // changes.
            this.ApplyDelete(itemToDelete);

            return true;
        }
    }
}
