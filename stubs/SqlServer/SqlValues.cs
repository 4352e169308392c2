// Stands in for Microsoft SQL Server so the reports run without one: converts values between .NET, SQLite and
// SQL Server's types, and reads a SQLite result into a DataTable with SQL Server's types.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal static class SqlValues
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private static readonly string[] mExactDateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };

        private static readonly string[] mDateFormats =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-dd HH:mm", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-M-d", "yyyy-M-d H:m:s"
        };

        private static readonly DateTime mSqlServerDayZero = new DateTime(1900, 1, 1);

        /// <summary>A .NET value as it is bound to SQLite: dates as 'yyyy-MM-dd HH:mm:ss' text, bool as 1/0, decimal as double.</summary>
        public static object ToSqlite(object pValue)
        {
            if (pValue == null || pValue is DBNull) return DBNull.Value;
            // Dates are bound without their fractions of a second, while SQL Server's datetime
            // keeps time to about a 1/300 of a second.
            if (pValue is DateTime) return ((DateTime)pValue).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (pValue is bool) return (bool)pValue ? 1L : 0L;
            // Decimals become doubles, so digits past about fifteen are lost, while SQL Server's
            // decimal keeps up to 38 digits exactly.
            if (pValue is decimal || pValue is double || pValue is float) return Convert.ToDouble(pValue, CultureInfo.InvariantCulture);
            if (pValue is Enum) return Convert.ToInt64(pValue, CultureInfo.InvariantCulture);
            switch (Type.GetTypeCode(pValue.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    return Convert.ToInt64(pValue, CultureInfo.InvariantCulture);
                case TypeCode.String:
                    return pValue;
            }
            if (pValue is byte[]) return pValue;
            return Convert.ToString(pValue, CultureInfo.InvariantCulture);
        }

        /// <summary>A value converted to the .NET type of a SQL Server type; throws when it cannot be.</summary>
        public static object Coerce(object pValue, SqlType pType)
        {
            if (pValue == null || pValue is DBNull) return DBNull.Value;
            var culture = CultureInfo.InvariantCulture;
            switch (pType)
            {
                case SqlType.Int:
                    // Text with a fraction is truncated here, so '1.5' gives 1, while SQL Server
                    // fails when it converts such text to int or bigint.
                    return checked((int)Math.Truncate(toDecimal(pValue)));
                case SqlType.BigInt:
                    return checked((long)Math.Truncate(toDecimal(pValue)));
                case SqlType.Bit:
                    if (pValue is string)
                    {
                        string text = ((string)pValue).Trim();
                        if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return true;
                        if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return false;
                    }
                    return toDecimal(pValue) != 0;
                case SqlType.Decimal:
                    return toDecimal(pValue);
                case SqlType.Float:
                    return pValue is string ? double.Parse((string)pValue, NumberStyles.Float, culture) : Convert.ToDouble(pValue, culture);
                case SqlType.DateTime:
                    if (pValue is DateTime) return pValue;
                    if (pValue is string)
                    {
                        DateTime date;
                        // Only the forms in mDateFormats are read, so text in month/day/year form
                        // fails here even though SQL Server reads it as a date.
                        if (TryParseDate((string)pValue, false, out date)) return date;
                        throw new FormatException("Conversion failed when converting '" + pValue + "' to datetime.");
                    }
                    return mSqlServerDayZero.AddDays(Convert.ToDouble(pValue, culture));
                case SqlType.Text:
                    // Dates become 'yyyy-MM-dd HH:mm:ss' text here, while SQL Server's default
                    // conversion of a datetime to text gives the month-name form with AM or PM.
                    if (pValue is DateTime) return ((DateTime)pValue).ToString(DateFormat, culture);
                    if (pValue is bool) return (bool)pValue ? "1" : "0";
                    return Convert.ToString(pValue, culture);
                default:
                    return pValue;
            }
        }

        private static decimal toDecimal(object pValue)
        {
            if (pValue is bool) return (bool)pValue ? 1 : 0;
            if (pValue is string) return decimal.Parse(((string)pValue).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert.ToDecimal(pValue, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses stored date text; pExact accepts only 'yyyy-MM-dd HH:mm:ss' and 'yyyy-MM-dd'.</summary>
        public static bool TryParseDate(string pText, bool pExact, out DateTime pDate)
        {
            return DateTime.TryParseExact(pText, pExact ? mExactDateFormats : mDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out pDate);
        }

        /// <summary>The value SQLite holds, without Mono.Data.Sqlite's conversion by declared type where that could fail.</summary>
        public static object ReadRaw(SqliteDataReader pReader, int pIndex)
        {
            if (pReader.IsDBNull(pIndex)) return DBNull.Value;
            if (string.IsNullOrEmpty(pReader.GetDataTypeName(pIndex))) return pReader.GetValue(pIndex);
            if (pReader.GetFieldType(pIndex) != typeof(DateTime))
            {
                try
                {
                    return pReader.GetValue(pIndex);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                }
            }
            try
            {
                return pReader.GetString(pIndex);
            }
            catch (InvalidCastException)
            {
                return pReader.GetDouble(pIndex);
            }
        }

        /// <summary>
        /// Reads the current result into a DataTable: a column with a declared type (or, failing that, the type the
        /// statement gives it, pInferred) gets that type's values; any other column is typed by its values.
        /// </summary>
        public static DataTable ReadTable(SqliteDataReader pReader, IList<SqlType> pInferred)
        {
            int count = pReader.FieldCount;
            var types = new SqlType[count];
            var names = new string[count];
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++)
            {
                types[i] = SqlTypes.FromName(pReader.GetDataTypeName(i));
                if (types[i] == SqlType.Unknown && pInferred != null && pInferred.Count == count) types[i] = pInferred[i];
                string name = pReader.GetName(i);
                if (string.IsNullOrEmpty(name)) name = "Column" + (i + 1);
                names[i] = name;
                for (int n = 1; used.Contains(names[i]); n++) names[i] = name + n;
                used.Add(names[i]);
            }

            var rows = new List<object[]>();
            while (pReader.Read())
            {
                var row = new object[count];
                for (int i = 0; i < count; i++) row[i] = ReadRaw(pReader, i);
                rows.Add(row);
            }

            var table = new DataTable();
            for (int i = 0; i < count; i++) table.Columns.Add(names[i], convertColumn(rows, i, types[i]));
            table.BeginLoadData();
            foreach (var row in rows) table.Rows.Add(row);
            table.EndLoadData();
            table.AcceptChanges();
            return table;
        }

        /// <summary>Converts column pIndex of the rows in place; returns the column's .NET type (object when the values differ).</summary>
        private static Type convertColumn(List<object[]> pRows, int pIndex, SqlType pType)
        {
            if (pType != SqlType.Unknown)
            {
                foreach (var row in pRows)
                {
                    try
                    {
                        row[pIndex] = Coerce(row[pIndex], pType);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                    {
                        row[pIndex] = fromRaw(row[pIndex], false);
                    }
                }
                // A column whose values end up as different .NET types is typed object, while
                // every SQL Server result column has one type.
                return commonType(pRows, pIndex) ?? SqlTypes.ClrType(pType);
            }

            bool allIntegers = true;
            bool fitInt = true;
            bool allNumbers = true;
            bool allDates = true;
            bool allStrings = true;
            foreach (var row in pRows)
            {
                var value = row[pIndex];
                if (value is DBNull) continue;
                allIntegers &= value is long;
                fitInt &= !(value is long) || ((long)value >= int.MinValue && (long)value <= int.MaxValue);
                allNumbers &= value is long || value is double;
                allStrings &= value is string;
                DateTime date;
                allDates &= value is string && TryParseDate((string)value, true, out date);
            }
            foreach (var row in pRows)
            {
                var value = row[pIndex];
                if (value is DBNull || (allIntegers && !fitInt) || (allStrings && !allDates)) continue;
                row[pIndex] = allNumbers && !allIntegers ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : fromRaw(value, true);
            }
            return commonType(pRows, pIndex) ?? typeof(object);
        }

        /// <summary>An untyped SQLite value as SQL Server would give it: int (when in range), decimal, DateTime for date text.</summary>
        private static object fromRaw(object pValue, bool pDates)
        {
            if (pValue is long && (long)pValue >= int.MinValue && (long)pValue <= int.MaxValue) return (int)(long)pValue;
            if (pValue is double) return Convert.ToDecimal(pValue, CultureInfo.InvariantCulture);
            DateTime date;
            if (pDates && pValue is string && TryParseDate((string)pValue, true, out date)) return date;
            return pValue;
        }

        private static Type commonType(List<object[]> pRows, int pIndex)
        {
            Type returnValue = null;
            foreach (var row in pRows)
            {
                var value = row[pIndex];
                if (value is DBNull) continue;
                if (returnValue == null) returnValue = value.GetType();
                else if (returnValue != value.GetType()) return typeof(object);
            }
            return returnValue;
        }
    }
}
