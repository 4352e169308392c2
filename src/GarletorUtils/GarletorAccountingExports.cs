using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The accounting closes (GarletorAccountingExports): each close exports the transactions up to its close date to the
    /// accounting system; a transaction carries the number of the close that exported it in Pastel_ExportID.
    /// </summary>
    public static class GarletorAccountingExports
    {
        /// <summary>
        /// The date and time up to which close pExportID took the transactions; SqlDateTime.MinValue when there is no such close.
        /// </summary>
        public static DateTime GetClosedAccountingDate(int pExportID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ExportID", DBType = DbType.Int32, Value = pExportID } };
            DataTable lRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT CloseDate FROM GarletorAccountingExports WHERE ExportID = @ExportID", lParams));
            return lRows.Rows.Count == 0 ? SqlDateTime.MinValue.Value : Utils.SQLObjectGetDateTime(lRows.Rows[0][0]);
        }
    }
}
