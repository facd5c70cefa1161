// Part of the SQL Server stand-in (see SqlServerOnSQLite.cs): the date functions Entity Framework's
// DbFunctions.AddSeconds and DiffDays turn into, which SQLite lacks. Dates are kept as text in the
// provider's ISO 8601 form.
using System;
using System.Data.SQLite;
using System.Globalization;

namespace SqlServerOnSQLite
{
    internal static class SQLiteDateFunctions
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        public static void Register()
        {
            SQLiteFunction.RegisterFunction(typeof(AddSeconds));
            SQLiteFunction.RegisterFunction(typeof(DiffDays));
        }

        private static DateTime? Date(object value) =>
            value == null || value is DBNull ? (DateTime?)null
            : value is DateTime d ? d
            : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

        [SQLiteFunction(Name = "AddSeconds", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class AddSeconds : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                var date = Date(args[0]);
                if (date == null || args[1] == null || args[1] is DBNull) return null;
                return date.Value.AddSeconds(Convert.ToDouble(args[1], CultureInfo.InvariantCulture)).ToString(Format, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Day boundaries crossed from the first date to the second, as SQL Server counts them.</summary>
        [SQLiteFunction(Name = "DiffDays", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class DiffDays : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                var from = Date(args[0]);
                var to = Date(args[1]);
                if (from == null || to == null) return null;
                return (long)(to.Value.Date - from.Value.Date).TotalDays;
            }
        }
    }
}
