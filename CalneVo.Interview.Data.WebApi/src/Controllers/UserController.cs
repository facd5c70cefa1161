using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using TrackableEntities.Common;
using System.Collections.Generic;
using System.Linq;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/User")]
    public class UserController : BaseController
    {
        private ISecurityLogger logger;
        
        public UserController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc, ISecurityLogger logger, Common.Logging.ILog _diagnosticLogger)
            : base(unitOfWork, authentSvc, authorizSvc, _diagnosticLogger)
        {
            this.logger = logger;
        }

        // GET: api/User
        [ResponseType(typeof(IEnumerable<User>))]
        [SystemAdministrateAuthorize]
        public async Task<IHttpActionResult> GetUsers()
        {
            // Roles are loaded with their permissions so SetUnmappedProperties can compute the
            // flags; they are cleared afterwards.
            var entity = await _unitOfWork.UserRepository.GetUsersWithPermissions();
            foreach (var item in entity)
            {
                SetUnmappedProperties((User)item);
                // The provider does not understand why it appears to be fetching too much data to represent a Role
                item.Roles.Clear();
            }

            return Ok(entity);
        }


        // GET: api/User
        [ResponseType(typeof(IEnumerable<LookupItem>))]
        [AnyAuthorize(true)]
        [Route("lookup")]
        public async Task<IHttpActionResult> GetUsersLookup()
        {
            var entity = await _unitOfWork.UserRepository.GetUsersLookup();

            return Ok(entity);
        }

        // GET: api/User
        [ResponseType(typeof(IEnumerable<LookupItem>))]
        [AnyAuthorize(true)]
        [Route("lookup/admins")]
        public async Task<IHttpActionResult> GetAdminsLookup()
        {
            var entity = await _unitOfWork.UserRepository.GetAdminsLookup();

            return Ok(entity);
        }

        // GET: api/User
        [ResponseType(typeof(IEnumerable<LookupItem>))]
        [AnyAuthorize(true)]
        [Route("lookup/permitted")]
        public async Task<IHttpActionResult> GetUsersLookupPermitted([FromUri] List<int> id)
        {
            // Only the users whose ids appear in the repeated id query values are returned.
            var entity = await _unitOfWork.UserRepository.GetUsersLookupPermitted(id);

            return Ok(entity);
        }

        // GET: api/User/5
        [ResponseType(typeof(User))]
        [SystemAdministrateAuthorize]
        public async Task<IHttpActionResult> GetUser(int id)
        {
            var entity = await _unitOfWork.UserRepository.GetUserPermissions(id);
            if (entity == null)
            {
                return NotFound();
            }

            SetUnmappedProperties((User)entity);
            // The provider does not understand why it appears to be fetching too much data to represent a Role
            entity.Roles.Clear();

            return Ok(entity);
        }

        // POST: api/User
        [ResponseType(typeof(User))]
        [SystemAdministrateAuthorize]
        public async Task<IHttpActionResult> PostUser(User entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            _unitOfWork.UserRepository.Insert((User)entity);
            try
            {
                await _unitOfWork.SaveChangesAsync();               
            }
            catch(UpdateException ueX)
            {
                // A failed insert counts as a conflict only when a row with this id already
                // exists; otherwise the exception is rethrown.
                if (_unitOfWork.UserRepository.Find(entity.Id) != null)
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            // Related entities are loaded and changes accepted so the returned object carries no
            // pending tracking state.
            await _unitOfWork.UserRepository.LoadRelatedEntitiesAsync(entity);
            entity.AcceptChanges();

            SetUnmappedProperties((User)entity);
            // The provider does not understand why it appears to be fetching too much data to represent a Role
            entity.Roles.Clear();
            return CreatedAtRoute("DefaultApi", new { id = entity.Id }, entity);
        }

        // PUT: api/User/5
        [ResponseType(typeof(User))]
        [SystemAdministrateAuthorize]
        public async Task<IHttpActionResult> PutUser(User entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var identity = InterviewerPrincipal.Identity as InterviewerIdentity;

            // Sending any roles marks the request as a rights change; this must be read before the
            // update and reload change the collection.
            bool securityChanged = entity.Roles.Count > 0;

            // Update 
            _unitOfWork.UserRepository.Update(entity);
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException ucX)
            {
                // A concurrency failure on a user that no longer exists is reported as 409; any
                // other failure propagates.
                if (_unitOfWork.UserRepository.Find(entity.Id) == null)
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            // Load related
            await _unitOfWork.UserRepository.LoadRelatedEntitiesAsync(entity);
            entity.AcceptChanges();

            if (securityChanged)
            {
                // Refetch and reserialize the updated permissions
                entity.Roles = (await _unitOfWork.RoleRepository.GetUserRolesAndPermissions(entity.Id)).ToList();
                SetUnmappedProperties((User)entity);
            }

            // The provider does not understand why it appears to be fetching too much data to represent a Role
            entity.Roles.Clear();
            return Ok(entity);
        }

        // DELETE: api/User/5
        [SystemAdministrateAuthorize]
        public async Task<IHttpActionResult> DeleteUser(int id)
        {
            // A false result from DeleteUser returns 200 without saving, so deleting a missing
            // user still looks successful.
            if (! await _unitOfWork.UserRepository.DeleteUser(id))
            {
                return Ok();
            }
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException ucX)
            {
                if (_unitOfWork.UserRepository.Find(id) == null)
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            return Ok();
            
        }

        private void SetUnmappedProperties(User u)
        {
            u.SetUnmappedProperties();
        }

        protected override void Dispose(bool disposing)
        {
            
            if (disposing)
            {
                // The unit of work is disposed here only if it implements IDisposable.
                if (_unitOfWork is IDisposable)
                    (_unitOfWork as IDisposable).Dispose();
            }
            base.Dispose(disposing);
        }
    }


    /// <summary>
    /// Derives the per-permission flags and effective domain onto a User so the client can see
    /// rights that the role-to-permission link does not serialize.
    /// </summary>
    public static class UserExtensions
    {
        // Updating the database for a User is done by calling the PUT method with a serialized User object tree.
        // However the Roles table is a many-many link to Permissions, and no matter how a User is serialized,
        // and whatever properties it has, it cannot directly expose the underlying permissions.
        // Dilemma: must GET a user when changing roles because otherwise the important properties (eg user id) are null;
        // but cannot change roles unless have the full user and roles exposed to the client
        // Fix: Serialize the unmapped properties outside of the database mapping scheme. May not be pretty, but it works. 
        public static void SetUnmappedProperties(this User u)
        {
            // Whether or not this user has particular permissions from being assigned roles
            var permUnion = (from r in u.Roles
                             from p in r.Permissions
                             group p by 1 into g
                             select new
                             {
                                 // Each flag is true when any permission of any assigned role has
                                 // that name, so a permission granted by two roles counts once.
                                 CanAdministrateSystem = g.Sum(p => p.Name == "AdministrateSystem" ? 1 : 0) > 0,
                                 CanConfigureSystem = g.Sum(p => p.Name == "ConfigureSystem" ? 1 : 0) > 0,
                                 CanDeleteRecordings = g.Sum(p => p.Name == "DeleteRecording" ? 1 : 0) > 0,
                                 CanClaimRecordings = g.Sum(p => p.Name == "TakeOwnership" ? 1 : 0) > 0,
                                 CanStartStopWebRecording = g.Sum(p => p.Name == "StartStopWebRecording" ? 1 : 0) > 0
                             }).FirstOrDefault();
            // A null result means the user has no roles or the roles have no permissions.
            if (permUnion != null)
            {
                u.CanAdministrateSystem = permUnion.CanAdministrateSystem;
                u.CanConfigureSystem = permUnion.CanConfigureSystem;
                u.CanDeleteRecordings = permUnion.CanDeleteRecordings;
                u.CanClaimRecordings = permUnion.CanClaimRecordings;
                u.CanStartStopWebRecording = permUnion.CanStartStopWebRecording;
            }
            else
            {
                // Force AdministrateSystem right for registered system users
                u.CanAdministrateSystem = u.CanConfigureSystem = u.CanDeleteRecordings = u.CanClaimRecordings = u.CanStartStopWebRecording = u.SystemAccount;
            }

            // A user without a domain is treated as a local account of this machine.
            u.EffectiveDomainName = u.DomainName ?? Environment.MachineName;
        }
    }
}
