// Stands in for Microsoft SQL Server so the reports run without one: a connection to one SQLite database file
// (Mono.Data.Sqlite) whose commands take T-SQL and stored procedure names as SQL Server's would.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class SqlServerConnection : IDbConnection
    {
        private string mDatabaseFile;
        private readonly string mProcedureFolder;
        private SqliteConnection mConnection;
        private SqlSchema mSchema;

        /// <summary>Opens the SQLite file; stored procedures are read from pProcedureFolder (default db/procedures of the current directory).</summary>
        public SqlServerConnection(string pDatabaseFile, string pProcedureFolder = null)
        {
            if (string.IsNullOrEmpty(pDatabaseFile)) throw new ArgumentException("A database file is required.", "pDatabaseFile");
            this.mDatabaseFile = pDatabaseFile;
            this.mProcedureFolder = pProcedureFolder ?? Path.Combine("db", "procedures");
            // Opens the SQLite file at once, unlike SqlConnection, whose constructor leaves the
            // connection closed until Open is called.
            this.Open();
        }

        public string ConnectionString
        {
            get { return "Data Source=" + this.mDatabaseFile; }
            set
            {
                if (this.State == ConnectionState.Open) throw new InvalidOperationException("Close the connection before changing its connection string.");
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                object file;
                if (!builder.TryGetValue("Data Source", out file)) throw new ArgumentException("The connection string names no Data Source.");
                this.mDatabaseFile = Convert.ToString(file);
            }
        }

        public int ConnectionTimeout
        {
            // This is always 15 here, while SqlConnection takes it from the Connect Timeout of its
            // connection string, with 15 as the default.
            get { return 15; }
        }

        public string Database
        {
            get { return Path.GetFileNameWithoutExtension(this.mDatabaseFile); }
        }

        public ConnectionState State
        {
            get { return this.mConnection != null && this.mConnection.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed; }
        }

        internal string ProcedureFolder
        {
            get { return this.mProcedureFolder; }
        }

        internal SqliteConnection Sqlite
        {
            get
            {
                if (this.State != ConnectionState.Open) throw new InvalidOperationException("The connection is closed.");
                return this.mConnection;
            }
        }

        internal SqlSchema Schema
        {
            get { return this.mSchema; }
        }

        public void Open()
        {
            if (this.State == ConnectionState.Open) return;
            SqlServerFunctions.Register();
            var builder = new SqliteConnectionStringBuilder { DataSource = this.mDatabaseFile };
            this.mConnection = new SqliteConnection(builder.ConnectionString);
            this.mConnection.Open();
            this.mSchema = new SqlSchema(this.mConnection);
        }

        public void Close()
        {
            if (this.mConnection == null) return;
            this.mConnection.Dispose();
            this.mConnection = null;
            this.mSchema = null;
        }

        public IDbTransaction BeginTransaction()
        {
            return this.Sqlite.BeginTransaction();
        }

        public IDbTransaction BeginTransaction(IsolationLevel pIsolationLevel)
        {
            return this.Sqlite.BeginTransaction(pIsolationLevel);
        }

        public void ChangeDatabase(string pDatabaseName)
        {
            // SqlConnection.ChangeDatabase switches the open connection to the named database,
            // while this one throws on every call.
            throw new NotSupportedException("The SQL Server stand-in holds one database file.");
        }

        public SqlServerCommand CreateCommand()
        {
            return new SqlServerCommand(this);
        }

        IDbCommand IDbConnection.CreateCommand()
        {
            return this.CreateCommand();
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
