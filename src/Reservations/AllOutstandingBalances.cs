/*
 * Builds a spreadsheet report of active, non-conference reservations whose balance is not zero,
 * optionally limited to one reservation status. A header row is laid out first. Then one SQL
 * statement, assembled from correlated subqueries, returns one row per reservation with its
 * invoice, dates, names, pax, charge and expense sums, payments and balance. Each returned row is
 * written into the ClosedXML sheet through the shared mRow/mCol cursor, and a bold totals row of
 * SUM formulas is appended under the money columns. The finished sheet is then handed to the
 * report converter. The order of the SELECT columns, the order of the headers and the indexes read
 * from each DataRow must stay in step.
 */
using System;
using System.Windows.Forms;
using GarletorUtils;
using DatabaseHandlers;
using System.Collections.Generic;
using SBase;
using System.Data;
using TorteBex.ReportConverter;
using GarletorUtils.Structs;

namespace TorteBex.Reservations
{
    public class AllOutstandingBalances
    {
        /// <summary>
        /// Sheet being built; it is recreated at the start of every report call, so an instance
        /// only holds the workbook of its latest report.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Write cursor shared by the header and data code: mRow is the current sheet row and mCol
        /// the next column to fill, both 1-based, with mCol reset to 1 before each row.
        /// </summary>
        private int mCol, mRow;

