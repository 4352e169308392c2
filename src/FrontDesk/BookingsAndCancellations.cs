/*
 * Builds a two-section spreadsheet report of reservations for a date range: a Bookings list of new
 * reservations and a Cancellations list of inactive ones, each ending in a totals row.
 * BookingsAndCancellationsReport creates the sheet wrapper and writes the bookings header.
 * BookingsCancellations then runs two SQL queries and writes both sections, calling
 * printCancelledBookingsHeaderInfo between them, and the sheet is converted into a Report. The
 * steps share the current row and column, the row where cancellations start, and five running
 * totals, so they must run in that order on the same object. A flag switches both queries from
 * created or cancelled date to arrival date for filtering and sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SBase;
using TorteBex;
using DatabaseHandlers;
using System.Data;
using GarletorUtils;
using GarletorUtils.Structs;
using ProductTypeType = GarletorUtils.Enums.ProductTypeTypes;
using ReservationStatus = GarletorUtils.Enums.ReservationStatusEnum;
using System.Drawing;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace TorteBex.FrontDesk
{
    /// <summary>
    /// Keeps the sheet and the write position as instance state instead of passing them between
    /// methods. A run starts writing from the current mRow, which is 0 on a new instance, so the
    /// first title lands in row 1.
    /// </summary>
    public class BookingsAndCancellations
    {

        /// <summary>
        /// Every header and data call writes into this. It is null until the report method creates
        /// it, so the private methods cannot run before that.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Set to 1 at the start of each header row and each data row, then post-incremented after
        /// each cell, so cells fill left to right.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Advanced before each header row and after each data row, so after the bookings loop it
        /// points at the first free row, which receives the bookings totals.
        /// </summary>
        private int mRow;
        /// <summary>
        /// Seeded from the bookings totals row so the cancellations section starts directly below
        /// it; advanced only for rows actually written.
        /// </summary>
        private int mCancelledRow;
        /// <summary>
        /// Running sums for the Guest Balance, Company Balance, accommodation, conference and
        /// extras totals of the section being written. All five are zeroed between the two sections
        /// so the cancellation totals exclude bookings.
        /// </summary>
        decimal mTotGuestBal;
        decimal mTotCompanyBal;
        /// <summary>
        /// Adds whichever accommodation source was chosen for each row, so it matches the visible
        /// column rather than any one query column.
        /// </summary>
        decimal mTotAccVal;
        decimal mTotConfVal;
        decimal mTotExtrasVal;

        /// <summary>
        /// Returns the finished report for the range. When pFilter is true, both sections are
        /// selected and ordered by arrival date; when false, bookings use the created date and
        /// cancellations use the cancel date. Dates are treated as whole days: the queries drop the
        /// time of pStartDate and widen pEndDate to 23:59:59.
        /// </summary>
        public Report BookingsAndCancellationsReport(DateTime pStartDate, DateTime pEndDate, bool pFilter)
        {
          
                string vTitle;
                List<string> vSubTitles = new List<string>();

               //Titles
                vTitle = "Bookings And Cancellations";
                // Passed with the title to the converter, which also receives the raw start and
                // end dates, not the widened end used in the queries.
                vSubTitles.Add("This report generates a list of all newly created and cancelled reservations where the reservation created or cancelled date falls between the user specified time period. Start & End dates are inclusive");

                // Created on each call before any writer runs. The header and loading steps below
                // depend on it and on the order: title, header, then data.
                mExcelView = new ClosedXML("Bookings And Cancellations");

              
                //Headers
                printBookingsHeaderInfo();

                //Load Bookings
                BookingsCancellations(pStartDate, pEndDate, pFilter);

                //Convert to excel into the excel format to be sent to the client.
               
                return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, vTitle, vSubTitles, pStartDate, pEndDate);

               
        }

        /// <summary>
        /// Writes the Bookings title in the next row with a thin black border, then one bold header
        /// row of 17 columns. For each column it sets width and alignment, and for the three date
        /// columns a dd/MM/yyyy format. On a new instance the title goes in row 1 and the headers
        /// in row 2, so data starts in row 3. This column order must match the order the bookings
        /// loop writes cells and the fixed column numbers of its totals row: 9 and 10 for balances,
        /// 14 accommodation, 16 conference, 17 extras.
        /// </summary>
        private void printBookingsHeaderInfo() 
        {
            mCol = 1;
            // Pre-increment puts the title in the row after the last one written.
            mRow++;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellBordersThin(mRow, mCol, Color.Black);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol, "Bookings");
            mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
           
            mRow++;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol, "Folio");
            // Post-incrementing inside the alignment call moves to the next column for the
            // following header cell. Every later header cell repeats this pattern.
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Room Description");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            // Column-level date format for Arrival; Departure and Date Created get the same
            // format.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol, "Arrival");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol, "Departure");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Guest");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setCellValue(mRow, mCol, "Adults");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Center);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setCellValue(mRow, mCol, "Children");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Center);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Booked By");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Guest Balance");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Company Balance");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Username");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Business Source");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol, "Date Created");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setCellValue(mRow, mCol, "Accommodation Value");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 10);
            // BN is computed by the query as stay days times people and is written as a plain
            // number, not currency.
            mExcelView.setCellValue(mRow, mCol, "BN");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Conference Value");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Extras Value");
            mExcelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);

            mCancelledRow = mRow;

        }

        /// <summary>
        /// Builds and runs two parameterised SQL queries, one for bookings and one for
        /// cancellations, then writes each result set as rows followed by a totals row. Both
        /// queries run before anything is written and outside the try block, so a query error
        /// leaves the sheet with only its header. Values are read from each row by position, so the
        /// SELECT list order is a contract with the writing loops below.
        /// </summary>
        private void BookingsCancellations(DateTime pStartDate, DateTime pEndDate, bool pFilter)
        {
            //Variables
            string vQuery = "";
            string vSubQuery = "";

            // Holds the name GarletorCache returns for the shared contacts table, not a query. It
            // is spliced into the guest-name subquery in place of a fixed table name, and the
            // accounts table is resolved the same way inline.
            vQuery = GarletorCache.GetSharedTableName("SdContacts");
            // Bookings SELECT, read by position: 0 ReservationID, 1 product description, 2
            // arrival, 3 departure, 4 guest last name, 5 adults, 6 the three child counts added, 7
            // linked account name, 8 guest balance from non-cancelled transactions with no
            // account, 9 company balance from non-cancelled transactions with an account, 10 name
            // of the cancelling user, 11 referral name, 12 created date, 13 cancel date, 14 cancel
            // reason.
            vSubQuery = "SELECT SdReservations.ReservationID,(SELECT Description from GarletorProducts (NOLOCK) where ProductID = SdReservations.ProductID) as Description," +
                "SdReservations.DateArrival,SdReservations.DateDepart,(SELECT ISNULL(" + vQuery + ".Lastname,'')" +
                " FROM " + vQuery + " (NOLOCK) WHERE " + vQuery + ".Contactid=SdReservations.ContactID) AS guest,SdReservations.Adults,(SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3) AS children,(SELECT "+GarletorCache.GetSharedTableName("SdAccounts")+".Name" +
                " FROM "+GarletorCache.GetSharedTableName("SdAccounts")+" (NOLOCK) WHERE "+GarletorCache.GetSharedTableName("SdAccounts")+".AccountID=SdReservations.Other_AccountID) AS account" +

                //Guest Balance
                ",(SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.AccountID IS NULL) AS guest" +
                ",(SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.AccountID IS NOT NULL) AS comp" +
                //Cancelled By
                ",(SELECT (ISNULL(SdUsers.Lastname,'') + ' ' + ISNULL(SdUsers.Firstname,'')) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdReservations.Cancel_UserID) AS username" +
                //Ref
                ",GarletorReferals.Name,SdReservations.DateCreated" +
                //Cancel Date
                ",CancelDate,CancelReason" +


                ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NULL AND T.ReservationID = SdReservations.ReservationID AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN (SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType = " + (int)ProductTypeType.Accommodation + "))))" +

                ",(SELECT SUM((DATEDIFF(D, BNResers.DateArrival, BNResers.DateDepart) * (BNResers.Adults + BNResers.Child1 + BNResers.Child2 + BNResers.Child3))) FROM SdReservations AS BNResers (NOLOCK) WHERE BNResers.ReservationID=SdReservations.ReservationID)" +

                ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NOT NULL AND T.ReservationID = SdReservations.ReservationID AND ((T.ChangeReason = SdReservations.CancelReason) OR(T.ChangeReason = 'Reservation was Auto-canceled by system, based on auto cancel settings.' AND SdReservations.CancelReason = 'Auto-canceled by system, based on auto cancel settings.')) AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN (SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType = " + (int)ProductTypeType.Accommodation + "))))" +
                 " ,SdReservations.IsActive "+

                  ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE T.ReservationID = SdReservations.ReservationID AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN(SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType= " + (int)ProductTypeType.Conference + ")))) " +

                  ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE T.ReservationID = SdReservations.Conf_ReservationID AND T.ProductID = SdReservations.ProductID AND T.Cancel_TransactionID IS NOT NULL AND SdReservations.IsConfRoom = 0 AND SdReservations.IsConference = 0  AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN(SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType= " + (int)ProductTypeType.Accommodation + "))))" +
                  ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NULL AND T.ReservationID = SdReservations.ReservationID AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN (SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType = " + (int)ProductTypeType.Extra + "))))" +
                 ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NOT NULL AND T.ReservationID = SdReservations.ReservationID AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN (SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType = " + (int)ProductTypeType.Extra + "))))" +
                
                
                " FROM SdReservations (NOLOCK)" +
                " INNER JOIN GarletorReferals (NOLOCK) ON GarletorReferals.ReferalID=SdReservations.ReferalID" +
                " WHERE ";

            //Filter query
            if (pFilter)
            {
                // Arrival-date mode: a reservation is listed when it arrives in the range,
                // whenever it was created.
                vSubQuery = vSubQuery + "SdReservations.DateArrival>=@StartDate AND SdReservations.DateArrival<=@EndDate";
            }
            else
            {
                // Default mode: a reservation is listed when it was created in the range, as the
                // report's subtitle describes.
                vSubQuery = vSubQuery + "SdReservations.DateCreated>=@StartDate AND SdReservations.DateCreated<=@EndDate";
            }
           
            // Applied in both modes: no-shows, conference-room reservations and reservations in
            // Waiting status are left out. IsActive is not tested, so a reservation created in
            // range and later cancelled appears here and also in the cancellations section when
            // its cancel date qualifies.
            vSubQuery += " AND SdReservations.NoShow =" + DatabaseHandler.SQLBoolean(false) +
                    " AND SdReservations.IsConfRoom =" + DatabaseHandler.SQLBoolean(false) + 
                    " AND SdReservations.ReservationStatusID !=" + (int)ReservationStatus.Waiting;


            // The sort key follows the filter column, so rows appear in order of the same date the
            // range applies to.
            if (pFilter)
            {
                vSubQuery = vSubQuery + " ORDER BY SdReservations.DateArrival ASC";
            }
            else
            {
                vSubQuery = vSubQuery + " ORDER BY SdReservations.DateCreated ASC";
            }
            //Add parameters
            List<DBParam> vParamList = new List<DBParam>();
            DBParam vParam = new DBParam();

            vParam.Name = "@StartDate";
            vParam.DBType = DbType.DateTime;
            // Midnight of the start day, so any time part passed in is ignored.
            vParam.Value = pStartDate.Date;
            vParamList.Add(vParam);

            vParam.Name = "@EndDate";
            vParam.DBType = DbType.DateTime;
            // End of the end day, so that day's own records are included. For example, an end of
            // 10:15 on some day becomes 23:59:59 of that day.
            vParam.Value = pEndDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            vParamList.Add(vParam);

         

            // Remaining bookings columns by position: 15 live accommodation charges, 16 BN as stay
            // days times people, 17 cancelled accommodation whose change reason matches the cancel
            // reason or the auto-cancel text pair, 18 IsActive, 19 all conference charges whether
            // cancelled or not, 20 cancelled accommodation of the same product on the linked
            // conference reservation, only when this one is neither a conference room nor a
            // conference, 21 live extras, 22 cancelled extras. Live means Cancel_TransactionID is
            // null. Charge kinds are picked by the product type of each transaction's product.
            DataTable vDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSubQuery, vParamList));
         
            string vCancellationsQuery = "";
            // The variable holds the contacts table name first. The string assigned next is fully
            // built before the assignment, so each reference to the variable inside it reads the
            // table name, not the query.
            vCancellationsQuery = GarletorCache.GetSharedTableName("SdContacts");

            /// *********  Cancellations  ****************************************** ///

            vCancellationsQuery = "SELECT SdReservations.ReservationID,(SELECT Description from GarletorProducts (NOLOCK) where ProductID = SdReservations.ProductID) as Description," +
                "SdReservations.DateArrival,SdReservations.DateDepart,(SELECT ISNULL(" + vCancellationsQuery + ".Lastname,'')" +
                " FROM " + vCancellationsQuery + " (NOLOCK) WHERE " + vCancellationsQuery + ".Contactid=SdReservations.ContactID) AS guest,SdReservations.Adults,(SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3) AS children,(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name" +
                " FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdReservations.Other_AccountID) AS account" +

                //Guest Balance
                ",(SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.AccountID IS NULL) AS guest" +
                ",(SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.AccountID IS NOT NULL) AS comp" +
                //Cancelled By
                ",(SELECT (ISNULL(SdUsers.Lastname,'') + ' ' + ISNULL(SdUsers.Firstname,'')) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID=SdReservations.Cancel_UserID) AS username" +
                //Ref
                ",GarletorReferals.Name,SdReservations.DateCreated" +
                //Cancel Date
                ",CancelDate,CancelReason" +

                ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NOT NULL AND T.ReservationID = SdReservations.ReservationID AND ((T.ChangeReason = SdReservations.CancelReason) OR(T.ChangeReason = 'Reservation was Auto-canceled by system, based on auto cancel settings.' AND SdReservations.CancelReason = 'Auto-canceled by system, based on auto cancel settings.')) AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN (SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType ="+ (int)ProductTypeType.Accommodation +"))))" +

                ",(SELECT SUM((DATEDIFF(D, BNResers.DateArrival, BNResers.DateDepart) * (BNResers.Adults + BNResers.Child1 + BNResers.Child2 + BNResers.Child3))) FROM SdReservations AS BNResers (NOLOCK) WHERE BNResers.ReservationID=SdReservations.ReservationID) "+

                ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NOT NULL AND T.ReservationID = SdReservations.ReservationID AND((T.ChangeReason = 'Conference Cancelled') OR(T.ChangeReason = 'Reservation was Auto-canceled by system, based on auto cancel settings.' AND SdReservations.CancelReason = 'Auto-canceled by system, based on auto cancel settings.')) AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN(SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType ="+ (int)ProductTypeType.Conference + ")))) " +


                //Conference
                   ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE T.ReservationID = SdReservations.Conf_ReservationID AND T.ProductID = SdReservations.ProductID AND T.Cancel_TransactionID IS NOT NULL AND SdReservations.IsConfRoom = 0 AND SdReservations.IsConference = 0  AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN(SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType= " + (int)ProductTypeType.Accommodation + "))))" +
                  ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NOT NULL AND T.ReservationID = SdReservations.ReservationID AND ((T.ChangeReason = SdReservations.CancelReason) OR(T.ChangeReason = 'Reservation was Auto-canceled by system, based on auto cancel settings.' AND SdReservations.CancelReason = 'Auto-canceled by system, based on auto cancel settings.')) AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN (SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType =" + (int)ProductTypeType.Extra + ")))) " +
                  ",(SELECT SUM(T.Amount) FROM SdTransactions T WHERE Cancel_TransactionID IS NOT NULL AND T.ReservationID = SdReservations.ReservationID AND((T.ChangeReason = 'Conference Cancelled') OR(T.ChangeReason = 'Reservation was Auto-canceled by system, based on auto cancel settings.' AND SdReservations.CancelReason = 'Auto-canceled by system, based on auto cancel settings.')) AND(((SELECT GarletorProducts.ProductTypeID FROM GarletorProducts(NOLOCK) WHERE GarletorProducts.ProductID = T.ProductID) IN(SELECT GarletorProductTypes.ProductTypeID FROM GarletorProductTypes(NOLOCK) WHERE GarletorProductTypes.ProductTypeType ="+ (int)ProductTypeType.Extra +"))))" +

                " FROM SdReservations (NOLOCK)" +
                " INNER JOIN GarletorReferals (NOLOCK) ON GarletorReferals.ReferalID=SdReservations.ReferalID" +
              " WHERE ";

            //Filter query
            if (pFilter)
            {
                // Arrival-date mode applies to cancellations too: any inactive reservation
                // arriving in the range is listed, whenever it was cancelled.
                vCancellationsQuery = vCancellationsQuery + "SdReservations.DateArrival>=@Start AND SdReservations.DateArrival<=@End";
            }
            else
            {
                // Default mode: a reservation is listed by the day it was cancelled, with the same
                // whole-day bounds as bookings.
                vCancellationsQuery = vCancellationsQuery + "SdReservations.CancelDate>=@Start AND SdReservations.CancelDate<=@End";
            }

            // Adds IsActive = false to the bookings exclusions, so only reservations that are no
            // longer active qualify.
            vCancellationsQuery += " AND SdReservations.IsActive ="+DatabaseHandler.SQLBoolean(false)+" AND SdReservations.NoShow = "+ DatabaseHandler.SQLBoolean(false)+" AND SdReservations.IsConfRoom ="+DatabaseHandler.SQLBoolean(false)+" AND SdReservations.ReservationStatusID !=" + (int)ReservationStatus.Waiting;


            if (pFilter)
            {
                vCancellationsQuery = vCancellationsQuery + " ORDER BY SdReservations.DateArrival ASC";
            }
            else
            {
                // Ordered by cancel date, so the section reads in the order the cancellations
                // happened.
                vCancellationsQuery = vCancellationsQuery + " ORDER BY SdReservations.CancelDate ASC";
            }

            //Add parameters
            List<DBParam> vCancealltationsParamList = new List<DBParam>();
            DBParam vCancellationParam = new DBParam();

            // Uses the names @Start and @End, separate from the bookings query, but with the same
            // whole-day bounds.
            vCancellationParam.Name = "@Start";
            vCancellationParam.DBType = DbType.DateTime;
            vCancellationParam.Value = pStartDate.Date;
            vCancealltationsParamList.Add(vCancellationParam);

            vCancellationParam.Name = "@End";
            vCancellationParam.DBType = DbType.DateTime;
            vCancellationParam.Value = pEndDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            vCancealltationsParamList.Add(vCancellationParam);



            // Cancellations SELECT shares positions 0 to 14 and 16 with bookings. Position 15 is
            // cancelled accommodation with matching reason. Position 17 is cancelled conference
            // charges whose reason is Conference Cancelled or the auto-cancel pair. Position 18 is
            // cancelled accommodation of the same product on the linked conference reservation.
            // Position 19 is cancelled extras with matching reason, and position 20 is cancelled
            // extras with the conference or auto-cancel reason. IsActive is not selected, so from
            // position 17 on the meanings differ from the bookings list.
            DataTable vCancellationsDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vCancellationsQuery, vCancealltationsParamList));
            // Only the sheet writing is inside the try; the two queries above are not.
            try
            {
                // Moves past the header row. Each data row then advances mRow after it is written,
                // so after the loop mRow is the first free row.
                mRow++;
                foreach (DataRow vRow in vDataTable.Rows)
                {
                    // Restart at column 1 for each row; cells then fill columns 1 to 17 in header
                    // order.
                    mCol = 1;

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[0]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[1]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    // Dates are written as text from DateTime.ToString() in the current culture,
                    // under the dd/MM/yyyy column format set in the header.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[2]).ToString());

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[3]).ToString());

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[4]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Center);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[5]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Center);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[6]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    // Booked By falls back to the word Guest when the reservation's linked account
                    // name reads back empty.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[7]) != "" ? SBase.Utils.SQLObjectGetString(vRow[7]) : "Guest");

                    // The currency format is set on the column by index on every row. The totals
                    // written later to column 9 sit in the same column.
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[8]));
                    // Feeds the Guest Balance total in column 9 by reading the same query value
                    // again rather than the cell.
                    mTotGuestBal += SBase.Utils.SQLObjectGetDecimal(vRow[8]);

                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[9]));
                    mTotCompanyBal += SBase.Utils.SQLObjectGetDecimal(vRow[9]);

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    // Under Username, this writes the name of the user in the reservation's
                    // Cancel_UserID, joined as last name, space, first name.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[10]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[11]));

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    // Unlike arrival and departure, Date Created also gets a per-cell dd/MM/yyyy
                    // format.
                    mExcelView.setCellFormat(mRow, mCol, "dd/MM/yyyy");
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[12]).ToString());

                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                    // Accommodation Value picks one source per row. It uses the linked conference
                    // reservation's cancelled accommodation (20) when nonzero. Otherwise it uses
                    // live accommodation (15) for an active reservation, else matching-reason
                    // cancelled accommodation (17). For example, with [20] = 0, IsActive true and
                    // [15] = 1200, it writes 1200 and adds 1200 to mTotAccVal. With [20] = 300 it
                    // writes 300 whatever IsActive is.
                    if (SBase.Utils.SQLObjectGetDecimal(vRow[20]) != 0)
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[20]));
                        mTotAccVal += SBase.Utils.SQLObjectGetDecimal(vRow[20]);
                    }
                    else if (SBase.Utils.SQLGetObjectBoolean(vRow[18]))
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[15]));
                        mTotAccVal += SBase.Utils.SQLObjectGetDecimal(vRow[15]);
                    }
                    else
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[17]));
                        mTotAccVal += SBase.Utils.SQLObjectGetDecimal(vRow[17]);
                    }

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    // BN from the query: a stay of 3 days with 2 adults and 1 child gives 3 × (2 +
                    // 1) = 9.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[16]));

                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                    // Conference Value is every conference charge on the reservation, cancelled or
                    // not, with no IsActive test.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[19]));
                    mTotConfVal += SBase.Utils.SQLObjectGetDecimal(vRow[19]);

                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                    // Extras follow IsActive alone: live extras (21) for an active reservation,
                    // cancelled extras (22) otherwise.
                    if (SBase.Utils.SQLGetObjectBoolean(vRow[18]))
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[21]));
                        mTotExtrasVal += SBase.Utils.SQLObjectGetDecimal(vRow[21]);
                    }
                    else
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[22]));
                        mTotExtrasVal += SBase.Utils.SQLObjectGetDecimal(vRow[22]);
                    }

                    mRow++;
                }

                // The totals row sits in the first free row after the data; with no bookings it
                // lands directly under the header. Its column numbers are fixed and must match the
                // header order: 9, 10, 14, 16, 17.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, "Totals");
                mExcelView.setCellAlignment(mRow, 9, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, 9, mTotGuestBal);
                mExcelView.setCellAlignment(mRow, 10, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, 10, mTotCompanyBal);

                mExcelView.setCellAlignment(mRow, 14, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, 14, mTotAccVal);
                mExcelView.setCellAlignment(mRow, 16, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, 16, mTotConfVal);
                mExcelView.setCellAlignment(mRow, 17, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, 17, mTotExtrasVal);

                // Anchors the cancellations section to the bookings totals row. With 4 bookings in
                // rows 3 to 6 and totals in row 7, the header method puts Cancellations in row 8
                // and column headings in row 9. The increment below then makes row 10 the first
                // cancellation row.
                mCancelledRow = mRow;

                printCancelledBookingsHeaderInfo();
                mCancelledRow++;
   
          
                // Zeroed after the bookings totals are written, so the cancellation totals count
                // only cancellation rows.
                mTotGuestBal = 0;
                mTotCompanyBal = 0;
                mTotAccVal = 0;
                mTotConfVal = 0;
                mTotExtrasVal = 0;

                foreach (DataRow vRow in vCancellationsDataTable.Rows)
                {
                    // A cancelled reservation whose cancel reason reads back empty is skipped
                    // entirely, so it is neither listed nor counted in the totals.
                    if ((SBase.Utils.SQLObjectGetString(vRow[14])) != "")
                    {
                        // Restart at column 1; this row fills 19 columns in the cancellations
                        // header order.
                        mCol = 1;

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[0]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[1]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[2]).ToString());

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[3]).ToString());

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[4]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Center);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[5]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Center);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[6]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[7]) != "" ? SBase.Utils.SQLObjectGetString(vRow[7]) : "Guest");

                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[8]));
                        mTotGuestBal += SBase.Utils.SQLObjectGetDecimal(vRow[8]);

                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[9]));
                        mTotCompanyBal += SBase.Utils.SQLObjectGetDecimal(vRow[9]);

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[10]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        // From column 12 the layout differs from bookings: cancel date, then
                        // reason, then business source and created date, which pushes the value
                        // columns two places to the right.
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[13]).ToString());

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[14]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetString(vRow[11]));

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellFormat(mCancelledRow, mCol, "dd/MM/yyyy");
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDateTime(vRow[12]).ToString());

                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Right);
                        // Accommodation Value for a cancellation uses the linked conference
                        // reservation's cancelled accommodation (18) when nonzero, else the
                        // matching-reason cancelled accommodation (15). For example, [18] = 0 and
                        // [15] = 800 writes 800.
                        if (SBase.Utils.SQLObjectGetDecimal(vRow[18]) != 0)
                        {
                            mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[18]));
                            mTotAccVal += SBase.Utils.SQLObjectGetDecimal(vRow[18]);
                        }
                        else
                        {
                            mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[15]));
                            mTotAccVal += SBase.Utils.SQLObjectGetDecimal(vRow[15]);
                        }
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Right);
                        // Conference Value comes before BN here, the reverse of the bookings
                        // layout; the cancellations header follows the same order.
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[17]));
                        mTotConfVal += SBase.Utils.SQLObjectGetDecimal(vRow[17]);

                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);
                        mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetId(vRow[16]));

                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Right);
                        // Extras use the conference or auto-cancel reason sum (20) when nonzero,
                        // else the matching-reason sum (19). Only one of the two is written, never
                        // their total.
                        if (SBase.Utils.SQLObjectGetDecimal(vRow[20]) != 0)
                        {
                            mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[20]));
                            mTotExtrasVal += SBase.Utils.SQLObjectGetDecimal(vRow[20]);
                        }
                        else
                        {
                            mExcelView.setCellValue(mCancelledRow, mCol++, SBase.Utils.SQLObjectGetDecimal(vRow[19]));
                            mTotExtrasVal += SBase.Utils.SQLObjectGetDecimal(vRow[19]);
                        }

                        mCancelledRow++;
                    }
                }
                // The totals row follows the last cancellation written, or sits directly under the
                // headings when none were written. Columns 9, 10, 16, 17 and 19 match the
                // cancellations header.
                mExcelView.setRowFontBold(mCancelledRow);
                mExcelView.setCellValue(mCancelledRow, 1, "Totals");
                mExcelView.setCellAlignment(mCancelledRow, 9, HorizontalAlignment.Right);
                mExcelView.setCellValue(mCancelledRow, 9, mTotGuestBal);
                mExcelView.setCellAlignment(mCancelledRow, 10, HorizontalAlignment.Right);
                mExcelView.setCellValue(mCancelledRow, 10, mTotCompanyBal);

                mExcelView.setCellAlignment(mCancelledRow, 16, HorizontalAlignment.Right);
                mExcelView.setCellValue(mCancelledRow, 16, mTotAccVal);
                mExcelView.setCellAlignment(mCancelledRow, 17, HorizontalAlignment.Right);
                mExcelView.setCellValue(mCancelledRow, 17, mTotConfVal);
                mExcelView.setCellAlignment(mCancelledRow, 19, HorizontalAlignment.Right);
                mExcelView.setCellValue(mCancelledRow, 19, mTotExtrasVal);

            }
            catch (Exception ex)
            {
                // The new exception keeps the message, and the original exception and its stack
                // trace stay reachable through InnerException.
                throw new Exception(ex.Message, ex);
            }

        }
        /// <summary>
        /// Writes the Cancellations title and a 19-column header row below the current
        /// mCancelledRow. It leaves mCancelledRow on the header row, so the caller's increment
        /// reaches the first data row. It sets width and format through the same column indexes the
        /// bookings header used, with different content in several of them. For example, column 12
        /// gets dd/MM/yyyy here for Date Cancelled, while in bookings that column holds Business
        /// Source.
        /// </summary>
        private void printCancelledBookingsHeaderInfo() 
        {
            mCol = 1;
            mCancelledRow++;
            // The border goes on column 1 by fixed number, the only cell of the title row.
            mExcelView.setCellBordersThin(mCancelledRow, 1, Color.Black);
            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mCancelledRow, mCol, "Cancellations");
            mExcelView.setCellAlignment(mCancelledRow, mCol, HorizontalAlignment.Left);

            mCancelledRow++;
            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mCancelledRow, mCol, "Folio");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Room Description");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mCancelledRow, mCol, "Arrival");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mCancelledRow, mCol, "Departure");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Guest");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setCellValue(mCancelledRow, mCol, "Adults");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Center);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setCellValue(mCancelledRow, mCol, "Children");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Center);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Booked By");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Guest Balance");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Company Balance");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Username");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mCancelledRow, mCol, "Date Cancelled");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Reason");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Business Source");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            // No column format is set for this Date Created column; the cancellations loop formats
            // each of its cells instead.
            mExcelView.setCellValue(mCancelledRow, mCol, "Date Created");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Accommodation Value");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Right); 
            
            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Conference Value");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Right);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mCancelledRow, mCol, "BN");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Left);

            mExcelView.setRowFontBold(mCancelledRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mCancelledRow, mCol, "Extras Value");
            mExcelView.setCellAlignment(mCancelledRow, mCol++, HorizontalAlignment.Right);
        }

    }
}
