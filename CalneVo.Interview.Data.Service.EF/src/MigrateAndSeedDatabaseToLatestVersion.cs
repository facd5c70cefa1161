using System;
using System.Linq;
using System.Data.Entity;
using Common.Logging;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;

namespace CalneVo.Interview.Data.Service.EF
{

    /// <summary>
    /// Migrates And Seeds the Database To The Latest Version, for use in Entity Framework 6.
    /// </summary>
    /// <typeparam name="TContext">Db context type</typeparam>
    /// <typeparam name="TMigrationsConfiguration">Migration configuration type</typeparam>
    public class MigrateAndSeedDatabaseToLatestVersion<TContext, TMigrationsConfiguration> : IDatabaseInitializer<TContext>
        where TContext : DbContext
        where TMigrationsConfiguration : DbMigrationsConfiguration<TContext>, new()
    {

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        public ILog Logger { get; set; }

        /// <summary>
        /// Initializes the database.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual void InitializeDatabase(TContext context)
        {
            // A new configuration is built on each call, so the migrator always reads the current
            // migrations assembly and connection settings.
            var configuration = new TMigrationsConfiguration();
            MigratorBase migrator = new DbMigrator(configuration);
            // Get pending migrations
            string[] pendingMigrations = migrator.GetPendingMigrations().ToArray();
            // When nothing is pending, neither migrations nor seeds run, so an up-to-date database
            // is left untouched.
            if (pendingMigrations.Any())
            {
                if (Logger != null) {
                    Logger.Info("Migrating existing database");
                }
                // Run migrations
                migrator.Update();

                // The pending list is captured before Update, because afterwards the migrator
                // reports none pending and the seeds would be skipped.
                foreach (string pendingMigration in pendingMigrations)
                {
                    // Migration ids have the form timestamp_Name; the text after the first
                    // underscore is taken as the class name in the configuration's namespace. An
                    // id with no underscore gives IndexOf -1, so the whole id is used.
                    Type migrationsType = typeof(TMigrationsConfiguration).Assembly
                        .GetType(typeof(TMigrationsConfiguration).Namespace + "." + pendingMigration.Substring(pendingMigration.IndexOf('_') + 1));

                    if (migrationsType != null)
                    {
                        // Only migrations that also implement IMigrationSeed are seeded; other
                        // migrations are passed over quietly.
                        if (migrationsType.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IMigrationSeed<>)))
                        {
                            IMigrationSeed<TContext> migrationSeed = (IMigrationSeed<TContext>)Activator.CreateInstance(migrationsType);
                            migrationSeed.Logger = Logger;
                            migrationSeed.Seed(context);
                            // Each seed is saved on its own, so the seeds of earlier migrations
                            // stay stored if a later seed fails.
                            context.SaveChanges();
                        }
                    }
                }
            }
        }
    }
}
