/*
 * Builds a per-night occupancy report for the active venue over a date range. For each night it
 * queries reservation head counts, occupied rooms and transaction revenue, then either totals them
 * into an OccGraphStruct or also writes a spreadsheet table with two charts. The constructor runs
 * the full path (queries, totals, table, charts) so GetBytes can return the workbook afterwards.
 * CalcOccupancyGraph runs only the queries and totals and returns the filled struct.
 * getResSQLString and getTransSQLString turn the struct's filters into SQL fragments, and
 * getTotalRooms supplies room and bed capacity from the cached product list. mStartDate, mEndDate,
 * mViewOnly and the mRow/mCol cursor are set before the queries run and read by the printing
 * steps, so the step order matters.
 */
using SBase;
using DatabaseHandlers;
using System;
using System.Collections.Generic;
using System.Data;
using GarletorUtils;
using GarletorUtils.Structs;
using GarletorUtils.Enums;

namespace TorteBex.Key_Statistics
{
    /// <summary>
    /// One instance owns one spreadsheet; calling CalcOccupancyGraph on it reuses the same fields
    /// but leaves the spreadsheet unchanged.
    /// </summary>
    public class OccupancyGraph
    {
        #region Local Structs
        /// <summary>
        /// Carries the report filters in and the computed totals out; most filter integers use -1
        /// for no filter.
        /// </summary>
        public struct OccGraphStruct
        {
            /// <summary>
            /// Room capacity of a single night, not multiplied by the number of nights in the
            /// range.
            /// </summary>
            public int TotalRooms;
            public int AdultNight;
            /// <summary>
            /// Sum of all three child bands over the whole range.
            /// </summary>
            public int ChildrenNight;
            /// <summary>
            /// Bed capacity of a single night: the summed MaxPax of the counted rooms.
            /// </summary>
            public int TotalBeds;
            /// <summary>
            /// Occupied reservations summed over every night in the range.
            /// </summary>
            public int RoomNights;
            /// <summary>
            /// Adults plus all children, summed over every night.
            /// </summary>
            public int BedNights;
            /// <summary>
            /// Transaction revenue summed over the range.
            /// </summary>
            public decimal AccValue;
            /// <summary>
            /// Occupied room nights times 100, divided by the nightly room capacities summed over
            /// the range.
            /// </summary>
            public decimal RoomOcc;
            public decimal BedOcc;
            /// <summary>
            /// When set, a Room above -1 restricts everything to that one product instead of the
            /// type list.
            /// </summary>
            public bool Product;
            /// <summary>
            /// When true, complimentary reservation types count as occupancy; when false they are
            /// excluded from the counts and their rooms and beds are taken off capacity.
            /// </summary>
            public bool Complimentary;
            /// <summary>
            /// Type, BusSource, Nationality, ReservationStatus and ResText1 are ids that filter
            /// reservations only when above -1.
            /// </summary>
            public int Type;
            public int BusSource;
            public int Nationality;
            public int ReservationStatus;
            /// <summary>
            /// BookedBy and PayResp have three cases: -1 applies no filter, zero or above matches
            /// that account, and below -1 selects reservations with no account.
            /// </summary>
            public int BookedBy;
            public int PayResp;
            public int ResText1;
            /// <summary>
            /// Product id, used only when Product is set and Room is above -1.
            /// </summary>
            public int Room;
            /// <summary>
            /// Product types whose rooms count; an empty list adds no type restriction to the
            /// queries.
            /// </summary>
            public List<TypeStruct> ProductTypes;
        }
    
        /// <summary>
        /// Figures gathered for one night of the range.
        /// </summary>
        public struct OccItem
        {
            public int mAdults;
            public int mChild1;
            public int mChild2;
            public int mChild3;
            public int mRooms;
            /// <summary>
            /// Rooms available that night, after complimentary rooms are deducted when they are
            /// excluded.
            /// </summary>
            public int mMaxRooms;
            /// <summary>
            /// Beds available that night, after the same deduction.
            /// </summary>
            public int mMaxPax;
            /// <summary>
            /// Revenue effective on that night.
            /// </summary>
            public decimal mAccValue;
        }
        #endregion

        #region Attributes
        //Excel Attributes
        ClosedXML mExcelView = null;
        /// <summary>
        /// Write cursor into mExcelView, shared by printOccDetails and printGraph.
        /// </summary>
        int mCol = 1;
        int mRow = 1;

        DateTime mStartDate;
        DateTime mEndDate;
        /// <summary>
        /// False for the constructor's full report, true for CalcOccupancyGraph's totals-only run.
        /// </summary>
        bool mViewOnly;
        /// <summary>
        /// Result holder that viewOccDetails fills with the computed totals.
        /// </summary>
        OccGraphStruct mRefreshCalculateViewData;
        #endregion

