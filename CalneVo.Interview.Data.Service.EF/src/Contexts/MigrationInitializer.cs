/*
 * Brings an existing database to the latest migration after adjusting its migration history.
 * Before handing off to the Entity Framework migrator, it sets static flags on the migrations
 * Configuration: initial tables are not created, and IsPre1_3Database records whether an
 * EdmMetadata table exists. When that table is absent, it first renames the initial-create history
 * row to a fixed id and adds a CreatedOn column to the history table. Each raw T-SQL step is
 * skipped on providers other than SQL Server.
 */
using System;
using System.Data.Entity.Infrastructure.MappingViews;
using System.Linq;
using System.Data.Entity;

using Common.Logging;
using CalneVo.Interview.Data.Service.EF.Migrations;

namespace CalneVo.Interview.Data.Service.EF.Contexts
{
    class MigrationInitializer : MigrateDatabaseToLatestVersion<InterviewerDataContext, Configuration>
    {
        public const string initialCreateMigrationID = "201408201936450_InitialCreate";

        private string initialCatalog;
        public Common.Logging.ILog Logger { get; set; }

        public MigrationInitializer(string _initialCatalog)
        {
            initialCatalog = _initialCatalog;
        }

        /// <summary>
        /// Doubles each ] so the catalog fits inside [ ] quoting; for example, a]b becomes [a]]b],
        /// and a null catalog gives [].
        /// </summary>
        private string QuotedCatalog
        {
            get { return (initialCatalog ?? "").Replace("]", "]]"); }
        }

        /// <summary>
        /// The history fix-ups are T-SQL, run only against a SQL Server database.
        /// </summary>
        internal static bool IsSqlServer(DbContext context)
        {
            return context.Database.Connection is System.Data.SqlClient.SqlConnection;
        }

        /// <summary>
        /// The Configuration flags are static and must be set before base.InitializeDatabase runs
        /// the migrations.
        /// </summary>
        public override void InitializeDatabase(InterviewerDataContext context)
        {
            Logger = context.GetLogger();
            Configuration.CreateInitialTables = false;
            Configuration.IsPre1_3Database = IsPre1_3Database(context);

            if (!Configuration.IsPre1_3Database)
            {
                if (Logger != null)
                {
                    Logger.Debug("Resequencing migrations");
                }
                ResequenceInitialCreateMigration(context);
                AddCreatedOnColumn(context);
            }
            
            if (Logger != null)
            {
                Logger.Debug("Initializing existing database");
            }
            try
            {
                base.InitializeDatabase(context);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private bool IsPre1_3Database(InterviewerDataContext context)
        {
            if (!IsSqlServer(context)) return false;
            // Returns 1 when a table named EdmMetadata exists, otherwise 0; a null result counts
            // as false.
            var is_pre_1_3 = context.Database.SqlQuery<int?>(@"IF EXISTS (SELECT * FROM sys.tables WHERE name = 'EdmMetadata') 
                                                                                    SELECT 1
                                                                                    ELSE
                                                                                       SELECT 0
                                                                                    ").SingleOrDefault();
            if (is_pre_1_3.HasValue)
            {
                return is_pre_1_3.Value == 1;
            }
            else
            {
                return false;
            }
        }

        private void ResequenceInitialCreateMigration(InterviewerDataContext context)
        {
            if (!IsSqlServer(context)) return;
            // The suffix taken from the id is _InitialCreate, so a history row ending that way is
            // renamed to the fixed id whatever its timestamp. In LIKE, the underscore matches any
            // single character.
            context.Database.ExecuteSqlCommand("UPDATE [" + QuotedCatalog + "].[dbo].[__MigrationHistory]" +
                    "   SET [MigrationId] = '201408201936450_InitialCreate'" +
                    " WHERE [MigrationId] like '%" + initialCreateMigrationID.Substring(initialCreateMigrationID.IndexOf('_')) + "'");
        }

        private void AddCreatedOnColumn(InterviewerDataContext context)
        {
            if (!IsSqlServer(context)) return;
            try
            {
                // This fails once the column exists; the empty catch lets later runs continue.
                context.Database.ExecuteSqlCommand("ALTER TABLE [" + QuotedCatalog + "].[dbo].[__MigrationHistory] add CreatedOn datetime not null default getdate()");
            }
            catch (Exception)
            {
            }
        }

    }
}
