// Part of the SQL Server stand-in (see SqlServerOnSQLite.cs): writes SQLite DDL for the migration
// operations Entity Framework runs against the database file.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerOnSQLite
{
    public class SQLiteMigrationSqlGenerator : MigrationSqlGenerator
    {
        private List<AddForeignKeyOperation> foreignKeys;

        /// <summary>The target models of the databases this process built whole (Base64).</summary>
        private static readonly HashSet<string> builtModels = new HashSet<string>();

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            var operations = migrationOperations.ToList();
            // SQLite takes foreign keys only inside CREATE TABLE.
            foreignKeys = operations.OfType<AddForeignKeyOperation>().ToList();
            var statements = new List<string>();
            var model = TargetModel(operations);
            var historyTable = operations.OfType<CreateTableOperation>().FirstOrDefault(t => t.Name.EndsWith("__MigrationHistory"));
            if (historyTable != null && model != null)
            {
                // A new database: the schema is built whole from the target model, since the
                // migrations' own steps start from an older schema than any they create.
                statements.AddRange(CreateTable(historyTable));
                statements.AddRange(ModelSchema.CreateTables(model));
                lock (builtModels) builtModels.Add(Convert.ToBase64String(model));
                operations = operations.OfType<HistoryOperation>().Cast<MigrationOperation>().ToList();
            }
            else if (model != null)
            {
                // When this process already built the database from the same model, later
                // migrations' schema steps are skipped and only their history rows are written.
                lock (builtModels)
                    if (builtModels.Contains(Convert.ToBase64String(model)))
                        operations = operations.OfType<HistoryOperation>().Cast<MigrationOperation>().ToList();
            }
            foreach (var op in operations)
                statements.AddRange(Generate(op));
            return statements.Select(sql => new MigrationStatement { Sql = sql }).ToList();
        }

        /// <summary>The compressed model the migration's history row records.</summary>
        private static byte[] TargetModel(IEnumerable<MigrationOperation> operations) =>
            operations.OfType<HistoryOperation>().SelectMany(h => h.CommandTrees).OfType<DbInsertCommandTree>()
                .SelectMany(t => t.SetClauses.Cast<DbSetClause>())
                .Where(c => ((DbPropertyExpression)c.Property).Property.Name == "Model")
                .Select(c => ((DbConstantExpression)c.Value).Value as byte[]).FirstOrDefault();

        private IEnumerable<string> Generate(MigrationOperation op)
        {
            switch (op)
            {
                case CreateTableOperation t: return CreateTable(t);
                case AddColumnOperation a: return AddColumn(a);
                case DropColumnOperation d: return new[] { $"ALTER TABLE {Name(d.Table)} DROP COLUMN {Quote(d.Name)}" };
                case RenameColumnOperation r: return new[] { $"ALTER TABLE {Name(r.Table)} RENAME COLUMN {Quote(r.Name)} TO {Quote(r.NewName)}" };
                case RenameTableOperation r: return new[] { $"ALTER TABLE {Name(r.Name)} RENAME TO {Name(r.NewName)}" };
                case DropTableOperation d: return new[] { $"DROP TABLE {Name(d.Name)}" };
                case CreateIndexOperation i:
                    return new[] { $"CREATE {(i.IsUnique ? "UNIQUE " : "")}INDEX {IndexName(i.Table, i.Name)} ON {Name(i.Table)} ({string.Join(", ", i.Columns.Select(Quote))})" };
                case DropIndexOperation i: return new[] { $"DROP INDEX IF EXISTS {IndexName(i.Table, i.Name)}" };
                case HistoryOperation h: return h.CommandTrees.Select(History);
                default:
                    // Foreign keys go into CREATE TABLE; T-SQL (SqlOperation), column changes and key
                    // changes on existing tables have no SQLite form here.
                    return Enumerable.Empty<string>();
            }
        }

        private IEnumerable<string> CreateTable(CreateTableOperation t)
        {
            var pk = t.PrimaryKey?.Columns ?? new List<string>();
            var lines = t.Columns.Select(c =>
                pk.Count == 1 && pk[0] == c.Name && c.IsIdentity
                    ? $"{Quote(c.Name)} INTEGER PRIMARY KEY AUTOINCREMENT"
                    : $"{Quote(c.Name)} {ColumnType(c)}{(c.IsNullable == false ? " NOT NULL" : "")}{Default(c)}").ToList();
            if (pk.Count > 0 && !(pk.Count == 1 && t.Columns.Any(c => c.Name == pk[0] && c.IsIdentity)))
                lines.Add($"PRIMARY KEY ({string.Join(", ", pk.Select(Quote))})");
            foreach (var fk in foreignKeys.Where(f => Name(f.DependentTable) == Name(t.Name)))
                lines.Add($"FOREIGN KEY ({string.Join(", ", fk.DependentColumns.Select(Quote))}) REFERENCES {Name(fk.PrincipalTable)} " +
                          $"({string.Join(", ", fk.PrincipalColumns.Select(Quote))}){(fk.CascadeDelete ? " ON DELETE CASCADE" : "")}");
            yield return $"CREATE TABLE {Name(t.Name)} ({string.Join(", ", lines)})";
            foreach (var c in t.Columns.Where(IsRowVersion))
                yield return RowVersionTrigger(t.Name, c.Name);
        }

        private IEnumerable<string> AddColumn(AddColumnOperation a)
        {
            var c = a.Column;
            var def = Default(c);
            if (def == "" && c.IsNullable == false) def = " DEFAULT " + Literal(c.ClrDefaultValue);
            yield return $"ALTER TABLE {Name(a.Table)} ADD COLUMN {Quote(c.Name)} {ColumnType(c)}{(c.IsNullable == false ? " NOT NULL" : "")}{def}";
            if (IsRowVersion(c))
                yield return RowVersionTrigger(a.Table, c.Name);
        }

        internal static bool IsRowVersion(ColumnModel c) =>
            c.IsTimestamp || string.Equals(c.StoreType, "rowversion", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.StoreType, "timestamp", StringComparison.OrdinalIgnoreCase);

        /// <summary>A rowversion column gets a new random value on every update (inserts take the default).</summary>
        internal static string RowVersionTrigger(string table, string column) =>
            $"CREATE TRIGGER {Quote(Unqualified(table) + "_" + column)} AFTER UPDATE ON {Name(table)} FOR EACH ROW " +
            $"BEGIN UPDATE {Name(table)} SET {Quote(column)} = randomblob(8) WHERE rowid = NEW.rowid; END";

        private static string ColumnType(ColumnModel c)
        {
            if (IsRowVersion(c)) return "blob";
            // Column types lose detail SQL Server keeps: decimal has no precision or scale, and
            // every string type becomes nvarchar with only its max length. A store type given on
            // the column is used only to spot rowversion.
            switch (c.Type)
            {
                case PrimitiveTypeKind.Boolean: return "bit";
                case PrimitiveTypeKind.Byte: return "tinyint";
                case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Int32: return "int";
                case PrimitiveTypeKind.Int64: return "integer";
                case PrimitiveTypeKind.Decimal: return "decimal";
                case PrimitiveTypeKind.Single: return "real";
                case PrimitiveTypeKind.Double: return "float";
                case PrimitiveTypeKind.DateTime: return "datetime";
                case PrimitiveTypeKind.DateTimeOffset: return "datetimeoffset";
                case PrimitiveTypeKind.Time: return "time";
                case PrimitiveTypeKind.Guid: return "uniqueidentifier";
                case PrimitiveTypeKind.Binary: return "blob";
                default: return c.MaxLength.HasValue ? $"nvarchar({c.MaxLength})" : "nvarchar";
            }
        }

        private static string Default(ColumnModel c)
        {
            if (IsRowVersion(c)) return " DEFAULT (randomblob(8))";
            if (c.DefaultValue != null) return " DEFAULT " + Literal(c.DefaultValue);
            return "";
        }

        internal static string Literal(object v)
        {
            switch (v)
            {
                case null: return "NULL";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case bool b: return b ? "1" : "0";
                case byte[] bytes: return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
                case Guid g: return "'" + g + "'";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + v.ToString().Replace("'", "''") + "'";
            }
        }

        /// <summary>The history table's rows, written from the command tree with the values inline.</summary>
        private static string History(DbModificationCommandTree tree)
        {
            var table = Quote(((DbScanExpression)tree.Target.Expression).Target.Table);
            switch (tree)
            {
                case DbInsertCommandTree insert:
                    var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
                    return $"INSERT INTO {table} ({string.Join(", ", clauses.Select(s => Quote(((DbPropertyExpression)s.Property).Property.Name)))}) " +
                           $"VALUES ({string.Join(", ", clauses.Select(s => Expression(s.Value)))})";
                case DbDeleteCommandTree delete:
                    return $"DELETE FROM {table} WHERE {Expression(delete.Predicate)}";
                default:
                    throw new NotSupportedException(tree.GetType().Name);
            }
        }

        private static string Expression(DbExpression e)
        {
            switch (e)
            {
                case DbConstantExpression c: return Literal(c.Value);
                case DbPropertyExpression p: return Quote(p.Property.Name);
                case DbAndExpression a: return $"({Expression(a.Left)} AND {Expression(a.Right)})";
                case DbComparisonExpression c when c.ExpressionKind == DbExpressionKind.Equals:
                    return $"{Expression(c.Left)} = {Expression(c.Right)}";
                // Only constants, properties, AND and equality are written; any other predicate
                // throws NotSupportedException.
                default: throw new NotSupportedException(e.ExpressionKind.ToString());
            }
        }

        /// <summary>
        /// Only the dbo schema is stripped. Another schema stays inside the one bracketed name, so
        /// sales.Orders becomes the table [sales.Orders].
        /// </summary>
        private static string Unqualified(string name) => name.StartsWith("dbo.") ? name.Substring(4) : name;
        internal static string Name(string name) => Quote(Unqualified(name));
        /// <summary>
        /// Index names get the table name in front because SQLite index names share one namespace
        /// per database, while SQL Server's are per table. For example, IX_Name on dbo.Users
        /// becomes [Users_IX_Name].
        /// </summary>
        private static string IndexName(string table, string index) => Quote(Unqualified(table) + "_" + index);
        internal static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
    }
}
