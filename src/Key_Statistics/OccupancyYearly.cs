/*
 * Builds a twelve-month occupancy spreadsheet with one RN/BN column pair per month and one row per
 * day of the month. OccupancyYearlyReport first counts rooms and beds from the cached products to
 * get capacity. It then runs one SQL query per real day to count occupied reservations and guests,
 * keeping running month totals. getSQLWhere supplies the shared WHERE clause for the main table
 * and for the complimentary subqueries, and reads the ExcludeProvisionalCheckBox field, so that
 * field must be set before the first query. Available nights, used nights and occupancy
 * percentages go below the day rows, and the workbook is converted to a Report.
 */
using ClosedXML;
using DatabaseHandlers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using SBase;


using GarletorUtils;
using GarletorUtils.Enums;
using GarletorUtils.Structs;
using ReservationStatus = GarletorUtils.Enums.ReservationStatusEnum;


using TorteBex.Key_Statistics;
using TorteBex.ReportConverter;

namespace TorteBex.Key_Statistics
{
    public class OccupancyYearly
    {
        /// <summary>
        /// Workbook under construction; recreated at the start of each report and handed to the
        /// converter at the end.
        /// </summary>
        private ClosedXML excelApp;

        /// <summary>
        /// Copied from pExclProvBookings at the start of each report so getSQLWhere can add the
        /// provisional-status filter without taking it as a parameter.
        /// </summary>
        private bool ExcludeProvisionalCheckBox = false;

