/*
 * Builds a one-sheet spreadsheet report of cancelled invoices over a date range and hands it to
 * ReportConverter for output. GetCancelledInvoiceDetailsReport creates the ClosedXML sheet, picks
 * which invoice date column filters the range, writes a formatted 14-column header row and then
 * calls getChargeExpensePaymentAmounts. That method runs a single SQL query and appends one row
 * per invoice, followed by a bold totals row. The two methods share mExcelView, mRow and mCol: the
 * header leaves mRow on the first data row and the data writer continues from there, so the header
 * must be written first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using GarletorUtils;

namespace TorteBex.Invoices
{
    /// <summary>
    /// The sheet and a row/column cursor are kept as fields so that the header writer and the data
    /// writer share one write position; mRow starts at 1 and both methods advance it.
    /// </summary>
    public class CancelledInvoiceDetails
    {
        private ClosedXML mExcelView;
        /// <summary>
        /// Current 1-based column, reset to 1 at the start of each row that is written.
        /// </summary>
        private int mCol = 1;
        /// <summary>
        /// Current 1-based row; row 1 holds the header.
        /// </summary>
        private int mRow = 1;

        /// <summary>
        /// The values match the pByDate codes: 0 filters on IssueDate, 1 on DateCreated and 2 on
        /// CancelDate.
        /// </summary>
        private enum ByDate { EffectiveDate, CreatedDate, Cancelled };
        /// <summary>
        /// Returns the finished report for pStartDate to pEndDate, with pByDate choosing the date
        /// column used for filtering (see ByDate). Both dates are turned into whole-day bounds
        /// later, so the range covers every moment of the end day.
        /// </summary>
        public Report GetCancelledInvoiceDetailsReport(DateTime pStartDate, DateTime pEndDate, int pByDate)
        {
            mExcelView = new ClosedXML("Cancelled Invoice Details");
            // Explanatory lines that are passed to ReportConverter together with the sheet.
            List<string> subheading = new List<string> { "This report lists all the cancelled invoices for the period selected.",
                                                         "The effective date, cancellation or created date can be used as the selection criteria." ,
                                                         "The effective date is the date that appears on the invoice. It is set as the creation date unless altered." ,
                                                         "The report displays all detail contained on an invoice including the user that cancelled the invoice and cancellation reason."
            };

            string dateStr = "";
            // The chosen clause is pasted straight into the WHERE of the query. It names only the
            // @StartDate and @EndDate parameters, whose values are bound separately in
            // getChargeExpensePaymentAmounts.
            switch (pByDate)
            {
                case (int)ByDate.EffectiveDate:
                    dateStr = " SdInvoices.IssueDate >=@StartDate AND SdInvoices.IssueDate <=@EndDate ";
                    break;
                case (int)ByDate.CreatedDate:
                    dateStr = " SdInvoices.DateCreated >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
                    break;
                case (int)ByDate.Cancelled:
                    dateStr = "SdInvoices.CancelDate >=@StartDate  AND SdInvoices.CancelDate <=@EndDate ";
                    break;
                default:
                    break;
            }

            // Each block below sets the format, 8-point font, width and alignment for a whole
            // column, then writes the caption and advances mCol. The columns end up numbered 1 to
            // 14 in this order, and the data rows must write their values in the same order.
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setPageOrientation(true);
            // '@' is the Excel text format, so values in this column are stored as text.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Inv. No.");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created By");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Guest");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Account");

            // Charges, Expenses, Payments and Total (columns 8 to 11) use the sheet's currency
            // format and right alignment; the totals row later writes into these same columns.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Charges");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Expenses");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Payments");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Total");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Cancelled");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Cancelled User");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Cancelled Reason");
            // Move past the header so that data starts on row 2.
            mRow++;

            // Passing true selects cancelled invoices and their cancelled invoice-transaction
            // links. It also drops the arrival, departure and nights columns, which have no header
            // in this layout.
            getChargeExpensePaymentAmounts(pStartDate, pEndDate, dateStr, true);
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, "Cancelled Invoice Details", subheading, pStartDate, pEndDate);
           
        }

        /// <summary>
        /// Runs one query for all invoices whose IsCancelled equals pIsCancelled and whose date
        /// (per pDateStr) falls in the range. It writes one row per invoice from mRow onward and
        /// then a totals row. With pIsCancelled false, the row layout gains three reservation
        /// columns after Folio and loses the three cancellation columns.
        /// </summary>
        private void getChargeExpensePaymentAmounts(DateTime pStartDate, DateTime pEndDate, string pDateStr, bool pIsCancelled)
        {
            decimal charges = 0;
            decimal expenses = 0;
            decimal payments = 0;
            // Inside the loop this holds the per-row sum; it is reused for the grand total
            // afterwards.
            decimal finalTotal = 0;
            decimal grandTotalCharges = 0;
            decimal grandTotalExpenses = 0;
            decimal grandTotalPayments = 0;
            // Set once any row is read; it decides between writing the totals row and writing the
            // no-data message.
            bool rows = false;
            try
            {
                // Each of the three sums adds invoice-transaction amounts whose IsCancelled flag
                // matches the invoice's own flag, and skips transactions that carry a
                // Cancel_TransactionID. A transaction counts as a charge if it has a product or
                // levy, as an expense if it has an expense type, and as a payment if it has a
                // payment type. The contacts and accounts tables are named through
                // GarletorCache.GetSharedTableName.
                string query = @" SELECT SdInvoices.InvoiceID, SdInvoices.IssueDate,SdInvoices.DateCreated,(SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers (NOLOCK) " +
                                                                      " WHERE SdUsers.UserID=SdInvoices.UserID) AS UserName, SdInvoices.ReservationID," +
                                                                      "(SELECT SdReservations.DateArrival FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID)," +
                                                                      "(SELECT SdReservations.DateDepart FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID)," +
                                                                      "(SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname + ' - '  + " + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) " +
                                                                      " WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".Contactid= (SELECT SdReservations.ContactID FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID)) AS Guest ," +
                                                                      "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) " +
                                                                      " WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdInvoices.AccountID) AS Account,SdInvoices.CancelDate," +
                                                                      "(SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdInvoices.Cancel_UserID) AS CancUserName, SdInvoices.CancelReason,"+
                                                                      "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
                                                                      " LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID   = " +
                                                                      "SdTransactions.TransactionID WHERE SxInvoiceTransaction.InvoiceID =  SdInvoices.InvoiceID  AND SxInvoiceTransaction.IsCancelled = " +
                                                                      DatabaseHandler.SQLBoolean(pIsCancelled) + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
                                                                      "(SdTransactions.ProductID IS NOT NULL OR SdTransactions.LevyID IS NOT NULL)) as Charges," +
                                                                      "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
                                                                      " LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID   = " +
                                                                      "SdTransactions.TransactionID WHERE SxInvoiceTransaction.InvoiceID =  SdInvoices.InvoiceID  AND SxInvoiceTransaction.IsCancelled = " +
                                                                      DatabaseHandler.SQLBoolean(pIsCancelled) + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
                                                                      "SdTransactions.ExpenseTypeID IS NOT NULL) as Expenses," +
                                                                      "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
                                                                      " LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID   = " +
                                                                      "SdTransactions.TransactionID WHERE SxInvoiceTransaction.InvoiceID =  SdInvoices.InvoiceID  AND SxInvoiceTransaction.IsCancelled = " +
                                                                      DatabaseHandler.SQLBoolean(pIsCancelled) + " AND SdTransactions.Cancel_TransactionID IS NULL AND " +
                                                                      "SdTransactions.PaymentTypeID IS NOT NULL) as Payments FROM SdInvoices (NOLOCK) WHERE " +
                                                                      pDateStr + " AND SdInvoices.IsCancelled   =  "+
                                                                      DatabaseHandler.SQLBoolean(pIsCancelled);

                // The dates are passed as query parameters instead of as text in the query.
                List<GarletorUtils.Structs.DBParam> dbParams = new List<GarletorUtils.Structs.DBParam>();
                GarletorUtils.Structs.DBParam param = new GarletorUtils.Structs.DBParam();
                param.Name = "@StartDate";
                param.DBType = DbType.DateTime;
                // The start is cut to midnight so the whole first day is included.
                param.Value = pStartDate.Date;
                dbParams.Add(param);
                param = new GarletorUtils.Structs.DBParam();
                param.Name = "@EndDate";
                param.DBType = DbType.DateTime;
                // The end becomes the last second of the end day. For example, an end date of
                // 31/03 at 14:00 gives 31/03 23:59:59, so invoices stamped later that day still
                // pass the <= test.
                param.Value = pEndDate.Date.AddDays(1).AddSeconds(-1);
                dbParams.Add(param);


                // Results are read by position: 0 InvoiceID, 1 IssueDate, 2 DateCreated, 3
                // creating user, 4 ReservationID, 5 arrival, 6 departure, 7 Guest, 8 Account, 9
                // CancelDate, 10 cancelling user, 11 CancelReason, 12 Charges, 13 Expenses, 14
                // Payments. Adding or reordering a select item shifts every later index.
                foreach (DataRow dr in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(query, dbParams)).Rows)
                {
                    rows = true;
                    charges = Utils.SQLObjectGetDecimal(dr[12]);
                    expenses = Utils.SQLObjectGetDecimal(dr[13]);
                    payments = Utils.SQLObjectGetDecimal(dr[14]);
                    // Reset to column 1 for each invoice; values are then written left to right in
                    // header order.
                    mCol = 1;
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(dr[0]));
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(dr[1]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(dr[2]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(dr[3]));
                    // The folio is the reservation number as text, or blank when the id reads as
                    // -1.
                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(dr[4]) != -1 ? Convert.ToInt32(dr[4]).ToString() : "");
                    // Only the non-cancelled layout writes arrival, departure and a night count.
                    // Nights are the whole days from arrival to departure, so arrival 01/03 and
                    // departure 04/03 gives 3. When either date reads as SqlDateTime.MinValue, the
                    // three cells are left blank so that later columns keep their place.
                    if (!pIsCancelled)
                    {
                        if (Utils.SQLObjectGetDateTime(dr[5]) != SqlDateTime.MinValue && Utils.SQLObjectGetDateTime(dr[6])!= SqlDateTime.MinValue)
                        {
                            mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(dr[5]).ToString());
                            mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(dr[6]).ToString());
                            mExcelView.setCellValue(mRow, mCol++, ((TimeSpan)(Utils.SQLObjectGetDateTime(dr[6]) - Utils.SQLObjectGetDateTime(dr[5]))).Days.ToString());
                        }
                        else
                        {
                            mExcelView.setCellValue(mRow, mCol++, "");
                            mExcelView.setCellValue(mRow, mCol++, "");
                            mExcelView.setCellValue(mRow, mCol++, "");
                        }
                    }

                    // An empty Guest name is shown as POS, and an empty Account name is shown as
                    // Guest.
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetString(dr[7]) != "" ? Utils.SQLObjectGetString(dr[7]) : "POS"));
                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetString(dr[8]) != "" ? Utils.SQLObjectGetString(dr[8]) : "Guest"));
                    mExcelView.setCellValue(mRow, mCol++, charges.ToString());
                    mExcelView.setCellValue(mRow, mCol++, expenses.ToString());
                    mExcelView.setCellValue(mRow, mCol++, payments.ToString());
                    // Grand totals build up per category. The row total is the plain sum of the
                    // three amounts, so 100, 15 and 40 give 155.
                    grandTotalCharges += charges;
                    grandTotalExpenses += expenses;
                    grandTotalPayments += payments;
                    finalTotal = charges + expenses + payments;
                    mExcelView.setCellValue(mRow, mCol++, finalTotal.ToString());

                    // Cancellation details fill columns 12 to 14; a missing cancel date is left
                    // blank.
                    if (pIsCancelled)
                    {
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(dr[9]) != SqlDateTime.MinValue ? Utils.SQLObjectGetDateTime(dr[9]).ToString() : "");
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(dr[10]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(dr[11]));
                    }
                    mRow++;
                }
                // The totals row is written only when the query returned rows; otherwise a single
                // message goes in column 1.
                if (rows)
                {
                    // The sum of the three category totals equals the sum of all the per-row
                    // totals.
                    finalTotal = grandTotalCharges + grandTotalExpenses + grandTotalPayments;
                    mCol = 1;
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellValue(mRow, mCol++, "Total");
                   
                    // Jump to the Charges column: column 8 in the cancelled layout, or column 11
                    // when the three reservation columns sit in front of it.
                    if (pIsCancelled)
                    {
                        mCol = 8;
                    }
                    else
                    {
                        mCol = 11;
                    }
                    mExcelView.setCellValue(mRow, mCol++, grandTotalCharges.ToString());
                    mExcelView.setCellValue(mRow, mCol++, grandTotalExpenses.ToString());
                    mExcelView.setCellValue(mRow, mCol++, grandTotalPayments.ToString());
                    mExcelView.setCellValue(mRow, mCol++, finalTotal.ToString());
                    mRow ++;
                }
                else
                {
                    mExcelView.setCellValue(mRow++, 1, "No Values were returned.");
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure in a new exception with the same message and keeps the
                // original as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
