/*
 * Finds the date a cash-up was done, reading the consolidated cash-up table or the transactions
 * table depending on the flag. It returns the current time when no row matches, and wraps any
 * failure in a new exception.
 */
using System;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using SBase;
using ClosedXML.Excel;

namespace TorteBex.Cashup
{
    public partial class CashUpNewReport
    {
        ClosedXML mExcel = null;

        public static DateTime getCashUpDate(int pCashUpID, bool consolidated)
        {
            // Stays the current time if the query returns no rows.
            DateTime tReturnValue = DateTime.Now;
            string tSQL = "";

            try
            {
                if (consolidated)
                {
                    tSQL = "SELECT DateCashedUp FROM SxConsCashup WHERE ConsCashUpNumber=" + pCashUpID.ToString();
                }
                else
                {
                    // Several distinct dates can come back here, and only the first row is read.
                    tSQL = "SELECT DISTINCT(DateCashedUp) FROM SdTransactions WHERE CashUpNumber=" + pCashUpID.ToString();
                }
                DataTable tDT = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(tSQL, ""));
                if (tDT.Rows.Count > 0)
                {
                    tReturnValue = SBase.Utils.SQLObjectGetDateTime(tDT.Rows[0].ItemArray[0]);
                }
            }
            catch (Exception err)
            {
                // Keeps the original error as the inner exception.
                throw new Exception("Could not get date", err);
            }
            return tReturnValue;
        }

    }
}
