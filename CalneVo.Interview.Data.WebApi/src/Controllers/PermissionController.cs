using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;

using CalneVo.Interview.Security.Interface;
using TrackableEntities.Common;

using EN = CalneVo.Interview.Data.Entities.Service.Net45.Models;
using Ex = CalneVo.Interview.Data.Service.Persistence.Exceptions;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    /// <summary>Web Api controller class for <see cref="Models.Permission"/> domain type.</summary>
	[RoutePrefix("api/v1/Permission")]
	[SystemAdministrateAuthorize]
	public class PermissionController : BaseController
	{
        /// <summary>Class constructor.</summary>
        public PermissionController(IInterviewerUnitOfWork unitOfWork, IAuthenticationService authentSvc, IAuthorizationService authorizSvc) : base(unitOfWork, authentSvc, authorizSvc) {}
                
        // GET api/Permission
        /// <summary>Gets list of <see cref="Models.Permission"/> entities.</summary>
        [ResponseType(typeof(IEnumerable<EN.Permission>))]
        public async Task<IHttpActionResult> GetPermissions()
        {
            // Get entities from repository
            var entities = await _unitOfWork.PermissionRepository.GetPermissions();

            // Return entities
            return Ok(entities);
        }

        // GET api/Permission/5
        /// <summary>Gets a <see cref="Models.Permission"/> entity with the given primary key.</summary>
        /// <param name="id"><see cref="Models.Permission"/> primary key.</param>
		[ResponseType(typeof(EN.Permission))]
		public async Task<IHttpActionResult> GetPermission(int id)
        {
            // Get entity from repository
            var entity = await _unitOfWork.PermissionRepository.GetPermission(id);

            // Check if entity was not found
            if (entity == null) return NotFound();

            // Return entity
            return Ok(entity);
        }
        
        // POST api/Permission
        /// <summary>Posts a <see cref="Models.Permission"/> entity.</summary>
        /// <param name="entity">Object <see cref="Models.Permission"/> to be added.</param>
        [ResponseType(typeof(EN.Permission))]
		public async Task<IHttpActionResult> PostPermission(EN.Permission entity)
        {
            // Check model state
            if (!ModelState.IsValid) return BadRequest(ModelState);

            // Add entity
            _unitOfWork.PermissionRepository.Insert(entity);

            // Try saving changes
            try {await _unitOfWork.SaveChangesAsync();}
            catch (Ex.UpdateException)
            {                
                // Check if entity still exists before pronouncing a conflict
                if (_unitOfWork.PermissionRepository.Find(entity.Id) == null) return Conflict();                
                // Any other failure, or one where the row is still found, is rethrown so the
                // caller sees the real error rather than a conflict.
                throw;
            }

            // Load related entities from repository
            await _unitOfWork.PermissionRepository.LoadRelatedEntitiesAsync(entity);

            // Accept changes
            entity.AcceptChanges();
            
            // Return created response
            return CreatedAtRoute("DefaultApi", new {id = entity.Id}, entity);
        }

        // PUT api/Permission/5
        /// <summary>Puts a <see cref="Models.Permission"/> entity.</summary>
        /// <param name="entity">Object <see cref="Models.Permission"/> to be put in repository.</param>
		[ResponseType(typeof(EN.Permission))]
		public async Task<IHttpActionResult> PutPermission(EN.Permission entity)
        {
            // Check model state
            if (!ModelState.IsValid) return BadRequest(ModelState);
         
            // Update entity
            _unitOfWork.PermissionRepository.Update(entity);

            // Try updating
            try {await _unitOfWork.SaveChangesAsync();}
            catch (Ex.UpdateConcurrencyException)
            {                
                // Check if entity still exists before pronouncing a conflict
                if (_unitOfWork.PermissionRepository.Find(entity.Id) == null) return Conflict();                
                // A concurrency failure on a row that still exists is rethrown unchanged; only a
                // missing row is reported as a conflict.
                throw;                
            }             

            // Load related entities from repository
            await _unitOfWork.PermissionRepository.LoadRelatedEntitiesAsync(entity);
            
            // Accept changes
            entity.AcceptChanges();

            // Return updated model
            return Ok(entity);
        }
        
        // DELETE api/Permission/5
        /// <summary>Deletes a <see cref="Models.Permission"/> entity with the given primary key.</summary>
        /// <param name="id"><see cref="Models.Permission"/> primary key.</param>
        public async Task<IHttpActionResult> DeletePermission(int id)
        {
            // Delete entity in repository
            if (await _unitOfWork.PermissionRepository.DeletePermission(id))
            {
                // Try deleting
                try {await _unitOfWork.SaveChangesAsync();}
                catch (Ex.UpdateConcurrencyException)
                {                
                    // Check if entity still exists before pronouncing a conflict
                    if (_unitOfWork.PermissionRepository.Find(id) == null) return Conflict();                
                    // Rethrown when the row is still present after the concurrency failure, so
                    // only a vanished row is treated as a conflict.
                    throw;                
                }
            }
            
            // Return OK
            return Ok();
		}

        /// <summary>Dispose one or all objects.</summary>
        /// <param name="disposing">Dispose one object in response to direct user code? (Otherwise dispose all object in response to garbage collection.)</param>
        protected override void Dispose(bool disposing)
        {
            // Check if disposing directly
            if (disposing)
            {
                // The unit of work is only disposed when it implements IDisposable; otherwise
                // disposing the controller leaves it alone.
                var disposable = _unitOfWork as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
                
            // Do base dispose
            base.Dispose(disposing);
        }
	}
}
