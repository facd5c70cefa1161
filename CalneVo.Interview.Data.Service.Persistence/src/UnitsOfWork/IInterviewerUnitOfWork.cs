/*
 * Unit-of-work contract that joins the sync and async TrackableEntities unit-of-work interfaces
 * and adds one get-only property for each of the nine repository interfaces, so callers reach
 * every repository through one object.
 */
using TrackableEntities.Patterns;
using CalneVo.Interview.Data.Service.Persistence.Repositories;

namespace CalneVo.Interview.Data.Service.Persistence.UnitsOfWork
{
	public interface IInterviewerUnitOfWork : IUnitOfWork, IUnitOfWorkAsync
	{
		IRecordingRepository RecordingRepository { get; }
		IUserRepository UserRepository { get; }
		IRoleRepository RoleRepository { get; }
		IPermissionRepository PermissionRepository { get; }
		IUIConfigurationRepository UIConfigurationRepository { get; }
		ITraceRepository TraceRepository { get; }
        IExportRepository ExportRepository { get; }
        IMediaFileRepository MediaFileRepository { get; }
        IBookmarkRepository BookmarkRepository { get; }
	}
}
