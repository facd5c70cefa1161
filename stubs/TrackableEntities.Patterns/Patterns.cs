// Stand-in for TrackableEntities.Patterns (not served by any registry): the repository and
// unit-of-work contracts, with the members the project calls.
using System.Threading;
using System.Threading.Tasks;

namespace TrackableEntities.Patterns
{
    public interface IRepository<TEntity> where TEntity : class, ITrackable
    {
        /// <summary>The entity with these key values, or null.</summary>
        TEntity Find(params object[] keyValues);
        /// <summary>Marks the entity Added and applies its graph's changes to the context.</summary>
        void Insert(TEntity item);
        /// <summary>Applies the changes the entity graph carries to the context.</summary>
        void Update(TEntity item);
    }

    public interface IRepositoryAsync<TEntity> : IRepository<TEntity> where TEntity : class, ITrackable
    {
        /// <summary>Marks the entity with these key values Deleted; false when there is none.</summary>
        Task<bool> DeleteAsync(params object[] keyValues);
        /// <summary>Loads the entities the graph refers to by foreign key.</summary>
        Task LoadRelatedEntitiesAsync(TEntity entity);
    }

    public interface IUnitOfWork
    {
        int SaveChanges();
    }

    public interface IUnitOfWorkAsync : IUnitOfWork
    {
        Task<int> SaveChangesAsync();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken);
    }
}
