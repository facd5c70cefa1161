// Stand-in for TrackableEntities.Patterns.EF6 (not served by any registry): a repository and a unit
// of work over an Entity Framework 6 DbContext; changes are applied with TrackableEntities.EF6.
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;
using TrackableEntities.EF6;

namespace TrackableEntities.Patterns.EF6
{
    public class Repository<TEntity> : IRepositoryAsync<TEntity> where TEntity : class, ITrackable
    {
        protected DbContext Context { get; }
        protected DbSet<TEntity> Set { get; }

        public Repository(DbContext context)
        {
            Context = context;
            Set = context.Set<TEntity>();
        }

        public virtual TEntity Find(params object[] keyValues) => Set.Find(keyValues);

        public virtual void Insert(TEntity item)
        {
            item.TrackingState = TrackingState.Added;
            Context.ApplyChanges(item);
        }

        public virtual void Update(TEntity item) => Context.ApplyChanges(item);

        public virtual async Task<bool> DeleteAsync(params object[] keyValues)
        {
            var item = await Set.FindAsync(keyValues);
            if (item == null) return false;
            ApplyDelete(item);
            return true;
        }

        public virtual Task LoadRelatedEntitiesAsync(TEntity entity) => Context.LoadRelatedEntitiesAsync(entity);

        /// <summary>Marks the entity and its one-to-many children Deleted, and unlinks its many-to-many partners.</summary>
        protected virtual void ApplyDelete(TEntity item)
        {
            Context.MarkDeleted(item);
            Context.ApplyChanges(item);
        }
    }

    public class UnitOfWork : IUnitOfWorkAsync, System.IDisposable
    {
        protected DbContext Context { get; }

        public UnitOfWork(DbContext context) { Context = context; }

        public virtual int SaveChanges() => Context.SaveChanges();

        public virtual Task<int> SaveChangesAsync() => Context.SaveChangesAsync();

        public virtual Task<int> SaveChangesAsync(CancellationToken cancellationToken) => Context.SaveChangesAsync(cancellationToken);

        public void Dispose() => Context.Dispose();
    }
}
