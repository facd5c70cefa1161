/*
 * Contract for a seeding step that receives a context and a logger.
 */
using Common.Logging;

namespace CalneVo.Interview.Data.Service.EF
{
    public interface IMigrationSeed<TContext>
    {
        Common.Logging.ILog Logger { get; set; }
        void Seed(TContext context);
    }
}
