// Stands in for Microsoft SQL Server so the reports run without one: SQL Server types, the database schema and
// the type an expression has (used by the string '+' rule and to type expression columns of the results).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal enum SqlType
    {
        Unknown,
        Int,
        BigInt,
        Bit,
        Decimal,
        Float,
        DateTime,
        Text
    }

    internal static class SqlTypes
    {
        /// <summary>The SQL Server type a declared type name (INT, MONEY, NVARCHAR(50) …) stands for.</summary>
        public static SqlType FromName(string pTypeName)
        {
            if (string.IsNullOrEmpty(pTypeName)) return SqlType.Unknown;
            string name = pTypeName.Trim().ToUpperInvariant();
            int paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren).Trim();
            name = name.Trim('[', ']', '"');
            switch (name)
            {
                case "INT":
                case "INTEGER":
                // SQL Server returns SMALLINT and TINYINT values as short and byte. Here they
                // count as Int, and ClrType types them as int.
                case "SMALLINT":
                case "TINYINT":
                    return SqlType.Int;
                case "BIGINT":
                    return SqlType.BigInt;
                case "BIT":
                case "BOOLEAN":
                    return SqlType.Bit;
                case "MONEY":
                case "SMALLMONEY":
                case "DECIMAL":
                case "NUMERIC":
                    return SqlType.Decimal;
                case "FLOAT":
                // SQL Server REAL is single precision and reads back as a .NET float. Here it is
                // Float, which ClrType types as double.
                case "REAL":
                case "DOUBLE":
                    return SqlType.Float;
                case "DATETIME":
                case "DATETIME2":
                case "SMALLDATETIME":
                case "DATE":
                    return SqlType.DateTime;
                case "CHAR":
                case "NCHAR":
                case "VARCHAR":
                case "NVARCHAR":
                case "TEXT":
                case "NTEXT":
                // SQL Server returns UNIQUEIDENTIFIER as a Guid. Here it counts as Text, and
                // ClrType types it as string.
                case "UNIQUEIDENTIFIER":
                    return SqlType.Text;
                // SQL Server types such as TIME, DATETIMEOFFSET, BINARY, VARBINARY and XML all
                // fall to Unknown here, and ClrType then gives object.
                default:
                    return SqlType.Unknown;
            }
        }

        public static SqlType FromDbType(DbType pDbType)
        {
            switch (pDbType)
            {
                case DbType.Byte:
                case DbType.SByte:
                case DbType.Int16:
                case DbType.Int32:
                case DbType.UInt16:
                    return SqlType.Int;
                case DbType.Int64:
                case DbType.UInt32:
                case DbType.UInt64:
                    return SqlType.BigInt;
                case DbType.Boolean:
                    return SqlType.Bit;
                case DbType.Currency:
                case DbType.Decimal:
                case DbType.VarNumeric:
                    return SqlType.Decimal;
                case DbType.Double:
                case DbType.Single:
                    return SqlType.Float;
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                case DbType.DateTimeOffset:
                    return SqlType.DateTime;
                case DbType.String:
                case DbType.StringFixedLength:
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                case DbType.Guid:
                case DbType.Xml:
                    return SqlType.Text;
                default:
                    return SqlType.Unknown;
            }
        }

        /// <summary>The DbType a .NET value stands for, as SqlParameter infers it.</summary>
        public static DbType DbTypeOf(object pValue)
        {
            if (pValue == null || pValue is DBNull) return DbType.String;
            // SqlParameter infers an enum's type from its underlying integer type, so a long-based
            // enum becomes Int64 there. Here every enum gives Int32.
            if (pValue is Enum) return DbType.Int32;
            switch (Type.GetTypeCode(pValue.GetType()))
            {
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.Byte: return DbType.Byte;
                case TypeCode.SByte: return DbType.SByte;
                case TypeCode.Int16: return DbType.Int16;
                case TypeCode.UInt16: return DbType.UInt16;
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.UInt32: return DbType.UInt32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.UInt64: return DbType.UInt64;
                case TypeCode.Single: return DbType.Single;
                case TypeCode.Double: return DbType.Double;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.DateTime: return DbType.DateTime;
                // SqlParameter maps byte[] to Binary, TimeSpan to Time and DateTimeOffset to
                // DateTimeOffset. Here each of them, like any other unlisted type, gives String.
                default: return pValue is Guid ? DbType.Guid : DbType.String;
            }
        }

        public static Type ClrType(SqlType pType)
        {
            switch (pType)
            {
                case SqlType.Int: return typeof(int);
                case SqlType.BigInt: return typeof(long);
                case SqlType.Bit: return typeof(bool);
                case SqlType.Decimal: return typeof(decimal);
                case SqlType.Float: return typeof(double);
                case SqlType.DateTime: return typeof(DateTime);
                case SqlType.Text: return typeof(string);
                default: return typeof(object);
            }
        }
    }

    /// <summary>Tables and views of the database with their columns' declared types; read once and again after DDL.</summary>
    internal class SqlSchema
    {
        private readonly SqliteConnection mConnection;
        private Dictionary<string, Dictionary<string, SqlType>> mTables;

        public SqlSchema(SqliteConnection pConnection)
        {
            this.mConnection = pConnection;
        }

        public void Invalidate()
        {
            this.mTables = null;
        }

        /// <summary>The columns of a table or view, or null when there is no such table.</summary>
        public Dictionary<string, SqlType> GetColumns(string pTable)
        {
            if (this.mTables == null) this.load();
            Dictionary<string, SqlType> returnValue;
            return pTable != null && this.mTables.TryGetValue(pTable, out returnValue) ? returnValue : null;
        }

        private void load()
        {
            var tables = new Dictionary<string, Dictionary<string, SqlType>>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            using (var command = this.mConnection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') UNION ALL SELECT name FROM sqlite_temp_master WHERE type IN ('table','view')";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) names.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
                }
            }
            foreach (var name in names)
            {
                var columns = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
                using (var command = this.mConnection.CreateCommand())
                {
                    command.CommandText = "PRAGMA table_info(\"" + name.Replace("\"", "\"\"") + "\")";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string column = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
                            string type = reader.IsDBNull(2) ? "" : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture);
                            columns[column] = SqlTypes.FromName(type);
                        }
                    }
                }
                tables[name] = columns;
            }
            this.mTables = tables;
        }
    }

    /// <summary>The tables one SELECT names in its FROM and JOINs (alias → table), inside the scopes of the SELECTs around it.</summary>
    internal class SqlScope
    {
        private readonly SqlScope mParent;
        private readonly SqlSchema mSchema;
        private readonly List<KeyValuePair<string, string>> mTables = new List<KeyValuePair<string, string>>();

        private static readonly HashSet<string> mTableRefEnd = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "GROUP", "ORDER", "HAVING", "UNION",
            "EXCEPT", "INTERSECT", "WITH", "FOR", "OPTION", "SET", "SELECT", "LIMIT", "WHEN", "THEN", "ELSE", "END", "AND", "OR"
        };

        public SqlScope(SqlSchema pSchema, SqlScope pParent)
        {
            this.mSchema = pSchema;
            this.mParent = pParent;
        }

        public SqlSchema Schema
        {
            get { return this.mSchema; }
        }

        /// <summary>A scope for the tables named at this parenthesis level of [pStart, pEnd); the parent's when there are none.</summary>
        public static SqlScope Build(IList<Token> pTokens, int pStart, int pEnd, SqlSchema pSchema, SqlScope pParent)
        {
            SqlScope returnValue = null;
            for (int i = pStart; i < pEnd; i++)
            {
                var token = pTokens[i];
                if (token.Kind == TokenKind.OpenParen)
                {
                    i = TSqlSyntax.MatchParen(pTokens, i);
                    continue;
                }
                if (!(token.IsWord("FROM") || token.IsWord("JOIN") || token.IsWord("UPDATE") || token.IsWord("INTO"))) continue;
                if (returnValue == null) returnValue = new SqlScope(pSchema, pParent);
                i = returnValue.readTableRefs(pTokens, i + 1, pEnd) - 1;
            }
            return returnValue ?? pParent;
        }

        private int readTableRefs(IList<Token> pTokens, int pStart, int pEnd)
        {
            int i = pStart;
            while (i < pEnd)
            {
                string table = null;
                if (pTokens[i].Kind == TokenKind.OpenParen)
                {
                    i = TSqlSyntax.MatchParen(pTokens, i) + 1;
                }
                else if (pTokens[i].IsName)
                {
                    int nameEnd = i + 1;
                    while (nameEnd + 1 < pEnd && pTokens[nameEnd].Kind == TokenKind.Dot && pTokens[nameEnd + 1].IsName) nameEnd += 2;
                    // Only the last part of a dotted name is kept, so dbo.Orders and sales.Orders
                    // both resolve to the one schema entry Orders. In SQL Server the schema keeps
                    // them apart.
                    table = pTokens[nameEnd - 1].Name;
                    i = skipParens(pTokens, nameEnd, pEnd);
                }
                else
                {
                    return i;
                }
                if (i < pEnd && pTokens[i].IsWord("AS")) i++;
                string alias = table;
                if (i < pEnd && pTokens[i].IsName && !mTableRefEnd.Contains(pTokens[i].Text) && !TSqlSyntax.Keywords.Contains(pTokens[i].Text))
                {
                    alias = pTokens[i].Name;
                    i = skipParens(pTokens, i + 1, pEnd);
                }
                this.mTables.Add(new KeyValuePair<string, string>(alias ?? "", table));
                if (i < pEnd && pTokens[i].Kind == TokenKind.Comma)
                {
                    i++;
                    continue;
                }
                return i;
            }
            return i;
        }

        /// <summary>Skips a parenthesised group after a table name or alias (table hints, an INSERT column list).</summary>
        private static int skipParens(IList<Token> pTokens, int pIndex, int pEnd)
        {
            return pIndex < pEnd && pTokens[pIndex].Kind == TokenKind.OpenParen ? TSqlSyntax.MatchParen(pTokens, pIndex) + 1 : pIndex;
        }

        /// <summary>The declared type of a column, found through the alias or table qualifier, else in the tables of the scopes.</summary>
        public SqlType ColumnType(string pQualifier, string pColumn)
        {
            for (var scope = this; scope != null; scope = scope.mParent)
            {
                foreach (var table in scope.mTables)
                {
                    if (pQualifier != null && !string.Equals(table.Key, pQualifier, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(table.Value, pQualifier, StringComparison.OrdinalIgnoreCase)) continue;
                    var columns = this.mSchema.GetColumns(table.Value);
                    SqlType type;
                    if (columns != null && columns.TryGetValue(pColumn, out type)) return type;
                    if (pQualifier != null) return SqlType.Unknown;
                }
            }
            if (pQualifier != null)
            {
                var columns = this.mSchema.GetColumns(pQualifier);
                SqlType type;
                if (columns != null && columns.TryGetValue(pColumn, out type)) return type;
            }
            return SqlType.Unknown;
        }
    }

    /// <summary>Works out the SQL Server type of an expression from its tokens, as far as the schema and variables tell.</summary>
    internal class TypeInference
    {
        private static readonly HashSet<string> mTextFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SUBSTRING", "SUBSTR", "LEFT", "RIGHT", "UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM", "REPLACE", "STR", "CONCAT",
            "DATENAME", "REPLICATE", "SPACE", "STUFF", "FORMAT", "CHAR", "NCHAR", "QUOTENAME", "REVERSE"
        };

        private static readonly HashSet<string> mIntFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "COUNT", "DATEDIFF", "DATEPART", "YEAR", "MONTH", "DAY", "LEN", "CHARINDEX", "DATALENGTH", "SIGN", "ASCII", "UNICODE"
        };

        private static readonly HashSet<string> mDateFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DATEADD", "GETDATE", "GETUTCDATE", "SYSDATETIME", "CURRENT_TIMESTAMP", "EOMONTH", "DATEFROMPARTS"
        };

        private static readonly HashSet<string> mArgumentTypeFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SUM", "MIN", "MAX", "AVG", "ABS", "ROUND", "FLOOR", "CEILING", "ISNULL", "IFNULL", "COALESCE", "NULLIF"
        };

        private readonly Func<string, SqlType> mVariableType;

        public TypeInference(Func<string, SqlType> pVariableType)
        {
            this.mVariableType = pVariableType;
        }

        /// <summary>The types of the select-list items of the SELECT at pSelect; null when the list holds a *.</summary>
        public List<SqlType> SelectListTypes(IList<Token> pTokens, int pSelect, int pEnd, SqlScope pParent)
        {
            int selectEnd = TSqlSyntax.SelectEnd(pTokens, pSelect, pEnd);
            var scope = SqlScope.Build(pTokens, pSelect + 1, selectEnd, pParent.Schema, pParent);
            int listStart = TSqlSyntax.SelectListStart(pTokens, pSelect, selectEnd);
            int listEnd = TSqlSyntax.SelectListEnd(pTokens, listStart, selectEnd);
            var returnValue = new List<SqlType>();
            foreach (var item in TSqlSyntax.SplitTopLevel(pTokens, listStart, listEnd))
            {
                int expressionEnd = TSqlSyntax.ItemExpressionEnd(pTokens, item.Key, item.Value);
                if (expressionEnd > item.Key && pTokens[expressionEnd - 1].IsOperator("*")
                    && (expressionEnd - 1 == item.Key || pTokens[expressionEnd - 2].Kind == TokenKind.Dot)) return null;
                returnValue.Add(this.Infer(pTokens, item.Key, expressionEnd, scope));
            }
            return returnValue;
        }

        /// <summary>The type of the expression [pStart, pEnd): operands joined by arithmetic or string operators.</summary>
        public SqlType Infer(IList<Token> pTokens, int pStart, int pEnd, SqlScope pScope)
        {
            var operands = new List<SqlType>();
            bool hasPlus = false;
            bool hasConcat = false;
            int i = pStart;
            while (i < pEnd)
            {
                var token = pTokens[i];
                if (token.Kind == TokenKind.Operator)
                {
                    if (!TSqlSyntax.ArithmeticOperators.Contains(token.Text)) return SqlType.Unknown;
                    if (token.Text == "+") hasPlus = true;
                    if (token.Text == "||") hasConcat = true;
                    i++;
                    continue;
                }
                if (!TSqlSyntax.IsOperandStart(token) && !token.IsWord("NULL")) return SqlType.Unknown;
                int unitEnd = TSqlSyntax.UnitEnd(pTokens, i, pEnd);
                operands.Add(this.inferUnit(pTokens, i, unitEnd, pScope));
                i = unitEnd;
            }
            // A '+' with any text operand makes the whole expression Text here. SQL Server
            // converts by type precedence instead, so '1' + 1 is the int 2 there.
            if (hasConcat || (hasPlus && operands.Contains(SqlType.Text))) return SqlType.Text;
            var returnValue = combine(operands);
            return returnValue == SqlType.Bit && operands.Count > 1 ? SqlType.Int : returnValue;
        }

        /// <summary>The type of highest precedence among pTypes, as SQL Server picks it for CASE, COALESCE and arithmetic.</summary>
        private static SqlType combine(List<SqlType> pTypes)
        {
            if (pTypes.Count == 1) return pTypes[0];
            foreach (var type in new[] { SqlType.DateTime, SqlType.Float, SqlType.Decimal, SqlType.BigInt, SqlType.Int, SqlType.Bit, SqlType.Text })
            {
                if (pTypes.Contains(type)) return type;
            }
            return SqlType.Unknown;
        }

        private SqlType inferUnit(IList<Token> pTokens, int pStart, int pEnd, SqlScope pScope)
        {
            var token = pTokens[pStart];
            switch (token.Kind)
            {
                case TokenKind.String:
                    return SqlType.Text;
                case TokenKind.Number:
                    // SQL Server types a constant in scientific notation such as 1e5 as float.
                    // Here any literal with e or E counts as Decimal, the same as one with a
                    // decimal point.
                    if (token.Text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) return SqlType.Decimal;
                    long number;
                    return long.TryParse(token.Text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number <= int.MaxValue ? SqlType.Int : SqlType.Decimal;
                case TokenKind.Variable:
                    return this.mVariableType(token.Text);
                case TokenKind.OpenParen:
                    if (pTokens[pStart + 1].IsWord("SELECT"))
                    {
                        var types = this.SelectListTypes(pTokens, pStart + 1, pEnd - 1, pScope);
                        return types != null && types.Count > 0 ? types[0] : SqlType.Unknown;
                    }
                    return this.Infer(pTokens, pStart + 1, pEnd - 1, pScope);
            }
            if (token.IsWord("CASE")) return this.inferCase(pTokens, pStart, pEnd, pScope);
            if (TSqlSyntax.IsFunctionCall(pTokens, pStart, pEnd)) return this.inferFunction(pTokens, pStart, pEnd, pScope);
            if (token.IsName && pEnd - pStart <= 7)
            {
                string qualifier = pEnd - pStart >= 3 ? pTokens[pEnd - 3].Name : null;
                return pScope == null ? SqlType.Unknown : pScope.ColumnType(qualifier, pTokens[pEnd - 1].Name);
            }
            return SqlType.Unknown;
        }

        private SqlType inferCase(IList<Token> pTokens, int pStart, int pEnd, SqlScope pScope)
        {
            var types = new List<SqlType>();
            int resultStart = -1;
            for (int i = pStart + 1; i < pEnd; i++)
            {
                var token = pTokens[i];
                if ((token.IsWord("WHEN") || token.IsWord("ELSE") || token.IsWord("END")) && resultStart >= 0)
                {
                    types.Add(this.Infer(pTokens, resultStart, i, pScope));
                    resultStart = -1;
                }
                if (token.IsWord("THEN") || token.IsWord("ELSE")) resultStart = i + 1;
                if (token.Kind == TokenKind.OpenParen) i = TSqlSyntax.MatchParen(pTokens, i);
                else if (token.IsWord("CASE") && i > pStart) i = TSqlSyntax.MatchCaseEnd(pTokens, i, pEnd);
            }
            return combine(types.FindAll(t => t != SqlType.Unknown));
        }

        private SqlType inferFunction(IList<Token> pTokens, int pStart, int pEnd, SqlScope pScope)
        {
            string name = pTokens[pStart].Text;
            int argsStart = pStart + 2;
            int argsEnd = pEnd - 1;
            if (mTextFunctions.Contains(name)) return SqlType.Text;
            if (mIntFunctions.Contains(name)) return SqlType.Int;
            if (mDateFunctions.Contains(name)) return SqlType.DateTime;
            if (string.Equals(name, "CAST", StringComparison.OrdinalIgnoreCase))
            {
                int asIndex = TSqlSyntax.FindTopLevelWord(pTokens, argsStart, argsEnd, "AS");
                return asIndex < 0 ? SqlType.Unknown : SqlTypes.FromName(Tokenizer.ToSql(slice(pTokens, asIndex + 1, argsEnd)));
            }
            if (string.Equals(name, "CONVERT", StringComparison.OrdinalIgnoreCase))
            {
                var args = TSqlSyntax.SplitTopLevel(pTokens, argsStart, argsEnd);
                return args.Count == 0 ? SqlType.Unknown : SqlTypes.FromName(Tokenizer.ToSql(slice(pTokens, args[0].Key, args[0].Value)));
            }
            if (mArgumentTypeFunctions.Contains(name))
            {
                var types = new List<SqlType>();
                foreach (var argument in TSqlSyntax.SplitTopLevel(pTokens, argsStart, argsEnd))
                {
                    int start = argument.Key;
                    if (start < argument.Value && (pTokens[start].IsWord("DISTINCT") || pTokens[start].IsWord("ALL"))) start++;
                    var type = this.Infer(pTokens, start, argument.Value, pScope);
                    if (type != SqlType.Unknown) types.Add(type);
                }
                if (types.Count == 0) return SqlType.Unknown;
                if (string.Equals(name, "COALESCE", StringComparison.OrdinalIgnoreCase)) return combine(types);
                return types[0] == SqlType.Bit && string.Equals(name, "SUM", StringComparison.OrdinalIgnoreCase) ? SqlType.Int : types[0];
            }
            return SqlType.Unknown;
        }

        private static List<Token> slice(IList<Token> pTokens, int pStart, int pEnd)
        {
            var returnValue = new List<Token>();
            for (int i = pStart; i < pEnd; i++) returnValue.Add(pTokens[i]);
            return returnValue;
        }
    }
}
