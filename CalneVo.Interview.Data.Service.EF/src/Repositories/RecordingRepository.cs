/*
 * Reads and deletes recording rows through an Entity Framework 6 context. Both constructor paths
 * share one context: the base repository receives it cast to DbContext, and the typed field is
 * used to query the Recordings set. The list and single-item reads mostly keep only InProgress or
 * Completed rows and load them without change tracking. The expiry and deletion queries instead
 * work out each recording's end time from DateRecorded plus Duration. Only DeleteRecording loads a
 * tracked entity, which it passes to the base ApplyDelete.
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
    /// <summary>
    /// Repository for recordings; most lists return only InProgress or Completed recordings and are loaded
    /// without change tracking.
    /// </summary>
    public class RecordingRepository : Repository<Recording>, IRecordingRepository
    {
        /// <summary>
        /// Typed view of the same context given to the base; if the context is not a DbContext, the
        /// base receives null while this field still works.
        /// </summary>
        private readonly IInterviewerDataContext _context;

        /// <summary>
        /// Creates a <see cref="RecordingRepository" />.
        /// </summary>
        /// <param name="context">An <see cref="IInterviewerDataContext" />.</param>
        public RecordingRepository(IInterviewerDataContext context)
            : base(context as DbContext)
        {
            _context = context;
        }

        /// <summary>
        /// Gets all Recordings from the database.
        /// </summary>
        public IEnumerable<Recording> GetAllRecordings()
        {
            // InProgress or Completed only; recordings in other states are left out.
            return _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).AsNoTracking().ToList();
        }

        /// <summary>
        /// Gets all Recordings from the database.
        /// </summary>
        public async Task<IEnumerable<Recording>> GetAllRecordingsAsync()
        {
            return await _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// PermittedUsers is eager-loaded so callers can read it from the untracked results without
        /// another query.
        /// </summary>
        public async Task<IEnumerable<Recording>> GetAllRecordingsWithPermittedUsersAsync()
        {
            return await _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).Include(r => r.PermittedUsers).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Only recordings whose owner's SID equals the argument are returned, on top of the status
        /// filter.
        /// </summary>
        public async Task<IEnumerable<Recording>> GetRecordings(string SID)
        {
            return await _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).Where(o => o.Owner.SID == SID).AsNoTracking().ToListAsync();
        }

        public async Task<IEnumerable<Recording>> GetExpiredRecordings(int ageInDays)
        {
            // Captured once in a local so every row is compared against the same client-side
            // moment.
            DateTime now = DateTime.Now;
            // Duration holds ticks, so dividing by TicksPerSecond gives seconds; the end time is
            // DateRecorded plus that. DiffDays counts day boundaries from end to now, so with
            // ageInDays 30 a recording ending 30 boundaries ago qualifies. Only Completed rows
            // with a Duration are considered.
            return await _context.Recordings
                .Where(r => r.RecordingStatus == RecordingStatus.Completed &&
                    r.Duration != null &&
                    DbFunctions.DiffDays(DbFunctions.AddSeconds(r.DateRecorded, (int)(r.Duration / TimeSpan.TicksPerSecond)), now) >= ageInDays).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Rows with no owner SID or owned by the given anonymous user id count as unowned.
        /// </summary>
        public async Task<IEnumerable<Recording>> GetUnownedRecordings(int anonymousUserId)
        {
            return await _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).Where(o => o.Owner.SID == null || o.Owner.Id == anonymousUserId).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Duration / 1e7 turns ticks into seconds: 600,000,000 ticks gives 60 s. With
        /// minSecondsSinceStopped 300, the recording's end must lie more than 300 s before now.
        /// MediaFiles are included.
        /// </summary>
        public async Task<IEnumerable<Recording>> GetRecordingsMarkedForDeletionAsync(int minSecondsSinceStopped)
        {
            return await _context.Recordings
                .Where(o => o.RecordingStatus == RecordingStatus.DeletePending &&
                    o.Duration != null &&
                    DbFunctions.AddSeconds(o.DateRecorded, (int)(o.Duration / 1e7)) < DbFunctions.AddSeconds(DateTime.Now, -1 * minSecondsSinceStopped))
                .Include(r => r.MediaFiles).AsNoTracking().ToListAsync();
        }

        public IEnumerable<Recording> GetRecordingsMarkedForDeletion(int minSecondsSinceStopped)
        {
            return _context.Recordings
                .Where(o => o.RecordingStatus == RecordingStatus.DeletePending &&
                    o.Duration != null &&
                    DbFunctions.AddSeconds(o.DateRecorded, (int)(o.Duration / 1e7)) < DbFunctions.AddSeconds(DateTime.Now, -1 * minSecondsSinceStopped))
                .Include(r => r.MediaFiles).AsNoTracking().ToList();
        }

        /// <summary>
        /// SingleOrDefault yields null when the id is missing or its status is filtered out, and
        /// throws if several rows match.
        /// </summary>
        public Recording GetRecording_(int id)
        {
            return _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).AsNoTracking().SingleOrDefault(t => t.RecordingID == id);
        }

        public async Task<Recording> GetRecording(int id)
        {
            return await _context.Recordings.Where(r => r.RecordingStatus == RecordingStatus.Completed || r.RecordingStatus == RecordingStatus.InProgress).AsNoTracking().SingleOrDefaultAsync(t => t.RecordingID == id);
        }

        /// <summary>
        /// There is no status filter here, and First throws when no recording has the id.
        /// </summary>
        public bool GetIsShared(int id)
        {
            var s = _context.Recordings.Include(o => o.PermittedUsers).Where(t => t.RecordingID == id).Select(p => p.PermittedUsers.Count()).First();
            return s > 0;
        }

        /// <summary>
        /// The entity is loaded with tracking and its Bookmarks so ApplyDelete can act on them;
        /// this method does not call SaveChanges itself.
        /// </summary>
        public async Task<bool> DeleteRecording(int id)
        {
            var entity = await _context.Recordings.Include(o => o.Bookmarks).SingleOrDefaultAsync(t => t.RecordingID == id);
            if (entity == null)
                return false;
            ApplyDelete(entity);
            return true;
        }
    }
}
