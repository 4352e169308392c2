using System.Data;

namespace DatabaseHandlers
{
    /// <summary>
    /// Holds the database connection that the host opens at login.
    /// </summary>
    public static class DatabaseHandler
    {
        public static IDbConnection Connection { get; set; }

        public static string SQLBoolean(bool pValue)
        {
            return pValue ? "1" : "0";
        }
    }
}
