/*
 * Builds a twelve-month Excel report of accommodation revenue split by one reservation attribute:
 * nationality, business source, reservation type, booking account, paying account or market
 * category. For each category it shows per-month amounts and shares, yearly totals and a total
 * row, and then converts the sheet to a Report. KeyStatsYearlyReport picks the attribute, draws
 * headers through printKeyStatsYearlyPerMonthHeader, and runs one SQL query whose product and
 * complimentary filters come from getSelectedParametersString. It then lays the result rows out
 * across the sheet. The fields mRow, mCol, mStartDate and mExcelView are cursor and sheet state
 * shared between these methods, and checkBoxInclCompTypes must be set before
 * getSelectedParametersString runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using TorteBex.ReportConverter;
using TorteBex;
using GarletorUtils;
using GarletorUtils.Structs;
using ProductTypes = GarletorUtils.Enums.ProductTypeTypes;
using ReservationStatus = GarletorUtils.Enums.ReservationStatusEnum;
using ReservationType = GarletorUtils.Enums.ReservationTypes;

namespace TorteBex.Key_Statistics
{
	public class KeyStatsYearly
	{
		/// <summary>
		/// Sheet cursor shared with printKeyStatsYearlyPerMonthHeader; both coordinates are reset
		/// to 1 at the start of each report.
		/// </summary>
		private int mCol = 1;
		private int mRow = 1;
		private DateTime mStartDate;
		private ClosedXML mExcelView;
		/// <summary>
		/// Read by getSelectedParametersString; when false, complimentary reservations are excluded
		/// from the filters it builds.
		/// </summary>
		private bool checkBoxInclCompTypes;

		/// <summary>
		/// Returns the report for twelve months from the month of pStartDate. It groups by the
		/// first set flag among pNationality, pBusSource, pResType, pBookedBy, pPayResp and
		/// pResText1, checked in that order, and pProductTypes limits which accommodation products
		/// count.
		/// </summary>
		public Report KeyStatsYearlyReport(DateTime pStartDate, bool pIncludeCompTypes, bool pBookedBy, bool pPayResp, bool pResPax, bool pResText1, bool pResType, bool pBusSource, bool pNationality, List<TypeStruct> pProductTypes)
		{
			checkBoxInclCompTypes = pIncludeCompTypes;

			string xTableName = "";
			string xFiltersName = "";
			string xSqlFilter = "";

			mCol = mRow = 1;
			mStartDate = pStartDate;
			// Truncating to day 1 puts every month window on a month boundary; for example, 17
			// March 2024 becomes 1 March 2024 and the report runs from March 2024 to February
			// 2025.
			mStartDate = new DateTime(mStartDate.Year, mStartDate.Month, 1);

			// Each branch sets the sheet and subheader title, the grouping column as the outer
			// query sees it (alias X or the contacts table), and a SQL expression for its display
			// name that falls back to 'Unspecified' or 'Guest' when the lookup finds nothing.
			if (pNationality)
			{
				xTableName = "Nationality";
				xFiltersName = GarletorCache.GetSharedTableName("SdContacts") + ".CountryID";
				xSqlFilter = "isnull((select name from slcountries WITH (NOLOCK) where CountryID=" + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID), 'Unspecified')";
			}
			else if (pBusSource)
			{
				xTableName = "Business Source";
				xFiltersName = "X.ReferalID";
				xSqlFilter = "isnull((select name from SdlReferals WITH (NOLOCK) where ReferalID=X.ReferalID), 'Unspecified')";
			}
			else if (pResType)
			{
				xTableName = "Reservation Types";
				xFiltersName = "X.ReservationTypeID";
				xSqlFilter = "isnull((select Code from SdlReservationTypes WITH (NOLOCK) where ReservationTypeID=X.ReservationTypeID), 'Unspecified')";
			}
			else if (pBookedBy)
			{
				xTableName = "Booked By";
				xFiltersName = "X.Other_AccountID";
				xSqlFilter = "isnull((select name from " + GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) where accountID=X.Other_AccountID), 'Guest')";
			}
			else if (pPayResp)
			{
				xTableName = "Payment Responsibility";
				xFiltersName = "X.Agent_AccountID";
				xSqlFilter = "isnull((select name from " + GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) where accountID=X.Agent_AccountID), 'Guest')";
			}
			else if (pResText1)
			{
				xTableName = GarletorCache.ActiveVenue.ReservationText1.Trim();
				xFiltersName = "X.MarketCategoryID";
				xSqlFilter = "isnull((select Name from SdlMarketCategories WITH (NOLOCK) where MarketCategoryID=X.MarketCategoryID), 'Unspecified')";
			}

			List<string> xReportHeaderValues = new List<string>();
			List<string> xRepSubHeaderValues = new List<string>();
			string xReportName = "Key Statistics Yearly Per Month";

			xReportHeaderValues.Add(xReportName);
			xRepSubHeaderValues.Add(xTableName + " from " + mStartDate.ToString("MMMM yyyy") + " to " + mStartDate.AddMonths(11).ToString("MMMM yyyy"));

			mExcelView = new ClosedXML("KeyStatisticsYearlyPerMonth");
			mCol = 1;
			mRow = 1;

			// Row 1 holds the month titles and row 2 the Amount and % C. labels, both formatted as
			// bold text; after this block mRow is 2.
			mExcelView.setRowFontBold(mRow);
			mExcelView.setRowFormatText(mRow++);
			mExcelView.setRowFormatText(mRow);
			mExcelView.setRowFontBold(mRow);

			// Column 1 holds the category names, and mCol then moves to 2, the first month column.
			mExcelView.setColWidth(mCol, 17);
			mExcelView.setColFontBold(mCol);
			mExcelView.setColFormatText(mCol++);

			// Each call writes one month's two-column header and advances mCol by 2, so twelve
			// months fill columns 2 to 25 and the yearly totals land in 26 and 27.
			for (int i = 0; i < 12; i++)
			{
				printKeyStatsYearlyPerMonthHeader(mStartDate.AddMonths(i).ToString("MMMM yyyy"));
			}


			// The year and month of the current CTE row, spliced into the correlated subqueries so
			// that each of them sums a single calendar month.
			string xYear = "(YEAR(mycte.DateValue))";
			string xMonth = "(MONTH(mycte.DateValue))";
			// The recursive CTE mycte yields the twelve month-start dates from @Date. Result
			// columns, read by index below: [0] the month's accommodation amount over all matching
			// reservations, [1] the amount over the whole twelve months, [2] the grouping key, [3]
			// the month, [4] the year, [5] the month's amount for reservations sharing the row's
			// key, and [6] the key's display name. Amounts count only uncancelled, untransferred
			// accommodation transactions whose TransferedFrom_ReservationID is an active,
			// non-no-show, non-checked-out, non-conference reservation that passes
			// getSelectedParametersString.
			string xSql = "WITH mycte AS (\t" +
				"SELECT CAST(@Date AS DATETIME) DateValue UNION ALL " +
				"SELECT DATEADD(MONTH,1,DateValue) " +
				"FROM mycte " +
				"WHERE DATEADD(MONTH,1,DateValue) < DATEADD(MONTH,12,@Date)) " +
				"select (" +
					"SELECT SUM(Amount) " +
					"FROM SdTransactions WITH (NOLOCK) " +
					" INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID " +
					"INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID " +
					"WHERE SdTransactions.Cancel_TransactionID IS NULL " +
					"AND SdlProductTypes.ProductTypeType = " + ((int)ProductTypes.Accommodation).ToString() +
					" AND SdTransactions.TransferedFrom_ReservationID IS NOT NULL " +
					"AND SdTransactions.ProductID IS NOT NULL " +
					"AND SdTransactions.ProductID>1 " +
					"AND SdTransactions.IsTransferred=" + DatabaseHandler.SQLBoolean(false) +
					" AND SdTransactions.TransferedFrom_ReservationID " +
					"in (select Z.reservationid " +
					"from sdreservations Z WITH (NOLOCK) " +
					"INNER JOIN " + GarletorCache.GetSharedTableName("SdContacts") +
					" C WITH (NOLOCK) ON C.ContactID = Z.ContactID " +
					"where Z.IsActive=" + DatabaseHandler.SQLBoolean(true) +
					" AND Z.NoShow=" + DatabaseHandler.SQLBoolean(false) +
					" and Z.ReservationStatusID<>" + (int)ReservationStatus.CheckedOut +
					" and Z.IsConference=" + DatabaseHandler.SQLBoolean(false) +
					getSelectedParametersString("Z", pProductTypes) +
					" AND SdTransactions.DateEffective >= CONVERT(DATETIME, CONVERT(VARCHAR, " + xYear + ") + '-' + CONVERT(VARCHAR, " + xMonth + ") + '-1') AND SdTransactions.DateEffective <= DATEADD(DAY, -1, DATEADD(MONTH, 1, (CONVERT(DATETIME, CONVERT(VARCHAR, " + xYear + ") + '-' + CONVERT(VARCHAR, " + xMonth + ") + '-1'))))))," +
				"(" + "SELECT SUM(Amount) " +
				"FROM SdTransactions WITH (NOLOCK)  " +
				"INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID " +
				"INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID " +
				"WHERE SdTransactions.Cancel_TransactionID IS NULL " +
				"AND SdlProductTypes.ProductTypeType = " + ((int)ProductTypes.Accommodation).ToString() +
				" AND SdTransactions.TransferedFrom_ReservationID IS NOT NULL " +
				"AND SdTransactions.ProductID IS NOT NULL " +
				"AND SdTransactions.ProductID>1 " +
				"AND SdTransactions.IsTransferred=" + DatabaseHandler.SQLBoolean(false) +
				" AND SdTransactions.TransferedFrom_ReservationID " +
				"in (select Z.reservationid from sdreservations Z WITH (NOLOCK) " +
				"INNER JOIN " + GarletorCache.GetSharedTableName("SdContacts") +
					" C WITH (NOLOCK) ON C.ContactID = Z.ContactID " +
				"where Z.IsActive=" + DatabaseHandler.SQLBoolean(true) +
				" AND Z.NoShow=" + DatabaseHandler.SQLBoolean(false) +
				" and Z.ReservationStatusID<>" + (int)ReservationStatus.CheckedOut +
				" and Z.IsConference=" + DatabaseHandler.SQLBoolean(false)
				+ getSelectedParametersString("Z", pProductTypes) + ")" +
				" AND SdTransactions.DateEffective >= @Date AND SdTransactions.DateEffective < DATEADD(MONTH,12,@Date)),"
				+ xFiltersName + "," + xMonth + " as MonthVal," + xYear + " as YearVal";



			// For column [5], the grouping column is rewritten from its outer form (X. or the
			// contacts table prefix) to the inner aliases Z. and C. and then matched null-safely
			// against the outer row. Reservations with no value, such as no country, are therefore
			// counted together instead of being dropped by a plain equality.
			xSql += ",(" + "SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK)  " +
						"INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID " +
						"INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID " +
						"WHERE SdTransactions.Cancel_TransactionID IS NULL " +
						"AND SdlProductTypes.ProductTypeType = " + ((int)ProductTypes.Accommodation).ToString() +
						" AND SdTransactions.TransferedFrom_ReservationID IS NOT NULL " +
						"AND SdTransactions.ProductID IS NOT NULL " +
						"AND SdTransactions.ProductID>1 " +
						"AND SdTransactions.IsTransferred=" + DatabaseHandler.SQLBoolean(false) +
						" AND SdTransactions.TransferedFrom_ReservationID " +
						"in (select Z.reservationid from sdreservations Z WITH (NOLOCK) " +
						"INNER JOIN " + GarletorCache.GetSharedTableName("SdContacts") +
						" C WITH (NOLOCK) ON C.ContactID = Z.ContactID " +
						"where Z.IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND Z.NoShow=" + DatabaseHandler.SQLBoolean(false) +
						" and Z.ReservationStatusID<>" + ((int)ReservationStatus.CheckedOut) +
						" and Z.IsConference=" + DatabaseHandler.SQLBoolean(false) + getSelectedParametersString("Z", pProductTypes) +
						" AND SdTransactions.DateEffective >= CONVERT(DATETIME, CONVERT(VARCHAR, " + xYear + ") + '-' + CONVERT(VARCHAR, " + xMonth + ") + '-1') AND SdTransactions.DateEffective <= DATEADD(DAY, -1, DATEADD(MONTH, 1, (CONVERT(DATETIME, CONVERT(VARCHAR, " + xYear + ") + '-' + CONVERT(VARCHAR, " + xMonth + ") + '-1')))) and (" +
						"(" + xFiltersName.Replace(GarletorCache.GetSharedTableName("SdContacts") + ".", "C.").Replace("X.", "Z.") + " is null and " + xFiltersName + " is null) or " +
						"(" + xFiltersName.Replace(GarletorCache.GetSharedTableName("SdContacts") + ".", "C.").Replace("X.", "Z.") + " is not null and " + xFiltersName + " is not null and " +
						xFiltersName.Replace(GarletorCache.GetSharedTableName("SdContacts") + ".", "C.").Replace("X.", "Z.") + "=" + xFiltersName + "))))";

			// Outer rows join each CTE month to transactions of active reservations falling in
			// that month, limited to the range from @Date to one year later. Grouping includes
			// T.DateEffective, so one category and month can yield several identical rows, and the
			// loop below keeps only the first.
			xSql += "," + xSqlFilter +
						" FROM mycte " +
							"INNER JOIN SdTransactions T WITH (NOLOCK) ON ((MONTH(mycte.DateValue)=(CASE WHEN ((MONTH(T.DateEffective) < MONTH(@Date)) " +
							"AND (YEAR(T.DateEffective) = YEAR(@Date))) THEN MONTH(@Date) ELSE MONTH(T.DateEffective) END)) AND (YEAR(mycte.DateValue)=(CASE WHEN YEAR(T.DateEffective) < YEAR(@Date) THEN YEAR(@Date) ELSE YEAR(T.DateEffective) END))) " +
							"INNER JOIN SdReservations X WITH (NOLOCK) ON X.ReservationID=T.ReservationID " +
							"INNER JOIN " + GarletorCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = X.ContactID " +
			                "where X.IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND X.NoShow=" + DatabaseHandler.SQLBoolean(false)
							+ " and X.ReservationStatusID<>" + ((int)ReservationStatus.CheckedOut) + " and X.IsConference=" + DatabaseHandler.SQLBoolean(false)
							+ " and T.DateEffective <= DATEADD(YEAR, 1, @Date) and T.DateEffective >= @Date " + getSelectedParametersString("X", pProductTypes) +
			                " group by " + xFiltersName + ", YEAR(T.DateEffective), MONTH(T.DateEffective), YEAR(mycte.DateValue), MONTH(mycte.DateValue), T.DateEffective order by " + xFiltersName + ", YearVal, MonthVal";

			try
			{
				// The same @Date value drives the CTE and every date window in the query.
				List<DBParam> xArgs = new List<DBParam>();
				DBParam xArg = new DBParam();
				xArg.Name = "@Date";
				xArg.DBType = DbType.DateTime;
				xArg.Value = mStartDate.Date;
				xArgs.Add(xArg);

				DataRowCollection xDataRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(xSql, xArgs)).Rows;

				decimal xTotalAccomCurrentPeriod = 0;
				int xCheckMonth = 0;
				int xCheckYear = 0;
				decimal xTotalAmountPerCategory = 0;
				decimal xTotalAmountPerCategoryPercentage = 0;
				// -2 means no category row has been started yet, so the first category change
				// writes no totals.
				int xTypeVal = -2;

				// Column of the yearly Total Amount, right after the twelve two-column month
				// blocks (2 + 12 * 2 = 26); the yearly percentage goes in column 27.
				int xColPos = 26;
				decimal xTotalAmountPerCategoryPercentageTotal = 0;

				// First month column; month n of the period, counting from 0, starts at xPos + 2n.
				int xPos = 2;
				int xTypVal;

				foreach (DataRow xDataRow in xDataRows)
				{
					mCol = 1;

					// A row is used only when its month, year or category differs from the last
					// row used, which skips the repeats caused by grouping on T.DateEffective. The
					// query orders by key, year and month, so each category's rows arrive
					// together.
					if (xCheckMonth == 0 || xCheckMonth != Convert.ToInt32(xDataRow[3]) || xCheckYear == 0 || xCheckYear != Convert.ToInt32(xDataRow[4]) || xTypeVal != Utils.SQLObjectGetId(xDataRow[2]))
					{
						decimal xTotalAccomTotalMonth = Utils.SQLObjectGetDecimal(xDataRow[0]);
						xTotalAccomCurrentPeriod = Utils.SQLObjectGetDecimal(xDataRow[1]);
						xTypVal = Utils.SQLObjectGetId(xDataRow[2]);
						xCheckMonth = Convert.ToInt32(xDataRow[3]);
						xCheckYear = Convert.ToInt32(xDataRow[4]);

						decimal xTotalAmountAccomTotalMonth = Utils.SQLObjectGetDecimal(xDataRow[5]);

						// On a new category, the finished category's yearly total and its share of
						// the whole period are written to its row, the accumulators are reset, and
						// a new row is opened with the category name. Column [1] is the same for
						// every row, so overwriting xTotalAccomCurrentPeriod before writing the
						// old totals still gives the right divisor.
						if (xTypeVal != xTypVal)
						{
							if (xTypeVal != -2)
							{
								mExcelView.setCellValue(mRow, xColPos, xTotalAmountPerCategory);
								mExcelView.setCellValue(mRow, xColPos + 1, xTotalAmountPerCategory / (xTotalAccomCurrentPeriod <= 0 ? 1 : xTotalAccomCurrentPeriod) * 100);
							}


							xTotalAmountPerCategory = 0;
							xTotalAmountPerCategoryPercentageTotal = 0;

							mRow++;

							xTypeVal = xTypVal;

							mExcelView.setCellValue(mRow, 1, Utils.SQLObjectGetString(xDataRow[6]));
						}

						DateTime xDate = new DateTime(xCheckYear, xCheckMonth, 1);

						int xColShift = 0;

						// Column of the month's Amount cell. Example with a March 2024 start: May
						// 2024 gives 2 + (5 - 3) * 2 = 6, and January 2025 gives 2 + (12 - 3 + 1)
						// * 2 = 22, the eleventh month.
						if (mStartDate.Year == xDate.Year)
						{
							xColShift = xPos + (xDate.Month - mStartDate.Month) * 2;
						}
						else
						{
							xColShift = xPos + ((12 - mStartDate.Month + xDate.Month) * 2);
						}

						xTotalAmountPerCategory += xTotalAmountAccomTotalMonth;
						mExcelView.setCellValue(mRow, xColShift++, xTotalAmountAccomTotalMonth);
						// The % C. cell is this category's share of the month across all
						// categories; for example, 250 out of 1000 gives 25. A month total of zero
						// or less is replaced by 1 so the division cannot throw.
						xTotalAmountPerCategoryPercentage = xTotalAmountAccomTotalMonth / (xTotalAccomTotalMonth <= 0 ? 1 : xTotalAccomTotalMonth) * 100;
						xTotalAmountPerCategoryPercentageTotal += xTotalAmountPerCategoryPercentage;
						mExcelView.setCellValue(mRow, xColShift, xTotalAmountPerCategoryPercentage);
					}
				}

				// The loop writes totals only when the category changes, so the last category's
				// totals are written here.
				mExcelView.setCellValue(mRow, xColPos, xTotalAmountPerCategory);
				mExcelView.setCellValue(mRow, xColPos + 1, xTotalAmountPerCategory / (xTotalAccomCurrentPeriod <= 0 ? 1 : xTotalAccomCurrentPeriod) * 100);

				mRow++;

				// Total labels
				mExcelView.setCellValue(mRow, 1, "Total");

				mExcelView.setColWidth(xColPos, 15);
				mExcelView.setColWidth(xColPos + 1, 12);
				// Row 2 is the label row; these labels head the yearly columns, which have no
				// month title above them.
				mExcelView.setCellValue(2, xColPos, "Total Amount");
				mExcelView.setCellValue(2, xColPos + 1, "Total % C");

				mExcelView.setColAlignment(xColPos, HorizontalAlignment.Right);
				mExcelView.setColAlignment(xColPos + 1, HorizontalAlignment.Right);

				mExcelView.setColFormat(xColPos, mExcelView.getCurrencyFormatCommaNoDecimals());
				mExcelView.setColFormat(xColPos + 1, "0");

				// Sums
				mCol = 2;
				// Thirteen passes of two columns each cover the twelve month pairs and the yearly
				// pair, columns 2 to 27. Each formula sums from row 2 down to the last category
				// row, where the row 2 labels are text. In % C. columns the result is the sum of
				// the per-category shares.
				for (int i = 0; i < 13; i++)
				{
					mExcelView.setCellFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(2, mCol) + ":" + mExcelView.getCellName(mRow - 1, mCol++) + ")");
					mExcelView.setCellFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(2, mCol) + ":" + mExcelView.getCellName(mRow - 1, mCol++) + ")");
				}

				mExcelView.setPageOrientation(true);

				mExcelView.setActiveSheetName(xTableName);
				// The range passed ends at mRow - 1, so the Total row written at mRow is left out
				// of the sort, and xColPos names the Total Amount column.
				mExcelView.Sort(2, 1, mRow - 1, xColPos + 1, xColPos, false);
				mExcelView.setBordersThin(2, 1, mRow, (xColPos + 1), Color.Black, ClosedXML.BorderSide.All);
				mExcelView.FitToPage();
			}
			catch (Exception ex)
			{
				// The caught exception is kept as the inner exception while its message is reused.
				throw new Exception(ex.Message, ex);
			}

			// The period handed to the converter starts at the unrounded pStartDate but ends at
			// the first day of the eleventh month after the normalized start.
			return Converter.ConvertFromExcel(mExcelView, xReportName, xRepSubHeaderValues, xReportHeaderValues, pStartDate, mStartDate.AddMonths(11), true);
		}

		/// <summary>
		/// Prints the Header of report
		/// </summary>
		private void printKeyStatsYearlyPerMonthHeader(string pSourceHeader)
		{
			// Expects mRow to be the label row (2) and mCol the month's first column. The month
			// title goes one row up, merged over the Amount and % C. columns, and mCol ends two
			// columns further on. Amount gets a currency format without decimals and % C. a
			// whole-number format.
			mExcelView.setCellValue(mRow - 1, mCol, pSourceHeader);
			mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
			mExcelView.mergeAndAlign(mRow - 1, mCol, mRow - 1, mCol + 1, HorizontalAlignment.Center, System.Windows.Forms.VisualStyles.VerticalAlignment.Center);

			mExcelView.setColWidth(mCol, 15);

			mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);

			mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormatCommaNoDecimals());
			mExcelView.setCellValue(mRow, mCol++, "Amount");
			mExcelView.setColWidth(mCol, 15);

			mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);

			mExcelView.setColFormat(mCol, "0");
			mExcelView.setCellValue(mRow, mCol++, "% C.");
		}

		/// <summary>
		/// Builds the SQL tail appended to a reservation filter for the given alias. It holds an OR
		/// list of the ProductIDs of active accommodation products whose type is in pProductTypes,
		/// or a ProductID IS NULL test when none match, plus the complimentary exclusion.
		/// </summary>
		private string getSelectedParametersString(string pTableAlias, List<TypeStruct> pProductTypes)
		{
			string xReturn = "";

			// An empty alias gets no dot, so the columns are then written unqualified.
			if (!string.IsNullOrEmpty(pTableAlias.Trim()))
			{
				pTableAlias += ".";
			}

			// With an empty pProductTypes list no IDs are added, and the IS NULL branch below
			// applies.
			if (pProductTypes.Count > 0)
			{
				foreach (SdhProduct Prod in GarletorCache.Products)
				{
					if (Prod.IsActive && GarletorCache.IsTypeAccommodation(Prod.ProductTypeID))
					{
						// List.Find returns the default value when no type matches, so TypeID > 0
						// is the test for a selected type.
						TypeStruct xP = pProductTypes.Find(delegate(TypeStruct PT) { return PT.TypeID == Prod.ProductTypeID; });

						if (xP.TypeID > 0)
						{
							xReturn = xReturn + pTableAlias + "ProductID = " + Prod.ProductID.ToString() + " OR ";
						}
					}
				}
			}

			if (!string.IsNullOrEmpty(xReturn.Trim()))
			{
				// Drops the trailing ' OR ' (four characters). Example: products 5 and 7 under
				// alias Z give ' AND (Z.ProductID = 5 OR Z.ProductID = 7)'.
				xReturn = xReturn.Substring(0, xReturn.Length - 4);
				xReturn = " AND (" + xReturn + ")";
			}
			else
			{
				xReturn = " AND " + pTableAlias + "ProductID IS NULL";
			}

			// Complimentary reservations are dropped unless the include option was set for this
			// report.
			if (!checkBoxInclCompTypes && !pTableAlias.Contains("SdTransactions"))
			{
				xReturn += " AND " + pTableAlias + "ReservationTypeID <>" + (int)ReservationType.Complimentary;
			}

			return xReturn;
		}
	}
}
