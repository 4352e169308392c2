/*
 * Builds a spreadsheet of debtor payments and expenses not allocated to invoices, then turns it
 * into a Report. A bold header row sets each column's format, width and title. One row follows per
 * record from GarletorMonthEnds, with running sums kept as it goes. A bold totals row ends the
 * sheet before Converter.ConvertFromExcel produces the result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;

namespace TorteBex.Month_End
{
	public class MonthEndOutstandingAllocations
	{
		private ClosedXML mExcelView;
		/// <summary>
		/// The row and column cursors are 1-based and shared by every write below.
		/// </summary>
		private int mCol = 1;
		private int mRow = 1;
		
		public Report GetMonthOutstandingAllocationsReport()
		{
			mExcelView = new ClosedXML("All Outstanding Debtor Allocations");
			
			var headers = new List<string> { "This report will display all payments and "+
				"expenses that have been recorded on a debtor account and not allocated to invoices." };
			
			var debtorsUnallocatedData = GarletorMonthEnds.GetUnallocatedPaymentsOrExpenses();
			
			decimal totalUnallocated = 0;
			decimal totalReceived = 0;
			mExcelView.setRowFontBold(mRow);
			
			// Formats and widths are set on whole columns, so the data rows written later pick
			// them up without per-cell formatting.
			mExcelView.setColFormat(mCol, "@");
			mExcelView.setColWidth(mCol, 15);
			mExcelView.setCellValue(mRow, mCol, "Company Name");
			mCol++;
			
			mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColWidth(mCol, 15);
			mExcelView.setCellValue(mRow, mCol, "Bank Date");
			mCol++;
			
			mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColWidth(mCol, 15);
			mExcelView.setCellValue(mRow, mCol, "Date Effective");
			mCol++;
			
			mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColWidth(mCol, 15);
			mExcelView.setCellValue(mRow, mCol, "Date Created");
			mCol++;
			
			mExcelView.setColFormat(mCol, "@");
			mExcelView.setColWidth(mCol, 35);
			mExcelView.setCellValue(mRow, mCol, "Comments");
			mCol++;
			
			// Only the two amount columns get the currency format and right alignment.
			mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
			mExcelView.setColWidth(mCol, 20);
			mExcelView.setCellValue(mRow, mCol, "Unallocated Amount");
			mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
			mCol++;
			
			mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
			mExcelView.setColWidth(mCol, 20);
			mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
			mExcelView.setCellValue(mRow, mCol, "Total Amount Received");
			mCol++;
			
			// Data starts on row 2, directly under the header.
			mRow++;
			foreach (DebtorsUnallocatedStruct data in debtorsUnallocatedData)
			{
				// Resets to the first column so each record fills columns 1 to 7 in header order.
				mCol = 1;
				
				mExcelView.setCellValue(mRow, mCol++, data.CompanyName);
				mExcelView.setCellValue(mRow, mCol++, data.BankDate.ToString());
				mExcelView.setCellValue(mRow, mCol++, data.DateEffective.ToString());
				mExcelView.setCellValue(mRow, mCol++, data.DateCreated.ToString());
				mExcelView.setCellValue(mRow, mCol++, data.Comments);
				mExcelView.setCellValue(mRow, mCol++, data.UnallocatedAmount);
				mExcelView.setCellValue(mRow, mCol++, data.TotalAmountReceived);
				
				// Sums are built while writing, so two records with 100 and 50 unallocated give a
				// total of 150.
				totalUnallocated += data.UnallocatedAmount;
				totalReceived += data.TotalAmountReceived;
				
				mRow++;
			}
			
			// Column 5 holds Comments, so "Totals :" lands just left of the amount totals in
			// columns 6 and 7.
			mCol = 5;
			mExcelView.setRowFontBold(mRow);
			mExcelView.setCellValue(mRow, mCol++, "Totals :");
			mExcelView.setCellValue(mRow, mCol++, totalUnallocated);
			mExcelView.setCellValue(mRow, mCol++, totalReceived);
			
			return Converter.ConvertFromExcel(mExcelView, "All Outstanding Debtor Allocations", headers, DateTime.Now, DateTime.Now);
		}
	}
}
