/*
 * Builds a three-sheet spreadsheet report of reservation statistics for a period, with Booked By,
 * Business Source and Nationality each as its own sheet. For each grouping, getData runs one SQL
 * query returning rows keyed by reservation, each with the grouping name, bed nights, room nights,
 * net amount and the group's bed nights for the same period one and two years earlier.
 * generateReport writes those rows under a header from printReportHeader and calls printTotals at
 * every change of grouping name, then once more for a grand total. mRow and mCol are a write
 * cursor shared by all writers and reset per sheet. The grand totals are summed once, from the
 * first non-empty result, and reused on later sheets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using DatabaseHandlers;
using SBase;
using GarletorUtils;
using GarletorUtils.Enums;
using GarletorUtils.Structs;
using ExpenseTypeType = GarletorUtils.Enums.ExpenseTypes;
using ReservationStatusEnumType = GarletorUtils.Enums.ReservationStatusEnum;
using TypeOfProductEnumType = GarletorUtils.Enums.ProductTypeTypes;

namespace TorteBex.Key_Statistics
{
    /// <summary>
    /// Holds one run's state in fields: the period, the complimentary flag, the sheet cursor and
    /// the grand totals. The methods below therefore depend on the call order that
    /// ReservationAnalysisReport sets up.
    /// </summary>
    public class ReservationAnalysis
    {
        /// <summary>
        /// Workbook that every sheet of one run is written into; a new instance is created at the
        /// start of each ReservationAnalysisReport call.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Column cursor shared by every writing method; each cell write usually advances it with
        /// mCol++.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Row cursor: printReportHeader leaves it at 2, and each detail, subtotal and grand total
        /// row increments it before writing.
        /// </summary>
        private int mRow;
        /// <summary>
        /// Reporting period; the end date counts as a day of the period, as the +1 in the day
        /// counts and the SQL CASE branches show.
        /// </summary>
        private DateTime mStartDate;
        private DateTime mEndDate;
        /// <summary>
        /// When true, complimentary reservations are included; when false, every product filter
        /// adds a ReservationTypeID exclusion and the main GROUP BY gains ReservationTypeID.
        /// </summary>
        bool checkBoxInclCompTypes;
        /// <summary>
        /// Grand totals of bed nights, room nights and net amount, written on the grand-total row
        /// of every sheet; the net total is also the denominator of each % of Nett formula.
        /// </summary>
        private int mGrandTotalBedNights;
        private int mGrandTotalRoomNights;
        private decimal mGrandTotalNetAmount;
        /// <summary>
        /// Cleared once the grand totals have been summed, so later sheets reuse them instead of
        /// adding to them again.
        /// </summary>
        private bool mDoGrandTotals = true;

        /// <summary>
        /// Entry point: stores the inputs in fields, then builds the Booked By, Business Source and
        /// Nationality sheets in that order. The first sheet is created with the workbook, and each
        /// later sheet is added and set active before generateReport runs for it.
        /// </summary>
        public Report ReservationAnalysisReport(DateTime pStartDate, DateTime pEndDate,bool pComplimentary, List<TypeStruct> pProductTypes)
        {
            mStartDate = pStartDate;
            mEndDate = pEndDate;
            checkBoxInclCompTypes = pComplimentary;
            string xReportName;
            List<string> xComments = new List<string>();
            xReportName = "Reservation Analysis";
            xComments.Add("This report produces a summary of reservation statistics for a user specified time period and compares the statistics to 2 previous years.");
            xComments.Add("Analysis is grouped by Booked By and shows number of bed nights, bed nights %, nett amount and fluctuation per booked by.");
            mExcelView = new ClosedXML("Booked By");
            //Booked By
            generateReport(getData(SuReservationAnalysisReportType.BookedBy, pProductTypes), SuReservationAnalysisReportType.BookedBy);
            //Business Source
            mExcelView.addSheet("BusinessSource");
            mExcelView.setActiveSheet(2);
            generateReport(getData(SuReservationAnalysisReportType.BusinessSource, pProductTypes), SuReservationAnalysisReportType.BusinessSource);
            //Nationality
            mExcelView.addSheet("Nationality");
            mExcelView.setActiveSheet(3);
            generateReport(getData(SuReservationAnalysisReportType.Nationality, pProductTypes), SuReservationAnalysisReportType.Nationality);

            // Leaves the Booked By sheet active when the workbook is converted.
            mExcelView.setActiveSheet(1);

            // Converts the finished workbook into the Report returned to the caller, together with
            // the name, the two description lines and the period.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, xReportName, xComments, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes one sheet: header, detail rows, a subtotal row after every run of equal
        /// Description values, and a final grand total row. Rows must arrive sorted by Description,
        /// which getData's ORDER BY provides; unsorted input would give several subtotal rows for
        /// one name.
        /// </summary>
        private void generateReport(List<ReportDetails> repInfo, SuReservationAnalysisReportType pType)
        {
            // Chooses the column-1 heading from the grouping type; for any other value no header
            // is written and mRow keeps its earlier value.
            if (pType == SuReservationAnalysisReportType.BookedBy)
            {
                printReportHeader("Booked By");
            }
            else if (pType == SuReservationAnalysisReportType.BusinessSource)
            {
                printReportHeader("Business Source");
            }
            else if (pType == SuReservationAnalysisReportType.Nationality)
            {
                printReportHeader("Nationality");
            }

            // A null list (an unsupported type in getData) or an empty list still gets its header,
            // but no rows or totals.
            if (repInfo != null && repInfo.Count > 0)
            {
                // First detail row of the sheet (row 3, since the header leaves mRow at 2); passed
                // to the grand total so its SUM formulas span the whole block.
                int xStartRow = mRow + 1;
                bool xFirstItem = true;
                // First row of the current group: set when the first detail row is written, then
                // moved past each subtotal row by printTotals through ref.
                int xTotalRow = 1;
                int xAvalilableBNs = 0;
                int xNumberRooms = 0;
                int xBNPercentsLimit = 0;

                // Days in the period with the end day included: 1 Jan to 31 Jan gives 30 + 1 = 31.
                int xAvaDays =((int)(mEndDate - mStartDate).TotalDays + 1);

                // Bed capacity: each active, non-hidden product of an active accommodation type
                // adds its type's MaxPax; if the cache lists are not loaded it stays 0.
                // printTotals repeats this calculation.
                if (GarletorCache.ProductTypes != null && GarletorCache.Products != null)
                {
                    foreach (SdhProductType xPType in GarletorCache.ProductTypes)
                    {
                        if (xPType.IsActive && xPType.IsAccommodation)
                        {
                            foreach (SdhProduct xProdRow in GarletorCache.Products)
                            {
                                if (xProdRow.IsActive && !xProdRow.IsHidden)
                                {
                                    if (xProdRow.ProductTypeID == xPType.ProductTypeID)
                                    {
                                        xNumberRooms++;
                                        xBNPercentsLimit += xPType.MaxPax;
                                    }
                                }
                            }
                        }
                    }
                }

                // Capacity in bed nights for the period, e.g. 10 products with MaxPax 2 over 31
                // days gives 20 × 31 = 620.
                xBNPercentsLimit = xBNPercentsLimit * xAvaDays;

                xAvalilableBNs = xNumberRooms * xAvaDays;

                ReportDetails xRepInfoLast = new ReportDetails();
                // Grand totals are summed only on the first sheet that has rows; later sheets
                // reuse them.
                if (mDoGrandTotals == true)
                {
                    foreach (ReportDetails xRepInfoRow in repInfo)
                    {
                        mGrandTotalBedNights += xRepInfoRow.BedNights;
                        mGrandTotalNetAmount += xRepInfoRow.NetAmount;
                        mGrandTotalRoomNights += xRepInfoRow.RoomNights;
                    }
                    mDoGrandTotals = false;
                }
                foreach (ReportDetails xRepInfoRow in repInfo)
                {
                    // On a change of Description, closes the previous group with a subtotal before
                    // this row is written; the first row only records where its group starts.
                    if (xFirstItem == false)
                    {
                        if (xRepInfoRow.Description != xRepInfoLast.Description)
                        {
                            printTotals(ref xTotalRow, xRepInfoLast, false);
                        }
                    }
                    else
                    {
                        xFirstItem = false;
                        xTotalRow = mRow + 1;
                    }
                    mRow++;
                    mCol = 1;
                    // Columns 1 to 3: grouping name, room nights and bed nights of this row.
                    mExcelView.setCellValue(mRow, mCol++, xRepInfoRow.Description);
                    mExcelView.setCellValue(mRow, mCol++, xRepInfoRow.RoomNights.ToString());
                    mExcelView.setCellValue(mRow, mCol++, xRepInfoRow.BedNights.ToString());
                    mExcelView.setColFormat(mCol, "0.00%");
                    // % of BN as a live formula dividing bed nights by period capacity, e.g.
                    // 62/620 = 10.00%; a capacity of 0 or less divides by 1 so the formula cannot
                    // divide by zero.
                    mExcelView.setCellFormula1(mRow, mCol, "=" + xRepInfoRow.BedNights.ToString() + "/" + (xBNPercentsLimit <= 0 ? 1 : xBNPercentsLimit).ToString());
                    mCol++;
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, xRepInfoRow.NetAmount);
                    mExcelView.setColFormat(mCol, "0.00%");
                    // % of Nett divides the net amount cell by the grand net total; the invariant
                    // culture keeps a dot as decimal separator in the formula text. A total of 0
                    // or less divides by 1.
                    mExcelView.setCellFormula1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol - 1) + "/" + (mGrandTotalNetAmount <= 0 ? 1 : mGrandTotalNetAmount).ToString(CultureInfo.InvariantCulture));
                    // mCol still points at the % of Nett column (6), so adding 6 jumps to column
                    // 12; columns 7 to 11 stay empty on detail rows and are filled only on total
                    // rows.
                    mCol += 6;
                    // Columns 12 and 13: the reservation ID under Folio and the product's name.
                    mExcelView.setCellValue(mRow, mCol++, xRepInfoRow.ReservationID);
                    mExcelView.setCellValue(mRow, mCol++, SdhProducts.GetProductName(xRepInfoRow.ProductID));
                    // Kept so the next subtotal can label itself with this Description and read
                    // this row's previous-year bed nights.
                    xRepInfoLast = xRepInfoRow;
                }
                //Need to put the totals in there
                printTotals(ref xTotalRow, xRepInfoLast, false);
                // The grand total spans from the first detail row to the last subtotal; the
                // subtotal for the last group is written just before it.
                printTotals(ref xStartRow, xRepInfoLast, true);
            }
        }

        /// <summary>
        /// Starts a sheet at row 1 and writes a two-row header: row 2 holds the column titles with
        /// each column's format, font size, alignment and width, and row 1 holds the spanning
        /// titles BN and Fluctuation. Ends with mRow at 2 and mCol at 14.
        /// </summary>
        private void printReportHeader(string pTypeName)
        {
            int xPreviousYear;
            mCol = 1;
            mRow = 1;
            // Rows 1 and 2 are both bold, as row 1 carries the spanning titles.
            mExcelView.setRowFontBold(mRow);
            mRow++;
            mExcelView.setRowFontBold(mRow);
            // Column 1 uses text format "@", so grouping names are not turned into numbers or
            // dates.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, pTypeName);

            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Room Nights");
             
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Bed Nights");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "% of BN");

            mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setCellValue(mRow, mCol++, "Nett Amount");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "% of Nett");

            // Steps up to row 1 to place "BN" over the two previous-year columns (7 and 8), then
            // back down to row 2.
            mRow--;
            mExcelView.setCellValue(mRow, mCol, "BN");
            mRow++;
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Previous-year titles: for a start in 2024 these are 2022 and 2023; only the start
            // date's year is used, so a period crossing a year end is labelled by its start year.
            xPreviousYear = mStartDate.Year - 2;
            mExcelView.setCellValue(mRow, mCol++, xPreviousYear.ToString());

            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, (xPreviousYear + 1).ToString());

            // Places "Fluctuation" on row 1 above columns 9 and 10, then returns to row 2.
            mRow--;
            mExcelView.setCellValue(mRow, mCol, "Fluctuation");
            mRow++;
            mExcelView.setColFormatText(mCol);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            xPreviousYear = mStartDate.Year - 2;
            // Labels the change from two years back to one year back as "yyyy/yy": with a 2024
            // start, 2022 and "2023".Substring(4 − 2) give "2022/23".
            mExcelView.setCellValue(mRow, mCol++, xPreviousYear.ToString() + "/" + (xPreviousYear + 1).ToString().Substring(xPreviousYear.ToString().Length - 2));

            mExcelView.setColFormatText(mCol);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            xPreviousYear = mStartDate.Year - 1;
            // Same form for one year back to the current year: "2023/24".
            mExcelView.setCellValue(mRow, mCol++, xPreviousYear.ToString() + "/" + (xPreviousYear + 1).ToString().Substring(xPreviousYear.ToString().Length - 2));

            mExcelView.setColFormatText(mCol);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Column 11 holds the combined fluctuation over both steps, titled e.g. "2022-2024".
            mExcelView.setCellValue(mRow, mCol++, (mStartDate.Year - 2).ToString() + "-" + mStartDate.Year.ToString());

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Columns 12 and 13 match the reservation ID and product name written on detail rows.
            mExcelView.setCellValue(mRow, mCol++, "Folio");
  
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Product");

            // Merges row 1 across columns 9–10 and 7–8, the cells holding "Fluctuation" and "BN",
            // so each title spans its pair of year columns.
            mExcelView.mergeAndAlign(1, 9, 1, 10, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.mergeAndAlign(1, 7, 1, 8, HorizontalAlignment.Center, VerticalAlignment.Center);

        }

        /// <summary>
        /// Builds and runs one SQL query for the grouping type and maps its rows to ReportDetails.
        /// Each row carries a reservation's ID, product, grouping name, bed nights, room nights and
        /// net amount in the period, plus the whole group's bed nights in the matching windows one
        /// and two years earlier. Returns null for a type with no SQL branch and an empty list when
        /// nothing matches.
        /// </summary>
        private List<ReportDetails> getData(SuReservationAnalysisReportType pType, List<TypeStruct> pProductTypes)
        {
            int xCurrentYearDays = 0;
            int xCurrentAdjustedDay = 0;

            List<ReportDetails> xReportDetList = new List<ReportDetails>();

            PreviousBedNightDetails xBedNights;
            ReportDetails xRepDet;

            DateTime xStartTemp = mStartDate;
            DateTime xEndTemp = mEndDate;

            //adjust all the dates to 2 years earlier based on the dates given
            xCurrentYearDays = DateTime.DaysInMonth(xStartTemp.Year - 2, xStartTemp.Month);
            // Moves the start two years back, clamping the day to that month's length: 29 Feb 2024
            // becomes 28 Feb 2022, since DateTime would throw for 29 Feb 2022.
            xCurrentAdjustedDay = (xCurrentYearDays < xStartTemp.Day) ? xCurrentYearDays : xStartTemp.Day;
            DateTime xCompare2YearStartDate = new DateTime(xStartTemp.Year - 2, xStartTemp.Month, xCurrentAdjustedDay);

            // The end date gets the same two-year shift and clamp.
            xCurrentYearDays = DateTime.DaysInMonth(xEndTemp.Year - 2, xEndTemp.Month);
            xCurrentAdjustedDay = (xCurrentYearDays < xEndTemp.Day) ? xCurrentYearDays : xEndTemp.Day;
            DateTime xCompare2YearEndDate = new DateTime(xEndTemp.Year - 2, xEndTemp.Month, xCurrentAdjustedDay);
            

            // Correlated subqueries giving outer reservation y's grouping name: its contact's
            // country name, its referral name, or the account name for Other_AccountID. They
            // supply the Description column and are reused to match comparison-year reservations.
            String xNationalitySQL = "(SELECT " + GarletorCache.GetSharedTableName("SlCountries") + ".Name " +
                     "FROM " + GarletorCache.GetSharedTableName("SlCountries") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SlCountries") + ".CountryID = " +
                     "(SELECT TOP 1 " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK)" +
                     " WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = y.ContactID and " +GarletorCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL))";
            String xBusinessSourceSQL = "(SELECT SdlReferals.Name FROM SdlReferals (NOLOCK) WHERE SdlReferals.ReferalID = y.ReferalID AND y.ReferalID IS NOT NULL)";
            String xBookedBySQL = "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = y.Other_AccountID)";

            // Column order matters: the loop below reads results by index 0 to 9 (ID, product,
            // name, bed nights, accommodation, conference, commission, two years back, one year
            // back, room nights).
            string xSQLSelection = "SELECT y.ReservationID,y.ProductID";
            if (pType == SuReservationAnalysisReportType.Nationality)
            {
                xSQLSelection = xSQLSelection + "," + xNationalitySQL + " AS Nationality";
            }
            else if (pType == SuReservationAnalysisReportType.BusinessSource)
            {
                xSQLSelection = xSQLSelection + "," + xBusinessSourceSQL + " AS BusinessSource";
            }
            else if (pType == SuReservationAnalysisReportType.BookedBy)
            {
                xSQLSelection = xSQLSelection + "," + xBookedBySQL + " AS BookedBy";
            }
            else
            {
                // Unsupported type: no query runs and generateReport writes only the header.
                return null;
            }

            // Bed nights = people (adults plus three child counts) × nights inside the period. A
            // stay wholly inside counts arrival to departure; one spanning the period counts end −
            // start + 1; arriving inside but leaving after counts end − arrival + 1; arriving
            // before counts start to departure. E.g. period 1–31 Jan, 2 adults arriving 30 Jan,
            // leaving 3 Feb: 2 × (1 + 1) = 4.
            xSQLSelection += ",CASE WHEN ((@startDate <= y.DateArrival) AND (@endDate >= y.DateDepart)) " +
                "THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * DATEDIFF(DAY, y.DateArrival, y.DateDepart)) " +
                "ELSE CASE WHEN ((@startDate > y.DateArrival) AND (@endDate < y.DateDepart)) " +
                "THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * (DATEDIFF(DAY, @startDate, @endDate) + 1)) " +
                "ELSE CASE WHEN (@startDate <= y.DateArrival) THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * (DATEDIFF(DAY, y.DateArrival, @endDate) + 1)) " +
                "ELSE CASE WHEN (@endDate >= y.DateArrival) THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * DATEDIFF(DAY, @startDate, y.DateDepart)) " +
                "ELSE SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * DATEDIFF(DAY, y.DateArrival, y.DateDepart)) end end end end AS BedNights";

            // Accommodation revenue: non-cancelled transactions on this reservation for products
            // of accommodation-type product types, where amounts effective outside the period
            // count as 0.
            xSQLSelection += ",(SELECT SUM(transAmount) FROM (SELECT CASE WHEN((SdTrans.DateEffective >= @startDate) AND (SdTrans.DateEffective <= @endDate)) " +
                                    "THEN SdTrans.Amount	ELSE 0 end AS transAmount FROM SdTransactions AS SdTrans "+
                                    "WHERE SdTrans.Cancel_TransactionID IS NULL AND ProductID IS NOT NULL AND ProductID IN" +
                                    "(SELECT ProductID FROM SdlProducts (NOLOCK) WHERE ProductTypeID IN (SELECT ProductTypeID FROM SdlProductTypes (NOLOCK) WHERE ProductTypeType = "+((int)TypeOfProductEnumType.Accommodation).ToString()+")) AND SdTrans.ReservationID = y.ReservationID) AS innerTrans) AS Accom";
            // Same sum for products of conference-type product types.
            xSQLSelection += ",(SELECT SUM(transAmount) FROM (SELECT CASE WHEN((SdTrans.DateEffective >= @startDate) AND (SdTrans.DateEffective <= @endDate)) " +
                                    "THEN SdTrans.Amount	ELSE 0 end AS transAmount FROM SdTransactions AS SdTrans " +
                                    "WHERE SdTrans.Cancel_TransactionID IS NULL AND ProductID IS NOT NULL AND ProductID IN" +
                                    "(SELECT ProductID FROM SdlProducts (NOLOCK) WHERE ProductTypeID IN (SELECT ProductTypeID FROM SdlProductTypes (NOLOCK) WHERE ProductTypeType = " + ((int)TypeOfProductEnumType.Conference).ToString() + ")) AND SdTrans.ReservationID = y.ReservationID) AS innerTrans) AS Conf";
            // Commission transactions (by expense type) on this reservation within the period; the
            // three sums are added together as NetAmount below.
            xSQLSelection += ",(SELECT SUM(transAmount) FROM (SELECT CASE WHEN((SdTrans.DateEffective >= @startDate) AND (SdTrans.DateEffective <= @endDate)) " +
                                   "THEN SdTrans.Amount	ELSE 0 end AS transAmount FROM SdTransactions AS SdTrans (NOLOCK) WHERE SdTrans.Cancel_TransactionID IS NULL AND SdTrans.ExpenseTypeID=" + ((int)ExpenseTypeType.Commission).ToString() + " AND SdTrans.ReservationID = y.ReservationID) AS innerTrans) AS Comm";

            // Bed nights two years back: the inner query applies the same overlap CASE to each
            // reservation in the comparison window, grouped per reservation, and the outer SUM
            // totals them. It is not tied to reservation y but to y's grouping value, so it yields
            // a group-wide figure.
            xSQLSelection += ",(SELECT SUM(BedNights1) AS TotalBedNights1 FROM " +
                    "(SELECT CASE WHEN ((@compareYear1Start <= Year1Res.DateArrival) AND (@compareYear1End >= Year1Res.DateDepart))" +
                                "THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * DATEDIFF(DAY, Year1Res.DateArrival, Year1Res.DateDepart)))" +
                                "ELSE CASE WHEN ((@compareYear1Start > Year1Res.DateArrival) AND (@compareYear1End < Year1Res.DateDepart))" +
                                "THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * (DATEDIFF(DAY, @compareYear1Start, @compareYear1End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear1Start <= Year1Res.DateArrival)" +
                                "THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * (DATEDIFF(DAY, Year1Res.DateArrival, @compareYear1End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear1End >= Year1Res.DateArrival)" +
                                "THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * DATEDIFF(DAY, @compareYear1Start, Year1Res.DateDepart)))" +
                                "ELSE (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * DATEDIFF(DAY, Year1Res.DateArrival, Year1Res.DateDepart)))" +
                                "end end end end AS BedNights1" +
                        " FROM SdReservations AS Year1Res (NOLOCK)" +
                        " WHERE ((Year1Res.DateDepart > @compareYear1Start) AND (Year1Res.DateArrival <= @compareYear1End))" +
                        " AND (Year1Res.IsConference = 0)" +
                        "AND (Year1Res.IsActive = 1) AND (Year1Res.ReservationStatusID <> " + ((int)ReservationStatusEnumType.Cancelled).ToString() + ") AND (Year1Res.IsConfRoom = 0)";
            // Matches on grouping name, comparing NULL names as empty strings so reservations
            // without a country match each other.
            if (pType == SuReservationAnalysisReportType.Nationality)
            {
                xSQLSelection = xSQLSelection + " AND ISNULL((SELECT " + GarletorCache.GetSharedTableName("SlCountries") + ".Name " +
                     "FROM " + GarletorCache.GetSharedTableName("SlCountries") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SlCountries") + ".CountryID = " +
                     "(SELECT TOP 1 " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK)" +
                     " WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = Year1Res.ContactID and " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL)), '') = ISNULL(" + xNationalitySQL + ", '')";
            }
            else if (pType == SuReservationAnalysisReportType.BusinessSource)
            {
                xSQLSelection = xSQLSelection + " AND ISNULL((SELECT SdlReferals.Name FROM SdlReferals (NOLOCK) WHERE SdlReferals.ReferalID = Year1Res.ReferalID AND Year1Res.ReferalID IS NOT NULL), '') = ISNULL(" + xBusinessSourceSQL + ", '')";
            }
            else if (pType == SuReservationAnalysisReportType.BookedBy)
            {
                // Booked By matches on account ID rather than name, mapping NULL on both sides to
                // -1 so reservations without an account match each other.
                xSQLSelection += "AND (ISNULL(y.Other_AccountID, -1) = ISNULL(Year1Res.Other_AccountID, -1))";
            }
            // Applies the same product and complimentary filters as the main query, then closes
            // the subqueries as column Year1.
            xSQLSelection = xSQLSelection + getSelectedParametersString("Year1Res", pProductTypes) + " GROUP BY Year1Res.ReservationID,Year1Res.DateArrival, Year1Res.DateDepart) AS Sub1) AS Year1";

            // Same calculation for the window one year back, returned as column Year2.
            xSQLSelection = xSQLSelection + ",(SELECT SUM(BedNights2) AS TotalBedNights2 FROM " +
                            "(SELECT CASE WHEN ((@compareYear2Start <= Year2Res.DateArrival) AND (@compareYear2End >= Year2Res.DateDepart))" +
                                "THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * DATEDIFF(DAY, Year2Res.DateArrival, Year2Res.DateDepart)))" +
                                "ELSE CASE WHEN ((@compareYear2Start > Year2Res.DateArrival) AND (@compareYear2End < Year2Res.DateDepart))" +
                                "THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * (DATEDIFF(DAY, @compareYear2Start, @compareYear2End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear2Start <= Year2Res.DateArrival)" +
                                "THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * (DATEDIFF(DAY, Year2Res.DateArrival, @compareYear2End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear2End >= Year2Res.DateArrival)" +
                                "THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * DATEDIFF(DAY, @compareYear2Start, Year2Res.DateDepart)))" +
                                "ELSE (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * DATEDIFF(DAY, Year2Res.DateArrival, Year2Res.DateDepart)))" +
                                "end end end end AS BedNights2" +
                        " FROM SdReservations AS Year2Res (NOLOCK)" +
                        " WHERE ((Year2Res.DateDepart > @compareYear2Start) AND (Year2Res.DateArrival <= @compareYear2End))" +
                        " AND (Year2Res.IsConference = 0)" +
                        "AND (Year2Res.IsActive = 1) AND (Year2Res.ReservationStatusID <> " + ((int)ReservationStatusEnumType.Cancelled).ToString() + ") AND (Year2Res.IsConfRoom = 0)";
            if (pType == SuReservationAnalysisReportType.Nationality)
            {
                xSQLSelection = xSQLSelection + " AND ISNULL((SELECT " + GarletorCache.GetSharedTableName("SlCountries") + ".Name " +
                     "FROM " + GarletorCache.GetSharedTableName("SlCountries") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SlCountries") + ".CountryID = " +
                     "(SELECT TOP 1 " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK)" +
                     " WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = Year2Res.ContactID and " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL)), '') = ISNULL(" + xNationalitySQL + ", '')";
            }
            else if (pType == SuReservationAnalysisReportType.BusinessSource)
            {
                xSQLSelection = xSQLSelection + " AND ISNULL((SELECT SdlReferals.Name FROM SdlReferals (NOLOCK) WHERE SdlReferals.ReferalID = Year2Res.ReferalID AND Year2Res.ReferalID IS NOT NULL), '') = ISNULL(" + xBusinessSourceSQL + ", '')";
            }
            else if (pType == SuReservationAnalysisReportType.BookedBy)
            {
                xSQLSelection += "AND (ISNULL(y.Other_AccountID, -1) = ISNULL(Year2Res.Other_AccountID, -1))";
            }
            xSQLSelection = xSQLSelection + getSelectedParametersString("Year2Res", pProductTypes) + " GROUP BY Year2Res.ReservationID,Year2Res.DateArrival, Year2Res.DateDepart) AS Sub1) AS Year2";

            // Room nights: the same overlap cases without the head count and without SUM, counting
            // the nights of this reservation row inside the period.
            xSQLSelection += ",CASE WHEN ((@startDate <= y.DateArrival) AND (@endDate >= y.DateDepart)) " +
                    "THEN DATEDIFF(DAY, y.DateArrival, y.DateDepart) " +
                    "ELSE CASE WHEN ((@startDate > y.DateArrival) AND (@endDate < y.DateDepart)) " +
                    "THEN (DATEDIFF(DAY, @startDate, @endDate) + 1) " +
                    "ELSE CASE WHEN (@startDate <= y.DateArrival) THEN (DATEDIFF(DAY, y.DateArrival, @endDate) + 1) " +
                    "ELSE CASE WHEN (@endDate >= y.DateArrival) THEN DATEDIFF(DAY, @startDate, y.DateDepart) " +
                    "ELSE DATEDIFF(DAY, y.DateArrival, y.DateDepart) end end end end AS RoomNights";

            // Main filter: stays overlapping the period (departing after its start, arriving on or
            // before its end) at the active venue, excluding inactive, conference,
            // conference-room, no-show, temp-storage and cancelled reservations and those with a
            // Conf_ReservationID.
            xSQLSelection = xSQLSelection + 
                        " FROM SdReservations AS y (NOLOCK) WHERE " +
                        "((y.DateDepart > @startDate) AND (y.DateArrival <= @endDate)) AND y.IsActive=" + DatabaseHandler.SQLBoolean(true) + " " +
                        "AND y.IsConference=" + DatabaseHandler.SQLBoolean(false) + " AND y.IsConfRoom=" + DatabaseHandler.SQLBoolean(false) + " " +
                        "AND y.Conf_ReservationID IS NULL AND y.NoShow=" + DatabaseHandler.SQLBoolean(false) + " AND y.TempStorage=" + DatabaseHandler.SQLBoolean(false) + " " +
                        "AND y.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + " AND y.ReservationStatusID <> " + ((int)ReservationStatusEnumType.Cancelled).ToString() +
                        getSelectedParametersString("y", pProductTypes) +
                        " GROUP BY y.ReservationID, y.ProductID, y.DateArrival, y.DateDepart,";
            // Ordering by the grouping name lets generateReport find group boundaries by comparing
            // consecutive Descriptions. ReservationTypeID joins the GROUP BY only when
            // complimentary reservations are excluded.
            if (pType == SuReservationAnalysisReportType.Nationality)
            {
                xSQLSelection = xSQLSelection + " y.ContactID" + (checkBoxInclCompTypes == true ? "" : ", y.ReservationTypeID") + " ORDER BY Nationality";
            }
            else if (pType == SuReservationAnalysisReportType.BusinessSource)
            {
                xSQLSelection = xSQLSelection + " y.ReferalID" + (checkBoxInclCompTypes == true ? "" : ", y.ReservationTypeID") + " ORDER BY BusinessSource";
            }
            else if (pType == SuReservationAnalysisReportType.BookedBy)
            {
                xSQLSelection = xSQLSelection + " y.Other_AccountID" + (checkBoxInclCompTypes == true ? "" : ", y.ReservationTypeID") + " ORDER BY BookedBy";
            }


            // Turns the tab characters inside the string literals, and any line breaks, into
            // spaces before the query is sent.
            xSQLSelection = xSQLSelection.Replace("\n", " ");
            xSQLSelection = xSQLSelection.Replace("\t", " ");
            xSQLSelection = xSQLSelection.Replace("\r", " ");

            try
            {
                DBParam xParam;
                List<DBParam> xDBParams = new List<DBParam>();
                xParam = new DBParam();
                // @startDate and @endDate carry the unshifted period.
                xParam.Name = "@startDate";
                xParam.DBType = DbType.DateTime;
                xParam.Value = xStartTemp;
                xDBParams.Add(xParam);
                xParam = new DBParam();
                xParam.Name = "@endDate";
                xParam.DBType = DbType.DateTime;
                xParam.Value = xEndTemp;
                xDBParams.Add(xParam);

                // The compareYear1 values re-clamp dates that were already clamped, so they equal
                // the two-years-back dates computed above.
                xCurrentYearDays = DateTime.DaysInMonth(xCompare2YearStartDate.Year, xCompare2YearStartDate.Month);
                xCurrentAdjustedDay = (xCurrentYearDays < xCompare2YearStartDate.Day) ? xCurrentYearDays : xCompare2YearStartDate.Day;
                xParam = new DBParam();
                xParam.Name = "@compareYear1Start";
                xParam.DBType = DbType.DateTime;
                xParam.Value = new DateTime(xCompare2YearStartDate.Year, xCompare2YearStartDate.Month, xCurrentAdjustedDay);
                xDBParams.Add(xParam);
                xCurrentYearDays = DateTime.DaysInMonth(xCompare2YearEndDate.Year, xCompare2YearEndDate.Month);
                xCurrentAdjustedDay = (xCurrentYearDays < xCompare2YearEndDate.Day) ? xCurrentYearDays : xCompare2YearEndDate.Day;
                xParam = new DBParam();
                xParam.Name = "@compareYear1End";
                xParam.DBType = DbType.DateTime;
                xParam.Value = new DateTime(xCompare2YearEndDate.Year, xCompare2YearEndDate.Month, xCurrentAdjustedDay);
                xDBParams.Add(xParam);

                // The compareYear2 values are one year after the two-years-back dates, clamped
                // again: 28 Feb 2022 gives 28 Feb 2023.
                xCurrentYearDays = DateTime.DaysInMonth(xCompare2YearStartDate.Year + 1, xCompare2YearStartDate.Month);
                xCurrentAdjustedDay = (xCurrentYearDays < xCompare2YearStartDate.Day) ? xCurrentYearDays : xCompare2YearStartDate.Day;
                xParam = new DBParam();
                xParam.Name = "@compareYear2Start";
                xParam.DBType = DbType.DateTime;
                xParam.Value = new DateTime(xCompare2YearStartDate.Year + 1, xCompare2YearStartDate.Month, xCurrentAdjustedDay);
                xDBParams.Add(xParam);
                xCurrentYearDays = DateTime.DaysInMonth(xCompare2YearEndDate.Year + 1, xCompare2YearEndDate.Month);
                xCurrentAdjustedDay = (xCurrentYearDays < xCompare2YearEndDate.Day) ? xCurrentYearDays : xCompare2YearEndDate.Day;
                xParam = new DBParam();
                xParam.Name = "@compareYear2End";
                xParam.DBType = DbType.DateTime;
                xParam.Value = new DateTime(xCompare2YearEndDate.Year + 1, xCompare2YearEndDate.Month, xCurrentAdjustedDay);
                xDBParams.Add(xParam);

                // Runs the query with the six parameters and takes its result table.
                DataSet resultSet = HelperClass.GetDataSet2(xSQLSelection, xDBParams);
                DataTable ResultTable = HelperClass.GetDataSetTable(resultSet);
                foreach (DataRow xRow in ResultTable.Rows)
                {
                    xRepDet = new ReportDetails();
                    // Columns are read by position, so this mapping must change with any change to
                    // the SELECT column order.
                    xRepDet.ReservationID = Utils.SQLObjectGetId(xRow[0]);
                    xRepDet.ProductID = Utils.SQLObjectGetId(xRow[1]);
                    xRepDet.Description = Utils.SQLObjectGetString(xRow[2]);
                    if (pType == SuReservationAnalysisReportType.BookedBy)
                    {
                        // Reservations with no account name are grouped under "Guest".
                        if (xRepDet.Description.Trim() == "")
                        {
                            xRepDet.Description = "Guest";
                        }
                    }
                    // A -1 from Utils.SQLObjectGetId is treated as no value and stored as 0;
                    // otherwise the value is converted directly.
                    xRepDet.BedNights = Utils.SQLObjectGetId(xRow[3]) == -1 ? 0 : Convert.ToInt32(xRow[3]);

                    decimal Amount5 = Utils.SQLObjectGetDecimal(xRow[4]);
                    decimal Amount6 = Utils.SQLObjectGetDecimal(xRow[5]);
                    decimal Amount7 = Utils.SQLObjectGetDecimal(xRow[6]);

                    // Net amount adds the accommodation, conference and commission sums as
                    // returned, with no change of sign for commission.
                    xRepDet.NetAmount = Amount5 + Amount6 + Amount7;

                    // Index 0 holds two years back and index 1 one year back; printTotals reads
                    // them by these positions.
                    xRepDet.PreviousYearsBedNights = new List<PreviousBedNightDetails>();
                    xBedNights = new PreviousBedNightDetails();
                    xBedNights.Year = xCompare2YearStartDate.Year;
                    xBedNights.BedNights = Utils.SQLObjectGetId(xRow[7]) == -1 ? 0 : Convert.ToInt32(xRow[7]); //BN 1
                    xRepDet.PreviousYearsBedNights.Add(xBedNights);

                    xBedNights = new PreviousBedNightDetails();
                    xBedNights.Year = xCompare2YearStartDate.Year + 1;
                    xBedNights.BedNights = Utils.SQLObjectGetId(xRow[8]) == -1 ? 0 : Convert.ToInt32(xRow[8]);//BN 2
                    xRepDet.PreviousYearsBedNights.Add(xBedNights);

                    // Room nights use the same -1 to 0 rule as bed nights.
                    xRepDet.RoomNights = Utils.SQLObjectGetId(xRow[9]) == -1 ? 0 : Convert.ToInt32(xRow[9]);  //RN

                    xReportDetList.Add(xRepDet);
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the same message, keeping the caught exception as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
            return xReportDetList;
        }

        /// <summary>
        /// Returns the SQL tail limiting a reservation alias to the chosen product types and, when
        /// complimentary types are excluded, to non-complimentary reservations. getData calls it
        /// three times per query: for alias y and for both comparison aliases.
        /// </summary>
        private string getSelectedParametersString(string pTableAlias, List<TypeStruct> pProductTypes)
        {
            string selectCommand = "";

            // Lists each active accommodation or conference product whose type is in pProductTypes
            // as an "alias.ProductID = id OR " term.
            if (pProductTypes.Count > 0)
            {
                foreach (SdhProduct Prod in GarletorCache.Products)
                {
                    if (Prod.IsActive && (GarletorCache.IsAccommodation(Prod.ProductID) || GarletorCache.IsConference(Prod.ProductID)))
                    {
                        // Membership is decided by the found entry's TypeID being above 0, so list
                        // entries with a TypeID of 0 or less select nothing.
                        if (pProductTypes.Find(PT => PT.TypeID == Prod.ProductTypeID).TypeID > 0)
                        {
                            selectCommand += pTableAlias + ".ProductID = " + Prod.ProductID.ToString() + " OR ";
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(selectCommand.Trim()))
            {
                // Drops the trailing " OR " (4 characters): "y.ProductID = 5 OR y.ProductID = 9 OR
                // " becomes "y.ProductID = 5 OR y.ProductID = 9", which is then wrapped as " AND
                // (...)".
                selectCommand = selectCommand.Substring(0, selectCommand.Length - 4);

                selectCommand = " AND (" + selectCommand + ")";
            }
            else
            {
                // With no matching product the filter becomes ProductID IS NULL, so only
                // reservations without a product pass, rather than all of them.
                selectCommand = " AND " + pTableAlias + ".ProductID IS NULL";
            }
            // Excluding complimentary reservations adds a ReservationTypeID test on the same
            // alias.
            if (checkBoxInclCompTypes == false)
                selectCommand = selectCommand + " AND " + pTableAlias + ".ReservationTypeID <>" + ((int)ReservationTypes.Complimentary).ToString();
            return selectCommand;
        }

        /// <summary>
        /// Writes one bold total row. As a subtotal it takes R's Description, sums columns 2–6 from
        /// startRow to the row above and moves startRow past itself. As the grand total it writes
        /// the stored totals in columns 2–6 and sums the previous-year columns over the sheet
        /// block. Columns 7–11 hold previous-year bed nights and three fluctuation formulas either
        /// way.
        /// </summary>
        private void printTotals(ref int startRow, ReportDetails R, bool pIsGrandTotal)
        {
            int xAvailableBNs = 0; ;
            int xNumberRooms = 0;
            int xBNPercentsLimit = 0;

            // Recomputes the same bed capacity as generateReport, used by the grand-total % of BN.
            int xAvaDays = ((int)(mEndDate - mStartDate).TotalDays + 1);

            if (GarletorCache.ProductTypes != null && GarletorCache.Products != null)
            {
                foreach (SdhProductType xPType in GarletorCache.ProductTypes)
                {
                    if (xPType.IsActive && xPType.IsAccommodation)
                    {
                        foreach (SdhProduct xProdRow in GarletorCache.Products)
                        {
                            if (xProdRow.IsActive && !xProdRow.IsHidden)
                            {
                                if (xProdRow.ProductTypeID == xPType.ProductTypeID)
                                {
                                    xNumberRooms++;
                                    xBNPercentsLimit += xPType.MaxPax;
                                }
                            }
                        }
                    }
                }
            }
            xBNPercentsLimit = xBNPercentsLimit * xAvaDays;

            xAvailableBNs = xNumberRooms * xAvaDays;
            string xCell1;

            mRow++;
            mCol = 1;
            mExcelView.setRowFontBold(mRow);

            if (pIsGrandTotal == true)
            {
                mExcelView.setCellValue(mRow, mCol++, "Grand Total");
            }
            else
                mExcelView.setCellValue(mRow, mCol++, R.Description);

            // The grand total uses stored totals rather than SUM because the block from startRow
            // holds both detail and subtotal rows, and summing columns 2–6 there would count each
            // value twice.
            if (pIsGrandTotal == true)
            {
                mExcelView.setCellValue(mRow, mCol++, mGrandTotalRoomNights);
                mExcelView.setCellValue(mRow, mCol++, mGrandTotalBedNights);
                mExcelView.setColFormat(mCol, "0.00%");
                mExcelView.setCellFormula1(mRow, mCol, "=" + mGrandTotalBedNights.ToString() + "/" + (xBNPercentsLimit <= 0 ? 1 : xBNPercentsLimit).ToString());
                mCol++;
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setCellValue(mRow, mCol++, mGrandTotalNetAmount);
                mExcelView.setColFormat(mCol, "0.00%");
                mExcelView.setCellFormula1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol - 1) + "/" + (mGrandTotalNetAmount <= 0 ? 1 : mGrandTotalNetAmount).ToString(CultureInfo.InvariantCulture));
                mCol++;
            }
            else
            {
                // Subtotal: SUM over the group's detail rows for room nights, bed nights, % of BN,
                // net amount and % of Nett; the percentages can be summed because every row shares
                // the same denominator.
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;
                // The next group starts on the row after this subtotal; the caller's variable is
                // updated through ref.
                startRow = mRow + 1;

            }

            // Subtotal previous-year bed nights come from the group's last row, since the Year1
            // and Year2 subqueries total the whole grouping value rather than the single
            // reservation.
            if (pIsGrandTotal == false)
            {
                mExcelView.setCellValue(mRow, mCol++, R.PreviousYearsBedNights[0].BedNights);
                mExcelView.setCellValue(mRow, mCol++, R.PreviousYearsBedNights[1].BedNights);

                //Fluctuation
                mExcelView.setColFormat(mCol, "0.00%");
                // Fluctuation from two years back (column 7) to one year back (column 8): (new −
                // old) / old, where an old value of 0 or less is replaced by the new value, or by
                // 1 if that is also 0 or less. E.g. 100 → 120 gives 20%; 0 → 50 gives 100%.
                xCell1 = mExcelView.getCellName(mRow, mCol - 2);
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 1) + "-" + xCell1 + ")/IF(" + xCell1 + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 1) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 1) + ")," + xCell1 + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                // Fluctuation from one year back (column 8) to current bed nights (column 3, seven
                // left of column 10), with the same guard: 120 → 150 gives 25%.
                xCell1 = mExcelView.getCellName(mRow, mCol - 2);
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 7) + "-" + xCell1 + ")/IF(" + xCell1 + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 7) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 7) + ")," + xCell1 + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                // Column 11 adds the two percentages: 20% + 25% = 45%, a sum of rates rather than
                // the direct change from two years back to now (50%).
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol - 2) + "+" + mExcelView.getCellName(mRow, mCol - 1));
                mCol++;
            }
            else
            {
                // Grand-total previous-year bed nights: the SUM over the whole block picks up only
                // subtotal rows, as detail rows leave columns 7 and 8 empty.
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol, 0);
                mCol++;

                // Same three fluctuation formulas as on a subtotal row, now applied to the
                // grand-total figures.
                mExcelView.setColFormat(mCol, "0.00%");
                xCell1 = mExcelView.getCellName(mRow, mCol - 2);
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 1) + "-" + xCell1 + ")/IF(" + xCell1 + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 1) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 1) + ")," + xCell1 + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                xCell1 = mExcelView.getCellName(mRow, mCol - 2);
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 7) + "-" + xCell1 + ")/IF(" + xCell1 + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 7) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 7) + ")," + xCell1 + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol - 2) + "+" + mExcelView.getCellName(mRow, mCol - 1));
                mCol++;
            }
        }
    }
}
