// Stands in for Microsoft SQL Server so the reports run without one: reads a stored procedure from
// <procedure folder>/<Name>.sql (a T-SQL CREATE PROCEDURE) and binds a command's parameters to its declared ones.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;

namespace SqlServer
{
    internal class StoredProcedure
    {
        private class Declared
        {
            public string Name;
            public SqlType Type;
            public object Default = DBNull.Value;
        }

        private readonly string mName;
        private readonly List<Declared> mParameters = new List<Declared>();
        private BlockStatement mBody;

        private StoredProcedure(string pName)
        {
            this.mName = pName;
        }

        public BlockStatement Body
        {
            get { return this.mBody; }
        }

        /// <summary>Loads the procedure named by a command text such as "Name", "dbo.Name" or "[dbo].[Name]".</summary>
        public static StoredProcedure Load(string pFolder, string pCommandText)
        {
            var nameTokens = Tokenizer.Tokenize(pCommandText ?? "");
            if (nameTokens.Count == 0 || !nameTokens[nameTokens.Count - 1].IsName) throw new ArgumentException("No stored procedure name in the command text.");
            string name = nameTokens[nameTokens.Count - 1].Name;
            string path = Path.Combine(pFolder, name + ".sql");
            if (!File.Exists(path)) throw new InvalidOperationException("Could not find stored procedure '" + name + "' (" + Path.GetFullPath(path) + ").");

            var returnValue = new StoredProcedure(name);
            returnValue.parse(Tokenizer.Tokenize(File.ReadAllText(path)), path);
            return returnValue;
        }

        /// <summary>CREATE [OR ALTER] PROC[EDURE] name [(] @P TYPE [= default] [OUTPUT], … [)] [WITH …] AS body</summary>
        private void parse(List<Token> pTokens, string pPath)
        {
            pTokens.RemoveAll(t => t.IsWord("GO"));
            int i = 0;
            while (i + 1 < pTokens.Count && !((pTokens[i].IsWord("PROCEDURE") || pTokens[i].IsWord("PROC")) && i > 0
                && (pTokens[i - 1].IsWord("CREATE") || pTokens[i - 1].IsWord("ALTER")))) i++;
            if (i + 1 >= pTokens.Count) throw new FormatException(pPath + " holds no CREATE PROCEDURE.");
            i = TSqlSyntax.UnitEnd(pTokens, i + 1, pTokens.Count);

            bool parenthesised = i < pTokens.Count && pTokens[i].Kind == TokenKind.OpenParen;
            if (parenthesised) i++;
            while (i < pTokens.Count && pTokens[i].Kind == TokenKind.Variable)
            {
                var parameter = new Declared { Name = pTokens[i++].Text };
                if (i < pTokens.Count && pTokens[i].IsWord("AS")) i++;
                int typeStart = i;
                i = TSqlSyntax.UnitEnd(pTokens, i, pTokens.Count);
                if (i < pTokens.Count && pTokens[i].Kind == TokenKind.OpenParen) i = TSqlSyntax.MatchParen(pTokens, i) + 1;
                parameter.Type = SqlTypes.FromName(Tokenizer.ToSql(pTokens.GetRange(typeStart, i - typeStart)));
                if (i < pTokens.Count && pTokens[i].IsWord("VARYING")) i++;
                if (i < pTokens.Count && pTokens[i].IsOperator("="))
                {
                    i++;
                    bool negative = pTokens[i].IsOperator("-");
                    if (negative) i++;
                    parameter.Default = SqlValues.Coerce(literal(pTokens[i++], negative), parameter.Type);
                }
                while (i < pTokens.Count && (pTokens[i].IsWord("OUTPUT") || pTokens[i].IsWord("OUT") || pTokens[i].IsWord("READONLY"))) i++;
                this.mParameters.Add(parameter);
                if (i < pTokens.Count && pTokens[i].Kind == TokenKind.Comma) i++;
            }
            if (parenthesised && i < pTokens.Count && pTokens[i].Kind == TokenKind.CloseParen) i++;
            while (i < pTokens.Count && !pTokens[i].IsWord("AS")) i++;
            if (i >= pTokens.Count) throw new FormatException(pPath + ": AS expected after the parameters of " + this.mName + ".");
            this.mBody = TSqlBatch.Parse(pTokens.GetRange(i + 1, pTokens.Count - i - 1));
        }

        private static object literal(Token pToken, bool pNegative)
        {
            switch (pToken.Kind)
            {
                case TokenKind.String:
                    return pToken.StringValue;
                case TokenKind.Number:
                    var number = decimal.Parse(pToken.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return pNegative ? -number : number;
                default:
                    return pToken.IsWord("NULL") ? (object)DBNull.Value : pToken.Name;
            }
        }

        /// <summary>The procedure's parameters as variables: the value the command passes, else the default, else NULL.</summary>
        public List<Variable> BindParameters(IEnumerable<IDataParameter> pPassed)
        {
            var passed = new Dictionary<string, IDataParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in pPassed) passed[Variables.NameOf(parameter)] = parameter;

            var returnValue = new List<Variable>();
            foreach (var declared in this.mParameters)
            {
                IDataParameter parameter;
                // A parameter passed with a null Value replaces the default here, and a missing
                // parameter with no default becomes NULL. SqlClient treats a null Value as not
                // passed, and SQL Server rejects a call that leaves out a parameter that has no
                // default.
                object value = passed.TryGetValue(declared.Name, out parameter) ? parameter.Value : declared.Default;
                returnValue.Add(new Variable(declared.Name, declared.Type, value));
                passed.Remove(declared.Name);
            }
            foreach (var name in passed.Keys) throw new ArgumentException("Procedure " + this.mName + " has no parameter named " + name + ".");
            return returnValue;
        }
    }
}
