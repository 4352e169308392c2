/*
 * Builds a "Group Pax List" report that shows, for each day in a date range, the guest count (pax)
 * and reservation count (RN) of every group with stay-over reservations at the active venue.
 * GroupPaxListReport sets up a four-column section and fills it with rows from
 * GetPaxListGroupReport. That method runs one SQL batch that loops day by day and returns one
 * result set per day. It copies the results into a flat list, then walks that list to write detail
 * rows, a subtotal row after each day, and a final grand-total row. The shared ReportBuilder
 * creates every section, column, row and cell.
 */
using SBase;
using GarletorUtils;
using System;
using System.Collections.Generic;
using System.Data;

namespace TorteBex.FrontDesk
{
    public class GroupPaxList
    {
        /// <summary>
        /// Builds every section, column, row and cell for this report; it is created once in the
        /// constructor and reused by both methods.
        /// </summary>
        private ReportBuilder mBuilder;
        #region Nested Types

        /// <summary>
        /// One result row: a group's pax and reservation count on one day of the range.
        /// </summary>
        struct groupPaxDetails
        {
            public DateTime CurrentDate;
            public string GroupName;
            public int Pax;
            public int RN;

        }
        #endregion
        public GroupPaxList()
        {
            mBuilder = new ReportBuilder();
        }

        /// <summary>
        /// The date range goes into the report header and is passed on to the query, which uses
        /// only the date part of each bound.
        /// </summary>
        public Report GroupPaxListReport(DateTime pStartDate, DateTime pEndDate)
        {

            //Report
            List<String> lRepInfo = new List<string>();
            lRepInfo.Add("Group Pax List");
            lRepInfo.Add("This report generates a list of all group pax numbers associated with Stay Over Reservations, that fall within the user specified time period.");
            Report lReport = new Report("Group Pax List",
                                                             new List<string>(),
                                                             lRepInfo,
                                                             pStartDate,
                                                             pEndDate,
                                                             false);

            //Main
            Report.Section lSection = mBuilder.NewSection();
            // The four columns (Date, Group Name, Pax, RN) set the order that every row built in
            // GetPaxListGroupReport must use when it adds its four cells.
            lSection.Columns.Add(mBuilder.NewColumn("Date", true, false, "", "", 0, 0, 100, 0, ReportBuilder.HorizontalAlignment.left));
            lSection.Columns.Add(mBuilder.NewColumn("Group Name", true, false, "", "", 0, 0, 150, 0, ReportBuilder.HorizontalAlignment.left));
            lSection.Columns.Add(mBuilder.NewColumn("Pax", true, false, "", "", 0, 0, 75, 0, ReportBuilder.HorizontalAlignment.center));
            lSection.Columns.Add(mBuilder.NewColumn("RN", true, false, "", "", 0, 0, 75, 0, ReportBuilder.HorizontalAlignment.center));
            // The returned rows already hold the per-day subtotals, blank separators and grand
            // totals, so nothing else is added to the section.
            lSection.Rows.AddRange(GetPaxListGroupReport(pStartDate, pEndDate));

            //Report
            lReport.AddSection(lSection);

            return lReport;
        }

