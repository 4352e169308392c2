/*
 * Builds the "Posted to Reservations" spreadsheet report. It writes a bold header of eleven
 * columns, then one row per uncancelled point-of-sale transaction posted to a reservation within
 * the inclusive date range, then a bold total row. The query returns twelve values, and the fill
 * loop reads them by index out of SELECT order: index 10 fills Room Name, and indexes 4 and 5 are
 * merged into Room Account. The fields mRow and mCol are the cell cursor used by every step. The
 * finished sheet is passed to ReportConverter, and its result is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using SBase;
using GarletorUtils;
using GarletorUtils.Structs;


namespace TorteBex.Transactions
{
    public class PostedToReservations
    {
        /// <summary>
        /// Cell cursor counted from 1; the header begins at row 1, column 1.
        /// </summary>
        private int mRow = 1;
        private int mCol = 1;
        private ClosedXML mExcelView;

        /// <summary>
        /// When pUserID is above zero, only that user's rows are returned, compared against the
        /// originating user if present and the recording user otherwise; zero or less includes all
        /// users.
        /// </summary>
        public Report GetPostedToReservationReport(DateTime pStartDate, DateTime pEndDate, int pUserID)
        {
            List<string> lNotes;
            string lSQLQuery;
            List<DBParam> lParams;
            DBParam lParam;
            DataTable lDataTable;
            decimal lTotalAmount = 0;

            mExcelView = new ClosedXML("Posted to Reservations");
            lNotes = new List<string> { "Transactions posted to reservations for a user defined period." };

            //Creating columns
            mExcelView.setColFormat(mCol, "dd/MM/yyyy mm:HH");
            // Each block styles one column and writes its header before mCol++ advances; after the
            // eleventh column mCol is 12.
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "Date Created");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy mm:HH");
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "Date Closed");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Terminal");

            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "Room Name");

            mExcelView.setColWidth(mCol, 26);
            mExcelView.setCellValue(mRow, mCol++, "Room Account");

            mExcelView.setColWidth(mCol, 30);
            mExcelView.setCellValue(mRow, mCol++, "Product");

            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol++, "Quantity");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Amount");

            mExcelView.setColWidth(mCol, 26);
            mExcelView.setCellValue(mRow, mCol++, "User");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColWidth(mCol, 26);
            mExcelView.setCellValue(mRow, mCol++, "Table Number");

            mExcelView.setRowFontBold(mRow);

            //Creating SQL Query and parameters
            lSQLQuery = "SELECT T.DateCreated,ISNULL((SELECT P.Closed_Date FROM SdPosTabs P (NOLOCK) WHERE P.PosTabID = T.POSTabID),T.DateCreated),T.POSTerminalIds,ISNULL(T.ReservationID,(SELECT P.ExternalReservationID FROM SdPosTabs P (NOLOCK) WHERE P.PosTabID = T.POSTabID)),(SELECT ISNULL(C.FirstName,'') + ' ' + ISNULL(C.LastName, '') FROM " + GarletorCache.GetSharedTableName("SdContacts") + " C WITH (NOLOCK) WHERE C.ContactID = T.ContactID),(SELECT A.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " A WITH (NOLOCK) WHERE A.AccountID = T.AccountID),T.Comments,T.Quantity,T.Amount,(SELECT ISNULL(U.FirstName,'') + ' ' + ISNULL(U.LastName,'') FROM SdUsers U WITH (NOLOCK) WHERE U.UserID = ISNULL(T.Originator_UserID, T.UserID)),(SELECT (ISNULL(P.Name,'') + ' - ' + ISNULL(P.Description,'')) FROM GarletorProducts P WITH (NOLOCK) WHERE P.ProductID = (SELECT R.ProductID FROM SdReservations R WITH (NOLOCK) WHERE R.ReservationID=T.ReservationID)),ISNULL((SELECT P.Name FROM SdPosTabs P (NOLOCK) WHERE P.PosTabID = T.POSTabID),T.POSReceipt) FROM SdTransactions T WITH (NOLOCK) WHERE T.Cancel_TransactionID IS NULL AND ((T.ReservationID IS NOT NULL AND (T.POSReceipt IS NOT NULL OR T.POSTabID IS NOT NULL)) OR (T.POSTabID IS NOT NULL AND T.POSTabID IN (SELECT P.POSTabID FROM SdPosTabs P WITH (NOLOCK) WHERE P.POSTabID=T.POSTabID AND P.ExternalReservationID IS NOT NULL))) AND T.DateCreated >= @StartDate AND T.DateCreated <= @EndDate";
            // The filter text and the @UserID parameter below are guarded by the same test and
            // must stay paired.
            if (pUserID > 0)
            {
                lSQLQuery += " AND ISNULL(T.Originator_UserID, T.UserID) = @UserID";
            }
            // ORDER BY goes last so that it follows the optional user condition.
            lSQLQuery += " ORDER BY T.DateCreated";
            lParams = new List<DBParam>();
            lParam = new DBParam { DBType = DbType.DateTime, Name = "@StartDate", Value = pStartDate };
            lParams.Add(lParam);
            lParam = new DBParam { DBType = DbType.DateTime, Name = "@EndDate", Value = pEndDate };
            lParams.Add(lParam);
            if (pUserID > 0)
            {
                lParam = new DBParam { DBType = DbType.Int32, Name = "@UserID", Value = pUserID };
                lParams.Add(lParam);
            }

            //Sending SQL Query and parameters to Database and getting data.
            lDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQLQuery, lParams));
            
            //Filling data into excel
            foreach (DataRow row in lDataTable.Rows)
            {
                // Start each data row at column 1 on a new row.
                mRow++;
                mCol = 1;

                mExcelView.setCellFormat(mRow, mCol, "dd/MM/yyyy HH:mm:ss");
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[0]));

                mExcelView.setCellFormat(mRow, mCol, "dd/MM/yyyy HH:mm:ss");
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[1]));

                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[2]));

                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(row[3]));

                // Room Name is written fifth but comes from index 10, the reservation's product
                // text.
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[10]));

                string lGuestFolio = SBase.Utils.SQLObjectGetString(row[4]);
                string lRoomFolio = SBase.Utils.SQLObjectGetString(row[5]);

                // The account name is preferred; when it comes back null or empty, the contact's
                // full name is shown instead.
                mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(lRoomFolio) ? lGuestFolio : lRoomFolio);
                
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[6]));

                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(row[7]));

                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(row[8]));
                // The total adds the same decimal that was written to the Amount cell.
                lTotalAmount += SBase.Utils.SQLObjectGetDecimal(row[8]);

                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[9]));

                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[11]));
            }

            // mCol is 12 after the eleventh column, with or without data rows, so subtracting 3
            // gives column 9 (Amount), and "Total :" goes in column 8 (Quantity). With no rows, a
            // total of 0 is written on row 2.
            mCol -= 3;
            mRow++;
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol, lTotalAmount);
            mExcelView.setCellValue(mRow, mCol - 1, "Total :");
            mExcelView.setRowFontBold(mRow);
          
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, "Posted to Reservations", lNotes, pStartDate, pEndDate);
        }
    }
}
