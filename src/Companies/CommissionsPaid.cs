/*
 * Builds a spreadsheet report of commission transactions flagged as paid for the active venue,
 * then converts it into a Report. GetCommissionsPaidReport drives the flow: printCommHeader writes
 * the header row and column formats, getCommDetails queries the database and writes one row per
 * transaction while adding tax and amount into running totals, and printCommTotals writes those
 * totals in a bold row and clears them. All three methods share the row and column cursor fields
 * and the spreadsheet object, so they must run in that order. If no rows come back, a "No Values
 * Returned" cell takes the place of the totals row.
 */
namespace TorteBex.Companies {
    using DatabaseHandlers;
    using SBase;
    using TorteBex.ReportConverter;
    using GarletorUtils;
    using GarletorUtils.Structs;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlTypes;
    using System.Windows.Forms;

    /// <summary>Displays commissions that has been paid.</summary>
    public class CommissionsPaid {

        /// <summary>
        /// One-based row and column of the next cell to write; each writer method advances them and
        /// leaves the column back at 1 for the next writer.
        /// </summary>
        private int mRow = 1;
        private int mCol = 1;
        /// <summary>
        /// Created fresh on each GetCommissionsPaidReport call; every other method writes into it
        /// and assumes it is already set.
        /// </summary>
        private ClosedXML mExcelView;

        /// <summary>
        /// Running sums filled by getCommDetails and written then zeroed by printCommTotals; they
        /// stay zero when the query returns no rows.
        /// </summary>
        private decimal mTotalUnInvAmount = 0;
        private decimal mTotalUnInvTax = 0;

        /// <summary>
        /// Writes the header, the detail rows and either the totals or a no-data note, then hands
        /// the sheet and description lines to the converter.
        /// </summary>
        public Report GetCommissionsPaidReport() {
            this.mExcelView = new ClosedXML("Commissions Paid or Written Off");

            var lDescriptionList = new List<string>();

            // Today's date goes into the description as day/month/year text.
            lDescriptionList.Add("This report displays all paid or written off commission transactions up until the " + DateTime.Today.Date.ToString("dd/MM/yyyy"));
            lDescriptionList.Add("The company that was owed the commission and invoiced you for the amount, has been paid by you using the commission management system in Semper.");
            lDescriptionList.Add("Total Commission paid off can be viewed on the report, as well as the amounts paid to each company and the guest details.");

            this.mCol = 1;

            // Extra condition appended after the query's own WHERE clauses, hence the leading AND:
            // keeps only transactions with one of the two expense type IDs whose CommissionPaid
            // flag is true.
            string lWhereStr = " AND (SdTransactions.ExpenseTypeID = " + 6.ToString() + " OR SdTransactions.ExpenseTypeID = " + 14.ToString() + ")" +
                               " AND SdTransactions.CommissionPaid = " + DatabaseHandler.SQLBoolean(true);

            printCommHeader();

            // SqlDateTime.MinValue is the earliest value a SQL Server datetime can hold, unlike
            // DateTime.MinValue, so it serves as an open lower bound.
            SqlDateTime lMinDate = SqlDateTime.MinValue;

            // The end date is one day short of DateTime.MaxValue because getCommDetails adds a day
            // to it; passing MaxValue itself would overflow and throw.
            if (this.getCommDetails(lMinDate.Value, DateTime.MaxValue.AddDays(-1), lWhereStr, false)) {
                printCommTotals();
            } else {
                // mRow is still the row just below the header here, because getCommDetails
                // advanced nothing.
                this.mExcelView.setCellValue(this.mRow, 1, "No Values Returned");
            }

            return Converter.ConvertFromExcel(this.mExcelView, "Commissions Paid or Written Off", lDescriptionList, DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Writes the totals row in the Tax and Amount columns, then leaves one blank row before
        /// whatever comes next.
        /// </summary>
        private void printCommTotals() {
            this.mCol = 1;
            this.mExcelView.setRowFontBold(this.mRow);
            this.mExcelView.setCellValue(this.mRow, this.mCol, "Totals");

            // Column 10 is the tenth header column, Tax, and the increment moves to 11, Amount, so
            // totals line up under their detail values.
            this.mCol = 10;
            this.mExcelView.setColAlignment(this.mCol, HorizontalAlignment.Right);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, this.mTotalUnInvTax);
            this.mExcelView.setColAlignment(this.mCol, HorizontalAlignment.Right);
            // The post-increment moves to the next row after the amount; the extra += 1 below adds
            // the blank spacer row.
            this.mExcelView.setCellValue(this.mRow++, this.mCol, this.mTotalUnInvAmount);

            // Cleared so a later run on the same instance does not carry these sums forward.
            this.mTotalUnInvAmount = 0;
            this.mTotalUnInvTax = 0;
            this.mCol = 1;
            this.mRow += 1;
        }

        /// <summary>Print commissions report headers</summary>
        private void printCommHeader() {
            // The loop sets a small font and left alignment on columns 1 to 11 first, so the right
            // alignment set later on Tax and Amount overrides it.
            this.mCol = 1;
            this.mExcelView.setPageOrientation(true);

            for (var i = 1; i <= 11; i++) {
                this.mExcelView.setColFontSize(i, 8);
                this.mExcelView.setColAlignment(i, HorizontalAlignment.Left);
            }

            this.mExcelView.setRowFontBold(this.mRow);

            this.mExcelView.setColWidth(this.mCol, 20);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Company");

            this.mExcelView.setColWidth(this.mCol, 10);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Inv. Number");

            this.mExcelView.setColWidth(this.mCol, 10);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Folio");

            this.mExcelView.setColWidth(this.mCol, 12);
            // Date columns get a day/month/year format; the capture date column also shows the
            // time.
            this.mExcelView.setColFormat(this.mCol, "dd/MM/yyyy");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Inv. Date");

            this.mExcelView.setColWidth(this.mCol, 12);
            this.mExcelView.setColFormat(this.mCol, "dd/MM/yyyy");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Effective Date");

            this.mExcelView.setColWidth(this.mCol, 17);
            this.mExcelView.setColFormat(this.mCol, "dd/MM/yyyy  HH:mm:ss");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Capture Date");

            this.mExcelView.setColWidth(this.mCol, 12);
            this.mExcelView.setColFormat(this.mCol, "dd/MM/yyyy");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Arrival");

            this.mExcelView.setColWidth(this.mCol, 12);
            this.mExcelView.setColFormat(this.mCol, "dd/MM/yyyy");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Departure");

            this.mExcelView.setColWidth(this.mCol, 20);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Guest");

            this.mExcelView.setColWidth(this.mCol, 17);
            this.mExcelView.setColAlignment(this.mCol, HorizontalAlignment.Right);
            // Tax and Amount use the spreadsheet's currency format and right alignment to match
            // the totals row.
            this.mExcelView.setColFormat(this.mCol, this.mExcelView.getCurrencyFormat());
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Tax");

            this.mExcelView.setColWidth(this.mCol, 17);
            this.mExcelView.setColAlignment(this.mCol, HorizontalAlignment.Right);
            this.mExcelView.setColFormat(this.mCol, this.mExcelView.getCurrencyFormat());
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Amount");

            this.mExcelView.setColWidth(this.mCol, 22);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "User");

            // The header takes one row; the cursor moves below it for the detail rows.
            this.mRow += 1;
            this.mCol = 1;
        }

