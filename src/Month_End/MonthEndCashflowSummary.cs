/*
 * Builds a cashflow summary sheet for one month end and converts it into a Report. The month end's
 * date is fetched first, because it separates ordinary payments from future dated deposits. A
 * single query then returns three totals, which are written on fixed rows, and a spreadsheet
 * formula adds two of them into a bank total. Database errors surface as a wrapped exception
 * rather than a partial report.
 */
namespace TorteBex.Month_End
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Windows.Forms;

    using GarletorUtils;
    using GarletorUtils.Structs;

    using Utils = SBase.Utils;

    public class MonthEndCashflowSummary
    {
        /// <summary>
        /// Row cursor. The layout below needs it to start at 1, because the bank total formula
        /// points at fixed rows.
        /// </summary>
        private int mRow = 1;

        #region Public Methods

        private ClosedXML mExcelView;

        /// <summary>
        /// Both report dates passed to the converter are the current time, not the month end date.
        /// </summary>
        public Report GetMonthEndCashflowSummaryReport(int pMonthEndID)
        {
            this.mExcelView = new ClosedXML("Cashflow Summary");
            List<string> aReportNotes = new List<string>
            {
                "This report generates a summary of the cashflow for the user selected month end.",
                "Total payments received, future dated deposits received, refunds paid and the total as reflected in the bank can be viewed on the report."
            };
            DateTime aMonthEndDate = getMonthEndDate(pMonthEndID);

            mExcelView.setColWidth(1, 60);
            mExcelView.setColWidth(2, 15);
            mExcelView.setColWidth(3, 55);

            // Payments summary
            string aSQL =
                "SELECT" +
                    " (SELECT SUM(Amount) FROM SdTransactions (NOLOCK) WHERE MonthEndID= " + pMonthEndID + " AND PaymentTypeID IS NOT NULL)," +
                    " (SELECT SUM(Amount) FROM SdTransactions (NOLOCK) WHERE MonthEndID= " + pMonthEndID + " AND DateEffective>@MonthEndDate AND ReservationID IS NOT NULL AND PaymentTypeID IS NOT NULL)," +
                    " (SELECT SUM(Amount) FROM SdTransactions (NOLOCK) WHERE MonthEndID= " + pMonthEndID + " AND ExpenseTypeID IS NOT NULL AND ExpenseTypeID IN (SELECT GarletorExpenseTypes.ExpenseTypeID FROM GarletorExpenseTypes (NOLOCK) WHERE GarletorExpenseTypes.IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND GarletorExpenseTypes.ShowRefund=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "))";
            try
            {
                var aDBParams = new List<DBParam>();
                // The month end date is sent as a parameter. If the month end is not found,
                // getMonthEndDate falls back to now, so future deposits become those dated after
                // the current moment.
                aDBParams.Add(new DBParam { Name = "@MonthEndDate", DBType = DbType.DateTime, Value = aMonthEndDate });
                DataTable aTbl = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(aSQL, aDBParams));
                if (aTbl.Rows.Count > 0)
                {
                    // Payments are written on row 3, deposits on row 5 and refunds on row 7, each
                    // followed by a blank row. The bank total ends up on row 9.
                    mExcelView.setCellValue(mRow, 1, "Bank statement position");
                    mExcelView.setRowFontBold(mRow);
                    mRow++;
                    mRow++;

                    mExcelView.setCellValue(mRow, 1, "Total payments received");
                    mExcelView.setCellValue(mRow, 2, Utils.SQLObjectGetDecimal(aTbl.Rows[0].ItemArray[0]));
                    mExcelView.setCellFormat(mRow, 2, mExcelView.getCurrencyFormat());
                    mRow++;

                    mRow++;

                    mExcelView.setCellValue(mRow, 1, "Future dated deposits received");
                    mExcelView.setCellValue(mRow, 2, Utils.SQLObjectGetDecimal(aTbl.Rows[0].ItemArray[1]));
                    mExcelView.setCellFormat(mRow, 2, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, 3, "(deposits received that must be allocated to suspense account)");
                    mRow++;

                    mRow++;

                    mExcelView.setCellValue(mRow, 1, "Refunds paid");
                    mExcelView.setCellValue(mRow, 2, Utils.SQLObjectGetDecimal(aTbl.Rows[0].ItemArray[2]));
                    mExcelView.setCellFormat(mRow, 2, mExcelView.getCurrencyFormat());
                    mRow++;

                    mRow++;
                    mExcelView.setCellValue(mRow, 1, "Total as reflected in the bank (Total payments received + Refunds paid)");
                    mExcelView.setRowFontBold(mRow);
                    // The formula names cells 3,2 and 7,2, which are the payments and refunds
                    // amounts written above. Inserting a row earlier in the sheet means updating
                    // these coordinates. Future dated deposits are not included in this total.
                    mExcelView.setCellFormula1(mRow, 2, "=("
                        + mExcelView.getCellName(3, 2)
                        + "+"
                        + mExcelView.getCellName(7, 2)
                        + ")");
                    mExcelView.setCellFormat(mRow, 2, mExcelView.getCurrencyFormat());
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load the data", ex);
            }
            return ReportConverter.Converter.ConvertFromExcel(
                this.mExcelView,
                "Cashflow Summary",
                aReportNotes,
                DateTime.Now,
                DateTime.Now);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns DateTime.Now when no row matches, and the last row's date when several do.
        /// Failures are rethrown wrapped, with the original as the inner exception.
        /// </summary>
        private DateTime getMonthEndDate(int pMonthEndID)
        {
            DateTime aDate = DateTime.Now;

            try
            {
                // Get month end date
                string aSQL = "SELECT MonthEndDate FROM GarletorMonthEnds (NOLOCK) WHERE MonthEndID=" + pMonthEndID.ToString();
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(aSQL)).Rows)
                {
                    aDate = Utils.SQLObjectGetDateTime(aRow[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get Month End Date", ex);
            }
            return aDate;
        }
        #endregion
    }
}
