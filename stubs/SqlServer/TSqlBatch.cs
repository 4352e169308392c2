// Stands in for Microsoft SQL Server so the reports run without one: splits a T-SQL batch into statements
// (with or without semicolons) and parses BEGIN … END, IF … ELSE and WHILE into a small statement tree.
using System;
using System.Collections.Generic;

namespace SqlServer
{
    internal abstract class TSqlStatement
    {
    }

    /// <summary>One statement that is run as it stands (after rewriting): DECLARE, SET, SELECT, INSERT, UPDATE …</summary>
    internal class SimpleStatement : TSqlStatement
    {
        public readonly List<Token> Tokens;

        public SimpleStatement(List<Token> pTokens)
        {
            this.Tokens = pTokens;
        }

        public override string ToString()
        {
            return Tokenizer.ToSql(this.Tokens);
        }
    }

    internal class BlockStatement : TSqlStatement
    {
        public readonly List<TSqlStatement> Statements = new List<TSqlStatement>();
    }

    internal class IfStatement : TSqlStatement
    {
        public List<Token> Condition;
        public TSqlStatement Then;
        public TSqlStatement Else;
    }

    internal class WhileStatement : TSqlStatement
    {
        public List<Token> Condition;
        public TSqlStatement Body;
    }

    internal class TSqlBatch
    {
        private readonly List<List<Token>> mChunks;
        private int mPosition;

        private TSqlBatch(List<List<Token>> pChunks)
        {
            this.mChunks = pChunks;
        }

        public static BlockStatement Parse(string pSql)
        {
            return Parse(Tokenizer.Tokenize(pSql));
        }

        public static BlockStatement Parse(List<Token> pTokens)
        {
            var batch = new TSqlBatch(SplitStatements(pTokens));
            var returnValue = new BlockStatement();
            while (batch.mPosition < batch.mChunks.Count) returnValue.Statements.Add(batch.parseStatement());
            return returnValue;
        }

