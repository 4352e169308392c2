/*
 * Builds a group forecast sheet from active reservations that belong to a group (group id above
 * zero) and whose stay overlaps the chosen period. The rows are read in group order and written
 * one per reservation under a heading for each group. Each group ends with a totals row, and a red
 * overall totals row closes the sheet. GroupForecastReport creates the ClosedXML sheet in
 * mExcelView, lets generateForeCastingGroupsReport fill it, then passes it to ReportConverter with
 * the summary text and dates. The sheet and the row cursor are fields, so generation must run
 * after the sheet is created, and each report call starts a fresh sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GarletorUtils;
using GarletorUtils.Structs;
using DatabaseHandlers;

namespace TorteBex.Reservations
{
    public class GroupForecast
    {
        /// <summary>
        /// Sheet under construction. It is replaced on every GroupForecastReport call and written
        /// by the generator.
        /// </summary>
        ClosedXML mExcelView;
        int mCol;
        /// <summary>
        /// Current output row, 1-based. Every write targets mRow and each step advances it, so the
        /// whole layout follows from the order of the statements.
        /// </summary>
        int mRow;

        /// <summary>
        /// Fills a new sheet for the period and converts it, using "GroupForecast" as the report
        /// name and the single summary line. A failure during generation reaches the caller as the
        /// wrapped exception thrown at the end of the generator.
        /// </summary>
        public Report GroupForecastReport(DateTime pStartDate, DateTime pEndDate)
        {
            string reports;
            List<string> summary = new List<string>();
            reports = "GroupForecast";
            summary.Add("This report displays all group reservations where the arrival and departure date of the reservation fall on or within the dates selected and is grouped per group reservation.");
            mExcelView = new ClosedXML("GroupForecast");
            generateForeCastingGroupsReport(pStartDate, pEndDate);
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, reports, summary, pStartDate, pEndDate);
        }

        /// <summary>
        /// Two passes. The first copies the query rows into GroupDet and collects them in List. The
        /// second writes them out, relying on the ORDER BY so that all rows of one group are
        /// adjacent.
        /// </summary>
        private void generateForeCastingGroupsReport(DateTime pStartDate, DateTime pEndDate)
        {
            List<ForecastingGroupStruct> List = new List<ForecastingGroupStruct>();

            // Working record reused for every row. Each of these defaults is overwritten field by
            // field before every Add.
            ForecastingGroupStruct GroupDet;
            GroupDet = new ForecastingGroupStruct();
            GroupDet.Adults = 0;
            GroupDet.BalanceCompany = 0.00M;
            GroupDet.BalanceGuest = 0.00M;
            GroupDet.BookedBy = "";
            GroupDet.children = 0;
            GroupDet.DateArrival = DateTime.Now;
            GroupDet.DateDeparture = DateTime.Now;
            GroupDet.Folio = -1;
            GroupDet.GroupID = -1;
            GroupDet.GroupName = "";
            GroupDet.Paymentresposibility = "";
            GroupDet.Remarks = "";
            GroupDet.TotOutstanding = 0.00M;

            try
            {
                // Per-group subtotals are cleared whenever a new group id starts. The grand totals
                // run across all groups.
                decimal tmpTotBalCompany = 0.00M;
                decimal tmpTotBalGuest = 0.00M;
                decimal tmpOveralTot = 0.00M;
                int tmpTotAdults = 0;
                int tmpTotChildren = 0;
                decimal GrandTotBalCompany = 0.00M;
                decimal GrandTotBalGuest = 0.00M;
                decimal GrandTotOveralTot = 0.00M;
                int GrandTotAdults = 0;
                int GrandTotChildren = 0;

                mRow = mCol = 1;
                // Column 1 (folio) is forced to text, columns 6 and 7 to a day/month/year date,
                // and columns 11 to 13 to the sheet's currency format, matching the positions used
                // by each detail row.
                mExcelView.setColFormat(1, "@");
                mExcelView.setColFormat(6, "dd/MM/yyyy");
                mExcelView.setColFormat(7, "dd/MM/yyyy");
                mExcelView.setColFormat(11, this.mExcelView.getCurrencyFormat());
                mExcelView.setColFormat(12, this.mExcelView.getCurrencyFormat());
                mExcelView.setColFormat(13, this.mExcelView.getCurrencyFormat());
                // The cursor is set to 7 here and advanced once more before the first group
                // heading, so the first group name lands on row 8.
                mRow = 6;
                mRow++;
                // Sets font size 8 on the columns indexed 0 through 9. The loop index is passed
                // straight through as the column number.
                for (int i = 0; i < 10; i++)
                {
                    mExcelView.setColFontSize(i, 8);
                }
                
            
                List<DBParam> Params;
                DBParam Param;
              // Selects active reservations with a group id above zero whose stay overlaps the
              // period: arrival on or before the end date and departure on or after the start
              // date. For a 1 to 5 March range, a stay from 28 February to 2 March is included.
              // Fields are read by position, so the SELECT order must stay in step with dr[0] to
              // dr[12].
              string strQry = "SELECT ReservationID,Group_ReservationID,GroupName,(SELECT Name FROM "+GarletorCache.GetSharedTableName("SdAccounts")+" (NOLOCK) WHERE (AccountID = SdReservations.Other_AccountID)) AS BookedBy,(SELECT Name FROM "+GarletorCache.GetSharedTableName("SdAccounts")+" AS SdAccounts_1 (NOLOCK) WHERE (AccountID = SdReservations.Agent_AccountID)) AS PaymentResponsibility,DateArrival,DateDepart,Adults,Child1 + Child2 + Child3 AS Children,Remarks,BalanceGuest,BalanceCompany,BalanceGuest + BalanceCompany FROM SdReservations (NOLOCK) WHERE (Group_ReservationID > 0) AND (DateArrival <= @DateArrival) AND (DateDepart >= @DateDepart) AND IsActive = " + DatabaseHandler.SQLBoolean(true) + " ORDER BY Group_ReservationID";
            
                Params = new List<DBParam>();
                Param = new DBParam();
                // @DateArrival receives the end date and @DateDepart the start date, because each
                // is compared with the opposite edge of the range in the WHERE clause.
                Param.Name = "@DateArrival";
                Param.DBType = System.Data.DbType.DateTime;
                Param.Value = pEndDate;
                Params.Add(Param);
                Param = new DBParam();
                Param.Name = "@DateDepart";
                Param.DBType = System.Data.DbType.DateTime;
                Param.Value = pStartDate;
                Params.Add(Param);

                foreach (System.Data.DataRow dr in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(strQry, Params)).Rows)
                {
                    // Folio is the ReservationID. An empty group name prints as "Not specified",
                    // and an empty Booked By or Payment Responsibility prints as "<Guest>".
                    GroupDet.Folio = Convert.ToInt32(dr[0]);
                    GroupDet.GroupID = Convert.ToInt32(dr[1]);
                    GroupDet.GroupName = SBase.Utils.SQLObjectGetString(dr[2]) == "" ? "Not specified" : SBase.Utils.SQLObjectGetString(dr[2]);
                    GroupDet.BookedBy = SBase.Utils.SQLObjectGetString(dr[3]) == "" ? "<Guest>" : SBase.Utils.SQLObjectGetString(dr[3]);
                    GroupDet.Paymentresposibility = SBase.Utils.SQLObjectGetString(dr[4]) == "" ? "<Guest>" : SBase.Utils.SQLObjectGetString(dr[4]);
                    GroupDet.DateArrival = SBase.Utils.SQLObjectGetDateTime(dr[5]);
                    GroupDet.DateDeparture = SBase.Utils.SQLObjectGetDateTime(dr[6]);
                    GroupDet.Adults = Convert.ToInt16(dr[7]);
                    // Children is the SQL sum Child1 + Child2 + Child3. TotOutstanding (dr[12]) is
                    // the sum of the guest and company balances.
                    GroupDet.children = Convert.ToInt16(dr[8]);
                    GroupDet.Remarks = SBase.Utils.SQLObjectGetString(dr[9]);
                    GroupDet.BalanceGuest = SBase.Utils.SQLObjectGetDecimal(dr[10]) == 0.00M ? 0.00M : SBase.Utils.SQLObjectGetDecimal(dr[10]);
                    GroupDet.BalanceCompany = SBase.Utils.SQLObjectGetDecimal(dr[11]) == 0.00M ? 0.00M : SBase.Utils.SQLObjectGetDecimal(dr[11]);
                    GroupDet.TotOutstanding = SBase.Utils.SQLObjectGetDecimal(dr[12]) == 0.00M ? 0.00M : SBase.Utils.SQLObjectGetDecimal(dr[12]);
                    List.Add(GroupDet);
                }
                // Holds group ids that already have a heading. Because rows arrive sorted, an id
                // not yet listed means the previous group has ended. With ids 4, 4, 7: the first 4
                // writes a heading, the second 4 only a detail row, and 7 first closes group 4
                // with its totals row, then opens its own heading.
                List<int> larrRes = new List<int>();
                foreach (ForecastingGroupStruct gd in List)
                {
                    if (!larrRes.Contains(gd.GroupID))
                    {
                        // No totals row comes before the first group. Each later group first
                        // flushes the subtotals of the group just finished.
                        if (larrRes.Count > 0)
                        {
                            mExcelView.setRowFontBold(mRow);
                            mExcelView.setCellValue(mRow, 1, "Totals:");
                            mExcelView.setCellValue(mRow, 8, tmpTotAdults);
                            mExcelView.setCellValue(mRow, 9, tmpTotChildren);
                            mExcelView.setCellValue(mRow, 11, tmpTotBalGuest);
                            mExcelView.setCellValue(mRow, 12, tmpTotBalCompany);
                            mExcelView.setCellValue(mRow, 13, tmpOveralTot);
                            mRow++;
                        }
                        larrRes.Add(gd.GroupID);

                        // Subtotals restart for the new group. The extra row advance leaves a
                        // blank line before the group name heading.
                        tmpTotBalCompany = 0.00M;
                        tmpTotBalGuest = 0.00M;
                        tmpOveralTot = 0.00M;
                        tmpTotAdults = 0;
                        tmpTotChildren = 0;
                        mRow++;

                        mExcelView.setRowFontBold(mRow);
                        mExcelView.setRowFontSize(mRow, 10);
                        mExcelView.setCellValue(mRow, 1, "Group name: " + gd.GroupName);
                        mRow++;
                        // Column header row, repeated under every group heading. Widths and
                        // alignments are reapplied each time with the same values.
                        mExcelView.setRowFontBold(mRow);
                        mExcelView.setCellValue(mRow, 1, "Folio");
                        mExcelView.setColWidth(1, 9);
                        mExcelView.setColAlignment(2, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, 2, "GroupID");
                        mExcelView.setColWidth(2, 8);
                        mExcelView.setCellValue(mRow, 3, "GroupName");
                        mExcelView.setColWidth(3, 20);
                        mExcelView.setCellValue(mRow, 4, "Booked By");
                        mExcelView.setColWidth(4, 20);
                        mExcelView.setCellValue(mRow, 5, "Payment Responsibility");
                        mExcelView.setColWidth(5, 16);
                        mExcelView.setColAlignment(6, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, 6, "Date Arrival");
                        mExcelView.setColWidth(6, 16);
                        mExcelView.setColAlignment(7, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, 7, "Date Departure");
                        mExcelView.setColWidth(7, 16);
                        mExcelView.setColAlignment(8, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, 8, "Adults");
                        mExcelView.setColWidth(8, 6);
                        mExcelView.setColAlignment(9, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mRow, 9, "Children");
                        mExcelView.setColWidth(9, 6);
                        mExcelView.setCellValue(mRow, 10, "Remarks");
                        mExcelView.setColWidth(10, 16);
                        mExcelView.setCellValue(mRow, 11, "Balance Guest");
                        mExcelView.setColWidth(11, 16);
                        mExcelView.setCellValue(mRow, 12, "Balance Company");
                        mExcelView.setColWidth(12, 16);
                        mExcelView.setCellValue(mRow, 13, "Total");
                        mExcelView.setColWidth(13, 16);
                        mRow++;
                    }
                    // Detail row. Arrival and departure are written as strings from
                    // DateTime.ToString(), which uses the current culture.
                    mExcelView.setCellValue(mRow, 1, gd.Folio);
                    mExcelView.setCellValue(mRow, 2, gd.GroupID);
                    mExcelView.setCellValue(mRow, 3, gd.GroupName);
                    mExcelView.setCellValue(mRow, 4, gd.BookedBy);
                    mExcelView.setCellValue(mRow, 5, gd.Paymentresposibility);
                    mExcelView.setCellValue(mRow, 6, gd.DateArrival.ToString());
                    mExcelView.setCellValue(mRow, 7, gd.DateDeparture.ToString());
                    mExcelView.setCellValue(mRow, 8, gd.Adults);
                    mExcelView.setCellValue(mRow, 9, gd.children);
                    mExcelView.setCellValue(mRow, 10, gd.Remarks);
                    mExcelView.setCellValue(mRow, 11, gd.BalanceGuest);
                    mExcelView.setCellValue(mRow, 12, gd.BalanceCompany);
                    mExcelView.setCellValue(mRow, 13, gd.TotOutstanding);
                    
                    // Each reservation adds to both its group's subtotal and the grand totals.
                    tmpTotBalGuest += gd.BalanceGuest;
                    tmpTotBalCompany += gd.BalanceCompany;
                    tmpOveralTot += gd.TotOutstanding;
                    tmpTotAdults += gd.Adults;
                    tmpTotChildren += gd.children;
                    
                    GrandTotBalGuest += gd.BalanceGuest;
                    GrandTotBalCompany += gd.BalanceCompany;
                    GrandTotOveralTot += gd.TotOutstanding;
                    GrandTotAdults += gd.Adults;
                    GrandTotChildren += gd.children;
                    mRow++;
                }
                // Totals for the last group, which the loop never flushes because no new id
                // follows it. With no rows at all, this still prints a totals row of zeros on row
                // 7.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Totals:");
                mExcelView.setCellValue(mRow, 8, tmpTotAdults);
                mExcelView.setCellValue(mRow, 9, tmpTotChildren);
                mExcelView.setCellValue(mRow, 11, tmpTotBalGuest);
                mExcelView.setCellValue(mRow, 12, tmpTotBalCompany);
                mExcelView.setCellValue(mRow, 13, tmpOveralTot);
                // Leaves one empty row, then writes the overall totals in bold red.
                mRow = mRow + 2;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setRowFontColor(mRow, Color.Red);
                mExcelView.setCellValue(mRow, 1, "Overall Totals:");
                mExcelView.setCellValue(mRow, 8, GrandTotAdults);
                mExcelView.setCellValue(mRow, 9, GrandTotChildren);
                mExcelView.setCellValue(mRow, 11, GrandTotBalGuest);
                mExcelView.setCellValue(mRow, 12, GrandTotBalCompany);
                mExcelView.setCellValue(mRow, 13, GrandTotOveralTot);
            }
            catch (Exception ex)
            {
                // Any failure in the query or sheet writing is rethrown with this message, keeping
                // the cause as the inner exception.
                throw new Exception("Could not Generate Report", ex);
            }
        }
    }
}
