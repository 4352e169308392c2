// Stands in for Microsoft SQL Server so the reports run without one: the T-SQL tokens and the tokenizer.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServer
{
    internal enum TokenKind
    {
        Word,
        QuotedName,
        String,
        Number,
        Variable,
        TempName,
        Operator,
        OpenParen,
        CloseParen,
        Comma,
        Semicolon,
        Dot
    }

    /// <summary>One T-SQL token. Text is what is written out again (a string literal keeps its quotes, an N'' prefix is dropped).</summary>
    internal class Token
    {
        public TokenKind Kind;
        public string Text;
        public bool SpaceBefore;

        public Token(TokenKind pKind, string pText, bool pSpaceBefore = true)
        {
            this.Kind = pKind;
            this.Text = pText;
            this.SpaceBefore = pSpaceBefore;
        }

        /// <summary>The upper-case text of a word, "" for any other token.</summary>
        public string Upper
        {
            get { return this.Kind == TokenKind.Word ? this.Text.ToUpperInvariant() : ""; }
        }

        /// <summary>The name without brackets or quotes, for words, quoted names and temp names.</summary>
        public string Name
        {
            get
            {
                if (this.Kind == TokenKind.QuotedName) return this.Text.Substring(1, this.Text.Length - 2).Replace("]]", "]").Replace("\"\"", "\"");
                return this.Text;
            }
        }

        /// <summary>The value of a string literal.</summary>
        public string StringValue
        {
            get { return this.Text.Substring(1, this.Text.Length - 2).Replace("''", "'"); }
        }

        public bool IsWord(string pUpper)
        {
            return this.Kind == TokenKind.Word && string.Equals(this.Text, pUpper, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsOperator(string pText)
        {
            return this.Kind == TokenKind.Operator && this.Text == pText;
        }

        public bool IsName
        {
            get { return this.Kind == TokenKind.Word || this.Kind == TokenKind.QuotedName || this.Kind == TokenKind.TempName; }
        }

        public override string ToString()
        {
            return this.Text;
        }
    }

    internal static class Tokenizer
    {
        private static readonly string[] mLongOperators = { "<=", ">=", "<>", "!=", "!<", "!>", "||", "+=", "-=", "*=", "/=", "%=", "::" };

        public static List<Token> Tokenize(string pSql)
        {
            var returnValue = new List<Token>();
            int i = 0;
            bool space = false;
            while (i < pSql.Length)
            {
                char c = pSql[i];
                char next = i + 1 < pSql.Length ? pSql[i + 1] : '\0';
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    space = true;
                    i++;
                    continue;
                }
                if (c == '-' && next == '-')
                {
                    while (i < pSql.Length && pSql[i] != '\n') i++;
                    space = true;
                    continue;
                }
                if (c == '/' && next == '*')
                {
                    i = skipBlockComment(pSql, i);
                    space = true;
                    continue;
                }

                Token token;
                // An N'…' literal loses its N here, so the SQL written back out has a plain '…'
                // literal. SQL Server reads the N prefix as marking a Unicode (nvarchar) constant.
                if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
                {
                    if (c != '\'') start = ++i;
                    i = readQuoted(pSql, i, '\'', '\'');
                    token = new Token(TokenKind.String, pSql.Substring(start, i - start));
                }
                else if (c == '[')
                {
                    i = readQuoted(pSql, i, '[', ']');
                    token = new Token(TokenKind.QuotedName, pSql.Substring(start, i - start));
                }
                else if (c == '"')
                {
                    i = readQuoted(pSql, i, '"', '"');
                    token = new Token(TokenKind.QuotedName, pSql.Substring(start, i - start));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
                {
                    // SQL Server reads 0x1F as one binary constant. Here the digits stop at the x,
                    // so it becomes the number 0 followed by the word x1F.
                    i = readNumber(pSql, i);
                    token = new Token(TokenKind.Number, pSql.Substring(start, i - start));
                }
                else if (c == '@' || c == '#' || isWordStart(c))
                {
                    i++;
                    while (i < pSql.Length && isWordPart(pSql[i])) i++;
                    var kind = c == '@' ? TokenKind.Variable : c == '#' ? TokenKind.TempName : TokenKind.Word;
                    token = new Token(kind, pSql.Substring(start, i - start));
                }
                else if (c == '(')
                {
                    i++;
                    token = new Token(TokenKind.OpenParen, "(");
                }
                else if (c == ')')
                {
                    i++;
                    token = new Token(TokenKind.CloseParen, ")");
                }
                else if (c == ',')
                {
                    i++;
                    token = new Token(TokenKind.Comma, ",");
                }
                else if (c == ';')
                {
                    i++;
                    token = new Token(TokenKind.Semicolon, ";");
                }
                else if (c == '.')
                {
                    i++;
                    token = new Token(TokenKind.Dot, ".");
                }
                else
                {
                    // SQL Server reads $12.50 as a money constant. Here '$' cannot start a word or
                    // number, so it becomes a one-character operator followed by the number 12.50.
                    string op = c.ToString();
                    foreach (var longOperator in mLongOperators)
                    {
                        if (string.CompareOrdinal(pSql, i, longOperator, 0, 2) == 0)
                        {
                            op = longOperator;
                            break;
                        }
                    }
                    i += op.Length;
                    token = new Token(TokenKind.Operator, op);
                }
                token.SpaceBefore = space;
                returnValue.Add(token);
                space = false;
            }
            return returnValue;
        }

        /// <summary>Writes tokens out as SQL text, keeping the original spacing where it was and separating words.</summary>
        public static string ToSql(IList<Token> pTokens)
        {
            var builder = new StringBuilder();
            Token previous = null;
            foreach (var token in pTokens)
            {
                if (previous != null && (token.SpaceBefore || (isWordLike(previous) && isWordLike(token))))
                {
                    builder.Append(' ');
                }
                if (token.Kind == TokenKind.QuotedName && token.Text[0] == '[' && token.Name.Contains("]"))
                {
                    builder.Append('"').Append(token.Name.Replace("\"", "\"\"")).Append('"');
                }
                else
                {
                    builder.Append(token.Text);
                }
                previous = token;
            }
            return builder.ToString();
        }

        private static bool isWordLike(Token pToken)
        {
            return pToken.Kind != TokenKind.Operator && pToken.Kind != TokenKind.OpenParen && pToken.Kind != TokenKind.CloseParen
                && pToken.Kind != TokenKind.Comma && pToken.Kind != TokenKind.Semicolon && pToken.Kind != TokenKind.Dot;
        }

        private static bool isWordStart(char pChar)
        {
            return char.IsLetter(pChar) || pChar == '_';
        }

        private static bool isWordPart(char pChar)
        {
            return char.IsLetterOrDigit(pChar) || pChar == '_' || pChar == '@' || pChar == '#' || pChar == '$';
        }

        private static int skipBlockComment(string pSql, int pIndex)
        {
            int depth = 0;
            int i = pIndex;
            while (i < pSql.Length)
            {
                if (pSql[i] == '/' && i + 1 < pSql.Length && pSql[i + 1] == '*')
                {
                    depth++;
                    i += 2;
                }
                else if (pSql[i] == '*' && i + 1 < pSql.Length && pSql[i + 1] == '/')
                {
                    depth--;
                    i += 2;
                    if (depth == 0) return i;
                }
                else
                {
                    i++;
                }
            }
            throw new FormatException("Unclosed /* comment in the SQL text.");
        }

        /// <summary>Reads a quoted run starting at pIndex (the opening character); a doubled closing character is an escape.</summary>
        private static int readQuoted(string pSql, int pIndex, char pOpen, char pClose)
        {
            int i = pIndex + 1;
            while (i < pSql.Length)
            {
                if (pSql[i] == pClose)
                {
                    if (i + 1 < pSql.Length && pSql[i + 1] == pClose)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            throw new FormatException("Unclosed " + pOpen + " in the SQL text.");
        }

        private static int readNumber(string pSql, int pIndex)
        {
            int i = pIndex;
            while (i < pSql.Length && char.IsDigit(pSql[i])) i++;
            if (i < pSql.Length && pSql[i] == '.')
            {
                i++;
                while (i < pSql.Length && char.IsDigit(pSql[i])) i++;
            }
            if (i + 1 < pSql.Length && (pSql[i] == 'e' || pSql[i] == 'E')
                && (char.IsDigit(pSql[i + 1]) || ((pSql[i + 1] == '+' || pSql[i + 1] == '-') && i + 2 < pSql.Length && char.IsDigit(pSql[i + 2]))))
            {
                i += 2;
                while (i < pSql.Length && char.IsDigit(pSql[i])) i++;
            }
            return i;
        }
    }
}
