/*
 * Builds a spreadsheet report of active reservations at the active venue that have transactions
 * not tied to an invoice link, showing each reservation's summed charges, payments and expenses,
 * followed by a totals row. UninvoicedTransactionReport creates a new sheet, resets the shared row
 * and column cursor to 1, and runs the query routine. That routine writes the header row first,
 * then one row per qualifying reservation, moving mRow down as it goes. The finished sheet, title
 * and explanatory header lines are then handed to the report converter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using TorteBex.ReportConverter;
using GarletorUtils;
using DatabaseHandlers;
using SBase;

namespace TorteBex.Debtors {
    public class UninvoicedTransaction {
        /// <summary>
        /// The sheet being filled. It is replaced on every call to UninvoicedTransactionReport, so
        /// one instance can produce several reports in turn.
        /// </summary>
        ClosedXML mExcelView;
        /// <summary>
        /// One-based cursor shared by the header and row writers. Each writer resets it to 1 after
        /// finishing a row.
        /// </summary>
        int mCol;
        /// <summary>
        /// One-based row cursor that always points at the next unwritten row. The header writer and
        /// the row loop both advance it.
        /// </summary>
        int mRow;

        /// <summary>
        /// Resets the cursor before filling the sheet, so a second call starts again at cell (1,1)
        /// on a new sheet rather than continuing below the previous report.
        /// </summary>
        public Report UninvoicedTransactionReport() {
            var lReportTitle = "Active-Out Uninvoiced Transactions";
            var lreportHeaders = new List<string>();
            lreportHeaders.Add("This report generates a list of all uninvoiced transactions on reservations that are Active - Out, starting and including on the " + DateTime.Today.ToString("dd / MM / yyyy   HH: mm:ss"));
            lreportHeaders.Add("The transactions are listed in ascending numerical order according to their folio number. ");
            lreportHeaders.Add("All active-out uninvoiced charges, expenses and payments transactions are displayed on the report.");
            mExcelView = new ClosedXML("Active-OutUninvoicedTransactions");
            mCol = 1;
            mRow = 1;
            ActiveOutUninvoicedTransactions();
            // Both date arguments are separate reads of DateTime.Now.
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, lReportTitle, lreportHeaders, DateTime.Now, DateTime.Now);
        }

        private void ActiveOutUninvoicedTransactions() {
            // Passes reservation status 4 and false. With false, a transaction is left out only
            // when SxInvoiceTransaction lists it with IsCancelled false, so a transaction whose
            // only links are cancelled ones still counts as uninvoiced.
            getActiveOutUninvoicedTransactions(4, false);
        }

        private void getActiveOutUninvoicedTransactions(int pReservationStatus, bool pIsCancelledInv) {
            // Captured before the header is printed, while mRow still points at the header row.
            var lStartRow = mRow;
            var SqlFilter = "";

            var lTotalCharges = 0.00m;
            var lTotalPayments = 0.00m;
            var lTotalExpenses = 0.00m;
            var lCharges = 0.00m;
            var lPayments = 0.00m;
            var lExpenses = 0.00m;

            // Correlated filter reused by all three sum subqueries. It ties each transaction to
            // the outer SdReservations row, drops invoice-linked transactions, keeps only the
            // active venue, and skips transactions that have a Cancel_TransactionID.
            SqlFilter = " WHERE SdTransactions.ReservationID = SdReservations.ReservationID "
              + " AND SdTransactions.TransactionID NOT IN " + "     (SELECT TransactionID "
              + "         FROM SxInvoiceTransaction WITH (NOLOCK)"
              + "        WHERE IsCancelled = " + DatabaseHandler.SQLBoolean(pIsCancelledInv) + " ) "
              + " AND SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID
              + " AND SdTransactions.Cancel_TransactionID IS NULL";

            // The loop reads columns by position, so this order must be kept. The positions are 0
            // reservation id, 1 product name, 2 product description, 3 arrival, 4 departure, 5
            // guest name, 6 agent account name, 7 product-or-levy sum, 8 payment sum and 9 expense
            // sum. Contact and account tables are resolved through GetSharedTableName.
            var SqlStatement = "SELECT ReservationID, "
                + " (SELECT Name " + "       FROM GarletorProducts WITH (NOLOCK) "
                + "      WHERE GarletorProducts.ProductID = SdReservations.ProductID) AS ProductName , "
                + " (SELECT Description " + "       FROM GarletorProducts WITH (NOLOCK) "
                + "      WHERE GarletorProducts.ProductID = SdReservations.ProductID) AS ProductDesc , "
                + " DateArrival, "
                + " DateDepart, "
                + " (SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname "
                + "    + ' ' + " + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) " + " WHERE "
                + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = SdReservations.ContactID) AS Guest, "
                + " (SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) " + " WHERE "
                + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdReservations.Agent_AccountID) AS AccountName, "

                + " (SELECT SUM(SdTransactions.Amount) FROM SdTransactions WITH (NOLOCK) " + SqlFilter
                + " AND (SdTransactions.ProductID IS NOT NULL OR SdTransactions.LevyID IS NOT NULL)), "

                + " (SELECT SUM(SdTransactions.Amount) FROM SdTransactions WITH (NOLOCK) " + SqlFilter
                + " AND SdTransactions.PaymentTypeID IS NOT NULL), "

                + " (SELECT SUM(SdTransactions.Amount) FROM SdTransactions WITH (NOLOCK) " + SqlFilter
                + " AND SdTransactions.ExpenseTypeID IS NOT NULL )"

                + " FROM SdReservations WITH (NOLOCK) "
                + " WHERE SdReservations.ReservationStatusID =" + pReservationStatus + " AND SdReservations.IsActive=" + DatabaseHandler.SQLBoolean(true)
                + " AND SdReservations.VenueID=" + GarletorCache.ActiveVenue.VenueID;
            try {
                printActiveOutUninvoicedHeader();
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(SqlStatement, ""));
                foreach (DataRow dr in dt.Rows) {
                    lCharges = dr[7].SQLObjectGetDecimal();
                    lPayments = dr[8].SQLObjectGetDecimal();
                    lExpenses = dr[9].SQLObjectGetDecimal();

                    // A reservation is listed only when at least one sum is positive, and the
                    // totals include only listed reservations. For example, charges 0, payments
                    // -50 and expenses 0 is skipped, so reservations whose sums are all zero or
                    // negative never appear.
                    if (lCharges > 0 || lPayments > 0 || lExpenses > 0) {
                        lTotalCharges = lTotalCharges + lCharges;
                        lTotalPayments = lTotalPayments + lPayments;
                        lTotalExpenses = lTotalExpenses + lExpenses;

                        // When SQLObjectGetId yields -1, 0 is written in its place.
                        mExcelView.setCellValue(mRow, mCol++, dr[0].SQLObjectGetId() == -1 ? 0 : dr[0].SQLObjectGetId()); //Folio
                        // The column headed Room receives the product name from the subquery.
                        mExcelView.setCellValue(mRow, mCol++, dr[1].SQLObjectGetString().Trim()); //Room
                        mExcelView.setCellValue(mRow, mCol++, dr[2].SQLObjectGetString().Trim()); //Description
                        // Dates are written as text through ToString, so they follow the current
                        // culture rather than the column's date format.
                        mExcelView.setCellValue(mRow, mCol++, dr[3].SQLObjectGetDateTime().ToString()); //Arrival
                        mExcelView.setCellValue(mRow, mCol++, dr[4].SQLObjectGetDateTime().ToString()); //Departure
                        // In SQL, Firstname + ' ' + Lastname is NULL when either part is NULL. An
                        // empty result shows "Unknown", and an empty agent account shows "Guest".
                        mExcelView.setCellValue(mRow, mCol++, dr[5].SQLObjectGetString() == "" ? "Unknown" : dr[5].SQLObjectGetString().Trim()); //Contact
                        mExcelView.setCellValue(mRow, mCol++, dr[6].SQLObjectGetString() == "" ? "Guest" : dr[6].SQLObjectGetString().Trim()); //Account
                        mExcelView.setCellValue(mRow, mCol++, lCharges); //Charges
                        mExcelView.setCellValue(mRow, mCol++, lPayments); //Payments
                        mExcelView.setCellValue(mRow, mCol++, lExpenses); //Expenses
                        // Moves to the next row and back to the first column, so the next
                        // reservation starts at column 1.
                        mRow++;
                        mCol = 1;
                    }
                }
            } catch (Exception ex) {
                // Wraps the error with the same message and keeps the original as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }

            if (lStartRow == mRow) {
                mExcelView.setCellValue(mRow, mCol, "No Values Found");
            } else {
                // The totals row goes directly below the last data row.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Totals");
                // Column 8 is where the Charges header was placed, so the three totals line up
                // under Charges, Payments and Expenses.
                mCol = 8;
                mExcelView.setCellValue(mRow, mCol++, lTotalCharges);
                mExcelView.setCellValue(mRow, mCol++, lTotalPayments);
                mExcelView.setCellValue(mRow, mCol++, lTotalExpenses);            
            }
            
        }

        /// <summary>
        /// Sets column-wide width, alignment and number format, and writes the header labels on the
        /// current row. Because the formats apply to whole columns, data rows written later inherit
        /// them. This must run before any data rows.
        /// </summary>
        void printActiveOutUninvoicedHeader() {
            mExcelView.setPageOrientation(true);
            for (int i = 1; i <= 11; i++) {
                mExcelView.setColFontSize(i, 8);
            }
            mExcelView.setRowFontBold(mRow);

            //Folio
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            // "@" formats the column as text.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            //Room
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Room");

            //Description
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Description");

            //Arrival
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Arrival");

            //Departure
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Departure");

            //Contact
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Contact");

            //Account
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Account");

            //Charges
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            // Currency columns take their format string from the sheet object.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Charges");

            //Payments
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Payments");

            //Expenses
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Expenses");

            // Leaves the cursor at the first column of the row below the header, ready for the
            // first data row.
            mRow++;
            mCol = 1;
        }
    }     
}
