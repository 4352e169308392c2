/*
 * Builds a CRM report of reservations at the active venue that depart within a date window,
 * totalling stay length, reservation count and money received per guest email. CRMReport
 * normalises the window and starts a fresh ClosedXML sheet with mRow at 1. doCRMReport then writes
 * the header row, runs one SQL query, turns each result row into a CRMReportData and splits them
 * by email. Rows without an email are written one per reservation; rows with an email are merged
 * into one summary per case-insensitive email and written after them, and the sheet becomes the
 * returned Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarletorUtils;
using System.Windows.Forms;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using DatabaseHandlers;

namespace TorteBex.Contact_And_Accounts
{
    /// <summary>
    /// Struct to hold CRM report data
    /// </summary>
    public struct CRMReportData
    {
        /// <summary>
        /// Holds either one reservation as read from the query or one merged summary per email; a
        /// summary keeps only the name, email and booker of its group's first row, leaving the
        /// dates and ContactID at their defaults.
        /// </summary>
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Email { get; set; }
        public string Bookedby { get; set; }
        public int RoomNights { get; set; }
        public string NoOfRes { get; set; }
        public decimal TotalSpent { get; set; }
        public DateTime DateArrival { get; set; }
        public DateTime DateDepart { get; set; }
        public int ContactID { get; set; }
    }

    /// <summary>
    /// Object for CRM report
    /// </summary>
    public class CRM
    {
        private ClosedXML mExcelView;
        private int mCol;
        private int mRow;
        /// <summary>
        /// Window bounds, set by CRMReport before doCRMReport passes them as query parameters.
        /// </summary>
        DateTime mStartDate;
        DateTime mEndDate;

        /// <summary>
        /// Main method to create CRM Report.
        /// </summary>
        /// <param name="pStartDate"></param>
        /// <param name="pEndDate"></param>
        /// <returns></returns>
        public Report CRMReport(DateTime pStartDate, DateTime pEndDate)
        {
            // The window runs from midnight of the start day to one second before midnight after
            // the end day, so an end on the 10th becomes the 10th at 23:59:59 and departures at
            // any time that day are included.
            mStartDate = pStartDate.Date;
            mEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);

            List<string> description = new List<string>();
            string banner = "CRM Report";
            description.Add("This report displays a list of contacts where the departure date falls between the user specified time period.");
            mExcelView = new ClosedXML("CRM Report");
            // The header goes on row 1 and data starts on row 2, since doCRMReport writes at mRow
            // and advances it.
            mCol = 1; mRow = 1;  
            doCRMReport();
            // The converter receives the caller's dates as given, not the normalised bounds.
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, banner, description, pStartDate, pEndDate);
        }

        /// <summary>
        /// Method to do the CRM report.
        /// </summary>
        private void doCRMReport()
        {
            string email = "";
            int days = 0;
            DateTime arrivalDate;
            DateTime departDate;

            List<CRMReportData> array = new List<CRMReportData>();
            CRMReportData row;
            List<CRMReportData> dataList = new List<CRMReportData>();

            #region Headers
            //Set the headings for all the columns
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol, "Guest First Name");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol, "Guest Last name");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol, "Email");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol, "Booked By");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol, "Room Nights");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol, "No of Reservations");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol, "Total Spent");
            // Total Spent is the only right-aligned column and uses the sheet's currency format;
            // the other six are aligned left.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mRow++;
            #endregion

            try
            {
                // Columns come back in this order: contact first name, last name and email,
                // booking account name, reservation ID, money total, arrival, departure and
                // contact ID; the indexes read below rely on it. TotalSpent adds two sums. The
                // first is non-cancelled payment transactions at the venue tied to the
                // reservation, directly or through Conf_ReservationID when that is set. The second
                // is allocated payment entries on non-cancelled invoices of the reservation whose
                // transaction has no ReservationID. Sorting by Email puts same-email rows together
                // for the merge loop.
                string sql = "SELECT (SELECT TOP 1(SdContacts.Firstname) FROM SdContacts(NOLOCK) WHERE SdContacts.ContactID = SdReservations.ContactID) as Firstname, " +
                    "(SELECT TOP 1(SdContacts.Lastname) FROM SdContacts(NOLOCK) WHERE SdContacts.ContactID = SdReservations.ContactID) as Lastname, " +
                    "(SELECT TOP 1 SdContacts.EmailAddress FROM SdContacts(NOLOCK) WHERE(SdContacts.ContactID = SdReservations.ContactID)) as Email, " +
                    "(SELECT SdAccounts.Name FROM SdAccounts(NOLOCK) WHERE SdAccounts.AccountID = SdReservations.Other_AccountID) as BookedBy, " +
                    "(SELECT SdReservations.ReservationID) as NoOfReservations " +
                    ", (SELECT isnull(SUM(SdTransactions.Amount), 0)  FROM SdTransactions AS SdTransactions(NOLOCK) WHERE SdTransactions.VenueID =" + GarletorCache.ActiveVenue.VenueID.ToString() + "AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND((SdTransactions.Conf_ReservationID IS NULL AND SdTransactions.ReservationID = SdReservations.ReservationID) OR(SdTransactions.Conf_ReservationID IS NOT NULL AND SdTransactions.Conf_ReservationID = SdReservations.ReservationID)) AND SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() + ") + " +
                    "(SELECT isnull(SUM(SxInvoiceTransaction.Amount), 0) FROM SxInvoiceTransaction " +
                    "INNER JOIN " +
                    "SdInvoices ON SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
                    "INNER JOIN SdTransactions ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
                    "WHERE SdInvoices.AccountID IS NOT NULL AND " +
                    "SdInvoices.AccountID IS NOT NULL AND " +
                    "SdInvoices.ReservationID IS NOT NULL AND " +
                    "SdInvoices.ReservationID = SdReservations.ReservationID AND " +
                    "SdInvoices.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND " +
                    "SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND " +
                    "SxInvoiceTransaction.IsPayment = " + DatabaseHandler.SQLBoolean(true) + " AND " +
                    "SdTransactions.Cancel_TransactionID IS NULL AND (SdTransactions.PaymentTypeID IS NOT NULL OR SdTransactions.ExpenseTypeID IS NOT NULL) AND IsAllocated = " + DatabaseHandler.SQLBoolean(true) + " AND " +
                "SdInvoices.AccountID IS NOT NULL AND " +
                "SdInvoices.AccountID IS NOT NULL AND " +
                "SdInvoices.ReservationID IS NOT NULL AND " +
                "SdInvoices.ReservationID = SdReservations.ReservationID AND " +
                "SdInvoices.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND " +
                "SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND " +
                "SxInvoiceTransaction.IsPayment = " + DatabaseHandler.SQLBoolean(true) + " AND " +
                    "SdTransactions.ReservationID IS NULL) " +
                    "as TotalSpent, " +
                    "SdReservations.DateArrival,SdReservations.DateDepart , " +
                    "(SELECT TOP 1(SdContacts.ContactID) FROM SdContacts(NOLOCK) " +
                    "WHERE SdContacts.ContactID = SdReservations.ContactID) AS ContactID FROM SdReservations(NOLOCK) WHERE SdReservations.DateDepart >= @StartDate AND SdReservations.DateDepart <= @EndDate AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.NoShow = " + DatabaseHandler.SQLBoolean(false) + " AND SdReservations.TempStorage = " + DatabaseHandler.SQLBoolean(false) +
                    " AND SdReservations.VenueID =" + GarletorCache.ActiveVenue.VenueID.ToString() + " ORDER BY Email, TotalSpent";

                // Only the dates are passed as parameters; the venue ID and boolean literals are
                // built into the SQL text.
                List<DBParam> @params = new List<DBParam>();
                @params.Add(new DBParam { Name = "@StartDate", DBType = System.Data.DbType.DateTime, Value = mStartDate });
                @params.Add(new DBParam { Name = "@EndDate", DBType = System.Data.DbType.DateTime, Value = mEndDate });

                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, @params));
                // With no matching reservations only the header row is written.
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        email = Utils.SQLObjectGetString(dr[2]);
                        arrivalDate = Utils.SQLObjectGetDateTime(dr[6]);
                        departDate = Utils.SQLObjectGetDateTime(dr[7]);
                        // Nights are counted on calendar dates: arriving on the 3rd and departing
                        // on the 6th gives 3, whatever the times of day.
                        TimeSpan nightsTotal = departDate.Date - arrivalDate.Date;
                        days = nightsTotal.Days;
                        row = new CRMReportData();
                        row.Firstname = Utils.SQLObjectGetString(dr[0]);
                        row.Lastname = Utils.SQLObjectGetString(dr[1]);
                        row.Email = email;
                        row.Bookedby = Utils.SQLObjectGetString(dr[3]);
                        row.RoomNights = days;
                        // NoOfRes is a string that starts null, so null + 1 concatenates to "1";
                        // the merge step parses it back with Convert.ToInt32, so each fetched row
                        // counts as one reservation.
                        row.NoOfRes = row.NoOfRes + 1;
                        row.TotalSpent = Utils.SQLObjectGetDecimal(dr[5]);
                        row.DateArrival = Utils.SQLObjectGetDateTime(dr[6]);
                        row.DateDepart = Utils.SQLObjectGetDateTime(dr[7]);
                        row.ContactID = Utils.SQLObjectGetId(dr[8]);

                        array.Add(row);
                    }

                    // filteredArray ends up with every row whose email matches a non-empty email
                    // case-insensitively, and the loop below removes those same rows from array,
                    // leaving array with only the rows whose email is empty.
                    var filteredArrayNotEmptyEmail = array.Where(x => !string.IsNullOrEmpty(x.Email)).ToList();
                    var filteredArray = array.Where(x => filteredArrayNotEmptyEmail.Any(y => y.Email.ToUpper() == x.Email.ToUpper())).ToList();

                    for (int count = array.Count - 1; count >= 0; count--)
                    {
                        // Contains on a struct list compares all fields by value, so a row is
                        // removed when an equal copy is in filteredArray; walking backwards keeps
                        // the remaining indexes valid during RemoveAt.
                        if (filteredArray.Contains(array[count]))
                        {
                            array.RemoveAt(count);
                        }

                    }


                    // newRow collects the current email group and the three totals accumulate its
                    // values. emailNext holds the group's email, and position counts processed
                    // rows so the last group can be flushed.
                    bool firstRow = true;
                    CRMReportData newRow = new CRMReportData();
                    int roomNightsTotal = 0;
                    int noOfResTotal = 0;
                    decimal totalSpentTotal = 0;
                    string rowEmail = "";
                    string emailNext = "";
                    int position = 0;

                    foreach (CRMReportData r in filteredArray)
                    {
                        rowEmail = r.Email;

                        // The first row seeds emailNext so it opens the first group instead of
                        // being seen as a change of email.
                        if (firstRow == true)
                        {
                            emailNext = r.Email;
                        }

                        if (emailNext.ToUpper() == rowEmail.ToUpper())
                        {
                            if (firstRow == true)
                            {
                                newRow.Firstname = r.Firstname;
                                newRow.Lastname = r.Lastname;
                                newRow.Email = r.Email;
                                newRow.Bookedby = r.Bookedby;
                                roomNightsTotal = roomNightsTotal + r.RoomNights;
                                noOfResTotal = noOfResTotal + Convert.ToInt32(r.NoOfRes);
                                totalSpentTotal = totalSpentTotal + r.TotalSpent;
                                emailNext = r.Email;
                                firstRow = false;
                                // A single-row list is emitted here and the loop ends.
                                if (filteredArray.Count == 1)
                                {
                                    newRow.RoomNights = roomNightsTotal;
                                    newRow.NoOfRes = noOfResTotal.ToString();
                                    newRow.TotalSpent = totalSpentTotal;
                                    dataList.Add(newRow);
                                    break;
                                }
                            }
                            else
                            {
                                roomNightsTotal = roomNightsTotal + r.RoomNights;
                                noOfResTotal = noOfResTotal + Convert.ToInt32(r.NoOfRes);
                                totalSpentTotal = totalSpentTotal + r.TotalSpent;
                            }
                        }

                        // An email change closes the previous group: its totals go into newRow,
                        // which is added to dataList, and a new group starts from this row. With
                        // emails A, a, B, the first two rows merge into one A summary with 2
                        // reservations, and B opens a new group.
                        if (emailNext.ToUpper() != rowEmail.ToUpper())
                        {
                            newRow.RoomNights = roomNightsTotal;
                            newRow.NoOfRes = noOfResTotal.ToString();
                            newRow.TotalSpent = totalSpentTotal;
                            dataList.Add(newRow);
                            newRow = new CRMReportData();
                            roomNightsTotal = 0;
                            noOfResTotal = 0;
                            totalSpentTotal = 0m;
                            newRow.Firstname = r.Firstname;
                            newRow.Lastname = r.Lastname;
                            newRow.Email = r.Email;
                            newRow.Bookedby = r.Bookedby;
                            roomNightsTotal = roomNightsTotal + r.RoomNights;
                            noOfResTotal = noOfResTotal + Convert.ToInt32(r.NoOfRes);
                            totalSpentTotal = totalSpentTotal + r.TotalSpent;
                            emailNext = r.Email;
                            firstRow = false;
                        }

                        // After the last row the open group is flushed; an empty filteredArray
                        // skips the loop and adds nothing.
                        if (++position == filteredArray.Count)
                        {
                            newRow.RoomNights = roomNightsTotal;
                            newRow.NoOfRes = noOfResTotal.ToString();
                            newRow.TotalSpent = totalSpentTotal;
                            dataList.Add(newRow);
                            break;
                        }
                    }

                    // Summaries follow the email-less single rows, so those single rows appear
                    // first in the sheet.
                    array.AddRange(dataList);

                    if (array != null)
                    {
                        foreach (CRMReportData item in array)
                        {
                            mExcelView.setCellValue(mRow, 1, item.Firstname);
                            mExcelView.setCellValue(mRow, 2, item.Lastname);
                            mExcelView.setCellValue(mRow, 3, item.Email);
                            mExcelView.setCellValue(mRow, 4, item.Bookedby);
                            // Room nights are written as text, while Total Spent is passed as a
                            // decimal.
                            mExcelView.setCellValue(mRow, 5, item.RoomNights.ToString());
                            mExcelView.setCellValue(mRow, 6, item.NoOfRes);
                            mExcelView.setCellValue(mRow, 7, item.TotalSpent);                            
                            mRow++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown with the same message and the original exception kept as
                // inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
