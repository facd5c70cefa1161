// Part of the SQL Server stand-in (see SqlServerOnSQLite.cs): the SQLite tables for a whole model, read
// from the compressed EDMX that migrations record.
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerOnSQLite
{
    internal static class ModelSchema
    {
        public static IEnumerable<string> CreateTables(byte[] compressedEdmx)
        {
            XDocument edmx;
            using (var gzip = new GZipStream(new MemoryStream(compressedEdmx), CompressionMode.Decompress))
                edmx = XDocument.Load(gzip);
            var ssdl = edmx.Descendants().First(e => e.Name.LocalName == "Schema" && e.Name.NamespaceName.EndsWith("/ssdl"));
            var store = new StoreItemCollection(new[] { ssdl.CreateReader() });
            var container = store.GetItems<EntityContainer>().Single();
            var tables = container.BaseEntitySets.OfType<EntitySet>().ToDictionary(s => s.Name, s => s);
            var constraints = container.BaseEntitySets.OfType<AssociationSet>().ToList();
            foreach (var set in tables.Values)
            {
                var type = set.ElementType;
                var key = type.KeyMembers.Select(k => k.Name).ToList();
                // Only a sole key column marked identity gets AUTOINCREMENT. An identity column
                // anywhere else becomes a plain column with no generated values, unlike SQL
                // Server's IDENTITY.
                var identityKey = key.Count == 1 && ((EdmProperty)type.KeyMembers[0]).IsStoreGeneratedIdentity;
                var lines = type.Properties.Select(p =>
                    identityKey && p.Name == key[0]
                        ? $"{Q(p.Name)} INTEGER PRIMARY KEY AUTOINCREMENT"
                        : $"{Q(p.Name)} {ColumnType(p)}{(p.Nullable ? "" : " NOT NULL")}{(IsRowVersion(p) ? " DEFAULT (randomblob(8))" : "")}").ToList();
                if (!identityKey)
                    lines.Add($"PRIMARY KEY ({string.Join(", ", key.Select(Q))})");
                foreach (var a in constraints)
                {
                    var rc = a.ElementType.ReferentialConstraints.Single();
                    var dependent = a.AssociationSetEnds[rc.ToRole.Name].EntitySet;
                    if (dependent != set) continue;
                    var principal = a.AssociationSetEnds[rc.FromRole.Name].EntitySet;
                    var cascade = ((AssociationEndMember)rc.FromRole).DeleteBehavior == OperationAction.Cascade;
                    lines.Add($"FOREIGN KEY ({string.Join(", ", rc.ToProperties.Select(p => Q(p.Name)))}) REFERENCES {Q(principal.Table)} " +
                              $"({string.Join(", ", rc.FromProperties.Select(p => Q(p.Name)))}){(cascade ? " ON DELETE CASCADE" : "")}");
                }
                yield return $"CREATE TABLE {Q(set.Table)} ({string.Join(", ", lines)})";
                // Rowversion values here are random 8-byte blobs, not the rising counter SQL
                // Server keeps, so their order means nothing.
                foreach (var p in type.Properties.Where(IsRowVersion))
                    yield return SQLiteMigrationSqlGenerator.RowVersionTrigger(set.Table, p.Name);
            }
        }

        private static bool IsRowVersion(EdmProperty p) => p.TypeUsage.EdmType.Name == "rowversion";

        private static string ColumnType(EdmProperty p)
        {
            var name = p.TypeUsage.EdmType.Name;
            if (name == "rowversion") return "blob";
            return p.MaxLength.HasValue && name.EndsWith("char") ? $"{name}({p.MaxLength})" : name;
        }

        private static string Q(string name) => SQLiteMigrationSqlGenerator.Quote(name);
    }
}
