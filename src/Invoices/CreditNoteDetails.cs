/*
 * Builds a spreadsheet report of credit notes created within a date range, followed by a bold
 * totals row. GetCreditNotesDetailsReport stores the range in fields, writes a five-column header
 * and calls getCreditNotes. That method queries the transaction table, writes one row per group
 * from mRow onward and totals the amounts. The finished sheet is then handed to ReportConverter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using GarletorUtils;

namespace TorteBex.Invoices
{
	public class CreditNoteDetails
	{
		private ClosedXML mExcelView;
		private int mCol = 1;
		private int mRow = 1;
		/// <summary>
		/// The range is kept here for getCreditNotes, which takes no parameters.
		/// </summary>
		private DateTime mStartDate;
		private DateTime mEndDate;
		public Report GetCreditNotesDetailsReport(DateTime pStartDate, DateTime pEndDate)
		{
			mExcelView = new ClosedXML("Credit Notes");
			mStartDate = pStartDate;
			mEndDate = pEndDate;

			List<string> subheading = new List<string> { "This report lists all the credit notes generated for the period selected.",
														 "The created date is the date on which the credit note was generated."
			};
			// Header columns are 1 invoice, 2 folio, 3 created, 4 account name and 5 amount; the
			// row writer uses the same order.
			mExcelView.setRowFontBold(mRow);
			mExcelView.setColWidth(mCol, 12);
			mExcelView.setCellValue(mRow, mCol++, "Invoice No.");
			mExcelView.setCellValue(mRow, mCol++, "Folio No.");
			mExcelView.setColWidth(mCol, 18);
			mExcelView.setCellValue(mRow, mCol++, "Created");
			mExcelView.setColWidth(mCol, 18);
			mExcelView.setCellValue(mRow, mCol++, "Account Name");
			mExcelView.setColWidth(mCol, 17);
			mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
			mExcelView.setCellValue(mRow, mCol++, "Amount");
			mRow++;
			getCreditNotes();

			return ReportConverter.Converter.ConvertFromExcel(mExcelView, "List of Credit Notes", subheading, pStartDate, pEndDate);
		}

	


		private void getCreditNotes()
		{

		decimal amount = 0;
	    decimal totalAmount = 0;
		// Selects transactions of the credit-note expense type that have no Cancel_TransactionID
		// and sums Amount per invoice, reservation, creation time, contact and account. Column 4
		// is the account name, or the contact's first and last name when no account matches.
		string query = @"SELECT Trans.CreditNote_InvoiceID,Trans.ReservationID,Trans.DateCreated,SUM(Trans.Amount) AS Amount,ISNULL((SELECT " +
													" " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " +
													" " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = Trans.AccountID), " +
													" (SELECT ISNULL(FirstName, '') + ' ' + ISNULL(LastName, '') FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE " +
													" "+ GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = Trans.ContactID)) " +
													" FROM SdTransactions Trans (NOLOCK) WHERE Trans.Expensetypeid = "+ ((int)GarletorCache.StaticClass.ExpenseType.CreditNote) +
													" AND Trans.DateCreated >= @StartDate AND Trans.DateCreated <= @EndDate AND Trans.Cancel_TransactionID IS NULL " +
													" GROUP BY Trans.CreditNote_InvoiceID,Trans.ReservationID,Trans.DateCreated,Trans.ContactID,Trans.AccountID";
		List<GarletorUtils.Structs.DBParam> dbParams = new List<GarletorUtils.Structs.DBParam>();
		GarletorUtils.Structs.DBParam param = new GarletorUtils.Structs.DBParam();
		param.Name = "@StartDate";
		param.DBType = DbType.DateTime;
		// The range bounds are used as given, including their time of day.
		param.Value = mStartDate;
		dbParams.Add(param);
		param = new GarletorUtils.Structs.DBParam();
		param.Name = "@EndDate";
		param.DBType = DbType.DateTime;
		param.Value = mEndDate;
		dbParams.Add(param);



		foreach (DataRow dr in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(query, dbParams)).Rows)
		{
			mCol = 1;
			mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(dr[0]));
			// The folio is written only for a positive reservation id, but mCol still advances so
			// that later cells stay aligned.
			if (Utils.SQLObjectGetId(dr[1]) > 0)
			{
				mExcelView.setCellValue(mRow, mCol, Utils.SQLObjectGetId(dr[1]));
			}
			mCol++;
			mExcelView.setCellFormat(mRow, mCol, "dd/MM/yyyy HH:mm:ss");
			mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(dr[2]));
			mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(dr[4]));
			// The sign is flipped for display: a stored amount of -150 shows as 150 and adds 150
			// to the total.
			amount = Utils.SQLObjectGetDecimal(dr[3]) * -1;
			totalAmount = totalAmount + amount;
			mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
			mExcelView.setCellValue(mRow++, mCol, amount);
		}
		// mRow has already moved past the last data row, so this leaves one blank row before the
		// totals. When there are no rows, the totals row still appears with 0.
		mRow++;
		mExcelView.setRowFontBold(mRow);
		mExcelView.setCellValue(mRow, 4, "Totals");
		mExcelView.setCellValue(mRow, 5, totalAmount);
		mExcelView.setCellFormat(mRow, 5, mExcelView.getCurrencyFormat());
	}
	
	
		  
	}
}
