using System;
using System.Data;
using System.IO;
using System.Linq;
using SqlServer;
using TorteBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorteBex.Tests
{
    /// <summary>
    /// A fresh database made from db/schema.sql through the SQL Server stand-in, with the rows a test puts in,
    /// and the reports run on it through ReportRunner as the host runs them.
    /// </summary>
    public class TestDatabase
    {
        public readonly string mFile;

        public TestDatabase(params string[] pInserts)
        {
            // A fresh file per instance keeps each test's rows apart.
            mFile = Path.Combine(Path.GetTempPath(), "tortebex-" + Guid.NewGuid().ToString("N") + ".db");
            using (IDbConnection lConnection = new SqlServerConnection(mFile))
            {
                execute(lConnection, File.ReadAllText(Path.Combine(RepositoryRoot, "db", "schema.sql")));
                // The seed's first statement updates this venue, so the venue must exist before
                // any inserts. Its 'R' prefixes every amount in the reports.
                execute(lConnection, "INSERT INTO SdVenues (VenueID, Name, CurrencySymbol) VALUES (1, 'Lakeside Lodge', 'R')");
                foreach (string lInsert in pInserts)
                {
                    // Each script goes as one command, so the seed's many statements run together.
                    execute(lConnection, lInsert);
                }
            }
        }

        public static string RepositoryRoot
        {
            get
            {
                DirectoryInfo lDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries' folder until it finds one that holds
                // db/schema.sql.
                while (!File.Exists(Path.Combine(lDir.FullName, "db", "schema.sql")))
                {
                    lDir = lDir.Parent;
                }
                return lDir.FullName;
            }
        }

        /// <summary>
        /// Runs ReportRunner's arguments after the database file: class, method, arguments; from the repository root,
        /// as the README runs it, so that stored procedures are found in db/procedures.
        /// </summary>
        public Report Run(params string[] pArgs)
        {
            // The current directory is process-wide. The assembly's DisableTestParallelization
            // stops tests from changing it under each other.
            Directory.SetCurrentDirectory(RepositoryRoot);
            return (Report)ReportRunner.Program.Run(new[] { mFile }.Concat(pArgs).ToArray());
        }

        public static string[] Cells(Report.Row pRow)
        {
            return pRow.Cells.Select(c => c.Text).ToArray();
        }

        private static void execute(IDbConnection pConnection, string pSQL)
        {
            using (IDbCommand lCommand = pConnection.CreateCommand())
            {
                lCommand.CommandText = pSQL;
                lCommand.ExecuteNonQuery();
            }
        }
    }
}
