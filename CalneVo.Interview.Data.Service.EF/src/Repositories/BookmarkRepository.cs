using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TrackableEntities.Patterns.EF6;
using System.Data.Entity;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.EF.Contexts;

namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    /// <summary>
    /// BookmarkRepository
    /// </summary>
    /// <seealso cref="TrackableEntities.Patterns.EF6.Repository{CalneVo.Interview.Data.Entities.Service.Net45.Models.Bookmark}" />
    /// <seealso cref="CalneVo.Interview.Data.Service.Persistence.Repositories.IBookmarkRepository" />
    public class BookmarkRepository : Repository<Bookmark>, IBookmarkRepository
    {

        /// <summary>
        /// The _context
        /// </summary>
        private readonly IInterviewerDataContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="BookmarkRepository"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public BookmarkRepository(IInterviewerDataContext context)
            : base(context as DbContext)
        {
            // The typed context is kept as well because the Bookmarks set is exposed only through
            // IInterviewerDataContext, while the base repository needs the DbContext.
            _context = context;
        }

        /// <summary>
        /// Gets the recording bookmarks asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<IEnumerable<Bookmark>> GetRecordingBookmarks(int id)
        {
            // AsNoTracking returns detached bookmarks, so changes to them are not saved unless
            // they are attached again. An unknown id gives an empty list, not null.
            return await _context.Bookmarks.Where(b => b.RecordingID == id).AsNoTracking().ToListAsync();
        }
        /// <summary>
        /// Gets the recording bookmarks asynchronous.
        /// </summary>
        /// <param name="recid">The recid.</param>
        /// <param name="userid">The userid.</param>
        /// <returns></returns>
        public async Task<IEnumerable<Bookmark>> GetRecordingBookmarksCreatedBy(int recid, int? userid)
        {
            // With a null userid, EF compares null as IS NULL, so bookmarks with no creator are
            // returned.
            return await _context.Bookmarks.Where(b => b.RecordingID == recid && b.CreatedByID == userid).AsNoTracking().ToListAsync();
        }
        /// <summary>
        /// Gets the bookmark asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<Bookmark> GetBookmark(int id)
        {
            // Returns null when no bookmark has this id; SingleOrDefault throws if the id is
            // duplicated.
            return await _context.Bookmarks.AsNoTracking().SingleOrDefaultAsync(t => t.BookmarkID == id);
        }
        /// <summary>
        /// Gets the bookmark with parent asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<Bookmark> GetBookmarkWithParent(int id)
        {
            // The parent recording is loaded in the same query; the result is detached, like the
            // other reads.
            return await _context.Bookmarks.Include(b => b.Recording).AsNoTracking().SingleOrDefaultAsync(t => t.BookmarkID == id);
        }

        /// <summary>
        /// Deletes the bookmark asynchronous.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public async Task<bool> DeleteBookmark(int id)
        {
            // This query is tracked, unlike the reads above, because ApplyDelete needs an entity
            // the context knows about.
            var bookmark = await _context.Bookmarks.SingleOrDefaultAsync(t => t.BookmarkID == id);
            if (bookmark == null)
            {
                return false;
            }
            // This only marks the bookmark as deleted; nothing is removed until the unit of work
            // saves.
            base.ApplyDelete(bookmark);
            return true;
        }
    }
}
