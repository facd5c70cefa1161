/*
 * Exposes create, read, update and delete of roles over Web API, limited to callers that pass
 * SystemAdministrateAuthorize. Each action works through the inherited unit of work's
 * RoleRepository and SaveChangesAsync. When a save fails, the action checks whether the role
 * exists to decide between returning Conflict and rethrowing. After an insert or update, related
 * entities are loaded and tracking state is reset before the role is returned. The unit of work is
 * disposed along with the controller.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Security.Interface;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/Role")]
    [SystemAdministrateAuthorize]
    public class RoleController : BaseController
    {
        public RoleController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc)
            : base(unitOfWork, authentSvc, authorizSvc)
        {
        }
        
        [ResponseType(typeof(System.Collections.Generic.IEnumerable<Role>))]
        public async Task<IHttpActionResult> GetRoles()
        {
            var roles = await _unitOfWork.RoleRepository.GetRoles();
            return Ok(roles);
        }

        [ResponseType(typeof(Role))]
        public async Task<IHttpActionResult> GetRole(int id)
        {
            var role = await _unitOfWork.RoleRepository.GetRole(id);
            if (role == null)
            {
                return NotFound();
            }

            return Ok(role);
        }

        [ResponseType(typeof(Role))]
        public async Task<IHttpActionResult> PostRole(Role entity)
        {
            // Invalid bodies are rejected before anything is handed to the repository, so nothing
            // is queued for saving.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            _unitOfWork.RoleRepository.Insert(entity);
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateException)
            {
                // An insert failure where no role with this id can be found returns Conflict;
                // otherwise the original exception propagates.
                if (_unitOfWork.RoleRepository.Find(entity.Id) == null)
                {
                    return Conflict();
                }
                throw;
            }

            // Loading related entities fills the returned graph, and AcceptChanges sets it to
            // Unchanged so the response carries no pending tracking state.
            await _unitOfWork.RoleRepository.LoadRelatedEntitiesAsync(entity);
            entity.AcceptChanges();

            // The DefaultApi route with the new id yields a Created response pointing at the
            // stored role.
            return CreatedAtRoute("DefaultApi", new { id = entity.Id }, entity);
        }

        [ResponseType(typeof(Role))]
        public async Task<IHttpActionResult> PutRole(Role entity)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            _unitOfWork.RoleRepository.Update(entity);
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                // Returns Conflict only when the role has vanished during the update; any other
                // concurrency failure is rethrown.
                if (_unitOfWork.RoleRepository.Find(entity.Id) == null)
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            await _unitOfWork.RoleRepository.LoadRelatedEntitiesAsync(entity);
            entity.AcceptChanges();

            return Ok(entity);
        }


        public async Task<IHttpActionResult> DeleteRole(int id)
        {
            // A missing role still yields Ok, so repeating a delete gives the same response.
            bool foundRoleToDelete = await _unitOfWork.RoleRepository.DeleteRole(id);
            if (!foundRoleToDelete) {
                return Ok();
            }
            try
            {
                await _unitOfWork.SaveChangesAsync();
            }
            catch (UpdateConcurrencyException)
            {
                if (_unitOfWork.RoleRepository.Find(id) == null)
                {
                    return Conflict();
                }
                throw;
            }
            return Ok();
        }

        /// <summary>
        /// The unit of work is disposed only on explicit disposal, and only if it implements
        /// IDisposable.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                var disposable = _unitOfWork as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            base.Dispose(disposing);
        }

    }
}
