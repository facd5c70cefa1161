using System;
using System.Data.Entity;
using System.IO;
using CalneVo.Interview.Data.Service.EF.Contexts;
using CalneVo.Interview.Data.Service.EF.Repositories;
using CalneVo.Interview.Data.Service.EF.UnitsOfWork;
using Common.Logging.Simple;
using SqlServerOnSQLite;
using Xunit;

namespace Data.Tests
{
    /// <summary>
    /// One database per test run, set up as the server does at start: the SQLite configuration for the
    /// data folder, then InterviewerDataContext.InitializeDB with the SQL Server connection string.
    /// </summary>
    public class DatabaseFixture
    {
        public const string ConnectionString = "Data Source=.\\SQLEXPRESS;Initial Catalog=CalneVo.Interview.Data.RecordingContext;Integrated Security=True";

        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "Data.Tests." + Guid.NewGuid().ToString("N"), "Database");

        public DatabaseFixture()
        {
            Initialize(DataFolder);
        }

        /// <summary>What the server's start-up does; called once per application domain.</summary>
        public static void Initialize(string dataFolder)
        {
            DbConfiguration.SetConfiguration(new SqlServerOnSQLiteConfiguration(dataFolder));
            InterviewerDataContext.Logger = new NoOpLogger();
            InterviewerDataContext.InitializeDB(ConnectionString, dataFolder);
        }

        /// <summary>A unit of work over one context, as the server's container builds one per request.</summary>
        public static InterviewerUnitOfWork NewUnitOfWork()
        {
            var context = new InterviewerDataContext();
            return new InterviewerUnitOfWork(context, new RecordingRepository(context), new UserRepository(context),
                new RoleRepository(context), new PermissionRepository(context), new UIConfigurationRepository(context),
                new TraceRepository(context), new ExportRepository(context), new MediaFileRepository(context),
                new BookmarkRepository(context));
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }
}
