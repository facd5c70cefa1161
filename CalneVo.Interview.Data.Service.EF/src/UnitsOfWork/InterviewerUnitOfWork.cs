using System;
using System.Threading.Tasks;
using TrackableEntities.Patterns.EF6;
using TrackableEntities.Patterns;
using System.Data.Entity;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using CalneVo.Interview.Data.Service.EF.Contexts;
using System.Data.Entity.Infrastructure;

namespace CalneVo.Interview.Data.Service.EF.UnitsOfWork
{
    /// <summary>
    /// InterviewerUnitOfWork implements the Unit of Work Pattern.
    /// </summary>
    public class InterviewerUnitOfWork : UnitOfWork, IInterviewerUnitOfWork
    {

        /// <summary>
        /// The _recording repository
        /// </summary>
        private readonly IRecordingRepository _recordingRepository;
        /// <summary>
        /// The _user repository
        /// </summary>
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// The _role repository
        /// </summary>
        private readonly IRoleRepository _roleRepository;
        /// <summary>
        /// The _permission repository
        /// </summary>
        private readonly IPermissionRepository _permissionRepository;
        /// <summary>
        /// The _uI configuration repository
        /// </summary>
        private readonly IUIConfigurationRepository _uiConfigurationRepository;
        /// <summary>
        /// The _trace repository
        /// </summary>
        private readonly ITraceRepository _traceRepository;
        /// <summary>
        /// The _export repository
        /// </summary>
        private readonly IExportRepository _exportRepository;
        /// <summary>
        /// The _media file repository
        /// </summary>
        private readonly IMediaFileRepository _mediaFileRepository;
        /// <summary>
        /// The _bookmark repository
        /// </summary>
        private readonly IBookmarkRepository _bookmarkRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="InterviewerUnitOfWork" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="recordingRepository">The recording repository.</param>
        /// <param name="userRepository">The user repository.</param>
        /// <param name="roleRepository">The role repository.</param>
        /// <param name="permissionRepository">The permission repository.</param>
        /// <param name="uiConfigurationRepository">The UI configuration repository.</param>
        /// <param name="traceRepository">The trace repository.</param>
        /// <param name="exportRepository">The export repository.</param>
        /// <param name="mediaFileRepository">The media file repository.</param>
        /// <param name="bookmarkRepository">The bookmark repository.</param>
        public InterviewerUnitOfWork(IInterviewerDataContext context, IRecordingRepository recordingRepository,
                IUserRepository userRepository, IRoleRepository roleRepository, IPermissionRepository permissionRepository,
                IUIConfigurationRepository uiConfigurationRepository, ITraceRepository traceRepository,
                IExportRepository exportRepository, IMediaFileRepository mediaFileRepository,
                IBookmarkRepository bookmarkRepository)
            : base(context as DbContext)
        {
            // No argument is checked for null; a null repository shows up only when its property
            // is read.
            _recordingRepository = recordingRepository;
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _permissionRepository = permissionRepository;
            _uiConfigurationRepository = uiConfigurationRepository;
            _traceRepository = traceRepository;
            _exportRepository = exportRepository;
            _mediaFileRepository = mediaFileRepository;
            _bookmarkRepository = bookmarkRepository;
        }

        /// <summary>
        /// Gets the recording repository.
        /// </summary>
        /// <value>
        /// The recording repository.
        /// </value>
        public IRecordingRepository RecordingRepository
        {
            get { return _recordingRepository; }
        }

        /// <summary>
        /// Gets the user repository.
        /// </summary>
        /// <value>
        /// The user repository.
        /// </value>
        public IUserRepository UserRepository
        {
            get { return _userRepository; }
        }

        /// <summary>
        /// Gets the role repository.
        /// </summary>
        /// <value>
        /// The role repository.
        /// </value>
        public IRoleRepository RoleRepository
        {
            get { return _roleRepository; }
        }

