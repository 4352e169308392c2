/*
 * Builds an Excel-style "Outstanding Deposits" report from active reservations and hands it to the
 * report converter. OutstandingReport starts a fresh sheet and resets the row and column cursors.
 * getAllDepositsOutstanding turns the three mode flags into a date window.
 * printDepositOutstandingDetailsHeader writes the styled header row. getOutstandingDepositDetails
 * then queries reservations with their summed deposit transactions, writes one row per qualifying
 * reservation and ends with a totals row. All writers share mRow and mCol, so they must run in
 * this order on one sheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Drawing;
using System.Windows.Forms;
using SBase;
using TorteBex.ReportConverter;
using DatabaseHandlers;
using GarletorUtils;
using GarletorUtils.Structs;

namespace TorteBex.Deposits
{
    /// <summary>
    /// Builds the outstanding deposits report; each OutstandingReport call replaces the sheet and
    /// the cursors, so one instance should not produce two reports at once.
    /// </summary>
    public class Outstanding
    {
        #region Variables
        /// <summary>
        /// Sheet being built; every method here writes into it, and it is handed to the converter
        /// when the report is finished.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Next column to write, starting at 1; it is advanced after each cell and reset to 1 at
        /// the start of each row.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Next row to write, starting at 1; the header takes the first row, and data and totals
        /// follow below it.
        /// </summary>
        private int mRow;
        private DateTime mStartDate;
        /// <summary>
        /// Read by getAllDepositsOutstanding as the end of the window when none of the mode flags
        /// is set.
        /// </summary>
        private DateTime mEndDate;
        #endregion

        #region P Method : Report Deposits Outstanding
        /// <summary>
        /// Report on Outstanding Deposits
        /// </summary>
        public Report OutstandingReport(DateTime pStartDate, bool pAll, bool pOutstanding, bool pArrivingIn)
        {
            string reportName;
            List<string> reportComments = new List<string>();
            reportName = "Outstanding Deposits";
            reportComments.Add("Outstanding deposits for a user defined period.");
            // A new sheet per call, together with the cursor reset below, keeps rows from an
            // earlier report off this one.
            mExcelView = new ClosedXML("Outstanding Deposits");
            mCol = 1;
            mRow = 1;
            mStartDate = pStartDate;
            getAllDepositsOutstanding(pStartDate, pAll, pOutstanding, pArrivingIn);
            // pStartDate is passed as both the start and the end of the period given to the
            // converter.
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, reportName, reportComments, pStartDate, pStartDate);
        }
        #endregion

        #region G Method : Get All Deposits Outstanding
        /// <summary>
        /// Get All Deposits Outstanding.
        /// </summary>
        private void getAllDepositsOutstanding(DateTime pStartDate, bool pAll, bool pOutstanding, bool pArrivingIn)
        {
            DateTime StartDate = mStartDate;
            // This local hides the field, so the end date worked out below is only passed on as an
            // argument and is never stored in the field.
            DateTime mEndDate = this.mEndDate;
            // The flags are tested in priority order, so Outstanding wins over All and All wins
            // over ArrivingIn when several are set. Outstanding covers deposits due from the
            // earliest SQL date through today.
            if (pOutstanding)
            {
                StartDate = SqlDateTime.MinValue.Value;
                mEndDate = System.DateTime.Today;
            }
            else if (pAll)
            {
                StartDate = SqlDateTime.MinValue.Value;
                mEndDate = System.DateTime.MaxValue;
            }
            else if (pArrivingIn)
            {
                // Snaps to the whole calendar month of pStartDate. For day 17 of a 30-day month,
                // StartDate becomes day 1, NextMonth becomes day 1 of the next month, and the end
                // becomes day 30.
                StartDate = new DateTime(pStartDate.Year, pStartDate.Month, 1);
                DateTime NextMonth = StartDate.AddMonths(1);
                mEndDate = NextMonth.AddDays(-1);
            }

            // MaxValue is left alone because adding a day to it would overflow.
            if (mEndDate != DateTime.MaxValue)
            {
                // Pushes the end to the last second of its day, so day 30 becomes day 30 at
                // 23:59:59, and inclusive comparisons still catch times later in that day.
                mEndDate = mEndDate.Date.AddDays(1).AddSeconds(-1);
            }
            printDepositOutstandingDetailsHeader();
            mCol = 1;
            // The header has already moved mRow to the first data row; mCol is reset here so data
            // starts in column 1.
            getOutstandingDepositDetails(StartDate, mEndDate, pAll, pOutstanding, pArrivingIn);
        }
        #endregion

        #region M Method : Print Deposits Outstanding Details Header
        private void printDepositOutstandingDetailsHeader()
        {
            // Sets the page orientation, then a size-8 font on the first ten columns before the
            // individual headings are laid out.
            mExcelView.setPageOrientation(true);
            for (int i = 1; i <= 10; i++)
            {
                mExcelView.setColFontSize(i, 8);
            }
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 8);
            // Each heading sets its column's width, number format ("0" whole number, "@" text, a
            // day/month/year date or the sheet's currency format) and alignment. The same order is
            // used for the data cells, so headings and values must be kept in step.
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Group Folio");

            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Account");

            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Guest");

            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Group Name");

            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrival");

            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Departure");

            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Due Date");

            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Deposit");
           
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Paid");

            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Outstanding");

            // Moves the cursor below the header so the data rows do not overwrite it.
            mRow++;
        }
        #endregion

        #region G Method : Get Outstanding Deposit Details.
        /// <summary>
        /// Get Outstanding Deposit Details using start date to end date - with specified parameters
        /// </summary>
        /// <param name="pStartDate">Period Start Date</param>
        /// <param name="pEndDate">Period End Date</param>
        private void getOutstandingDepositDetails(DateTime pStartDate, DateTime pEndDate, bool pAll, bool pOutstanding, bool pArrivingIn)
        {
            int ReservationID = 0, GroupFolio = 0;
            string Primary = "";
            string Account = "";
            string GroupName = "";
            DateTime ArrivalDate = DateTime.Now;
            DateTime DepartureDate = DateTime.Now;
            decimal Paid = 0;
            decimal Deposit = 0;
            decimal totPaid = 0;
            decimal totDeposit = 0;
            DateTime DepositDate = DateTime.Now;

            // Running this again on an end already at 23:59:59 gives the same value, because .Date
            // first drops the time.
            if (pEndDate != DateTime.MaxValue)
            {
                pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);
            }

            try
            {
                DataSet Ds;
                // The columns are read back by position (0 to 12), so reordering the SELECT list
                // means changing the Dr[] indexes below. The unnamed sum is the total of
                // non-cancelled deposit transactions for the reservation.
                string strSQL = "SELECT  " +
                    "SdReservations.ReservationID, " +
                    "SdReservations.Group_ReservationID, " +
                    "(SELECT " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") +" WITH (NOLOCK) " +
                    "WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdReservations.Agent_AccountID) AS AccountName, " +
                    "(SELECT (" + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") + ".Firstname + ' ' + " + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") + ".Lastname) FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") +" WITH (NOLOCK) " +
                    "WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = SdReservations.ContactID) AS Guest, " +
                    "SdReservations.GroupName, " +
                    "SdReservations.DateArrival, " +
                    "SdReservations.DateDepart, " +
                    "SdReservations.IsConference, " +
                    "SdReservations.DateCreated, " +
                    "SdReservations.Agent_AccountID, " +
                    "(SELECT SUM(SdTransactions.Amount)" +
                    " FROM SdTransactions  WITH (NOLOCK) " +
                    "WHERE " + GarletorUtils.GarletorCache.GetIsDepositString("SdTransactions") + " " +
                    " AND SdTransactions.Cancel_TransactionID IS NULL " +
                        "AND SdTransactions.ReservationID = SdReservations.ReservationID)," + 
                    "SdReservations.DepositAmount," +
                    "SdReservations.DepositDate " +
                    "FROM SdReservations  WITH (NOLOCK) " +
                    "WHERE SdReservations.IsActive=" + DatabaseHandler.SQLBoolean(true) + " " +
                    "AND SdReservations.DateArrival>=@DateArrival";
                // The upper arrival bound is added only in arriving-in mode; the other modes have
                // no upper bound on arrival.
                if (pArrivingIn)
                {
                    strSQL += " AND SdReservations.DateArrival<@DateArrivalEnd";
                }
                // The grouping clause keeps group masters that have ChargeMaster set, reservations
                // with no group, and group members whose ChargeMaster is false. Rows are ordered
                // by reservation id, so the report rows follow that order.
                strSQL += " AND SdReservations.ReservationStatusID=" + 0 + " " +
                           " AND SdReservations.IsConfRoom=" + DatabaseHandler.SQLBoolean(false) + " " +                      
                    "AND ((SdReservations.Group_ReservationID IS NOT NULL AND SdReservations.Group_ReservationID=SdReservations.ReservationID " +
                         "AND ChargeMaster=" + DatabaseHandler.SQLBoolean(true) + ") OR " +
                         "(SdReservations.Group_ReservationID IS NULL) OR " +
                         " (SdReservations.Group_ReservationID IS NOT NULL AND ChargeMaster=" + DatabaseHandler.SQLBoolean(false) + ")) " +
                         "ORDER BY SdReservations.ReservationID";
                List<DBParam> lQueries = new List<DBParam>();
                // Outstanding and All both limit arrivals to today or later. Their deposit-date
                // window is applied later, in memory. Only these flags and ArrivingIn add
                // @DateArrival, which the query text always uses.
                if (pOutstanding || pAll)
                {
                    DBParam lDBStartDate = new DBParam();
                    lDBStartDate.Name = "@DateArrival";
                    lDBStartDate.DBType = DbType.DateTime;
                    lDBStartDate.Value = DateTime.Today.Date;
                    lQueries.Add(lDBStartDate);
                }
                else if (pArrivingIn)
                {
                    DBParam lDBStartDate = new DBParam();
                    lDBStartDate.Name = "@DateArrival";
                    lDBStartDate.DBType = DbType.DateTime;
                    lDBStartDate.Value = pStartDate.Date;
                    lQueries.Add(lDBStartDate);

                    DBParam lDBEndDate = new DBParam();
                    lDBEndDate.Name = "@DateArrivalEnd";
                    lDBEndDate.DBType = DbType.DateTime;
                    // An exclusive bound at midnight of the day after pEndDate covers the full
                    // last day of the month.
                    lDBEndDate.Value = pEndDate.Date.AddDays(1);
                    lQueries.Add(lDBEndDate);
                }
                Ds = HelperClass.GetDataSet2(strSQL, lQueries);
                foreach (DataRow Dr in HelperClass.GetDataSetTable(Ds).Rows)
                {
                    ReservationID = Utils.SQLObjectGetId(Dr[0]);
                    // An id of -1 from SQLObjectGetId is shown as 0 in the Group Folio column.
                    GroupFolio = Utils.SQLObjectGetId(Dr[1]) == -1 ? 0 : Utils.SQLObjectGetId(Dr[1]);
                    // An empty agent account name is shown as "Guest", and an empty contact name
                    // is shown as "Unknown".
                    Account = (Utils.SQLObjectGetString(Dr[2]) == "" ? "Guest" : Utils.SQLObjectGetString(Dr[2]).Trim());
                    Primary = (Utils.SQLObjectGetString(Dr[3]) == "" ? "Unknown" : Utils.SQLObjectGetString(Dr[3]).Trim());
                    GroupName = Utils.SQLObjectGetString(Dr[4]).Trim();
                    ArrivalDate = Utils.SQLObjectGetDateTime(Dr[5]);
                    DepartureDate = Utils.SQLObjectGetDateTime(Dr[6]);
                    // Columns 7 to 9 (IsConference, DateCreated and Agent_AccountID) are converted
                    // but their values are not used.
                    Convert.ToBoolean(Dr[7]);
                   Utils.SQLObjectGetDateTime(Dr[8]);
                   Utils.SQLObjectGetId(Dr[9]);
                    Paid = Utils.SQLObjectGetDecimal(Dr[10]);
                    Deposit = Utils.SQLObjectGetDecimal(Dr[11]);
                    DepositDate = Utils.SQLObjectGetDateTime(Dr[12]);
                    // Arriving-in mode keeps every row the query returned. The other modes keep a
                    // row only when its deposit date falls inside the inclusive window: in
                    // Outstanding mode a deposit due tomorrow is dropped, while in All mode every
                    // date qualifies.
                    if (pArrivingIn || (DepositDate >= pStartDate && DepositDate <= pEndDate))
                    {
                        // The Outstanding column is Deposit + Paid. A deposit of 500 with Paid of
                        // -200 writes 300, while Paid of -500 gives 0 and the row is skipped.
                        if ((Deposit + Paid) > 0)
                        {
                            mExcelView.setCellValue(mRow, mCol++, ReservationID.ToString());
                            mExcelView.setCellValue(mRow, mCol++, GroupFolio.ToString());
                            mExcelView.setCellValue(mRow, mCol++, Account);
                            mExcelView.setCellValue(mRow, mCol++, Primary);
                            mExcelView.setCellValue(mRow, mCol++, GroupName);
                            mExcelView.setCellValue(mRow, mCol++, ArrivalDate.ToString());
                            mExcelView.setCellValue(mRow, mCol++, DepartureDate.ToString());
                            mExcelView.setCellValue(mRow, mCol++, DepositDate.ToString());
                            mExcelView.setCellValue(mRow, mCol++, Deposit);
                            mExcelView.setCellValue(mRow, mCol++, Paid);
                            mExcelView.setCellValue(mRow, mCol++, Deposit + Paid);
                            // Rows whose deposit date is already at or before the current moment
                            // are coloured red.
                            if (DepositDate <= System.DateTime.Now)
                            {
                                mExcelView.setRowFontColor(mRow, Color.Red);
                            }
                            totDeposit += Deposit;
                            totPaid += Paid;
                            mRow++;
                            // Resets the column for the next row; this is done only when a row was
                            // written, so skipped records leave the cursor where it was.
                            mCol = 1;
                        }
                    }
                }

                // The totals row goes on the row after the last data row, or straight under the
                // header when no row qualified, in which case all the totals are 0.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, mCol++, "Totals");
                // Seven blank cells pad the label so the three totals line up under Deposit, Paid
                // and Outstanding.
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, totDeposit);
                mExcelView.setCellValue(mRow, mCol++, totPaid);
                mExcelView.setCellValue(mRow, mCol++, totDeposit + totPaid);
            }
            catch (Exception Ex)
            {
                // Rethrows with the same message and keeps the original exception as the inner
                // exception, so database and sheet errors reach the caller.
                throw new Exception(Ex.Message, Ex);
            }
        }
        #endregion
    }
}
