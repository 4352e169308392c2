/*
 * Runs SQL text or a stored procedure on DatabaseHandler.Connection and returns every result set
 * in one DataSet. The three public entry points differ only in command type and whether DBParam
 * entries are bound, and all go through getDataSet. GetDataSetTable then picks the first table,
 * giving null when there is none.
 */
using System.Collections.Generic;
using System.Data;
using DatabaseHandlers;
using GarletorUtils.Structs;

namespace TorteBex
{
    /// <summary>
    /// Runs the reports' SQL on the connection that the host handed to DatabaseHandler.
    /// </summary>
    public static class HelperClass
    {
        public static DataSet GetDataSet1(string pSQL, string pUnused = "")
        {
            return getDataSet(pSQL, CommandType.Text, new List<DBParam>());
        }

        public static DataSet GetDataSet2(string pSQL, List<DBParam> pParams)
        {
            return getDataSet(pSQL, CommandType.Text, pParams);
        }

        public static DataSet GetDataSetStoredProcedure2(string pProcedureName, List<DBParam> pParams)
        {
            return getDataSet(pProcedureName, CommandType.StoredProcedure, pParams);
        }

        public static DataTable GetDataSetTable(DataSet pDataSet)
        {
            if (pDataSet == null || pDataSet.Tables.Count == 0)
            {
                return null;
            }
            return pDataSet.Tables[0];
        }

        private static DataSet getDataSet(string pCommandText, CommandType pCommandType, List<DBParam> pParams)
        {
            DataSet lDataSet = new DataSet();
            // The connection is never opened here, so it must already be open; only the command
            // and reader are disposed.
            using (IDbCommand lCommand = DatabaseHandler.Connection.CreateCommand())
            {
                lCommand.CommandText = pCommandText;
                lCommand.CommandType = pCommandType;
                foreach (DBParam lParam in pParams)
                {
                    // Each DBParam becomes a named parameter, so its Name must match a placeholder
                    // such as @ProductID in the SQL.
                    IDbDataParameter lDbParam = lCommand.CreateParameter();
                    lDbParam.ParameterName = lParam.Name;
                    lDbParam.DbType = lParam.DBType;
                    lDbParam.Value = lParam.Value;
                    lCommand.Parameters.Add(lDbParam);
                }
                using (IDataReader lReader = lCommand.ExecuteReader())
                {
                    // DataTable.Load moves the reader on to the next result set and closes it
                    // after the last, so one table is added per result set: a batch of two SELECTs
                    // gives Tables[0] and Tables[1].
                    while (!lReader.IsClosed)
                    {
                        DataTable lTable = new DataTable();
                        lTable.Load(lReader);
                        lDataSet.Tables.Add(lTable);
                    }
                }
            }
            return lDataSet;
        }
    }
}
