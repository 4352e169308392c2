/*
 * Builds a spreadsheet of revenue per reservation folio for a date range at the active venue, then
 * converts it to a Report. SalesRevResReport stores the range and the conference flag in fields,
 * creates the sheet and runs SalesRevenue24H. SalesRevenue24H gets folio IDs from
 * getFoliosFromRes, then asks selectDistinctIDs for the non-accommodation products and the expense
 * types charged to those folios, and gives each its own column. For each folio it reads the
 * details, accommodation, levy and per-product and per-expense sums (from getAmount) into an
 * in-memory DataSet, then writes them under a header row and adds a bold grand-total row. The
 * shared fields mRow, mCol, mDataRow and mNonAccomProductArraySize carry state between these
 * methods, so selectDistinctIDs for ProductID must run before the product array is rebuilt from
 * that count.
 */
using ClosedXML;
using DatabaseHandlers;
using SBase;
using TorteBex.ReportConverter;
using GarletorUtils;
using Enums = GarletorUtils.Enums;
using SdlProductTypeType = GarletorUtils.Enums.ProductTypeTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace TorteBex.Conference
{
    /// <summary>
    /// Keeps all state for one report run in instance fields; each call to SalesRevResReport
    /// replaces the sheet and resets the cursor.
    /// </summary>
    public class SalesRevRes
    {
        /// <summary>
        /// The sheet being built; it is created fresh for each report and handed to the converter
        /// once filled.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// A 1-based cursor for sheet writes; mCol is also reused as a 0-based index into mDataRow
        /// while one data row is filled.
        /// </summary>
        private int mRow, mCol;
        //for the user inputs
        private DateTime mStartDate, mEndDate;
        /// <summary>
        /// When true, getFoliosFromRes also selects reservations with a Conference product type,
        /// besides the 24-hour residential ones.
        /// </summary>
        private bool mIncludeConference;

        //Used to collect column info.
        private int mNonAccomProductArraySize;
        /// <summary>
        /// Holds finished rows in one table whose column count equals mDataRow's length, so
        /// Rows.Add gets a value for every column.
        /// </summary>
        private DataSet mDataSet;
        /// <summary>
        /// A buffer reused for every output row: 19 fixed values, then the product sums plus Total
        /// Charges, then the expense sums plus Total Expenses.
        /// </summary>
        private Object[] mDataRow;

        /// <summary>
        /// This report generates sales revenue figures per group, conferencing & residential
        /// </summary>
        /// <param name="pStartDate"></param>
        /// <param name="pEndDate"></param>
        /// <param name="pInclConf"></param>
        /// <returns></returns>
        public Report SalesRevResReport(DateTime pStartDate, DateTime pEndDate, bool pInclConf)
        {
            // The start keeps its time of day here, but getFoliosFromRes uses only its date part.
            this.mStartDate = pStartDate;
            // Moves the end to the last second of its day, so an end of day 5 at 09:00 becomes day
            // 5 at 23:59:59 and arrivals at any time on that day are included.
            this.mEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);
            this.mIncludeConference = pInclConf;
            // The notes go to the converter together with the sheet.
            List<String> notes = new List<string>();
            String sheetName = "Sales Revenue - RES";
            notes.Add("This report generates a list of the sales revenue generated for a user defined period.");

            // The view is created with the same name that is later passed to the converter as
            // sheetName.
            mExcelView = new ClosedXML("Sales Revenue - RES");
            // SalesRevenue24H increments mRow before writing the header, so row 1 stays empty and
            // the header lands on row 2.
            mRow = mCol = 1;


            // Fills mExcelView in place; nothing is returned.
            this.SalesRevenue24H();
            // The converter receives the caller's original dates, not the extended end held in
            // mEndDate.
            return Converter.ConvertFromExcel(mExcelView, sheetName, notes, pStartDate, pEndDate);
        }

        /// <summary>
        /// This report is called when a request 24 hours, conferences is to be looked at
        /// </summary>
        private void SalesRevenue24H()
        {
            String[] foliosArray = null;

            //To find 24h type reservations we just need to look at 24H products.
            int i = 0;

            // Reset before selectDistinctIDs, which sets it only when the ProductID query returns
            // rows; if none come back it stays 0 and no product columns are made.
            mNonAccomProductArraySize = 0;
            // The result is built from a list, so it is never null; it may be empty, and it holds
            // reservation IDs as strings for use in SQL text.
            foliosArray = getFoliosFromRes(mStartDate, mEndDate, true);

            // An empty array still passes here; selectDistinctIDs then runs no query and returns
            // empty arrays.
            if (foliosArray != null)
            {
                int[] nonAccomProductArray = null;
                int[] expenseArray = null;
                int[] productArray = null;

                // Gets the distinct product IDs above 0 on uncancelled transactions of these
                // folios, with accommodation products already left out, and sets
                // mNonAccomProductArraySize to their count.
                productArray = selectDistinctIDs("SdTransactions", "ProductID", foliosArray);

                // Copies the positive IDs into an array sized by that count, with i as the write
                // index starting at 0; every returned ID is already above 0, so the copy holds the
                // same IDs.
                if (mNonAccomProductArraySize > 0)
                {
                    nonAccomProductArray = new int[mNonAccomProductArraySize];
                    for (int j = 0; j < productArray.Length; j++)
                    {
                        if (productArray[j] > 0)
                        {
                            nonAccomProductArray[i] = productArray[j];
                            i++;
                        }
                    }
                }

                // When the count is 0, nonAccomProductArray is still null here, so productArray
                // becomes null and the report gets no product columns and no Total Charges column.
                productArray = nonAccomProductArray;
                // Expense type IDs get no accommodation filter; each distinct one becomes a
                // column.
                expenseArray = selectDistinctIDs("SdTransactions", "ExpenseTypeID", foliosArray);

                // The width beyond the 19 fixed columns, with one total column per group. For
                // example, 3 products and 2 expense types give (3+1)+(2+1)=7, so each row holds 26
                // values.
                int dataCols = 0;

                if (productArray != null && productArray.Length > 0)
                    dataCols += productArray.Length + 1;

                if (expenseArray != null && expenseArray.Length > 0)
                    dataCols += expenseArray.Length + 1;

                //Header  
                mRow++;

                // These 19 fixed headers must stay in the same order as the values put into
                // mDataRow below and the column formats in setFormatting.
                mExcelView.setCellValue(mRow, mCol++, "Start Date");
                mExcelView.setCellValue(mRow, mCol++, "End Date");
                mExcelView.setCellValue(mRow, mCol++, "Folio");
                mExcelView.setCellValue(mRow, mCol++, "Product");
                mExcelView.setCellValue(mRow, mCol++, "Guest Name");
                mExcelView.setCellValue(mRow, mCol++, "Booked By(BB)");
                mExcelView.setCellValue(mRow, mCol++, "BB Person");
                mExcelView.setCellValue(mRow, mCol++, "BB Tel");
                mExcelView.setCellValue(mRow, mCol++, "BB Email");
                mExcelView.setCellValue(mRow, mCol++, "Rate");
                mExcelView.setCellValue(mRow, mCol++, "Reservation Type");
                mExcelView.setCellValue(mRow, mCol++, "Bus. Source");
                mExcelView.setCellValue(mRow, mCol++, "Res Status");
                mExcelView.setCellValue(mRow, mCol++, "Co-ordinator");
                mExcelView.setCellValue(mRow, mCol++, "Pax");
                mExcelView.setCellValue(mRow, mCol++, "Nights");
                mExcelView.setCellValue(mRow, mCol++, "Rooms");
                mExcelView.setCellValue(mRow, mCol++, "Acc");
                mExcelView.setCellValue(mRow, mCol++, "Levy");

                if (productArray != null)
                {
                    // One column per product, named by SdhProducts, in the same order the products
                    // are later summed per folio.
                    foreach (int productId in productArray) mExcelView.setCellValue(mRow, mCol++, SdhProducts.GetProductName(productId));
                    // The whole Total Charges column is made bold; mCol only moves on after the
                    // bolding so that the bold is applied to this column.
                    mExcelView.setCellValue(mRow, mCol, "Total Charges");
                    mExcelView.setColFontBold(mCol++);
                }
                if (expenseArray != null)
                {
                    // One column per expense type, in the same order the expense sums are written
                    // later.
                    foreach (int expenseTypeId in expenseArray) mExcelView.setCellValue(mRow, mCol++, GarletorCache.GetExpenseTypeName(expenseTypeId));
                    mExcelView.setCellValue(mRow, mCol, "Total Expenses");
                    mExcelView.setColFontBold(mCol++);
                }

                // The header row gets bold size-8 text, then mRow moves to the first data row.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setRowFontSize(mRow, 8);
                mRow++;

                // Resets the column cursor, which mCol++ left past the last header.
                mCol = 1;

                mDataSet = new DataSet();
                mDataSet.Clear();
                mDataSet.Tables.Add("DataTable");
                // The buffer length sets how many DataTable columns are created: 19 fixed values
                // plus the dynamic ones.
                mDataRow = new Object[dataCols + 19];

                // Columns added with no arguments have the default string type, so the table
                // stores every value as text; the grand-total step turns them back into numbers
                // with Convert.ToDecimal.
                for (i = 0; i < mDataRow.Length; i++) mDataSet.Tables["DataTable"].Columns.Add();

                //now looping through all folios found and pushing values into rows
                for (i = 0; i < foliosArray.Length; i++)
                {
                    String sql;
                    // Per-folio figures start at zero for each folio, so charges and expenses
                    // never carry over from the previous one.
                    decimal accomAmount = 0.00m;
                    decimal levyAmount = 0.00m;
                    decimal chargesTotal = 0.00m;
                    decimal expensesTotal = 0.00m;

                    // Rooms counts the active 24-hour residential reservations at this venue whose
                    // group is this folio. AccomAmount sums uncancelled residential-product
                    // transactions on reservations in this folio's group, or on the folio itself
                    // when it has no group; LevyAmount does the same for transactions that carry a
                    // levy.
                    try
                    {
                        // The query returns the folio's row with 18 columns, read by position
                        // below: 0 departure, 1 ID, 2 to 9 looked-up names, status and
                        // coordinator, 10 guests (adults plus three child counts), 11 arrival, 12
                        // Rooms, 13 AccomAmount, 14 LevyAmount, and 15 to 17 the booker's contact
                        // name, phone and email. Reordering the select list means changing those
                        // indexes.
                        DataTable dataTable;
                        //getting all the folios information
                        sql = "SELECT SdReservations.DateDepart," +
                        "SdReservations.ReservationID, " +
                        "(SELECT SdlProducts.Name FROM SdlProducts (NOLOCK) WHERE SdlProducts.ProductID = SdReservations.ProductID) AS ProductName, " +
                        "(SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname + ' ' + " + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".Contactid=SdReservations.ContactID) AS Guest , " +
                        "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdReservations.Other_AccountID) AS BookedBy, " +
                        "(SELECT SdlRateNames.Name FROM SdlRateNames (NOLOCK) WHERE SdlRateNames.RateNameID = SdReservations.RateNameID ) AS RateName, " +
                        "(SELECT SdlReservationTypes.Code FROM SdlReservationTypes (NOLOCK) WHERE SdlReservationTypes.ReservationTypeID = SdReservations.ReservationTypeID ) AS ReservationType, " +
                        "(SELECT SdlReferals.Name FROM SdlReferals (NOLOCK) WHERE SdlReferals.ReferalID = SdReservations.ReferalID ) AS Referal, " +
                        "(SELECT SdlReservationStatuses.Description FROM SdlReservationStatuses (NOLOCK) WHERE SdlReservationStatuses.ReservationStatusID = SdReservations.ReservationStatusID ) AS ReservationStatus," +
                        "(SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = SdReservations.UserID) AS UserName," +
                        "(SdReservations.Adults + " +
                        "SdReservations.Child1 + " +
                        "SdReservations.Child2 + " +
                        "SdReservations.Child3)," +
                        "SdReservations.DateArrival," +
                        "(SELECT COUNT(*) " +
                        "FROM SdReservations (NOLOCK) LEFT OUTER JOIN SdlProducts (NOLOCK) " +
                        "ON SdlProducts.ProductID = SdReservations.ProductID " +
                        "LEFT OUTER JOIN SdlProductTypes (NOLOCK) " +
                        "ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID " +
                        "WHERE SdReservations.Group_ReservationID = " + foliosArray[i] +
                        " AND SdReservations.IsActive=" + DatabaseHandler.SQLBoolean(true) +
                        " AND SdlProductTypes.Is24Hours = " + DatabaseHandler.SQLBoolean(true) +
                        " AND SdlProductTypes.ProductTypeType = " + (ushort)SdlProductTypeType.Residential +
                        " AND SdReservations.VenueID=" + GarletorCache.ActiveVenue.VenueID +
                        " ) AS Rooms , " +
                        "(SELECT SUM(SdTransactions.Amount) " +
                        "FROM SdTransactions (NOLOCK) " +
                        "LEFT OUTER JOIN SdReservations (NOLOCK) " +
                        "ON SdReservations.ReservationID = SdTransactions.ReservationID " +
                        "LEFT OUTER JOIN SdlProducts (NOLOCK) " +
                        "ON SdTransactions.ProductID = SdlProducts.ProductID " +
                        "LEFT OUTER JOIN SdlProductTypes (NOLOCK) " +
                        "ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID " +
                        "WHERE SdlProductTypes.ProductTypeType=" + (ushort)SdlProductTypeType.Residential +
                        " AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID +
                        " AND SdTransactions.ProductID IS NOT NULL " +
                         " AND ( (SdReservations.Group_ReservationID = " + foliosArray[i] + ") " +
                       "OR ((SdTransactions.ReservationID = " + foliosArray[i] + ") " +
                       "AND SdReservations.Group_ReservationID IS NULL)) " +
                        ") AS AccomAmount, " +
                        "(SELECT SUM(SdTransactions.Amount) " +
                        "FROM SdTransactions (NOLOCK) " +
                        "LEFT OUTER JOIN SdReservations (NOLOCK) " +
                        "ON SdReservations.ReservationID = SdTransactions.ReservationID " +
                        " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID +
                         " AND SdTransactions.LevyID IS NOT NULL " +
                            " AND ( (SdReservations.Group_ReservationID = " + foliosArray[i] + ") " +
                        "OR ((SdTransactions.ReservationID = " + foliosArray[i] + ") " +
                        "AND SdReservations.Group_ReservationID IS NULL)) " +
                        ") AS LevyAmount, " +
                        "(SELECT CASE " +
                        "WHEN SdReservations.Account_ContactID IS NOT NULL THEN (SELECT ISNULL(FirstName,'') + ' ' + ISNULL(LastName,'') FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE ContactID = SdReservations.Account_ContactID) " +
                        "WHEN SdReservations.Account_ContactID IS NOT NULL THEN '' " +
                        "END), " +
                        "(SELECT CASE " +
                        "WHEN SdReservations.Account_ContactID IS NOT NULL THEN (SELECT TelNumberWork FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE ContactID = SdReservations.Account_ContactID) " +
                        "WHEN (SdReservations.Account_ContactID IS NULL AND SdReservations.Other_AccountID IS NOT NULL) THEN (SELECT TelNumberWork FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE AccountID = SdReservations.Other_AccountID) " +
                        "WHEN (SdReservations.Account_ContactID IS NULL AND SdReservations.Other_AccountID IS NULL) THEN ''  " +
                        "END), " +
                        "(SELECT CASE " +
                        "WHEN SdReservations.Account_ContactID IS NOT NULL THEN (SELECT EmailAddress FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE ContactID = SdReservations.Account_ContactID) " +
                        "WHEN (SdReservations.Account_ContactID IS NULL AND SdReservations.Other_AccountID IS NOT NULL) THEN (SELECT Email FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE AccountID = SdReservations.Other_AccountID) " +
                        "WHEN (SdReservations.Account_ContactID IS NULL AND SdReservations.Other_AccountID IS NULL) THEN '' " +
                        "END) FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = " + foliosArray[i];



                        List<GarletorUtils.Structs.DBParam> parameters = new List<GarletorUtils.Structs.DBParam>();
                        GarletorUtils.Structs.DBParam param;
                        param = new GarletorUtils.Structs.DBParam();
                        param.Name = "@DateArrival";
                        param.DBType = DbType.DateTime;
                        param.Value = mStartDate;
                        parameters.Add(param);

                        param = new GarletorUtils.Structs.DBParam();
                        param.Name = "@DateDepart";
                        param.DBType = DbType.DateTime;
                        param.Value = mEndDate;
                        parameters.Add(param);

                        dataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, parameters));

                        // Each returned row adds one line to the table; if the folio's reservation
                        // is not found, no line is added for it.
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            //Writing out actual folio data to first 17 columns
                            mCol = 0;
                            // Start Date is the arrival (position 11) and End Date the departure
                            // (position 0), both stored as dd/MM/yyyy strings.
                            mDataRow[mCol++] = Utils.SQLObjectGetDateTime(dataRow[11]).ToString("dd/MM/yyyy");
                            mDataRow[mCol++] = Utils.SQLObjectGetDateTime(dataRow[0]).ToString("dd/MM/yyyy");
                            mDataRow[mCol++] = foliosArray[i].ToString();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[2]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[3]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[4]).Trim();
                            // Booker person, phone and email come from positions 15 to 17 but go
                            // before Rate, because the buffer follows the header order, not the
                            // query order.
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[15]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[16]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[17]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[5]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[6]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[7]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[8]).Trim();
                            mDataRow[mCol++] = Utils.SQLObjectGetString(dataRow[9]).Trim();
                            // The guest count from position 10 fills the Pax column.
                            mDataRow[mCol++] = Utils.SQLObjectGetId(dataRow[10]);

                            // Nights are whole days between the departure and arrival dates with
                            // times dropped; arriving on day 3 at 14:00 and leaving on day 5 at
                            // 10:00 gives 2.
                            mDataRow[mCol++] = (int)((Utils.SQLObjectGetDateTime(dataRow[0]).Date - Utils.SQLObjectGetDateTime(dataRow[11]).Date)).Days;
                            mDataRow[mCol++] = Utils.SQLObjectGetId(dataRow[12]);

                            //writing out Accom and levy
                            mDataRow[mCol++] = accomAmount = Utils.SQLObjectGetDecimal(dataRow[13]);
                            // The accommodation and levy amounts are also kept in locals so they
                            // can be added into Total Charges.
                            mDataRow[mCol++] = levyAmount = Utils.SQLObjectGetDecimal(dataRow[14]);


                            //fetching products and writing
                            if (productArray != null && productArray.Length > 0)
                            {
                                foreach (int productId in productArray)
                                {
                                    // getAmount sums only the transactions posted to this folio's
                                    // own reservation ID, while Acc and Levy also include the
                                    // members of its group.
                                    mDataRow[mCol] = getAmount(foliosArray[i], "ProductID = " + productId);
                                    chargesTotal += Convert.ToDecimal(mDataRow[mCol++]);
                                }
                                // Total Charges adds Acc, Levy and the product sums: Acc 1000,
                                // Levy 10 and products 50 and 20 give 1080.
                                mDataRow[mCol++] = accomAmount + levyAmount + chargesTotal;
                            }

                            //Calculating and writing all the installed expense type products 
                            if (expenseArray != null && expenseArray.Length > 0)
                            {
                                foreach (int expenseTypeId in expenseArray)
                                {
                                    mDataRow[mCol] = getAmount(foliosArray[i], "ExpenseTypeID = " + expenseTypeId);
                                    expensesTotal += Convert.ToDecimal(mDataRow[mCol++]);
                                }
                                // Total Expenses is only the sum of the expense-type columns, with
                                // no accommodation or levy added.
                                mDataRow[mCol++] = expensesTotal;
                            }

                            mDataSet.Tables["DataTable"].NewRow();
                            // Rows.Add copies the buffer's values into a new row, so refilling the
                            // buffer for the next folio leaves earlier rows as they were.
                            mDataSet.Tables["DataTable"].Rows.Add(mDataRow);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrows with the same message and the original as InnerException; this
                        // ends the whole report, so later folios are not processed.
                        throw new Exception(ex.Message, ex);
                    }

                }

                // Formatting is set per column, not per cell, so it can be applied before the data
                // rows are written.
                setFormatting();

                // One accumulator per table column; only indexes 14 and up are ever added to.
                decimal[] grandTotal = new decimal[mDataSet.Tables["DataTable"].Columns.Count];
                //Output Data
                for (int j = 0; j < mDataSet.Tables["DataTable"].Rows.Count; j++)
                {
                    // k is the 1-based sheet column, and k-1 the matching index into the row's
                    // values.
                    for (int k = 1; k <= mDataSet.Tables["DataTable"].Columns.Count; k++)
                    {
                        mExcelView.setCellValue(mRow, k, mDataSet.Tables["DataTable"].Rows[j].ItemArray[k - 1]);
                        // k > 14 means index 14 onward, so Pax, Nights, Rooms, Acc, Levy and every
                        // product and expense column are totalled, while the text columns before
                        // them are not.
                        if (k > 14 && mDataSet.Tables["DataTable"].Rows[j].ItemArray[k - 1] != null)
                            grandTotal[k - 1] += Convert.ToDecimal(mDataSet.Tables["DataTable"].Rows[j].ItemArray[k - 1]);
                    }
                    mExcelView.setRowFontSize(mRow, 8);
                    mRow++;
                }

                // The totals go on the row just after the last data row, with no label and with
                // the first 14 columns left empty.
                for (int k = 1; k <= mDataSet.Tables["DataTable"].Columns.Count; k++)
                    if (k > 14)
                        mExcelView.setCellValue(mRow, k, grandTotal[k - 1]);

                // The total row gets the same size-8 text as the data, in bold.
                mExcelView.setRowFontSize(mRow, 8);
                mExcelView.setRowFontBold(mRow);


            }
        }

        /// <summary>
        /// Ths method will fetch all the Reservations and return a list of them
        /// </summary>
        /// <param name="pStartDate"></param>
        /// <param name="pEndDate"></param>
        /// <param name="pIsActive"></param>
        /// <returns></returns>
        private String[] getFoliosFromRes(DateTime pStartDate, DateTime pEndDate, bool pIsActive)
        {
            // Applying this to a value that already ends at 23:59:59 returns the same value, so it
            // agrees with the end set in SalesRevResReport.
            pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);

            List<string> foliosList = new List<string>();
            // Selects active reservations that arrive in the range and are not cancelled, at the
            // active venue. Each must either have a 24-hour residential product and a set
            // Conf_ReservationID or, when mIncludeConference is true, a Conference product type.
            // The results are sorted by arrival, which sets the row order of the report. With no
            // product match, the left-joined type columns are NULL, so neither branch accepts the
            // reservation.
            string sql = "SELECT " +
                         " SdReservations.ReservationID  From SdReservations (NOLOCK) " +
                         " LEFT OUTER JOIN SdlProducts (NOLOCK) ON SdlProducts.ProductID = SdReservations.ProductID " +
                        " LEFT OUTER JOIN SdlProductTypes (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID " +
                        " WHERE " +
                        " (SdReservations.DateArrival >= @DateArrivalStart AND SdReservations.DateArrival <= @DateArrivalEnd ) " +
                        " AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(pIsActive) +
                        " AND ((SdlProductTypes.Is24Hours = " + DatabaseHandler.SQLBoolean(true) +
                        " AND SdlProductTypes.ProductTypeType = " + (ushort)SdlProductTypeType.Residential +
                        " AND Conf_ReservationID IS NOT NULL)" +
                        (mIncludeConference ? " OR SdlProductTypes.ProductTypeType = " + (ushort)SdlProductTypeType.Conference : "") +
                         ") AND SdReservations.ReservationStatusID <> " + (ushort)Enums.ReservationStatusEnum.Canceled +
                        " AND SdReservations.VenueID=" + GarletorCache.ActiveVenue.VenueID +
                        " ORDER BY SdReservations.DateArrival";

            // These values bind to the @DateArrivalStart and @DateArrivalEnd placeholders in the
            // query text.
            List<GarletorUtils.Structs.DBParam> parameters = new List<GarletorUtils.Structs.DBParam>();
            GarletorUtils.Structs.DBParam param;

            param = new GarletorUtils.Structs.DBParam();
            param.Name = "@DateArrivalStart";
            param.DBType = DbType.DateTime;
            // The start is cut to midnight, so arrivals any time on the first day count.
            param.Value = pStartDate.Date;
            parameters.Add(param);

            param = new GarletorUtils.Structs.DBParam();
            param.Name = "@DateArrivalEnd";
            param.DBType = DbType.DateTime;
            param.Value = pEndDate;
            parameters.Add(param);

            DataTable dataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, parameters));
            // A null or empty result gives an empty array.
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    // IDs are kept as strings because callers put them straight into SQL text.
                    foliosList.Add(Convert.ToString(Utils.SQLObjectGetId(dataRow[0])));
                }
            }

            return foliosList.ToArray();
        }

        /// <summary>
        /// Returns an array of column Id's used which deals with columns
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        /// <param name="folios"></param>
        /// <returns></returns>
        private int[] selectDistinctIDs(String tableName, String fieldName, String[] folios)
        {
            String foliosCommaList = "";
            List<Int32> productIdList = new List<Int32>();
            String sql = "";

            //looping through folios list and creating a comma list
            for (int i = 0; i < folios.Length; i++)
            {
                // Builds the IN list; for folios "12" and "15" this gives "12 ,15 ,", and the
                // Remove below drops the final comma, leaving "12 ,15 ".
                foliosCommaList += folios[i] + " ,";
            }

            // With no folios the list stays empty, no query runs, and an empty array is returned
            // without changing mNonAccomProductArraySize.
            if (!String.IsNullOrEmpty(foliosCommaList))
            {
                foliosCommaList = foliosCommaList.Remove(foliosCommaList.Length - 1, 1);
                // Only uncancelled transactions at the active venue with a positive, non-null
                // value in the chosen field are considered.
                sql = "SELECT DISTINCT " + fieldName + " FROM " + tableName + " (NOLOCK) WHERE ReservationID IN (" + foliosCommaList + " ) AND Cancel_TransactionID IS NULL AND VenueID=" + GarletorCache.ActiveVenue.VenueID + " AND "
                      + fieldName + " > 0 " +
                      " AND " + fieldName + " IS NOT NULL";
                try
                {
                    DataTable dataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sql, ""));

                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            //Check to see that no accommodation is written, this is to support the 24h tax breakdown and that all accom goes in one column
                            if (fieldName == "ProductID")
                            {
                                // Leaving out accommodation products keeps all accommodation
                                // revenue in the Acc column instead of also giving it a product
                                // column.
                                if (!GarletorCache.IsAccommodation(Utils.SQLObjectGetId(dataRow[0])))
                                    productIdList.Add(Utils.SQLObjectGetId(dataRow[0]));
                            }
                            else
                            {
                                productIdList.Add(Utils.SQLObjectGetId(dataRow[0]));
                            }
                        }
                        // The count is set only when the query returned rows, and only for the
                        // ProductID call; SalesRevenue24H sizes its product array from it.
                        if (fieldName == "ProductID")
                            mNonAccomProductArraySize = productIdList.Count;

                    }
                }
                catch (Exception ex)
                {
                    // Rethrows with the same message, keeping the original as InnerException.
                    throw new Exception(ex.Message, ex);
                }
            }


            return productIdList.ToArray();
        }

        /// <summary>
        /// Returns the Amount for a where clause, usually for getting product totals per folio
        /// </summary>
        /// <param name="pResID"></param>
        /// <param name="pWhere"></param>
        /// <returns></returns>
        private decimal getAmount(string pResID, string pWhere)
        {
            String sql = "";
            decimal amount = 0.00m;
            DataTable dataTable;

            // pWhere is inserted as given; the callers pass "ProductID = n" or "ExpenseTypeID =
            // n", and pResID holds one reservation ID.
            sql = "SELECT SUM(Amount) FROM SdTransactions (NOLOCK) WHERE " +
                  pWhere + " AND ReservationID IN (" + pResID + " ) AND Cancel_TransactionID IS NULL AND VenueID=" + GarletorCache.ActiveVenue.VenueID;
            try
            {
                dataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sql, ""));

                // SUM yields a single row whose value is NULL when no transaction matches; that
                // case leaves the amount at 0.
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    if (dataRow[0] != DBNull.Value)
                        amount = (decimal)dataRow[0];
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return amount;
        }

        /// <summary>
        /// Clean way of setting the formatting for the report.
        /// </summary>
        private void setFormatting()
        {
            //Applying formatting now
            //Start Date
            mCol = 1;
            // Columns 1 and 2 (Start and End Date) get a date format, left alignment and width 9.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 9);

            //End Date
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 9);

            //Folio
            mExcelView.setColFormat(mCol, "@");
            // Columns 3 to 14, Folio through Co-ordinator, use the text format "@", left alignment
            // and widths between 5 and 20.
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 5);

            //Product
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 9);

            //Guest Name
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 20);

            //Booked By
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //BB Person
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //BB Tel
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //BB Email
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //Rate
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //ReservationType
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //Business Source
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //Booking Status
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //Coordinator
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);

            //Pax
            mExcelView.setColFormat(mCol, "0");
            // Pax, Nights and Rooms (columns 15 to 17) get a whole-number format and are centred.
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setColWidth(mCol++, 6);

            //Nights
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setColWidth(mCol++, 6);

            //Rooms
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setColWidth(mCol++, 6);
            // Five currency columns follow, 18 to 22: Acc, Levy and the first three dynamic
            // columns; any product, expense or total column past 22 gets no format here.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 12);
        }
    }


}
