// Stands in for Microsoft SQL Server so the reports run without one: runs a parsed T-SQL batch as a small
// interpreter on SQLite (DECLARE/SET variables, IF, WHILE, BEGIN … END), rewriting each statement before it runs.
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>A T-SQL variable or parameter of the batch; Value is a .NET value of Type (or DBNull).</summary>
    internal class Variable
    {
        public string Name;
        public SqlType Type;
        public object Value = DBNull.Value;

        public Variable(string pName, SqlType pType, object pValue)
        {
            this.Name = pName.StartsWith("@", StringComparison.Ordinal) ? pName : "@" + pName;
            this.Type = pType;
            this.Assign(pValue);
        }

        /// <summary>Stores a value converted to the variable's type, as SQL Server does on assignment.</summary>
        public void Assign(object pValue)
        {
            this.Value = SqlValues.Coerce(pValue, this.Type);
        }
    }

    internal static class Variables
    {
        public static string NameOf(IDataParameter pParameter)
        {
            string name = pParameter.ParameterName ?? "";
            return name.StartsWith("@", StringComparison.Ordinal) ? name : "@" + name;
        }

        /// <summary>A command's parameters as batch variables, typed by their DbType.</summary>
        public static List<Variable> FromParameters(IEnumerable<IDataParameter> pParameters)
        {
            var returnValue = new List<Variable>();
            foreach (var parameter in pParameters)
            {
                var type = SqlTypes.FromDbType(parameter.DbType);
                object value;
                try
                {
                    value = SqlValues.Coerce(parameter.Value, type);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    throw new ArgumentException("Parameter " + NameOf(parameter) + " (" + parameter.DbType + ") cannot take the value '" + parameter.Value + "'.", ex);
                }
                returnValue.Add(new Variable(NameOf(parameter), type, value));
            }
            return returnValue;
        }
    }

    internal class BatchRunner
    {
        private const int mMaxLoopPasses = 100000;

        private readonly SqliteConnection mConnection;
        private readonly SqlSchema mSchema;
        private readonly TSqlRewriter mRewriter = new TSqlRewriter();
        private readonly RewriteContext mContext;
        private readonly Dictionary<string, Variable> mVariables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        private readonly List<DataTable> mResults = new List<DataTable>();
        private int mRowsAffected = -1;

        public BatchRunner(SqliteConnection pConnection, SqlSchema pSchema, IEnumerable<Variable> pParameters)
        {
            this.mConnection = pConnection;
            this.mSchema = pSchema;
            foreach (var parameter in pParameters) this.mVariables[parameter.Name] = parameter;
            this.mContext = new RewriteContext { Schema = pSchema, Types = new TypeInference(this.variableType) };
        }

        /// <summary>The result sets of the batch's SELECTs, in order.</summary>
        public List<DataTable> Results
        {
            get { return this.mResults; }
        }

        /// <summary>Rows changed by INSERT, UPDATE and DELETE; -1 when none ran.</summary>
        public int RowsAffected
        {
            get { return this.mRowsAffected; }
        }

        public void Run(TSqlStatement pStatement)
        {
            var block = pStatement as BlockStatement;
            if (block != null)
            {
                foreach (var statement in block.Statements) this.Run(statement);
                return;
            }
            var ifStatement = pStatement as IfStatement;
            if (ifStatement != null)
            {
                if (this.condition(ifStatement.Condition)) this.Run(ifStatement.Then);
                else if (ifStatement.Else != null) this.Run(ifStatement.Else);
                return;
            }
            var whileStatement = pStatement as WhileStatement;
            if (whileStatement != null)
            {
                int passes = 0;
                while (this.condition(whileStatement.Condition))
                {
                    // This stub throws after 100000 passes. SQL Server sets no such limit and
                    // keeps looping while the condition holds.
                    if (++passes > mMaxLoopPasses)
                    {
                        throw new InvalidOperationException("WHILE loop ran more than " + mMaxLoopPasses + " times; stopped as endless.");
                    }
                    this.Run(whileStatement.Body);
                }
                return;
            }
            this.runSimple(((SimpleStatement)pStatement).Tokens);
        }

        private void runSimple(List<Token> pTokens)
        {
            switch (pTokens[0].Upper)
            {
                case "DECLARE":
                    this.declare(pTokens);
                    break;
                case "SET":
                    this.set(pTokens);
                    break;
                case "SELECT":
                    if (pTokens.Count > 2 && pTokens[1].Kind == TokenKind.Variable && pTokens[2].IsOperator("=")) this.assignSelect(pTokens);
                    else this.mResults.Add(this.query(pTokens));
                    break;
                case "WITH":
                    this.mResults.Add(this.query(pTokens));
                    break;
                default:
                    this.nonQuery(pTokens);
                    break;
            }
        }

        /// <summary>DECLARE @a [AS] TYPE [= expr] [, @b …]</summary>
        private void declare(List<Token> pTokens)
        {
            foreach (var item in TSqlSyntax.SplitTopLevel(pTokens, 1, pTokens.Count))
            {
                int i = item.Key;
                if (i >= item.Value || pTokens[i].Kind != TokenKind.Variable) throw new FormatException("Incorrect DECLARE: " + Tokenizer.ToSql(pTokens));
                string name = pTokens[i++].Text;
                if (i < item.Value && pTokens[i].IsWord("AS")) i++;
                int equals = i;
                while (equals < item.Value && !pTokens[equals].IsOperator("=")) equals++;
                string typeName = Tokenizer.ToSql(pTokens.GetRange(i, equals - i));
                // Table variables and cursors raise NotSupportedException in this stub. SQL Server
                // accepts DECLARE @t TABLE (…) and DECLARE c CURSOR.
                if (typeName.StartsWith("TABLE", StringComparison.OrdinalIgnoreCase) || typeName.StartsWith("CURSOR", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("DECLARE " + name + " " + typeName + " is not supported by the SQL Server stand-in.");
                }
                Variable variable;
                // A repeated DECLARE keeps the variable if its type matches and replaces it
                // otherwise. SQL Server instead rejects a second declaration of the same name in a
                // batch.
                if (!this.mVariables.TryGetValue(name, out variable) || variable.Type != SqlTypes.FromName(typeName))
                {
                    variable = new Variable(name, SqlTypes.FromName(typeName), DBNull.Value);
                    this.mVariables[name] = variable;
                }
                if (equals < item.Value) variable.Assign(this.evaluate(pTokens.GetRange(equals + 1, item.Value - equals - 1)));
            }
        }

        /// <summary>SET @x = expr (also +=, -=, *=, /=); SET options such as NOCOUNT are ignored.</summary>
        private void set(List<Token> pTokens)
        {
            // SET statements without a variable, such as SET NOCOUNT ON, do nothing in this stub.
            // In SQL Server they change session options.
            if (pTokens.Count < 2 || pTokens[1].Kind != TokenKind.Variable) return;
            if (pTokens.Count < 4 || pTokens[2].Kind != TokenKind.Operator) throw new FormatException("Incorrect SET: " + Tokenizer.ToSql(pTokens));
            var variable = this.getVariable(pTokens[1].Text);
            var expression = pTokens.GetRange(3, pTokens.Count - 3);
            string op = pTokens[2].Text;
            if (op.Length == 2 && op[1] == '=')
            {
                expression.Insert(0, new Token(TokenKind.OpenParen, "("));
                expression.Add(new Token(TokenKind.CloseParen, ")"));
                expression.InsertRange(0, new[] { pTokens[1], new Token(TokenKind.Operator, op.Substring(0, 1)) });
            }
            else if (op != "=")
            {
                throw new FormatException("Incorrect SET: " + Tokenizer.ToSql(pTokens));
            }
            variable.Assign(this.evaluate(expression));
        }

        /// <summary>SELECT @a = expr, @b = expr FROM …: the variables take the values of the last row, if any.</summary>
        private void assignSelect(List<Token> pTokens)
        {
            int listStart = TSqlSyntax.SelectListStart(pTokens, 0, pTokens.Count);
            int listEnd = TSqlSyntax.SelectListEnd(pTokens, listStart, pTokens.Count);
            var targets = new List<Variable>();
            var select = pTokens.GetRange(0, listStart);
            foreach (var item in TSqlSyntax.SplitTopLevel(pTokens, listStart, listEnd))
            {
                if (item.Value - item.Key < 3 || pTokens[item.Key].Kind != TokenKind.Variable || !pTokens[item.Key + 1].IsOperator("="))
                {
                    throw new FormatException("A SELECT that assigns a value to a variable cannot also return data.");
                }
                targets.Add(this.getVariable(pTokens[item.Key].Text));
                if (select.Count > listStart) select.Add(new Token(TokenKind.Comma, ","));
                select.AddRange(pTokens.GetRange(item.Key + 2, item.Value - item.Key - 2));
            }
            select.AddRange(pTokens.GetRange(listEnd, pTokens.Count - listEnd));
            var table = this.query(select);
            if (table.Rows.Count == 0) return;
            var last = table.Rows[table.Rows.Count - 1];
            for (int i = 0; i < targets.Count; i++) targets[i].Assign(last[i]);
        }

        private bool condition(List<Token> pCondition)
        {
            var expression = Tokenizer.Tokenize("CASE WHEN");
            expression.AddRange(pCondition);
            expression.AddRange(Tokenizer.Tokenize(" THEN 1 ELSE 0 END"));
            var value = this.evaluate(expression);
            return !(value is DBNull) && Convert.ToInt64(value) != 0;
        }

        /// <summary>The value of an expression, evaluated as SELECT expr with the current variables.</summary>
        private object evaluate(List<Token> pExpression)
        {
            var select = TSqlSyntax.Words("SELECT");
            select.AddRange(pExpression);
            using (var command = this.prepare(select))
            using (var reader = command.ExecuteReader())
            {
                return reader.Read() ? SqlValues.ReadRaw(reader, 0) : DBNull.Value;
            }
        }

        private DataTable query(List<Token> pTokens)
        {
            List<SqlType> types = null;
            int select = TSqlSyntax.FindTopLevelWord(pTokens, 0, pTokens.Count, "SELECT");
            if (select >= 0) types = this.mContext.Types.SelectListTypes(pTokens, select, pTokens.Count, new SqlScope(this.mSchema, null));
            using (var command = this.prepare(pTokens))
            using (var reader = command.ExecuteReader())
            {
                return SqlValues.ReadTable(reader, types);
            }
        }

        private void nonQuery(List<Token> pTokens)
        {
            string first = pTokens[0].Upper;
            int rows;
            using (var command = this.prepare(pTokens))
            {
                rows = command.ExecuteNonQuery();
            }
            if (first == "INSERT" || first == "UPDATE" || first == "DELETE") this.mRowsAffected = Math.Max(this.mRowsAffected, 0) + Math.Max(rows, 0);
            if (first == "CREATE" || first == "DROP" || first == "ALTER") this.mSchema.Invalidate();
        }

        /// <summary>A SQLite command for the rewritten statement, with every variable it names bound.</summary>
        private SqliteCommand prepare(List<Token> pTokens)
        {
            var tokens = this.mRewriter.Rewrite(pTokens, this.mContext);
            var parameters = new List<SqliteParameter>();
            var bound = new HashSet<string>();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Kind != TokenKind.Variable) continue;
                var variable = this.getVariable(tokens[i].Text);
                string name = tokens[i].Text.ToLowerInvariant();
                tokens[i] = new Token(TokenKind.Variable, name, tokens[i].SpaceBefore);
                if (bound.Add(name)) parameters.Add(new SqliteParameter(name, SqlValues.ToSqlite(variable.Value)));
            }
            var command = this.mConnection.CreateCommand();
            foreach (var parameter in parameters) command.Parameters.Add(parameter);
            command.CommandText = Tokenizer.ToSql(tokens);
            return command;
        }

        private Variable getVariable(string pName)
        {
            Variable returnValue;
            if (!this.mVariables.TryGetValue(pName, out returnValue)) throw new InvalidOperationException("Must declare the scalar variable \"" + pName + "\".");
            return returnValue;
        }

        private SqlType variableType(string pName)
        {
            Variable variable;
            return this.mVariables.TryGetValue(pName, out variable) ? variable.Type : SqlType.Unknown;
        }
    }
}
