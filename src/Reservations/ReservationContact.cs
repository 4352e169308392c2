/*
 * Builds a spreadsheet of active reservations whose stay overlaps two dates, with the guest's
 * contact details and the venue's configurable contact and reservation fields, then turns it into
 * a Report. The method writes a bold header row on row 1, runs one parameterised query joining
 * reservations to contacts, and writes one row per result in folio order. It then passes the
 * ClosedXML sheet to Converter.ConvertFromExcel. The query returns its fields in a different order
 * from the sheet's columns, so the row loop picks each field by index.
 */
using System;
using System.Collections.Generic;
using System.Text; using SBase;
using DatabaseHandlers;
using System.Windows.Forms;
using System.Data;
using GarletorUtils.Structs;
using TorteBex.ReportConverter;

namespace TorteBex.Reservations
{
    /// <summary>
    /// The sheet and a row/column cursor are fields, and each write moves mCol on. The method sets
    /// both back to 1 before writing.
    /// </summary>
    public class ReservationContact
    {
        private ClosedXML mExcelView;
        private int mCol;
        private int mRow;

        /// <summary>
        /// Returns the converted report. A failure is rethrown wrapped, and a null result table
        /// leaves only the header row.
        /// </summary>
        public Report ReservationContactReport(DateTime pStartDate, DateTime pEndDate)
        {
            string lReportName;
            List<string> lDescription = new List<string>();

            lReportName = "Reservation Contact";

            lDescription.Add("Reservation Contact");
            lDescription.Add("A list of no show reservations arriving between the user specified dates, along with the reservation details.");
            lDescription.Add("Items are arranged in ascending numerical order according to the folio number of each no show.");

            mExcelView = new ClosedXML("Reservation Contact");

            mCol = 1;
            // The header always goes on row 1 here, however many times the method has run on this
            // instance.
            mRow = 1;
            try
            {
                mExcelView.setPageOrientation(false);

                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol, "Folio");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setRowFontBold(mRow);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Arrival Date");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setRowFontBold(mRow);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Departure Date");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Guest Name");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Guest Surname");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColFormatText(mCol);
                mExcelView.setCellValue(mRow, mCol, "Mobile Number");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Email Address");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "City/Town");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                // The last six headings come from the active venue's configured labels, so their
                // text can differ from venue to venue.
                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.ActiveVenue.ContactText1);
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.ActiveVenue.ContactText2);
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.ActiveVenue.ReservationText1);
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.ActiveVenue.ReservationText2);
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.ActiveVenue.ReservationText3);
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, GarletorUtils.GarletorCache.ActiveVenue.ReservationText4);
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mRow++;

                #region Main query

                StringBuilder sql = new StringBuilder();
                // Field positions: 0 folio, 1 and 2 names, 3 mobile, 4 email, 5 city, 6 contact
                // text 1, 7 market category, 8 UserField1, 9 reservation text 3, 10 UserField3, 11
                // and 12 dates, 13 contact text 2.
                sql.Append("SELECT R.ReservationID");
                sql.Append(",C.FirstName");
                sql.Append(",C.LastName");
                sql.Append(",C.TelNumberCell");
                sql.Append(",C.EmailAddress");
                // The postal city is used, and the home city when the postal city is null.
                sql.Append(",ISNULL(C.AddressPostalCity, C.AddressHomeCity)");
                // Each lookup subquery gives the matching name, or null when the ID has no match.
                sql.Append(",(SELECT T.Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdlContactText1s") + " T (NOLOCK) WHERE T.ContactText1ID=C.ContactText1ID)");
                sql.Append(",(SELECT M.Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdlMarketCategories") + " M (NOLOCK) WHERE M.MarketCategoryID=R.MarketCategoryID)");
                sql.Append(",R.UserField1");
                sql.Append(",(SELECT T.Name FROM SdlReservationText3s T (NOLOCK) WHERE T.ReservationText3ID=R.ReservationText3ID)");
                sql.Append(",R.UserField3");
                sql.Append(",R.DateArrival");
                sql.Append(",R.DateDepart");
                sql.Append(",(SELECT T.Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdlContactText2s") + " T (NOLOCK) WHERE T.ContactText2ID=C.ContactText2ID)");
                sql.Append(" FROM SdReservations R (NOLOCK)");
                sql.Append(" INNER JOIN " + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") + " C ON C.ContactID = R.ContactID");

                // This is an overlap test, not containment. A stay from the 1st to the 5th is
                // listed for a range from the 4th to the 10th, because departure is after the
                // start and arrival is before the end.
                sql.Append(" WHERE R.DateDepart > @StartDate AND R.DateArrival < @EndDate");
                sql.Append(" AND R.IsActive = " + DatabaseHandler.SQLBoolean(true));
                sql.Append(" AND C.Lastname != 'Out of Service'");
                sql.Append(" ORDER BY R.ReservationID");

                // The same DBParam variable is reused for the second parameter after the first has
                // been added to the list.
                List<DBParam> paramList = new List<DBParam>();
                DBParam dbParam = new DBParam();
                dbParam.Name = "@StartDate";
                dbParam.DBType = System.Data.DbType.DateTime;
                dbParam.Value = pStartDate;
                paramList.Add(dbParam);
                dbParam = new DBParam();
                dbParam.Name = "@EndDate";
                dbParam.DBType = System.Data.DbType.DateTime;
                dbParam.Value = pEndDate;
                paramList.Add(dbParam);
                #endregion

                // When the helper returns no table, the sheet keeps only its header.
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql.ToString(), paramList));
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        mCol = 1;
                        // The dates (fields 11 and 12) come right after the folio and are written
                        // as short date strings in the current culture.
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(row[0]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(row[11]).ToShortDateString());
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(row[12]).ToShortDateString());
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[1]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[2]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[3]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[4]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[5]));
                        // Columns 9 to 14 take fields 6, 13, 7, 8, 9 and 10 in that order, under
                        // the venue-configured headings.
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[6]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[13]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[7]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[8]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[9]));
                        mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(row[10]));
                        mRow++;
                    }
                }

            }
            catch (Exception ex)
            {
                // The original exception stays as the inner exception under the same message.
                throw new Exception(ex.Message, ex);
            }

            // The sheet is converted with the report name, the description lines and the requested
            // dates.
            return Converter.ConvertFromExcel(mExcelView, lReportName, lDescription, pStartDate, pEndDate);
        }
    }
}
