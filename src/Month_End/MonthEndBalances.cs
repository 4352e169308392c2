/*
 * Builds a spreadsheet of balances over an inclusive range of month ends and converts it into a
 * Report. GetMonthEndBalanceReport maps the two chosen dates to month end IDs. generateReport then
 * fills the shared ClosedXML sheet through the mRow cursor: an opening balance, a header, a
 * casual-sales row, a row for each reservation without an account, a row for each account, and a
 * totals row. The closing balance and debtors position are written last, into rows kept free near
 * the top. Category filters come from GarletorPastelExport, so category membership matches that
 * export.
 */
namespace TorteBex.Month_End
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Windows.Forms;

    using SBase;
    using GarletorUtils;
    using GarletorUtils.Structs;

    using Utils = SBase.Utils;

    public class MonthEndBalances
    {
        /// <summary>
        /// Next sheet row to write. It starts at 1 and only moves forward. generateReport needs it
        /// to be 1 on entry, because it later fills rows 2 and 3 by fixed number.
        /// </summary>
        private int mRow = 1;

        #region Public Methods

        /// <summary>
        /// Sheet that the report methods write into. A new one is created on each
        /// GetMonthEndBalanceReport call.
        /// </summary>
        private ClosedXML mExcelView;
        private DateTime mStartDate;
        private DateTime mEndDate;

        /// <summary>
        /// Each date only selects a month: it is mapped to the month end stored at the last second
        /// of that month. The dates themselves go to the converter unchanged as the report period.
        /// </summary>
        public Report GetMonthEndBalanceReport(DateTime pStartDate, DateTime pEndDate)
        {
            this.mExcelView = new ClosedXML("Month End Balance");
            mStartDate = pStartDate;
            mEndDate = pEndDate;
            int aStartMonthEndID = -1;
            int aEndMonthEndID = -1;
            // These notes travel with the report through the converter. They are text only and
            // drive no calculation.
            List<string> aReportNotes = new List<string>
            {
                "This report produces an outstanding balance per company account between the “from” and “to” months selected (both months inclusive).",
                "This is done by adding all transactions (i.e. sales, expenses, levies and payments) for all reservations and any other transactions for each company together.",
                "For guest accounts each one is displayed separately.Only transactions that have accrued on a month-end will be taken into account.",
                "The opening balance displayed in this report is the “From” month opening balance as displayed on your month-end screen.",
                "The Closing Balance is the Opening balance less that total of all transactions for the period selected.The debtors position is the difference between your opening and closing balance for the period selected."
            };

            // Get Month End IDs
            aStartMonthEndID = getMonthEndID(pStartDate);
            // An unmatched date gives -1. When neither date matches, both IDs are -1, the
            // comparison below is false and generateReport still runs, with an opening balance of
            // 0 and transaction filters on MonthEndID -1.
            aEndMonthEndID = getMonthEndID(pEndDate);

            // When the end month end is earlier than the start, generateReport is skipped, so the
            // returned report carries the notes and nothing written to the sheet.
            if (aEndMonthEndID < aStartMonthEndID)
            {
                ReportConverter.Converter.ConvertFromExcel(this.mExcelView, "Month End Balance", aReportNotes, mStartDate, mEndDate);
            }
            else
            {
                // Generate report
                generateReport(aStartMonthEndID, aEndMonthEndID);
            }

            // The converter receives the sheet and the caller's original dates, not the month end
            // dates those dates were matched to.
            return ReportConverter.Converter.ConvertFromExcel(
                this.mExcelView,
                "Month End Balance",
                aReportNotes,
                mStartDate,
                mEndDate);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Normalises any day to 23:59:59 on the last day of its month and looks for a month end
        /// stored with exactly that date. For example, the 15th of a 30-day month becomes day 30 at
        /// 23:59:59. Returns -1 when nothing matches, and the last ID read when several rows do.
        /// </summary>
        private int getMonthEndID(DateTime pMonthEndDate)
        {
            int aMonthEndID = -1;

            try
            {
                // Default day to 1st of month
                DateTime aDate = new DateTime(pMonthEndDate.Year, pMonthEndDate.Month, 1);
                // Set to last day of month
                aDate = aDate.AddMonths(1);
                // Going to the first of the next month and back one second lands on the month's
                // final second, whatever the month's length or whether it is a leap year.
                aDate = aDate.AddSeconds(-1);

                string aSQL = "SELECT MonthEndID FROM GarletorMonthEnds WHERE MonthEndDate=@testDate";
                var aDBParams = new List<DBParam>();
                aDBParams.Add(new DBParam { Name = "@testDate", DBType = DbType.DateTime, Value = aDate });
                // The date is passed as a DateTime parameter, so the match must be exact to the
                // second.
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(aSQL, aDBParams)).Rows)
                {
                    aMonthEndID = Utils.SQLObjectGetId(aRow[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get Month End ID", ex);
            }
            return aMonthEndID;
        }

        /// <summary>
        /// IDs of zero or below, including the -1 from an unmatched date, return 0 without running
        /// a query. A missing row also gives 0, and only the first row is read.
        /// </summary>
        private decimal getOpeningBalance(int pMonthEndID)
        {
            decimal aOpenBalance = 0;

            try
            {
                if (pMonthEndID <= 0)
                {
                    return aOpenBalance;
                }
                // Get opening balance
                string aSQL = "SELECT OpenBalance FROM GarletorMonthEnds (NOLOCK) WHERE MonthEndID=" + pMonthEndID.ToString();
                DataTable aTbl = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(aSQL));
                if (aTbl.Rows.Count > 0)
                {
                    aOpenBalance = Utils.SQLObjectGetDecimal(aTbl.Rows[0].ItemArray[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get opening balance", ex);
            }
            return aOpenBalance;
        }

        /// <summary>
        /// Writes the sheet in a fixed order: opening balance on row 1, header, data rows, totals,
        /// and finally the closing balance and debtors lines on rows 2 and 3. All sums are limited
        /// to month ends pMonthEndID through pMonthEndToID inclusive.
        /// </summary>
        private void generateReport(int pMonthEndID, int pMonthEndToID)
        {
            decimal aOrigOpenBalance = 0;

            aOrigOpenBalance = getOpeningBalance(pMonthEndID);
            mExcelView.setRowFontBold(mRow);
            // Row 1 is written and mRow moves to 2. The three increments below leave rows 2 to 4
            // free, so the header lands on row 5. Each loop increments before writing, so the
            // first data row is row 6.
            mExcelView.setCellValue(mRow++, 1, "Opening Balance     " + aOrigOpenBalance.ToString("0.00"));
            mRow++;
            mRow++;
            mRow++;

            // Set column widths
            mExcelView.setColWidth(1, 20);
            mExcelView.setColWidth(2, 12);
            mExcelView.setColWidth(3, 20);
            mExcelView.setColWidth(4, 12);
            mExcelView.setColWidth(5, 12);
            mExcelView.setColWidth(6, 15);
            mExcelView.setColWidth(7, 15);
            mExcelView.setColWidth(8, 15);
            mExcelView.setColWidth(9, 15);
            mExcelView.setColWidth(10, 15);
            mExcelView.setColWidth(11, 15);
            mExcelView.setColWidth(12, 15);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowHeight(mRow, 24);
            mExcelView.setRowWrapText(mRow);
            // Columns 1 to 6 hold identifying text and are left aligned. Columns 7 to 12 hold
            // amounts and are right aligned.
            mExcelView.setColAlignment(1, HorizontalAlignment.Left);
            mExcelView.setColAlignment(2, HorizontalAlignment.Left);
            mExcelView.setColAlignment(3, HorizontalAlignment.Left);
            mExcelView.setColAlignment(4, HorizontalAlignment.Left);
            mExcelView.setColAlignment(5, HorizontalAlignment.Left);
            mExcelView.setColAlignment(6, HorizontalAlignment.Left);
            mExcelView.setColAlignment(7, HorizontalAlignment.Right);
            mExcelView.setColAlignment(8, HorizontalAlignment.Right);
            mExcelView.setColAlignment(9, HorizontalAlignment.Right);
            mExcelView.setColAlignment(10, HorizontalAlignment.Right);
            mExcelView.setColAlignment(11, HorizontalAlignment.Right);
            mExcelView.setColAlignment(12, HorizontalAlignment.Right);

            mExcelView.setCellValue(mRow, 1, "Company");
            mExcelView.setCellValue(mRow, 2, "Folio");
            mExcelView.setCellValue(mRow, 3, "Guest");
            mExcelView.setCellValue(mRow, 4, "Arrival Date");
            mExcelView.setCellValue(mRow, 5, "Departure Date");
            mExcelView.setCellValue(mRow, 6, "Group");
            mExcelView.setCellValue(mRow, 7, "Charges (Sales)");
            mExcelView.setCellValue(mRow, 8, "Levies");
            mExcelView.setCellValue(mRow, 9, "Expenses (COS)");
            mExcelView.setCellValue(mRow, 10, "Payments (Receipts)");
            mExcelView.setCellValue(mRow, 11, "Reversals");
            mExcelView.setCellValue(mRow, 12, "Balance");
            // Formats are set per column, so every data row and the totals row pick them up.
            // Columns 4 and 5 get a day/month/year format and columns 7 to 12 the sheet's currency
            // format.
            mExcelView.setColFormat(4, "dd/MM/yyyy");
            mExcelView.setColFormat(5, "dd/MM/yyyy");
            mExcelView.setColFormat(7, mExcelView.getCurrencyFormat());
            mExcelView.setColFormat(8, mExcelView.getCurrencyFormat());
            mExcelView.setColFormat(9, mExcelView.getCurrencyFormat());
            mExcelView.setColFormat(10, mExcelView.getCurrencyFormat());
            mExcelView.setColFormat(11, mExcelView.getCurrencyFormat());
            mExcelView.setColFormat(12, mExcelView.getCurrencyFormat());

            int aResID;
            string aGuestName;
            string aGroup;
            DateTime aArrivalDate;
            DateTime aDepartDate;
            decimal aCharges;
            decimal aLevies;
            decimal aExpenses;
            decimal aPayments;
            decimal aReversals;
            decimal aTotal;
            // Running totals across all three loops. They feed the totals row and the closing
            // balance.
            decimal aTotalTotal = 0;
            decimal aTotalCharges = 0;
            decimal aTotalLevies = 0;
            decimal aTotalExpenses = 0;
            decimal aTotalPayments = 0;
            decimal aTotalReversals = 0;

            try
            {
                // Casual sales are transactions with neither an account nor a reservation. Both
                // grouping columns are always NULL here, so this yields at most one row, or none
                // when no such transactions exist. Each category sum is a subquery whose WHERE
                // clause comes from GarletorPastelExport, with the table name swapped for the
                // subquery alias and then narrowed to the same unlinked transactions. The
                // reversals clause replaces only the dotted qualifier, and its sum is negated. The
                // last column sums every transaction in the range, whatever its category.
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(
                    " SELECT " +
                        "(SELECT TOP 1 SUM(tc.Amount) FROM SdTransactions tc (NOLOCK) " + GarletorPastelExport.GetChargesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "tc") + " AND tc.AccountID IS NULL AND tc.ReservationID IS NULL)," +
                        "(SELECT TOP 1 SUM(l.Amount) FROM SdTransactions l (NOLOCK) " + GarletorPastelExport.GetLeviesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "l") + " AND l.AccountID IS NULL AND l.ReservationID IS NULL)," +
                        "(SELECT TOP 1 SUM(e.Amount) FROM SdTransactions e (NOLOCK) " + GarletorPastelExport.GetExpensesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "e") + " AND e.AccountID IS NULL AND e.ReservationID IS NULL)," +
                        "(SELECT TOP 1 SUM(p.Amount) FROM SdTransactions p (NOLOCK) " + GarletorPastelExport.GetPaymentsSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "p") + " AND p.AccountID IS NULL AND p.ReservationID IS NULL)," +
                        "(SELECT TOP 1 (SUM(r.Amount) * -1) FROM SdTransactions r (NOLOCK) " + GarletorPastelExport.GetReversalsSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions.", "r.") + " AND r.AccountID IS NULL AND r.ReservationID IS NULL)," +
                        "SUM(t.Amount) " +
                    "FROM SdTransactions t (NOLOCK) " +
                    "WHERE  t.AccountID IS NULL AND t.ReservationID IS NULL AND t.MonthEndID>=" + pMonthEndID + " AND t.MonthEndID<=" + pMonthEndToID + " " +
                    " GROUP BY t.AccountID,t.ReservationID")).Rows)
                {
                    aCharges = Utils.SQLObjectGetDecimal(aRow[0]);
                    aLevies = Utils.SQLObjectGetDecimal(aRow[1]);
                    aExpenses = Utils.SQLObjectGetDecimal(aRow[2]);
                    aPayments = Utils.SQLObjectGetDecimal(aRow[3]);
                    aReversals = Utils.SQLObjectGetDecimal(aRow[4]);
                    aTotal = Utils.SQLObjectGetDecimal(aRow[5]);

                    mRow++;
                    mExcelView.setCellValue(mRow, 1, "<Guest>");
                    mExcelView.setCellValue(mRow, 3, "Casual Sales");
                    // Amounts are written as decimals so the column's currency format applies.
                    mExcelView.setCellValue(mRow, 7, aCharges);
                    mExcelView.setCellValue(mRow, 8, aLevies);
                    mExcelView.setCellValue(mRow, 9, aExpenses);
                    mExcelView.setCellValue(mRow, 10, aPayments);
                    mExcelView.setCellValue(mRow, 11, aReversals);
                    mExcelView.setCellValue(mRow, 12, aTotal);
                    // aTotalTotal adds the five category values, not the row's SUM(t.Amount) in
                    // column 12. Transactions outside the five categories therefore count toward a
                    // row's Balance but not toward the totals row or the closing balance.
                    aTotalTotal += aCharges + aLevies + aExpenses + aPayments + aReversals;
                    aTotalCharges += aCharges;
                    aTotalLevies += aLevies;
                    aTotalExpenses += aExpenses;
                    aTotalPayments += aPayments;
                    aTotalReversals += aReversals;
                }

                // One row for each reservation whose transactions carry no account, ordered by
                // reservation ID. Guest name, group and stay dates are read from the reservation
                // and its contact, with the contacts table name resolved through GarletorCache.
                // Category sums are narrowed to that reservation's transactions that have no
                // account.
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(
                    " SELECT " +
                        "t.ReservationID," +
                        "(SELECT TOP 1 (g.Firstname + ' ' + g.Lastname) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " g (NOLOCK) WHERE g.Contactid=(SELECT TOP 1 Contactid FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID))," +
                        "(SELECT TOP 1 Groupname FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 DateArrival FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 DateDepart FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 SUM(tc.Amount) FROM SdTransactions tc (NOLOCK) " + GarletorPastelExport.GetChargesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "tc") + " AND tc.AccountID IS NULL AND tc.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 SUM(l.Amount) FROM SdTransactions l (NOLOCK) " + GarletorPastelExport.GetLeviesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "l") + " AND l.AccountID IS NULL AND l.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 SUM(e.Amount) FROM SdTransactions e (NOLOCK) " + GarletorPastelExport.GetExpensesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "e") + " AND e.AccountID IS NULL AND e.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 SUM(p.Amount) FROM SdTransactions p (NOLOCK) " + GarletorPastelExport.GetPaymentsSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "p") + " AND p.AccountID IS NULL AND p.ReservationID=t.ReservationID)," +
                        "(SELECT TOP 1 (SUM(r.Amount) * -1) FROM SdTransactions r (NOLOCK) " + GarletorPastelExport.GetReversalsSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions.", "r.") + " AND r.AccountID IS NULL AND r.ReservationID=t.ReservationID)," +
                        "SUM(t.Amount) " +
                    "FROM SdTransactions t (NOLOCK) " +
                    "WHERE  t.AccountID IS NULL AND t.ReservationID IS NOT NULL AND t.MonthEndID>=" + pMonthEndID + " AND t.MonthEndID<=" + pMonthEndToID + " " +
                    " GROUP BY t.ReservationID ORDER BY t.ReservationID")).Rows)
                {
                    aResID = Utils.SQLObjectGetId(aRow[0]);
                    aGuestName = Utils.SQLObjectGetString(aRow[1]);
                    aGroup = Utils.SQLObjectGetString(aRow[2]);
                    aArrivalDate = Utils.SQLObjectGetDateTime(aRow[3]);
                    aDepartDate = Utils.SQLObjectGetDateTime(aRow[4]);
                    aCharges = Utils.SQLObjectGetDecimal(aRow[5]);
                    aLevies = Utils.SQLObjectGetDecimal(aRow[6]);
                    aExpenses = Utils.SQLObjectGetDecimal(aRow[7]);
                    aPayments = Utils.SQLObjectGetDecimal(aRow[8]);
                    aReversals = Utils.SQLObjectGetDecimal(aRow[9]);
                    aTotal = Utils.SQLObjectGetDecimal(aRow[10]);

                    mRow++;
                    mExcelView.setCellValue(mRow, 1, "<Guest>");
                    mExcelView.setCellValue(mRow, 2, aResID.ToString());
                    mExcelView.setCellValue(mRow, 3, aGuestName);
                    mExcelView.setCellValue(mRow, 4, aArrivalDate.ToString());
                    mExcelView.setCellValue(mRow, 5, aDepartDate.ToString());
                    mExcelView.setCellValue(mRow, 6, aGroup);
                    mExcelView.setCellValue(mRow, 7, aCharges);
                    mExcelView.setCellValue(mRow, 8, aLevies);
                    mExcelView.setCellValue(mRow, 9, aExpenses);
                    mExcelView.setCellValue(mRow, 10, aPayments);
                    mExcelView.setCellValue(mRow, 11, aReversals);
                    mExcelView.setCellValue(mRow, 12, aTotal);
                    aTotalTotal += aCharges + aLevies + aExpenses + aPayments + aReversals;
                    aTotalCharges += aCharges;
                    aTotalLevies += aLevies;
                    aTotalExpenses += aExpenses;
                    aTotalPayments += aPayments;
                    aTotalReversals += aReversals;
                }
                string aAccountName;
                // One row for each account, ordered by account ID, with the name taken from the
                // shared accounts table. Unlike the loops above, these sums include transactions
                // both with and without a reservation, so a reservation's transactions that carry
                // an account appear only here.
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(
                    " SELECT " +
                        "t.AccountID," +
                        "(SELECT TOP 1 a.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " a (NOLOCK) WHERE a.AccountID=t.AccountID)," +
                        "(SELECT TOP 1 SUM(tc.Amount) FROM SdTransactions tc (NOLOCK) " + GarletorPastelExport.GetChargesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "tc") + " AND tc.AccountID=t.AccountID)," +
                        "(SELECT TOP 1 SUM(l.Amount) FROM SdTransactions l (NOLOCK) " + GarletorPastelExport.GetLeviesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "l") + " AND l.AccountID=t.AccountID)," +
                        "(SELECT TOP 1 SUM(e.Amount) FROM SdTransactions e (NOLOCK) " + GarletorPastelExport.GetExpensesSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "e") + " AND e.AccountID=t.AccountID)," +
                        "(SELECT TOP 1 SUM(p.Amount) FROM SdTransactions p (NOLOCK) " + GarletorPastelExport.GetPaymentsSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions", "p") + " AND p.AccountID=t.AccountID)," +
                        "(SELECT TOP 1 (SUM(r.Amount) * -1) FROM SdTransactions r (NOLOCK) " + GarletorPastelExport.GetReversalsSQLWhere(pMonthEndID, pMonthEndToID).Replace("SdTransactions.", "r.") + " AND r.AccountID=t.AccountID)," +
                        "SUM(t.Amount) " +
                    "FROM SdTransactions t (NOLOCK) " +
                    "WHERE  t.AccountID IS NOT NULL AND t.MonthEndID>=" + pMonthEndID + " AND t.MonthEndID<=" + pMonthEndToID + " " +
                    " GROUP BY t.AccountID ORDER BY t.AccountID")).Rows)
                {
                    // In this loop, aResID holds the account ID.
                    aResID = Utils.SQLObjectGetId(aRow[0]);
                    aAccountName = Utils.SQLObjectGetString(aRow[1]);
                    aCharges = Utils.SQLObjectGetDecimal(aRow[2]);
                    aLevies = Utils.SQLObjectGetDecimal(aRow[3]);
                    aExpenses = Utils.SQLObjectGetDecimal(aRow[4]);
                    aPayments = Utils.SQLObjectGetDecimal(aRow[5]);
                    aReversals = Utils.SQLObjectGetDecimal(aRow[6]);
                    aTotal = Utils.SQLObjectGetDecimal(aRow[7]);

                    mRow++;
                    mExcelView.setCellValue(mRow, 1, aAccountName);
                    mExcelView.setCellValue(mRow, 7, aCharges);
                    mExcelView.setCellValue(mRow, 8, aLevies);
                    mExcelView.setCellValue(mRow, 9, aExpenses);
                    mExcelView.setCellValue(mRow, 10, aPayments);
                    mExcelView.setCellValue(mRow, 11, aReversals);
                    mExcelView.setCellValue(mRow, 12, aTotal);
                    aTotalTotal += aCharges + aLevies + aExpenses + aPayments + aReversals;
                    aTotalCharges += aCharges;
                    aTotalLevies += aLevies;
                    aTotalExpenses += aExpenses;
                    aTotalPayments += aPayments;
                    aTotalReversals += aReversals;
                }
                // The totals row goes directly after the last data row. With no data at all, it
                // lands on row 6.
                mRow++;
                // Totals
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 6, "Total");
                mExcelView.setCellValue(mRow, 7, aTotalCharges);
                mExcelView.setCellValue(mRow, 8, aTotalLevies);
                mExcelView.setCellValue(mRow, 9, aTotalExpenses);
                mExcelView.setCellValue(mRow, 10, aTotalPayments);
                mExcelView.setCellValue(mRow, 11, aTotalReversals);
                mExcelView.setCellValue(mRow, 12, aTotalTotal);
                // For example, an opening balance of 1000.00 plus category totals adding up to
                // 230.00 gives a closing balance of 1230.00, and a debtors position of 230.00. The
                // debtors position always equals aTotalTotal.
                decimal aClosingBalance = aOrigOpenBalance + aTotalTotal;

                // Rows 2 and 3 were left empty at the start because these two values are only
                // known once every row has been summed.
                mExcelView.setRowFontBold(2);
                mExcelView.setCellValue(2, 1, "Closing Balance     " + aClosingBalance.ToString("0.00"));

                mExcelView.setRowFontBold(3);
                mExcelView.setCellValue(3, 1, "Debtors Position     " + (aClosingBalance - aOrigOpenBalance).ToString("0.00"));

                mExcelView.setPageOrientation(true);
            }
            catch (Exception ex)
            {
                // Any failure while querying or writing is rethrown wrapped. It passes through
                // GetMonthEndBalanceReport, so the caller receives no report.
                throw new Exception("Could not load the data", ex);
            }
        }
        #endregion
    }
}
