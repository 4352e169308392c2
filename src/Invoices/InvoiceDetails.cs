/*
 * Builds a spreadsheet report of invoices whose issue, creation or cancellation date falls within
 * a date range, then converts it into a Report. GetInvoiceDetailsReport sets up the sheet, writes
 * a formatted header row of fourteen columns and picks an SQL date condition.
 * getChargeExpensePaymentAmounts runs one query with that condition and writes one row per
 * invoice, then a bold grand-total row. Both methods share the sheet and the mRow/mCol cursor
 * fields, so the header must be written before the data rows, and each write moves the cursor
 * forward.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using TorteBex;
using DatabaseHandlers;
using GarletorUtils;
using SBase;

namespace TorteBex.Invoices {    
	/// <summary>
	/// Holds one sheet per report call; an instance is not meant to be shared while a report is
	/// being built.
	/// </summary>
	public class InvoiceDetails {
        /// <summary>
        /// Created anew by each GetInvoiceDetailsReport call and filled by both methods before it
        /// is handed to the converter.
        /// </summary>
        private ClosedXML mExcelView;        
		/// <summary>
		/// Write cursor, 1-based. mCol is reset to 1 at the start of each row, and mRow only ever
		/// grows, one per written row.
		/// </summary>
		private int mCol = 1;
		private int mRow = 1;

        #region Enums

        /// <summary>
        /// Compared as an int against pByDate, so callers pass 0, 1 or 2 rather than the enum
        /// itself.
        /// </summary>
        private enum ByDate
        {
            EffectiveDate = 0,
            CreatedDate = 1,
            Cancelled = 2
        }

        #endregion

        
        /// <summary>
        /// Returns the converted report for the range; pByDate chooses which invoice date column
        /// the range is tested against.
        /// </summary>
        public Report GetInvoiceDetailsReport(System.DateTime pStartDate, System.DateTime pEndDate, int pByDate)
		{
    		// The string passed to the constructor is the sheet's title.
    		mExcelView = new ClosedXML("Invoice Details");     
			
            // These explanatory lines are not written into the sheet; they go to the converter
            // together with the sheet.
            var lInfo = new List<string> { "This report lists all invoices per  reservation within a selected period.",
            "The effective or creation date can be used as the selection criteria.",
            "The effective date is the date that appears on the invoice. It is set as the creation date unless altered. ",
            "The report displays the invoice number, effective and creation dates, user who created the invoice, folio number, arrival and departure dates, nights, guest name. account, charges, expenses, payments and the total.",
             };


            string lSqlStr = "";

            // The fragment uses @StartDate and @EndDate placeholders, which
            // getChargeExpensePaymentAmounts binds as parameters. The fragment itself is spliced
            // verbatim into the WHERE clause.
            if (pByDate == (int)ByDate.EffectiveDate)
            {
                lSqlStr = " SdInvoices.IssueDate >=@StartDate AND SdInvoices.IssueDate <=@EndDate ";
            }
            else if (pByDate == (int)ByDate.CreatedDate)
            {
                lSqlStr = " SdInvoices.DateCreated >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            }
            else if (pByDate == (int)ByDate.Cancelled)
            {
                lSqlStr = "SdInvoices.CancelDate >=@StartDate  AND SdInvoices.CancelDate <=@EndDate ";
            }

            // mRow is not reset here, so on a new instance the header lands on row 1.
            mCol = 1;

            // Each header block sets the format, font size, width and alignment for the whole
            // column, then writes its caption and advances mCol. The data rows rely on these
            // column-wide settings.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setPageOrientation(true);
            // "@" is the Excel text format, which keeps invoice numbers as written.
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
            mExcelView.setColWidth(mCol, 7);            
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);            
            mExcelView.setCellValue(mRow, mCol++, "Arrival");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);            
            mExcelView.setCellValue(mRow, mCol++, "Departure");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 6);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);            
            mExcelView.setCellValue(mRow, mCol++, "Nights");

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

            // The four money columns, 11 to 14, share the sheet's currency format. The grand-total
            // row in non-cancelled mode starts at column 11 to line up with them.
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

            // Data rows start directly below the header.
            mRow = mRow + 1;
			// Always called with pIsCancelled false here, so the rows use the fourteen-column
			// layout that matches this header.
			getChargeExpensePaymentAmounts(pStartDate,pEndDate, lSqlStr, false);

            // Must run after the rows are written, since the converter reads the filled sheet.
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, "Invoices Report", lInfo, pStartDate, pEndDate);

      }


        private void getChargeExpensePaymentAmounts(System.DateTime pStartDate, System.DateTime pEndDate, string pDateStr, bool pIsCancelled)
        {			
        	// Per-row amounts are overwritten on each row. The lGrandTotal values accumulate
        	// across all rows for the final total line.
        	decimal lChargeAmount = 0;
			decimal lExpensesAmount = 0;
			decimal lPaymentsAmount= 0;
			decimal lTotalAmount = 0;
            decimal lGrandTotalOfCharges = 0;
			decimal lGrandTotalOfExpenses = 0;
			decimal lGrandTotalOfPayments = 0;
			bool lDataExists = false;


            try
            {  
                // Result columns by index: 0 invoice id, 1 issue date, 2 created date, 3 creator
                // name, 4 reservation id, 5 arrival, 6 departure, 7 guest, 8 account, 9 cancel
                // date, 10 canceller, 11 cancel reason, 12 charges, 13 expenses, 14 payments. The
                // row loop reads them by these positions, so reordering the SELECT breaks it.
                // Contact and account table names come from GarletorCache; the other table names
                // are fixed. Each money subquery filters on SdTransactions columns after its LEFT
                // OUTER JOIN, so link rows without a matching transaction drop out. Transactions
                // carrying a Cancel_TransactionID are excluded. Charges are rows with a product or
                // levy, expenses are rows with an expense type, and payments are rows with a
                // payment type.
                string lQuery = " SELECT SdInvoices.InvoiceID, " +
                                       "SdInvoices.IssueDate, " +
                                       "SdInvoices.DateCreated, " +
                                       "(SELECT SdUsers.Firstname FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = SdInvoices.UserID) AS UserName, " +
                                       "SdInvoices.ReservationID, " +
                                       "(SELECT SdReservations.DateArrival FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID), " +
                                       "(SELECT SdReservations.DateDepart FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID), " +
                                       "(SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname + ' - ' + " + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname) " +
                                       "FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) " +
                                       "WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".Contactid = (SELECT SdReservations.ContactID FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID)) AS Guest, " +
                                       "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdInvoices.AccountID) AS Account, " +
                                       "SdInvoices.CancelDate, " +
                                       "(SELECT SdUsers.Firstname FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = SdInvoices.Cancel_UserID) AS CancUserName, " +
                                       "SdInvoices.CancelReason, " +
                                       "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK)  " +
                                       "LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID   = SdTransactions.TransactionID " +
                                       "WHERE SxInvoiceTransaction.InvoiceID =  SdInvoices.InvoiceID " +
                                       "AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(pIsCancelled) +
                                       " AND SdTransactions.Cancel_TransactionID IS NULL " +
                                       "AND (SdTransactions.ProductID IS NOT NULL OR SdTransactions.LevyID IS NOT NULL)) as Charges, " +
                                       "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK)  " +
                                       "LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID   = SdTransactions.TransactionID " +
                                       "WHERE SxInvoiceTransaction.InvoiceID =  SdInvoices.InvoiceID " +
                                       "AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(pIsCancelled) +
                                       " AND SdTransactions.Cancel_TransactionID IS NULL " +
                                       "AND SdTransactions.ExpenseTypeID IS NOT NULL) as Expenses, " +
		                               "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK)  " +
		                               "LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID   = SdTransactions.TransactionID " +
		                               "WHERE SxInvoiceTransaction.InvoiceID =  SdInvoices.InvoiceID " +
		                               "AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(pIsCancelled) +
		                               " AND SdTransactions.Cancel_TransactionID IS NULL " +
		                               "AND SdTransactions.PaymentTypeID IS NOT NULL) as Payments " +
                               "FROM SdInvoices (NOLOCK) " +
                               "WHERE " + pDateStr + " AND SdInvoices.IsCancelled = " + DatabaseHandler.SQLBoolean(pIsCancelled);

                // Only the two dates are bound as parameters. The date condition and the cancelled
                // flags are concatenated into the query text.
                List<GarletorUtils.Structs.DBParam> lParams = new List<GarletorUtils.Structs.DBParam>();
                var lParamDbParam = new GarletorUtils.Structs.DBParam();
                lParamDbParam.Name = "@StartDate";
                lParamDbParam.DBType = DbType.DateTime;
                // The start is truncated to midnight, so the whole first day is included.
                lParamDbParam.Value = pStartDate.Date;
                lParams.Add(lParamDbParam);

                lParamDbParam = new GarletorUtils.Structs.DBParam();
                lParamDbParam.Name = "@EndDate";
                lParamDbParam.DBType = DbType.DateTime;
                // Makes the range inclusive of the whole last day. An end of the 5th at 14:30
                // becomes the 5th at 23:59:59, which matches the <= comparisons in the date
                // condition.
                lParamDbParam.Value = pEndDate.Date.AddDays(1).AddSeconds(-1);
                lParams.Add(lParamDbParam);

                // lDataExists is set inside the loop, so an empty table leads to the "No Values"
                // line instead of a totals row.
                DataTable lInvoicesSet = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lQuery, lParams));

			        foreach (DataRow lInvoicesRow in lInvoicesSet.Rows)
			        {
                    lDataExists = true;
				    // Indices 12 to 14 are the Charges, Expenses and Payments subquery columns.
				    lChargeAmount = Utils.SQLObjectGetDecimal(lInvoicesRow[12]);
				    lExpensesAmount = Utils.SQLObjectGetDecimal(lInvoicesRow[13]);
				    lPaymentsAmount = Utils.SQLObjectGetDecimal(lInvoicesRow[14]);

				    mCol = 1;
				    // Cells are filled left to right with mCol++, so the write order must match
				    // the header's column order.
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(lInvoicesRow[0]));
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lInvoicesRow[1]).ToString());
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lInvoicesRow[2]).ToString());
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lInvoicesRow[3]));
				    // The folio is written only when the helper gives something other than -1;
				    // otherwise the cell is left blank.
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(lInvoicesRow[4]) != -1 ? Convert.ToInt32(lInvoicesRow[4]).ToString() : "");
                            // In cancelled mode the arrival, departure and nights cells are
                            // skipped entirely rather than blanked, so every later cell shifts
                            // three columns left.
                            if (!pIsCancelled)
                            {
                                if (Utils.SQLObjectGetDateTime(lInvoicesRow[5]) != System.Data.SqlTypes.SqlDateTime.MinValue && Utils.SQLObjectGetDateTime(lInvoicesRow[6]) != System.Data.SqlTypes.SqlDateTime.MinValue)
                                {
                                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lInvoicesRow[5]).ToString());
                                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lInvoicesRow[6]).ToString());
                                    // TimeSpan.Days counts whole days only. Arrival on the 3rd at
                                    // 14:00 and departure on the 5th at 10:00 differ by 1 day 20
                                    // hours, giving 1 night.
                                    mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDateTime(lInvoicesRow[6]) - Utils.SQLObjectGetDateTime(lInvoicesRow[5])).Days.ToString());
                                }
                                else
                                {
                                    mExcelView.setCellValue(mRow, mCol++, "");
                                    mExcelView.setCellValue(mRow, mCol++, "");
                                    mExcelView.setCellValue(mRow, mCol++, "");
                                }
                            }
				    // An invoice without a guest name is labelled "POS".
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lInvoicesRow[7]) != "" ? Utils.SQLObjectGetString(lInvoicesRow[7]) : "POS");
				    // An invoice without an account is labelled "Guest".
				    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lInvoicesRow[8]) != "" ? Utils.SQLObjectGetString(lInvoicesRow[8]) : "Guest");

                // Unlike the total cell, each amount cell also gets the currency format set on the
                // cell itself.
                mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow, mCol++, lChargeAmount.ToString());


                mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow, mCol++, lExpensesAmount.ToString());

                mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow, mCol++, lPaymentsAmount.ToString());
				lGrandTotalOfCharges = lGrandTotalOfCharges + lChargeAmount;
				lGrandTotalOfExpenses = lGrandTotalOfExpenses + lExpensesAmount;
				lGrandTotalOfPayments = lGrandTotalOfPayments + lPaymentsAmount;
				// The row total is the plain sum of the three amounts, with no sign change. For
				// example, 100 in charges, 0 in expenses and -100 in payments gives 0.
				lTotalAmount = lChargeAmount + lPaymentsAmount + lExpensesAmount;
				mExcelView.setCellValue(mRow, mCol++, lTotalAmount.ToString());
                            // These three extra cells follow the Total cell and have no header
                            // caption in the layout written by GetInvoiceDetailsReport.
                            if (pIsCancelled)
                            {
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(lInvoicesRow[9]) != System.Data.SqlTypes.SqlDateTime.MinValue ? Utils.SQLObjectGetDateTime(lInvoicesRow[9]).ToString() : "");
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lInvoicesRow[10]));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(lInvoicesRow[11]));
                            }
				    mRow = mRow + 1;
			        }

			// The grand total is the sum of the three column totals, so it equals the sum of all
			// row totals.
			if (lDataExists)
			{
				lTotalAmount = lGrandTotalOfCharges + lGrandTotalOfExpenses + lGrandTotalOfPayments;
				mCol = 1;
				mExcelView.setRowFontBold(mRow);
				mExcelView.setCellValue(mRow, mCol++, "Total");
				// Places the totals under the Charges column: column 11 in the full layout, or
				// column 8 once the three reservation columns are dropped in cancelled mode.
				if (pIsCancelled){
					mCol = 8;
				}else{
					mCol = 11;
				}
                mExcelView.setCellValue(mRow, mCol++, lGrandTotalOfCharges.ToString());
                mExcelView.setCellValue(mRow, mCol++, lGrandTotalOfExpenses.ToString());
                mExcelView.setCellValue(mRow, mCol++, lGrandTotalOfPayments.ToString());
                mExcelView.setCellValue(mRow, mCol++, lTotalAmount.ToString());

                mRow = mRow + 1;
			}else{
				// mRow++ moves the cursor past the message line, just as the totals branch does.
				mExcelView.setCellValue(mRow++, 1, "No Values were returned.");
			}
		}
		catch (Exception e)
		{
        		// Rewraps any failure with the same message and keeps the original as the inner
        		// exception, so the caller still sees the underlying cause.
        		throw new Exception(e.Message, e);
		}
      }

    }
}