        /// <summary>
        /// Splits the tokens into statements: at ';' and where a statement keyword begins a new statement at the top
        /// parenthesis level (DECLARE, SET, SELECT, WHILE, IF, ELSE, BEGIN, END, INSERT, UPDATE, DELETE, CREATE, DROP, ALTER, WITH cte).
        /// IF and WHILE keep their condition; the statement they govern is the next one.
        /// </summary>
        public static List<List<Token>> SplitStatements(List<Token> pTokens)
        {
            var returnValue = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0;
            int caseDepth = 0;
            bool sawSelect = false;
            bool sawSet = false;
            bool sawValues = false;
            for (int i = 0; i < pTokens.Count; i++)
            {
                var token = pTokens[i];
                if (depth == 0)
                {
                    bool split = token.Kind == TokenKind.Semicolon;
                    if (!split && current.Count > 0 && token.Kind == TokenKind.Word)
                    {
                        var previous = current[current.Count - 1];
                        string first = current[0].Upper;
                        // Some keywords start a new statement here that SQL Server reads as part
                        // of the statement before them: INSERT, UPDATE and DELETE after THEN in a
                        // MERGE, and SELECT after DECLARE … CURSOR FOR.
                        switch (token.Upper)
                        {
                            case "DECLARE":
                            case "WHILE":
                            case "IF":
                            case "BEGIN":
                            case "INSERT":
                            case "CREATE":
                            case "ALTER":
                                split = true;
                                break;
                            case "DROP":
                                split = first != "ALTER";
                                break;
                            case "UPDATE":
                            case "DELETE":
                                split = !previous.IsWord("ON");
                                break;
                            case "END":
                            case "ELSE":
                                split = caseDepth == 0;
                                break;
                            case "SET":
                                split = !(first == "UPDATE" && !sawSet);
                                break;
                            case "SELECT":
                                split = !(previous.IsWord("UNION") || previous.IsWord("ALL") || previous.IsWord("EXCEPT")
                                    || previous.IsWord("INTERSECT") || previous.IsWord("AS")
                                    || (first == "INSERT" && !sawSelect && !sawValues) || (first == "WITH" && !sawSelect));
                                break;
                            case "WITH":
                                split = i + 2 < pTokens.Count && pTokens[i + 1].IsName && !pTokens[i + 1].IsWord("TIES")
                                    && (pTokens[i + 2].IsWord("AS") || pTokens[i + 2].Kind == TokenKind.OpenParen);
                                break;
                        }
                    }
                    if (split)
                    {
                        if (current.Count > 0) returnValue.Add(current);
                        current = new List<Token>();
                        caseDepth = 0;
                        sawSelect = false;
                        sawSet = false;
                        sawValues = false;
                        if (token.Kind == TokenKind.Semicolon) continue;
                    }
                    if (token.IsWord("SELECT")) sawSelect = true;
                    else if (token.IsWord("SET")) sawSet = true;
                    else if (token.IsWord("VALUES")) sawValues = true;
                }
                if (token.Kind == TokenKind.OpenParen) depth++;
                else if (token.Kind == TokenKind.CloseParen) depth--;
                else if (token.IsWord("CASE")) caseDepth++;
                else if (token.IsWord("END") && caseDepth > 0) caseDepth--;
                current.Add(token);
                // Any BEGIN opens a block here, so BEGIN TRAN or BEGIN TRY becomes a block that
                // needs its own END, while SQL Server reads these as transaction and TRY
                // statements.
                if (depth == 0 && (token.IsWord("BEGIN") || ((token.IsWord("ELSE") || token.IsWord("END")) && caseDepth == 0 && current.Count == 1)))
                {
                    // BEGIN, ELSE and a block's END stand alone; what follows them is the next statement.
                    returnValue.Add(current);
                    current = new List<Token>();
                    caseDepth = 0;
                }
            }
            // This parser reports syntax errors, here and at its other checks, as FormatException,
            // while SqlClient reports them as SqlException.
            if (depth != 0) throw new FormatException("Unbalanced parentheses in the SQL text.");
            if (current.Count > 0) returnValue.Add(current);
            return returnValue;
        }

        private TSqlStatement parseStatement()
        {
            var chunk = this.mChunks[this.mPosition++];
            string first = chunk[0].Upper;
            switch (first)
            {
                case "BEGIN":
                    var block = new BlockStatement();
                    while (true)
                    {
                        if (this.mPosition >= this.mChunks.Count) throw new FormatException("BEGIN without END in the SQL text.");
                        if (this.mChunks[this.mPosition][0].IsWord("END"))
                        {
                            this.mPosition++;
                            return block;
                        }
                        block.Statements.Add(this.parseStatement());
                    }
                case "IF":
                    var ifStatement = new IfStatement { Condition = chunk.GetRange(1, chunk.Count - 1) };
                    ifStatement.Then = this.parseGoverned("IF");
                    if (this.mPosition < this.mChunks.Count && this.mChunks[this.mPosition][0].IsWord("ELSE"))
                    {
                        this.mPosition++;
                        ifStatement.Else = this.parseGoverned("ELSE");
                    }
                    return ifStatement;
                case "WHILE":
                    var whileStatement = new WhileStatement { Condition = chunk.GetRange(1, chunk.Count - 1) };
                    whileStatement.Body = this.parseGoverned("WHILE");
                    return whileStatement;
                case "END":
                case "ELSE":
                    throw new FormatException("Incorrect syntax near '" + chunk[0].Text + "' in the SQL text.");
                default:
                    return new SimpleStatement(chunk);
            }
        }

        private TSqlStatement parseGoverned(string pKeyword)
        {
            if (this.mPosition >= this.mChunks.Count) throw new FormatException(pKeyword + " without a statement in the SQL text.");
            return this.parseStatement();
        }
    }
}
