// Stands in for Microsoft SQL Server so the reports run without one: rewrites one T-SQL statement into SQLite's
// dialect by applying general rules over its tokens, in order. A later T-SQL construct is one more rule in the list.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SqlServer
{
    internal class RewriteContext
    {
        public SqlSchema Schema;
        public TypeInference Types;
    }

    /// <summary>One rewrite over a statement's tokens. A rule returns the new list and never changes a Token object.</summary>
    internal interface IRewriteRule
    {
        List<Token> Apply(List<Token> pTokens, RewriteContext pContext);
    }

    internal class TSqlRewriter
    {
        private readonly List<IRewriteRule> mRules = new List<IRewriteRule>
        {
            new ForXmlPathRule(),
            new TableHintRule(),
            new TopRule(),
            new StringConcatRule(),
            new DecimalDivisionRule(),
            new IsNullRule(),
            new DateAddRule(),
            new DateDiffRule(),
            new DatePartRule(),
            new ConvertRule(),
            new CastRule(),
            new GetDateRule(),
            new TempTableRule(),
            new DatePartFunctionRule("YEAR", "year"),
            new DatePartFunctionRule("MONTH", "month"),
            new DatePartFunctionRule("DAY", "day"),
            new OrderByCollationRule()
        };

        public List<Token> Rewrite(List<Token> pTokens, RewriteContext pContext)
        {
            var returnValue = new List<Token>(pTokens);
            foreach (var rule in this.mRules) returnValue = rule.Apply(returnValue, pContext);
            return returnValue;
        }
    }

    /// <summary>Table hints go: WITH (NOLOCK), WITH(NOLOCK), (NOLOCK) after a table or alias, Table(NOLOCK).</summary>
    internal class TableHintRule : IRewriteRule
    {
        private static readonly HashSet<string> mHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "READUNCOMMITTED", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "ROWLOCK", "PAGLOCK", "TABLOCK",
            "TABLOCKX", "UPDLOCK", "XLOCK", "HOLDLOCK", "NOWAIT", "READPAST", "READCOMMITTEDLOCK", "NOEXPAND"
        };

        public List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            for (int i = pTokens.Count - 1; i >= 0; i--)
            {
                if (pTokens[i].Kind != TokenKind.OpenParen || !isHintList(pTokens, i)) continue;
                int close = TSqlSyntax.MatchParen(pTokens, i);
                int start = i > 0 && pTokens[i - 1].IsWord("WITH") ? i - 1 : i;
                pTokens.RemoveRange(start, close - start + 1);
                i = start;
            }
            return pTokens;
        }

        private static bool isHintList(List<Token> pTokens, int pOpen)
        {
            int close = TSqlSyntax.MatchParen(pTokens, pOpen);
            if (close == pOpen + 1) return false;
            for (int i = pOpen + 1; i < close; i++)
            {
                bool hint = (i - pOpen) % 2 == 1 ? pTokens[i].Kind == TokenKind.Word && mHints.Contains(pTokens[i].Text) : pTokens[i].Kind == TokenKind.Comma;
                if (!hint) return false;
            }
            return true;
        }
    }

    /// <summary>TOP n, TOP (n), TOP 1(expr), TOP 1 SUM(…) become LIMIT n at the end of the SELECT they belong to.</summary>
    internal class TopRule : IRewriteRule
    {
        public List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            for (int i = pTokens.Count - 1; i >= 0; i--)
            {
                if (!pTokens[i].IsWord("SELECT")) continue;
                int top = i + 1;
                if (top < pTokens.Count && (pTokens[top].IsWord("DISTINCT") || pTokens[top].IsWord("ALL"))) top++;
                if (top + 1 >= pTokens.Count || !pTokens[top].IsWord("TOP")) continue;

                int countEnd = pTokens[top + 1].Kind == TokenKind.OpenParen ? TSqlSyntax.MatchParen(pTokens, top + 1) + 1 : top + 2;
                if (countEnd < pTokens.Count && (pTokens[countEnd].IsWord("PERCENT") || pTokens[countEnd].IsWord("WITH")))
                {
                    throw new NotSupportedException("TOP … " + pTokens[countEnd].Text.ToUpperInvariant() + " is not supported by the SQL Server stand-in.");
                }
                var limit = new List<Token> { new Token(TokenKind.Word, "LIMIT") };
                limit.AddRange(pTokens.GetRange(top + 1, countEnd - top - 1));
                limit[1] = new Token(limit[1].Kind, limit[1].Text, true);
                pTokens.RemoveRange(top, countEnd - top);
                pTokens.InsertRange(TSqlSyntax.SelectEnd(pTokens, i, pTokens.Count), limit);
            }
            return pTokens;
        }
    }

    /// <summary>Base of the rules that rewrite each parenthesis level of a statement, innermost levels through TransformUnit.</summary>
    internal abstract class LevelRule : IRewriteRule
    {
        public abstract List<Token> Apply(List<Token> pTokens, RewriteContext pContext);

        /// <summary>The tokens [pStart, pEnd) of one parenthesis level, rewritten; pParent is the scope around the level.</summary>
        protected abstract List<Token> TransformLevel(List<Token> pTokens, int pStart, int pEnd, SqlScope pParent, RewriteContext pContext);

        /// <summary>A unit with its inner levels transformed: ( … ), f( … ), CASE … END; other units as they are.</summary>
        protected List<Token> TransformUnit(List<Token> pTokens, int pStart, int pEnd, SqlScope pScope, RewriteContext pContext)
        {
            int innerStart;
            if (pTokens[pStart].Kind == TokenKind.OpenParen) innerStart = pStart + 1;
            else if (pTokens[pStart].IsWord("CASE")) innerStart = pStart + 1;
            else if (TSqlSyntax.IsFunctionCall(pTokens, pStart, pEnd)) innerStart = pStart + 2;
            else return pTokens.GetRange(pStart, pEnd - pStart);

            var returnValue = pTokens.GetRange(pStart, innerStart - pStart);
            returnValue.AddRange(this.TransformLevel(pTokens, innerStart, pEnd - 1, pScope, pContext));
            returnValue.Add(pTokens[pEnd - 1]);
            return returnValue;
        }
    }

    /// <summary>
    /// String '+': in a chain of operands joined by '+' at one parenthesis level, when any operand is text (a string
    /// literal, a text function such as ISNULL(x,'') or CAST(… AS NVARCHAR), a text column of the schema, a text variable),
    /// every '+' of the chain becomes '||' and operands with operators of their own are put in parentheses.
    /// </summary>
    internal class StringConcatRule : LevelRule
    {
        public override List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            if (!pTokens.Exists(t => t.IsOperator("+"))) return pTokens;
            return this.TransformLevel(pTokens, 0, pTokens.Count, new SqlScope(pContext.Schema, null), pContext);
        }

        protected override List<Token> TransformLevel(List<Token> pTokens, int pStart, int pEnd, SqlScope pParent, RewriteContext pContext)
        {
            var scope = SqlScope.Build(pTokens, pStart, pEnd, pContext.Schema, pParent);
            var output = new List<Token>();
            var region = new List<KeyValuePair<int, int>>();
            bool expectOperand = true;
            int i = pStart;
            while (i < pEnd)
            {
                var token = pTokens[i];
                if (token.Kind == TokenKind.Operator && TSqlSyntax.ArithmeticOperators.Contains(token.Text))
                {
                    region.Add(new KeyValuePair<int, int>(i, i + 1));
                    expectOperand = true;
                    i++;
                }
                else if (TSqlSyntax.IsOperandStart(token))
                {
                    if (!expectOperand) this.flush(pTokens, region, output, scope, pContext);
                    int unitEnd = TSqlSyntax.UnitEnd(pTokens, i, pEnd);
                    region.Add(new KeyValuePair<int, int>(i, unitEnd));
                    expectOperand = false;
                    i = unitEnd;
                }
                else
                {
                    this.flush(pTokens, region, output, scope, pContext);
                    output.Add(token);
                    expectOperand = true;
                    i++;
                }
            }
            this.flush(pTokens, region, output, scope, pContext);
            return output;
        }

        /// <summary>Writes out one region (operands and operators); a '+' chain with a text operand is joined with '||'.</summary>
        private void flush(List<Token> pTokens, List<KeyValuePair<int, int>> pRegion, List<Token> pOutput, SqlScope pScope, RewriteContext pContext)
        {
            if (pRegion.Count == 0) return;
            var operands = new List<List<KeyValuePair<int, int>>> { new List<KeyValuePair<int, int>>() };
            for (int k = 0; k < pRegion.Count; k++)
            {
                var item = pRegion[k];
                bool binaryPlus = pTokens[item.Key].IsOperator("+") && k > 0 && !isOperator(pTokens, pRegion[k - 1]);
                if (binaryPlus) operands.Add(new List<KeyValuePair<int, int>>());
                else operands[operands.Count - 1].Add(item);
            }

            bool text = false;
            if (operands.Count > 1)
            {
                foreach (var operand in operands)
                {
                    if (operand.Count > 0 && pContext.Types.Infer(pTokens, operand[0].Key, operand[operand.Count - 1].Value, pScope) == SqlType.Text)
                    {
                        text = true;
                        break;
                    }
                }
            }

            for (int k = 0; k < operands.Count; k++)
            {
                if (k > 0) pOutput.Add(new Token(TokenKind.Operator, text ? "||" : "+"));
                bool wrap = text && operands[k].Count > 1;
                if (wrap) pOutput.Add(new Token(TokenKind.OpenParen, "("));
                int first = pOutput.Count;
                foreach (var item in operands[k]) pOutput.AddRange(this.TransformUnit(pTokens, item.Key, item.Value, pScope, pContext));
                if (wrap) pOutput[first] = new Token(pOutput[first].Kind, pOutput[first].Text, false);
                if (wrap) pOutput.Add(new Token(TokenKind.CloseParen, ")", false));
            }
            pRegion.Clear();
        }

        private static bool isOperator(List<Token> pTokens, KeyValuePair<int, int> pItem)
        {
            return pItem.Value == pItem.Key + 1 && pTokens[pItem.Key].Kind == TokenKind.Operator;
        }

    }

    /// <summary>
    /// '/' with a decimal or money operand divides exactly in SQL Server; SQLite holds whole amounts as integers and would
    /// divide them as integers, so such a '/' gets '* 1.0' before it. A division of two ints stays an integer division.
    /// </summary>
    internal class DecimalDivisionRule : LevelRule
    {
        public override List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            if (!pTokens.Exists(t => t.IsOperator("/"))) return pTokens;
            return this.TransformLevel(pTokens, 0, pTokens.Count, new SqlScope(pContext.Schema, null), pContext);
        }

        protected override List<Token> TransformLevel(List<Token> pTokens, int pStart, int pEnd, SqlScope pParent, RewriteContext pContext)
        {
            var scope = SqlScope.Build(pTokens, pStart, pEnd, pContext.Schema, pParent);
            var output = new List<Token>();
            int previous = -1;
            int previousEnd = -1;
            int i = pStart;
            while (i < pEnd)
            {
                if (!TSqlSyntax.IsOperandStart(pTokens[i]))
                {
                    output.Add(pTokens[i++]);
                    continue;
                }
                int unitEnd = TSqlSyntax.UnitEnd(pTokens, i, pEnd);
                if (previous >= 0 && previousEnd == i - 1 && pTokens[i - 1].IsOperator("/")
                    && (this.isExact(pTokens, previous, previousEnd, scope, pContext) || this.isExact(pTokens, i, unitEnd, scope, pContext)))
                {
                    output.InsertRange(output.Count - 1, new[] { new Token(TokenKind.Operator, "*"), new Token(TokenKind.Number, "1.0") });
                }
                output.AddRange(this.TransformUnit(pTokens, i, unitEnd, scope, pContext));
                previous = i;
                previousEnd = unitEnd;
                i = unitEnd;
            }
            return output;
        }

        private bool isExact(List<Token> pTokens, int pStart, int pEnd, SqlScope pScope, RewriteContext pContext)
        {
            var type = pContext.Types.Infer(pTokens, pStart, pEnd, pScope);
            return type == SqlType.Decimal || type == SqlType.Float;
        }
    }

    /// <summary>Base of the rules that replace one T-SQL function call, innermost first, given its arguments.</summary>
    internal abstract class FunctionRule : IRewriteRule
    {
        protected abstract string FunctionName { get; }

        /// <summary>The replacement tokens for a call with these arguments (each a token list).</summary>
        protected abstract List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext);

        public List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            for (int i = pTokens.Count - 2; i >= 0; i--)
            {
                if (!pTokens[i].IsWord(this.FunctionName) || pTokens[i + 1].Kind != TokenKind.OpenParen) continue;
                int close = TSqlSyntax.MatchParen(pTokens, i + 1);
                var arguments = new List<List<Token>>();
                foreach (var argument in TSqlSyntax.SplitTopLevel(pTokens, i + 2, close))
                {
                    arguments.Add(pTokens.GetRange(argument.Key, argument.Value - argument.Key));
                }
                var replacement = this.Replace(arguments, pContext);
                if (replacement.Count > 0) replacement[0] = new Token(replacement[0].Kind, replacement[0].Text, pTokens[i].SpaceBefore);
                pTokens.RemoveRange(i, close - i + 1);
                pTokens.InsertRange(i, replacement);
            }
            return pTokens;
        }

        /// <summary>Tokens from SQL text with the arguments' SQL filled in for {0}, {1} ….</summary>
        protected static List<Token> Sql(string pFormat, params List<Token>[] pArguments)
        {
            var texts = new object[pArguments.Length];
            for (int i = 0; i < pArguments.Length; i++) texts[i] = Tokenizer.ToSql(pArguments[i]);
            return Tokenizer.Tokenize(string.Format(pFormat, texts));
        }

        protected void RequireArguments(List<List<Token>> pArguments, int pCount)
        {
            if (pArguments.Count != pCount || pArguments.Exists(a => a.Count == 0))
            {
                throw new FormatException(this.FunctionName + " takes " + pCount + " arguments.");
            }
        }
    }

    /// <summary>ISNULL(a, b) (any case) becomes IFNULL(a, b).</summary>
    internal class IsNullRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "ISNULL"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 2);
            return Sql("IFNULL({0}, {1})", pArguments[0], pArguments[1]);
        }
    }

    /// <summary>The date parts T-SQL's DATEADD, DATEDIFF and DATEPART name, with their abbreviations.</summary>
    internal static class DateParts
    {
        private static readonly Dictionary<string, string> mParts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "YEAR", "year" }, { "YY", "year" }, { "YYYY", "year" },
            { "QUARTER", "quarter" }, { "QQ", "quarter" }, { "Q", "quarter" },
            { "MONTH", "month" }, { "MM", "month" }, { "M", "month" },
            { "DAYOFYEAR", "dayofyear" }, { "DY", "dayofyear" }, { "Y", "dayofyear" },
            { "DAY", "day" }, { "DD", "day" }, { "D", "day" },
            { "WEEK", "week" }, { "WK", "week" }, { "WW", "week" },
            { "WEEKDAY", "weekday" }, { "DW", "weekday" }, { "W", "weekday" },
            { "HOUR", "hour" }, { "HH", "hour" },
            { "MINUTE", "minute" }, { "MI", "minute" }, { "N", "minute" },
            { "SECOND", "second" }, { "SS", "second" }, { "S", "second" },
            { "MILLISECOND", "millisecond" }, { "MS", "millisecond" }
        };

        /// <summary>The canonical part name (year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond).</summary>
        public static string Canonical(List<Token> pPart)
        {
            string name;
            string text = pPart.Count == 1 ? (pPart[0].Kind == TokenKind.String ? pPart[0].StringValue : pPart[0].Name) : "";
            if (!mParts.TryGetValue(text, out name)) throw new FormatException("Unknown date part '" + Tokenizer.ToSql(pPart) + "'.");
            return name;
        }

        /// <summary>A date argument as SQLite takes it: a bare number n is SQL Server's day n after 1900-01-01.</summary>
        public static List<Token> DateArgument(List<Token> pDate)
        {
            double days;
            if (pDate.Count != 1 || pDate[0].Kind != TokenKind.Number || !double.TryParse(pDate[0].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out days)) return pDate;
            return Tokenizer.Tokenize("'" + new DateTime(1900, 1, 1).AddDays(days).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'");
        }
    }

    /// <summary>
    /// DATEADD(part, n, date) becomes datetime(date, n || ' days') (day, dayofyear, weekday, week, hour, minute, second);
    /// by month, quarter and year a day past the end of the new month falls back to its last day, as SQL Server does.
    /// </summary>
    internal class DateAddRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "DATEADD"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 3);
            string part = DateParts.Canonical(pArguments[0]);
            string unit;
            string factor = "";
            switch (part)
            {
                case "day":
                case "dayofyear":
                case "weekday":
                    unit = "days";
                    break;
                case "week":
                    unit = "days";
                    factor = " * 7";
                    break;
                case "hour":
                case "minute":
                case "second":
                    unit = part + "s";
                    break;
                case "month":
                case "quarter":
                case "year":
                    return addMonths(part == "year" ? " * 12" : part == "quarter" ? " * 3" : "", pArguments[1], DateParts.DateArgument(pArguments[2]));
                default:
                    throw new NotSupportedException("DATEADD(" + part + ", …) is not supported by the SQL Server stand-in yet.");
            }
            return Sql("datetime({1}, (CAST(({0}) AS INTEGER)" + factor + ") || ' " + unit + "')", pArguments[1], DateParts.DateArgument(pArguments[2]));
        }

        /// <summary>SQLite carries Jan 31 + 1 month over to Mar 3; going back by the carried days gives SQL Server's Feb 28.</summary>
        private static List<Token> addMonths(string pFactor, List<Token> pCount, List<Token> pDate)
        {
            string added = "datetime({1}, (CAST(({0}) AS INTEGER)" + pFactor + ") || ' months')";
            return Sql("CASE WHEN strftime('%d', " + added + ") <> strftime('%d', {1}) THEN datetime(" + added + ", '-' || CAST(strftime('%d', " + added
                + ") AS INTEGER) || ' days') ELSE " + added + " END", pCount, pDate);
        }
    }

    /// <summary>DATEDIFF(part, start, end) becomes the count of part boundaries between the two dates, as SQL Server counts them
    /// (year, quarter, month, day, week, hour, minute, second).</summary>
    internal class DateDiffRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "DATEDIFF"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 3);
            var start = DateParts.DateArgument(pArguments[1]);
            var end = DateParts.DateArgument(pArguments[2]);
            string days = "CAST(julianday(date({1})) - julianday(date({0})) AS INTEGER)";
            switch (DateParts.Canonical(pArguments[0]))
            {
                case "year":
                    return Sql("(CAST(strftime('%Y', {1}) AS INTEGER) - CAST(strftime('%Y', {0}) AS INTEGER))", start, end);
                case "quarter":
                    return Sql("((CAST(strftime('%Y', {1}) AS INTEGER) * 4 + (CAST(strftime('%m', {1}) AS INTEGER) - 1) / 3) - (CAST(strftime('%Y', {0}) AS INTEGER) * 4 + (CAST(strftime('%m', {0}) AS INTEGER) - 1) / 3))", start, end);
                case "month":
                    return Sql("((CAST(strftime('%Y', {1}) AS INTEGER) * 12 + CAST(strftime('%m', {1}) AS INTEGER)) - (CAST(strftime('%Y', {0}) AS INTEGER) * 12 + CAST(strftime('%m', {0}) AS INTEGER)))", start, end);
                case "day":
                case "dayofyear":
                    return Sql(days, start, end);
                case "week":
                    return Sql("((" + days + " + CAST(strftime('%w', {0}) AS INTEGER)) / 7)", start, end);
                case "hour":
                    return Sql("(" + days + " * 24 + CAST(strftime('%H', {1}) AS INTEGER) - CAST(strftime('%H', {0}) AS INTEGER))", start, end);
                case "minute":
                    return Sql("CAST(round((julianday(strftime('%Y-%m-%d %H:%M', {1})) - julianday(strftime('%Y-%m-%d %H:%M', {0}))) * 1440) AS INTEGER)", start, end);
                case "second":
                    return Sql("CAST(round((julianday(strftime('%Y-%m-%d %H:%M:%S', {1})) - julianday(strftime('%Y-%m-%d %H:%M:%S', {0}))) * 86400) AS INTEGER)", start, end);
                default:
                    throw new NotSupportedException("DATEDIFF(" + Tokenizer.ToSql(pArguments[0]) + ", …) is not supported by the SQL Server stand-in yet.");
            }
        }
    }

    /// <summary>YEAR(date), MONTH(date) and DAY(date) become that part of the date as an integer, as DATEPART gives it.</summary>
    internal class DatePartFunctionRule : FunctionRule
    {
        private readonly string mFunctionName;
        private readonly string mPart;

        public DatePartFunctionRule(string pFunctionName, string pPart)
        {
            this.mFunctionName = pFunctionName;
            this.mPart = pPart;
        }

        protected override string FunctionName
        {
            get { return this.mFunctionName; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 1);
            return DatePartRule.Part(this.mPart, DateParts.DateArgument(pArguments[0]));
        }
    }

    /// <summary>
    /// DATEPART(part, date) becomes that part as an integer: year, quarter, month, dayofyear, day, hour, minute, second,
    /// and weekday counted from Sunday = 1 (SQL Server's default DATEFIRST 7).
    /// </summary>
    internal class DatePartRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "DATEPART"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 2);
            return Part(DateParts.Canonical(pArguments[0]), DateParts.DateArgument(pArguments[1]));
        }

        /// <summary>The canonical date part pPart of the date expression pDate, as an integer.</summary>
        public static List<Token> Part(string pPart, List<Token> pDate)
        {
            switch (pPart)
            {
                case "year":
                    return Sql("CAST(strftime('%Y', {0}) AS INTEGER)", pDate);
                case "quarter":
                    return Sql("((CAST(strftime('%m', {0}) AS INTEGER) + 2) / 3)", pDate);
                case "month":
                    return Sql("CAST(strftime('%m', {0}) AS INTEGER)", pDate);
                case "dayofyear":
                    return Sql("CAST(strftime('%j', {0}) AS INTEGER)", pDate);
                case "day":
                    return Sql("CAST(strftime('%d', {0}) AS INTEGER)", pDate);
                case "weekday":
                    return Sql("(CAST(strftime('%w', {0}) AS INTEGER) + 1)", pDate);
                case "hour":
                    return Sql("CAST(strftime('%H', {0}) AS INTEGER)", pDate);
                case "minute":
                    return Sql("CAST(strftime('%M', {0}) AS INTEGER)", pDate);
                case "second":
                    return Sql("CAST(strftime('%S', {0}) AS INTEGER)", pDate);
                default:
                    throw new NotSupportedException("DATEPART(" + pPart + ", …) is not supported by the SQL Server stand-in yet.");
            }
        }
    }

    /// <summary>The conversions CONVERT and CAST share: to a date and time through sqlserver_datetime, to text, or as SQLite's CAST.</summary>
    internal static class Conversions
    {
        public static List<Token> To(List<Token> pType, List<Token> pValue)
        {
            switch (SqlTypes.FromName(Tokenizer.ToSql(pType)))
            {
                case SqlType.DateTime:
                    return Tokenizer.Tokenize(SqlServerFunctions.DateTimeName + "(" + Tokenizer.ToSql(pValue) + ")");
                case SqlType.Text:
                    return Tokenizer.Tokenize("CAST(" + Tokenizer.ToSql(pValue) + " AS TEXT)");
                default:
                    return Tokenizer.Tokenize("CAST(" + Tokenizer.ToSql(pValue) + " AS " + Tokenizer.ToSql(pType) + ")");
            }
        }
    }

    /// <summary>CONVERT(type, value) becomes the conversion to that type; a style argument is not supported.</summary>
    internal class ConvertRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "CONVERT"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            if (pArguments.Count == 3) throw new NotSupportedException("CONVERT with a style is not supported by the SQL Server stand-in yet.");
            this.RequireArguments(pArguments, 2);
            return Conversions.To(pArguments[0], pArguments[1]);
        }
    }

    /// <summary>CAST(value AS DATETIME) (and the other date types) becomes sqlserver_datetime(value); other CASTs stay as SQLite's.</summary>
    internal class CastRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "CAST"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 1);
            var argument = pArguments[0];
            int asIndex = TSqlSyntax.FindTopLevelWord(argument, 0, argument.Count, "AS");
            if (asIndex < 0) throw new FormatException("CAST without AS.");
            var type = argument.GetRange(asIndex + 1, argument.Count - asIndex - 1);
            var value = argument.GetRange(0, asIndex);
            return SqlTypes.FromName(Tokenizer.ToSql(type)) == SqlType.DateTime ? Conversions.To(type, value) : Sql("CAST({0} AS {1})", value, type);
        }
    }

    /// <summary>GETDATE() becomes the local date and time.</summary>
    internal class GetDateRule : FunctionRule
    {
        protected override string FunctionName
        {
            get { return "GETDATE"; }
        }

        protected override List<Token> Replace(List<List<Token>> pArguments, RewriteContext pContext)
        {
            this.RequireArguments(pArguments, 0);
            return Sql("datetime('now', 'localtime')");
        }
    }

    /// <summary>#temp tables: CREATE TABLE #t becomes CREATE TEMP TABLE, and every #name is quoted for SQLite.</summary>
    internal class TempTableRule : IRewriteRule
    {
        public List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            for (int i = pTokens.Count - 1; i >= 0; i--)
            {
                if (pTokens[i].Kind != TokenKind.TempName) continue;
                pTokens[i] = new Token(TokenKind.QuotedName, "\"" + pTokens[i].Text.Replace("\"", "\"\"") + "\"", pTokens[i].SpaceBefore);
                if (i >= 2 && pTokens[i - 1].IsWord("TABLE") && pTokens[i - 2].IsWord("CREATE")) pTokens.Insert(i - 1, new Token(TokenKind.Word, "TEMP"));
            }
            return pTokens;
        }
    }

    /// <summary>
    /// Text orders without regard to case, as under SQL Server's default collation: each ORDER BY term takes COLLATE NOCASE
    /// (numbers and dates order as before).
    /// </summary>
    internal class OrderByCollationRule : IRewriteRule
    {
        private static readonly HashSet<string> mClauseEnds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "LIMIT", "OFFSET", "FOR", "OPTION", "UNION", "EXCEPT", "INTERSECT" };

        public List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            for (int i = pTokens.Count - 2; i >= 0; i--)
            {
                if (!pTokens[i].IsWord("ORDER") || !pTokens[i + 1].IsWord("BY")) continue;
                int end = i + 2;
                while (end < pTokens.Count && pTokens[end].Kind != TokenKind.CloseParen && pTokens[end].Kind != TokenKind.Semicolon && !mClauseEnds.Contains(pTokens[end].Upper))
                {
                    if (pTokens[end].Kind == TokenKind.OpenParen) end = TSqlSyntax.MatchParen(pTokens, end);
                    end++;
                }
                var terms = TSqlSyntax.SplitTopLevel(pTokens, i + 2, end);
                for (int t = terms.Count - 1; t >= 0; t--)
                {
                    int termEnd = terms[t].Value;
                    if (pTokens[termEnd - 1].IsWord("ASC") || pTokens[termEnd - 1].IsWord("DESC")) termEnd--;
                    if (TSqlSyntax.FindTopLevelWord(pTokens, terms[t].Key, termEnd, "COLLATE") < 0) pTokens.InsertRange(termEnd, TSqlSyntax.Words("COLLATE", "NOCASE"));
                }
            }
            return pTokens;
        }
    }

    /// <summary>
    /// The string-joining idiom SELECT expr [AS [text()]] FROM … FOR XML PATH('') becomes
    /// SELECT group_concat(value, '') FROM (SELECT expr AS value FROM …), which keeps the inner ORDER BY.
    /// </summary>
    internal class ForXmlPathRule : IRewriteRule
    {
        private const string mValueName = "xml_path_value";

        public List<Token> Apply(List<Token> pTokens, RewriteContext pContext)
        {
            for (int i = pTokens.Count - 4; i >= 0; i--)
            {
                if (!pTokens[i].IsWord("FOR") || !pTokens[i + 1].IsWord("XML") || !pTokens[i + 2].IsWord("PATH")) continue;
                int close = pTokens[i + 3].Kind == TokenKind.OpenParen ? TSqlSyntax.MatchParen(pTokens, i + 3) : -1;
                if (close != i + 5 || pTokens[i + 4].Kind != TokenKind.String || pTokens[i + 4].StringValue != "")
                {
                    throw new NotSupportedException("Only FOR XML PATH('') is supported by the SQL Server stand-in.");
                }
                int select = findSelect(pTokens, i);
                int listStart = TSqlSyntax.SelectListStart(pTokens, select, i);
                int listEnd = TSqlSyntax.SelectListEnd(pTokens, listStart, i);
                if (TSqlSyntax.SplitTopLevel(pTokens, listStart, listEnd).Count != 1)
                {
                    throw new NotSupportedException("FOR XML PATH('') over more than one column is not supported by the SQL Server stand-in.");
                }
                var replacement = Tokenizer.Tokenize("SELECT group_concat(" + mValueName + ", '') FROM (");
                replacement.AddRange(pTokens.GetRange(select, listStart - select));
                replacement.AddRange(pTokens.GetRange(listStart, TSqlSyntax.ItemExpressionEnd(pTokens, listStart, listEnd) - listStart));
                replacement.AddRange(TSqlSyntax.Words("AS", mValueName));
                replacement.AddRange(pTokens.GetRange(listEnd, i - listEnd));
                replacement.Add(new Token(TokenKind.CloseParen, ")"));
                pTokens.RemoveRange(select, close - select + 1);
                pTokens.InsertRange(select, replacement);
            }
            return pTokens;
        }

        /// <summary>The SELECT at the parenthesis level of the FOR at pFor.</summary>
        private static int findSelect(List<Token> pTokens, int pFor)
        {
            int depth = 0;
            for (int i = pFor - 1; i >= 0; i--)
            {
                if (pTokens[i].Kind == TokenKind.CloseParen) depth++;
                else if (pTokens[i].Kind == TokenKind.OpenParen && --depth < 0) break;
                else if (depth == 0 && pTokens[i].IsWord("SELECT")) return i;
            }
            throw new FormatException("FOR XML PATH without its SELECT.");
        }
    }
}
