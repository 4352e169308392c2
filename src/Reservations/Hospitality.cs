/*
 * Produces the Hospitality sheet: a header row, fixed column formats, then for each calendar day
 * of the period a line with the day and date. Each day line is followed by one line per room or
 * conference-venue reservation in house on that day. A single query, limited to active,
 * non-no-show, non-conference-header reservations overlapping the period, runs once. Its rows are
 * rescanned for every day, so a multi-day stay is listed under each day it covers. The filled
 * sheet is then passed to ReportConverter with the summary text and period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GarletorUtils;
using GarletorUtils.Structs;
using DatabaseHandlers;

namespace TorteBex.Reservations
{
    /// <summary>
    /// Generates the Hospitality Report
    /// </summary>
    public class Hospitality
    {
        ClosedXML mExcelView;
        int mCol;
        /// <summary>
        /// Current output row. The header takes row 1, row 2 stays blank, and day lines start on
        /// row 3.
        /// </summary>
        int mRow;

        public Report HospitalityReport(DateTime pStartDate, DateTime pEndDate)
        {
            string reports;
            List<string> summary = new List<string>();
            reports = "Hospitality";
            summary.Add("This report selects all conference venue and room reservations where the arrival or departure date falls between the user selected period.");
            summary.Add("Both dates are inclusive");
            summary.Add("This report gives you an overview of all your incoming guests as well as the details of the bookings."); 
            
            mExcelView = new ClosedXML("Hospitality");
            
            //HospitalityReport


            mCol = 1;
            mRow = 1;
            
        	mCol = 1;

            // Header captions fill columns 1 to 10 in the same order the data columns are written
            // below.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, mCol++, "Day");
            mExcelView.setCellValue(mRow, mCol++, "Date");
            mExcelView.setCellValue(mRow, mCol++, "Conference Venue | Room Number");
            mExcelView.setCellValue(mRow, mCol++, "CMS = Conference Type | RES = Room Name");
            mExcelView.setCellValue(mRow, mCol++, "Booking Name ");
            mExcelView.setCellValue(mRow, mCol++, "PAX");
            mExcelView.setCellValue(mRow, mCol++, "ETA");
            mExcelView.setCellValue(mRow, mCol++, "Employee");
            mExcelView.setCellValue(mRow, mCol++, "Remarks");
            mExcelView.setCellValue(mRow, mCol++, "Booked By  / Guest Name & Telephone Number");
            mRow++;
            mRow++;
        	mCol = 1;

            mExcelView.setPageOrientation(true);

            // Column styles, left to right: 1 shows the weekday name and 2 the date, both bold.
            // Columns 3 to 5 and 8 to 10 are text, 6 is a whole number for the guest count, and 7
            // is an hour:minute time. mCol ends at 11.
            mExcelView.setColFormat(mCol, @"dddd");
            mExcelView.setColFontBold(mCol);
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);
            mExcelView.setColFormat(mCol, @"dd/MM/yyyy");
            mExcelView.setColFontBold(mCol);
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 15);
            mExcelView.setColFormat(mCol, @"@");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 33);
            mExcelView.setColFormat(mCol, @"@");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 40);
            mExcelView.setColFormat(mCol, @"@");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 20);
            mExcelView.setColFormat(mCol, @"0");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 5);
            mExcelView.setColFormat(mCol, @"H:mm");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 10);
            mExcelView.setColFormat(mCol, @"@");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 10);
            mExcelView.setColFormat(mCol, @"@");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 60);
            mExcelView.setColFormat(mCol, @"@");
            mExcelView.setColFontSize(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol++, 50);
            
            // Result columns by position: 0 arrival, 1 departure, 2 product name, 3 conference
            // type or product type name, 4 group name or contact last name, 5 total guests, 6
            // start time or ETA, 7 responsible user name, 8 remarks, 9 booker name and phone.
            // IsConfRoom rows take type, user and remarks from the conference reservation
            // referenced by Conf_ReservationID. Booker details come from the account when
            // Other_AccountID is above zero, otherwise from the contact.
            string strQry2 = "Select DateArrival, DateDepart, (select Name from GarletorProducts (NOLOCK) where ProductID = SdReservations.ProductID), case when IsConfRoom = " + DatabaseHandler.SQLBoolean(true) + " then (select C1.Name from GarletorConferenceTypes C1 (NOLOCK) where C1.ConferenceTypeID = (select R1.ConferenceTypeID from SdReservations R1 (NOLOCK) where R1.ReservationID = SdReservations.Conf_ReservationID)) else (select Name from GarletorProductTypes (NOLOCK) where ProductTypeID = (select ProductTypeID from GarletorProducts (NOLOCK) where ProductID = SdReservations.ProductID)) end, case when IsConfRoom = " + DatabaseHandler.SQLBoolean(true) + "  then GroupName else (select IsNull(LastName, '') from "+GarletorCache.GetSharedTableName("SdContacts")+" (NOLOCK) where ContactID = SdReservations.ContactID) end, (Adults + Child1 + Child2 + Child3), case when IsConfRoom = " + DatabaseHandler.SQLBoolean(true) + " then StartTime else ETA end,case when IsConfroom = " + DatabaseHandler.SQLBoolean(true) + " then (select Username from SdUsers (NOLOCK) where UserID in (select Responsible_UserID from SdReservations S1 (NOLOCK) where S1.ReservationID = SdReservations.Conf_ReservationID)) else (select Username from SdUsers (NOLOCK) where UserID in (select Responsible_UserID from SdReservations S1 (NOLOCK) where S1.ReservationID = SdReservations.ReservationID)) end, case when IsConfRoom = " + DatabaseHandler.SQLBoolean(true) + " then (select D1.Remarks from SdReservations D1 (NOLOCK) where D1.Conf_ReservationID = SdReservations.Conf_ReservationID AND D1.IsConference = " + DatabaseHandler.SQLBoolean(true) + ") else(ISNULL(Remarks,'')) end, case when Other_AccountID > 0 then (select IsNull(Name + ' ', '' ) + IsNull(TelNumberWork + ' ', '') from "+GarletorCache.GetSharedTableName("SdAccounts")+" (NOLOCK) where AccountID = Other_AccountID) else (select IsNull(FirstName + ' ', '') + IsNull(LastName + ' ', '') + IsNull(TelNumberCell, '') from "+GarletorCache.GetSharedTableName("SdContacts")+" (NOLOCK) where ContactID = SdReservations.ContactID) end from SdReservations (NOLOCK) where IsConference = " + DatabaseHandler.SQLBoolean(false) + " And IsActive = " + DatabaseHandler.SQLBoolean(true) + " And NoShow = " + DatabaseHandler.SQLBoolean(false) + " And DateDepart >= @StartDate And DateArrival <= @EndDate";
            List<DBParam> Params = new List<DBParam>();
            DBParam param = new DBParam();
            // Same overlap test as the day loop: departure on or after the start and arrival on or
            // before the end.
            param.Name = "@StartDate";
            param.DBType = System.Data.DbType.DateTime;
            param.Value = pStartDate;
            Params.Add(param);
            param = new DBParam();
            param.Name = "@EndDate";
            param.DBType = System.Data.DbType.DateTime;
            param.Value = pEndDate;
            Params.Add(param);
            System.Data.DataTable Table = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(strQry2, Params));

            DateTime tmpDateArr;
            DateTime tmpDateDep;
            bool isValid = false;
            // Inclusive day count. From 1 to 3 March gives 2 days plus 1, so three day lines. An
            // end date before the start gives zero or fewer and no day lines. .Days drops any
            // partial day, so an end of 3 March 12:00 still gives three.
            int days = (pEndDate - pStartDate).Days + 1;
            for (int i = 0; i < days; i++)
            {
                // Both day cells receive the same DateTime text. Columns 1 and 2 carry the weekday
                // and date formats set above.
                mExcelView.setCellValue(mRow, 1, pStartDate.AddDays(i).ToString());
                mExcelView.setCellValue(mRow, 2, pStartDate.AddDays(i).ToString());
                mRow++;
                foreach (System.Data.DataRow dr in Table.Rows)
                {
                    tmpDateArr = SBase.Utils.SQLObjectGetDateTime(dr[0]);
                    tmpDateDep = SBase.Utils.SQLObjectGetDateTime(dr[1]);
                    isValid = false;
                    // A reservation is listed on a day when it arrived on or before that day and
                    // departs on or after it, so a 1 to 3 March stay appears under 1, 2 and 3
                    // March. The day value keeps pStartDate's time of day, and stored times are
                    // compared as well.
                    if (tmpDateDep >= pStartDate.AddDays(i) && tmpDateArr <= pStartDate.AddDays(i))
                    {
                        isValid = true;
                    }

                    if (isValid == true)
                    {
                        // Reservation lines leave columns 1 and 2 empty and fill columns 3 to 10
                        // from result columns 2 to 9. Arrival and departure are used only for the
                        // day test.
                        mCol = 3;

                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[2]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[3]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[4]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLGetObjectZeroId(dr[5]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[6]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[7]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[8]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[9]));
                        mRow++;
                    }
                }
                
            }         
        
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, reports, summary, pStartDate, pEndDate);
        }
    }
}