        #region Constructor
        /// <summary>
        /// Runs the full report at once. The end date is widened to the last second of its day,
        /// mViewOnly is cleared, and the queries, totals, table and charts are all produced before
        /// the constructor returns, so a query failure surfaces here.
        /// </summary>
        public OccupancyGraph(DateTime pStartDate, DateTime pEndDate, OccGraphStruct pOccGraphStruct)
        {
            mStartDate = pStartDate;
            // For example, an end date of 3 Jan becomes 3 Jan 23:59:59; with a 1 Jan start,
            // getOccInfo counts a span of 2 days plus 1, giving 3 nights.
            mEndDate = pEndDate.AddDays(1).AddSeconds(-1);
            mCol = mRow = 1;

            //create column headings for report
            List<string> columnHeads = new List<string>();

            columnHeads.Add("Occupancy Graph");
            
            //set up global excel object to specifications and size
            mExcelView = new ClosedXML("OccupancyGraph");

            //if view only flag is set then just refresh list without row data
            mViewOnly = false;
            //get information lines and fill out main datagrid
            printOccInfo(pOccGraphStruct.ProductTypes, pOccGraphStruct);
        }
        #endregion Constructor

        #region Public Methods
        /// <summary>
        /// Recomputes the totals for new dates and filters without touching the spreadsheet. It
        /// returns them in a struct copy that also echoes the filters passed in.
        /// </summary>
        public OccGraphStruct CalcOccupancyGraph(DateTime pStartDate, DateTime pEndDate, OccGraphStruct pOccGraphStruct)
        {
            mStartDate = pStartDate;
            mEndDate = pEndDate.AddDays(1).AddSeconds(-1);

            //if view only flag is set then just refresh list without row data
            mViewOnly = true;
            // Seeds the result with the input; viewOccDetails then replaces it with the same
            // struct plus the computed totals.
            mRefreshCalculateViewData = pOccGraphStruct;
            //get information lines and fill out main datagrid
            printOccInfo(pOccGraphStruct.ProductTypes, pOccGraphStruct);

            return mRefreshCalculateViewData;
        }

        /// <summary>
        /// Builds both filter strings from the same struct and hands them to getOccInfo with the
        /// stored date range.
        /// </summary>
        void printOccInfo(List<TypeStruct> pProductTypes, OccGraphStruct pOccGraphStruct)
        {
            getOccInfo(mStartDate, mEndDate, getResSQLString(pProductTypes, pOccGraphStruct), getTransSQLString(pProductTypes, pOccGraphStruct), pProductTypes, pOccGraphStruct);
        }
        private void getOccInfo(DateTime pStartDate, DateTime pEndDate, string pResWhereStr, string pTransWhereStr, List<TypeStruct> pProductTypes, OccGraphStruct pOccGraphStruct)
        {
            // One slot per night; taking only the Days part of the span drops the 23:59:59 added
            // to the end date.
            OccItem[] occItemArray = new OccItem[(pEndDate - pStartDate).Days + 1];
            string sqlStr;
            string strAndCond;
            int index = 0;

            // The time of day is dropped from the start date, so @Date is always a midnight value.
            DateTime nightDate = pStartDate.Date;
            mCol = 1;

            int totalRooms, totalMaxPax;
            // Capacity is fetched once and reused as each night's starting mMaxRooms and mMaxPax.
            getTotalRooms(out totalRooms, out totalMaxPax, pProductTypes, pOccGraphStruct);

            try
            {
                for (int i = 0; i < occItemArray.Length; i++)
                {

                    // Revenue query for one night: it sums uncancelled transaction amounts
                    // effective on @Date that carry both a product and a reservation in the active
                    // venue. Reservation filters are gathered into condStr below and applied
                    // through a single ReservationID IN subquery.
                    strAndCond = "SELECT SUM(Amount) FROM SdTransactions (NOLOCK) WHERE Cancel_TransactionID IS NULL AND DateEffective=@Date AND ProductID IS NOT NULL AND ReservationID IS NOT NULL AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString();
                    string condStr = string.Empty;

                    // Unlike getResSQLString, these fragments have no leading AND, so each later
                    // filter adds one only when condStr already holds text.
                    if (pOccGraphStruct.Nationality > -1)
                    {
                        condStr = condStr + " SdReservations.ContactID IN (SELECT ContactID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SlCountries") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID = " + GarletorCache.GetSharedTableName("SlCountries") + ".CountryID WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID = " + pOccGraphStruct.Nationality.ToString() + " )";
                    }

                    if (pOccGraphStruct.Type > -1)
                    {
                        if (!string.IsNullOrEmpty(condStr))
                        {
                            condStr += " AND";
                        }
                        condStr = condStr + " SdReservations.ReservationTypeID = " + pOccGraphStruct.Type.ToString();
                    }

                    if (pOccGraphStruct.ReservationStatus > -1)
                    {
                        if (!string.IsNullOrEmpty(condStr))
                        {
                            condStr += " AND";
                        }
                        condStr = condStr + " SdReservations.ReservationStatusID = " + pOccGraphStruct.ReservationStatus.ToString();
                    }

                    if (pOccGraphStruct.ResText1 > -1)
                    {
                        if (!string.IsNullOrEmpty(condStr))
                        {
                            condStr += " AND";
                        }
                        condStr = condStr + " SdReservations.ContactID IN (SELECT ContactID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) LEFT OUTER JOIN SdlMarketCategories (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdContacts") + ".MarketCategoryID = SdlMarketCategories.MarketCategoryID WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".MarketCategoryID= " + pOccGraphStruct.ResText1.ToString() + " )";
                    }

