// Stands in for Microsoft SQL Server so the reports run without one: the T-SQL conversions SQLite has no function
// for, added to every connection as SQLite functions.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal static class SqlServerFunctions
    {
        public const string DateTimeName = "sqlserver_datetime";

        private static bool mRegistered;

        /// <summary>Registers the functions once, before the first connection opens.</summary>
        public static void Register()
        {
            if (mRegistered) return;
            SqliteFunction.RegisterFunction(typeof(DateTimeFunction));
            mRegistered = true;
        }

        /// <summary>
        /// sqlserver_datetime(value): a value converted to DATETIME as SQL Server converts it, stored as yyyy-MM-dd HH:mm:ss:
        /// text in any date form SQL Server reads ('2026-3-1', '2026-03-01 10:00:00', '03/01/2026' as month/day/year),
        /// or a number of days after 1900-01-01. NULL stays NULL; text that is no date is an error.
        /// </summary>
        [SqliteFunction(Name = DateTimeName, Arguments = 1, FuncType = FunctionType.Scalar)]
        internal class DateTimeFunction : SqliteFunction
        {
            public override object Invoke(object[] pArgs)
            {
                object value = pArgs[0];
                if (value == null || value is DBNull) return DBNull.Value;
                DateTime date;
                if (value is string)
                {
                    if (!DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
                    {
                        throw new FormatException("Conversion failed when converting date and/or time from character string '" + value + "'.");
                    }
                }
                else
                {
                    date = new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }
    }
}