        /// <summary>
        /// Only the month and year of pStartDate are used. pComplimentary true counts complimentary
        /// bookings as normal use, and only then is pType applied as a reservation type filter when
        /// it is zero or more. pComplimentary false subtracts complimentary bookings from both use
        /// and capacity.
        /// </summary>
        public Report OccupancyYearlyReport(DateTime pStartDate, int pType, bool pComplimentary, bool pExclProvBookings, List<TypeStruct> pProductTypes)
        {

            int row = 0;
            int iHeadRow = 1;
            int iDataRow = 1;
            // Column 1 holds row labels, so month data starts in column 2.
            int iCol = 2;
            int iDays = 0;
            int iRoomCount = 0;
            int iBedCount = 0;
            int iRoomBedTotal = 0;
            int iBedTotal = 0;
            int iComRoomNights = 0;
            int iComBedNights = 0;
            decimal dRoomNights = 0;
            // Despite the name, this accumulates the month's used bed nights, while dRoomNights
            // accumulates used room nights.
            int iRoomBedTotal2 = 0;
            // Monthly sums of complimentary room and bed nights, later subtracted from available
            // capacity.
            int iComRoomNights3 = 0;
            int iComBedNights2 = 0;
            ExcludeProvisionalCheckBox = pExclProvBookings;
            decimal dTotalNights = 0;
            bool isWhite = true;
            string strSql = "";
            string reportName = "Occupancy";
            List<string> reportInfo = new List<string>
            {
                "Occupancy"
            };

            reportInfo.Add("This report shows the total occupancy (bed nights and room nights) per day, starting from the user specified month for the next 12 months.");
            reportInfo.Add("User is given the option to specify whether or not the report should include 'Complimentary Types' and 'Provisional Bookings'. Totals include total Bed/Room nights per month, Used Bed/Room nights per month and the Occupancy % per month.");
            reportInfo.Add("Totals include total Bed/Room nights per month, Used Bed/Room nights per month and the Occupancy % per month.");

            excelApp = new ClosedXML(reportName);

            // The day is dropped so every month column starts on the 1st; a start on the 15th
            // still reports that whole month.
            DateTime dtFiscalDate = new DateTime(pStartDate.Year, pStartDate.Month, 1);   //The beginning of the month

            try
            {
                foreach (SdhProduct P in GarletorCache.Products)
                {
                    // A product adds to capacity only if it is active, at the active venue,
                    // accommodation, not hidden, and the TypeID > 0 test on the pProductTypes
                    // match passes.
                    if (P.IsActive == true && P.VenueID == GarletorCache.ActiveVenue.VenueID && GarletorCache.IsAccommodation(P.ProductID) == true && P.IsHidden == false &&
                       pProductTypes.Find(PT => PT.TypeID == P.ProductTypeID).TypeID > 0)
                    {
                        iRoomCount++;
                        // Beds add the type's maximum pax per room, so 10 rooms of a type with max
                        // 2 pax add 20 beds.
                        iBedCount = iBedCount + GarletorCache.GetMaxPax(P.ProductTypeID);
                    }
                }
                excelApp.setColWidth(1, 20);
                excelApp.setCellValue(iHeadRow, 1, "Month");
                excelApp.setCellValue((iHeadRow + 1), 1, "Room / Bed Nights");
                // Rows 3 to 33 are labelled 1 to 31 so every month shares one row layout
                // regardless of its length.
                for (row = 0; row < 31; row++)
                {
                    excelApp.setCellValue(iHeadRow + 2 + row, 1, (row + 1).ToString());
                }
                //Do the Totals
                excelApp.setCellValue(iHeadRow + 2 + 31, 1, "Totals");
                // These labels sit at rows 36 to 38, matching iDataRow + 2 to + 4 once the day
                // loop leaves iDataRow on the totals row 34; row 35 stays blank.
                excelApp.setCellValue(iHeadRow + 2 + 33, 1, "Total RN/BN");
                excelApp.setCellValue(iHeadRow + 2 + 34, 1, "Used RN/BN");
                excelApp.setCellValue(iHeadRow + 2 + 35, 1, "Occupancy %");

                // Each pass fills columns iCol and iCol + 1, so twelve months occupy columns 2 to
                // 25.
                for (row = 0; row < 12; row++)  //Loop through each month that we have to go through
                {
                    // Header text is the full month name and the year joined by a colon.
                    string strMonth = dtFiscalDate.ToString("MMMMM") + ":" + dtFiscalDate.ToString("yyyy");
                    excelApp.mergeAndAlign(iHeadRow, iCol, iHeadRow, (iCol + 1), HorizontalAlignment.Center, VerticalAlignment.Center);
                    excelApp.setCellValue(iHeadRow, iCol, strMonth);
                    excelApp.setCellValue((iHeadRow + 1), iCol, "RN");
                    excelApp.setCellValue((iHeadRow + 1), (iCol + 1), "BN");
                    // isWhite alternates by month so every other month pair is shaded; it only
                    // flips after the month's totals rows are coloured, so all of one month's
                    // cells share a shade.
                    if (isWhite == true)
                    {
                        excelApp.setCellColor(iHeadRow, iCol, Color.LightYellow);
                        excelApp.setCellColor(iHeadRow, (iCol + 1), Color.LightYellow);
                        excelApp.setCellColor((iHeadRow + 1), iCol, Color.LightYellow);
                        excelApp.setCellColor((iHeadRow + 1), (iCol + 1), Color.LightYellow);
                    }
                    excelApp.setColWidth(iCol, 14);               //Room Nights
                    excelApp.setColWidth((iCol + 1), 14);         //Bed Nights
                    excelApp.setColAlignment(iCol, HorizontalAlignment.Center);
                    excelApp.setColAlignment((iCol + 1), HorizontalAlignment.Center);

                    DateTime dtAccDate = dtFiscalDate;
                    // Day rows start at row 3, below the month header row and the RN/BN row.
                    iDataRow = (iHeadRow + 2); //Room Type header row + column row + 1 for list start
                    dRoomNights = 0;

                    // Month accumulators are reset here; dRoomNights is reset just above.
                    iRoomBedTotal2 = 0;
                    iComRoomNights3 = 0;
                    iComBedNights2 = 0;
                    // Days past this count, such as 29 to 31 in a 28-day February, get N/A and no
                    // query.
                    iDays = DateTime.DaysInMonth(dtAccDate.Year, dtAccDate.Month);       //Number of days in a month
                    // Always 31 rows, so iDataRow ends on row 34 for every month and the totals
                    // line up.
                    for (int x = 0; x < 31; x++)
                    {
                        if (x + 1 > iDays)
                        {
                            if (isWhite == true)
                            {
                                excelApp.setCellColor(iDataRow, iCol, Color.LightYellow);
                                excelApp.setCellColor(iDataRow, (iCol + 1), Color.LightYellow);
                            }
                            // Text format keeps N/A and the numbers, written as strings, from
                            // being reinterpreted.
                            excelApp.setCellFormat(iDataRow, iCol, "@");
                            excelApp.setCellValue(iDataRow, iCol, "N/A");
                            excelApp.setCellFormat(iDataRow, (iCol + 1), "@");
                            excelApp.setCellValue(iDataRow, (iCol + 1), "N/A");
                        }
                        else
                        {
                            // Counts reservations staying on @Date as room nights and sums every
                            // guest column as bed nights.
                            strSql = " SELECT COUNT(*),SUM(Adults + Child1 + Child2 + Child3)";
                            if (!pComplimentary)
                            {
                                //lets just count the complimentary bookings and subtract them anyway, issue is, it needs to be in its block of reservations ie venue/date etc
                                strSql += ",(SELECT COUNT(*) FROM SdReservations AS subR" + getSQLWhere("subR", pProductTypes);
                                strSql += " AND subR.ReservationTypeID IN (SELECT GarletorReservationTypes.ReservationTypeID FROM GarletorReservationTypes (NOLOCK) WHERE GarletorReservationTypes.IsComplimentary=" + DatabaseHandler.SQLBoolean(true) + " AND GarletorReservationTypes.IsActive=" + DatabaseHandler.SQLBoolean(true) + "))";
                                strSql += ",(SELECT SUM(Adults + Child1 + Child2 + Child3) FROM SdReservations AS subB" + getSQLWhere("subB", pProductTypes);
                                strSql += " AND subB.ReservationTypeID IN (SELECT GarletorReservationTypes.ReservationTypeID FROM GarletorReservationTypes (NOLOCK) WHERE GarletorReservationTypes.IsComplimentary=" + DatabaseHandler.SQLBoolean(true) + " AND GarletorReservationTypes.IsActive=" + DatabaseHandler.SQLBoolean(true) + "))";
                            }
                            // The outer FROM follows the subqueries because they belong to the
                            // SELECT list.
                            strSql += " FROM SdReservations" + getSQLWhere("SdReservations", pProductTypes);
                            
                            // With pComplimentary false the type filter is never added, whatever
                            // pType holds.
                            if (pComplimentary && pType > -1)
                            {
                                strSql += " AND SdReservations.ReservationTypeID = " + pType.ToString();
                            }

                            // @Date is the only bound parameter; all other values are concatenated
                            // into the SQL text.
                            List<DBParam> dParams = new List<DBParam>();
                            DBParam dbparam = new DBParam();
                            dbparam.Name = "@Date";
                            dbparam.DBType = DbType.DateTime;
                            dbparam.Value = dtAccDate.Date;
                            dParams.Add(dbparam);

                            // An aggregate query without GROUP BY yields a single row, so this
                            // body runs once per day.
                            foreach (DataRow dRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(strSql, dParams)).Rows)
                            {
                                // A -1 from Utils.SQLObjectGetId is read as no value and becomes
                                // 0; SUM over no matching rows is NULL in SQL.
                                iRoomBedTotal = Utils.SQLObjectGetId(dRow[0]) == -1 ? 0 : Convert.ToInt32(dRow[0]);
                                iBedTotal = Utils.SQLObjectGetId(dRow[1]) == -1 ? 0 : Convert.ToInt32(dRow[1]);
                                if (!pComplimentary)
                                {
                                    iComRoomNights = Utils.SQLObjectGetId(dRow[2]) == -1 ? 0 : Convert.ToInt32(dRow[2]);
                                    iComBedNights = Utils.SQLObjectGetId(dRow[3]) == -1 ? 0 : Convert.ToInt32(dRow[3]);
                                    // Example: 40 rooms with 5 complimentary and 90 guests with 10
                                    // complimentary give 35 RN and 80 BN for the day, while 5 and
                                    // 10 also go to the month's complimentary sums.
                                    iRoomBedTotal -= iComRoomNights;
                                    iBedTotal -= iComBedNights;
                                    iComRoomNights3 += iComRoomNights;
                                    iComBedNights2 += iComBedNights;
                                }
                                dRoomNights += iRoomBedTotal;
                                iRoomBedTotal2 += iBedTotal;
                                if (isWhite == true)
                                {
                                    excelApp.setCellColor(iDataRow, iCol, Color.LightYellow);
                                    excelApp.setCellColor(iDataRow, (iCol + 1), Color.LightYellow);
                                }
                                excelApp.setCellFormat(iDataRow, iCol, "@");
                                excelApp.setCellValue(iDataRow, iCol, iRoomBedTotal.ToString());
                                excelApp.setCellFormat(iDataRow, (iCol + 1), "@");
                                excelApp.setCellValue(iDataRow, (iCol + 1), iBedTotal.ToString());
                            }
                        }
                        // Row and date advance on N/A days too, keeping the 31-row layout.
                        iDataRow++;
                        dtAccDate = dtAccDate.AddDays(1);
                    }
                    // Shades the totals row and the three summary rows for this month before
                    // flipping the flag for the next one.
                    if (isWhite == true)
                    {
                        excelApp.setCellColor(iDataRow, iCol, Color.LightYellow);
                        excelApp.setCellColor(iDataRow, (iCol + 1), Color.LightYellow);
                        excelApp.setCellColor((iDataRow + 2), iCol, Color.LightYellow);
                        excelApp.setCellColor((iDataRow + 3), iCol, Color.LightYellow);
                        excelApp.setCellColor((iDataRow + 4), iCol, Color.LightYellow);
                        excelApp.setCellColor((iDataRow + 2), (iCol + 1), Color.LightYellow);
                        excelApp.setCellColor((iDataRow + 3), (iCol + 1), Color.LightYellow);
                        excelApp.setCellColor((iDataRow + 4), (iCol + 1), Color.LightYellow);
                        isWhite = false;
                    }
                    else
                    {
                        isWhite = true;
                    }
                    // The totals row repeats the month's used room and bed nights.
                    excelApp.setCellFormat(iDataRow, iCol, "@");
                    excelApp.setCellValue(iDataRow, iCol, dRoomNights.ToString()); //Total Room Nights
                    excelApp.setCellFormat(iDataRow, (iCol + 1), "@");
                    excelApp.setCellValue(iDataRow, (iCol + 1), iRoomBedTotal2.ToString()); //Total Bed Nights
                    excelApp.setCellFormat((iDataRow + 2), iCol, "@");
                    excelApp.setCellFormat((iDataRow + 3), iCol, "@");
                    excelApp.setCellFormat((iDataRow + 4), iCol, "0.0");
                    // Available RN is days times rooms minus complimentary room nights, so
                    // complimentary stays shrink capacity instead of counting as use. Example: 30
                    // × 10 − 15 = 285, and 171 used RN give 60.0 %.
                    dTotalNights = iDays * iRoomCount - iComRoomNights3;
                    excelApp.setCellValue((iDataRow + 2), iCol, dTotalNights.ToString());  //Total Availible RN
                    excelApp.setCellValue((iDataRow + 3), iCol, dRoomNights.ToString());   //Total Used RN
                    // A capacity of zero, such as when no products matched, shows 0 instead of
                    // dividing by zero.
                    excelApp.setCellValue((iDataRow + 4), iCol, (((dTotalNights != 0) ? (dRoomNights / dTotalNights * 100) : 0)).ToString("0.0"));//Occupancy %
                    // Moves to the BN column mid-month; the second increment at the end of the
                    // pass moves to the next month.
                    iCol++;
                    dTotalNights = iDays * iBedCount - iComBedNights2;
                    excelApp.setCellValue((iDataRow + 2), iCol, dTotalNights.ToString());           //Total Availible BN
                    excelApp.setCellValue((iDataRow + 3), iCol, iRoomBedTotal2.ToString());            //Total Used BN
                    // The int is promoted to decimal before dividing, so 150 of 300 bed nights
                    // gives 50.0 rather than a truncated value.
                    excelApp.setCellValue((iDataRow + 4), iCol, (((dTotalNights != 0) ? (iRoomBedTotal2 / dTotalNights * 100) : 0)).ToString("0.0"));//Occupancy %
                    excelApp.setRowFontBold(iDataRow);
                    // AddMonths from the 1st always lands on the 1st of the next month.
                    dtFiscalDate = dtFiscalDate.AddMonths(1);
                    iCol++;
                }
                // After the loop iCol is one past the last BN column and iDataRow is the totals
                // row 34, so borders cover rows 1 to 34 and the summary rows 36 to 38 across
                // columns 2 to 25.
                excelApp.setBorders(1, 2, iDataRow, (iCol - 1), Color.Black, ClosedXML.BorderSide.All);
                excelApp.setBorders((iDataRow + 2), 2, (iDataRow + 4), (iCol - 1), Color.Black, ClosedXML.BorderSide.All);
                excelApp.setRowFontBold((iDataRow + 2));
                excelApp.setRowFontBold((iDataRow + 3));
                excelApp.setRowFontBold((iDataRow + 4));
            }
            catch (Exception ex)
            {
                // Any failure while querying or writing is rethrown with the original kept as the
                // inner exception, and no report is returned.
                throw new Exception("Could not calculate occupancy", ex);
            }
            // The start date is passed as both the from and the to date of the report.
            return Converter.ConvertFromExcel(excelApp, reportName, reportInfo, pStartDate, pStartDate);
        }

