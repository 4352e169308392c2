/*
 * Builds a twelve-month "occupancy by rate" spreadsheet and converts it into a Report. One row is
 * created per active rate name, plus a trailing "Inactive" catch-all row. Each row gets one zeroed
 * bucket per month, filled from a stored procedure's (rate id, month index, nights) rows. Each
 * bucket is then shown as its share of that month's total, with a final column averaging the
 * twelve shares. The fields mExcelView, mCol and mRow are the write cursor, and they are reset at
 * the start of each report call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using GarletorUtils;

namespace TorteBex.Marketing
{
    public class OccupancyRate
    {
        /// <summary>
        /// Current sheet position; columns and rows start at 1, and mCol ends one past the last
        /// written column.
        /// </summary>
        ClosedXML mExcelView;
        int mCol, mRow;
        /// <summary>
        /// Months is a reference list, so editing lCat[r].Months[m] through a struct copy still
        /// updates the stored list.
        /// </summary>
        private struct rateInfo
        {
            public string Name;
            public int RatenameID;
            public List<int> Months;

        }
        public Report OccupancyRateReport(DateTime pStartDate, int pAccountID)
        {
            string rTitle = "Occupancy by Rate" + (pAccountID > 0 ? " for " + GarletorCache.GetAccountName(pAccountID) : "");
            List<string> rNotes = new List<string>();
            rNotes.Add("This report displays all rate tables that have been used on reservations and then calculates the percentage each contributed to the total income generated for a month.");
            rNotes.Add("Accommodation income was used as the only criteria when doing the calculation. The report produces a 12 month running figure starting from the month selected.");
            rNotes.Add("Past and future performance can thus be measured.");

            mExcelView = new ClosedXML("Occupancy By Rate");
            mRow = 1; mCol = 1;
            mExcelView.setColFontBold(mCol);
            mExcelView.setColWidth(mCol++, 25);

            mExcelView.setRowFontBold(mRow);
            // The header cells hold preformatted strings, so this row format only matters if the
            // sheet reinterprets them.
            mExcelView.setRowFormat(mRow, "MMM yyyy");
            mExcelView.setRowAlignment(mRow, HorizontalAlignment.Center);
            // Twelve month columns, 2 through 13, followed by "Total" in column 14.
            for (int m = 0; m < 12; m++)
            {
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol++, pStartDate.AddMonths(m).ToString("MMM yyyy"));
            }
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow++, mCol, "Total");
            // When there are no rate names, only the header row is produced.
            if (GarletorCache.RateNames != null)
            {
                rateInfo rateinfo;
                List<rateInfo> lCat = new List<rateInfo>();

                foreach (SdhRateName rName in GarletorCache.RateNames)
                {
                    if (rName.IsActive)
                    {
                        rateinfo = new rateInfo();
                        rateinfo.Name = rName.Name;
                        rateinfo.RatenameID = rName.RateNameID;
                        rateinfo.Months = new List<int>();
                        for (int m = 0; m < 12; m++)
                        {
                            rateinfo.Months.Add(0);
                        }
                        lCat.Add(rateinfo);
                    }
                }
                // This row must stay last, because unmatched rate ids are added to lCat[lCat.Count
                // - 1].
                rateinfo = new rateInfo();
                rateinfo.Name = "Inactive";
                rateinfo.RatenameID = 0;
                rateinfo.Months = new List<int>();
                for (int m = 0; m < 12; m++)
                {
                    rateinfo.Months.Add(0);
                }
                lCat.Add(rateinfo);
                try
                {
                    GarletorUtils.Structs.DBParam pRow;
                    List<GarletorUtils.Structs.DBParam> lParams = new List<GarletorUtils.Structs.DBParam>();
                    pRow = new GarletorUtils.Structs.DBParam();
                    pRow.Name = "@Date";
                    pRow.DBType = DbType.DateTime;
                    pRow.Value = pStartDate;
                    lParams.Add(pRow);
                    pRow = new GarletorUtils.Structs.DBParam();
                    pRow.Name = "@AccID";
                    pRow.DBType = DbType.Int32;
                    pRow.Value = pAccountID;
                    lParams.Add(pRow);

                    DataSet dataSet = HelperClass.GetDataSetStoredProcedure2("RateOccupancy", lParams);
                    foreach (DataRow drDataRow in HelperClass.GetDataSetTable(dataSet).Rows)
                    {
                        // Rows whose id does not come out above zero are skipped entirely.
                        int rateID = SBase.Utils.SQLObjectGetId(drDataRow[0]);
                        if (rateID > 0)
                        {
                            // Column 1 must be a 0 to 11 month offset; anything else throws out of
                            // Months and is rethrown below as "Could not run report".
                            int m = Convert.ToInt32(drDataRow[1]);
                            int nights = Convert.ToInt32(drDataRow[2]);
                            bool found = false;
                            for (int r = 0; r < lCat.Count; r++)
                            {
                                if (lCat[r].RatenameID == rateID)
                                {
                                    found = true;
                                    lCat[r].Months[m] += nights;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // For example, a row for a rate that is not active lands here and
                                // adds to the "Inactive" row.
                                lCat[lCat.Count - 1].Months[m] += nights;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not run report", ex);
                }
                // Column sums across all rows, including Inactive, so each month's percentages add
                // up to 1 when the total is non-zero.
                List<Int32> totals = new List<int>();
                foreach (rateInfo rinfo in lCat)
                {
                    for (int m = 0; m < 12; m++)
                    {
                        if (totals.Count == m)
                            totals.Add(0);
                        totals[m] += rinfo.Months[m];
                    }
                }
                decimal val = 0, tot = 0;
                foreach (rateInfo rinfo in lCat)
                {
                    mCol = 1;
                    tot = 0;
                    mExcelView.setCellValue(mRow, mCol++, rinfo.Name);
                    for (int m = 0; m < 12; m++)
                    {
                        val = getPercentage(rinfo.Months[m], totals[m]);
                        tot += val;
                        mExcelView.setCellValue(mRow, mCol++, val);
                    }
                    mExcelView.setRowFormat(mRow, "0.0%");
                    mExcelView.setRowAlignment(mRow, HorizontalAlignment.Center);
                    // This is an unweighted mean of the monthly shares. For example, 25% in three
                    // months and 0 in the rest gives 75/12 = 6.25%, regardless of how busy each
                    // month was.
                    mExcelView.setCellValue(mRow, mCol, tot / 12);
                    mCol++;
                    mRow++;
                }

                // Applied after the row formats so the name column reads left-aligned.
                mExcelView.setColAlignment(1, HorizontalAlignment.Left);
            }

            // The start date is passed as both the period start and the period end.
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, rTitle, rNotes, 
                pStartDate, pStartDate);
        }
        /// <summary>
        /// A zero or negative total divides by 1 instead, avoiding division by zero. For example,
        /// 30 nights of 120 gives 0.25, shown as 25.0%.
        /// </summary>
        private decimal getPercentage(int pVal, int pTotalVal)
        {
            return (decimal)pVal / (pTotalVal <= 0 ? 1 : pTotalVal);
        }
    }

}