        /// <summary>
        /// Runs the day-by-day query, then turns its results into report rows in three kinds: one
        /// detail row per group per day, one bold subtotal row plus one blank row when the day
        /// changes, and a final subtotal and grand-total row.
        /// </summary>
        private List<Report.Row> GetPaxListGroupReport(DateTime pStartdate, DateTime pEndDate)
        {
            groupPaxDetails lDetails;
            List<groupPaxDetails> lDetailsList = new List<groupPaxDetails>();
            // Holds the date of the previous detail row. It starts at SqlDateTime's minimum so the
            // first row read always counts as a new date.
            DateTime lLastDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
            int lTotalPax = 0;
            int lTotalCurrentDatePax = 0;
            int lTotalRN = 0;
            int lTotalCurrentDateRN = 0;
            // Stops a subtotal row from being written before the first day's rows, since no day
            // has been added up yet.
            bool lFirstRow = true;

            // Rows are appended here in display order; if an exception occurs, the rows built so
            // far are still returned.
            List<Report.Row> lRet = new List<Report.Row>();

            //RN
            string lSQL = "DECLARE @Date AS DateTime " +
                          "SET @Date = @StartDate; " +
                          "WHILE (@Date <= @EndDate) " +
                          "BEGIN " +
                            "SELECT @Date AS [Date],R.GroupName," +
                            // group pax
                            "(SELECT isnull(SUM(groupPax.Adults + groupPax.Child1 + groupPax.Child2 + groupPax.Child3),0) FROM SdReservations groupPax (NOLOCK) " +
                            // make sure group pax are in the current date event
                            "WHERE groupPax.Group_ReservationID = R.Group_ReservationID " +
                            "AND groupPax.DateDepart > @Date " +
                            "AND groupPax.DateArrival <= @Date " +
                            "AND groupPax.Group_ReservationID = R.Group_ReservationID " +
                            "AND groupPax.IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " " +
                            "AND groupPax.IsConference=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND groupPax.IsConfRoom=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND groupPax.NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND groupPax.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + ") AS GroupPax," +
                            // group Rn
                            "(SELECT isnull(COUNT(groupRN.ReservationID),0) FROM SdReservations groupRN (NOLOCK) " +
                            // make sure group RN are in the current date event
                            "WHERE groupRN.Group_ReservationID = R.Group_ReservationID " +
                            "AND groupRN.DateDepart > @Date " +
                            "AND groupRN.DateArrival <= @Date " +
                            "AND groupRN.Group_ReservationID = R.Group_ReservationID " +
                            "AND groupRN.IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " " +
                            "AND groupRN.IsConference=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND groupRN.IsConfRoom=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND groupRN.NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND groupRN.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + ") AS GroupRN " +
                            "FROM SdReservations R (NOLOCK) " +
                            "WHERE Group_ReservationID IS NOT NULL AND R.DateDepart > @Date AND R.DateArrival<=@Date " +
                            "AND IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " " +
                            "AND IsConference=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND IsConfRoom=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " " +
                            "AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + " " +
                            "GROUP BY R.Group_ReservationID, R.GroupName " +
                            "SET @Date = (DATEADD(D, 1, @Date)) " +
                          "END";


