/*
 * Builds the cash-up management spreadsheet and converts it into a Report. The public method
 * writes one two-column block per cash-up row from the supplied list, summing each figure as it
 * goes, then appends bold total lines and a grand total beneath the last block. Two counters, row
 * and col, carry the write position through every step, so blocks and totals stack downward
 * without overlap. The private helper reads a cash-up date from either the consolidated or the
 * per-transaction table by cash-up number.
 */
using System;
using System.Data;
using System.Collections.Generic;
using GarletorUtils.CashupManagement;
using TorteBex.ReportConverter;
using GarletorUtils;
using System.Windows.Forms;

namespace TorteBex.Cashup
{
	/// <summary>
	/// Holds no state besides one string field, so each call to the report method starts from fresh
	/// local counters and totals.
	/// </summary>
	public class CashupManagementSummaryReport
	{
		private string mExcludeEmployeeCommissionStr = " AND SdTransactions.ExpenseTypeID NOT IN (" + 27.ToString() + "," +
												28.ToString() + "," +
												29.ToString() + ")";

		/// <summary>
		/// pCashupDate is used only for the heading when pIsSummarizedCashup is false. Otherwise
		/// pFromDate and pToDate form the heading, and only list rows whose SubRow is false get a
		/// block.
		/// </summary>
		public Report GetCashupManagementSummaryReport(List<ManagementUsersData> pCashupList, DateTime pCashupDate, bool pIsSummarizedCashup, DateTime pFromDate, DateTime pToDate)
		{
			ClosedXML ClosedXML = new ClosedXML("Cash-up management");
			// The single string in this list becomes the report heading passed to the converter.
			// ToShortDateString follows the current culture.
			List<String> reportTypes = new List<string>();

			if (pIsSummarizedCashup == false)
			{
				reportTypes = new List<string>() { "Cash-Ups for " + pCashupDate.ToShortDateString() };
			}
			else
			{
				reportTypes = new List<string>() { "Cash-Ups for " + pFromDate.ToShortDateString() + " - " + pToDate.ToShortDateString() };
			}

			// row is the 1-based sheet row where the next cell is written. col is 1 except briefly
			// inside each total line.
			int row = 1;
			int col = 1;
			// first marks whether a block has been written yet, so the first block's start row and
			// cash-up number are captured once.
			bool first = false;
			int CashupNumber = -1;
			int startRow = 0;

			ClosedXML.setColWidth(1, 20);
			ClosedXML.setColWidth(2, 20);
			ClosedXML.setColAlignment(1, HorizontalAlignment.Left);
			ClosedXML.setColAlignment(2, HorizontalAlignment.Right);

			startRow = row;

			// Running sums over every block that is written. Only some of them appear in the
			// totals section below.
			decimal totalSales = 0;
			decimal totalExpenses = 0;
			decimal totalRevenue = 0;
			decimal totalCash = 0;
			decimal totalCreditCard = 0;
			decimal totalTransfer = 0;
			decimal totalOtherTotalPayment = 0;
			decimal totalPayout = 0;
			decimal totalGratuities = 0;
			decimal totalBalance = 0;
			decimal totalEmployeeCommissions = 0;
			decimal totalCashOnHand = 0;
			decimal totalPostedExpenses = 0;
			decimal totalGratuitiesPosted = 0;
			decimal totalPostedPayments = 0;
			decimal totalTotalPayments = 0;
			decimal totalPosting = 0;
			decimal totalFloatReceived = 0;
			decimal totalCashupTotal = 0;
			decimal totalOver = 0;

			foreach (ManagementUsersData cashupData in pCashupList)
			{
				// In summarized mode, SubRow entries are skipped. In per-date mode, every entry
				// gets a block.
				if (cashupData.SubRow == false || pIsSummarizedCashup == false)
				{
					if (pIsSummarizedCashup == false)
					{

						getCashUpDate(CashupNumber, false);
					}

					if (first == false)
					{
						first = true;

						if (pIsSummarizedCashup == false)
						{
							CashupNumber = cashupData.CashupNumberID;
							int userID = cashupData.UserID;
						}


						startRow = row;
					}

					ClosedXML.setColWidth(col, 20);

					ClosedXML.setRowFontBold(row);

					ClosedXML.setColAlignment(1, HorizontalAlignment.Left);
					ClosedXML.setColAlignment(2, HorizontalAlignment.Right);

					// Labels go down column 1 first. The values are then written against the same
					// rows in column 2 after row is rewound to startRow.
					ClosedXML.setCellValue(row++, col, "ID:");
					ClosedXML.setCellValue(row++, col, "Nr:");
					ClosedXML.setCellFormat(row, col, "HH:mm:ss");
					ClosedXML.setCellValue(row++, col, "Time:");
					ClosedXML.setCellValue(row++, col, "Sales");
					ClosedXML.setCellValue(row++, col, "Expenses");
					ClosedXML.setCellValue(row++, col, "Revenue");
					ClosedXML.setCellValue(row++, col, "Posting");
					ClosedXML.setCellValue(row++, col, "Posted Expenses");
					ClosedXML.setCellValue(row++, col, "Cash");
					ClosedXML.setCellValue(row++, col, "Payout");
					ClosedXML.setCellValue(row++, col, "Cash On Hand");
					ClosedXML.setCellValue(row++, col, "Credit Card");
					ClosedXML.setCellValue(row++, col, "Transfer");
					ClosedXML.setCellValue(row++, col, "Other Total Payments");
					ClosedXML.setCellValue(row++, col, "Total Payments");
					ClosedXML.setCellValue(row++, col, "Posted Payments");
					ClosedXML.setCellValue(row++, col, "Gratuities");
					ClosedXML.setCellValue(row++, col, "Posted Gratuities");
					ClosedXML.setCellValue(row++, col, "Balance");
					ClosedXML.setCellValue(row++, col, "Employee Commissions");
					ClosedXML.setCellValue(row++, col, "Float Received");


					// A Short or Over label row is added only when Over is non-zero. The value
					// side adds its row under the same condition, which keeps labels and values
					// aligned.
					if (Convert.ToDecimal(cashupData.Over) < 0)
					{
						ClosedXML.setCellValue(row++, col, "Short:");
					}
					else if (Convert.ToDecimal(cashupData.Over) > 0)
					{
						ClosedXML.setCellValue(row++, col, "Over:");
					}

					// Totals are summed before the values are written, so a block counts towards
					// the totals in the same order it appears on the sheet.
					totalSales += Convert.ToDecimal(cashupData.Sales);
					totalPosting += Convert.ToDecimal(cashupData.Posting);
					totalExpenses += Convert.ToDecimal(cashupData.Expenses);
					totalRevenue += Convert.ToDecimal(cashupData.Revenue);
					totalCash += Convert.ToDecimal(cashupData.Cash);
					totalCreditCard += Convert.ToDecimal(cashupData.CreditCard);
					totalTransfer += Convert.ToDecimal(cashupData.Transfer);
					totalOtherTotalPayment += Convert.ToDecimal(cashupData.OtherTotalPayment);
					totalPayout += Convert.ToDecimal(cashupData.Payout);
					totalGratuities += Convert.ToDecimal(cashupData.Grautities);
					totalBalance += Convert.ToDecimal(cashupData.Balance);
					totalEmployeeCommissions += Convert.ToDecimal(cashupData.EmployeeComissions);
					totalCashOnHand += Convert.ToDecimal(cashupData.CashOnHand);
					totalPostedExpenses += Convert.ToDecimal(cashupData.PostedExpenses);
					totalGratuitiesPosted += Convert.ToDecimal(cashupData.GratuitiesPosted);
					totalPostedPayments += Convert.ToDecimal(cashupData.PostedPayments);
					totalTotalPayments += Convert.ToDecimal(cashupData.TotalPayments);
					totalFloatReceived += Convert.ToDecimal(cashupData.floatReceived);
					totalCashupTotal += Convert.ToDecimal(cashupData.cashupTotal);
					totalOver += Convert.ToDecimal(cashupData.Over);

					// Rewinds to the block's first row so each value lands beside its label. For
					// example, with startRow 1 and no Over, the labels fill rows 1–21 and the
					// values fill rows 1–21 again.
					row = startRow;
					ClosedXML.setColAlignment(1, HorizontalAlignment.Left);
					ClosedXML.setColAlignment(2, HorizontalAlignment.Right);
					ClosedXML.setColWidth(2, 20);

					ClosedXML.setCellValue(row++, 2, cashupData.User);

					// Per-date blocks show the single cash-up number. Summarized blocks show the
					// CashupNumberIDs value instead.
					if (pIsSummarizedCashup == false)
					{
						ClosedXML.setCellValue(row++, 2, cashupData.CashupNumberID);
					}
					else
					{
						ClosedXML.setCellValue(row++, 2, cashupData.CashupNumberIDs);
					}


					// The date cell in column 2 gets a full date-time format before its value is
					// written.
					ClosedXML.setCellFormat(row, 2, "dd/MM/yyyy HH:mm:ss");
					ClosedXML.setCellValue(row++, 2, cashupData.CashupDate);
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Sales));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Expenses));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Revenue));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Posting));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.PostedExpenses));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Cash));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Payout));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.CashOnHand));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.CreditCard));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Transfer));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.OtherTotalPayment));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.TotalPayments));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.PostedPayments));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Grautities));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.GratuitiesPosted));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Balance));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.EmployeeComissions));
					ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.floatReceived));

					if (Convert.ToDecimal(cashupData.Over) != 0)
					{
						ClosedXML.setCellValue(row++, 2, Convert.ToDecimal(cashupData.Over));
					}


					// Leaves one empty row between blocks. Continuing the example, row goes from
					// 22 to 23, which becomes the next block's startRow, or 24 when an Over row
					// was written.
					row++;

					startRow = row;
				}
			}

			foreach (ManagementUsersData cashupData in pCashupList)
			{
				CashupNumber = cashupData.CashupNumberID;
				int userID = cashupData.UserID;
			}

			ClosedXML.setColAlignment(1, HorizontalAlignment.Left);
			ClosedXML.setColAlignment(2, HorizontalAlignment.Right);

			// Total lines start at the row left by the last block's gap. Each total is written
			// only when non-zero: label in column 1, currency-formatted value in column 2, bold
			// row. col is then reset to 1 and row advanced, so skipped totals leave no blank rows.
			if (totalSales != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Sales");
				ClosedXML.setCellValue(row, col, totalSales);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalPosting != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Posting");
				// Posting is shown with its sign flipped, so a summed posting of 150 appears as
				// -150.
				ClosedXML.setCellValue(row, col, -(totalPosting));
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}


			if (totalExpenses != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Expenses");
				ClosedXML.setCellValue(row, col, totalExpenses);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalPostedExpenses != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Posted Expenses");
				ClosedXML.setCellValue(row, col, totalPostedExpenses);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalRevenue != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Revenue");
				ClosedXML.setCellValue(row, col, totalRevenue);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalCash != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Cash");
				ClosedXML.setCellValue(row, col, totalCash);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalCreditCard != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Credit Card");
				ClosedXML.setCellValue(row, col, totalCreditCard);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalOtherTotalPayment != 0)
			{
				ClosedXML.setCellValue(row, col++, "Other Total Payments");
				ClosedXML.setCellValue(row, col, totalOtherTotalPayment);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalTransfer != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Bank Transfer");
				ClosedXML.setCellValue(row, col, totalTransfer);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalTotalPayments != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Payments");
				ClosedXML.setCellValue(row, col, totalTotalPayments);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalPostedPayments != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Posted Payments");
				ClosedXML.setCellValue(row, col, totalPostedPayments);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalPayout != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Payouts");
				ClosedXML.setCellValue(row, col, totalPayout);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalGratuities != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Gratuities");
				ClosedXML.setCellValue(row, col, totalGratuities);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalGratuitiesPosted != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Posted Gratuities");
				ClosedXML.setCellValue(row, col, totalGratuitiesPosted);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			if (totalEmployeeCommissions != 0)
			{
				ClosedXML.setCellValue(row, col++, "Total Commission Due");
				ClosedXML.setCellValue(row, col, totalEmployeeCommissions);
				ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
				ClosedXML.setRowFontBold(row);

				col = 1;
				row++;
			}

			// Always written, even when every total above was zero. It adds revenue, total
			// payments and employee commissions. For example, revenue 1000, payments 200 and
			// commissions 50 give 1250.
			ClosedXML.setCellValue(row, col++, "Grand Total");
			ClosedXML.setCellValue(row, col, totalRevenue + totalTotalPayments + totalEmployeeCommissions);
			ClosedXML.setCellFormat(row, col, ClosedXML.getCurrencyFormat());
			ClosedXML.setRowFontBold(row);

			// Hands the built sheet to the converter with the title, the heading list, an empty
			// second list and the current time for both dates.
			return ReportConverter.Converter.ConvertFromExcel(ClosedXML, "Cash-up management", reportTypes, new List<string>(), DateTime.Now, DateTime.Now, false);
		}

		/// <summary>
		/// Picks the consolidated cash-up table when consolidated is true and the transaction table
		/// otherwise. It returns the first row's first column as a DateTime, or DateTime.Now when
		/// the query yields no rows.
		/// </summary>
		private static DateTime getCashUpDate(int pCashUpID, bool consolidated)
		{
			DateTime returnFromCashUpDate = DateTime.Now;
			string query = "";

			try
			{
				if (consolidated)
				{
					query = "SELECT DateCashedUp FROM SxConsCashup WHERE ConsCashUpNumber=" + pCashUpID.ToString();
				}
				else
				{
					query = "SELECT DISTINCT(DateCashedUp) FROM SdTransactions WHERE CashUpNumber=" + pCashUpID.ToString();
				}

				DataTable fromCashUpDt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(query, ""));

				// DISTINCT can return several dates for one cash-up number; only the first
				// returned row is used.
				if (fromCashUpDt.Rows.Count > 0)
				{
					returnFromCashUpDate = SBase.Utils.SQLObjectGetDateTime(fromCashUpDt.Rows[0].ItemArray[0]);
				}
			}
			catch (Exception ex)
			{

				// Any failure while querying or converting is rethrown with the original exception
				// kept as InnerException.
				throw new Exception("Could not get date", ex);
			}

			return returnFromCashUpDate;
		}

	}
}