                    if (pOccGraphStruct.BusSource > -1)
                    {
                        if (!string.IsNullOrEmpty(condStr))
                        {
                            condStr += " AND";
                        }
                        condStr = condStr + " SdReservations.ReferalID = " + pOccGraphStruct.BusSource.ToString();
                    }

                    // Same three-way rule as getResSQLString: -1 adds nothing, zero or above
                    // matches the account, and for example -2 gives Other_AccountID IS NULL.
                    if (pOccGraphStruct.BookedBy != -1)
                    {
                        if (!string.IsNullOrEmpty(condStr))
                        {
                            condStr += " AND";
                        }

                        if (pOccGraphStruct.BookedBy > -1)
                        {
                            condStr = condStr + " SdReservations.Other_AccountID = " + pOccGraphStruct.BookedBy.ToString();
                        }
                        else
                        {
                            condStr += " SdReservations.Other_AccountID IS NULL";
                        }
                    }

                    if (pOccGraphStruct.PayResp != -1)
                    {
                        if (!string.IsNullOrEmpty(condStr))
                        {
                            condStr += " AND";
                        }

                        if (pOccGraphStruct.PayResp > -1)
                        {
                            condStr = condStr + " SdReservations.Agent_AccountID = " + pOccGraphStruct.PayResp.ToString();
                        }
                        else
                        {
                            condStr += " SdReservations.Agent_AccountID IS NULL";
                        }
                    }

                    // Applied only when at least one reservation filter was set, since an empty
                    // condStr would leave a WHERE with nothing after it.
                    if (!string.IsNullOrEmpty(condStr))
                    {
                        strAndCond += " AND ReservationID IN (SELECT ReservationID FROM SdReservations WITH (NOLOCK) WHERE " + condStr + ")";
                    }
                    // Adds the no-show exclusion and the product restriction from
                    // getTransSQLString; those fragments already begin with AND.
                    strAndCond += pTransWhereStr;

                    // Occupancy query: columns 0 to 4 are the reservation count, taken as rooms
                    // occupied, and the summed adults and three child bands for reservations
                    // staying over @Date.
                    sqlStr = " SELECT COUNT(*),SUM(SdReservations.Adults),SUM(SdReservations.Child1),SUM(SdReservations.Child2),SUM(SdReservations.Child3)";
                    if (!pOccGraphStruct.Complimentary)
                    {
                        // When complimentary stays are excluded, column 5 counts complimentary
                        // reservations on that night under the same filters. The filters are
                        // rewritten from SdReservations to the subR alias so they bind to the
                        // subquery's rows.
                        sqlStr = sqlStr + ",(SELECT COUNT(*) FROM SdReservations AS subR (NOLOCK) WHERE ((subR.DateDepart>@Date AND subR.DateArrival<=@Date) OR (subR.DateDepart=@Date AND subR.DateArrival=@Date)) AND subR.IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND subR.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + " AND subR.NoShow=" + DatabaseHandler.SQLBoolean(false) + " AND subR.ReservationStatusID<>" + (int)ReservationStatusEnum.Unavailable + pResWhereStr.Replace("SdReservations.", "subR.");
                        sqlStr = sqlStr + " AND subR.ReservationTypeID IN (SELECT SdlReservationTypes.ReservationTypeID FROM SdlReservationTypes (NOLOCK) WHERE SdlReservationTypes.IsComplimentary=" + DatabaseHandler.SQLBoolean(true) + " AND SdlReservationTypes.IsActive=" + DatabaseHandler.SQLBoolean(true) + ")),";

                        //get number of beds and rooms
                        sqlStr = sqlStr + "(SELECT SUM(maxBN) FROM (SELECT (SELECT MaxPax FROM SdlProductTypes (NOLOCK) WHERE ProductTypeID = (SELECT p.ProductTypeID FROM SdlProducts AS p (NOLOCK) WHERE p.ProductID = subR.ProductID)) AS maxBN ";
                        // Uses the same night, venue, status and filter conditions as column 5, so
                        // both columns describe the same complimentary reservations. The outer SUM
                        // over bedsData turns each reservation's MaxPax into column 6.
                        sqlStr = sqlStr + " FROM SdReservations AS subR (NOLOCK) WHERE ((subR.DateDepart>@Date AND subR.DateArrival<=@Date) OR (subR.DateDepart=@Date AND subR.DateArrival=@Date)) AND subR.IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND subR.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + " AND subR.NoShow=" + DatabaseHandler.SQLBoolean(false) + " AND subR.ReservationStatusID<>" + (int)ReservationStatusEnum.Unavailable + pResWhereStr.Replace("SdReservations.", "subR.");
                        sqlStr = sqlStr + " AND subR.ReservationTypeID IN (SELECT SdlReservationTypes.ReservationTypeID FROM SdlReservationTypes (NOLOCK) WHERE SdlReservationTypes.IsComplimentary=" + DatabaseHandler.SQLBoolean(true) + " AND SdlReservationTypes.IsActive=" + DatabaseHandler.SQLBoolean(true) + ")) AS bedsData)";
                    }