        /// <summary>Gets commission details.</summary>
        private bool getCommDetails(DateTime pStartDate, DateTime pEndDate, string pWhereStr, bool pIsCancelled) {
            // lRows records the starting row so the end of the method can tell whether any detail
            // row was written.
            decimal lValue = 0;
            int lRows = this.mRow;
            string lQuery = "";
            // Moves the end date to the last second of its day; for example, any time on a given
            // day becomes 23:59:59 of that same day.
            pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);

            // AND SdReservations.Conf_ReservationID IS NULL - prevents same commission showing twice (modify or split bookings)
            lQuery = "SELECT " +
                     "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID), " +
                     "(SELECT TOP 1 SdInvoices.InvoiceID FROM SdInvoices INNER JOIN SxInvoiceTransaction (NOLOCK) ON SdInvoices.InvoiceID=SxInvoiceTransaction.InvoiceID WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + "), " +
                     "SdTransactions.ReservationID, " +
                     "(SELECT TOP 1 SdInvoices.IssueDate FROM SdInvoices INNER JOIN SxInvoiceTransaction (NOLOCK) ON SdInvoices.InvoiceID=SxInvoiceTransaction.InvoiceID WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + "), " +
                     "SdTransactions.DateEffective, " +
                     "SdTransactions.DateCreated, " + //CAPTURE DATE
                     "(SELECT DateArrival FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID AND SdTransactions.ReservationID IS NOT NULL), " + //ARRIVAL
                     "(SELECT DateDepart  FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID AND SdTransactions.ReservationID IS NOT NULL), " + //DEPARTURE
                     "(SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname + ' ' + " + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE " +
                        GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = (SELECT SdReservations.ContactID FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID)), " +
                     "(SdTransactions.Tax1), " +
                     "SdTransactions.Amount, " +
                     "(SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID ) AS UserName, " +
                     "(SELECT T.ExpenseTypeID from SdTransactions T (NOLOCK) where T.Comm_TransactionID=SdTransactions.TransactionID AND T.Cancel_TransactionID is null) AS ExpenseTypeID " +
                     "FROM SdTransactions (NOLOCK) LEFT OUTER JOIN SdReservations (NOLOCK) " +
                     "ON SdTransactions.ReservationID = SdReservations.ReservationID " +
                     "WHERE " +
                     " SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID + " AND SdReservations.Conf_ReservationID IS NULL";

            // The flag chooses cancelled or uncancelled transactions; this report passes false, so
            // only uncancelled ones are listed.
            if (pIsCancelled) {
                lQuery += " AND SdTransactions.Cancel_TransactionID IS NOT NULL";
            } else {
                lQuery += " AND SdTransactions.Cancel_TransactionID IS NULL";
            }

            // Sorting by account, then capture time, groups each company's rows together in time
            // order.
            lQuery += " " + pWhereStr +
                      " ORDER BY SdTransactions.AccountID,SdTransactions.DateCreated";

            try {
                var lParams = new List<DBParam>();
                DBParam lParam = new DBParam();
                lParam.Name = "@StartDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pStartDate.Date;
                lParams.Add(lParam);

                lParam = new DBParam();
                lParam.Name = "@EndDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pEndDate;
                lParams.Add(lParam);

                // Each result row fills columns 1 to 12 in header order, and the column cursor
                // resets after each row.
                foreach (DataRow lReader in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lQuery, lParams)).Rows) {
                    // A blank or missing company name is shown as "n/a".
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, string.IsNullOrEmpty(Utils.SQLObjectGetString(lReader[0])) ? "n/a" : Utils.SQLObjectGetString(lReader[0]).Trim());
                    // An invoice ID of zero or less gives an empty cell instead of a number.
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetId(lReader[1]) <= 0 ? "" : Convert.ToString(Utils.SQLObjectGetId(lReader[1])));
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetId(lReader[2]));
                    // A date equal to the SQL minimum is shown as "n/a"; other dates are written
                    // as text from ToString.
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetDateTime(lReader[3]) != SqlDateTime.MinValue.Value ? Utils.SQLObjectGetDateTime(lReader[3]).ToString() : "n/a");
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetDateTime(lReader[4]) != SqlDateTime.MinValue.Value ? Utils.SQLObjectGetDateTime(lReader[4]).ToString() : "n/a");
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetDateTime(lReader[5]) != SqlDateTime.MinValue.Value ? Utils.SQLObjectGetDateTime(lReader[5]).ToString() : "n/a");
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetDateTime(lReader[6]) != SqlDateTime.MinValue.Value ? Utils.SQLObjectGetDateTime(lReader[6]).ToString() : "n/a");
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, Utils.SQLObjectGetDateTime(lReader[7]) != SqlDateTime.MinValue.Value ? Utils.SQLObjectGetDateTime(lReader[7]).ToString() : "n/a");
                    // When no guest name resolves, the cell reads "Guest".
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, string.IsNullOrEmpty(Utils.SQLObjectGetString(lReader[8])) ? "Guest" : Utils.SQLObjectGetString(lReader[8]).Trim());

                    // Tax is added to the running total before the cell is written, so the totals
                    // row equals the sum of every tax cell shown.
                    lValue = Utils.SQLObjectGetDecimal(lReader[9]);
                    this.mTotalUnInvTax += lValue;
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, lValue);

                    // The amount accumulates the same way into the amount total.
                    lValue = Utils.SQLObjectGetDecimal(lReader[10]);
                    this.mTotalUnInvAmount += lValue;
                    this.mExcelView.setCellValue(this.mRow, this.mCol++, lValue);

                    this.mExcelView.setCellValue(this.mRow, this.mCol++, string.IsNullOrEmpty(Utils.SQLObjectGetString(lReader[11])) ? "n/a" : Utils.SQLObjectGetString(lReader[11]).Trim());

                    this.mRow += 1;
                    this.mCol = 1;
                }
            } catch (Exception ex) {
                // Rethrown with the same message, and the original exception is kept as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }

            // Returns true only when at least one row was written, which tells the caller to print
            // totals.
            if (lRows == this.mRow) {
                return false;
            } else {
                return true;
            }
        }
    }
}