        /// <summary>
        /// Pass -1 to include every reservation status; any other value is appended to the query as
        /// an exact ReservationStatusID match.
        /// </summary>
        public Report AllOutstandingBalancesReport(int pReservationStatus)
        {

            mExcelView = new ClosedXML("AllOutstandingBalances");

            string mTitle;
            List<string> mNote = new List<string>();

            mTitle = "All Reservations with outstanding balances";
            mNote.Add("All Reservations with outstanding balances");
            mNote.Add("All active reservations between selected dates (not cancelled reservations).");

            mRow = 1;
            mCol = 1;

            // Row 1 holds the headers, made bold, wrapped and taller so the long money captions
            // fit the narrow widths set below.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowWrapText(mRow);
            mExcelView.setRowHeight(mRow, 24);

            // Each block writes a header and then advances mCol. So setColWidth uses mCol - 1 for
            // the header just written, while setColFormat and setColAlignment use mCol and style
            // the column whose header comes next; for example, the text format "@" here lands on
            // column 2, Invoice.
            mExcelView.setCellValue(mRow, mCol++, "Folio");
            mExcelView.setColWidth(mCol - 1, 10);
            mExcelView.setColFormat(mCol, "@");

            mExcelView.setCellValue(mRow, mCol++, "Invoice");
            mExcelView.setColWidth(mCol - 1, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");

            mExcelView.setCellValue(mRow, mCol++, "Arrival Date");
            mExcelView.setColWidth(mCol - 1, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");

            mExcelView.setCellValue(mRow, mCol++, "Departure Date");
            mExcelView.setColWidth(mCol - 1, 10);

            mExcelView.setCellValue(mRow, mCol++, "Company");
            mExcelView.setColWidth(mCol - 1, 15);

            mExcelView.setCellValue(mRow, mCol++, "Guest");
            mExcelView.setColWidth(mCol - 1, 15);
            // These styles land on column 7, Adults, and the next block gives the same
            // whole-number centring to column 8, Children.
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);

            mExcelView.setCellValue(mRow, mCol++, "Adults");
            mExcelView.setColWidth(mCol - 1, 8);
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);

            mExcelView.setCellValue(mRow, mCol++, "Children");
            mExcelView.setColWidth(mCol - 1, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            // From here to the Payments block each call styles the following column, so columns 9
            // to 14 (Sales through Balance) get the currency format; Balance, column 14, is the
            // only one of them aligned left.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

            mExcelView.setCellValue(mRow, mCol++, "Sales (charges)");
            mExcelView.setColWidth(mCol - 1, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

            mExcelView.setCellValue(mRow, mCol++, "Expenses ");
            mExcelView.setColWidth(mCol - 1, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

            mExcelView.setCellValue(mRow, mCol++, "Gross Profit (excluding Tax)");
            mExcelView.setColWidth(mCol - 1, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());


            mExcelView.setCellValue(mRow, mCol++, "Gross Profit (Including  Tax)");
            mExcelView.setColWidth(mCol - 1, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

            mExcelView.setCellValue(mRow, mCol++, "Payments Received");
            mExcelView.setColWidth(mCol - 1, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

            mExcelView.setCellValue(mRow, mCol++, "Balance");
            mExcelView.setColWidth(mCol - 1, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

            // Remarks, column 15, gets no format or alignment and is not totalled.
            mExcelView.setCellValue(mRow, mCol++, "Remarks");
            mExcelView.setColWidth(mCol - 1, 20);

            //First we filter out all guests who still have outstanding balances
            string lSelectCmd = @"SELECT ReservationID," +
            @"(SELECT TOP 1 InvoiceID FROM SdInvoices (NOLOCK) WHERE IsCancelled="
            + DatabaseHandler.SQLBoolean(false) + " AND IsProforma="
            + DatabaseHandler.SQLBoolean(false)
            + @" AND ((Conf_ReservationID IS NULL AND ReservationID=SdReservations.ReservationID) OR (Conf_ReservationID IS NOT NULL AND Conf_ReservationID=SdReservations.ReservationID)))," +
            @"DateArrival,DateDepart," +
            @"(SELECT Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE (AccountID = SdReservations.Agent_AccountID))," +
            @"(SELECT TOP (1) Firstname + ' ' + Lastname FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE (ContactID = SdReservations.ContactID))," +
            @"Adults,(Child1 + Child2 + Child3)";

            // Result columns 8 and 9 are the gross sums of product and expense transactions. Every
            // sum here and below credits a transaction to the conference reservation when
            // Conf_ReservationID is set, and to its own ReservationID otherwise; since AND binds
            // tighter than OR, the two branches need no extra brackets. SUM over no rows yields
            // NULL, not 0.
            lSelectCmd += ",(SELECT SUM(SdTransactions.Amount) " +
            " FROM SdTransactions AS SdTransactions (NOLOCK) " +
            " WHERE SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
            "SdTransactions.ProductID IS NOT NULL AND (SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID OR SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID))";

            lSelectCmd += ",(SELECT SUM(SdTransactions.Amount) " +
            " FROM SdTransactions AS SdTransactions (NOLOCK) " +
            "WHERE SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
            "SdTransactions.ExpenseTypeID IS NOT NULL AND (SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID OR " +
            "SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID))";

            // Result columns 10 and 11 repeat the product and expense sums net of Tax1; the loop
            // adds the two together for the Gross Profit (excluding Tax) cell.
            lSelectCmd += ",(SELECT SUM(SdTransactions.Amount)-SUM(SdTransactions.Tax1) " +
            " FROM SdTransactions AS SdTransactions (NOLOCK) " +
            " WHERE SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
            "SdTransactions.ProductID IS NOT NULL AND (SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID OR SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID))";

            lSelectCmd += ",(SELECT SUM(SdTransactions.Amount)-SUM(SdTransactions.Tax1) " +
            " FROM SdTransactions AS SdTransactions (NOLOCK) " +
            "WHERE SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
            "SdTransactions.ExpenseTypeID IS NOT NULL AND (SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID OR " +
            "SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID))";

            //This is the amount which has been paid through invoice
            string lDepositQry2 = @"SELECT ISNULL(SUM(SxInvoiceTransaction.Amount), 0) FROM  SxInvoiceTransaction (NOLOCK)  
                        INNER JOIN SdInvoices(NOLOCK) ON SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID 
                        INNER JOIN SdTransactions(NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID 
                        WHERE (SdInvoices.AccountID IS NOT NULL) and (SdInvoices.ReservationID IS NOT NULL) and
                        (SdInvoices.ReservationID = SdReservations.ReservationID) and (SdInvoices.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + @") and
                        (SxInvoiceTransaction.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + @") and (SxInvoiceTransaction.IsPayment=" + DatabaseHandler.SQLBoolean(true) + @") and 
                        (SxInvoiceTransaction.IsAllocated=" + DatabaseHandler.SQLBoolean(true) + @") and 
                        (SdTransactions.Cancel_TransactionID IS NULL) AND (SdTransactions.ReservationID IS NULL) AND ((SdTransactions.PaymentTypeID IS NOT NULL) OR (SdTransactions.ExpenseTypeID IS NOT NULL))";

            // Result column 12 holds payments posted directly to the reservation (PaymentTypeID
            // set, active venue) plus the invoice-allocated amount, which counts only allocated,
            // uncancelled payment lines on uncancelled invoices with an account, whose transaction
            // carries no ReservationID. Both parts are wrapped in ISNULL, so a reservation without
            // payments yields 0 rather than NULL and the balance built from it stays numeric.
            string lPayments = @"((SELECT ISNULL(SUM(SdTransactions.Amount), 0) " +
                "FROM SdTransactions AS SdTransactions (NOLOCK) " +
                " WHERE SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID +
                @" AND SdTransactions.Cancel_TransactionID IS NULL 
                AND SdTransactions.PaymentTypeID IS NOT NULL AND (SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID OR
                SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID)) + (" + lDepositQry2 + "))";

            lSelectCmd += "," + lPayments;

            // Result column 13, the balance, is every uncancelled non-payment transaction of the
            // reservation plus the payments expression, with amounts added as stored. It is
            // therefore zero only when the signed totals cancel: charges of 500 and payments
            // stored as -500 give 0.
            string lBalance = @"((SELECT ISNULL(SUM(SdTransactions.Amount), 0) FROM SdTransactions (NOLOCK) " +
            @" WHERE ((SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID) OR (SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID)) 
            AND SdTransactions.PaymentTypeID IS NULL AND SdTransactions.Cancel_TransactionID IS NULL) + " + lPayments + ")";

            lSelectCmd += "," + lBalance;

            // Result column 14; the DataRow indexes in the loop assume exactly this order, 0 to
            // 14.
            lSelectCmd += ",Remarks";

            // The whole balance subquery is repeated in WHERE, so only reservations with a
            // non-zero balance come back, and conference-room and inactive reservations are left
            // out.
            lSelectCmd += @" FROM SdReservations (NOLOCK) WHERE IsConfRoom=" + DatabaseHandler.SQLBoolean(false) + " AND IsActive=" + 
                           DatabaseHandler.SQLBoolean(true) + " AND ("+lBalance+" <> 0)";
            if (pReservationStatus != -1)
            {
                lSelectCmd += " AND ReservationStatusID=" + pReservationStatus;
            }

            int lConfirmationID = -1;
            // First data row; the totals formulas sum from here down to the last written row.
            int lFromRow = mRow + 1;
            decimal mDecGrossProfit=0, mDecGrossProfitWITax=0;

            DataRow lDataRow;
            List<DBParam> lParams = new List<DBParam>();
            // Runs the assembled SQL with an empty parameter list, since the venue ID and status
            // are concatenated into the text.
            DataTable lDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSelectCmd, lParams));
            foreach (DataRow lDataRow1 in lDataTable.Rows)
            {
                lDataRow = lDataRow1;
                var lBalanceffs = Utils.SQLObjectGetDecimal(lDataRow[13]);
                // The balance is checked again with GarletorCache.IsZero, and a row is written
                // only when that test also finds it non-zero; skipped rows leave no gap because
                // mRow advances only inside this branch.
                if (!GarletorCache.IsZero(lBalanceffs))
                {
                    mRow++; //go onto next row
                    mCol = 1;
                    mExcelView.setCellValue(mRow, mCol++, Convert.ToInt32(lDataRow[0]));

                    // The Invoice cell shows the first matching invoice ID, or "n/a" when
                    // SQLObjectGetId gives zero or less.
                    lConfirmationID = Utils.SQLObjectGetId( lDataRow[1]);
                    mExcelView.setCellValue(mRow, mCol++, (lConfirmationID > 0 ? (lConfirmationID).ToString() : "n/a"));

                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lDataRow[2]));
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lDataRow[3]));
                    // An empty agent account name is shown as <Guest>.
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetString(lDataRow[4]) == "" ? "<Guest>" : Utils.SQLObjectGetString(lDataRow[4])));
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lDataRow[5]));
                    // Pax cells stay blank when SQLObjectGetId returns -1; otherwise the count is
                    // written as a string through Int16.
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetId(lDataRow[6]) == -1 ? "" : Convert.ToInt16(lDataRow[6]).ToString()));
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetId(lDataRow[7]) == -1 ? "" : Convert.ToInt16(lDataRow[7]).ToString()));
                    // Sales and expenses are written as read; both branches of the conditional
                    // yield the same value.
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDecimal(lDataRow[8]) == decimal.Zero ? decimal.Zero : Utils.SQLObjectGetDecimal(lDataRow[8])));
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDecimal(lDataRow[9]) == decimal.Zero ? decimal.Zero : Utils.SQLObjectGetDecimal(lDataRow[9])));


                    // Gross Profit (excluding Tax) is product sales net of Tax1 plus expenses net
                    // of Tax1.
                    mDecGrossProfit = Utils.SQLObjectGetDecimal(lDataRow[10]);
                    mDecGrossProfitWITax = Utils.SQLObjectGetDecimal(lDataRow[11]);
                    mExcelView.setCellValue(mRow, mCol++, mDecGrossProfit + mDecGrossProfitWITax);
                    // Arguments are evaluated left to right: with mCol at 12 the formula goes into
                    // column 12, mCol becomes 13, and the range is column 9 to column 10. So Gross
                    // Profit (Including Tax) is a row formula summing Sales and Expenses.
                    mExcelView.setCellSumFormula(mRow, mCol++, mRow, mCol - 4, mRow, mCol - 3, 0);

                    // Payments, then the balance already read for the IsZero check.
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDecimal(lDataRow[12]));
                    mExcelView.setCellValue(mRow, mCol++, lBalanceffs);
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lDataRow[14]));

                }

            }

            // sum variable columns...
            mRow++;
            // Totals row directly under the last data row, summing columns 9 to 14 (Sales through
            // Balance) from the first data row down.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellSumFormula(mRow, 9, lFromRow, 9, mRow - 1, 9, 0);
            mExcelView.setCellSumFormula(mRow, 10, lFromRow, 10, mRow - 1, 10, 0);
            mExcelView.setCellSumFormula(mRow, 11, lFromRow, 11, mRow - 1, 11, 0);
            mExcelView.setCellSumFormula(mRow, 12, lFromRow, 12, mRow - 1, 12, 0);
            mExcelView.setCellSumFormula(mRow, 13, lFromRow, 13, mRow - 1, 13, 0);
            mExcelView.setCellSumFormula(mRow, 14, lFromRow, 14, mRow - 1, 14, 0);

            // Both report dates are the current time, as the query takes no date range.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, mTitle, mNote, DateTime.Now, DateTime.Now);
        }
    }
}
