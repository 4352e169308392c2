/*
 * Builds a month-end debtor movement spreadsheet and turns it into a Report.
 * GetMonthEndMovementReport reads the month-end date and opening balance from GarletorMonthEnds.
 * It writes the opening balance and a formatted header into a ClosedXML sheet, then calls
 * getDebtorsMovement to add one row per reservation and account pair plus totals. The sheet and
 * the row counter mRow are fields shared by these methods, so the header must be written before
 * the movement rows. getBillAccountSQL supplies the condition that ties each per-category
 * transaction sum back to its outer group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using GarletorUtils;
using GarletorUtils.Structs;
using TorteBex;
using SBase;

namespace TorteBex.Month_End
{
    public class DebtorMonthlyMovement
    {
        /// <summary>
        /// Sheet being filled; created anew on each GetMonthEndMovementReport call and then written
        /// to by getDebtorsMovement.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// One-based row cursor shared by the writers. Row 1 takes the opening balance and row 2
        /// the header. Data starts at row 3 because getDebtorsMovement increments before writing.
        /// </summary>
        private int mRow = 1;

        /// <summary>
        /// Produces the report for one month end. The sumInfo lines are passed to the converter as
        /// descriptive text, and the month-end date is used as both the report's start and end
        /// date.
        /// </summary>
        public Report GetMonthEndMovementReport(int pMonthEndID)
        {
            mExcelView = new ClosedXML("Debtors Monthly Movement");
            decimal lOpenBal = 0;
            DateTime lMonthEndDate = getMonthEndDate(pMonthEndID);
            List<string> sumInfo = new List<string>
            {
                "This report will generate a list of all the debtor accounts after completing a month end.",
                "User is given the option of which month end to use to generate the report.",
                "The report shows any payments, expenses or reversals that were made by a debtor account in the chosen month end.",
                "An opening balance is given for the chosen month as well as the total debtors amount that will be carried forward to the next month and a total movement amount of debtors within the selected month."
            };

            lOpenBal = getOpeningBalance(pMonthEndID);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, 1, "Open Balance");
            // The post-increment moves the cursor to row 2, so the header below lands under the
            // opening balance.
            mExcelView.setCellValue(mRow++, 2, lOpenBal.ToString("0.00"));

            mExcelView.setColWidth(1, 12);
            mExcelView.setColWidth(2, 15);
            mExcelView.setColWidth(3, 15);
            mExcelView.setColWidth(4, 15);
            mExcelView.setColWidth(5, 12);
            mExcelView.setColWidth(6, 12);
            mExcelView.setColWidth(7, 12);
            mExcelView.setColWidth(8, 12);
            mExcelView.setColWidth(9, 15);
            mExcelView.setColWidth(10, 12);
            mExcelView.setColWidth(11, 12);
            mExcelView.setColWidth(12, 12);
            mExcelView.setColWidth(13, 12);
            mExcelView.setColWidth(14, 12);
            mExcelView.setColWidth(15, 12);
            // Money columns 9 to 15 are right-aligned here and given the sheet's currency format
            // below.
            mExcelView.setColAlignment(9, HorizontalAlignment.Right);
            mExcelView.setColAlignment(10, HorizontalAlignment.Right);
            mExcelView.setColAlignment(11, HorizontalAlignment.Right);
            mExcelView.setColAlignment(12, HorizontalAlignment.Right);
            mExcelView.setColAlignment(13, HorizontalAlignment.Right);
            mExcelView.setColAlignment(14, HorizontalAlignment.Right);
            mExcelView.setColAlignment(15, HorizontalAlignment.Right);

            // The header row is bold, centred, 24 high and wrapped, so longer headings fit the
            // column widths set above.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowHeight(mRow, 24);
            mExcelView.setRowWrapText(mRow);
            mExcelView.setRowAlignment(mRow, HorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, 1, "Folio");
            mExcelView.setCellValue(mRow, 2, "Guest");
            mExcelView.setCellValue(mRow, 3, "Company");
            mExcelView.setCellValue(mRow, 4, "Group");
            mExcelView.setColFormat(5, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, 5, "Arrival Date");
            mExcelView.setColFormat(6, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, 6, "Departure Date");
            // '@' is the Excel text format, so codes in this column are stored as text rather than
            // converted to numbers.
            mExcelView.setColFormat(7, "@");
            mExcelView.setCellValue(mRow, 7, "Code");
            mExcelView.setCellValue(mRow, 8, "Description");
            mExcelView.setColFormat(9, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 9, "Charges (Sales)");
            mExcelView.setColFormat(10, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 10, "Levies");
            mExcelView.setColFormat(11, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 11, "Expenses (COS)");
            mExcelView.setColFormat(12, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 12, "Payments (Receipts)");
            mExcelView.setColFormat(13, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 13, "Reversals");
            mExcelView.setColFormat(14, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 14, "Tax");
            mExcelView.setColFormat(15, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, 15, "Balance");

            // Must come after the header, because it continues from the current mRow and reuses
            // mExcelView.
            getDebtorsMovement(pMonthEndID, lMonthEndDate, lOpenBal);

            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, "Month End Balance", sumInfo, lMonthEndDate, lMonthEndDate);
        }

        /// <summary>
        /// Returns MonthEndDate for the given ID. If no row matches it falls back to the current
        /// time, and if several match the last one read wins. Any failure is rethrown wrapped, with
        /// the original as the inner exception.
        /// </summary>
        private DateTime getMonthEndDate(int pMonthEndID)
        {
            DateTime lMonthEndDate = DateTime.Now;
            string lSql = "SELECT MonthEndDate " +
                          "FROM GarletorMonthEnds (NOLOCK) " +
                          "WHERE MonthEndID=" + pMonthEndID.ToString();
            try
            {
                foreach (DataRow lDr in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(lSql)).Rows)
                {
                    lMonthEndDate = lDr[0].SQLObjectGetDateTime();
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Could not get Month End Date", ex);
            }
            return lMonthEndDate;
        }

        /// <summary>
        /// Reads OpenBalance from the first matching row. IDs of zero or less return 0 without
        /// querying, and a missing row also gives 0.
        /// </summary>
        private decimal getOpeningBalance(int pMonthEndID)
        {
            decimal lOpenBalance = 0;
            string lSql = "";

            try
            {
                if (pMonthEndID <= 0)
                {
                    return lOpenBalance;
                }
                lSql = "SELECT OpenBalance " +
                       "FROM GarletorMonthEnds (NOLOCK) " +
                       "WHERE MonthEndID=" + pMonthEndID.ToString();
                DataTable lDt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(lSql));
                if (lDt.Rows.Count > 0)
                {
                    lOpenBalance = lDt.Rows[0].ItemArray[0].SQLObjectGetDecimal();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get opening balance", ex);
            }
            return lOpenBalance;
        }

        /// <summary>
        /// Writes one sheet row per distinct ReservationID and AccountID pair among transactions
        /// booked to, or reversed in, this month end, then three summary rows. Per-category sums
        /// use WHERE fragments from GarletorPastelExport, and the running totals below feed the
        /// summary rows.
        /// </summary>
        private void getDebtorsMovement(int pMonthEndID, DateTime pMonthEndDate, decimal pOpenBal)
        {
            int lReservationID;
            int lAccountID;
            string lLastName = "";
            string lAccountName = "";
            string lGroupName = "";
            decimal lAmount = 0;
            decimal lLevies = 0;
            decimal lExpenses = 0;
            decimal lPayments = 0;
            decimal lReversals = 0;
            decimal lTax = 0;
            decimal lTotal = 0;
            int lProductID;
            decimal lCharges2 = 0;
            decimal lLevies2 = 0;
            decimal lExpenses2 = 0;
            decimal lPayments2 = 0;
            decimal lReversals2 = 0;
            decimal lTax2 = 0;
            decimal lTotal2 = 0;
            decimal lBalance = 0;
            // Supplies the charges, levies, expenses, payments and reversals WHERE fragments for
            // this month end and date.
            GarletorPastelExport lPastelExport = new GarletorPastelExport(pMonthEndID, pMonthEndDate);

            // Columns are read by index below: 0 ReservationID, 1 AccountID, 2 guest last name via
            // the reservation's contact, 3 account name, 4 group name, 5 arrival, 6 departure, 7
            // product, 8 to 12 category sums, 13 tax, 14 total amount. Each fragment's table name
            // is replaced with its subquery alias, and getBillAccountSQL limits each sum to the
            // outer group's reservation and account. Reversal sums are negated.
            string lSql = " SELECT t.ReservationID,t.AccountID,(SELECT TOP 1 g.Lastname FROM " + GarletorCache.GetSharedTableName("SdContacts") + " g (NOLOCK) WHERE g.Contactid=(SELECT TOP 1 Contactid FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID)),(SELECT TOP 1 a.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " a (NOLOCK) WHERE a.AccountID=t.AccountID),(SELECT TOP 1 Groupname FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID),(SELECT TOP 1 DateArrival FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID),(SELECT TOP 1 DateDepart FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID),(SELECT TOP 1 ProductID FROM SdReservations r (NOLOCK) WHERE r.ReservationID=t.ReservationID),(SELECT TOP 1 SUM(tc.Amount) FROM SdTransactions tc (NOLOCK) " + lPastelExport.GetChargesSQLWhere().Replace("SdTransactions","tc") + " AND " + getBillAccountSQL("tc") + "),(SELECT TOP 1 SUM(l.Amount) FROM SdTransactions l (NOLOCK) " + lPastelExport.GetLeviesSQLWhere().Replace("SdTransactions", "l") + " AND " + getBillAccountSQL("l") + "),(SELECT TOP 1 SUM(e.Amount) FROM SdTransactions e (NOLOCK) " + lPastelExport.GetExpensesSQLWhere().Replace("SdTransactions", "e") + " AND " + getBillAccountSQL("e") + "),(SELECT TOP 1 SUM(p.Amount) FROM SdTransactions p (NOLOCK) " + lPastelExport.GetPaymentsSQLWhere().Replace("SdTransactions", "p") + " AND " + getBillAccountSQL("p") + "),(SELECT TOP 1 (SUM(r.Amount) * -1) FROM SdTransactions r (NOLOCK) " + lPastelExport.GetReversalsSQLWhere().Replace("SdTransactions.", "r.") + " AND " + getBillAccountSQL("r") + "),SUM(t.Tax1),SUM(t.Amount) FROM SdTransactions t (NOLOCK) WHERE  (t.MonthEndID=" + pMonthEndID.ToString() + " OR t.Reversed_MonthEndID=" + pMonthEndID.ToString() + ") GROUP BY t.ReservationID, t.AccountID ORDER BY t.ReservationID, t.AccountID";

            try
            {
                // @DateChanged, bound to the month-end date, is the only parameter passed. The
                // query text built here does not name it, so any use of it lies within the export
                // object's fragments.
                DBParam lParam = new DBParam();
                List<DBParam> lParams = new List<DBParam>();
                lParam.Name = "@DateChanged";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pMonthEndDate;
                lParams.Add(lParam);

                foreach (DataRow lDr in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSql, lParams)).Rows)
                {
                    lReservationID = lDr[0].SQLObjectGetId();
                    lAccountID = lDr[1].SQLObjectGetId();
                    lLastName = lDr[2].SQLObjectGetString();
                    lAccountName = lDr[3].SQLObjectGetString();
                    lGroupName = lDr[4].SQLObjectGetString();
                    DateTime lDateArrival = lDr[5].SQLObjectGetDateTime();
                    DateTime lDateDepart = lDr[6].SQLObjectGetDateTime();
                    lProductID = lDr[7].SQLObjectGetId();
                    lAmount = lDr[8].SQLObjectGetDecimal();
                    lLevies = lDr[9].SQLObjectGetDecimal();
                    lExpenses = lDr[10].SQLObjectGetDecimal();
                    lPayments = lDr[11].SQLObjectGetDecimal();
                    lReversals = lDr[12].SQLObjectGetDecimal();
                    lTax = lDr[13].SQLObjectGetDecimal();
                    lTotal = lDr[14].SQLObjectGetDecimal();
                    
                    // Rows with neither a positive reservation ID nor a positive account ID are
                    // labelled Casual Sales. The Folio cell stays blank whenever there is no
                    // positive reservation ID.
                    if ((lReservationID <= 0) && (lAccountID <= 0))
                        lLastName = "Casual Sales";
                    // Pre-increment, so the first data row is 3, directly under the header.
                    mRow++;
                    if (lReservationID > 0)
                        mExcelView.setCellValue(mRow, 1, lReservationID.ToString());
                    mExcelView.setCellValue(mRow, 2, lLastName);
                    mExcelView.setCellValue(mRow, 3, lAccountName);
                    mExcelView.setCellValue(mRow, 4, lGroupName);
                    // SqlDateTime.MinValue is treated as no date, so the cell is left empty
                    // instead of showing that value.
                    if (lDateArrival != System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                        mExcelView.setCellValue(mRow, 5, lDateArrival.ToString("dd/MM/yyyy"));
                    if (lDateDepart != System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                        mExcelView.setCellValue(mRow, 6, lDateDepart.ToString("dd/MM/yyyy"));
                    mExcelView.setCellValue(mRow, 7, SdhProducts.GetProductName(lProductID));
                    mExcelView.setCellValue(mRow, 8, SdhProducts.GetProductDescription(lProductID));
                    mExcelView.setCellValue(mRow, 9, lAmount);
                    mExcelView.setCellValue(mRow, 10, lLevies);
                    mExcelView.setCellValue(mRow, 11, lExpenses);
                    mExcelView.setCellValue(mRow, 12, lPayments);
                    mExcelView.setCellValue(mRow, 13, lReversals);
                    mExcelView.setCellValue(mRow, 14, lTax);
                    mExcelView.setCellValue(mRow, 15, lTotal);
                    lCharges2 = lCharges2 + lAmount;
                    lLevies2 = lLevies2 + lLevies;
                    lExpenses2 = lExpenses2 + lExpenses;
                    lPayments2 = lPayments2 + lPayments;
                    lReversals2 = lReversals2 + lReversals;
                    lTax2 = lTax2 + lTax;
                    lTotal2 = lTotal2 + lTotal;
                    // The running balance leaves out the Tax and Balance columns. For example,
                    // charges 100, levies 10, expenses 0, payments -50 and reversals 0 add 60.
                    lBalance = lBalance + lAmount + lLevies + lExpenses + lPayments + lReversals;
                }
                // Two increments leave one blank row before the totals. With two data rows on rows
                // 3 and 4, totals go on row 6, the grand total on 7 and the carried-forward line
                // on 8.
                mRow++;
                mRow++;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Totals for the month");
                mExcelView.setCellValue(mRow, 9, lCharges2);
                mExcelView.setCellValue(mRow, 10, lLevies2);
                mExcelView.setCellValue(mRow, 11, lExpenses2);
                mExcelView.setCellValue(mRow, 12, lPayments2);
                mExcelView.setCellValue(mRow, 13, lReversals2);
                mExcelView.setCellValue(mRow, 14, lTax2);
                mExcelView.setCellValue(mRow++, 15, lTotal2);
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Grand total for the month");
                mExcelView.setCellValue(mRow++, 15, lBalance);
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Debtors total carried forward");
                // Carried forward is the opening balance plus the grand total; for example, 500
                // opening plus 60 gives 560.
                mExcelView.setCellValue(mRow, 15, pOpenBal + lBalance);

                mExcelView.setPageOrientation(true);
            }
            catch (Exception ex)
            {
                // All failures, including those from the query, surface as one exception, with the
                // cause kept as the inner exception.
                throw new Exception("Could not load the data", ex);
            }
        }

        /// <summary>
        /// Builds a condition matching rows of the aliased table to the outer group t, treating
        /// NULL as equal to NULL, which plain SQL equality never does. The four cases cover each
        /// null and non-null combination of t's IDs. For example, a group with ReservationID 42 and
        /// no AccountID only sums rows with ReservationID 42 and a NULL AccountID.
        /// </summary>
        private string getBillAccountSQL(string pTableName)
        {
            return "((t.AccountID IS NULL AND t.ReservationID IS NULL AND " + pTableName + ".ReservationID IS NULL AND " + pTableName + ".AccountID IS NULL) OR " +
                   "(t.AccountID IS NULL AND t.ReservationID IS NOT NULL AND " + pTableName + ".ReservationID=t.ReservationID AND " + pTableName + ".AccountID IS NULL) OR " +
                   "(t.AccountID IS NOT NULL AND t.ReservationID IS NULL AND " + pTableName + ".ReservationID IS NULL AND " + pTableName + ".AccountID=t.AccountID) OR " +
                   "(t.AccountID IS NOT NULL AND t.ReservationID IS NOT NULL AND " + pTableName + ".ReservationID=t.ReservationID AND " + pTableName + ".AccountID=t.AccountID))";
        }
    }
}
