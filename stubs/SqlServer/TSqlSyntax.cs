// Stands in for Microsoft SQL Server so the reports run without one: shared helpers for walking T-SQL token lists.
using System;
using System.Collections.Generic;

namespace SqlServer
{
    internal static class TSqlSyntax
    {
        /// <summary>Words that end an expression: clause keywords and logical or comparison words (LEFT and RIGHT are functions too).</summary>
        public static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "AS", "ON", "WHEN", "THEN", "ELSE", "END", "CASE", "IS", "IN",
            "LIKE", "BETWEEN", "GROUP", "ORDER", "BY", "HAVING", "JOIN", "INNER", "FULL", "OUTER", "CROSS",
            "UNION", "EXCEPT", "INTERSECT", "ALL", "DISTINCT", "TOP", "LIMIT", "OFFSET", "SET", "VALUES", "INTO", "UPDATE",
            "DELETE", "INSERT", "ASC", "DESC", "EXISTS", "WITH", "DECLARE", "WHILE", "IF", "BEGIN", "ESCAPE", "OVER",
            "PARTITION", "COLLATE", "FOR", "CREATE", "DROP", "TABLE", "VIEW", "PERCENT", "TIES", "APPLY", "PIVOT", "USING"
        };

        /// <summary>Binary arithmetic and string operators.</summary>
        public static readonly HashSet<string> ArithmeticOperators = new HashSet<string> { "+", "-", "*", "/", "%", "&", "|", "^", "||" };

