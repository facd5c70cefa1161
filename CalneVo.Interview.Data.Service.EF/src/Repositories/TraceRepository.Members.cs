/*
 * Gives TraceRepository the usual repository operations by handing each one to a TrackableEntities
 * EF6 repository over the same context. GetTrace adds a read-only lookup by key.
 */
using System.Data.Entity;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using TrackableEntities.Patterns.EF6;

namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    /// <summary>
    /// The repository members of TraceRepository, handed on to a repository over the same context.
    /// </summary>
    public partial class TraceRepository
    {
        private Repository<Trace> repository;

        /// <summary>
        /// The inner repository is built on the first call of any member and reused afterwards, so
        /// every member works on one instance over the same context.
        /// </summary>
        private Repository<Trace> Repository => repository ?? (repository = new Repository<Trace>(context as DbContext));

        public Trace Find(params object[] keyValues) => Repository.Find(keyValues);

        public void Insert(Trace item) => Repository.Insert(item);

        public void Update(Trace item) => Repository.Update(item);

        public Task<bool> DeleteAsync(params object[] keyValues) => Repository.DeleteAsync(keyValues);

        public Task LoadRelatedEntitiesAsync(Trace entity) => Repository.LoadRelatedEntitiesAsync(entity);

        public async Task<Trace> GetTrace(int id)
        {
            // AsNoTracking leaves the returned Trace detached, so changing it and calling
            // SaveChanges writes nothing. The result is null when no row has that id.
            return await context.Traces.AsNoTracking().SingleOrDefaultAsync(t => t.id == id);
        }
    }
}
