using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TrackableEntities.Patterns.EF6;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using System.Data.Entity;
using CalneVo.Interview.Data.Service.EF.Contexts;

namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    /// <summary>
    /// MediaFileRepository
    /// </summary>
    /// <seealso cref="TrackableEntities.Patterns.EF6.Repository{CalneVo.Interview.Data.Entities.Service.Net45.Models.MediaFile}" />
    /// <seealso cref="CalneVo.Interview.Data.Service.Persistence.Repositories.IMediaFileRepository" />
    public class MediaFileRepository : Repository<MediaFile>, IMediaFileRepository
    {
        /// <summary>
        /// The context
        /// </summary>
        private IInterviewerDataContext context;

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaFileRepository"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public MediaFileRepository(IInterviewerDataContext context)
            : base((DbContext)context)
        {
            this.context = context;
        }

        /// <summary>
        /// Gets the media files.
        /// </summary>
        /// <returns></returns>
        public List<MediaFile> GetMediaFiles()
        {
            // Loads the whole table synchronously and tracks it; no related entities are included.
            return context.MediaFiles.ToList();
        }

        /// <summary>
        /// Gets the media files asynchronous.
        /// </summary>
        /// <returns></returns>
        public async Task<List<MediaFile>> GetMediaFilesAsync()
        {
            // The async variants run the synchronous query on a pool thread. The context is not
            // thread-safe, so no other call may use it until the task finishes.
            return await Task.Run(() => GetMediaFiles());
        }

        /// <summary>
        /// Gets the media file.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public MediaFile GetMediaFile(int id)
        {
            // CreatedBy is loaded eagerly; the result is null when absent and an exception is
            // thrown on a duplicate id.
            return context.MediaFiles.Where(mf => mf.Id == id).Include(mf => mf.CreatedBy).SingleOrDefault();
        }

        /// <summary>
        /// Gets the media file asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<MediaFile> GetMediaFileAsync(int id)
        {
            return await Task.Run(() => GetMediaFile(id));
        }

        /// <summary>
        /// Gets the media files for recording.
        /// </summary>
        /// <param name="recordingId">The recording identifier.</param>
        /// <returns></returns>
        public List<MediaFile> GetMediaFilesForRecording(int recordingId)
        {
            // An unknown recording id gives an empty list.
            return context.MediaFiles.Where(mf => mf.RecordingID == recordingId).ToList();
        }
        /// <summary>
        /// Gets the media files for recording asynchronous.
        /// </summary>
        /// <param name="recordingId">The recording identifier.</param>
        /// <returns></returns>
        public async Task<List<MediaFile>> GetMediaFilesForRecordingAsync(int recordingId)
        {
            return await Task.Run(() => GetMediaFilesForRecording(recordingId));
        }
    }
}