            // The SQL batch loops @Date from @StartDate to @EndDate inclusive, one day per step.
            // For each day it selects active, non-conference, non-no-show reservations at the
            // active venue whose arrival is on or before @Date and whose departure is after @Date,
            // grouped per group reservation. Pax adds up Adults and Child1 to Child3 over the
            // group's reservations; RN counts those reservations. For example, a stay arriving on
            // day 1 and departing on day 3 counts on days 1 and 2 but not on day 3.
            try
            {
                List<GarletorUtils.Structs.DBParam> lParams = new List<GarletorUtils.Structs.DBParam>();
                // Both bounds are cut to midnight by .Date, so the time of day the caller passes
                // has no effect on which days the loop covers.
                lParams.Add(new GarletorUtils.Structs.DBParam() { Name = "@StartDate", DBType = System.Data.DbType.DateTime, Value = pStartdate.Date });
                lParams.Add(new GarletorUtils.Structs.DBParam() { Name = "@EndDate", DBType = System.Data.DbType.DateTime, Value = pEndDate.Date });

                // Each SELECT inside the WHILE loop returns its own result set, so the rows are
                // read table by table, one table per day, in date order.
                foreach (DataTable lTable in HelperClass.GetDataSet2(lSQL, lParams).Tables)
                {
                    foreach (DataRow lDataRow in lTable.Rows)
                    {
                        lDetails.CurrentDate = Utils.SQLObjectGetDateTime(lDataRow[0]);
                        lDetails.GroupName = Utils.SQLObjectGetString(lDataRow[1]);
                        lDetails.Pax = Convert.ToInt32(lDataRow[2]);
                        lDetails.RN = Convert.ToInt32(lDataRow[3]);
                        // groupPaxDetails is a struct, so Add stores a copy; reusing the single
                        // local lDetails for every row does not overwrite entries already in the
                        // list.
                        lDetailsList.Add(lDetails);
                    }
                }
                HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams));


                //foreach
                foreach (groupPaxDetails s in lDetailsList)
                {

                    // The list is in date order, so a change of date means the previous day's rows
                    // are complete and its subtotal can be written.
                    if (s.CurrentDate != lLastDate)
                    {
                        //first -> dont print total, but print date date
                        if (!lFirstRow)
                        {
                            // A subtotal row has the previous day's date, an empty group name, and
                            // that day's pax and RN sums. It differs from detail rows only in the
                            // third argument to NewRow.
                            Report.Row lTotalRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, true, false, "", "", 0, 30);
                            lTotalRow.Cells.Add(mBuilder.NewCell(lLastDate.ToString("dd/MM/yyyy"), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                            lTotalRow.Cells.Add(mBuilder.NewCell("", -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                            lTotalRow.Cells.Add(mBuilder.NewCell(lTotalCurrentDatePax.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                            lTotalRow.Cells.Add(mBuilder.NewCell(lTotalCurrentDateRN.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                            lRet.Add(lTotalRow);

                            // empty row
                            lTotalRow = mBuilder.NewEmptyRow(4);
                            // A blank four-cell row separates one day's block from the next.
                            lRet.Add(lTotalRow);

                        }
                        else
                        {
                            lFirstRow = false;
                        }

                        // The per-day sums are reset only here, when the date changes, so they add
                        // up every group row of one day. The running totals lTotalPax and lTotalRN
                        // are never reset.
                        lLastDate = s.CurrentDate;
                        lTotalCurrentDatePax = 0;
                        lTotalCurrentDateRN = 0;
                    }


                    // print RN rows
                    Report.Row lRow1 = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, false, false, "", "", 0, 30);

                    // total = accumulated from each event
                    lTotalPax += s.Pax;
                    // Each row feeds both the per-day subtotal and the overall total. For example,
                    // groups of 10 and 5 pax on one day give a subtotal of 15, and 15 is added to
                    // the grand total.
                    lTotalCurrentDatePax += s.Pax;
                    lTotalRN += s.RN;
                    lTotalCurrentDateRN += s.RN;

                    // Dates are written with the "dd/MM/yyyy" custom format; .NET replaces the "/"
                    // with the current culture's date separator.
                    lRow1.Cells.Add(mBuilder.NewCell(s.CurrentDate.ToString("dd/MM/yyyy"), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                    lRow1.Cells.Add(mBuilder.NewCell(s.GroupName, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                    lRow1.Cells.Add(mBuilder.NewCell(s.Pax.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                    lRow1.Cells.Add(mBuilder.NewCell(s.RN.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                    lRet.Add(lRow1);

                }

                // print last day and totals


                Report.Row lRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, true, false, "", "", 0, 30);
                // The loop writes a day's subtotal only when the next day starts, so the last
                // day's subtotal and its separator are written here after the loop.
                lRow.Cells.Add(mBuilder.NewCell(lLastDate.ToString("dd/MM/yyyy"), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell("", -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(lTotalCurrentDatePax.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                lRow.Cells.Add(mBuilder.NewCell(lTotalCurrentDateRN.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                lRet.Add(lRow);

                // empty row
                lRow = mBuilder.NewEmptyRow(4);
                lRet.Add(lRow);

                // totals
                lRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, true, false, "", "", 0, 30);
                lRow.Cells.Add(mBuilder.NewCell("", -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell("Totals :", -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                // The grand-total row leaves the date cell empty and puts the "Totals :" label in
                // the group-name column.
                lRow.Cells.Add(mBuilder.NewCell(lTotalPax.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                lRow.Cells.Add(mBuilder.NewCell(lTotalRN.ToString(), -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.center));
                lRet.Add(lRow);

            }
            catch (Exception ex)
            {
                // Any failure, whether in the query or while building rows, is logged as fatal and
                // not rethrown, so the caller gets whatever rows were built before the error.
                SBase.Utils.WriteLog(ex, Utils.LogType.Fatal);
            }

            // Can be empty or partial when an exception was logged above.
            return lRet;
        }
    }
}
