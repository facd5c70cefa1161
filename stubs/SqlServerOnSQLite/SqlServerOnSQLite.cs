// Stand-in for SQL Server, which cannot run here: Entity Framework 6 is pointed at SQLite through the
// served System.Data.SQLite.EF6 provider. The project keeps building SQL Server connection strings;
// the connection factory below turns one into a SQLite file in the data folder (the file named by
// AttachDBFilename, else <data folder>/<Initial Catalog>.mdf). The provider lacks creating a
// database and a schema: the provider services wrapper creates the file and the migration SQL
// generator writes SQLite DDL for the migrations Entity Framework runs. A rowversion column becomes
// a blob given a new random value on every insert and update; datetimeoffset is read from its text; the
// date functions SQLite lacks are added. T-SQL written by the project (Sql(...) in
// migrations) is not run here: it is meant for a real SQL Server.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;

namespace SqlServerOnSQLite
{
    /// <summary>
    /// Register once per process, before the first context is built:
    /// DbConfiguration.SetConfiguration(new SqlServerOnSQLiteConfiguration(dataFolder)).
    /// </summary>
    public class SqlServerOnSQLiteConfiguration : DbConfiguration
    {
        public const string ProviderName = "System.Data.SQLite";

        public SqlServerOnSQLiteConfiguration(string dataFolder)
        {
            var services = new SQLiteStoreServices((DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactory(ProviderName, SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices(ProviderName, services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            SetProviderFactoryResolver(new FactoryResolver());
            SetDefaultConnectionFactory(new SqlServerStyleConnectionFactory(dataFolder));
            SetMigrationSqlGenerator(ProviderName, () => new SQLiteMigrationSqlGenerator());
            SQLiteDateFunctions.Register();
        }

        private class FactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection) =>
                connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
        }
    }

    /// <summary>Opens a SQL Server style connection string as a SQLite file in the data folder.</summary>
    public class SqlServerStyleConnectionFactory : IDbConnectionFactory
    {
        private readonly string dataFolder;

        public SqlServerStyleConnectionFactory(string dataFolder) { this.dataFolder = dataFolder; }

        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            var connection = new SQLiteConnection(ToSQLite(nameOrConnectionString, dataFolder));
            connection.Flags |= SQLiteConnectionFlags.UseConnectionReadValueCallbacks;
            connection.SetTypeCallbacks("datetimeoffset", SQLiteTypeCallbacks.Create(null, ReadDateTimeOffset, null, null));
            return connection;
        }

        /// <summary>A datetimeoffset column holds text; Entity Framework reads it as a DateTimeOffset.</summary>
        private static void ReadDateTimeOffset(SQLiteConvert convert, SQLiteDataReader reader, SQLiteConnectionFlags flags,
            SQLiteReadEventArgs e, string typeName, int index, object userData, out bool complete)
        {
            complete = false;
            if (!(e is SQLiteReadValueEventArgs args) || args.MethodName != "GetValue" || reader.IsDBNull(index)) return;
            args.Value.Value = DateTimeOffset.Parse(reader.GetString(index), System.Globalization.CultureInfo.InvariantCulture);
            complete = true;
        }

        /// <summary>The SQLite connection string for a SQL Server one (or for a bare catalog name).</summary>
        public static string ToSQLite(string nameOrConnectionString, string dataFolder)
        {
            string file;
            if (nameOrConnectionString.Contains("="))
            {
                var sql = new SqlConnectionStringBuilder(nameOrConnectionString);
                file = !string.IsNullOrEmpty(sql.AttachDBFilename)
                    ? sql.AttachDBFilename
                    : Path.Combine(dataFolder, (string.IsNullOrEmpty(sql.InitialCatalog) ? "master" : sql.InitialCatalog) + ".mdf");
            }
            else
                file = Path.Combine(dataFolder, nameOrConnectionString + ".mdf");
            return new SQLiteConnectionStringBuilder { DataSource = file, ForeignKeys = true, BinaryGUID = false }.ToString();
        }
    }

    /// <summary>The provider's services, plus creating, finding and deleting the database file.</summary>
    internal class SQLiteStoreServices : DbProviderServices
    {
        private readonly DbProviderServices inner;

        public SQLiteStoreServices(DbProviderServices inner) { this.inner = inner; }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
            inner.CreateCommandDefinition(((SQLiteManifest)providerManifest).Inner, commandTree);

        protected override string GetDbProviderManifestToken(DbConnection connection) => inner.GetProviderManifestToken(connection);

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            manifests.GetOrAdd(manifestToken, t => new SQLiteManifest(inner.GetProviderManifest(t)));

        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DbProviderManifest> manifests =
            new System.Collections.Concurrent.ConcurrentDictionary<string, DbProviderManifest>();

        public override DbCommandDefinition CreateCommandDefinition(DbCommand prototype) => inner.CreateCommandDefinition(prototype);

        private static string FileOf(DbConnection connection) => new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            File.Exists(FileOf(connection));

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var file = FileOf(connection);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            SQLiteConnection.CreateFile(file);
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            SQLiteConnection.ClearAllPools();
            File.Delete(FileOf(connection));
        }
    }
}
