/*
 * Builds a three-sheet Excel ranking of booking companies by bed nights, revenue and yield, for
 * reservations overlapping a date range. GetTopTourOperatorReport runs one query that returns one
 * row per reservation, sorted by company name. It folds consecutive rows for the same company into
 * TopTourOperatorStruct totals. The list is then re-sorted three times, once per sheet. Each sheet
 * gets a header row, one row per company, SUM totals and an average-rate formula. mRow and mCol
 * are the write cursor, reset at the start of each sheet, and printReportName writes a title block
 * at that cursor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;
using DatabaseHandlers;

namespace TorteBex.Companies
{
    public class TopTourOperators
    {
        /// <summary>
        /// Write cursor into the active sheet, reset to row 1 and column 1 at the start of each of
        /// the three sheets.
        /// </summary>
        private int mCol = 1;
        private int mRow = 1;
        private ClosedXML mExcelView;

        /// <summary>
        /// Per-company totals. Pax sums persons, Beds sums persons multiplied by nights, Rooms
        /// counts reservation rows, and Yield is Revenue divided by Beds, or 0 when Beds is 0.
        /// </summary>
        private struct TopTourOperatorStruct
        {
            public string CompanyName;
            public string AgentName;
            public int Pax;
            public int Beds;
            public int Rooms;
            public decimal Revenue;
            public decimal Yield;
        }

        /// <summary>
        /// Method to Get the SA0801 Rep
        /// </summary>
        public Report GetTopTourOperatorReport(bool pIncludeCompTypes, DateTime pStartDate, DateTime pEndDate, List<TypeStruct> pProductTypes)
        {
            mExcelView = new ClosedXML("Top Tour Operators");
            var lInformation = new List<string>() {
                "This report displays a total of all accommodation income for a selected period for selected criteria based on the Booked By company",
                " and works out the contribution of each company’s value to the total.",
                "As an example, you can now measure the effect a certain Booked By company has on your overall income over a period of time."
            };


            // Ends up with one entry per booking company after the grouping loop below.
            var lList = new List<TopTourOperatorStruct>();

            var lSql = new StringBuilder();
            // Columns by position: 0 is the booking company name from Other_AccountID; 1 is the
            // agent, taken from the account's contact when ContactID is positive, otherwise from
            // the reservation's first contact. Column 2 is pax (adults plus three child counts), 3
            // is non-cancelled transaction revenue on products whose type has ProductTypeType
            // other than 1, and 4 is pax times DATEDIFF days. For example, 2 adults and 1 child
            // over 3 nights give 3 pax and 9 bed nights. A reservation counts when it is active,
            // arrives on or before the end and departs after the start.
            lSql.Append("SELECT A.Name," +
                "(case when (A.ContactID > 0) " +
                     " then (SELECT ISNULL(" + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname,'') + ' ' + ISNULL(" + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname,'') from " + GarletorCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID=A.ContactID) " +
                     " else (SELECT ISNULL(" + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname,'') + ' ' + ISNULL(" + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname,'') from " + GarletorCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID=(SELECT TOP 1 (ContactID) FROM SxReservationContacts X WITH (NOLOCK) WHERE X.ReservationID = R.ReservationID )) end) " +
                "AS Agent," +
                "(R.Adults + R.Child1 + R.Child2 + R.Child3) " +
                ",(SELECT SUM(Amount) FROM SdTransactions T WITH (NOLOCK) WHERE T.ReservationID = R.ReservationID AND T.Cancel_TransactionID IS NULL " +
                                             "AND T.ProductID IN (SELECT P.ProductID " +
                                                                 "FROM SdlProducts P WITH (NOLOCK) WHERE P.ProductTypeID IN (SELECT PT.ProductTypeID " +
                                                                                                                    "FROM SdlProductTypes PT WITH (NOLOCK) WHERE PT.ProductTypeType <> " + 1 + ")))" +
                ",((R.Adults + R.Child1 + R.Child2 + R.Child3) * DATEDIFF(DAY,R.DateArrival,R.DateDepart)) FROM SdReservations R WITH (NOLOCK) " +
                                " INNER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " A WITH (NOLOCK) on A.AccountID = R.Other_AccountID " +
                                " WHERE R.DateArrival <= @EndDate AND R.DateDepart > @StartDate AND R.IsActive = " + DatabaseHandler.SQLBoolean(true));
            // When pIncludeCompTypes is false, reservations with ReservationTypeID 1 are left out.
            if (!pIncludeCompTypes)
            {
                lSql.Append(" AND R.ReservationTypeID <>" + 1);
            }
            // Restricts reservations to the selected product types; types 3 and 5 render as IN (3
            // , 5 )). A null or empty list falls back to the single value 0.
            lSql.Append(" AND R.ProductID IN (SELECT P.ProductID FROM SdlProducts P WITH (NOLOCK) WHERE P.ProductTypeID IN (");
            if (!GarletorCache.ListIsNullOrEmpty(pProductTypes))
            {
                for (int i = 0; i < pProductTypes.Count; i++)
                {
                    if (i != 0) { lSql.Append(" , "); }
                    lSql.Append(pProductTypes[i].TypeID);
                }
            }
            else
            {
                lSql.Append(" 0");
            }

            lSql.Append(" ))");

            // Ordering by company name matters because the grouping loop below only merges
            // consecutive rows that share a name.
            lSql.Append(" ORDER BY A.Name,Agent");

            // Both dates are truncated to midnight, so R.DateArrival <= @EndDate compares against
            // the start of the end day.
            var lParams = new List<DBParam>();
            DBParam lParam;
            lParam.Name = "@StartDate";
            lParam.DBType = DbType.DateTime;
            lParam.Value = pStartDate.Date;
            lParams.Add(lParam);

            lParam.Name = "@EndDate";
            lParam.DBType = DbType.DateTime;
            lParam.Value = pEndDate.Date;
            lParams.Add(lParam);

            var lDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSql.ToString(), lParams));

            // With no rows the list stays empty and nothing is written to any sheet.
            if (lDataTable != null && lDataTable.Rows != null && lDataTable.Rows.Count > 0)
            {
                string lCompName = string.Empty;
                string lAgentName = string.Empty;
                int lPax = 0;
                int lBeds = 0;
                int lRooms = 0;
                decimal lRevenue = 0;

                foreach (DataRow row in lDataTable.Rows)
                {
                    // A change of company name means the totals gathered so far belong to the
                    // previous company, so they are flushed. The first row skips this step because
                    // lCompName starts empty.
                    if (!string.IsNullOrEmpty(lCompName) && lCompName != SBase.Utils.SQLObjectGetString(row[0]))
                    {
                        lList.Add(new TopTourOperatorStruct
                        {
                            CompanyName = lCompName,
                            Pax = lPax,
                            Beds = lBeds,
                            Rooms = lRooms,
                            Revenue = lRevenue,
                            Yield = lBeds == 0 ? lBeds : (lRevenue / lBeds)
                        });

                        // Reset so the current row starts a fresh company total.
                        lRooms = lPax = lBeds = 0;
                        lRevenue = 0;
                    }

                    // Each row is one reservation, so Rooms counts reservations. For example, two
                    // rows for one company with 4 and 6 bed nights and revenue of 1000 and 2000
                    // give Beds 10, Rooms 2, Revenue 3000 and Yield 300.
                    lBeds += SBase.Utils.SQLObjectGetId(row[4]);
                    lCompName = SBase.Utils.SQLObjectGetString(row[0]);
                    lAgentName = SBase.Utils.SQLObjectGetString(row[1]);
                    lPax += SBase.Utils.SQLObjectGetId(row[2]);
                    lRevenue += SBase.Utils.SQLObjectGetDecimal(row[3]);
                    lRooms++;
                }

                // The loop never flushes the last company, so it is added here, but only when both
                // its bed and revenue totals are non-zero.
                if (lBeds != 0 && lRevenue != 0)
                {
                    lList.Add(new TopTourOperatorStruct
                    {
                        AgentName = lAgentName,
                        CompanyName = lCompName,
                        Pax = lPax,
                        Beds = lBeds,
                        Rooms = lRooms,
                        Revenue = lRevenue,
                        Yield = lBeds == 0 ? lBeds : (lRevenue / lBeds)
                    });
                }
            }

            if (!GarletorCache.ListIsNullOrEmpty(lList))
            {
                // Each pass re-sorts the same list in descending order of one metric and writes it
                // to its own sheet. Pass 0 renames the existing sheet, while passes 1 and 2 add
                // sheets and activate them by index 2 and 3.
                for (int t = 0; t < 3; t++)
                {
                    // The starting value 7 is replaced by the revenue column index on every data
                    // row, before the average-rate row uses it.
                    int CompColumn = 7;
                    switch (t)
                    {
                        case 0:
                            lList = lList.OrderByDescending(D => D.Beds).ToList();
                            mExcelView.setActiveSheetName("TOP BEDNIGHT PERFORMING");
                            break;
                        case 1:
                            lList = lList.OrderByDescending(D => D.Revenue).ToList();
                            mExcelView.addSheet("TOP REVENUE PERFORMING");
                            mExcelView.setActiveSheet(2);
                            break;
                        case 2:
                            lList = lList.OrderByDescending(D => D.Yield).ToList();
                            mExcelView.addSheet("TOP YIELD PERFORMING");
                            mExcelView.setActiveSheet(3);
                            break;
                    }

                    //startrow
                    mRow = 1;
                    mCol = 1;

                    //startcol
                    mCol = 1;

                    // Header row 1 holds six headings in columns 1 to 6 with widths and alignment.
                    // The currency format is set on whole columns 5 and 6, so the revenue and
                    // yield values written later use it.
                    mExcelView.setRowFontSize(mRow, 12);
                    mExcelView.setRowHeight(mRow, 30);
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setColWidth(mCol, 40);
                    mExcelView.setCellValue(mRow, mCol, "BOOKING COMPANY");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    mCol++;

                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setColWidth(mCol, 14);
                    mExcelView.setCellValue(mRow, mCol, "PAX");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mCol++;

                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setColWidth(mCol, 17);
                    mExcelView.setCellValue(mRow, mCol, "BEDS SOLD");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mCol++;

                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setColWidth(mCol, 17);
                    mExcelView.setCellValue(mRow, mCol, "ROOMS SOLD");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mCol++;

                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColWidth(mCol, 28);
                    mExcelView.setCellValue(mRow, mCol, "TOTAL REVENUE");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mCol++;

                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setColWidth(mCol, 28);
                    mExcelView.setCellValue(mRow, mCol, "YIELD / ACHIEVED RATE PER PERSON");
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellWrapText(mRow, mCol);

                    // The grey fill and borders span columns 1 through mCol, which is still 6
                    // here, before mCol moves past the last heading.
                    mExcelView.setRangeRowColor(mRow, 1, mCol, System.Drawing.Color.FromArgb(216, 216, 216));
                    mExcelView.setBordersThin(mRow, 1, mRow, mCol, System.Drawing.Color.Black, ClosedXML.BorderSide.All);
                    mExcelView.setBorderOutside(mRow, 1, mRow, mCol, System.Drawing.Color.Black);
                    mCol++;

                    //data values
                    int fStartRow = mRow + 1;
                    // Data starts on row 2 (fStartRow), with one row per company in the current
                    // sort order.
                    for (int i = 0; i < lList.Count; i++)
                    {
                        mRow++;
                        mCol = 1;
                        mExcelView.setRowHeight(mRow, 15.75);
                        mExcelView.setRowFontSize(mRow, 12);
                        //company

                        mExcelView.setCellValue(mRow, mCol++, lList[i].CompanyName);

                        mExcelView.setCellValue(mRow, mCol++, lList[i].Pax);
                        mExcelView.setCellValue(mRow, mCol++, lList[i].Beds);
                        mExcelView.setCellValue(mRow, mCol++, lList[i].Rooms);


                        // Records the revenue column, 5, for the average-rate row written after
                        // the totals.
                        CompColumn = mCol;
                        mExcelView.setCellValue(mRow, mCol++, lList[i].Revenue);
                        // The first row, the top performer for this sort, is shaded from column 2
                        // through mCol, which is 6 after the revenue write.
                        if (i == 0)
                        {
                            mExcelView.setRangeRowColor(mRow, 2, mCol, System.Drawing.Color.FromArgb(197, 224, 178));
                        }

                        mExcelView.setCellValue(mRow, mCol++, lList[i].Yield);
                    }

                    // fEndRow is the last data row; with 10 companies the data spans rows 2 to 11.
                    int fEndRow = mRow;
                    mExcelView.setBordersThin(fStartRow, 1, fEndRow, mCol - 1, System.Drawing.Color.Black, ClosedXML.BorderSide.All);
                    mExcelView.setBorderOutside(fStartRow, 1, fEndRow, mCol - 1, System.Drawing.Color.Black);

                    // Shades the column of the metric this sheet is sorted by: 3 for beds, 5 for
                    // revenue and 6 for yield.
                    switch (t)
                    {
                        case 0:
                            mExcelView.setRangeColColor(3, fStartRow, fEndRow, System.Drawing.Color.FromArgb(197, 224, 178));
                            break;
                        case 1:
                            mExcelView.setRangeColColor(5, fStartRow, fEndRow, System.Drawing.Color.FromArgb(197, 224, 178));
                            break;
                        case 2:
                            mExcelView.setRangeColColor(6, fStartRow, fEndRow, System.Drawing.Color.FromArgb(197, 224, 178));
                            break;

                    }

                    // The totals row follows the data directly. It holds SUM formulas over the
                    // data rows for pax, beds, rooms and revenue in columns 2 to 5; yield is not
                    // summed. The pax total cell name is kept for the average formula.
                    mRow++;
                    mCol = 2;

                    mExcelView.setRowHeight(mRow, 15.75);
                    mExcelView.setRowFontSize(mRow, 12);
                    var fPaxTotalCell = mExcelView.getCellName(mRow, mCol);
                    mExcelView.setCellSumFormula(mRow, mCol, fStartRow, mCol, fEndRow, mCol);
                    mCol++;
                    mExcelView.setCellSumFormula(mRow, mCol, fStartRow, mCol, fEndRow, mCol);
                    mCol++;
                    mExcelView.setCellSumFormula(mRow, mCol, fStartRow, mCol, fEndRow, mCol);
                    mCol++;
                    mExcelView.setCellSumFormula(mRow, mCol, fStartRow, mCol, fEndRow, mCol);
                    mCol++;


                    mExcelView.setBordersThin(mRow, 2, mRow, mCol - 1, System.Drawing.Color.Black, ClosedXML.BorderSide.All);
                    mExcelView.setBorderOutside(mRow, 2, mRow, mCol - 1, System.Drawing.Color.Black);

                    // Leaves one blank row. The average-rate label goes in the revenue column and
                    // its formula in the column to its right.
                    mRow++;
                    mRow++;
                    mExcelView.setRowHeight(mRow, 15.75);
                    mExcelView.setRowFontSize(mRow, 12);
                    mExcelView.setCellFontBold(mRow, CompColumn);
                    mExcelView.setCellValue(mRow, CompColumn, "Average Rate p/p");
                    var fFirstRevenueCell = mExcelView.getCellName(fStartRow, CompColumn);
                    var fLastRevenueCell = mExcelView.getCellName(fEndRow, CompColumn);
                    // The average rate per person is total revenue divided by the pax total, not
                    // by bed nights as Yield is. With data on rows 2 to 11, the totals sit on row
                    // 12 and this formula on row 14.
                    mExcelView.setCellFormula1(mRow, CompColumn + 1, "=SUM(" + fFirstRevenueCell + ":" + fLastRevenueCell + ")/" + fPaxTotalCell);

                    mExcelView.setBordersThin(mRow, CompColumn, mRow, CompColumn + 1, System.Drawing.Color.Black, ClosedXML.BorderSide.All);
                    mExcelView.setBorderOutside(mRow, CompColumn, mRow, CompColumn + 1, System.Drawing.Color.Black);
                }
            }

            // Returns the workbook, the explanatory lines and the requested range through the
            // converter, whether or not any company was written.
            return Converter.ConvertFromExcel(mExcelView, "Top Tour Operators", lInformation, pStartDate, pEndDate);
        }

        /// <summary>
        /// Method to print reportname
        /// </summary>
        private void printReportName(string pReportString)
        {
            // Writes the title and a generation timestamp on consecutive bold rows in column 1,
            // then leaves one blank row, so mRow ends three rows further down.
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow++, mCol, pReportString);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow++, mCol, "Generated on " + DateTime.Now.ToString("dd/MM/yyyy  HH:mm:ss"));
            mRow++;
        }//private void printReportName(string pReportString)
    }//public class TopTourOperators
}
