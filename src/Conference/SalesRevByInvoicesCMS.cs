/*
 * Builds a spreadsheet of invoiced reservation revenue for the active venue over a date range, in
 * one of two modes: conference functions (isConf true) or ordinary reservations (isConf false).
 * Each public entry point stores the date range and cost-of-sale flag in fields, creates a new
 * ClosedXML sheet, resets the row and column cursor to 1,1 and calls printConfDetails, then
 * converts the sheet into a Report. printConfDetails first queries the product lists that decide
 * the column layout and has printConfDetailsHeader write the headings. It then writes one row per
 * reservation, using the per-reservation value queries, and adds totals and occupancy rows. The
 * header and the data rows share mRow and mCol and walk the same product lists in the same order,
 * so their columns line up only when both are built from the same inputs.
 */
using DatabaseHandlers;
using SBase;
using GarletorUtils;
using GarletorUtils.Structs;
using GarletorUtils.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace TorteBex.Conference
{
    /// <summary>
    /// Sales Revenue By Invoices Report
    /// </summary>
    public class SalesRevByInvoicesCMS
    {
        #region Private Data

        /// <summary>
        /// The worksheet that the header, data and totals are written into. Each entry point
        /// replaces it, so one instance builds one report at a time.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Row cursor shared by printConfDetailsHeader and printConfDetails. The header leaves it
        /// on the first data row, and each data row moves it down by one.
        /// </summary>
        private int mRow;
        /// <summary>
        /// Column cursor shared by the same two methods. Almost every cell write uses mCol++, so
        /// the order of writes decides which column each value lands in.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Start of the range as passed in. Its date part feeds the Occupancy Days count.
        /// </summary>
        private DateTime mStartDate;
        private DateTime mEndDate;
        /// <summary>
        /// When true, the header and each row gain Cost columns plus Total Cost, Nett Profit and
        /// Profit % columns, and the header writes an extra row of cost factors below the headings.
        /// </summary>
        private Boolean mIncludeCostOfSale;
        /// <summary>
        /// Reloaded for each data row whose booked-by contact id is above zero, so it only ever
        /// holds the last contact loaded.
        /// </summary>
        private GarletorContact mContact;

        /// <summary>
        /// Values for one output row, refilled on every pass of the reservation loop. Every field
        /// written to the sheet is reassigned, or reset to empty or zero, on each pass, so no value
        /// carries over from the previous row.
        /// </summary>
        private struct ConfStruct
        {
            public int ReservationID;
            public DateTime DateArrival;
            public DateTime DateDepart;
            public string GroupName;
            public int ConfPax;
            public string BookedBy;
            public string BBContact;
            public string BBWorkTel;
            public string BBEmail;
            public string RateName;
            public string ConfStatus;
            public string UserName;
            public string ConfType;
            public int NoAccRooms;
            public decimal AccValue;
            public decimal LevyValue;
            public decimal ConfValue;
        }

        /// <summary>
        /// Pairs a product with a reservation key. mFunctionID holds column 0 of the
        /// getAccConfProdDetails query, which the data loop matches against each row's
        /// ReservationID to count product bookings.
        /// </summary>
        private struct FunctionIDProductID
        {
            public int mProductID;
            public int mFunctionID;
        }

        #endregion Private Data

        #region Menu Driven Methods

        /// <summary>
        /// Generates the SalesRevByInvoicesCMSReport.
        /// </summary>
        public Report SalesRevByInvoicesCMSReport(DateTime pStartDate, DateTime pEndDate, Boolean pIncludeCostOfSale)
        {
            // State is set before printConfDetails runs because the header and row code read
            // mIncludeCostOfSale and the date fields, not parameters.
            mIncludeCostOfSale = pIncludeCostOfSale;
            mStartDate = pStartDate;
            // Adding a day and taking away one second turns an end date at midnight into 23:59:59
            // of that same day.
            mEndDate = pEndDate.AddDays(1).AddSeconds(-1);

            string ReportName = "";
            List<string> ReportDescription = new List<string>();

            ReportName = "Sales Revenue by Invoices";
            ReportDescription.Add("This report generates a list of all active conference sales revenues between a user specified time period.");
            // A new sheet and a cursor reset to 1,1 are needed on every call, since
            // printConfDetails writes relative to mRow and mCol.
            mExcelView = new ClosedXML("Sales Revenue by Invoices");
            mRow = 1;
            mCol = 1;
            // true selects conference mode: function rows, the Conference Type and Rooms columns,
            // conference product count columns and a Conf value column.
            printConfDetails(true, mStartDate, mEndDate);

            return ReportConverter.Converter.ConvertFromExcel(mExcelView, ReportName, ReportDescription, pStartDate, pStartDate);
        }

        /// <summary>
        /// Generates the SalesRevByInvoicesRESReport.
        /// </summary>
        public Report SalesRevByInvoicesRESReport(DateTime pStartDate, DateTime pEndDate, Boolean pIncludeCostOfSale)
        {
            mIncludeCostOfSale = pIncludeCostOfSale;
            mStartDate = pStartDate;
            mEndDate = pEndDate.AddDays(1).AddSeconds(-1);

            string ReportName = "";
            List<string> ReportDescription = new List<string>();

            ReportName = "Sales Revenue by Invoices";
            ReportDescription.Add("This report generates a list of all active conference sales revenues between a user specified time period.");

            mExcelView = new ClosedXML("Sales Revenue by Invoices");
            mRow = 1;
            mCol = 1;
            // false selects reservation mode: standalone non-conference reservations,
            // accommodation product count columns, no Conference Type, Rooms or Conf columns, and
            // ConfValue set to 0.
            printConfDetails(false, mStartDate, mEndDate);

            return ReportConverter.Converter.ConvertFromExcel(mExcelView, ReportName, ReportDescription, pStartDate, pStartDate);
        }

        #endregion Menu Driven Methods

        #region Private Methods

        /// <summary>
        /// Writes the report body in a fixed order. The product ids from
        /// getDistinctNonAccConfProdIDs decide the extra money columns for both the header and the
        /// rows. The header must be written before costPercRow is taken. Each row then writes its
        /// cells left to right through mCol, so the formula strings built along the way name cells
        /// of that same row.
        /// </summary>
        private void printConfDetails(Boolean isConf, DateTime pStartDate, DateTime pEndDate)
        {
            // The order of these ids is the order of the per-product amount columns, both in the
            // header and in the arrays returned by getAmounts.
            int[] ardNonAccProdIDsArray = getDistinctNonAccConfProdIDs(isConf, pStartDate, pEndDate, true);
            // Key and product pairs, used only to count bookings per product in the count columns.
            List<FunctionIDProductID> ardAccConfProdDetails = getAccConfProdDetails(isConf, pStartDate, pEndDate);
            FunctionIDProductID nextElement = new FunctionIDProductID();

            // Kept in step with ardNonAccProdIDsArray: slot k collects the k-th product's amount
            // over all rows.
            decimal[] ardSubTotals1 = new decimal[ardNonAccProdIDsArray.Length];
            decimal accTotals = 0;
            decimal levyTotals = 0;
            decimal rowTotals = 0;
            int roomTotals = 0;
            int cntVenues = 0;
            int nonAccIndex = 0;
            // Used both as the column for the no-results message and as the first data row in the
            // column sums, which is row 2.
            int startCol = 2;
            int costPercRow;
            int startTotCol = 0;
            int endTotCol = 0;
            string totCell = "";
            string totConfCell = "";
            // The three formula strings each start with "=(" and collect cell names, each followed
            // by '+'. The trailing '+' is replaced by ')' before a formula is written.
            string totAccCell = "=(";
            string totNonAccCell = "=(";
            string totCostCell = "=(";
            ConfStruct nextConf = new ConfStruct();
            string sql = "";
            int todayRowCount = 0;
            int countFunctionProducts = 0;
            //Print the column HEADINGS for ALL, even if the user has no accom detail selected
            printConfDetailsHeader(isConf, ardNonAccProdIDsArray);
            // After the header, mRow is the first data row. With cost of sale on, the row above it
            // is the factor row the header filled (heading row plus one). Without cost of sale it
            // is the heading row itself, which is then not read.
            costPercRow = mRow - 1;
            //GET LISTING OF ENABLED CONF PRODUCTS

            foreach (SdhProduct curProduct in GarletorCache.Products)
            {
                if (curProduct.IsActive && (GarletorCache.IsConference(curProduct.ProductID)))
                {
                    cntVenues++;
                }
            }

            try
            {
                //GET DATA
                if (isConf)
                {
                    // Conference mode selects rows with these properties: active, at the active
                    // venue, flagged as a conference, Conf_ReservationID set, not Unavailable,
                    // arriving in range, and Conf_ReservationID found on at least one
                    // non-cancelled invoice. Column 4 adds adults and the three child counts to
                    // give pax. Column 10 is Account_ContactID. The column order must match the
                    // dr[...] indexes read below.
                    sql = "SELECT SdReservations.ReservationID, SdReservations.DateArrival, SdReservations.DateDepart, SdReservations.GroupName," +
                        "SdReservations.Adults + SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3, " +
                        "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " +
                        GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdReservations.Other_AccountID) AS BookedBy, " +
                        "(SELECT SdlRateNames.Name FROM SdlRateNames (NOLOCK) WHERE SdlRateNames.RateNameID= SdReservations.RateNameID ) AS RateName, " +
                        "(SELECT SdlReservationStatuses.Description FROM SdlReservationStatuses (NOLOCK) WHERE SdlReservationStatuses.ReservationStatusID = SdReservations.ReservationStatusID ) AS ReservationStatus, " +
                        "(SELECT SdUsers.Firstname FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdReservations.Responsible_UserID) AS UserName, " +
                        "(SELECT SdlConferenceTypes.Name FROM SdlConferenceTypes (NOLOCK) WHERE SdlConferenceTypes.ConferenceTypeID = SdReservations.ConferenceTypeID) AS ConfType, " +
                        "SdReservations.Account_ContactID " +
                        " FROM SdReservations (NOLOCK) " +
                        " WHERE (SdReservations.DateArrival >= @StartDate AND SdReservations.DateArrival <= @EndDate ) " +
                        " AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() +
                        " AND SdReservations.IsConference = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Conf_ReservationID IS NOT NULL " +
                        " AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() +
                        " AND SdReservations.Conf_ReservationID IN (SELECT SdInvoices.ReservationID FROM SdInvoices WHERE SdInvoices.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + ") " +
                        " ORDER BY SdReservations.DateArrival";
                }
                else
                {
                    // Reservation mode selects the same columns, but only non-conference rows with
                    // no Conf_ReservationID whose own ReservationID is on a non-cancelled invoice.
                    sql = "SELECT SdReservations.ReservationID, SdReservations.DateArrival, SdReservations.DateDepart, SdReservations.GroupName," +
                        "SdReservations.Adults + SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3, " +
                        "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " +
                        GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdReservations.Other_AccountID) AS BookedBy, " +
                        "(SELECT SdlRateNames.Name FROM SdlRateNames (NOLOCK) WHERE SdlRateNames.RateNameID = SdReservations. RateNameID ) AS RateName, " +
                        "(SELECT SdlReservationStatuses.Description FROM SdlReservationStatuses (NOLOCK) WHERE SdlReservationStatuses.ReservationStatusID = SdReservations.ReservationStatusID ) AS ReservationStatus, " +
                        "(SELECT SdUsers.Firstname FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdReservations.Responsible_UserID) AS UserName, " +
                        "(SELECT SdlConferenceTypes.Name FROM SdlConferenceTypes (NOLOCK) WHERE SdlConferenceTypes.ConferenceTypeID = SdReservations.ConferenceTypeID) AS ConfType, " +
                        "SdReservations.Account_ContactID " +
                        " FROM SdReservations (NOLOCK) " +
                        " WHERE (SdReservations.DateArrival >= @StartDate AND SdReservations.DateArrival <= @EndDate ) " +
                        " AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() +
                        " AND SdReservations.IsConference = " + DatabaseHandler.SQLBoolean(false) + " AND SdReservations.Conf_ReservationID IS NULL " +
                        " AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() +
                        " AND SdReservations.ReservationID IN (SELECT SdInvoices.ReservationID FROM SdInvoices (NOLOCK) WHERE SdInvoices.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + ") " +
                        " ORDER BY SdReservations.DateArrival";
                }

                List<DBParam> sqlParams = new List<DBParam>();

                DBParam paramName = new DBParam();

                paramName.Name = "@StartDate";
                paramName.DBType = DbType.DateTime;
                // Only the date part is used, so the range starts at midnight of the start day
                // whatever time was passed in.
                paramName.Value = pStartDate.Date;
                sqlParams.Add(paramName);

                paramName = new DBParam();
                paramName.Name = "@EndDate";
                paramName.DBType = DbType.DateTime;
                // Already moved to 23:59:59 of the end day by the entry point.
                paramName.Value = pEndDate;
                sqlParams.Add(paramName);

                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, sqlParams));

                // Remembers the first data row. If mRow is still equal to it after the loop, the
                // query returned no rows.
                todayRowCount = mRow;
                foreach (DataRow dr in dt.Rows)
                {
                    // Both are per-row accumulators, so they restart for every reservation.
                    nonAccIndex = 0;
                    rowTotals = 0;

                    nextConf.ReservationID = Utils.SQLObjectGetId(dr[0]);
                    nextConf.DateArrival = Utils.SQLObjectGetDateTime(dr[1]);
                    nextConf.DateDepart = Utils.SQLObjectGetDateTime(dr[2]);
                    nextConf.GroupName = Utils.SQLObjectGetString(dr[3]).Trim();
                    nextConf.ConfPax = Utils.SQLGetObjectZeroId(dr[4]);
                    nextConf.BookedBy = Utils.SQLObjectGetString(dr[5]).Trim();
                    //Boooked by contact
                    int iContID = Utils.SQLObjectGetId(dr[10]) == -1 ? 0 : Convert.ToInt32(dr[10]);
                    if (iContID > 0)
                    {
                        mContact = new GarletorContact(Convert.ToInt32(dr[10]));
                        nextConf.BBContact = GarletorCache.DisplayName(mContact);
                        nextConf.BBWorkTel = mContact.TelNumberWork;
                        nextConf.BBEmail = mContact.EmailAddress;
                    }
                    else
                    {
                        nextConf.BBContact = nextConf.BBWorkTel = nextConf.BBEmail = "";
                    }
                    nextConf.RateName = Utils.SQLObjectGetString(dr[6]).Trim();
                    nextConf.ConfStatus = Utils.SQLObjectGetString(dr[7]).Trim();
                    nextConf.UserName = Utils.SQLObjectGetString(dr[8]).Trim();
                    nextConf.ConfType = "";
                    nextConf.NoAccRooms = 0;
                    if (isConf)
                    {
                        // An empty conference type is shown as "None".
                        nextConf.ConfType = Utils.SQLObjectGetString(dr[9]) == "" ? "None" : Utils.SQLObjectGetString(dr[9]).Trim();
                        // Rooms are counted only in conference mode. In reservation mode
                        // NoAccRooms stays 0.
                        nextConf.NoAccRooms = getNoAccRooms(nextConf.ReservationID);
                    }
                    // Total of accommodation-type transactions. In conference mode it is summed
                    // over every reservation linked by Conf_ReservationID; in reservation mode
                    // over this reservation only.
                    nextConf.AccValue = getAccValue(isConf, nextConf.ReservationID, false);
                    if (isConf)
                    {
                        // The same query restricted to the conference-venue product type.
                        nextConf.ConfValue = getAccValue(isConf, nextConf.ReservationID, true);
                    }
                    else
                    {
                        nextConf.ConfValue = 0;
                    }
                    nextConf.LevyValue = getLevyValue(isConf, nextConf.ReservationID);

                    // The column order written here must match the headings from
                    // printConfDetailsHeader, including the Conference Type column that exists
                    // only in conference mode.
                    mCol = 1;
                    mExcelView.setCellValue(mRow, mCol++, nextConf.DateArrival.ToString());
                    mExcelView.setCellValue(mRow, mCol++, nextConf.DateDepart.ToString());
                    mExcelView.setCellValue(mRow, mCol++, nextConf.ReservationID);
                    mExcelView.setCellValue(mRow, mCol++, nextConf.GroupName);
                    // A blank booked-by account name is shown as "<Guest>".
                    mExcelView.setCellValue(mRow, mCol++, (String.IsNullOrEmpty(nextConf.BookedBy) ? "<Guest>" : nextConf.BookedBy));
                    mExcelView.setCellValue(mRow, mCol++, nextConf.BBContact);
                    mExcelView.setCellValue(mRow, mCol++, nextConf.BBWorkTel);
                    mExcelView.setCellValue(mRow, mCol++, nextConf.BBEmail);
                    if (isConf)
                    {
                        mExcelView.setCellValue(mRow, mCol++, nextConf.ConfType);
                    }

                    mExcelView.setCellValue(mRow, mCol++, nextConf.ConfStatus);
                    mExcelView.setCellValue(mRow, mCol++, nextConf.UserName);

                    // First product count column. It is also used after the loop to place the
                    // Totals label and to start the summed range.
                    startTotCol = mCol;
                    if (ardAccConfProdDetails != null)
                    {
                        // Walks the cached products in the same order and with the same filters as
                        // the header, so each count lands under its product's heading. For
                        // example, two pairs with product 7 and this row's ReservationID give 2 in
                        // product 7's column.
                        foreach (SdhProduct curProduct in GarletorCache.Products)
                        {
                            if (isConf)
                            {
                                if (curProduct.IsActive && (GarletorCache.IsConference(curProduct.ProductID)))
                                {
                                    countFunctionProducts = 0;
                                    for (int i = 0; i < ardAccConfProdDetails.Count; i++)
                                    {
                                        nextElement = ardAccConfProdDetails[i];
                                        if (nextElement.mProductID == curProduct.ProductID && nextElement.mFunctionID == nextConf.ReservationID)
                                        {
                                            countFunctionProducts++;
                                        }
                                    }
                                    // One cell is written for each qualifying product even when
                                    // the count is 0, which keeps the columns aligned with the
                                    // headings.
                                    mExcelView.setCellValue(mRow, mCol++, countFunctionProducts);
                                }
                            }
                            else
                            {
                                if (curProduct.IsActive && (GarletorCache.IsAccommodation(curProduct.ProductID)))
                                {
                                    countFunctionProducts = 0;
                                    for (int i = 0; i < ardAccConfProdDetails.Count; i++)
                                    {
                                        nextElement = ardAccConfProdDetails[i];
                                        if (nextElement.mProductID == curProduct.ProductID && nextElement.mFunctionID == nextConf.ReservationID)
                                        {
                                            countFunctionProducts++;
                                        }
                                    }
                                    mExcelView.setCellValue(mRow, mCol++, countFunctionProducts);
                                }
                            }
                        }
                    }
                    // The last product count column. It equals startTotCol - 1 when no product
                    // qualifies.
                    endTotCol = mCol - 1;
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Center);
                    mExcelView.setCellValue(mRow, mCol++, nextConf.ConfPax);
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Center);
                    // Days is the difference of the date parts, so arriving late on one day and
                    // leaving early two days later counts as 2.
                    mExcelView.setCellValue(mRow, mCol++, (nextConf.DateDepart.Date - nextConf.DateArrival.Date).Days);
                    if (isConf)
                    {
                        mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Center);
                        mExcelView.setCellValue(mRow, mCol++, nextConf.NoAccRooms);
                    }

                    // Reset per row. It collects the cells the Totals cell adds up: Conf
                    // (conference mode only), Levy, Acc and each product amount, but never a cost
                    // cell.
                    totNonAccCell = "=(";
                    if (isConf)
                    {
                        // The cell name is taken before the write because mCol++ moves past it.
                        totConfCell = mExcelView.getCellName(mRow, mCol) + "+";
                        totNonAccCell += totConfCell;

                        mExcelView.setCellValue(mRow, mCol++, nextConf.ConfValue);
                    }
                    // totCell holds the Levy cell name and is reused below as the first term of
                    // the cost total.
                    totCell = mExcelView.getCellName(mRow, mCol) + "+";
                    totNonAccCell += totCell;
                    mExcelView.setCellValue(mRow, mCol++, nextConf.LevyValue);
                    // mCol already points at the Acc cell here, so this adds the Acc cell's name.
                    totNonAccCell += mExcelView.getCellName(mRow, mCol) + "+";
                    mExcelView.setCellValue(mRow, mCol++, nextConf.AccValue);
                    if (mIncludeCostOfSale)
                    {
                        // The cost total starts from totCell and the Acc cost cell. The Acc cost
                        // formula multiplies this column's value in costPercRow by the cell three
                        // columns to the left.
                        totCostCell = "=(";
                        totCostCell += totCell;
                        totAccCell = mExcelView.getCellName(mRow, mCol);
                        // The formula is placed in the current column, which then advances so the
                        // product amounts follow it.
                        mExcelView.setCellFormula(mRow, mCol, costPercRow, mCol, "*", mRow, (mCol - 3));
                        mCol++;
                        totCostCell += totAccCell + "+";
                    }

                    roomTotals += nextConf.NoAccRooms;
                    accTotals += nextConf.AccValue;
                    levyTotals += nextConf.LevyValue;
                    rowTotals += nextConf.AccValue + nextConf.LevyValue;

                    if (ardNonAccProdIDsArray != null)
                    {
                        if (ardNonAccProdIDsArray.Length > 0)
                        {
                            // One query per product. The amounts come back in the order of
                            // ardNonAccProdIDsArray, so the j-th amount goes in the j-th product
                            // column.
                            decimal[] ardAmounts = getAmounts(nextConf.ReservationID.ToString(), ardNonAccProdIDsArray);
                            for (int j = 0; j < ardAmounts.Length; j++)
                            {
                                decimal amount = ardAmounts[j];
                                //Amount CELL
                                totNonAccCell += mExcelView.getCellName(mRow, mCol) + "+";
                                mExcelView.setCellValue(mRow, mCol++, amount);
                                // add to the row total
                                rowTotals += amount;
                                // and add to the sub TOTAL array
                                ardSubTotals1[nonAccIndex++] += amount;

                                if (mIncludeCostOfSale)
                                {
                                    //COST CELL
                                    totAccCell = mExcelView.getCellName(mRow, mCol);
                                    // C# evaluates arguments left to right. The formula goes into
                                    // the cost column (the current mCol) and reads that column's
                                    // factor in costPercRow; --mCol then points at the amount just
                                    // written. The two increments after it leave mCol past the
                                    // cost column. A factor of 0.25 and an amount of 1000 give
                                    // 250.
                                    mExcelView.setCellFormula(mRow, mCol, costPercRow, mCol, "*", mRow, (--mCol));
                                    mCol++;
                                    mCol++;
                                    totCostCell += totAccCell + "+";
                                }
                            }
                        }
                    }
                    //Replace the last + with )
                    totNonAccCell = totNonAccCell.Remove(totNonAccCell.Length - 1, 1);
                    // Levy and Acc are always added, so the string always has terms. For example
                    // "=(L5+M5+N5+" becomes "=(L5+M5+N5)".
                    totNonAccCell += ")";
                    // Totals column: revenue cells of this row only, with cost cells excluded.
                    mExcelView.setCellFormula1(mRow, mCol++, totNonAccCell);

                    if (mIncludeCostOfSale)
                    {
                        //Replace the last + with )
                        totCostCell = totCostCell.Remove(totCostCell.Length - 1, 1);
                        totCostCell += ")";
                        // Total Cost column. Totals and Total Cost now sit two and one columns to
                        // the left of mCol, which the next two formulas rely on.
                        mExcelView.setCellFormula1(mRow, mCol++, totCostCell);
                        //Nett profit
                        mExcelView.setCellFormula(mRow, mCol, mRow, (mCol - 2), "-", mRow, mCol - 1);
                        mCol++;
                        //Profit %
                        mExcelView.setCellFormulaR1C1(mRow, mCol, "=IF(" + mExcelView.getCellName(mRow, mCol - 3) + "<=0,0,(" + mExcelView.getCellName(mRow, mCol - 1) + "/" + mExcelView.getCellName(mRow, mCol - 3) + " * 100))");
                        mCol++;
                    }

                    // Moves to the next row. It also moves the totals and occupancy rows below the
                    // last data row.
                    mRow++;
                }

                //Display results or no results found
                if (todayRowCount == mRow)
                {
                    // The message goes in column 2 of the first data row, under the Departure
                    // heading.
                    mCol = startCol;
                    mExcelView.setCellValue(mRow, mCol++, "No results were found!");
                }
                else
                {
                    mCol = 1;
                    mExcelView.setRowFontBold(mRow);
                    // The "Totals" label goes in the column just before the first product count
                    // column, which is the Co-ordinator or Employee column.
                    mExcelView.setCellValue(mRow, (startTotCol - 1), "Totals");
                    // Each product count column, plus the Pax and Days columns (endTotCol + 1 and
                    // + 2), gets a sum from row 2 (startCol) down to the last data row.
                    for (int i = startTotCol; i <= (endTotCol + 2); i++)
                    {
                        mExcelView.setCellSumFormula(mRow, i, startCol, i, mRow - 1, i, 0);
                    }

                    mRow++;
                    mCol = 1;
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setCellValue(mRow, mCol++, "Occupancy Days");
                    mExcelView.setCellFormat(mRow, 2, "0.00");
                    // Counts the days in the range including both ends. The same start and end day
                    // gives 1; a start and end six days apart give 7.
                    mExcelView.setCellValue(mRow, 2, ((mEndDate.Date - mStartDate.Date).Days) + 1);

                    mCol = startTotCol;
                    // The note is attached to the label column left of the first count column.
                    mExcelView.addComments(mRow, mCol - 1, "Calculation: Totals/OccupancyDays*100");
                    // Each product count column shows its total bookings divided by Occupancy
                    // Days, times 100. For example, 3 bookings over 10 days give 30.
                    for (int i = startTotCol; i <= endTotCol; i++)
                    {
                        mExcelView.setCellFormat(mRow, i, "0.00");
                        mExcelView.setCellFormulaR1C1(mRow, i, "=(" + mExcelView.getCellName(mRow - 1, i) + "/" + mExcelView.getCellName(mRow, 2) + " * 100)");
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the original message and keeps the caught exception as
                // InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the distinct product ids charged on non-cancelled invoices of reservations that
        /// arrive in range, are active and are not Unavailable. Only positive, uncancelled
        /// transactions at the active venue count, and accommodation and conference-venue product
        /// types are excluded. Conference mode takes invoices of reservations that have a
        /// Conf_ReservationID; reservation mode takes those without one. The resulting array fixes
        /// the product amount columns.
        /// </summary>
        private int[] getDistinctNonAccConfProdIDs(Boolean isConf, DateTime pStartDate, DateTime pEndDate, Boolean pIsActive)
        {
            List<int> listIDs = new List<int>();
            string sql = "";
            if (isConf)
            {
                sql = "SELECT DISTINCT SdTransactions.ProductID FROM SdTransactions (NOLOCK) " +
                    "INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
                    "INNER JOIN SdInvoices (NOLOCK) ON SdInvoices.InvoiceID               = SxInvoiceTransaction.InvoiceID " +
                    "WHERE  SdInvoices.IsCancelled =  " + DatabaseHandler.SQLBoolean(false) + " AND SdInvoices.ReservationID " +
                    "IN ( SELECT SdReservations.ReservationID " +
                    "FROM SdReservations (NOLOCK)  WHERE (SdReservations.DateArrival >= @StartDate AND SdReservations.DateArrival <= @EndDate )  " +
                    "AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Conf_ReservationID IS NOT NULL  " +
                    "AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() + " ) " +
                    "AND SdTransactions.Cancel_TransactionID IS NULL " +
                    "AND SdTransactions.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() +
                    " AND SdTransactions.Amount > 0 " +
                    "AND SdTransactions.ProductID NOT IN (SELECT ProductID FROM SdlProducts (NOLOCK) INNER JOIN SdlProductTypes (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID WHERE  (SdlProductTypes.ProductTypeType = " + ((int)ProductTypeTypes.Accommodation).ToString() + ") OR (SdlProductTypes.ProductTypeType = " + ((int)ProductTypeTypes.ConferenceVenue).ToString() + "))";
            }
            else
            {
                sql = "SELECT DISTINCT SdTransactions.ProductID FROM SdTransactions (NOLOCK) " +
                    "INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
                    "INNER JOIN SdInvoices           (NOLOCK) ON SdInvoices.InvoiceID               = SxInvoiceTransaction.InvoiceID " +
                    "WHERE  SdInvoices.IsCancelled =  " + DatabaseHandler.SQLBoolean(false) + " AND SdInvoices.ReservationID " +
                    "IN ( SELECT SdReservations.ReservationID " +
                    "FROM SdReservations (NOLOCK)  WHERE (SdReservations.DateArrival >= @StartDate AND SdReservations.DateArrival <= @EndDate )  " +
                    "AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Conf_ReservationID IS NULL  " +
                    "AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() + " ) " +
                    "AND SdTransactions.Cancel_TransactionID IS NULL " +
                    "AND SdTransactions.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() +
                    " AND SdTransactions.Amount > 0 " +
                    "AND SdTransactions.ProductID NOT IN (SELECT ProductID FROM SdlProducts (NOLOCK) INNER JOIN SdlProductTypes (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID WHERE  (SdlProductTypes.ProductTypeType = " + ((int)ProductTypeTypes.Accommodation).ToString() + ") OR (SdlProductTypes.ProductTypeType = " + ((int)ProductTypeTypes.ConferenceVenue).ToString() + "))";
            }

            try
            {
                List<DBParam> sqlParams = new List<DBParam>();

                DBParam paramName = new DBParam();
                paramName.Name = "@StartDate";
                paramName.DBType = DbType.DateTime;
                paramName.Value = pStartDate;
                sqlParams.Add(paramName);

                paramName = new DBParam();
                paramName.Name = "@EndDate";
                paramName.DBType = DbType.DateTime;
                paramName.Value = pEndDate;
                sqlParams.Add(paramName);
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, sqlParams));
                // A null or empty table leaves the list empty. The caller then gets a zero-length
                // array, and neither the header nor the rows get product amount columns.
                if ((dt != null) && (dt.Rows.Count > 0))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        listIDs.Add(Utils.SQLObjectGetId(dr[0]));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return listIDs.ToArray();
        }

        /// <summary>
        /// Builds the key and product pairs behind the product count columns. In conference mode it
        /// takes non-conference reservations that belong to a conference, keyed by their
        /// Conf_ReservationID. In reservation mode it takes standalone non-conference reservations,
        /// keyed by their own ReservationID. Both modes require the reservation to be active, at
        /// the venue, arriving in range, not Unavailable, and to have a product found in
        /// SdlProducts.
        /// </summary>
        private List<FunctionIDProductID> getAccConfProdDetails(Boolean isConf, DateTime pStartDate, DateTime pEndDate)
        {
            List<FunctionIDProductID> retListIDs = new List<FunctionIDProductID>();
            // FunctionIDProductID is a struct, so Add stores a copy, and reusing this variable for
            // later rows does not change pairs already in the list.
            FunctionIDProductID nextElement = new FunctionIDProductID();
            string sql = "";
            try
            {
                if (isConf)
                {
                    sql = "SELECT SdReservations.Conf_ReservationID, SdReservations.ProductID " +
                        " FROM SdReservations (NOLOCK) " +
                        " INNER JOIN SdlProducts (NOLOCK) ON SdlProducts.ProductID =  SdReservations.ProductID " +
                        " WHERE (SdReservations.DateArrival >= @StartDate AND SdReservations.DateArrival <= @EndDate ) " +
                        " AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.VenueID= " + GarletorCache.ActiveVenue.VenueID.ToString() +
                        " AND SdReservations.IsConference = " + DatabaseHandler.SQLBoolean(false) + " AND SdReservations.Conf_ReservationID IS NOT NULL " +
                        " AND SdReservations.ProductID IS NOT NULL " +
                        " AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() +
                        " ORDER BY SdReservations.DateArrival";
                }
                else
                {
                    sql = "SELECT SdReservations.ReservationID, SdReservations.ProductID " +
                        " FROM SdReservations (NOLOCK) " +
                        " INNER JOIN SdlProducts (NOLOCK) ON SdlProducts.ProductID =  SdReservations.ProductID " +
                        " WHERE (SdReservations.DateArrival >= @StartDate AND SdReservations.DateArrival <= @EndDate ) " +
                        " AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() +
                        " AND SdReservations.IsConference = " + DatabaseHandler.SQLBoolean(false) + " AND SdReservations.Conf_ReservationID IS NULL " +
                        " AND SdReservations.ProductID IS NOT NULL " +
                        " AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() +
                        " ORDER BY SdReservations.DateArrival";
                }

                List<DBParam> sqlParams = new List<DBParam>();

                DBParam paramName = new DBParam();
                paramName.Name = "@StartDate";
                paramName.DBType = DbType.DateTime;
                paramName.Value = pStartDate.Date;
                sqlParams.Add(paramName);

                paramName = new DBParam();
                paramName.Name = "@EndDate";
                paramName.DBType = DbType.DateTime;
                paramName.Value = pEndDate;
                sqlParams.Add(paramName);

                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, sqlParams));

                foreach (DataRow dr in dt.Rows)
                {
                    // Column 0 is the key described above, and it depends on the mode. Duplicate
                    // pairs are kept because each one counts as a booking.
                    nextElement.mFunctionID = Utils.SQLObjectGetId(dr[0]);
                    nextElement.mProductID = Utils.SQLObjectGetId(dr[1]);
                    retListIDs.Add(nextElement);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return retListIDs;
        }

        /// <summary>
        /// Writes the heading row and sets the width, font size, number format, alignment and fill
        /// of each column. The column sequence must mirror what printConfDetails writes per row.
        /// With cost of sale on, each money column may get a Cost column, and each product's factor
        /// (CostPerc / 100) is written one row below its Cost heading; printConfDetails reads that
        /// row as costPercRow. It leaves mRow on the first data row: two rows below the headings
        /// with cost of sale, one row without.
        /// </summary>
        private void printConfDetailsHeader(Boolean isConf, int[] pNonAccProductIDsArray)
        {
            // Light yellow marks cost-related columns and light cyan marks revenue columns.
            Color Nominal = Color.LightYellow, Calculated = Color.LightCyan;

            mCol = 1;
            mExcelView.setPageOrientation(true);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowHeight(mRow, 30);

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 15);
            // The arrival and departure columns use a day/month/year format.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrival");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Departure");

            mExcelView.setColFontSize(mCol, 8);
            // The "@" text format keeps values such as folio numbers and telephone numbers as
            // text.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 25);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            if (isConf)
            {
                mExcelView.setCellValue(mRow, mCol++, "Function Name");
            }
            else
            {
                mExcelView.setCellValue(mRow, mCol++, "Group Name");
            }

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 25);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Booked By");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "BB Contact");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "BB Work Tel");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 25);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "BB Email");

            if (isConf)
            {
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 25);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Conference Type");
            }
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Status");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            if (isConf)
            {
                mExcelView.setCellValue(mRow, mCol++, "Co-ordinator");
            }
            else
            {
                mExcelView.setCellValue(mRow, mCol++, "Employee");
            }

            // Uses the same filters as the data loop: active conference products in conference
            // mode, active accommodation products in reservation mode. Each gets one narrow count
            // column.
            foreach (SdhProduct curProduct in GarletorCache.Products)
            {
                if (curProduct.IsActive)
                {
                    if (isConf)
                    {
                        if (GarletorCache.IsConference(curProduct.ProductID))
                        {
                            mExcelView.setColFontSize(mCol, 8);
                            mExcelView.setColFormat(mCol, "0");
                            mExcelView.setColWidth(mCol, 7);
                            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                            mExcelView.setCellValue(mRow, mCol++, curProduct.Name);
                        }
                    }
                    else
                    {
                        if (GarletorCache.IsAccommodation(curProduct.ProductID))
                        {
                            mExcelView.setColFontSize(mCol, 8);
                            mExcelView.setColFormat(mCol, "0");
                            mExcelView.setColWidth(mCol, 7);
                            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                            mExcelView.setCellValue(mRow, mCol++, curProduct.Name);
                        }
                    }
                }
            }

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol++, "Pax");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol++, "Days");
            if (isConf)
            {
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColWidth(mCol, 7);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, mCol++, "Rooms");

                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColColor(mCol, Calculated);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Conf");
            }
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColColor(mCol, Calculated);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Levy");

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColColor(mCol, Calculated);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Acc");
            if (mIncludeCostOfSale)
            {
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColColor(mCol, Nominal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Cost");
            }

            // The outer loop over the ids keeps the product columns in array order, which matches
            // getAmounts. A column is added only for an id found in GarletorCache.Products, so
            // every id needs exactly one matching cached product for the headings and data columns
            // to line up.
            foreach (int pNonAccProductID in pNonAccProductIDsArray)
            {
                foreach (SdhProduct curProduct in GarletorCache.Products)
                {
                    if (curProduct.ProductID == pNonAccProductID)
                    {
                        mExcelView.setColFontSize(mCol, 8);
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setColWidth(mCol, 12);
                        mExcelView.setColColor(mCol, Calculated);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mRow, mCol++, curProduct.Name);

                        if (mIncludeCostOfSale)
                        {
                            // Steps down one row to store the factor under the Cost heading, then
                            // back up to write the heading itself.
                            mRow++;
                            mExcelView.setCellValue(mRow, mCol, curProduct.CostPerc / 100);
                            mRow--;
                            mExcelView.setColFontSize(mCol, 8);
                            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                            mExcelView.setColWidth(mCol, 12);
                            mExcelView.setColColor(mCol, Nominal);
                            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                            mExcelView.setCellValue(mRow, mCol++, "Cost");
                        }
                    }
                }
            }

            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColColor(mCol, Calculated);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Totals");

            if (mIncludeCostOfSale)
            {
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColColor(mCol, Nominal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Total Cost");

                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColColor(mCol, Color.LightSkyBlue);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Nett Profit");

                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColColor(mCol, Color.LightSeaGreen);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Profit %");
                // Steps past the factor row. The mRow++ after this block then moves on to the
                // first data row.
                mRow++;
            }
            mRow++;
        }

        /// <summary>
        /// Counts active reservations at the venue with this Conf_ReservationID whose product type
        /// is Accommodation. Because the WHERE clause tests ProductTypeType, reservations with no
        /// matching product type are not counted despite the outer joins.
        /// </summary>
        private int getNoAccRooms(int pConfResID)
        {
            int retVal = 0;
            string sql = " SELECT COUNT(*) " +
                        " FROM SdReservations (NOLOCK) " +
                        " LEFT OUTER JOIN SdlProducts (NOLOCK) ON SdlProducts.ProductID = SdReservations.ProductID " +
                        " LEFT OUTER JOIN SdlProductTypes (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID " +
                        "WHERE  SdReservations.Conf_ReservationID = " + pConfResID.ToString() + " AND SdReservations.IsActive=" + DatabaseHandler.SQLBoolean(true) +
                        " AND SdlProductTypes.ProductTypeType = " + ((int)ProductTypeTypes.Accommodation).ToString() +
                        " AND SdReservations.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString();
            try
            {
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sql));

                foreach (DataRow dr in dt.Rows)
                {
                    // COUNT(*) returns a single row. If SQLObjectGetId gives -1 for it, the result
                    // becomes 0.
                    retVal = (Utils.SQLObjectGetId(dr[0]) == -1 ? 0 : Convert.ToInt32(dr[0]));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return retVal;
        }

        /// <summary>
        /// Sums the amounts of uncancelled, untransferred transactions at the active venue that
        /// meet these conditions: product type ConferenceVenue when pConfVenue is true and
        /// Accommodation otherwise, product id above 1, and reservation status not Unavailable.
        /// Unlike getAmounts, this sum does not go through invoices.
        /// </summary>
        private decimal getAccValue(Boolean isConf, int pConfResID, Boolean pConfVenue)
        {
            decimal retValue = 0;
            string sql = "";
            //GET ACCOMMODATION SUB TOTAL FOR THIS CONFERENCE
            sql = "SELECT SUM(Amount) FROM SdTransactions (NOLOCK) " +
                    " INNER JOIN SdReservations (NOLOCK) ON SdTransactions.ReservationID = SdReservations.ReservationID " +
                    " AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatusEnum.Unavailable).ToString() +
                    " INNER JOIN SdlProducts (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID " +
                    " INNER JOIN SdlProductTypes (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID AND SdlProductTypes.ProductTypeType = " +
                    (pConfVenue ? (int)ProductTypeTypes.ConferenceVenue : (int)ProductTypeTypes.Accommodation).ToString() +
                    " AND SdTransactions.ReservationID IS NOT NULL AND SdTransactions.ProductID IS NOT NULL AND SdTransactions.ProductID>1 " +
                    " AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.IsTransferred=" + DatabaseHandler.SQLBoolean(false) +
                    " AND SdTransactions.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString();
            // Conference mode includes every reservation linked to the conference through
            // Conf_ReservationID. Reservation mode includes only the reservation itself.
            if (isConf)
            {
                sql += " AND SdReservations.Conf_ReservationID = " + pConfResID.ToString();
            }
            else
            {
                sql += " AND SdReservations.ReservationID = " + pConfResID.ToString();
            }

            try
            {
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sql));

                foreach (DataRow dr in dt.Rows)
                {
                    // The aggregate returns one row, so the loop adds a single value to 0.
                    retValue = retValue + Utils.SQLObjectGetDecimal(dr[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return retValue;
        }

        /// <summary>
        /// Sums transactions that carry a LevyID, are not cancelled or transferred, and are at the
        /// active venue. It uses no product-type filter, and it links reservations the same way as
        /// getAccValue.
        /// </summary>
        private decimal getLevyValue(Boolean isConf, int pConfResID)
        {
            decimal retValue = 0;
            string sql = "";

            //LEVY TRANSACTIONS
            sql = " SELECT SUM(Amount) FROM SdTransactions (NOLOCK) " +
                " INNER JOIN SdReservations (NOLOCK) ON SdTransactions.ReservationID =SdReservations.ReservationID " +
                " AND SdTransactions.ReservationID IS NOT NULL AND SdTransactions.LevyID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL " +
                " AND SdTransactions.IsTransferred=" + DatabaseHandler.SQLBoolean(false) + " AND SdTransactions.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString();
            if (isConf)
            {
                sql += " AND SdReservations.Conf_ReservationID = " + pConfResID.ToString();
            }
            else
            {
                sql += " AND SdReservations.ReservationID = " + pConfResID.ToString();
            }

            try
            {
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sql));

                foreach (DataRow dr in dt.Rows)
                {
                    retValue = retValue + Utils.SQLObjectGetDecimal(dr[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return retValue;
        }

        /// <summary>
        /// For each product id, sums the uncancelled transaction amounts at the venue on
        /// non-cancelled invoices whose ReservationID is pConf_ResID. The result has the same
        /// length and order as the ids, and a product with nothing charged gets 0.
        /// </summary>
        private decimal[] getAmounts(string pConf_ResID, int[] pNonAccProductIDsArray)
        {
            decimal[] retValue = new decimal[pNonAccProductIDsArray.Length];
            decimal amount = 0;
            int cnt = 0;
            try
            {
                foreach (int pProductID in pNonAccProductIDsArray)
                {
                    amount = 0;

                    DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(
                        "SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) " +
                        "INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
                        "INNER JOIN SdInvoices (NOLOCK) ON SdInvoices.InvoiceID = SxInvoiceTransaction.InvoiceID " +
                        "WHERE SdTransactions.ProductID = " + pProductID.ToString() + " " +
                        "AND SdInvoices.IsCancelled =  " + DatabaseHandler.SQLBoolean(false) + " AND SdInvoices.ReservationID = " + pConf_ResID.ToString() +
                        " AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString()));
                    // SUM over no matching rows returns one row holding DBNull, which is not null,
                    // so this test passes. Convert.ToDecimal then throws on DBNull, and the empty
                    // catch leaves amount at 0.
                    if (dt.Rows[0].ItemArray[0] != null)
                    {
                        try
                        {
                            amount = Convert.ToDecimal(dt.Rows[0].ItemArray[0]);
                        }
                        catch { }
                    }
                    // cnt follows the position in the id array, so each amount stays paired with
                    // its product column.
                    retValue[cnt++] = amount;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return retValue;
        }

        #endregion Private Methods
    }
}
