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
    /// ExportRepository
    /// </summary>
    /// <seealso cref="TrackableEntities.Patterns.EF6.Repository{CalneVo.Interview.Data.Entities.Service.Net45.Models.Export}" />
    /// <seealso cref="CalneVo.Interview.Data.Service.Persistence.Repositories.IExportRepository" />
    public class ExportRepository : Repository<Export>, IExportRepository
    {
        /// <summary>
        /// The context
        /// </summary>
        private IInterviewerDataContext context;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportRepository"/> class.
        /// </summary>
        /// <param name="context_">The context.</param>
        public ExportRepository(IInterviewerDataContext context_)
            : base((DbContext)context_)
        {
            context = context_;
        }

        /// <summary>
        /// Gets the exports.
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Export>> GetExports()
        {
            // Results are tracked, so the exports are attached to the shared context.
            IEnumerable<Export> list = await context.Exports.ToListAsync();
            return list;
        }

        /// <summary>
        /// Gets the export.
        /// </summary>
        /// <param name="exportId">The export identifier.</param>
        /// <returns></returns>
        public async Task<Export> GetExport(int exportId)
        {
            // Tracked and null when absent, so the result can be changed and saved through the
            // unit of work.
            return await context.Exports.Where(e => e.ExportID == exportId).SingleOrDefaultAsync();
        }

        /// <summary>
        /// Gets the exports for recording.
        /// </summary>
        /// <param name="recordingId">The recording identifier.</param>
        /// <returns></returns>
        public async Task<IEnumerable<Export>> GetExportsForRecording(int recordingId)
        {
            // The ExportItems navigation is named by string, so renaming the property breaks this
            // only at run time. The results are detached.
            return await context.Exports.AsNoTracking().Where(e => e.RecordingID == recordingId).Include("ExportItems").ToListAsync();
        }
    }
}