                    // A reservation covers @Date when it arrives on or before the night and
                    // departs after it, or arrives and departs on that same date. With date-only
                    // values, a stay from the 1st to the 3rd counts for the 1st and 2nd but not
                    // the 3rd.
                    sqlStr = sqlStr + " FROM SdReservations (NOLOCK) WHERE ((SdReservations.DateDepart>@Date AND SdReservations.DateArrival<=@Date) OR (SdReservations.DateDepart=@Date AND SdReservations.DateArrival=@Date)) AND SdReservations.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + " AND SdReservations.IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.ReservationStatusID<>" + (int)ReservationStatusEnum.Unavailable + " AND SdReservations.NoShow=" + DatabaseHandler.SQLBoolean(false) + pResWhereStr;
                    if (!pOccGraphStruct.Complimentary)
                    {
                        // With Complimentary false, the main counts keep only non-complimentary
                        // reservation types; columns 5 and 6 are what shrink capacity instead.
                        sqlStr = sqlStr + " AND SdReservations.ReservationTypeID IN (SELECT SdlReservationTypes.ReservationTypeID FROM SdlReservationTypes (NOLOCK) WHERE SdlReservationTypes.IsComplimentary=" + DatabaseHandler.SQLBoolean(false) + " AND SdlReservationTypes.IsActive=" + DatabaseHandler.SQLBoolean(true) + ")";
                    }
                    // WHERE already fixes IsActive and VenueID, so grouping yields at most one
                    // row, and no row at all when no reservation matches.
                    sqlStr = sqlStr + " GROUP BY SdReservations.IsActive,SdReservations.VenueID";

                    // @Date is pStartDate.Date plus i days, and both queries for the night use it.
                    List<DBParam> dateParam = new List<DBParam>();
                    DBParam nightDateParam = default(DBParam);
                    nightDateParam.Name = "@Date";
                    nightDateParam.DBType = DbType.DateTime;
                    nightDateParam.Value = nightDate.AddDays(i);
                    dateParam.Add(nightDateParam);

