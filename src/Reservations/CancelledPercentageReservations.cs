/*
 * Counts reservations whose stay overlaps the chosen period, split by the IsActive flag, and
 * writes both counts, their total and the inactive share as a one-row spreadsheet report. A single
 * SQL statement with two scalar subqueries returns one row. The header row is laid out first, the
 * counts go into row 2, and the sheet is converted with the given dates. Any exception while
 * querying or converting is rethrown wrapped.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GarletorUtils;
using DatabaseHandlers;
using System.Data;
using TorteBex.ReportConverter;
using GarletorUtils.Structs;
using System.Collections.Generic;

namespace TorteBex.Reservations
{
    public class CancelledPercentageReservations
    {
        /// <summary>
        /// Sheet being built; it is recreated on each call.
        /// </summary>
        private ClosedXML mExcelView;
        private int mCol, mRow;

        public Report CancelledPercentageReservationsReport(DateTime pStartDate, DateTime pEndDate)
        {
            string mTitle;
            List<string> mNote = new List<string>();

            mTitle = "Cancelled Reservations";
            mNote.Add("This report generates a list of all cancelled reservations where the reservation cancelation date falls between the user specified time period.");
            mNote.Add("Start & End dates are inclusive.");
            mNote.Add("All the reservations details are included in the report, such as guests name, pax, guest balance, reason for cancellation, arrival/departure dates and date reservation was cancelled on.");

            mExcelView = new ClosedXML("Cancelled Reservations");
            mCol = 1;
            mRow = 1;

            mExcelView.setColAlignment(1, HorizontalAlignment.Left);
            mExcelView.setColAlignment(2, HorizontalAlignment.Left);
            mExcelView.setColAlignment(3, HorizontalAlignment.Left);
            mExcelView.setColAlignment(4, HorizontalAlignment.Left);

            mExcelView.setColWidth(1, 15);
            mExcelView.setColWidth(2, 15);
            mExcelView.setColWidth(3, 20);
            mExcelView.setColWidth(4, 15);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, 1, "Active");
            mExcelView.setCellValue(mRow, 2, "Cancelled");
            mExcelView.setCellValue(mRow, 3, "Total Reservations");
            // mRow++ moves the cursor to row 2 after the last header, where the single data row
            // goes.
            mExcelView.setCellValue(mRow++, 4, "% Cancelled");

            // A reservation overlaps the period when it departs after the start and arrives on or
            // before the end date. So a stay departing on the start date is left out, while one
            // arriving on the end date counts; IsActive true or false splits the two counts.
            string mSelectCmd = "SELECT (SELECT COUNT(*) from SdReservations where DateDepart>@StartDate AND DateArrival<=@EndDate and IsActive=" + DatabaseHandler.SQLBoolean(true) +
                "),(SELECT COUNT(*) from SdReservations where DateDepart>@StartDate AND DateArrival<=@EndDate and IsActive=" + DatabaseHandler.SQLBoolean(false) + ")";

            try
            {
                List<DBParam> lParams = new List<DBParam>();
                DBParam lVariable;
                int lActiveCount, lCancelledCount;

                // The dates go in as parameters rather than concatenated text.
                lVariable = new DBParam();
                lVariable.Name = "@StartDate";
                lVariable.DBType = DbType.DateTime;
                lVariable.Value = pStartDate;
                lParams.Add(lVariable);

                lVariable = new DBParam();
                lVariable.Name = "@EndDate";
                lVariable.DBType = DbType.DateTime;
                lVariable.Value = pEndDate;
                lParams.Add(lVariable);

                DataRow lDataRow;
                DataTable lDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(mSelectCmd, lParams));
                foreach (DataRow lDataRow1 in lDataTable.Rows)
                {
                    lDataRow = lDataRow1;
                    lActiveCount = System.Convert.ToInt32(lDataRow[0]);
                    lCancelledCount = System.Convert.ToInt32(lDataRow[1]);

                    mExcelView.setCellValue(mRow, 1, lActiveCount);
                    mExcelView.setCellValue(mRow, 2, lCancelledCount);
                    mExcelView.setCellValue(mRow, 3, lActiveCount + lCancelledCount);
                    // The divisor falls back to 1 when both counts are 0, giving "0.0" instead of
                    // a division error; for example, 3 active and 1 cancelled give 1 / 4 * 100 =
                    // "25.0". The value is written as formatted text, not as a number.
                    mExcelView.setCellValue(mRow, 4, ((decimal)lCancelledCount / (decimal)(lActiveCount + lCancelledCount > 0 ? lActiveCount + lCancelledCount : 1) * 100).ToString("0.0"));
                }

                return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, mTitle, mNote, pStartDate, pEndDate);
            }
            catch (System.Exception ex)
            {
                // Any failure is wrapped with a fixed message, keeping the cause as the inner
                // exception.
                throw new System.Exception("Could not load all the Reservations", ex);
            }
        }
    }
}