        /// <summary>
        /// Gets the permission repository.
        /// </summary>
        /// <value>
        /// The permission repository.
        /// </value>
        public IPermissionRepository PermissionRepository
        {
            get { return _permissionRepository; }
        }

        /// <summary>
        /// Gets the UI configuration repository.
        /// </summary>
        /// <value>
        /// The UI configuration repository.
        /// </value>
        public IUIConfigurationRepository UIConfigurationRepository
        {
            get { return _uiConfigurationRepository; }
        }

        /// <summary>
        /// Gets the trace repository.
        /// </summary>
        /// <value>
        /// The trace repository.
        /// </value>
        public ITraceRepository TraceRepository
        {
            get { return _traceRepository; }
        }

        /// <summary>
        /// Gets the export repository.
        /// </summary>
        /// <value>
        /// The export repository.
        /// </value>
        public IExportRepository ExportRepository
        {
            get { return _exportRepository; }
        }

        /// <summary>
        /// Gets the media file repository.
        /// </summary>
        /// <value>
        /// The media file repository.
        /// </value>
        public IMediaFileRepository MediaFileRepository
        {
            get { return _mediaFileRepository; }
        }

        /// <summary>
        /// Gets the bookmark repository.
        /// </summary>
        /// <value>
        /// The bookmark repository.
        /// </value>
        public IBookmarkRepository BookmarkRepository
        {
            get { return _bookmarkRepository; }
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying database.
        /// </summary>
        /// <returns>
        /// The number of objects written to the underlying database.
        /// </returns>
        /// <exception cref="CalneVo.Interview.Data.Service.Persistence.Exceptions.UpdateConcurrencyException"></exception>
        /// <exception cref="CalneVo.Interview.Data.Service.Persistence.Exceptions.UpdateException"></exception>
        public override int SaveChanges()
        {
            try
            {
                // EF's own update errors are turned into the persistence layer's exceptions, so
                // callers do not need to reference Entity Framework types.
                return base.SaveChanges();
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // DbUpdateConcurrencyException derives from DbUpdateException, so this catch must
                // stay ahead of the general one or it would never be reached.
                throw new Persistence.Exceptions.UpdateConcurrencyException(ex.Message, ex);
            }
            catch (DbUpdateException ex)
            {
                // Any other write failure, such as a constraint violation, comes out as
                // UpdateException with the EF error kept as the inner exception.
                throw new Persistence.Exceptions.UpdateException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying 
        /// database asynchronously.
        /// </summary>
        /// <returns>
        /// Returns <see cref="T:System.Threading.Tasks.Task`1" />.
        /// </returns>
        public override async Task<int> SaveChangesAsync()
        {
            // A default token cannot be cancelled, so this overload shares the error mapping of
            // the token-taking one.
            return await SaveChangesAsync(new System.Threading.CancellationToken());
        }

        /// <summary>
        /// Saves all changes made in this context to the underlying 
        /// database asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token for this task.</param>
        /// <returns>
        /// Returns <see cref="T:System.Threading.Tasks.Task`1" />.
        /// </returns>
        /// <exception cref="CalneVo.Interview.Data.Service.Persistence.Exceptions.UpdateConcurrencyException"></exception>
        /// <exception cref="CalneVo.Interview.Data.Service.Persistence.Exceptions.UpdateException"></exception>
        public override async Task<int> SaveChangesAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // The await keeps the EF exceptions inside this try block, so they are mapped the
                // same way as in the synchronous path.
                return await base.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // The concurrency catch again comes before DbUpdateException, which is its base
                // type.
                throw new Persistence.Exceptions.UpdateConcurrencyException(ex.Message, ex);
            }
            catch (DbUpdateException ex)
            {
                throw new Persistence.Exceptions.UpdateException(ex.Message, ex);
            }
            catch (Exception)
            {
                // Every other exception, including cancellation, is rethrown unchanged with its
                // stack trace kept.
                throw;
            }
        }
    }
}
