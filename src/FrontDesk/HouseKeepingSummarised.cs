/*
 * Builds a housekeeping sheet for one day. Row 1 lists the staff responsible for products, one
 * column each from column 2, and under each name it lists the products they must service. Optional
 * blocks for stay-overs, arrivals and departures each call printHouseKeepingSum with their own
 * reservation filter. printHouseKeepingSum gets product rows from getHouseKeepingDetails and
 * writes them under the matching user's column, and getDistinctRespUsers supplies the user list in
 * display order. A last optional block lists active accommodation products with no reservations.
 * The mRow and mCol cursor fields are shared by all these methods and set the layout; the finished
 * sheet is converted into a Report.
 */
using GarletorUtils;
using System;
using System.Collections.Generic;
using System.Data;

namespace TorteBex.FrontDesk
{
   public class HouseKeepingSummarised
    {
        /// <summary>
        /// One product row from the housekeeping query: the id of its responsible user, plus the
        /// trimmed name and description that are written as "name - description".
        /// </summary>
        public struct ProductDetailsStruct
        {
            public int mRespUserID;
            public String mProdName;
            public String mProdDesc;
        };

        /// <summary>
        /// Created per report call; every write goes through the shared mRow/mCol cursor.
        /// </summary>
        ClosedXML mExcelView;

        /// <summary>
        /// Current cell's column number subject to increment
        /// </summary>
        private int mCol;

        /// <summary>
        /// Current cell's row number subject to increment
        /// </summary>
        private int mRow;

        /// <summary>
        /// Date is the single day reported on; it is also passed as both the start and the end to
        /// the converter. Each bool turns on one block, and pCheckResStatus also filters on
        /// reservation status.
        /// </summary>
        public Report HouseKeepingSummarisedReport(System.DateTime pStartDate, bool pArrivals, bool pRoomingList, bool pDepartures, bool pAvailableProducts, bool pCheckResStatus)
        {
            String lFStr1 = "";
            String lFStr2 = "";
            int lAdded = 0; 
            int lProd_ID = 0;

            // The array can hold trailing zero entries that no query row filled; every loop over
            // it skips ids that are not positive.
            int[] lRespUsers = getDistinctRespUsers(" AND GarletorProducts.Responsible_UserID IS NOT NULL ", pStartDate);
            List<System.Int32> lProdList = null;

            //Report
            string lReportTitle = "Sumarised Housekeeping";
            System.Collections.Generic.List<string> lRepInfo = new System.Collections.Generic.List<string>();
            lRepInfo.Add("Sumarised Housekeeping");
            lRepInfo.Add("This is a combined list of the arrivals, departures, stayovers and available products based on a user name.");
            lRepInfo.Add("The report is based on reservation statuses.");

            mExcelView = new ClosedXML("Sumarised Housekeeping");
            mRow = 1;
            // Column 1 holds the block labels, so the user-name columns start at column 2.
            mCol = 2;
            mExcelView.setColWidth(1, 20);
            mExcelView.setRowFontBold(mRow);

            if (lRespUsers != null)
            {
                for (int n = 0; n < lRespUsers.Length; n++)
                {
                    if (lRespUsers[n] > 0)
                    {
                        foreach (GarletorUtils.GarletorUser lSdUser in GarletorUtils.GarletorCache.Users)
                        {
                            // A name column is added only for ids found in the cached user list,
                            // in the order the query returned them (sorted by last name then first
                            // name).
                            if (lRespUsers[n] == lSdUser.UserID)
                            {
                                mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
                                mExcelView.setColFontSize(mCol, 8);
                                mExcelView.setColWidth(mCol, 20);
                                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.UserDisplayName(lSdUser.UserID));
                                mCol++;
                            }
                        }
                    }
                }
            }


