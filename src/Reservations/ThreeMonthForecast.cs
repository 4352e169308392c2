/*
 * Builds a spreadsheet forecast of reservation figures for three consecutive months and one whole
 * calendar year, each shown for the chosen year and the year after, and converts it into a Report.
 * ThreeMonthForecastReport stores the start and end of the first month in fields.
 * doThreeMonthForecast then draws the heading rows and runs one SQL query per value column, eight
 * in all, each returning one row per reservation type. The fields mRow and mCol act as a shared
 * write cursor: writes advance them, and the column loop returns mRow to the first data row while
 * stepping mCol across columns 3 to 13, skipping the separator columns 5, 8 and 11. The statistics
 * block under the type rows only lines up if every query returns the same reservation types in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using GarletorUtils;
using DatabaseHandlers;
using GarletorUtils.Structs;
using GarletorUtils.Enums;
using SBase;
using VerticalAlignment = System.Windows.Forms.VisualStyles.VerticalAlignment;

namespace TorteBex.Reservations
{
    /// <summary>
    /// Holds one report's state: the workbook and the write cursor are instance fields shared by
    /// both methods, so a report is built by one ThreeMonthForecastReport call on the instance.
    /// </summary>
    public class ThreeMonthForecast
    {
        /// <summary>
        /// Workbook being filled; ThreeMonthForecastReport creates it before doThreeMonthForecast
        /// writes to it.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// First day of the first forecast month; every queried period is derived from it by adding
        /// months or years.
        /// </summary>
        private DateTime mStartDate;
        /// <summary>
        /// Last day of the first forecast month, set together with mStartDate.
        /// </summary>
        private DateTime mEndDate;
        /// <summary>
        /// Column cursor, 1-based. The data loop moves it through 3, 4, 6, 7, 9, 10, 12 and 13, and
        /// it is set back to 1 when the sheet is finished.
        /// </summary>
        private int mCol = 1;
        /// <summary>
        /// Row cursor, 1-based. ThreeMonthForecastReport does not reset it; after a completed
        /// report it holds the first data row.
        /// </summary>
        private int mRow = 1;

        /// <summary>
        /// pMonthID is treated as a 0-based month index, pPackage limits revenue to package-rate
        /// transactions, and pYear is the year of the first column in each pair.
        /// </summary>
        public Report ThreeMonthForecastReport(int pMonthID, bool pPackage, int pYear)
        {
            // Shifts to a 1-based month, so 0 becomes January and 11 December. A value of 12 or
            // more makes the DateTime constructor throw ArgumentOutOfRangeException.
            pMonthID++;

            int mThreeMonthForcastYear = pYear;
            // Any index of 0 or more lands here. A negative index such as -1 becomes 0 and falls
            // through to the current month.
            if (pMonthID > 0)
            {
                mStartDate = new DateTime(mThreeMonthForcastYear, pMonthID, 1);
            }
            else
            {
                // Uses today's month and year, while the year headings still come from pYear.
                mStartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            }

            // Last day of the start month; for example, February 2024 gives the 29th.
            mEndDate = new DateTime(mStartDate.Year, mStartDate.Month,
                                             DateTime.DaysInMonth(mStartDate.Year, mStartDate.Month));

            string reportName;
            // Description lines passed to the converter with the report. The last line records
            // which revenue basis was chosen.
            List<string> parameters = new List<string>();

            reportName = "Three Month Forecast";
            parameters.Add("Three Month Forecast");
            parameters.Add("This report selects all reservations that fall within the period selected and are related to reservations only.");
            parameters.Add("Both dates are inclusive. e.g. If you select the arrival date option it will select all reservations where the arrival date falls on or within the dates selected.");
            parameters.Add("Include " + (pPackage ? "Package Rate" : "Net Room Rate"));

            // A new workbook for each call; the row and column cursors are not reset here.
            mExcelView = new ClosedXML("Three Month Forecast");

            // Fills mExcelView in place. The year argument only drives heading labels, while all
            // queried periods come from mStartDate.
            doThreeMonthForecast(pPackage, mThreeMonthForcastYear);

            // The date range handed over runs from mStartDate to mStartDate plus two months, which
            // is the first day of the third month.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, reportName, parameters, mStartDate, mStartDate.AddMonths(2));
        }

        /// <summary>
        /// Create three month forcast
        /// </summary>
        private void doThreeMonthForecast(bool pPackage, int mThreeMonthForcastYear)
        {
            try
            {
                //Set properties and create the page header
                mExcelView.setPageOrientation(true);
                mExcelView.SetMargins(0.3, 0.3, 0.3, 0.3);
                // Layout: column 1 holds the market group and column 2 the row label. Columns 3-4,
                // 6-7 and 9-10 are this-year/next-year pairs for the three months, and 12-13 for
                // the calendar year. Columns 5, 8 and 11 are separators.
                mExcelView.setColAlignment(1, HorizontalAlignment.Left);
                mExcelView.setColAlignment(2, HorizontalAlignment.Left);
                mExcelView.setColAlignment(3, HorizontalAlignment.Right);
                mExcelView.setColAlignment(4, HorizontalAlignment.Right);
                mExcelView.setColAlignment(6, HorizontalAlignment.Right);
                mExcelView.setColAlignment(7, HorizontalAlignment.Right);
                mExcelView.setColAlignment(9, HorizontalAlignment.Right);
                mExcelView.setColAlignment(10, HorizontalAlignment.Right);
                mExcelView.setColAlignment(12, HorizontalAlignment.Right);
                mExcelView.setColAlignment(13, HorizontalAlignment.Right);
                mExcelView.setColAlignment(15, HorizontalAlignment.Right);
                mExcelView.setColAlignment(16, HorizontalAlignment.Right);
                mExcelView.setCellAlignment(1, 6, HorizontalAlignment.Center);
                mExcelView.setCellAlignment(3, 6, HorizontalAlignment.Center);

                // Kept so the separator borders drawn later start at the month heading row.
                int mHeaderRow = mRow;
                mExcelView.setRowHeight(mRow, 15);
                // Each month heading is merged across its two value columns and the separator to
                // the right.
                mExcelView.mergeAndAlign(mRow, 3, mRow, 5, HorizontalAlignment.Center, VerticalAlignment.Center);
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 3, mStartDate.ToString("MMMM"));
                mExcelView.setCellValue(mRow, 5, " ");
                mExcelView.mergeAndAlign(mRow, 6, mRow, 8, HorizontalAlignment.Center, VerticalAlignment.Center);
                mExcelView.setCellValue(mRow, 6, mStartDate.AddMonths(1).ToString("MMMM"));
                mExcelView.setCellValue(mRow, 8, " ");
                mExcelView.mergeAndAlign(mRow, 9, mRow, 11, HorizontalAlignment.Center, VerticalAlignment.Center);
                mExcelView.setCellValue(mRow, 9, mStartDate.AddMonths(2).ToString("MMMM"));
                mExcelView.setCellValue(mRow, 11, " ");
                mExcelView.mergeAndAlign(mRow, 12, mRow, 13, HorizontalAlignment.Center, VerticalAlignment.Center);
                mExcelView.setCellValue(mRow, 12, "Year");
                
                // Second heading row: the year under each value column, the base year first and
                // then the following one.
                mRow++;
                mExcelView.setRowFontBold(mRow);
                // Columns 3-4 and 12-13 use pYear directly, while 6-7 and 9-10 use the year of the
                // shifted start date. A forecast starting November 2023 therefore shows 2024 over
                // the third month.
                mExcelView.setCellValue(mRow, 3, mThreeMonthForcastYear.ToString());
                mExcelView.setCellValue(mRow, 4, (mThreeMonthForcastYear + 1).ToString());
                mExcelView.setCellValue(mRow, 6, mStartDate.AddMonths(1).Year.ToString());
                mExcelView.setCellValue(mRow, 7, (mStartDate.AddMonths(1).AddYears(1)).Year.ToString());
                mExcelView.setCellValue(mRow, 9, mStartDate.AddMonths(2).Year.ToString());
                mExcelView.setCellValue(mRow, 10, (mStartDate.AddMonths(2).AddYears(1)).Year.ToString());
                mExcelView.setCellValue(mRow, 12, mThreeMonthForcastYear.ToString());
                mExcelView.setCellValue(mRow, 13, (mThreeMonthForcastYear + 1).ToString());
                
                mRow++;
                // Widens the label column and formats it as text.
                mExcelView.setColWidth(mCol, 16); //Column Width
                mExcelView.setColFormatText(mCol);

                //Create Header
                mExcelView.setRowHeight(mRow, 15);
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, mCol, "Market Group");
                // The post-increment sets column 1's alignment and leaves mCol at 2.
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, 3, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 4, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 6, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 7, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 9, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 10, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 12, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, 13, "Actual");
                mExcelView.setCellAlignment(mRow, 4, HorizontalAlignment.Center);
                // Rule under the column headings across columns 1 to 15.
                mExcelView.setBordersThin(mRow, 1, mRow, 15, Color.Black, ClosedXML.BorderSide.Bottom);
                mRow++;

                //Initialise Variables
                bool wrote = false;
                // First data row, restored before each new column so every column's type rows and
                // statistics fill the same rows.
                int newMRow = mRow;
                mCol = 1;
                // j picks the period: 0 to 2 are the three months, and 3 is the whole calendar
                // year.
                for (int j = 0; j < 4; j++)
                {
                    // i picks the year within the pair: 0 is the base year, and 1 is the same
                    // period a year later.
                    for (int i = 0; i < 2; i++)
                    {
                        DBParam parmReportDate;
                        List<DBParam> parms = new List<DBParam>();
                        // Declared inside the loop, so every total starts at zero for each of the
                        // eight columns.
                        decimal mRevenue = 0;
                        int mReservationCount = 0;
                        decimal mTotalRevenue = 0;
                        int mTotalReservationCount = 0;
                        int mTotalCampaCount = 0;
                        int mTotalRoomNigts = 0;
                        int mTotalRooms = 0;
                        int mTotalRoomCount = 0;
                        int mDblCount = 0;

                        DateTime dtStartDate;
                        DateTime dtEndDate;

                        if (j < 3)
                        {
                            // Month j after the start month, shifted by i years. For example,
                            // start March 2023 with j = 2 and i = 1 gives May 2024.
                            dtStartDate = mStartDate.AddYears(i).AddMonths(j);
                            dtEndDate = mEndDate.AddYears(i).AddMonths(j);
                            // Recomputes the month end because adding months to a month-end date
                            // can stop short. From 28 February 2023, AddMonths(1) gives 28 March,
                            // which this turns into 31 March.
                            dtEndDate = new DateTime(dtEndDate.Year, dtEndDate.Month, DateTime.DaysInMonth(dtEndDate.Year, dtEndDate.Month));
                        }
                        else
                        {
                            // Whole calendar year of mStartDate's year plus i, regardless of which
                            // months the three month columns cover.
                            dtStartDate = new DateTime(mStartDate.Year, 01, 01).AddYears(i);
                            dtEndDate = new DateTime(mStartDate.Year, 12, 31).AddYears(i);
                        }


                        // Both bounds go in as named parameters, shared by every subquery below.
                        parmReportDate = new DBParam();
                        parmReportDate.Name = "@StartDate";
                        parmReportDate.DBType = DbType.DateTime;
                        parmReportDate.Value = dtStartDate;
                        parms.Add(parmReportDate);

                        parmReportDate = new DBParam();
                        parmReportDate.Name = "@EndDate";
                        parmReportDate.DBType = DbType.DateTime;
                        parmReportDate.Value = dtEndDate;
                        parms.Add(parmReportDate);

                        // Common filter for the room-night, guest and double-occupancy subqueries:
                        // not a no-show, active, status other than Unavailable, and not a
                        // conference booking.
                        string clause = " AND NoShow = " + DatabaseHandler.SQLBoolean(false)
                                        + " AND IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND ReservationStatusID <> "
                                        + (int)ReservationStatusEnum.Unavailable + " AND IsConference=" + DatabaseHandler.SQLBoolean(false);

                        // Returns one row per reservation type with seven columns in this order:
                        // description, revenue, room nights, guest nights, non-deduct nights, room
                        // count and double-occupancy nights. The reading code indexes them by
                        // position.
                        StringBuilder gQuery = new StringBuilder();
                        gQuery.Append("SELECT SR.Description,");

                        //Revenue
                        gQuery.Append("(SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK) ");
                        // Sums the amounts of uncancelled accommodation-type transactions carried
                        // from reservations of this type, at the active venue, dated within the
                        // period, with the same reservation filters as the shared clause.
                        gQuery.Append("INNER JOIN SdReservations WITH (NOLOCK) ");
                        gQuery.Append("ON SdTransactions.TransferedFrom_ReservationID = SdReservations.ReservationID ");
                        gQuery.Append("INNER JOIN GarletorProducts WITH (NOLOCK) ");
                        gQuery.Append("ON SdTransactions.ProductID = GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ");
                        gQuery.Append("ON GarletorProducts.ProductTypeID = GarletorProductTypes.ProductTypeID ");
                        gQuery.Append("WHERE GarletorProductTypes.ProductTypeType = " + (int)GarletorUtils.Enums.ProductTypeTypes.Accommodation);
                        gQuery.Append(" AND SdTransactions.TransferedFrom_ReservationID IS NOT NULL AND SdTransactions.ProductID ");
                        gQuery.Append("IS NOT NULL AND SdTransactions.ProductID > 1 AND SdTransactions.Cancel_TransactionID IS NULL ");
                        gQuery.Append("AND SdTransactions.VenueID = " + GarletorUtils.GarletorCache.ActiveVenue.VenueID + " AND ");
                        gQuery.Append("SdReservations.ReservationStatusID <> ");
                        gQuery.Append((int)ReservationStatusEnum.Unavailable);
                        gQuery.Append(" ");
                        gQuery.Append("AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " ");
                        gQuery.Append("AND SdReservations.NoShow = " + DatabaseHandler.SQLBoolean(false) + " ");
                        gQuery.Append("AND SdTransactions.DateEffective >= @StartDate ");
                        gQuery.Append("AND SdTransactions.DateEffective <= @EndDate ");
                        // With pPackage, only transactions carrying a package rate name count.
                        gQuery.Append((pPackage ? "AND SdTransactions.Package_RateNameID IS NOT NULL " : ""));
                        gQuery.Append("AND SdReservations.IsConference= " + DatabaseHandler.SQLBoolean(false));
                        // Correlates to the outer reservation type. This SUM is not wrapped in
                        // ISNULL, so it yields NULL when no transaction matches.
                        gQuery.Append(" AND ReservationTypeID = SR.ReservationTypeID) AS 'Revenue',");

                        // Room Nights
                        gQuery.Append("(SELECT ISNULL(SUM((DATEDIFF(DAY,");
                        // Counts nights inside the period by clipping arrival up to @StartDate and
                        // departure down to the day after @EndDate. For 1–31 March, a stay from 27
                        // February to 3 March counts 2 nights, and one from 30 March to 4 April
                        // also counts 2.
                        gQuery.Append("(CASE WHEN (DateArrival < @StartDate) THEN (@StartDate) ELSE (DateArrival) END),");
                        gQuery.Append("(CASE WHEN (DateDepart > DATEADD(DAY,1,@EndDate)) THEN (DATEADD(DAY,1,@EndDate)) ELSE (DateDepart) END)))),0) ");
                        // Overlap test. A stay departing exactly on @StartDate passes it but adds
                        // 0 nights.
                        gQuery.Append("FROM SdReservations WITH (NOLOCK) WHERE DateArrival <= @EndDate AND DateDepart >= @StartDate ");
                        gQuery.Append("AND ReservationTypeID = ");
                        gQuery.Append("SR.ReservationTypeID" + clause + ") AS 'Room Nights',");

                        //Guests
                        gQuery.Append("(SELECT ISNULL(SUM((Adults + Child1 + Child2 + Child3) * (DATEDIFF(DAY,");
                        // Guest nights: adults plus the three child counts, multiplied by the
                        // clipped nights.
                        gQuery.Append("(CASE WHEN (DateArrival < @StartDate) THEN (@StartDate) ELSE (DateArrival) END),");
                        gQuery.Append("(CASE WHEN (DateDepart > DATEADD(DAY,1,@EndDate)) THEN (DATEADD(DAY,1,@EndDate)) ELSE (DateDepart) END)))),0) ");
                        gQuery.Append("FROM SdReservations WITH (NOLOCK) WHERE DateArrival <= @EndDate AND DateDepart >= @StartDate");
                        gQuery.Append(clause + " AND ReservationTypeID = ");
                        gQuery.Append("SR.ReservationTypeID ");
                        // Leaves out reservations whose product belongs to a product type with
                        // ProductTypeType 2.
                        gQuery.Append("AND ProductID NOT IN (SELECT ProductID FROM GarletorProducts WITH (NOLOCK) WHERE GarletorProducts.ProductTypeID in " +
                                        "(SELECT ProductTypeID FROM GarletorProductTypes WITH (NOLOCK) WHERE GarletorProductTypes.ProductTypeType = " + 2 + "))) AS 'total children', ");

                        // Non-Deduct rooms
                        gQuery.Append("(SELECT ISNULL(SUM((DATEDIFF(DAY,");
                        gQuery.Append("(CASE WHEN (DateArrival < @StartDate) THEN (@StartDate) ELSE (DateArrival) END),");
                        gQuery.Append("(CASE WHEN (DateDepart > DATEADD(DAY,1,@EndDate)) THEN (DATEADD(DAY,1,@EndDate)) ELSE (DateDepart) END)))),0) ");
                        gQuery.Append("FROM SdReservations WITH (NOLOCK) WHERE DateArrival <= @EndDate");
                        gQuery.Append(" AND DateDepart >= @StartDate AND ReservationStatusID = ");
                        // Only Provisional reservations count here. This condition takes the place
                        // of the shared clause, so no conference condition is applied to this
                        // column.
                        gQuery.Append((int)ReservationStatusEnum.Provisional);
                        gQuery.Append(" AND NoShow = " + DatabaseHandler.SQLBoolean(false) + " ");
                        gQuery.Append("AND IsActive = " + DatabaseHandler.SQLBoolean(true) + " ");
                        gQuery.Append("AND ReservationTypeID = ");
                        gQuery.Append("SR.ReservationTypeID ");
                        gQuery.Append("AND ProductID NOT IN (SELECT ProductID FROM GarletorProducts WITH (NOLOCK) WHERE GarletorProducts.ProductTypeID in " +
                                        "(SELECT ProductTypeID FROM GarletorProductTypes WITH (NOLOCK) WHERE GarletorProductTypes.ProductTypeType = " + 2 + "))) AS 'non-ded rooms',");


                        // total rooms
                        gQuery.Append("(SELECT COUNT(*) ");
                        // Counts active products of accommodation type. It has no date or
                        // reservation-type condition, so every row of every query returns the same
                        // number.
                        gQuery.Append("FROM sdlproducts WITH (NOLOCK) WHERE IsActive = " + DatabaseHandler.SQLBoolean(true));
                        gQuery.Append(" AND producttypeid in ");
                        gQuery.Append("(SELECT Producttypeid FROM sdlproducttypes WITH (NOLOCK) WHERE sdlproducts.producttypeid = sdlproducttypes.producttypeid ");
                        gQuery.Append("AND sdlproducttypes.ProductTypeType = " + (int)GarletorUtils.Enums.ProductTypeTypes.Accommodation + ")) AS 'total Rooms',");

                        // Double Occupanancy
                        gQuery.Append("(SELECT ISNULL(SUM((DATEDIFF(DAY,");
                        gQuery.Append("(CASE WHEN (DateArrival < @StartDate) THEN (@StartDate) ELSE (DateArrival) END),");
                        gQuery.Append("(CASE WHEN (DateDepart > DATEADD(DAY,1,@EndDate)) THEN (DATEADD(DAY,1,@EndDate)) ELSE (DateDepart) END)))),0) ");
                        gQuery.Append("FROM SdReservations WITH (NOLOCK) WHERE DateArrival <= @EndDate AND DateDepart >= @StartDate");
                        // Clipped nights of stays with more than one guest.
                        gQuery.Append(" AND ((Adults + Child1 + Child2 + Child3) > 1)  AND ReservationTypeID = ");
                        gQuery.Append("SR.ReservationTypeID" + clause + ") AS 'dbl OCC'");
                        // Driven by the reservation-type table, so every type gets a row even with
                        // no bookings, ordered by description.
                        gQuery.Append(" FROM GarletorReservationTypes SR WITH (NOLOCK) ORDER BY SR.Description");


                        // If this returns null, no type rows are written, but the totals below are
                        // still written as zeros.
                        System.Data.DataSet res = HelperClass.GetDataSet2(gQuery.ToString(), parms);
                        if (res != null)
                        {
                            foreach (System.Data.DataTable data in res.Tables)
                            {
                                //Populate Excel Sheet
                                if (data != null && data.Rows.Count > 0)
                                {
                                    //write data aginst rows to colums
                                    for (int row = 0; row < data.Rows.Count; row++)
                                    {
                                        DataRow item = data.Rows[row];

                                        // Labels in columns 1 and 2 are written only while the
                                        // first data column is filled. mCol is 1 for the first row
                                        // and 3 for the rest, and this block leaves it at 3. Later
                                        // columns are 4 or higher and skip it.
                                        if (mCol == 3 || mCol == 1)
                                        {
                                            mCol = 1;
                                            mExcelView.setCellFontBold(mRow, mCol);
                                            mExcelView.setCellValue(mRow, mCol, SBase.Utils.SQLObjectGetString(item[0]));
                                            mCol++;
                                            mExcelView.setCellFontBold(mRow, mCol);
                                            mExcelView.setCellFontBold(mRow + 1, mCol);
                                            mExcelView.setCellFontBold(mRow + 2, mCol);
                                            mExcelView.setCellValue(mRow, mCol, "RN");

                                            // Each type takes three rows: room nights, revenue,
                                            // and revenue per room night.
                                            mExcelView.setRowFormat(mRow + 1, "0.00");
                                            mExcelView.setCellValue(mRow + 1, mCol, "REV");

                                            mExcelView.setRowFormat(mRow + 2, "0.00");
                                            mExcelView.setCellValue(mRow + 2, mCol, "ADR");
                                            mCol++;
                                        }

                                        // item[2] is the Room Nights column, so mReservationCount
                                        // and its total hold room nights.
                                        mRevenue = SBase.Utils.SQLObjectGetDecimal(item[1]);
                                        mReservationCount = SBase.Utils.SQLGetObjectZeroId(item[2]);
                                        mTotalRevenue += mRevenue;
                                        mTotalReservationCount += mReservationCount;
                                        // Complimentary room nights come from the type with
                                        // exactly this description; with no such type the figure
                                        // stays 0.
                                        if (SBase.Utils.SQLObjectGetString(item[0]) == "Complimentary")
                                        {
                                            mTotalCampaCount = mReservationCount;
                                        }

                                        // item[3] is guest nights and item[4] non-deduct nights,
                                        // each summed over all types.
                                        mTotalRoomNigts += SBase.Utils.SQLGetObjectZeroId(item[3]);
                                        mTotalRooms += SBase.Utils.SQLGetObjectZeroId(item[4]);
                                        // Assigned rather than summed, because every row carries
                                        // the same room count.
                                        mTotalRoomCount = SBase.Utils.SQLGetObjectZeroId(item[5]);
                                        mDblCount += SBase.Utils.SQLGetObjectZeroId(item[6]);

                                        mExcelView.setCellValue(mRow++, mCol, mReservationCount);

                                        mExcelView.setCellValue(mRow++, mCol, mRevenue);

                                        // Average per room night. For example, 1500.00 over 12
                                        // nights gives 125.00; zero nights writes 0.00 instead of
                                        // dividing.
                                        mExcelView.setCellValue(mRow++, mCol, (mReservationCount > 0 ? (mRevenue / mReservationCount).ToString("0.00") : "0.00"));

                                    }
                                }
                            }
                        }

                        // Steps back onto the last ADR row, because the final write
                        // post-incremented past it.
                        mRow--;
                        int currentRow = mRow;
                        // Only the first column writes the statistics labels, starting on the row
                        // after the last type row.
                        if (!wrote)
                        {
                            mCol = 1;
                            // Rule under the last type row, separating it from the statistics.
                            mExcelView.setBordersThin(mRow, mCol, mRow, 15, Color.Black, ClosedXML.BorderSide.Bottom);

                            mRow++;

                            mExcelView.setRowHeight(mRow, 15);
                            mExcelView.setCellFontBold(mRow, mCol);
                            mExcelView.setCellValue(mRow++, mCol, "STATISTICS");
                            mExcelView.setCellValue(mRow++, mCol, "Total Occ. Rooms");
                            mExcelView.setRowFormat(mRow, "0.00");
                            mExcelView.setCellValue(mRow++, mCol, "Total Room Revenue");
                            mExcelView.setRowFormat(mRow, "0.00");
                            mExcelView.setCellValue(mRow++, mCol, "Average Rate");
                            mExcelView.setRowFormat(mRow, "0.00");
                            mExcelView.setCellValue(mRow++, mCol, "Occupancy %");
                            mExcelView.setCellValue(mRow++, mCol, "No. of Guests");
                            mExcelView.setRowFormat(mRow, "0.00");
                            mExcelView.setCellValue(mRow++, mCol, "Dbl. Occupancy %");
                            mExcelView.setCellValue(mRow++, mCol, "Complimentary Rooms");
                            mExcelView.setCellValue(mRow++, mCol, "Non-Deduct Rooms");


                            // Puts the first totals in column 3 even when the query returned no
                            // rows and left mCol at 1.
                            mCol = 3;
                            wrote = true;
                        }

                        // Totals start two rows below the last type row, beside "Total Occ.
                        // Rooms". Values and labels only pair up if this column's query returned
                        // as many rows as the first one.
                        mRow = currentRow + 2;
                        // total room for the column

                        mExcelView.setCellValue(mRow++, mCol, mTotalReservationCount);
                        // Total revenue written as text with two decimals.
                        mExcelView.setCellValue(mRow++, mCol, mTotalRevenue.ToString("0.00"));

                        // Period average: total revenue divided by total room nights, or 0.00 when
                        // there are none.
                        mExcelView.setCellValue(mRow++, mCol, (Convert.ToDecimal(mTotalReservationCount) > 0 ? (Convert.ToDecimal(mTotalRevenue) / Convert.ToDecimal(mTotalReservationCount)).ToString("0.00") : "0.00"));

                        decimal occPerc;
                        decimal doublePerc;
                        // Occupancy is room nights over available room nights, times 100. For
                        // example, 50 rooms in a 31-day month give 1550 available nights, so 620
                        // room nights gives 40.00. Double occupancy uses the same base.
                        if (j < 3)
                        {
                            occPerc = mTotalRoomCount > 0 ?
                                (Convert.ToDecimal(mTotalReservationCount) * 100) / (Convert.ToDecimal(mTotalRoomCount) * Convert.ToDecimal(DateTime.DaysInMonth(dtStartDate.Year, dtStartDate.Month))) : 0;
                            doublePerc = mTotalRoomCount > 0 ?
                                (Convert.ToDecimal(mDblCount) * 100) / (Convert.ToDecimal(mTotalRoomCount) * Convert.ToDecimal(DateTime.DaysInMonth(dtStartDate.Year, dtStartDate.Month))) : 0;
                        }
                        else
                        {
                            // The year column divides by 366 or 365, based on the column's own
                            // year, which is already shifted by i.
                            if (DateTime.IsLeapYear(dtStartDate.Year))
                            {
                                occPerc = mTotalRoomCount > 0 ?
                                (Convert.ToDecimal(mTotalReservationCount) * 100) / (Convert.ToDecimal(mTotalRoomCount) * 366) : 0;
                                doublePerc = mTotalRoomCount > 0 ?
                                    (Convert.ToDecimal(mDblCount) * 100) / (Convert.ToDecimal(mTotalRoomCount) * 366) : 0;
                            }
                            else
                            {
                                occPerc = mTotalRoomCount > 0 ?
                                (Convert.ToDecimal(mTotalReservationCount) * 100) / (Convert.ToDecimal(mTotalRoomCount) * 365) : 0;
                                doublePerc = mTotalRoomCount > 0 ?
                                    (Convert.ToDecimal(mDblCount) * 100) / (Convert.ToDecimal(mTotalRoomCount) * 365) : 0;
                            }
                        }

                        mExcelView.setCellValue(mRow++, mCol, occPerc.ToString("0.00"));
                        // mTotalRoomNigts holds the guest-night sum, written beside "No. of
                        // Guests".
                        mExcelView.setCellValue(mRow++, mCol, mTotalRoomNigts);
                        mExcelView.setCellValue(mRow++, mCol, doublePerc.ToString("0.00"));
                        // Complimentary room nights, beside "Complimentary Rooms".
                        mExcelView.setCellValue(mRow++, mCol, mTotalCampaCount);

                        // mTotalRooms holds the non-deduct nights, beside "Non-Deduct Rooms". mRow
                        // is not advanced, so it marks the last statistics row for the border
                        // below.
                        mExcelView.setCellValue(mRow, mCol, mTotalRooms);

                        mCol++;

                        // After columns 4, 7 and 10 the cursor lands on a separator. A right
                        // border is drawn on it from the month heading row down to the last
                        // statistics row, and it is skipped, so the next pair starts at 6, 9 or
                        // 12.
                        if (mCol == 5 || mCol == 8 || mCol == 11)
                        {
                            mExcelView.setBordersThin(mHeaderRow, mCol, mRow, mCol, Color.Black, ClosedXML.BorderSide.Right);
                            mCol++;
                        }

                        // Back to the first data row for the next column.
                        mRow = newMRow;
                        mTotalRoomNigts = mTotalReservationCount = mDblCount = mTotalCampaCount = 0;
                        mTotalRevenue = 0;

                    }
                }
                // Leaves the column cursor at 1 once the sheet is complete.
                mCol = 1;
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception with the same message, keeping the original as
                // InnerException along with its stack trace.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
