using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using TrackableEntities.Patterns;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.Service.Persistence.Repositories
{
    public interface IBookmarkRepository :
        IRepository<Bookmark>,
        IRepositoryAsync<Bookmark>
    {
        Task<IEnumerable<Bookmark>> GetRecordingBookmarks(int id);
        /// <summary>
        /// A null userid is accepted by this signature; the meaning of null depends on the
        /// implementation.
        /// </summary>
        Task<IEnumerable<Bookmark>> GetRecordingBookmarksCreatedBy(int recid, int? userid);

        Task<Bookmark> GetBookmark(int id);
        /// <summary>
        /// Like GetBookmark but also loads the bookmark's parent.
        /// </summary>
        Task<Bookmark> GetBookmarkWithParent(int id);

        /// <summary>
        /// Deletes bookmarks by bookmark id.
        /// </summary>
        Task<bool> DeleteBookmark(int id);
    }

    /// <summary>
    /// Export store; exports can be read all at once, by id, or per recording.
    /// </summary>
    public interface IExportRepository :
        IRepository<Export>,
        IRepositoryAsync<Export>
    {
        Task<IEnumerable<Export>> GetExports();
        Task<Export> GetExport(int exportId);
        Task<IEnumerable<Export>> GetExportsForRecording(int recordingId);
    }

    /// <summary>
    /// Each query has a blocking and an async form; the blocking ones suit callers that cannot
    /// await.
    /// </summary>
    public interface IMediaFileRepository :
        IRepository<MediaFile>,
        IRepositoryAsync<MediaFile>
    {
        List<MediaFile> GetMediaFiles();
        Task<List<MediaFile>> GetMediaFilesAsync();
        MediaFile GetMediaFile(int id);
        Task<MediaFile> GetMediaFileAsync(int id);

        List<MediaFile> GetMediaFilesForRecording(int recordingId);
        Task<List<MediaFile>> GetMediaFilesForRecordingAsync(int recordingId);
    }

    public interface IPermissionRepository :
		IRepository<Permission>,
		IRepositoryAsync<Permission>
    {
        Task<IEnumerable<Permission>> GetPermissions();
        Task<Permission> GetPermission(int id);

        /// <summary>
        /// Deletes a permission by id.
        /// </summary>
        Task<bool> DeletePermission(int id);
    }

	/// <summary>
	/// Recording store, including the selection queries used for expiry and cleanup.
	/// </summary>
	public interface IRecordingRepository :
		IRepository<Recording>,
		IRepositoryAsync<Recording>
    {
        /// <summary>
        /// Gets all records.
        /// </summary>
        IEnumerable<Recording> GetAllRecordings();
        Task<IEnumerable<Recording>> GetAllRecordingsAsync();

        /// <summary>
        /// Loads recordings together with the users permitted to see them.
        /// </summary>
        Task<IEnumerable<Recording>> GetAllRecordingsWithPermittedUsersAsync();

        /// <summary>
        /// GetRecordings
        /// </summary>
        Task<IEnumerable<Recording>> GetRecordings(string SID);

        /// <summary>
        /// Get all recordings whose CreateDT or PlayDT are older than ageInDays
        /// </summary>
        Task<IEnumerable<Recording>> GetExpiredRecordings(int ageInDays);

        /// <summary>
        /// Get recordings that do not have a permission attached.
        /// </summary>
        Task<IEnumerable<Recording>> GetUnownedRecordings(int anonymousUserId);

        /// <summary>
        /// Gets recordings that is marked for deletion
        /// </summary>
        Task<IEnumerable<Recording>> GetRecordingsMarkedForDeletionAsync(int minSecondsSinceStopped);
        /// <summary>
        /// Blocking twin of GetRecordingsMarkedForDeletionAsync; minSecondsSinceStopped is a
        /// minimum age counted from when recording stopped.
        /// </summary>
        IEnumerable<Recording> GetRecordingsMarkedForDeletion(int minSecondsSinceStopped);

        /// <summary>
        /// Gets a recording by id.
        /// </summary>
        Task<Recording> GetRecording(int id);

        /// <summary>
        /// Deletes a recording by id.
        /// </summary>
        Task<bool> DeleteRecording(int id);

		/// <summary>
		/// Blocking call taking a recording id; the result says whether that recording is shared.
		/// </summary>
		bool GetIsShared(int id);
	}

    public interface IRoleRepository :
        IRepository<Role>,
        IRepositoryAsync<Role>
    {
        Task<IEnumerable<Role>> GetRoles();
        /// <summary>
        /// Returns roles rather than a user, each with its permissions, for the given user id.
        /// </summary>
        Task<IEnumerable<Role>> GetUserRolesAndPermissions(int userId);
        Task<Role> GetRole(int id);
        /// <summary>
        /// Overload of GetRole that looks a role up by name instead of id.
        /// </summary>
        Task<Role> GetRole(string name);

        /// <summary>
        /// Deletes a role and associated permissions by role id.
        /// </summary>
        Task<bool> DeleteRole(int id);
    }

    /// <summary>
    /// Audit trace store, filterable by user name or by recording id.
    /// </summary>
    public interface ITraceRepository :
        IRepository<Trace>,
        IRepositoryAsync<Trace>
    {
        Task<IEnumerable<Trace>> GetTraces();
        Task<IEnumerable<Trace>> GetTracesForUser(string userName);
        Task<IEnumerable<Trace>> GetTracesForRecording(int recordingId);
        Task<Trace> GetTrace(int id);
    }

    /// <summary>
    /// Display settings are read as one object, not queried by id.
    /// </summary>
    public interface IUIConfigurationRepository :
        IRepository<UIConfiguration>,
        IRepositoryAsync<UIConfiguration>
    {
        Task<UIConfiguration> GetUIConfigurationAsync();
    }

	public interface IUserRepository :
		IRepository<User>,
		IRepositoryAsync<User>
    {
        /// <summary>
        /// Gets all users.
        /// </summary>
        Task<IEnumerable<User>> GetUsers();

        /// <summary>
        /// Gets all users (Id, UserName) for lookup
        /// </summary>
		Task<IEnumerable<LookupItem>> GetUsersLookup();

        /// <summary>
        /// Gets admin users.
        /// </summary>
		Task<IEnumerable<LookupItem>> GetAdminsLookup();

		/// <summary>
		/// Gets all users that have Permissions to a given list of RecordingIds.
		/// </summary>
		Task<IEnumerable<LookupItem>> GetUsersLookupPermitted(List<int> recidlist);

        /// <summary>
        /// Like GetUsers but also loads each user's permissions.
        /// </summary>
        Task<IEnumerable<User>> GetUsersWithPermissions();

        /// <summary>
        /// Gets all users who have permission to view a recording (excludes any user who shouldn't view).
        /// </summary>
        Task<IEnumerable<User>> GetPermittedUsers(int recordingId);

        /// <summary>
        /// Gets a user by id.
        /// </summary>
        Task<User> GetUser(int id);

		/// <summary>
		/// Gets a user with recordings by id.
		/// </summary>
		Task<User> GetUserWithRecordings(int id);

		/// <summary>
        /// Gets permissions for a user by id.
        /// </summary>
        Task<User> GetUserPermissions(int id);

        /// <summary>
        /// Gets permissions for a user by Sid and Domain.
        /// </summary>
        Task<User> GetUserPermissions(string sid, string domain);

        /// <summary>
        /// Deletes a user by id.
        /// </summary>
        Task<bool> DeleteUser(int id);
    }
}