            if (pRoomingList)
            {
                // The "Stay Overs" label is written in column 1 of row 1, beside the user names,
                // and its products start on row 2.
                mCol = 2;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Stay Overs");
                mRow++;



                // Both date parameters are the report day. Without the status check, a stay-over
                // is a reservation that arrived before the day and departs after it. With the
                // check, it may also have arrived on the day but must be in-house.
                lFStr1 = " AND SdReservations.DateDepart>@Date1 AND SdReservations.DateArrival" + (pCheckResStatus == true ? "<=" : "<") + "@Date2";
                if (pCheckResStatus)
                {
                    lFStr1 += " AND SdReservations.ReservationStatusID=" + ((int)GarletorUtils.Enums.ReservationStatusEnum.Inhouse).ToString();
                }
                lFStr2 = " Order By GarletorProducts.DispSequence";
                lAdded = printHouseKeepingSum(mRow, lRespUsers, lFStr1, lFStr2, pStartDate);
                // printHouseKeepingSum returns the lowest row it wrote, so the next block starts
                // below the longest user column. For example, if user A fills rows 2 to 4 and user
                // B fills only row 2, it returns 4 and mRow becomes 5.
                mRow = lAdded;
                mRow++;
            }

            if (pArrivals)
            {
                mCol = 2;
                // This extra step leaves one blank row between the previous block and the
                // "Arrivals" label.
                mRow++;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setCellValue(mRow, 1, "Arrivals");
                mRow++;

                lFStr1 = " AND SdReservations.DateArrival=@Date1";
                if (pCheckResStatus)
                {
                    // The status check keeps arrivals whose status id is numerically lower than
                    // Inhouse, which relies on the enum's numeric order.
                    lFStr1 += " AND SdReservations.ReservationStatusID<" + ((int)GarletorUtils.Enums.ReservationStatusEnum.Inhouse).ToString();
                }
                lFStr2 = " Order By GarletorProducts.DispSequence";
                lAdded = printHouseKeepingSum(mRow, lRespUsers, lFStr1, lFStr2, pStartDate);
                mRow = lAdded;
                mRow++;
            }


            if (pDepartures)
            {
                mCol = 2;
                mRow++;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setCellValue(mRow, 1, "Departures");
                mRow++;

                // Departures match reservations leaving on the report day; with the status check
                // they must still be in-house.
                lFStr1 = " AND SdReservations.DateDepart=@Date2";
                if (pCheckResStatus)
                {
                    lFStr1 += " AND SdReservations.ReservationStatusID=" + ((int)GarletorUtils.Enums.ReservationStatusEnum.Inhouse).ToString();
                }
                lFStr2 = " Order By GarletorProducts.DispSequence";
                lAdded = printHouseKeepingSum(mRow, lRespUsers, lFStr1, lFStr2, pStartDate);
                mRow = lAdded;
                mRow++;
                // The second increment leaves a blank row before the available-products label,
                // which itself adds no blank row of its own.
                mRow++;
            }


            if (pAvailableProducts)
            {
                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setCellValue(mRow, 1, "Available Products");
                mRow++;

                // Gets one count per product for the one night from the report day to the next.
                lProdList = GarletorUtils.GarletorCache.ActiveVenue.CountReservationsOnAllProducts(pStartDate, pStartDate.AddDays(1), "", "", -1);
                if (lProdList != null)
                {
                    if (lProdList != null)
                    {
                        for (int n = 0; n < lProdList.Count; n++)
                        {

                            // Counts are matched to cached products by position, so the count at
                            // index n is read as the reservation count of
                            // GarletorCache.Products[n]; the bound check stops any index beyond
                            // the product cache from being used.
                            if (n < GarletorUtils.GarletorCache.Products.Count)
                            {
                                lProd_ID = GarletorUtils.GarletorCache.Products[n].ProductID;
                                // Only products with zero reservations that are active
                                // accommodation are listed, with name in column 1 and description
                                // in column 2, one product per row.
                                if (lProdList[n] == 0)
                                {
                                    if ((GarletorUtils.GarletorCache.IsAccommodation(lProd_ID) == true) &&
                                        (GarletorUtils.GarletorCache.Products[n].IsActive == true))
                                    {
                                        mCol = 1;
                                        mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
                                        mExcelView.setColFontSize(mCol, 8);
                                        mExcelView.setCellValue(mRow, mCol++, GarletorUtils.GarletorCache.Products[n].Name);
                                        mExcelView.setCellValue(mRow++, mCol, GarletorUtils.GarletorCache.Products[n].Description);
                                    }
                                }
                            }

                        }
                    }
                }
            }

            return ReportConverter.Converter.ConvertFromExcel(mExcelView, lReportTitle, lRepInfo, pStartDate, pStartDate);
        }

