/*
 * Reads the UI configuration row through an Entity Framework 6 context that it shares with the
 * base repository.
 */
using System.Data.Entity;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.EF.Contexts;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using TrackableEntities.Patterns.EF6;

namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    public class UIConfigurationRepository : Repository<UIConfiguration>, IUIConfigurationRepository
    {
        private readonly IInterviewerDataContext _context;

        /// <summary>
        /// Creates a <see cref="UIConfigurationRepository" />.
        /// </summary>
        /// <param name="context">An <see cref="IInterviewerDataContext" />.</param>
        public UIConfigurationRepository(IInterviewerDataContext context)
            : base(context as DbContext)
        {
            _context = context;
        }

        public async Task<UIConfiguration> GetUIConfigurationAsync()
        {
            // The first row is returned without any ordering, so if there are several rows, which
            // one comes back is not fixed; if the table is empty, the result is null.
            return await _context.UIConfiguration.FirstOrDefaultAsync();
        }
    }
}
