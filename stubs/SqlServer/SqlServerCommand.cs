// Stands in for Microsoft SQL Server so the reports run without one: a command whose T-SQL (a batch, or a stored
// procedure from the procedure folder) is rewritten into SQLite's dialect and run on the connection's SQLite file.
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlServer
{
    public class SqlServerCommand : IDbCommand
    {
        private SqlServerConnection mConnection;
        private readonly SqlServerParameterCollection mParameters = new SqlServerParameterCollection();

        internal SqlServerCommand(SqlServerConnection pConnection)
        {
            this.mConnection = pConnection;
            this.CommandType = CommandType.Text;
            this.CommandTimeout = 30;
            this.UpdatedRowSource = UpdateRowSource.None;
        }

        public string CommandText { get; set; }

        public int CommandTimeout { get; set; }

        public CommandType CommandType { get; set; }

        public IDbConnection Connection
        {
            get { return this.mConnection; }
            set
            {
                if (value != null && !(value is SqlServerConnection)) throw new ArgumentException("A SqlServerCommand runs on a SqlServerConnection.");
                this.mConnection = (SqlServerConnection)value;
            }
        }

        public IDataParameterCollection Parameters
        {
            get { return this.mParameters; }
        }

        public IDbTransaction Transaction { get; set; }

        public UpdateRowSource UpdatedRowSource { get; set; }

        public IDbDataParameter CreateParameter()
        {
            return new SqlServerParameter();
        }

        public void Cancel()
        {
        }

        public void Prepare()
        {
        }

        /// <summary>Runs the batch; returns the rows that INSERT, UPDATE and DELETE changed (-1 when none ran).</summary>
        public int ExecuteNonQuery()
        {
            return this.run().RowsAffected;
        }

        /// <summary>Runs the batch; a reader over all its result sets, in order.</summary>
        public IDataReader ExecuteReader()
        {
            var results = this.run().Results;
            if (results.Count == 0) results.Add(new DataTable());
            return new DataTableReader(results.ToArray());
        }

        public IDataReader ExecuteReader(CommandBehavior pBehavior)
        {
            return this.ExecuteReader();
        }

        /// <summary>Runs the batch; the first column of the first row of the first result set, or null.</summary>
        public object ExecuteScalar()
        {
            var results = this.run().Results;
            if (results.Count == 0 || results[0].Rows.Count == 0 || results[0].Columns.Count == 0) return null;
            return results[0].Rows[0][0];
        }

        public void Dispose()
        {
        }

        private BatchRunner run()
        {
            if (this.mConnection == null) throw new InvalidOperationException("The command has no connection.");
            if (string.IsNullOrWhiteSpace(this.CommandText)) throw new InvalidOperationException("The command has no command text.");
            var passed = new List<IDataParameter>();
            foreach (IDataParameter parameter in this.mParameters) passed.Add(parameter);

            TSqlStatement batch;
            List<Variable> variables;
            switch (this.CommandType)
            {
                case CommandType.Text:
                    batch = TSqlBatch.Parse(this.CommandText);
                    variables = Variables.FromParameters(passed);
                    break;
                case CommandType.StoredProcedure:
                    var procedure = StoredProcedure.Load(this.mConnection.ProcedureFolder, this.CommandText);
                    batch = procedure.Body;
                    variables = procedure.BindParameters(passed);
                    break;
                default:
                    throw new NotSupportedException("CommandType." + this.CommandType + " is not supported by the SQL Server stand-in.");
            }

            var runner = new BatchRunner(this.mConnection.Sqlite, this.mConnection.Schema, variables);
            runner.Run(batch);
            return runner;
        }
    }
}