        /// <summary>
        /// The array is sized to the number of active products in active EventSpace or
        /// Accommodation types, and grows to the row count if the query returns more rows. Slots
        /// left unfilled keep the struct default, a responsible-user id of 0, which
        /// printHouseKeepingSum never matches.
        /// </summary>
        private ProductDetailsStruct[] getHouseKeepingDetails(System.DateTime pDate1, System.DateTime pDate2, string pWhereStr, string pOrderByStr)
        {
            ProductDetailsStruct[] lArr = null;
            ProductDetailsStruct lStruct;
            int lProduct_Count = 0;
            int lProd_Index = 0;
            string lSQL = "";

            // This counting pass uses only the caches and runs no query.
            foreach (GarletorUtils.SdhProductType lSdProdType in GarletorUtils.GarletorCache.ProductTypes)
            {
                if (lSdProdType.IsActive == true)
                {
                    if ((lSdProdType.ProductTypeType == GarletorUtils.Enums.ProductTypeTypes.EventSpace) ||
                        (lSdProdType.ProductTypeType == GarletorUtils.Enums.ProductTypeTypes.Accommodation))
                    {
                        foreach (GarletorUtils.SdhProduct lProduct in GarletorUtils.GarletorCache.Products)
                        {
                            if ((lProduct.IsActive == true) && (lProduct.ProductTypeID == lSdProdType.ProductTypeID))
                            {
                                lProduct_Count++;
                            }
                        }

                    }
                }
            }

            lArr = new ProductDetailsStruct[lProduct_Count];

            try
            {
                lSQL = "SELECT GarletorProducts.Name,GarletorProducts.Description,GarletorProducts.Responsible_UserID " +
                         " FROM GarletorProducts (NOLOCK) " +
                         " LEFT OUTER JOIN SdReservations (NOLOCK) ON SdReservations.ProductID = GarletorProducts.ProductID " +
                         "WHERE" +
                         " GarletorProducts.IsActive= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.IsActive= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " " +
                         "AND SdReservations.VenueID= " + GarletorUtils.GarletorCache.ActiveVenue.VenueID.ToString() + " " +
                         "AND SdReservations.ReservationStatusID<>" + ((int)GarletorUtils.Enums.ReservationStatusEnum.Confirmed).ToString() + " " +
                         "AND SdReservations.NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
                         pWhereStr + pOrderByStr;

                System.Collections.Generic.List<GarletorUtils.Structs.DBParam> lPrntParams = new System.Collections.Generic.List<GarletorUtils.Structs.DBParam>();
                GarletorUtils.Structs.DBParam lPrntParam = new GarletorUtils.Structs.DBParam() { Name = "@Date1", DBType = System.Data.DbType.DateTime, Value = pDate1.Date };
                lPrntParams.Add(lPrntParam);
                lPrntParam = new GarletorUtils.Structs.DBParam() { Name = "@Date2", DBType = System.Data.DbType.DateTime, Value = pDate2.Date };
                lPrntParams.Add(lPrntParam);

                System.Data.DataTable lDT = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lPrntParams));
                // Replacing the array with a larger one discards nothing, because no rows have
                // been written into it yet.
                if (lDT.Rows.Count > lArr.Length)
                {
                    lArr = new ProductDetailsStruct[lDT.Rows.Count];
                }
                {
                    foreach (System.Data.DataRow lRow in lDT.Rows)
                    {
                        lStruct.mProdName = SBase.Utils.SQLObjectGetString(lRow[0]).Trim();
                        lStruct.mProdDesc = SBase.Utils.SQLObjectGetString(lRow[1]).Trim();
                        lStruct.mRespUserID = SBase.Utils.SQLObjectGetId(lRow[2]);

                        lArr[lProd_Index] = lStruct;
                        lProd_Index++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are rethrown wrapped with the same message, so they travel up through
                // printHouseKeepingSum to the report caller.
                throw new Exception(ex.Message, ex);
            }

            return lArr;
        }

