// Part of the SQL Server stand-in (see SqlServerOnSQLite.cs): the SQLite provider's manifest with the
// store types a SQL Server model names and SQLite's lacks: rowversion (kept as an 8-byte blob) and
// datetimeoffset (kept as text).
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite.EF6;
using System.IO;
using System.Xml;

namespace SqlServerOnSQLite
{
    internal class SQLiteManifest : DbXmlEnabledProviderManifest
    {
        public readonly DbProviderManifest Inner;

        public SQLiteManifest(DbProviderManifest inner) : base(ManifestXml()) { Inner = inner; }

        private static XmlReader ManifestXml()
        {
            string xml;
            using (var s = typeof(SQLiteProviderFactory).Assembly.GetManifestResourceStream("System.Data.SQLite.SQLiteProviderServices.ProviderManifest.xml"))
                xml = new StreamReader(s).ReadToEnd();
            xml = xml.Replace("</Types>",
                "<Type Name=\"rowversion\" PrimitiveTypeKind=\"Binary\"><FacetDescriptions>" +
                "<MaxLength DefaultValue=\"8\" Constant=\"true\" /><FixedLength DefaultValue=\"true\" Constant=\"true\" /></FacetDescriptions></Type>" +
                "<Type Name=\"datetimeoffset\" PrimitiveTypeKind=\"DateTimeOffset\"><FacetDescriptions>" +
                "<Precision Minimum=\"0\" Maximum=\"7\" DefaultValue=\"7\" Constant=\"false\" /></FacetDescriptions></Type></Types>");
            return XmlReader.Create(new StringReader(xml));
        }

        protected override XmlReader GetDbInformation(string informationType) => Inner.GetInformation(informationType);

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            switch (storeType.EdmType.Name)
            {
                case "rowversion":
                    return TypeUsage.CreateBinaryTypeUsage(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.Binary), true, 8);
                case "datetimeoffset":
                    return TypeUsage.CreateDateTimeOffsetTypeUsage(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.DateTimeOffset), null);
                default:
                    return Inner.GetEdmType(storeType);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            // Every DateTimeOffset maps to datetimeoffset with no precision, so the EDM type's
            // precision facet is dropped, whereas SQL Server's manifest keeps it.
            if (kind == PrimitiveTypeKind.DateTimeOffset)
                return TypeUsage.CreateDateTimeOffsetTypeUsage(StoreTypeNameToStorePrimitiveType["datetimeoffset"], null);
            var store = Inner.GetStoreType(edmType);
            var mine = StoreTypeNameToStorePrimitiveType[store.EdmType.Name];
            switch (mine.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    var unicode = (bool)store.Facets["Unicode"].Value;
                    var fixedLength = (bool)store.Facets["FixedLength"].Value;
                    var max = store.Facets["MaxLength"];
                    return max.IsUnbounded || max.Value == null
                        ? TypeUsage.CreateStringTypeUsage(mine, unicode, fixedLength)
                        : TypeUsage.CreateStringTypeUsage(mine, unicode, fixedLength, (int)max.Value);
                case PrimitiveTypeKind.Decimal:
                    // Decimal precision and scale carry over only when both facets are present as
                    // bytes; otherwise the default decimal usage is returned.
                    return store.Facets.TryGetValue("Precision", false, out var p) && p.Value is byte precision &&
                           store.Facets.TryGetValue("Scale", false, out var sc) && sc.Value is byte scale
                        ? TypeUsage.CreateDecimalTypeUsage(mine, precision, scale)
                        : TypeUsage.CreateDecimalTypeUsage(mine);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(mine);
            }
        }
    }
}
