/*
 * Builds a detailed sheet of cancelled invoices, with each invoice's line items grouped under a
 * header and closed by a total. The public report method builds a join to the shared accounts
 * table and a where clause that leaves out Company and Agent account types. It then calls
 * getInvTransactions with the cancelled flag set and the caller's date filter. getInvTransactions
 * runs one query ordered by invoice ID and writes rows through the shared mRow and mCol cursor
 * fields, starting a new group whenever the ID changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using GarletorUtils;
using SBase;
using TorteBex.ReportConverter;
using DatabaseHandlers;
using GarletorUtils.Structs;

namespace TorteBex.Companies
{
    public class CancelledCompanyInvoices
    {
        private ClosedXML mExcelView;

        /// <summary>
        /// Lists the details of all cancelled company invoices in the date range
        /// </summary>
        public Report GetCancelledCompanyInvoicesReport(DateTime pStartDate, DateTime pEndDate, int pDateFilter)
        {
            // The sheet title carries the selected range as day/month/year, using only the date
            // part of each bound.
            mExcelView = new ClosedXML("Detailed Cancelled Company Invoices: " + pStartDate.Date.ToString("dd/MM/yyyy") + " to " + pEndDate.Date.ToString("dd/MM/yyyy"));

            List<string> lExtraInfo = new List<string>();

            lExtraInfo.Add("This report list all details contained on all cancelled invoices issued to all companies between a selected date range." +
           		 "Invoices are listed in order of invoice number.");
            lExtraInfo.Add("The report may be produced by effective, cancelled or creation date.");
            lExtraInfo.Add("Effective date is the date the invoice becomes effective and is normally the same as the capture date (i.e. the date the invoice was created), but may be changed to reflect a more accurate date.");
            lExtraInfo.Add("Cancelled date is the date the invoice was cancelled on.");
            lExtraInfo.Add("The creation date may not be changed and is the date the invoice was created (captured).");
            lExtraInfo.Add("The report lists the items that were on each cancelled invoice as well as the amounts of each cancelled invoice.");

            //output all cancelled company invoices
            string lWhereStr = "";
            // The join brings in the account's type so the where clause can leave out invoices on
            // Company or Agent type accounts; invoices with no account are dropped by the IS NOT
            // NULL test. Both strings begin with a space, and the where string with AND, so they
            // can be appended straight after the fixed query text.
            string lJoinStr = "";
            //spwcial join so we could filter out the company and agent accounts
            lJoinStr = " LEFT OUTER JOIN " + 
                                GarletorCache.GetSharedTableName("SdAccounts") 
                                + " (NOLOCK) ON "
                                + GarletorCache.GetSharedTableName("SdAccounts") 
                                + ".AccountID = SdInvoices.AccountID " 
                                + " LEFT OUTER JOIN SdlAccountTypes (NOLOCK) ON "
                                + GarletorCache.GetSharedTableName("SdAccounts") 
                                + ".AccountTypeID = SdlAccountTypes.AccountTypeID ";
            //filter out any account which is Agent or Company
            
            lWhereStr = " AND SdInvoices.AccountID IS NOT NULL " + 
                           " AND "  + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <> "+ (int)GarletorUtils.Enums.AccountTypes.Company + 
                           " AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <> " + (int)GarletorUtils.Enums.AccountTypes.Agent;

            //SetUpCancelled sheets
            mExcelView.setColAlignment(1, HorizontalAlignment.Left);
            // Column 1 holds the item text and column 2 the amounts; widths are set before any
            // rows are written.
            mExcelView.setColWidth(1, 35);
            mExcelView.setColWidth(2, 18);
            // Search for cancelled invoices.
            getInvTransactions(pStartDate, pEndDate, lWhereStr, lJoinStr, true, pDateFilter);
            return Converter.ConvertFromExcel(mExcelView, "Detailed Cancelled Company Invoices", new List<string>(), lExtraInfo, pStartDate, pEndDate,false);
        
        }

       
        /// <summary>
        /// get tranaction for an invoice based on parameters  - see comments inside
        /// </summary>
        /// <param name="pStartDate">start date for transaction range</param>
        /// <param name="pEndDate">end date for transaction range</param>
        /// <param name="pWhereStr">where strig from filter </param>
        /// <param name="pJoinStr">join string from filter</param>
        /// <param name="pIsCancelled">if we are doing cancelled transactions report or just active</param>
        private void getInvTransactions(DateTime pStartDate, DateTime pEndDate, string pWhereStr, string pJoinStr, bool pIsCancelled, int pDateFilter)
        {
            decimal sTransactionsTotal = 0;

            // ID of the invoice whose rows were written last. It is 0 before the first row, which
            // is how the loop knows not to write a total above the first header.
            int lLastInvoiceID=0;
            int lCurrInvoiceID = 0;

            // Running sum of the current invoice's item amounts, reset to 0 each time a total row
            // is written.
            decimal lTotalSheet = 0;

            string lDateStr="";

            // Chooses which invoice date the range applies to: IssueDate for Effective,
            // DateCreated for Created, CancelDate for Cancelled. Example: a caller passing 3 gets
            // invoices whose CancelDate falls in the range.
            if (pDateFilter == (int)DateFilter.Effective)
            {
                lDateStr = " SdInvoices.IssueDate >=@StartDate AND SdInvoices.IssueDate <=@EndDate ";
            }
            else if (pDateFilter == (int)DateFilter.Created)
            {
                lDateStr = " SdInvoices.DateCreated >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            }
            else if (pDateFilter == (int)DateFilter.Cancelled)
            {
                lDateStr = "SdInvoices.CancelDate >=@StartDate  AND SdInvoices.CancelDate <=@EndDate ";
            }
           
            // The query returns one row per invoice item. Columns 0 to 6 describe the invoice (ID,
            // comments, creation date, creator name, cancel date, canceller name, cancel reason),
            // and columns 7 and 8 hold the item comment and amount. Ordering by InvoiceID first
            // keeps each invoice's items together, which the group-change test in the loop relies
            // on. The item-level cancelled filter is appended only when pIsCancelled is false, so
            // this report, which passes true, lists items whatever their own flag.
            try
            {
                   //Get Invoice Transactions for the passed filters
                    string lStrSQL = "SELECT SdInvoices.InvoiceID, SdInvoices.Comments, SdInvoices.DateCreated, " +
                            " (SELECT (SdUsers.Firstname + ' ' + SdUsers.LastName) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdInvoices.UserID) AS UserName, " +
                            " SdInvoices.CancelDate, " +
                            " (SELECT (SdUsers.Firstname + ' ' + SdUsers.LastName) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdInvoices.Cancel_UserID) AS UserName, SdInvoices.CancelReason, " +

                            " SdTransactions.Comments, SxInvoiceTransaction.Amount " +

                            " FROM SdTransactions " +
                            " INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
                            " INNER JOIN SdInvoices (NOLOCK) ON SdInvoices.InvoiceID = SxInvoiceTransaction.InvoiceID" + pJoinStr +

                            " WHERE SdInvoices.IsCancelled =  " + DatabaseHandler.SQLBoolean(pIsCancelled) + " AND " + lDateStr + pWhereStr +
                            (!pIsCancelled ? " AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) : "") +

                            " ORDER BY SdInvoices.InvoiceID,SdTransactions.ProductID,SdTransactions.LevyID, SdTransactions.ExpenseTypeID,SdTransactions.PaymentTypeID";

                    List<DBParam> lParam = new List<DBParam>();

                     DBParam dbPM = new DBParam();
                         dbPM.Name = "@StartDate";
                         dbPM.DBType = DbType.DateTime;
                         // The start bound is cut to midnight so the whole first day is included.
                         dbPM.Value = pStartDate.Date;
                         lParam.Add(dbPM);

                    dbPM = new DBParam();
                        dbPM.Name = "@EndDate";
                        dbPM.DBType = DbType.DateTime;
                        // The end bound is moved to the last second of the end day. Example: an
                        // end date at 14:00 becomes 23:59:59 on that same day.
                        dbPM.Value = pEndDate.Date.AddDays(1).AddSeconds(-1);
                        lParam.Add(dbPM);

                    DataSet ds = HelperClass.GetDataSet2(lStrSQL,lParam);

                    //loop to the results
                    foreach (System.Data.DataRow dsRow in HelperClass.GetDataSetTable(ds).Rows)
                    {
                        // A new invoice ID closes the previous group with a total row and one
                        // blank row, then opens a new group with its header rows. Further rows for
                        // the same invoice only reach the item-writing code.
                        lCurrInvoiceID = Utils.SQLObjectGetId(dsRow[0]);
                        //check to see if we are dealing with different invoice
                        if (lCurrInvoiceID != lLastInvoiceID)
                        {
                            //check to see if its the first record from db so we dont print totals in a sheet thats totaly empty
                            if (lLastInvoiceID != 0)
                            {
                                mCol = 1;
                                //update the total ammount cell
                                mExcelView.setRowFontBold(mRow);
                                mExcelView.setCellValue(mRow, mCol, "Total");
                                mCol++;
                                // The amount column is right-aligned and given the currency format
                                // each time a total or item amount is written to it.
                                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                                mExcelView.setCellValue(mRow, mCol, (decimal)lTotalSheet);
                                mCol++;
                                //reset totals
                                lTotalSheet = 0;

                                //create an empty row and go to the next one
                                mRow++;
                                // The two increments leave one empty row between this invoice's
                                // total and the next invoice's header.
                                mRow++;
                            }

                            mCol = 1;
                            mExcelView.setRowFontBold(mRow);
                            mExcelView.setRowFontSize(mRow, 9);
                            mExcelView.setCellValue(mRow, mCol, "Invoice No. " + lCurrInvoiceID.ToString());
                            mRow++;
                            // Columns 1 and 2 are merged on the description row so the combined
                            // comment, creation date and creator text spans both the item and
                            // amount columns.
                            mExcelView.mergeAndAlign(mRow, mCol, mRow, 2, HorizontalAlignment.Left, VerticalAlignment.Center);
                            mExcelView.setCellValue(mRow, mCol, Utils.SQLObjectGetString(dsRow[1]).Trim() + " - Generated on : " + Utils.SQLObjectGetDateTime(dsRow[2]).ToString("dd/MM/yyyy") + " - By: " + Utils.SQLObjectGetString(dsRow[3]).Trim()  );
                            mCol = 1;
                            mRow++;
                            // The cancellation line is written only when the range was filtered by
                            // cancelled date; for the other two filters the header stays two rows
                            // high.
                            if (pDateFilter == (int)DateFilter.Cancelled)
                            {
                                mCol = 1;
                                mExcelView.setCellValue(mRow, mCol, "Cancelled on : " + Utils.SQLObjectGetDateTime(dsRow[4]).ToString("dd/MM/yyyy"
                                        ) + " - By: " + Utils.SQLObjectGetString(dsRow[5]).Trim() + " - Reason: " + Utils.SQLObjectGetString(dsRow[6]).Trim());
                                mRow++;
                            }
                        }
                        mCol = 1;
                        //set the text
                        mExcelView.setCellValue(mRow, mCol, Utils.SQLObjectGetString(dsRow[7]).Trim());
                        mCol++;
                        //get the charge for the transaction based on the IDs 
                        sTransactionsTotal = Utils.SQLObjectGetDecimal(dsRow[8]);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellValue(mRow, mCol, (decimal)sTransactionsTotal);
                        mCol++;

                        // Example: items of 100.00 and 50.00 on one invoice leave 150.00 here.
                        // That value is written as the invoice's Total row once the next invoice
                        // ID appears or the rows run out.
                        lTotalSheet = lTotalSheet + Utils.SQLObjectGetDecimal(dsRow[8]);

                        mRow++;
                        // Set after the row is written so the next pass compares its ID against
                        // this invoice.
                        lLastInvoiceID = lCurrInvoiceID;

                    }

                    //check to see if its the last record from db and we havent printed a ftotal value(if the thing above is less / eq then 0, then its probably a with no records to print)
                    //if we havent printed a total value - print it
                    if (lLastInvoiceID != 0)
                    {
                        // After the loop the last invoice has no later ID change to close it, so
                        // its total is written here. When the query returned no rows the ID is
                        // still 0 and nothing is written.
                        mCol = 1;
                        //update the total ammount cell
                        mExcelView.setRowFontBold(mRow);
                        mExcelView.setCellValue(mRow, mCol, "Total");
                        mCol++;
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellValue(mRow, mCol, (decimal)lTotalSheet);
                        mCol++;
                        //create an empty row
                        //reset totals
                        lTotalSheet = 0;
                        
                        mRow++;
                        mRow++;
                    }
            }
            catch (Exception ex)
            {
                // A failure while querying or writing cells is rethrown as a new exception with
                // the same message, keeping the original as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Write cursor used by getInvTransactions: mRow is the next row to write and mCol the
        /// current column, both 1-based and starting at 1 for a new instance.
        /// </summary>
        private int mCol = 1;
        private int mRow = 1;

        /// <summary>
        /// Values that pDateFilter is compared against; Effective is 1, so Created is 2 and
        /// Cancelled is 3.
        /// </summary>
        private enum DateFilter
        {             
            Effective=1,
            Created,
            Cancelled
         }
    }
}