        /// <summary>
        /// Returns the distinct responsible-user ids of active products at the active venue that
        /// have an active reservation covering the day: arrival on or before it and departure on or
        /// after it. The caller's filter is appended, and results are ordered by the user's last
        /// name followed by first name.
        /// </summary>
        private int[] getDistinctRespUsers(string pWhereStr, System.DateTime pStartDate)
        {
            int lIndex = 0;
            // Sized to the number of cached users; positions that no row fills stay 0.
            int[] lRespUsers = new int[GarletorUtils.GarletorCache.Users.Count];

            try
            {
                String lSQL;

                lSQL = "SELECT DISTINCT GarletorProducts.Responsible_UserID, " +
                 "(SELECT (SdUsers.Lastname + SdUsers.Firstname) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = GarletorProducts.Responsible_UserID) AS UserName  " +
                "FROM GarletorProducts (NOLOCK) " +
                "LEFT OUTER JOIN SdReservations (NOLOCK) ON SdReservations.ProductId = GarletorProducts.ProductID " +
                " WHERE" +
                " GarletorProducts.IsActive= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.IsActive= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " " +
                "AND SdReservations.VenueID= " + GarletorUtils.GarletorCache.ActiveVenue.VenueID.ToString() + " " +
                "AND SdReservations.DateArrival <= @Date1 " +
                "AND SdReservations.DateDepart >= @Date2" +
                pWhereStr + " " +
                "ORDER BY UserName";

                System.Collections.Generic.List<GarletorUtils.Structs.DBParam> lPrntParams = new System.Collections.Generic.List<GarletorUtils.Structs.DBParam>();
                GarletorUtils.Structs.DBParam lPrntParam = new GarletorUtils.Structs.DBParam() { Name = "@Date1", DBType = System.Data.DbType.DateTime, Value = pStartDate };
                lPrntParams.Add(lPrntParam);
                lPrntParam = new GarletorUtils.Structs.DBParam() { Name = "@Date2", DBType = System.Data.DbType.DateTime, Value = pStartDate };
                lPrntParams.Add(lPrntParam);

                System.Data.DataTable lDT = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lPrntParams));
                {
                    foreach (System.Data.DataRow lRow in lDT.Rows)
                    {
                        // The ids are stored in query order, which sets the left-to-right order of
                        // the user columns.
                        lRespUsers[lIndex] = SBase.Utils.SQLObjectGetId(lRow[0]);
                        lIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return lRespUsers;
        }

        /// <summary>
        /// Writes one block starting at pStartRow, one column per positive user id, beginning at
        /// the caller's current mCol. Each matching product goes on its own row in that user's
        /// column. Products whose responsible-user id reads as -1 go into one extra column after
        /// the users. It returns the lowest row written, or the start row if nothing matched.
        /// </summary>
        private int printHouseKeepingSum(int pStartRow, int[] pRespUsers, string pWhereStr, string pOrderByStr, System.DateTime pStartDate)
        {

            int lRet = -1;
            int n = 0;
            ProductDetailsStruct[] lArr = null;

            // Starting at the current row means an empty block returns its start row, and the
            // caller then moves on by one.
            lRet = mRow;

            // Both date parameters get the report day, so @Date1 and @Date2 in the caller's filter
            // refer to the same date.
            lArr = getHouseKeepingDetails(pStartDate, pStartDate, pWhereStr, pOrderByStr);



            if (pRespUsers != null)
            {
                for (n = 0; n < pRespUsers.Length; n++)
                {
                    if (pRespUsers[n] > 0)
                    {
                        // Every product row is checked for every user, so a user's column lists
                        // all of their products in the query's display-sequence order.
                        foreach (ProductDetailsStruct lProdDetails in lArr)
                        {
                            if (pRespUsers[n] == lProdDetails.mRespUserID)
                            {
                                mExcelView.setCellValue(mRow, mCol, (lProdDetails.mProdName + " - " + lProdDetails.mProdDesc));

                                if (lRet < mRow)
                                {
                                    lRet = mRow;
                                }
                                mRow++;
                            }
                        }
                        // The column moves on for every positive id, even one with no products,
                        // and the row goes back to the block's start for the next column.
                        mCol++;
                        mRow = pStartRow;
                    }
                }
                // Products whose responsible-user id reads as -1 are grouped into one more column
                // to the right of the user columns.
                foreach (ProductDetailsStruct lProdDetails in lArr)
                {
                    if (lProdDetails.mRespUserID == -1)
                    {
                        mExcelView.setCellValue(mRow, mCol, (lProdDetails.mProdName + " - " + lProdDetails.mProdDesc));

                        if (lRet < mRow)
                        {
                            lRet = mRow;
                        }
                        mRow++;
                    }
                }
                // mCol is left one past the last column used; the caller sets it back to 2 before
                // the next block.
                mCol++;
                mRow = pStartRow;
            }

            return lRet;
        }


   }
}
