/*
 * Builds an Excel report of payments received from company accounts within a bank-date range, with
 * one section per payment type. GetCompaniesPaymentsReceivedReport creates the workbook and builds
 * the join, filter and ordering fragments. It then calls getBankDateDetailsAmount once per cached
 * payment type. Each call runs the query, writes a heading, one row per transaction and a subtotal
 * at the shared mRow cursor, and returns that subtotal. The caller adds the subtotals into a grand
 * total row and passes the workbook to the converter that produces the returned Report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;

namespace TorteBex.Companies
{
    public class PaymentsReceivedFromCompanies
    {
        /// <summary>
        /// Column and row cursors into the worksheet, shared by both methods.
        /// getBankDateDetailsAmount moves mRow past each section it writes, so the next payment
        /// type and the grand total land below it.
        /// </summary>
        private int mCol = 1;
        private int mRow = 1;
        /// <summary>
        /// Workbook created by GetCompaniesPaymentsReceivedReport. getBankDateDetailsAmount writes
        /// into it and expects it to exist already.
        /// </summary>
        private ClosedXML mExcelView;

        /// <summary>
        /// Method to get Company Payment Received report
        /// </summary>
        public Report GetCompaniesPaymentsReceivedReport(DateTime pStartDate, DateTime pEndDate)
        {
            mExcelView = new ClosedXML("Company Payments Received");
            var lInformation = new List<string>() {
                "This reports lists all payments received (including deposits) within a selected date range.",
                "The bank date is used to determine if the payment falls within the period selected.",
                "The report lists all transactions per payment type for companies only."
            };

            mCol = 1;
            decimal GrandTotal = 0;
            string lWhereStr = "";
            string lJoinStr = "";
            string lOrderByStr = "";

            //Join 
            lJoinStr = " LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID "
                + " LEFT OUTER JOIN SdlAccountTypes (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = SdlAccountTypes.AccountTypeID ";
            //Where
            lOrderByStr = " AND SdTransactions.AccountID IS NOT NULL "
                + " AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <> " + 2
                + " AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <>  " + 7
                + " ORDER BY " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name ";

            // The join, account filter and ordering fragments are built once and reused for every
            // payment type. They drop transactions without an account and those whose account type
            // is 2 or 7, and they order rows by account name. Without cached payment types no
            // query runs and the report has no rows.
            if (GarletorCache.PaymentTypes != null)
            {
                foreach (var item in GarletorCache.PaymentTypes)
                {
                    // Each pass replaces the filter instead of appending to it, so every query is
                    // limited to one payment type. The account filter and ORDER BY come after it
                    // because pWhereStr is appended last in the SQL text.
                    lWhereStr = " AND SdTransactions.PaymentTypeID = " + item.PaymentTypeID;
                    // Each call writes its own section and returns that type's subtotal; for
                    // example, subtotals of 1200, 0 and 350 give a grand total of 1550.
                    GrandTotal += getBankDateDetailsAmount(pStartDate, pEndDate, lJoinStr, lWhereStr + lOrderByStr, item.Name);
                }

                //Add grand total
                if (GrandTotal != 0)
                {
                    // The grand total goes in column 7, the Amount column of the section layout.
                    // It is skipped when the sum is zero, which includes the case where no rows
                    // were found at all.
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellValue(mRow, 1, "Grand Total");
                    mExcelView.setCellValue(mRow++, 7, GrandTotal);
                    // The post-increment above plus this increment leave one blank row after the
                    // grand total.
                    mRow++;
                }
            }
            // Hands the workbook, the explanatory lines and the requested range to the converter.
            return Converter.ConvertFromExcel(mExcelView, "Company Payments Received", lInformation, pStartDate, pEndDate);
        }

        /// <summary>
        /// Function gets the bankdate details amount
        /// </summary>
        public decimal getBankDateDetailsAmount(DateTime pStartDate, DateTime pEndDate, string pJoinStr, string pWhereStr, string pPaymentName)
        {
            decimal TransactionAmount = 0;
            decimal TotalAmount = 0;
            // isData marks whether any row came back, so the Total line appears only for non-empty
            // sections. isFirstTime writes the heading rows once, before the first data row, so a
            // payment type with no transactions leaves nothing on the sheet.
            bool isData = false;
            bool isFirstTime = true;
            // Moves the end to the last second of its day, so the inclusive BankDate <= @EndDate
            // test covers the whole final day. Any time of day becomes 23:59:59 of that same day,
            // while the start is truncated to midnight below.
            pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);

            try
            {

                // Selects reservation ID, effective date, created date, bank date, account name,
                // comment, amount and user name, read below by position as row[0] to row[7]. It
                // drops cancelled transactions (those with Cancel_TransactionID set) and those
                // without a payment type, and keeps only the active venue.
                string lTransactionsSql = "SELECT "
                                        + "  SdTransactions.ReservationID"
                                        + ", SdTransactions.DateEffective"
                                        + ", SdTransactions.DateCreated"
                                        + ", SdTransactions.BankDate"
                                        + ", (SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID) AS AccountName"
                                        + ", SdTransactions.Comments"
                                        + ", SdTransactions.Amount"
                                        + ", (SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID " +
                                        ") AS UserName "
					                    +" FROM SdTransactions WITH (NOLOCK) LEFT OUTER JOIN SdlPaymentTypes WITH (NOLOCK) ON SdlPaymentTypes.PaymentTypeID = SdTransactions.PaymentTypeID " +
                                        " "+ pJoinStr + " WHERE SdTransactions.BankDate >= @StartDate AND SdTransactions.BankDate <= @EndDate AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.VenueID="+ GarletorCache.ActiveVenue.VenueID
                                        + " AND SdTransactions.PaymentTypeID IS NOT NULL " + pWhereStr;

                // Only the two dates are passed as parameters; the join and filter fragments and
                // the venue ID are concatenated into the SQL text.
                List<DBParam> lParams = new List<DBParam>();
                DBParam lParam;
                lParam.Name = "@StartDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pStartDate.Date;
                lParams.Add(lParam);

                lParam.Name = "@EndDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pEndDate;
                lParams.Add(lParam);

                DataTable lDataTransactionsTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lTransactionsSql, lParams));
                foreach (DataRow row in lDataTransactionsTable.Rows)
                {
                    // mCol is reset for every row so each transaction starts in column 1.
                    TransactionAmount = 0;
                    mCol = 1;
                    isData = true;

                    //print columns headers
                    if (isFirstTime == true)
                    {
                        // The payment type name goes on its own bold row. The next row holds the
                        // eight column headings: Folio, Effective, Captured, Bank Date, Company,
                        // Comment, Amount and User.
                        mExcelView.setRowFontBold(mRow);
                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColFormat(mCol, "@");
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow++, mCol, pPaymentName);

                        mExcelView.setRowFontBold(mRow);
                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColFormat(mCol, "@");
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, mCol++, "Folio");

                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColWidth(mCol, 12);
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, mCol++, "Effective");

                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColWidth(mCol, 18);
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy  HH:mm:ss");
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, mCol++, "Captured");

                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColWidth(mCol, 18);
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy  HH:mm:ss");
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, mCol++, "Bank Date");

                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColFormat(mCol, "@");
                        mExcelView.setColWidth(mCol, 16);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, mCol++, "Company");

                        mExcelView.setColFontSize(mCol, 12);
                        mExcelView.setColFormat(mCol, "@");
                        mExcelView.setColWidth(mCol, 16);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, mCol++, "Comment");

                        mExcelView.setColFontSize(mCol, 17);
                        mExcelView.setColWidth(mCol, 17);
                        // The Amount column is column 7 and uses the workbook's currency format.
                        // The section and grand total rows write to this same column index.
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mRow, mCol++, "Amount");

                        mExcelView.setColFontSize(mCol, 15);
                        mExcelView.setColFormat(mCol, "@");
                        mExcelView.setColWidth(mCol, 20);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                        // The last heading post-increments mRow so data starts on the row below,
                        // and mCol goes back to 1 for the first data row.
                        mExcelView.setCellValue(mRow++, mCol++, "User");
                        mCol = 1;
                        isFirstTime = false;
                    }

                    // A reservation ID of zero or less leaves the Folio cell empty but still
                    // advances mCol, so later values stay under their headings.
                    if (SBase.Utils.SQLObjectGetId(row[0]) > 0)
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(row[0]));
                    }
                    else
                    {
                        mCol++;
                    }

                    // Effective and Bank Date are written as text through ToString, while Captured
                    // is written as a DateTime value.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[1]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[2]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[3]).ToString());
                    // An empty account name is shown as Guest.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[4]) == "" ? "Guest" : SBase.Utils.SQLObjectGetString(row[4]).Trim());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[5]).Trim());
                    // Each amount adds to the section subtotal that is returned to the caller.
                    TransactionAmount = SBase.Utils.SQLObjectGetDecimal(row[6]);
                    TotalAmount += TransactionAmount;
                    mExcelView.setCellValue(mRow, mCol++, TransactionAmount); //Amount
                    // The User write post-increments mRow, moving on to the next data row.
                    mExcelView.setCellValue(mRow++, mCol++, SBase.Utils.SQLObjectGetString(row[7]).Trim());
                }
                // The subtotal goes in column 7, followed by a blank row before the next section,
                // the same layout as the grand total.
                if (isData)
                {
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellValue(mRow, 1, "Total");
                    mExcelView.setCellValue(mRow++, 7, TotalAmount);
                    mRow++;
                }
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a new Exception with the same message and the
                // original as inner exception, so no partial total is returned.
                throw new Exception(e.Message, e);
            }
            return TotalAmount;
        }
    }
}