        /// <summary>Index of the ')' that closes the '(' at pOpen.</summary>
        public static int MatchParen(IList<Token> pTokens, int pOpen)
        {
            int depth = 0;
            for (int i = pOpen; i < pTokens.Count; i++)
            {
                if (pTokens[i].Kind == TokenKind.OpenParen) depth++;
                else if (pTokens[i].Kind == TokenKind.CloseParen)
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            throw new FormatException("Unbalanced parentheses in the SQL text.");
        }

        /// <summary>Index of the END that closes the CASE at pCase (parentheses inside are skipped).</summary>
        public static int MatchCaseEnd(IList<Token> pTokens, int pCase, int pEnd)
        {
            int depth = 0;
            for (int i = pCase; i < pEnd; i++)
            {
                var token = pTokens[i];
                if (token.Kind == TokenKind.OpenParen)
                {
                    i = MatchParen(pTokens, i);
                }
                else if (token.IsWord("CASE"))
                {
                    depth++;
                }
                else if (token.IsWord("END"))
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            throw new FormatException("CASE without END in the SQL text.");
        }

        /// <summary>Index just past the unit that starts at pStart: a parenthesised group, a function call, CASE … END, a dotted name or one token.</summary>
        public static int UnitEnd(IList<Token> pTokens, int pStart, int pEnd)
        {
            var token = pTokens[pStart];
            if (token.Kind == TokenKind.OpenParen) return MatchParen(pTokens, pStart) + 1;
            if (token.IsWord("CASE")) return MatchCaseEnd(pTokens, pStart, pEnd) + 1;
            if (IsFunctionCall(pTokens, pStart, pEnd)) return MatchParen(pTokens, pStart + 1) + 1;
            if (token.IsName)
            {
                int i = pStart + 1;
                while (i + 1 < pEnd && pTokens[i].Kind == TokenKind.Dot && (pTokens[i + 1].IsName || pTokens[i + 1].IsOperator("*"))) i += 2;
                return i;
            }
            return pStart + 1;
        }

        /// <summary>True when the word at pIndex is a function name directly followed by '('.</summary>
        public static bool IsFunctionCall(IList<Token> pTokens, int pIndex, int pEnd)
        {
            return pTokens[pIndex].Kind == TokenKind.Word && pIndex + 1 < pEnd && pTokens[pIndex + 1].Kind == TokenKind.OpenParen
                && !Keywords.Contains(pTokens[pIndex].Text);
        }

        /// <summary>True when the token can begin or be an operand (not a keyword, operator or punctuation).</summary>
        public static bool IsOperandStart(Token pToken)
        {
            switch (pToken.Kind)
            {
                case TokenKind.Word:
                    return !Keywords.Contains(pToken.Text) || pToken.IsWord("CASE");
                case TokenKind.QuotedName:
                case TokenKind.String:
                case TokenKind.Number:
                case TokenKind.Variable:
                case TokenKind.TempName:
                case TokenKind.OpenParen:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Splits [pStart, pEnd) at the commas outside parentheses; returns (start, end) pairs.</summary>
        public static List<KeyValuePair<int, int>> SplitTopLevel(IList<Token> pTokens, int pStart, int pEnd)
        {
            var returnValue = new List<KeyValuePair<int, int>>();
            int itemStart = pStart;
            for (int i = pStart; i < pEnd; i++)
            {
                if (pTokens[i].Kind == TokenKind.OpenParen) i = MatchParen(pTokens, i);
                else if (pTokens[i].Kind == TokenKind.Comma)
                {
                    returnValue.Add(new KeyValuePair<int, int>(itemStart, i));
                    itemStart = i + 1;
                }
            }
            if (pEnd > itemStart || returnValue.Count > 0) returnValue.Add(new KeyValuePair<int, int>(itemStart, pEnd));
            return returnValue;
        }

        /// <summary>Index of the first word pUpper at this parenthesis level in [pStart, pEnd), or -1.</summary>
        public static int FindTopLevelWord(IList<Token> pTokens, int pStart, int pEnd, string pUpper)
        {
            for (int i = pStart; i < pEnd; i++)
            {
                if (pTokens[i].Kind == TokenKind.OpenParen) i = MatchParen(pTokens, i);
                else if (pTokens[i].IsWord(pUpper)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Index just past the SELECT that starts at pSelect: the ')' closing the parenthesis it stands in,
        /// a UNION/EXCEPT/INTERSECT at its level, or pEnd.
        /// </summary>
        public static int SelectEnd(IList<Token> pTokens, int pSelect, int pEnd)
        {
            for (int i = pSelect + 1; i < pEnd; i++)
            {
                var token = pTokens[i];
                if (token.Kind == TokenKind.OpenParen) i = MatchParen(pTokens, i);
                else if (token.Kind == TokenKind.CloseParen || token.Kind == TokenKind.Semicolon) return i;
                else if (token.IsWord("UNION") || token.IsWord("EXCEPT") || token.IsWord("INTERSECT")) return i;
            }
            return pEnd;
        }

        /// <summary>The index of the first select-list token after SELECT [DISTINCT|ALL] [TOP n | TOP (n)].</summary>
        public static int SelectListStart(IList<Token> pTokens, int pSelect, int pEnd)
        {
            int i = pSelect + 1;
            if (i < pEnd && (pTokens[i].IsWord("DISTINCT") || pTokens[i].IsWord("ALL"))) i++;
            if (i < pEnd && pTokens[i].IsWord("TOP"))
            {
                i++;
                if (i < pEnd && pTokens[i].Kind == TokenKind.OpenParen) i = MatchParen(pTokens, i) + 1;
                else i++;
                if (i < pEnd && pTokens[i].IsWord("PERCENT")) i++;
                if (i + 1 < pEnd && pTokens[i].IsWord("WITH") && pTokens[i + 1].IsWord("TIES")) i += 2;
            }
            return i;
        }

        /// <summary>The end of the select list: the FROM (or INTO, WHERE …) at its level, or the end of the SELECT.</summary>
        public static int SelectListEnd(IList<Token> pTokens, int pListStart, int pSelectEnd)
        {
            for (int i = pListStart; i < pSelectEnd; i++)
            {
                var token = pTokens[i];
                if (token.Kind == TokenKind.OpenParen) i = MatchParen(pTokens, i);
                else if (token.IsWord("CASE")) i = MatchCaseEnd(pTokens, i, pSelectEnd);
                else if (token.IsWord("FROM") || token.IsWord("INTO") || token.IsWord("WHERE") || token.IsWord("GROUP")
                    || token.IsWord("HAVING") || token.IsWord("ORDER") || token.IsWord("FOR") || token.IsWord("OPTION")) return i;
            }
            return pSelectEnd;
        }

        /// <summary>The end of a select item's expression, leaving out a trailing alias (AS x, 'x' or a bare name).</summary>
        public static int ItemExpressionEnd(IList<Token> pTokens, int pStart, int pEnd)
        {
            int i = pStart;
            int lastUnitEnd = pStart;
            bool expectOperand = true;
            while (i < pEnd)
            {
                var token = pTokens[i];
                if (token.IsWord("AS")) return lastUnitEnd;
                if (token.Kind == TokenKind.Operator)
                {
                    expectOperand = true;
                    i++;
                    continue;
                }
                if (!expectOperand) return lastUnitEnd;
                i = UnitEnd(pTokens, i, pEnd);
                lastUnitEnd = i;
                expectOperand = false;
            }
            return lastUnitEnd;
        }

        public static List<Token> Words(params string[] pWords)
        {
            var returnValue = new List<Token>();
            foreach (var word in pWords) returnValue.Add(new Token(TokenKind.Word, word));
            return returnValue;
        }
    }
}