                    // Both queries run once per night, so a 31-night range issues 62 queries.
                    DataTable occTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sqlStr, dateParam));
                    DataTable revTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(strAndCond, dateParam));

                    // Defaults for a night that returns no occupancy row: zero guests and full
                    // capacity.
                    occItemArray[index].mRooms = 0;
                    occItemArray[index].mAdults = 0;
                    occItemArray[index].mChild1 = 0;
                    occItemArray[index].mChild2 = 0;
                    occItemArray[index].mChild3 = 0;
                    occItemArray[index].mAccValue = 0;
                    occItemArray[index].mMaxRooms = totalRooms;
                    occItemArray[index].mMaxPax = totalMaxPax;
                    
                    if (occTable.Rows.Count > 0)
                    {
                        foreach (DataRow occRow in occTable.Rows)
                        {
                            // A -1 from Utils.SQLObjectGetId is taken as no value and stored as 0.
                            occItemArray[index].mRooms = Utils.SQLObjectGetId(occRow[0]) == -1 ? 0 : Convert.ToInt32(occRow[0]);
                            occItemArray[index].mAdults = Utils.SQLObjectGetId(occRow[1]) == -1 ? 0 : Convert.ToInt32(occRow[1]);
                            occItemArray[index].mChild1 = Utils.SQLObjectGetId(occRow[2]) == -1 ? 0 : Convert.ToInt32(occRow[2]);
                            occItemArray[index].mChild2 = Utils.SQLObjectGetId(occRow[3]) == -1 ? 0 : Convert.ToInt32(occRow[3]);
                            occItemArray[index].mChild3 = Utils.SQLObjectGetId(occRow[4]) == -1 ? 0 : Convert.ToInt32(occRow[4]);
                            // Night capacity is total rooms minus complimentary rooms when they
                            // are excluded; for example, 20 rooms with 2 complimentary stays gives
                            // mMaxRooms 18. With Complimentary true, columns 5 and 6 are not
                            // selected and nothing is subtracted.
                            occItemArray[index].mMaxRooms = totalRooms - (pOccGraphStruct.Complimentary ? 0 : (Utils.SQLObjectGetId(occRow[5]) == -1 ? 0 : Convert.ToInt32(occRow[5])));
                            occItemArray[index].mMaxPax = totalMaxPax - (pOccGraphStruct.Complimentary ? 0 : (Utils.SQLObjectGetId(occRow[6]) == -1 ? 0 : Convert.ToInt32(occRow[6])));
                        }
                    }

                    // The revenue SUM has no GROUP BY, so it returns one row even on a night with
                    // no transactions, and its value goes through Utils.SQLObjectGetDecimal.
                    if (revTable.Rows.Count > 0)
                    {
                        foreach (DataRow revRow in revTable.Rows)
                        {
                            occItemArray[index].mAccValue = Utils.SQLObjectGetDecimal(revRow[0]);
                        }
                    }

                    // index always equals i, since both advance once per night.
                    index++;
                }

                // Totals are computed in both modes. Only the constructor's full mode writes the
                // table and then the charts, and printGraph must follow printOccDetails because it
                // reads the final mRow.
                if (mViewOnly)
                {
                    viewOccDetails(occItemArray, pProductTypes, pOccGraphStruct);
                }
                else
                {
                    viewOccDetails(occItemArray, pProductTypes, pOccGraphStruct);
                    printOccDetails(occItemArray);
                    printGraph();
                }
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception with the same message, keeping the original
                // exception as InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the reservation filter appended to the occupancy query. Every fragment begins
        /// with " AND " so the result can follow an existing WHERE. An all-default struct with an
        /// empty product type list yields an empty string.
        /// </summary>
        private string getResSQLString(List<TypeStruct> pProductTypes, OccGraphStruct pOccGraphStruct)
        {
            string condStr = "";

            if (pOccGraphStruct.Nationality > -1)
            {
                condStr = condStr + " AND SdReservations.ContactID IN (SELECT ContactID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SlCountries") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID = " + GarletorCache.GetSharedTableName("SlCountries") + ".CountryID WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".CountryID = " + pOccGraphStruct.Nationality.ToString() + " )";
            }

            if (pOccGraphStruct.Type > -1)
            {
                condStr = condStr + " AND SdReservations.ReservationTypeID = " + pOccGraphStruct.Type.ToString();
            }

            if (pOccGraphStruct.ReservationStatus > -1)
            {
                condStr = condStr + " AND SdReservations.ReservationStatusID = " + pOccGraphStruct.ReservationStatus.ToString();
            }

            if (pOccGraphStruct.ResText1 > -1)
            {
                condStr = condStr + " AND SdReservations.ContactID IN (SELECT ContactID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) LEFT OUTER JOIN SdlMarketCategories (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdContacts") + ".MarketCategoryID = SdlMarketCategories.MarketCategoryID WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".MarketCategoryID= " + pOccGraphStruct.ResText1.ToString() + " )";
            }

            if (pOccGraphStruct.BusSource > -1)
            {
                condStr = condStr + " AND SdReservations.ReferalID = " + pOccGraphStruct.BusSource.ToString();
            }

            // Exactly -1 applies no filter, while any value below -1 means the reservation has no
            // such account.
            if (pOccGraphStruct.BookedBy > -1)
            {
                condStr = condStr + " AND SdReservations.Other_AccountID = " + pOccGraphStruct.BookedBy.ToString();
            }
            else if (pOccGraphStruct.BookedBy < -1)
            {
                condStr += " AND SdReservations.Other_AccountID IS NULL";
            }

            if (pOccGraphStruct.PayResp > -1)
            {
                condStr = condStr + " AND SdReservations.Agent_AccountID = " + pOccGraphStruct.PayResp.ToString();
            }
            else if (pOccGraphStruct.PayResp < -1)
            {
                condStr += " AND SdReservations.Agent_AccountID IS NULL";
            }

            // With Product set and Room above -1, only that product's reservations count.
            // Otherwise the product types are ORed inside one parenthesised group: types 3 and 5
            // give AND (ProductID IN (... = 3) OR ProductID IN (... = 5)). An empty type list adds
            // no product restriction.
            if (pOccGraphStruct.Product)
            {
                if (pOccGraphStruct.Room > -1)
                {
                    condStr = condStr + " AND SdReservations.ProductID = " + pOccGraphStruct.Room.ToString();
                }
                else
                {
                    // The opening parenthesis comes with the first type and the closing one with
                    // the last, so a single type opens and closes it in the same pass.
                    for (int i = 0; i < pProductTypes.Count; i++)
                    {
                        if (i == 0)
                        {
                            condStr = condStr + " AND (SdReservations.ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                        }
                        else
                        {
                            condStr = condStr + " OR SdReservations.ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                        }
                        if (i == pProductTypes.Count - 1)
                        {
                            condStr = condStr + ")";
                        }
                    }
                }
            }
            else
            {
                // Same type grouping as the Product branch when no single room is chosen.
                for (int i = 0; i < pProductTypes.Count; i++)
                {
                    if (i == 0)
                    {
                        condStr = condStr + " AND (SdReservations.ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                    }
                    else
                    {
                        condStr = condStr + " OR SdReservations.ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                    }
                    if (i == pProductTypes.Count - 1)
                    {
                        condStr = condStr + ")";
                    }
                }
            }

            return condStr;
        }

        /// <summary>
        /// Builds the transaction filter appended to the revenue query. It always keeps only
        /// transactions whose reservation is not a no-show. It then adds the same product or
        /// product-type restriction as getResSQLString, but on the transaction's own unqualified
        /// ProductID. Reservation filters such as nationality are added in getOccInfo, not here.
        /// </summary>
        private string getTransSQLString(List<TypeStruct> pProductTypes, OccGraphStruct pOccGraphStruct)
        {
            string condStr = "";

            condStr = condStr + " AND ReservationID IN (SELECT ReservationID FROM SdReservations (NOLOCK) WHERE NoShow=" + DatabaseHandler.SQLBoolean(false) + ")";

            if (pOccGraphStruct.Product)
            {
                if (pOccGraphStruct.Room > -1)
                {
                    condStr = condStr + " AND ProductID = " + pOccGraphStruct.Room.ToString();
                }
                else
                {
                    for (int i = 0; i < pProductTypes.Count; i++)
                    {
                        if (i == 0)
                        {
                            condStr = condStr + " AND (ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                        }
                        else
                        {
                            condStr = condStr + " OR ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                        }
                        if (i == pProductTypes.Count - 1)
                        {
                            condStr = condStr + ")";
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < pProductTypes.Count; i++)
                {
                    if (i == 0)
                    {
                        condStr = condStr + " AND (ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                    }
                    else
                    {
                        condStr = condStr + " OR ProductID IN (SELECT ProductID From SdlProducts (NOLOCK) WHERE ProductTypeID = " + pProductTypes[i].TypeID.ToString() + ")";
                    }
                    if (i == pProductTypes.Count - 1)
                    {
                        condStr = condStr + ")";
                    }
                }
            }

            return condStr;
        }
        
        /// <summary>
        /// Counts capacity from GarletorCache.Products rather than the database. Each active,
        /// visible accommodation product that passes the room or type filter adds one room plus the
        /// MaxPax of its first matching active product type. For example, 10 rooms whose type has
        /// MaxPax 2 give totalRooms 10 and totalMaxPax 20. Both outputs stay 0 when the cache has
        /// no products.
        /// </summary>
        private void getTotalRooms(out int totalRooms, out int totalMaxPax, List<TypeStruct> pProductTypes, OccGraphStruct pOccGraphStruct)
        {
            totalRooms = 0;
            totalMaxPax = 0;

            if (GarletorCache.Products != null)
            {
                foreach (SdhProduct P in GarletorCache.Products)
                {
                    if (P.IsActive && GarletorCache.IsAccommodation(P.ProductID) && (!P.IsHidden))
                    {
                        if (pOccGraphStruct.Product)
                        {
                            // In Product mode only a chosen Room narrows the count; with Room at
                            // -1, every accommodation product counts whatever pProductTypes holds.
                            if (pOccGraphStruct.Room > -1 && P.ProductID != pOccGraphStruct.Room)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Find returns the default value when no entry matches, so products
                            // whose type is not listed, or is listed with a TypeID of zero or
                            // less, are skipped.
                            if (pProductTypes.Find(delegate(TypeStruct PT) { return PT.TypeID == P.ProductTypeID; }).TypeID <= 0)
                            {
                                continue;
                            }
                        }

                        totalRooms++;

                        // A room whose type has no active entry in GarletorCache.ProductTypes
                        // still counts as a room but adds no beds.
                        foreach (var productType in GarletorCache.ProductTypes)
                        {
                            if (productType.ProductTypeID == P.ProductTypeID && productType.IsActive)
                            {
                                totalMaxPax += productType.MaxPax;
                                break;
                            }
                        }        
                    }
                }
            }
        }

        /// <summary>
        /// Sums the per-night items into range totals and occupancy percentages and stores them in
        /// mRefreshCalculateViewData. pOccGraphStruct is a struct passed by value, so the
        /// assignments below change only the local copy; the final field assignment is what carries
        /// them back to CalcOccupancyGraph.
        /// </summary>
        private void viewOccDetails(OccItem[] pItemArray, List<TypeStruct> pProductTypes, OccGraphStruct pOccGraphStruct)
        {
            //do calculations
            int adultTotal = 0;
            int childTotal1 = 0;
            int childTotal2 = 0;
            int childTotal3 = 0;
            int roomCnt = 0;
            int paxCnt = 0;
            decimal revTotal = 0;
            decimal total = 0;
            int childTotal = 0;

            int totalMaxRooms = 0;
            int totalMaxPax = 0;

            int totalRooms, totalMaxPax2;
            // TotalRooms and TotalBeds report one night's capacity, while the percentages divide
            // by the per-night capacities summed across the range.
            getTotalRooms(out totalRooms, out totalMaxPax2, pProductTypes, pOccGraphStruct);

            for (int i = 0; i < pItemArray.Length; i++)
            {
                adultTotal = adultTotal + pItemArray[i].mAdults;
                childTotal1 = childTotal1 + pItemArray[i].mChild1;
                childTotal2 = childTotal2 + pItemArray[i].mChild2;
                childTotal3 = childTotal3 + pItemArray[i].mChild3;
                roomCnt = roomCnt + pItemArray[i].mRooms;
                paxCnt = paxCnt + pItemArray[i].mAdults + pItemArray[i].mChild1 + pItemArray[i].mChild2 + pItemArray[i].mChild3;
                revTotal = revTotal + pItemArray[i].mAccValue;

                totalMaxRooms = totalMaxRooms + pItemArray[i].mMaxRooms;
                totalMaxPax = totalMaxPax + pItemArray[i].mMaxPax;

                // Recomputed from the running band totals on each pass, so after the loop it holds
                // the children for the whole range.
                childTotal = childTotal1 + childTotal2 + childTotal3;
            }

            //update statistics structure with calculation results
            pOccGraphStruct.AdultNight = adultTotal;
            pOccGraphStruct.ChildrenNight = childTotal;
            pOccGraphStruct.AccValue = revTotal;
            pOccGraphStruct.RoomNights = roomCnt;
            pOccGraphStruct.BedNights = paxCnt;
            pOccGraphStruct.TotalRooms = totalRooms;
            pOccGraphStruct.TotalBeds = totalMaxPax2;

            //calculate occupancy
            if (totalRooms > 0)
            {
                // For example, 3 nights with mMaxRooms 18 each give a capacity of 54, and 27 room
                // nights yield 50. A zero summed capacity is divided as 1, which avoids a decimal
                // divide-by-zero exception.
                total = (Decimal)100 * roomCnt / (totalMaxRooms == 0 ? 1 : totalMaxRooms);
                pOccGraphStruct.RoomOcc = total;
            }
            else
            {
                pOccGraphStruct.RoomOcc = 0.00M;
            }

            // Bed occupancy follows the same rule: it is gated on the undeducted bed count but
            // divides by the summed per-night mMaxPax.
            if (totalMaxPax2 > 0)
            {
                total = (Decimal)100 * paxCnt / (totalMaxPax == 0 ? 1 : totalMaxPax);
                pOccGraphStruct.BedOcc = total;
            }
            else
            {
                pOccGraphStruct.BedOcc = 0.00M;
            }

            mRefreshCalculateViewData = pOccGraphStruct;
        }

        /// <summary>
        /// Writes the header lines and the per-night table into mExcelView and accumulates a grand
        /// totals row. It leaves mRow one past the totals row, which printGraph relies on.
        /// </summary>
        private void printOccDetails(OccItem[] pItemArray)
        {
            //do calculations
            int adultTotal = 0;
            int childTotal1 = 0;
            int childTotal2 = 0;
            int childTotal3 = 0;
            int roomCnt = 0;
            int paxCnt = 0;
            decimal revTotal = 0;

            int childTotal = 0;

            int totalMaxRooms = 0;
            int totalMaxPax = 0;

            mExcelView.setPageOrientation(true);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol, GarletorCache.ActiveVenue.Name);
            mRow++;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol, "Occupancy for " + mStartDate.Date.ToString("dd/MM/yyyy") + " to " + mEndDate.Date.ToString("dd/MM/yyyy"));
            mRow++;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol, "Generated on " + DateTime.Now.ToString("dd/MM/yyyy  HH:mm:ss"));
            mRow++;

            mExcelView.setCellValue(mRow++, mCol, "Occupancy Graph for user specified criteria.");

            mRow++;
            mCol = 1;
            // The table header always sits on row 47 whatever was written above, so rows 5 to 46
            // stay empty. Data starts at row 48, the first row of the chart ranges in printGraph.
            mRow = 47;

            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol, "Date");
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 20);
            
            mExcelView.setCellValue(mRow, mCol, "Room Nights");
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 16);
                // Column C is hidden and holds free rooms per night; the room chart reads it as
                // its second series.
                mExcelView.setColWidthHidden(mCol);
                mExcelView.setColFormat(mCol++, "0");
           
            mExcelView.setCellValue(mRow, mCol, "Bed Nights");
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 16);
                // Column E is hidden likewise and holds free beds per night for the bed chart.
                mExcelView.setColWidthHidden(mCol);
                mExcelView.setColFormat(mCol++, "0");

            mExcelView.setCellValue(mRow, mCol, "Adults Per Night");
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 16);

            // Child band headings use the venue's own labels and are written as text-formatted
            // cells.
            mExcelView.setCellFormatText(mRow, mCol);
            mExcelView.setCellValue(mRow, mCol, GarletorCache.ActiveVenue.Child1Text);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 17);

            mExcelView.setCellFormatText(mRow, mCol);
            mExcelView.setCellValue(mRow, mCol, GarletorCache.ActiveVenue.Child2Text);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 17);

            mExcelView.setCellFormatText(mRow, mCol);
            mExcelView.setCellValue(mRow, mCol, GarletorCache.ActiveVenue.Child3Text);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 17);

            mExcelView.setCellValue(mRow, mCol, "Room Nights %");
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 12);

            mExcelView.setCellValue(mRow, mCol, "Bed Nights %");
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 10);

            mExcelView.setCellValue(mRow++, mCol, "Acc Value");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat()); 
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColWidth(mCol++, 16);

            // One row per night starting from mStartDate; the columns follow the header order
            // above, with free rooms and free beds in the hidden columns.
            for (int i = 0; i < pItemArray.Length; i++)
            {
                mCol = 1; 
                mExcelView.setCellValue(mRow, mCol++, mStartDate.AddDays(i).ToString("dd/MM/yyyy"));
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mRooms);
                // Free rooms are the night's capacity minus rooms occupied, for example 18 - 12 =
                // 6.
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mMaxRooms - pItemArray[i].mRooms);
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mAdults + pItemArray[i].mChild1 + pItemArray[i].mChild2 + pItemArray[i].mChild3);
                // Free beds are the night's bed capacity minus all guests, adults plus the three
                // child bands.
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mMaxPax - (pItemArray[i].mAdults + pItemArray[i].mChild1 + pItemArray[i].mChild2 + pItemArray[i].mChild3));
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mAdults);
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mChild1);
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mChild2);
                mExcelView.setCellValue(mRow, mCol++, pItemArray[i].mChild3);
                // Per-night percentages treat a zero capacity as 1 and are written as text with
                // two decimals, as is the accommodation value.
                mExcelView.setCellValue(mRow, mCol++, (((double)pItemArray[i].mRooms / (pItemArray[i].mMaxRooms == 0 ? 1 : pItemArray[i].mMaxRooms)) * 100).ToString("0.00"));
                mExcelView.setCellValue(mRow, mCol++, (((double)(pItemArray[i].mAdults + pItemArray[i].mChild1 + pItemArray[i].mChild2 + pItemArray[i].mChild3) / (pItemArray[i].mMaxPax == 0 ? 1 : pItemArray[i].mMaxPax)) * 100).ToString("0.00"));
                mExcelView.setCellValue(mRow++, mCol, pItemArray[i].mAccValue.ToString("0.00"));

                adultTotal = adultTotal + pItemArray[i].mAdults;
                childTotal = childTotal + pItemArray[i].mChild1 + pItemArray[i].mChild2 + pItemArray[i].mChild3;
                roomCnt = roomCnt + pItemArray[i].mRooms;
                paxCnt = paxCnt + pItemArray[i].mAdults + pItemArray[i].mChild1 + pItemArray[i].mChild2 + pItemArray[i].mChild3;
                revTotal = revTotal + pItemArray[i].mAccValue;

                childTotal1 += pItemArray[i].mChild1;
                childTotal2 += pItemArray[i].mChild2;
                childTotal3 += pItemArray[i].mChild3;

                totalMaxRooms = totalMaxRooms + pItemArray[i].mMaxRooms;
                totalMaxPax = totalMaxPax + pItemArray[i].mMaxPax;
            }

            // The totals row goes directly under the last night, so its row is mRow after the
            // loop.
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol++, "Grand Totals");

            mExcelView.setCellValue(mRow, mCol++, roomCnt);
            // Skips the hidden free-room and free-bed columns, which get no total.
            mCol++; 
            mExcelView.setCellValue(mRow, mCol++, paxCnt);
            mCol++; 
            mExcelView.setCellValue(mRow, mCol++, adultTotal);
            mExcelView.setCellValue(mRow, mCol++, childTotal1);
            mExcelView.setCellValue(mRow, mCol++, childTotal2);
            mExcelView.setCellValue(mRow, mCol++, childTotal3);
            // Grand percentages divide by the summed per-night capacities, matching
            // viewOccDetails; for example, 27 of 54 gives 50.00.
            mExcelView.setCellValue(mRow, mCol++, (((double)roomCnt / totalMaxRooms)  * 100).ToString("0.00"));
            mExcelView.setCellValue(mRow, mCol++, (((double)paxCnt / totalMaxPax) * 100).ToString("0.00"));
            mExcelView.setCellValue(mRow++, mCol, revTotal.ToString("0.00"));
        }

        /// <summary>
        /// Adds two charts over table rows 48 to mRow - 2, the last night's row. With 3 nights,
        /// data fills rows 48 to 50, totals land on 51 and mRow is 52, so the range ends at 50 and
        /// leaves out the totals row.
        /// </summary>
        private void printGraph()
        {
            // The room chart plots columns B and C against the dates in A; the bed chart below
            // uses D and E.
            mExcelView.CreateChart(5, 60, 650, 450, "48", Convert.ToString(mRow - 2), "A", "B", "C", "Room Occupancy for " + mStartDate.ToString("dd MMMM yyyy") + " - " + mEndDate.ToString("dd MMMM yyyy"), ClosedXML.ChartTypes.xlLineStacked100);
            mExcelView.CreateChart(650, 60, 650, 450, "48", Convert.ToString(mRow - 2), "A", "D", "E", "Bed Occupancy for " + mStartDate.ToString("dd MMMM yyyy") + " - " + mEndDate.ToString("dd MMMM yyyy"), ClosedXML.ChartTypes.xlLineStacked100);
        }

        /// <summary>
        /// Returns mExcelView as bytes; its content comes from the constructor's run, since
        /// CalcOccupancyGraph leaves the spreadsheet unchanged.
        /// </summary>
        public Byte[] GetBytes()
        {
            return mExcelView.GetAsStreamBytes();
        }
        #endregion Public Methods

    }
}
