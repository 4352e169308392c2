/*
 * Builds a spreadsheet report of commission-receivable transactions for the active venue over a
 * date range, filtered either by capture date or by effective date. The public report method
 * stores the range, creates a fresh sheet and resets the cell cursor. printCommDetails then builds
 * the date filter, writes the header, fills one row per transaction through getCommDetails, and
 * ends with either a totals row or a no-values message. The sheet, the 1-based cursor mRow/mCol
 * and four running totals are instance state shared by every method, so the private methods depend
 * on the public one having created the sheet first. The finished sheet is passed to
 * Converter.ConvertFromExcel to produce the Report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;

namespace TorteBex.Companies
{
    /// <summary>
    /// Each call to CommissionTransactionsReport replaces the sheet and resets the cursor, so one
    /// instance builds one report at a time.
    /// </summary>
    public class CommissionTransactions
    {
        #region Member variables
        /// <summary>
        /// Sheet being filled; a new one is created on every report call.
        /// </summary>
        private ClosedXML mExcelView;
        private DateTime mStartDate;
        /// <summary>
        /// Inclusive upper bound, set to the last second of the chosen end day.
        /// </summary>
        private DateTime mEndDate;
        /// <summary>
        /// True filters on DateEffective, false on DateCreated (capture date).
        /// </summary>
        private bool mByEffective;
        /// <summary>
        /// Running totals, added to per data row in getCommDetails and zeroed by printCommTotals
        /// once written.
        /// </summary>
        private decimal mTotalUnInvAmount;
        private decimal mTotalUnInvTax;
        private decimal mTotalWrittenOff;
        private decimal mTotalPaid;
        /// <summary>
        /// 1-based position of the next cell to write; methods reset mCol to 1 when they finish a
        /// row.
        /// </summary>
        private int mCol = 1;
        private int mRow = 1;
        #endregion

        #region Default Constructor
        public CommissionTransactions()
        {}
        #endregion

        #region Report Methods

        public Report CommissionTransactionsReport(DateTime pStartDate, DateTime pEndDate, bool pByEffective)
        {
            mStartDate = pStartDate;
            // For an end date of 31 Jan 00:00:00 this gives 31 Jan 23:59:59, so the whole end day
            // is included.
            mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
            mByEffective = pByEffective;

            string strReportNameStr;
            List<string> criteriaList = new List<string>();
            strReportNameStr = "Commission Transactions";
            // These lines describe the report's selection rules and are passed with the report
            // name to the converter.
            criteriaList.Add("Displays all commission transactions between a date range specified.");
            criteriaList.Add("Effective date or capture date may be specified.");
            criteriaList.Add("If effective date is selected all commission transactions will be displayed if the effective date (The effective date is normally the departure date of a reservation unless manually entered or changed) falls within the date range selected.");
            criteriaList.Add("If capture date is selected all commission transactions ENTERED into the system between the date range selected will be displayed.");
            criteriaList.Add("The company that makes the booking is the entity displayed on the report.");
            mExcelView = new ClosedXML("Commission Transactions");
            // The cursor is reset because an earlier report on this instance may have left it
            // further down the sheet.
            mCol = 1;
            mRow = 1;
            printCommDetails();
            // The converter receives the caller's unadjusted dates, not mEndDate.
            return Converter.ConvertFromExcel(mExcelView, strReportNameStr, criteriaList, pStartDate, pEndDate);
        }
        private void printCommDetails()
        {
            string whereStr = "";
            // Each clause starts with " AND " because getCommDetails appends this string after its
            // own WHERE conditions; @StartDate and @EndDate are bound there, so this filter only
            // works with that method.
            whereStr += " AND SdTransactions.ExpenseTypeID = " + ((int) GarletorUtils.Enums.ExpenseTypes.kCommissionReceivable).ToString();

            if (!mByEffective)
            {
                whereStr += " AND SdTransactions.DateCreated >= @StartDate AND SdTransactions.DateCreated <= @EndDate";
            }
            else if (mByEffective)
            {
                whereStr += " AND SdTransactions.DateEffective >= @StartDate AND SdTransactions.DateEffective <= @EndDate";
            }
            // Leaves row 1 blank, so the header lands on row 2.
            mRow++;
            printCommHeader();
            // Passing false selects only transactions that have not been cancelled.
            if (getCommDetails(mStartDate, mEndDate, whereStr, false))
            {
                printCommTotals();
            }
            else
            {
                // The header has already moved the cursor to row 3, so the message lands on row 4
                // below a blank row.
                mRow++;
                mExcelView.setCellValue(mRow, 1,"No Values Returned");
            }
        }
        private void printCommHeader()
        {
            mCol = 1;
            mExcelView.setPageOrientation(true);
            // Only columns 1 to 11 get the 8-point font and left alignment here; the currency
            // columns are switched to right alignment one by one below.
            for (int i = 1; i <= 11; i++)
            {
                mExcelView.setColFontSize(i, 8);
                mExcelView.setColAlignment(i, HorizontalAlignment.Left);
            }
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            // Each write advances mCol, so this column order must match the order getCommDetails
            // writes values and the fixed columns 10, 11, 13 and 14 used by printCommTotals.
            mExcelView.setCellValue(mRow, mCol++, "Company");
            
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Inv. Number");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Folio");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Inv. Date");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Effective Date");
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy  HH:mm:ss");
            mExcelView.setCellValue(mRow, mCol++, "Capture Date");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Arrival");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Departure");
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "Guest");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Tax");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Amount");
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "User");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Written Off");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setCellValue(mRow, mCol++, "Paid");
            // Leaves the cursor at column 1 of the first data row.
            mRow++;
            mCol = 1;
        }
        private bool getCommDetails(DateTime pStartDate, DateTime pEndDate, string pWhereStr, bool pIsCancelled)
        {
            decimal decAmount = 0;
            // Snapshot of the starting row, compared at the end to tell whether any data rows were
            // written.
            int rows = mRow;
            // Taking .Date first makes this repeat normalisation harmless: an already adjusted 31
            // Jan 23:59:59 becomes 31 Jan 00:00 and then 23:59:59 again, not a time on the next
            // day.
            pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);
            // Returns thirteen columns read by index below: account name, invoice ID, reservation
            // ID, invoice issue date, effective date, capture date, arrival, departure, guest
            // name, tax, amount, user name, and the expense type of the newest non-cancelled
            // transaction that refers back through Comm_TransactionID. The left join keeps
            // transactions without a reservation, and they also pass the Conf_ReservationID IS
            // NULL test because the joined columns are null.
            string sqlStr = "SELECT (SELECT " +
                            GarletorCache.GetSharedTableName("SdAccounts") +
                            ".Name FROM " +
                            GarletorCache.GetSharedTableName("SdAccounts") +
                            " (NOLOCK) WHERE " +
                            GarletorCache.GetSharedTableName("SdAccounts") + 
                            ".AccountID = SdTransactions.AccountID), (SELECT TOP 1 SdInvoices.InvoiceID FROM SdInvoices INNER JOIN SxInvoiceTransaction (NOLOCK) ON SdInvoices.InvoiceID=SxInvoiceTransaction.InvoiceID WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled="+
                DatabaseHandler.SQLBoolean(false) + 
                "), SdTransactions.ReservationID, (SELECT TOP 1 SdInvoices.IssueDate FROM SdInvoices INNER JOIN SxInvoiceTransaction (NOLOCK) ON SdInvoices.InvoiceID=SxInvoiceTransaction.InvoiceID WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled=" +
                DatabaseHandler.SQLBoolean(false) + 
                "), SdTransactions.DateEffective, SdTransactions.DateCreated, (SELECT DateArrival FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID AND SdTransactions.ReservationID IS NOT NULL), (SELECT DateDepart "+ 
                " FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID AND SdTransactions.ReservationID IS NOT NULL), (SELECT (" + 
                GarletorCache.GetSharedTableName("SdContacts") +
                ".Firstname + ' ' + " +
                GarletorCache.GetSharedTableName("SdContacts") +
                ".Lastname) FROM " +
                GarletorCache.GetSharedTableName("SdContacts") +
                " (NOLOCK) WHERE " +
                GarletorCache.GetSharedTableName("SdContacts") +
                ".ContactID = (SELECT SdReservations.ContactID FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID)), (SdTransactions.Tax1), SdTransactions.Amount, (SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID ) AS UserName, (SELECT TOP 1 T.ExpenseTypeID from SdTransactions T (NOLOCK) where T.Comm_TransactionID=SdTransactions.TransactionID AND T.Cancel_TransactionID is null ORDER BY T.DateCreated DESC, T.TransactionID DESC) AS ExpenseTypeID FROM SdTransactions (NOLOCK) LEFT OUTER JOIN SdReservations (NOLOCK) ON SdTransactions.ReservationID = SdReservations.ReservationID WHERE  SdTransactions.VenueID = " + 
                GarletorCache.ActiveVenue.VenueID + 
                " AND SdReservations.Conf_ReservationID IS NULL";
            // True keeps only cancelled transactions and false only live ones.
            if (pIsCancelled)
            { sqlStr += " AND SdTransactions.Cancel_TransactionID IS NOT NULL"; }
            else
            { sqlStr += " AND SdTransactions.Cancel_TransactionID IS NULL"; }
            // Sorting by AccountID then DateCreated groups each company's rows together in capture
            // order.
            sqlStr += " " + pWhereStr + " ORDER BY SdTransactions.AccountID,SdTransactions.DateCreated";

            try
            {
                DBParam Param;
                List<DBParam> Params = new List<DBParam>();

                Param = new DBParam();
                Param.Name = "@StartDate";
                Param.DBType = DbType.DateTime;
                // The start is truncated to midnight so the whole first day is included.
                Param.Value = pStartDate.Date;
                Params.Add(Param);
                Param = new DBParam();
                Param.Name = "@EndDate";
                Param.DBType = DbType.DateTime;
                Param.Value = pEndDate;
                Params.Add(Param);
                foreach (DataRow dr in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sqlStr, Params)).Rows)
                {
                    // An empty company name is shown as "n/a".
                    mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(dr[0].SQLObjectGetString()) ? "n/a" : dr[0].SQLObjectGetString().Trim());
                    // An invoice ID of zero or less leaves the cell blank.
                    mExcelView.setCellValue(mRow, mCol++, dr[1].SQLObjectGetId() > 0 ? Convert.ToString(dr[1].SQLObjectGetId()) : "");
                    mExcelView.setCellValue(mRow, mCol++, dr[2].SQLObjectGetId());
                    // In the five date columns, a value equal to SqlDateTime.MinValue is shown as
                    // "n/a"; any other date is written as its ToString text.
                    mExcelView.setCellValue(mRow, mCol++, dr[3].SQLObjectGetDateTime() == SqlDateTime.MinValue.Value ? "n/a" : dr[3].SQLObjectGetDateTime().ToString());
                    mExcelView.setCellValue(mRow, mCol++, dr[4].SQLObjectGetDateTime() == SqlDateTime.MinValue.Value ? "n/a" : dr[4].SQLObjectGetDateTime().ToString());
                    mExcelView.setCellValue(mRow, mCol++, dr[5].SQLObjectGetDateTime() == SqlDateTime.MinValue.Value ? "n/a" : dr[5].SQLObjectGetDateTime().ToString());
                    mExcelView.setCellValue(mRow, mCol++, dr[6].SQLObjectGetDateTime() == SqlDateTime.MinValue.Value ? "n/a" : dr[6].SQLObjectGetDateTime().ToString());
                    mExcelView.setCellValue(mRow, mCol++, dr[7].SQLObjectGetDateTime() == SqlDateTime.MinValue.Value ? "n/a" : dr[7].SQLObjectGetDateTime().ToString());
                    // An empty guest name is shown as "Guest".
                    mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(dr[8].SQLObjectGetString()) ? "Guest" : dr[8].SQLObjectGetString().Trim());
                    decAmount = dr[9].SQLObjectGetDecimal();
                    // Tax and amount are added to the running totals as each row is written, so
                    // the totals match the listed rows.
                    mTotalUnInvTax += decAmount;
                    mExcelView.setCellValue(mRow, mCol++, decAmount);
                    decAmount = dr[10].SQLObjectGetDecimal();
                    mTotalUnInvAmount += decAmount;
                    mExcelView.setCellValue(mRow, mCol++, decAmount);
                    mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(dr[11].SQLObjectGetString()) ? "n/a" : dr[11].SQLObjectGetString().Trim());
                    // Both the write-off and paid columns reuse the row's Amount (index 10).
                    // Because index 12 holds a single expense type, at most one of the two is
                    // non-zero: an amount of 150 whose latest follow-up is a payment shows 0
                    // written off and 150 paid.
                    if (dr[12].SQLObjectGetId() == (int) GarletorUtils.Enums.ExpenseTypes.kCommissionReceivableWriteOff)
                    {
                        decAmount = dr[10].SQLObjectGetDecimal();
                        mTotalWrittenOff += decAmount;
                        mExcelView.setCellValue(mRow, mCol++, decAmount);
                    }
                    else
                        mExcelView.setCellValue(mRow, mCol++, 0);
                    if (dr[12].SQLObjectGetId() == (int)GarletorUtils.Enums.ExpenseTypes.kCommissionReceivablePaid)
                    {
                        decAmount = dr[10].SQLObjectGetDecimal();
                        mTotalPaid += decAmount;
                        mExcelView.setCellValue(mRow, mCol++, decAmount);
                    }
                    else
                        mExcelView.setCellValue(mRow, mCol++, 0);
                    mRow++;
                    mCol = 1;
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown with the same message, keeping the original as the
                // inner exception.
                throw new Exception(ex.Message, ex);
            }          
            // No rows were read when the cursor has not moved, which makes printCommDetails write
            // the no-values message.
            if (rows == mRow) return false;
            return true;
        }
        private void printCommTotals()
        {
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol, "Totals");
            // Columns 10 and 11 line up with Tax and Amount, and columns 13 and 14 with Written
            // Off and Paid; column 12 (User) stays empty.
            mCol = 10;
            mExcelView.setCellValue(mRow, mCol++, mTotalUnInvTax);
            mExcelView.setCellValue(mRow, mCol, mTotalUnInvAmount);

            mCol = 13;
            mExcelView.setCellValue(mRow, mCol++, mTotalWrittenOff);
            mExcelView.setCellValue(mRow, mCol, mTotalPaid);

            // Zeroing here means a later report on the same instance does not carry over these
            // sums.
            mTotalUnInvAmount = 0;
            mTotalUnInvTax = 0;
            mTotalWrittenOff = 0;
            mTotalPaid = 0;

            mCol = 1;
            mRow++;
        }
        #endregion
    }
}