        private string getSQLWhere(string pTableName, List<TypeStruct> pProductTypes)
        {
            // A night counts when arrival is on or before @Date and departure is after it; a
            // same-day arrival and departure also counts for that date. Forgotten reservations are
            // always excluded.
            string strWhere = " WHERE ((" + pTableName + ".DateDepart>@Date AND " + pTableName + ".DateArrival<=@Date) OR (" + pTableName + ".DateDepart=@Date AND " + pTableName + ".DateArrival=@Date)) " +
                               "AND " + pTableName + ".IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND " + pTableName + ".ReservationStatusID<>" + ((int)ReservationStatus.Forgotten).ToString();

            // Reads the field set by OccupancyYearlyReport before any query is built.
            if (ExcludeProvisionalCheckBox)
                strWhere += " AND " + pTableName + ".ReservationStatusID<>" + ((int)ReservationStatus.Provisional).ToString();

            // Also drops no-shows, keeps only the active venue, and keeps only non-hidden products
            // whose product type has ProductTypeType 0.
            strWhere += " AND " + pTableName + ".NoShow=" + DatabaseHandler.SQLBoolean(false) + " AND " + pTableName + ".VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + 
                        " AND (" + pTableName + ".ProductID IN " +
                        "(SELECT DISTINCT GarletorProducts.ProductID FROM GarletorProducts (NOLOCK) WHERE GarletorProducts.IsHidden=" + DatabaseHandler.SQLBoolean(false) + " AND GarletorProducts.ProductTypeID IN " +
                        "(SELECT DISTINCT ProductTypeID FROM GarletorProductTypes (NOLOCK) WHERE " +
                        "(GarletorProductTypes.ProductTypeType=" + 0.ToString() + ") )"+
                        "))";    //Accomodation
            // Builds one OR group over the given types: the first opens with AND ((, the last
            // closes it, so types 3 and 5 give AND ((ProductID IN type 3) OR (ProductID IN type
            // 5)). An empty list adds no product type restriction.
            for (int i = 0; i < pProductTypes.Count; i++)
            {
                if (i == 0)
                    strWhere += " AND ((" + pTableName + ".ProductID IN (SELECT ProductID " +
                                "From GarletorProducts (NOLOCK) WHERE GarletorProducts.ProductTypeID = " + pProductTypes[i].TypeID + "))";
                else
                    strWhere += " OR (" + pTableName + ".ProductID IN (SELECT ProductID " +
                                "From GarletorProducts (NOLOCK) WHERE GarletorProducts.ProductTypeID = " + pProductTypes[i].TypeID + "))";
                if (i == pProductTypes.Count - 1)
                    strWhere += ")";
            }
            return strWhere;
        }
    }
}
