/*
 * Builds a spreadsheet that sets income per revenue centre beside budget figures for one day, then
 * turns it into a Report. GetRevenueCompareReport writes a bold header row and runs the
 * CalcBudgets stored procedure for the given revenue ID and date. It walks the returned rows in
 * order and writes one detail line for each row that has a non-zero amount. Whenever the first
 * result column changes, it groups the detail rows just written, adds a subtotal block with budget
 * and variance lines, and adds that block into grand totals. The last group gets the same block
 * after the loop, followed by a grand total block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using SBase;
using TorteBex;
using TorteBex.ReportConverter;
using GarletorUtils.Structs;

namespace TorteBex.Revenue
{
    /// <summary>
    /// Holds the spreadsheet and the write cursor as instance state. Because of that, one instance
    /// must not run two reports at the same time, or both calls would move the same cursor.
    /// </summary>
    public class RevenueCompare
    {
        /// <summary>
        /// Replaced by a fresh view on every call to GetRevenueCompareReport, so one report never
        /// carries cells from an earlier run.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// One-based cursor over the view. Cell writes use mCol++ so each write moves one column to
        /// the right.
        /// </summary>
        private int mCol = 1;
        private int mRow = 1;

        /// <summary>
        /// Returns the finished report for pRevenueID on the day of pStartDate. Any time part of
        /// pStartDate is dropped before the query, but the full value is still passed to the
        /// converter.
        /// </summary>
        public Report GetRevenueCompareReport(int pRevenueID, DateTime pStartDate)
        {
            // The title given here matches the title passed to the converter at the end.
            mExcelView = new ClosedXML("Budget - Compare Report");
            List<string> lTmpComments;

            mRow = mCol = 1;
            // These lines are passed to the converter with the spreadsheet as the report's
            // description.
            lTmpComments = new List<string>
            {
                "This report produces an income analysis by revenue centre for a specific day as well as month-to date and year-to-date and compares it to the budgeted income for the month and year.",
                "The budget figures are taken from the budget data captured."
            };

            mRow = mCol = 1;
            // Each header cell also sets the width and alignment of its whole column, so detail
            // rows written later take on these settings.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "Revenue Centre Name");

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "GL Code");

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Description");

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "TerminalID");

            mExcelView.setRowFontBold(mRow);
            // Columns 5 to 7 hold amounts: they are right-aligned and use the "0.00" format.
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setCellValue(mRow, mCol++, "Day");

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setCellValue(mRow, mCol++, "Month to Date Actual");
            
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setCellValue(mRow, mCol++, "Year Actual");

            // Row 1 is the header, so detail output starts on row 2.
            mRow++;

            mCol = 1;

            // Fixed column positions used by the total blocks. Column 4 holds the "Total" and
            // "Grand Total" labels, and columns 5 to 7 hold the three summed amounts.
            int lTotalCell = 4;
            int lTotalCellValue1 = 5;
            int lTotalCellValue2 = 6;
            int lTotalCellValue3 = 7;

            // Each budget and variance line puts its label in column 6 and its amount in column 7.
            // For that reason all the budget, variance and year cell indexes share the value 7.
            int lVarianceColumn = 6;
            int lMTDBudgetCell = 7;
            int lYearBudgetCell = 7;
            int lVarianceCell = 7;

            int lRevenueID = pRevenueID;
            try
            {
                // Grand totals. Each subtotal block adds into these, and they are printed only in
                // the final Grand Total block.
                decimal lGLDayTotal = 0;
                decimal lGLMTDTotal = 0;
                decimal lGLDayBudgetTotal = 0;
                decimal lGLMTDBudgetTotal = 0;
                decimal lGLYearBudgetTotal = 0;
                decimal lGLYearVarianceTotal = 0;

                string lLastRevenue = "";
                string lGLCode = "";

                // Column 1 of a subtotal row gets the group's raw first-column value. Column 4
                // gets the word "Total".
                int lFirstCell = 1;
                int lRevenueCentreCell = 4;
                int lDayCell = 7;
                int lMTDCell = 7;
                int lYearCell = 7;            

                // Totals
                decimal lDayTotal = 0;
                // Running totals for the current group. They are cleared after each subtotal block
                // is written.
                decimal lMTDTotal = 0;
                decimal lDayBudgetTotal = 0;
                decimal lMTDBudgetTotal = 0;
                decimal lYearBudgetTotal = 0;
                decimal lYearVarianceTotal = 0;  

                string lRevenueName = "";
                // False until the first group has started. It stops a subtotal block from being
                // written before the first detail row.
                bool lFirstRevenue = false;

                // First row of the current group. It starts at 2, the row just below the header.
                int lGroupRow = mRow;
                int lGroupCount = 0;

                //params
                List<DBParam> lParams = new List<DBParam>();               
                // @ReportEnd receives only the date part of pStartDate.
                lParams.Add(new DBParam { Name = "@RevID", DBType = DbType.Int32, Value = lRevenueID });
                lParams.Add(new DBParam { Name = "@ReportEnd", DBType = DbType.DateTime, Value = pStartDate.Date });

                // The loop reads result columns by position: 0 is the group key, 1 to 3 are text
                // fields, and 5 to 9 are amounts. Column 4 is never read.
                DataTable dtDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSetStoredProcedure2("CalcBudgets", lParams));

                // Rows are grouped only when they sit next to each other. If the procedure returns
                // one revenue centre in two separate runs, it gets two subtotal blocks.
                foreach (DataRow rRow in dtDataTable.Rows)
                {
                    mCol = 1;
                    // An empty first column is shown as "< None >". Any other value is trimmed
                    // before it is compared with the previous row.
                    lRevenueName = (Utils.SQLObjectGetString(rRow[0]) == "" ? "< None >" : Utils.SQLObjectGetString(rRow[0]).Trim());
                    if (lRevenueName != lLastRevenue)
                    {
                        lGroupCount++;
                        // The first change of name only sets the flag. Each later change closes
                        // the group before it.
                        if (lFirstRevenue)
                        {
                            // Example: if a group's detail lines are rows 2 to 4, mRow is 5 here.
                            // The call groups rows 2 to 4, and the subtotal goes on row 5.
                            mExcelView.group(lGroupRow, mRow - 1);

                            lGroupRow = mRow;
                            mExcelView.setRowFontBold(mRow);
                            mExcelView.setCellAlignment(mRow, lFirstCell, HorizontalAlignment.Left);
                            mExcelView.setCellValue(mRow, lFirstCell, lGLCode);
                            mExcelView.setRowFontBold(mRow);
                            mExcelView.setCellAlignment(mRow, lRevenueCentreCell, HorizontalAlignment.Left);
                            mExcelView.setCellValue(mRow, lRevenueCentreCell, "Total");
                            mExcelView.setCellFormat(mRow, lTotalCellValue1, "0.00");
                            mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                            mExcelView.setCellValue(mRow, lTotalCellValue1, lDayTotal);

                            mExcelView.setCellFormat(mRow, lTotalCellValue2, "0.00");
                            mExcelView.setCellAlignment(mRow, lTotalCellValue2, HorizontalAlignment.Right);
                            mExcelView.setCellValue(mRow, lTotalCellValue2, lMTDTotal);
                            mExcelView.setCellFormat(mRow, lTotalCellValue3, "0.00");
                            mExcelView.setCellAlignment(mRow, lTotalCellValue3, HorizontalAlignment.Right);
                            mExcelView.setCellValue(mRow, lTotalCellValue3, lMTDBudgetTotal);
                            mRow++;
                            mCol = 1;
                            // A blank row is left between the subtotal row and the budget lines.
                            mRow++;

                            mExcelView.setCellValue(mRow, lVarianceColumn, "Month to Date Budget");
                            mExcelView.setCellFormat(mRow, lMTDBudgetCell, "0.00");
                            mExcelView.setCellAlignment(mRow, lMTDBudgetCell, HorizontalAlignment.Right);
                            // Column 7 of this line shows the month budget from the group's last
                            // shown row, not a sum.
                            mExcelView.setCellValue(mRow, lMTDBudgetCell, lDayBudgetTotal);
                            mExcelView.setRowFontBold(mRow);
                            mCol = 1;
                            mRow++;

                            mExcelView.setCellValue(mRow, lVarianceColumn, "Year Budget");
                            mExcelView.setCellFormat(mRow, lYearBudgetCell, "0.00");
                            mExcelView.setCellAlignment(mRow, lYearBudgetCell, HorizontalAlignment.Right);
                            mExcelView.setCellValue(mRow,  lYearBudgetCell, lYearBudgetTotal);
                            mExcelView.setRowFontBold(mRow);
                            mCol = 1;
                            mRow++;

                            mExcelView.setCellValue(mRow, lVarianceColumn, "Year Variance");
                            mExcelView.setCellFormat(mRow, lVarianceCell, "0.00");
                            mExcelView.setCellAlignment(mRow, lVarianceCell, HorizontalAlignment.Right);
                            // The year variance shown here is the group's year budget minus the
                            // group's total in column 7 (the sum of result column 8).
                            mExcelView.setCellValue(mRow, lVarianceCell, lYearBudgetTotal - lMTDBudgetTotal);
                            mExcelView.setRowFontBold(mRow);
                            mRow++;
                            mRow++;

                            // The group is added into the grand totals before its running totals
                            // are cleared. Doing these two steps the other way round would lose
                            // the group from the Grand Total.
                            lGLDayTotal += lDayTotal;
                            lGLMTDTotal += lMTDTotal;
                            lGLDayBudgetTotal += lDayBudgetTotal;
                            lGLMTDBudgetTotal += lMTDBudgetTotal;
                            lGLYearBudgetTotal += lYearBudgetTotal;
                            lGLYearVarianceTotal += lYearVarianceTotal;

                            lDayTotal = 0;
                            lMTDTotal = 0;
                            lDayBudgetTotal = 0;
                            lMTDBudgetTotal = 0;
                            lYearBudgetTotal = 0;
                            lYearVarianceTotal = 0;

                            // With the subtotal on row R, the variance line is on R+4. mRow is now
                            // R+7, so the next group's details start after two blank rows.
                            mRow++;
                            // lGroupCount already counts the group being opened. On the first name
                            // change the other branch only sets the flag, so this test is reached
                            // only once lGroupCount is at least 2. lGroupRow is row R here, so the
                            // range is measured from the subtotal row.
                            if (lGroupCount > 1)
                            {
                                mExcelView.group(lGroupRow + 2, mRow - 6);
                                lGroupRow = mRow;
                            }
                            else
                            {
                                mExcelView.group(lGroupRow, mRow - 1);
                                lGroupRow = mRow;
                            }
                        }
                        else
                        {
                            lFirstRevenue = true;
                        }
                        // lGLCode is still the value from the last row of the finished group at
                        // this point, so the subtotal row above shows the old group's key and not
                        // the new one.
                        lLastRevenue = lRevenueName;
                    }

                    lGLCode = Utils.SQLObjectGetString(rRow[0]);
                    string lTerminal = Utils.SQLObjectGetString(rRow[1]);
                    string lDescription = Utils.SQLObjectGetString(rRow[2]);
                    string lEftID = Utils.SQLObjectGetString(rRow[3]);

                    // Result column 5 feeds the Day column. Column 6 feeds the middle amount
                    // column, and column 8 feeds the third amount column.
                    decimal lTotal = Utils.SQLObjectGetDecimal(rRow[5]);
                    decimal lTotalBudget = Utils.SQLObjectGetDecimal(rRow[6]);
                    decimal lMTBudget = Utils.SQLObjectGetDecimal(rRow[7]);
                    decimal lMTD = Utils.SQLObjectGetDecimal(rRow[8]);
                    decimal lYearBudget = Utils.SQLObjectGetDecimal(rRow[9]);

                    decimal lYearVariance = lYearBudget - lMTD;
                    
                    // A row whose three shown amounts are all zero is not written and does not
                    // change any total. It still takes part in group changes and still updates
                    // lGLCode.
                    if (lTotal != 0 || lTotalBudget != 0 || lMTD != 0)
                    {
                        mExcelView.setCellValue(mRow, mCol++, lRevenueName);
                        mExcelView.setCellValue(mRow, mCol++, (lTerminal == "" ? "Unspecified" : lTerminal.Trim()));
                        mExcelView.setCellValue(mRow, mCol++, (lDescription == "" ? "Unspecified" : lDescription.Trim()));
                        mExcelView.setCellValue(mRow, mCol++, lEftID);
                        // Detail amounts are written as text formatted to two decimals. Totals are
                        // written as decimal values.
                        mExcelView.setCellValue(mRow, mCol++, lTotal.ToString("0.00"));
                        mExcelView.setCellValue(mRow, mCol++, lTotalBudget.ToString("0.00"));
                        mExcelView.setCellValue(mRow, mCol++, lMTD.ToString("0.00"));

                        // Add to the total
                        lDayTotal += lTotal;
                        lMTDTotal += lTotalBudget;
                        
                        // The month and year budgets are set from each row instead of being added,
                        // so the group keeps the last shown row's values. Example: if two rows
                        // carry a year budget of 500, the group shows 500, not 1000.
                        lDayBudgetTotal = lMTBudget;
                        lMTDBudgetTotal += lMTD;
                        lYearBudgetTotal = lYearBudget;
                        // This sum feeds the grand variance total. The printed variance lines
                        // compute their own values from the budget and column-7 totals.
                        lYearVarianceTotal += lYearVariance;

                        // Reset the totals
                        lTotal = 0;
                        lTotalBudget = 0;
                        lMTD = 0;
                        lYearVariance = 0;
                        mRow++;
                    }
                }
                // Skipped when the procedure returns no rows, so the report then has only the
                // header. If rows came back but every row was hidden, an empty subtotal and grand
                // total are still written.
                if (dtDataTable.Rows.Count > 0)
                {
                    // Closes the last group, which the loop never closes because no name change
                    // follows it.
                    mExcelView.group(lGroupRow, mRow - 1);

                    lGroupRow = mRow;
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellAlignment(mRow, lFirstCell, HorizontalAlignment.Left);
                    // Holds the first column of the last data row, whether or not that row was
                    // shown.
                    mExcelView.setCellValue(mRow, lFirstCell, lGLCode);
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellAlignment(mRow, lRevenueCentreCell, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, lRevenueCentreCell, "Total");
                    mExcelView.setCellFormat(mRow, lTotalCellValue1, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lTotalCellValue1, lDayTotal);
                    mExcelView.setCellFormat(mRow, lTotalCellValue2, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lTotalCellValue2, lMTDTotal);
                    mExcelView.setCellFormat(mRow, lTotalCellValue3, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lTotalCellValue3, lMTDBudgetTotal);
                    mRow++;
                    mCol = 1;
                    mRow++;

                    mExcelView.setCellValue(mRow, lVarianceColumn, "Month to Date Budget");
                    mExcelView.setCellFormat(mRow, lDayCell, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lDayCell, lDayBudgetTotal);
                    mExcelView.setRowFontBold(mRow);
                    mCol = 1;
                    mRow++;

                    mExcelView.setCellValue(mRow, lVarianceColumn, "Year Budget");
                    mExcelView.setCellFormat(mRow, lMTDCell, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lMTDCell, lYearBudgetTotal);
                    mExcelView.setRowFontBold(mRow);
                    mCol = 1;
                    mRow++;

                    mExcelView.setCellValue(mRow, lVarianceColumn, "Year Variance");
                    mExcelView.setCellFormat(mRow, lYearCell, "0.00");
                    mExcelView.setCellAlignment(mRow, lVarianceCell, HorizontalAlignment.Right);
                    // The final group's variance uses the same formula as the groups inside the
                    // loop: year budget minus the column-7 total.
                    mExcelView.setCellValue(mRow, lVarianceCell, lYearBudgetTotal - lMTDBudgetTotal);
                    mExcelView.setRowFontBold(mRow);
                    mRow++;

                    lGLDayTotal += lDayTotal;
                    lGLMTDTotal += lMTDTotal;
                    lGLDayBudgetTotal += lDayBudgetTotal;
                    lGLMTDBudgetTotal += lMTDBudgetTotal;
                    lGLYearBudgetTotal += lYearBudgetTotal;
                    lGLYearVarianceTotal += lYearVarianceTotal;


                    lDayTotal = 0;
                    lMTDTotal = 0;
                    lDayBudgetTotal = 0;
                    lMTDBudgetTotal = 0;
                    lYearBudgetTotal = 0;
                    lYearVarianceTotal = 0;

                    // This block moves mRow forward one row less than a block inside the loop
                    // does. With the last subtotal on row R, the Grand Total goes on R+6.
                    mRow++;

                    // The grand row puts its label in column 4 and the summed day, middle and
                    // column-7 totals in columns 5 to 7.
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellAlignment(mRow, lTotalCell, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, lTotalCell, "Grand Total");
                    mExcelView.setCellFormat(mRow, lTotalCellValue1, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lTotalCellValue1, lGLDayTotal);
                    mExcelView.setCellFormat(mRow, lTotalCellValue2, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue2, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lTotalCellValue2, lGLMTDTotal);
                    mExcelView.setCellFormat(mRow, lTotalCellValue3, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue3, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lTotalCellValue3, lGLMTDBudgetTotal);

                    mRow++;
                    mCol = 1;
                    mRow++;

                    mExcelView.setCellValue(mRow, lVarianceColumn, "Month to Date Budget");
                    mExcelView.setCellFormat(mRow, lDayCell, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    // The grand month budget is the sum of each group's last-row month budget.
                    mExcelView.setCellValue(mRow, lDayCell, lGLDayBudgetTotal);
                    mExcelView.setRowFontBold(mRow);
                    mCol = 1;
                    mRow++;

                    mExcelView.setCellValue(mRow, lVarianceColumn, "Year Budget");
                    mExcelView.setCellFormat(mRow, lMTDCell, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue1, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, lMTDCell, lGLYearBudgetTotal);
                    mExcelView.setRowFontBold(mRow);
                    mCol = 1;
                    mRow++;

                    mExcelView.setCellValue(mRow, lVarianceColumn, "Year Variance");
                    mExcelView.setCellFormat(mRow, lVarianceCell, "0.00");
                    mExcelView.setCellAlignment(mRow, lTotalCellValue3, HorizontalAlignment.Right);
                    // Grand year variance is the sum of the groups' year budgets minus the sum of
                    // their column-7 totals. Example: budgets of 1000 and 500 with totals of 300
                    // and 200 give 1000.
                    mExcelView.setCellValue(mRow, lTotalCellValue3, lGLYearBudgetTotal - lGLMTDBudgetTotal);
                    mExcelView.setRowFontBold(mRow);

                }
            }
            catch (Exception Ex)
            {
                // Any failure after the header is written, including the query, is rethrown with
                // this message and the cause kept as the inner exception. A failure in the header
                // code or in the conversion below is not wrapped.
                throw new Exception("Could not run report", Ex);
            }
            // The converter receives the finished view with its title, the description lines, the
            // report date and the time of generation.
            return Converter.ConvertFromExcel(mExcelView, "Budget - Compare Report", lTmpComments, pStartDate, DateTime.Now);
        }
    }
}
