/*
 * Builds a month-end deposit reconciliation workbook for the active venue and turns it into a
 * Report. Each public entry point fixes the reporting month from any date in it.
 * MonthlyDepositDetails then adds one sheet per movement category, and each section method writes
 * a title, the shared column header, the rows of one deposit query and a total row. The section
 * totals are kept in fields and combined at the end into a brought-forward to carried-forward
 * summary. All writing goes through one shared row/column cursor and the mTotalDepAmount
 * accumulator, so sections must run one after another in the order given, and one instance must
 * not build two reports at the same time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace TorteBex.Deposits
{
    /// <summary>
    /// Holds per-report state in fields, so each public method re-initialises the workbook, cursor
    /// and month bounds before any section runs.
    /// </summary>
    public class OnHandAtMonthEnd
    {
        /// <summary>
        /// Workbook builder created anew by each public method; every section writes into it at the
        /// mRow/mCol cursor.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// 1-based column of the next cell to write; row writers advance it cell by cell and reset
        /// it to 1 after each row.
        /// </summary>
        private int mCol;
        /// <summary>
        /// 1-based row of the next cell to write; each writer advances it once per written row, and
        /// MonthlyDepositDetails resets it to 1 for each new sheet.
        /// </summary>
        private int mRow;
        private DateTime mStartDate;
        private DateTime mEndDate;
        /// <summary>
        /// Running sum of the Amount column for the section being written; printDepositTotals reads
        /// it, writes it and sets it back to 0.
        /// </summary>
        private decimal mTotalDepAmount;
        /// <summary>
        /// Section totals captured from printDepositTotals and combined in the summary block at the
        /// end of MonthlyDepositDetails.
        /// </summary>
        private decimal mTotalReceived;
        private decimal mTotalReceivedStartDate;
        private decimal mTotalAppliedEndDate;
        private decimal mTotalApplied;
        /// <summary>
        /// Filled from the carried-forward sheet; the summary's carried-forward figure is computed
        /// from the other totals rather than read from this field.
        /// </summary>
        private decimal mTotalCF;
        private decimal mTotalBF;
        /// <summary>
        /// Set only by getDepositsRefunded, which runs only when refunds are excluded; it is
        /// subtracted in the summary formula.
        /// </summary>
        private decimal mTotalRefunded;

        /// <summary>
        /// Refund-inclusive variant: every section uses getDepositDetails, which adds reservation
        /// status, cancellation fee and refund columns, and no refunded sheet or summary line is
        /// produced.
        /// </summary>
        public Report OnHandAtMonthEndReport(DateTime pStartDate)
        {
            string niceName;
            System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
            niceName = "MonthlyDeposits";
            notes.Add("This report generates a breakdown of all the deposits on hand at the end of a user specified month end.");
            notes.Add("The report gives the totals of the deposits brought forward, deposits received, deposits applied and deposits carried forward and give an indication of where money is still owed.");
            mExcelView = new ClosedXML("MonthlyDeposits");
            mCol = 1;
            mRow = 1;
            // Any day of the month gives day 1 at 00:00:00 here; for a 30-day month the next line
            // gives day 30 at 23:59:59, because adding one month and subtracting one second lands
            // on the month's last second.
            mStartDate = new DateTime(pStartDate.Year, pStartDate.Month, 1);
            mEndDate = mStartDate.AddMonths(1).AddSeconds(-1);
            // true selects the full-detail queries and skips the refunded sheet and summary line.
            MonthlyDepositDetails(true);
            // The converter receives the workbook, display name, notes and the month bounds.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, niceName, notes, mStartDate, mEndDate);
        }

        /// <summary>
        /// Refund-exclusive variant: sections use the getNoRefunds queries, which drop
        /// venue-account deposit entries, and a separate Deposits Refunded sheet and summary line
        /// are added.
        /// </summary>
        public Report OnHandAtMonthEndExcludingRefundsReport(DateTime pStartDate)
        {
            string niceName;
            System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
            niceName = "Deposits on Hand at Month End (Exluding Refunds)";
            notes.Add("The report gives the totals of the deposits brought forward, deposits received, deposits applied and deposits carried forward and gives an indication of where money is still owed.");
            notes.Add("It excludes refunds.");
            mExcelView = new ClosedXML("Deposits on Hand at Month End (Exluding Refunds)");
            mCol = 1;
            mRow = 1;
            mStartDate = new DateTime(pStartDate.Year, pStartDate.Month, 1);
            mEndDate = mStartDate.AddMonths(1).AddSeconds(-1);
            // false selects the refund-excluding queries and adds the refunded section.
            MonthlyDepositDetails(false);
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, niceName, notes, mStartDate, mEndDate);
        }

        /// <summary>
        /// Writes the sections in a fixed order (BF, received, received-but-applied-earlier,
        /// applied-but-received-later, applied, optionally refunded, CF), each on its own sheet,
        /// then writes the summary block. Each section stores its total in a field, and the summary
        /// needs all of them set, so it must come last.
        /// </summary>
        private void MonthlyDepositDetails(bool includeRefunds)
        {
            mCol = mRow = 1;
            // The cursor is shared across sheets, so mRow goes back to 1 after each addSheet; each
            // section leaves mCol at 1 when it ends.
            mExcelView.addSheet("Deposits BF");
            mRow = 1;
            getDepositsBF(includeRefunds);
            mExcelView.addSheet("Deposits Received");
            mRow = 1;
            getAllDepositsReceived(includeRefunds);
            mExcelView.addSheet("Deposits Received (Applied before " + mStartDate.ToString("dd/MM/yyyy") + ")");
            mRow = 1;
            getAllDepositsReceivedStartDate(includeRefunds);
            mExcelView.addSheet("Deposits Applied (Received after " + mEndDate.ToString("dd/MM/yyyy") + ")");
            mRow = 1;
            getAllDepositsAppliedEndDate(includeRefunds);
            mExcelView.addSheet("Deposits Applied");
            mRow = 1;
            getAllDepositsApplied(includeRefunds);
            // The refunded sheet sits between Applied and CF only when refunds are excluded, so
            // the sheet order differs between the two report variants.
            if (!includeRefunds)
            {
                mExcelView.addSheet("Deposits Refunded");
                mRow = 1;
                getDepositsRefunded();
            }
            mExcelView.addSheet("Deposits CF");
            mRow = 1;
            getDepositsCF(includeRefunds);
            // The summary is written to the sheet selected here, starting at row 2, in three
            // columns: label, operator word and amount.
            mExcelView.setActiveSheet(1);
            mCol = 1;
            mRow = 2;
            mCol = 1;
            // These width, currency-format and alignment settings shape columns 1 to 3 for the
            // summary layout, replacing whatever the detail header set for those columns.
            mExcelView.setColWidth(1, 40);
            mExcelView.setColWidth(2, 8);
            mExcelView.setColWidth(3, 20);
            mExcelView.setColFormat(3, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(3, HorizontalAlignment.Right);
            mCol = 1;
            mExcelView.setCellValue(mRow, mCol++, "Deposits Brought Forward");
            // The brought-forward line has no operator word, so column 2 is skipped; the mCol--
            // after the write is overridden by the reset that follows.
            mCol++;
            mExcelView.setCellValue(mRow++, mCol--, mTotalBF);
            mCol = 1;
            mExcelView.setCellValue(mRow, mCol++, "Deposits Received");
            mExcelView.setCellValue(mRow, mCol++, "Plus");
            mExcelView.setCellValue(mRow++, mCol, mTotalReceived);
            mCol = 1;
            mExcelView.setCellValue(mRow, mCol++, "Deposits Received (Applied before " + mStartDate.ToString("dd/MM/yyyy") + ")");
            mExcelView.setCellValue(mRow, mCol++, "Minus");
            mExcelView.setCellValue(mRow++, mCol, mTotalReceivedStartDate);
            mCol = 1;
            mExcelView.setCellValue(mRow, mCol++, "Deposits Applied (Received after " + mEndDate.ToString("dd/MM/yyyy") + ")");
            mExcelView.setCellValue(mRow, mCol++, "Plus");
            mExcelView.setCellValue(mRow++, mCol, mTotalAppliedEndDate);
            mCol = 1;
            mExcelView.setCellValue(mRow, mCol++, "Deposits Applied");
            mExcelView.setCellValue(mRow, mCol++, "Minus");
            mExcelView.setCellValue(mRow++, mCol, mTotalApplied);

            // The refunded line appears only when refunds are excluded, matching the extra sheet
            // added above.
            if (!includeRefunds)
            {
                mCol = 1;
                mExcelView.setCellValue(mRow, mCol++, "Deposits Refunded");
                mExcelView.setCellValue(mRow, mCol++, "Minus");
                mExcelView.setCellValue(mRow++, mCol, mTotalRefunded);
            }

            mCol = 1;
            mExcelView.setCellValue(mRow, mCol++, "Deposits Carried Forward");
            mExcelView.setCellValue(mRow, mCol++, "Equals");
            // Carried forward is BF + received − received-but-applied-before +
            // applied-but-received-after − applied − refunded. For example, BF 1000, received 500,
            // received-before 100, applied-after 50, applied 700, refunded 0 gives 750.
            mExcelView.setCellValue(mRow++, mCol, mTotalBF + mTotalReceived - mTotalReceivedStartDate + mTotalAppliedEndDate - mTotalApplied - mTotalRefunded);
        }

        /// <summary>
        /// Lists deposits captured before the month but effective on or after its first day, which
        /// were already on hand when the month opened.
        /// </summary>
        private void getDepositsBF(bool includeRefunds)
        {
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Brought Forward");
            mRow++;
            printDepositDetailsHeader();
            // With a month starting on day 1, a deposit captured on the 20th of the previous month
            // and effective on the 5th of this month passes both conditions.
            whereStr += " AND SdTransactions.DateEffective >= @StartDate";
            whereStr += " AND SdTransactions.DateCreated < @StartDate";
            if (includeRefunds)
            {
                // The end argument is the last second of the previous month; getDetails binds
                // @EndDate from mEndDate regardless, and this filter references only @StartDate.
                getDepositDetails(mStartDate, mStartDate.AddSeconds(-1), "", whereStr);
            }
            else
            {
                // This path uses pUseStartDate = true, so the venue-account exclusion cuts at
                // DateCreated < mStartDate instead of at month end.
                getNoRefundsStartDateDetails(mStartDate, mStartDate.AddSeconds(-1), whereStr);
            }
            // Writes the total row, returns the accumulated amount and sets mTotalDepAmount back
            // to 0 for the next section.
            mTotalBF = printDepositTotals();
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// Writes the 14-column detail header at mRow and sets each column's width, number format
        /// and alignment. Amount is column 10, matching mTotalDepAmountCol where printDepositTotals
        /// writes the total. Font size is set only for columns 1 to 10. On return mRow points at
        /// the first data row.
        /// </summary>
        private void printDepositDetailsHeader()
        {
            mExcelView.setPageOrientation(true);
            for (int i = 1; i <= 10; i++)
            {
                mExcelView.setColFontSize(i, 8);
            }
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            // "@" is the spreadsheet text format, so this column is treated as text rather than a
            // number.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Folio");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Capture Date");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Bank Date");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective Date");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Company");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Guest");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrival Date");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Departure Date");
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Transaction Desc");
            mExcelView.setColWidth(mCol, 15);
            // Currency format makes the Amount column and the total written beneath it display as
            // money.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Amount");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "User");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Reservation Status");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Cancellation Fee");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            // Incrementing mRow on the last header cell leaves the cursor on the row below for the
            // data writers.
            mExcelView.setCellValue(mRow++, mCol++, "Refund Amount");
        }

        /// <summary>
        /// Refund-inclusive query for a section; no third date is bound.
        /// </summary>
        private void getDepositDetails(DateTime pStartDate, DateTime pEndDate, string pJoinStr, string pWhereStr)
        {
            getDetails(pStartDate, pEndDate, DateTime.Today, pJoinStr, pWhereStr, false);
        }

        /// <summary>
        /// Runs the full-detail deposit query for the active venue with the caller's extra join and
        /// where fragments and writes one row per transaction at the cursor. For inactive
        /// reservations it also writes derived cancellation-fee and refund figures. It accumulates
        /// amounts into mTotalDepAmount, which it first sets to 0.
        /// </summary>
        private void getDetails(DateTime pStartDate, DateTime pEndDate, DateTime pThirdDate, string pJoinStr, string pWhereStr, bool pHasThirdDate)
        {
            mTotalDepAmount = 0;
            // These three steps move pEndDate to the last second of its calendar day; for example,
            // day 15 at 10:30 becomes day 15 at 23:59:59.
            pEndDate = pEndDate.Date;
            pEndDate = pEndDate.AddDays(1);
            pEndDate = pEndDate.AddSeconds(-1);
            // Columns 13 and 14 are ratios per reservation. The numerator is the sum of
            // non-cancelled accommodation-product amounts (13), or of amounts whose expense type
            // is marked ShowRefund (14). The denominator is the sum of non-cancelled negative
            // payment amounts whose effective day is later than their creation day. The
            // DATEADD/DATEDIFF pair truncates a datetime to midnight, so the comparison is by
            // calendar day.
            try
            {
                // Result columns by index: 0 ReservationID, 1 DateCreated, 2 BankDate, 3
                // DateEffective, 4 account name, 5 Comments, 6 Amount, 7 user name, 8 arrival, 9
                // departure, 10 ContactID, 11 IsActive, 12 Cancel_UserID, 13 and 14 ratios, 15
                // ReservationStatusID. Only deposit, non-cancelled, reservation-linked rows of the
                // active venue are kept; NOLOCK reads do not wait on locks held by other
                // transactions.
                string sql = "SELECT  SdTransactions.ReservationID, " +
                            "SdTransactions.DateCreated, " +
                            "SdTransactions.BankDate, " +
                            "SdTransactions.DateEffective, " +
                            "(SELECT " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID) AS AccountName, " +
                            "SdTransactions.Comments, " +
                            "SdTransactions.Amount, " +
                            "(SELECT (SdUsers.Firstname   + ' ' + SdUsers.Lastname) FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID  ) AS UserName, " +
                            "(SELECT DateArrival FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                            "(SELECT DateDepart FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                            "(SELECT ContactID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                            "(SELECT IsActive FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                            "(SELECT Cancel_UserID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID AND Cancel_UserID IS NOT NULL), " +
                            "((SELECT SUM(t.Amount) FROM SdTransactions as t WITH (NOLOCK) WHERE t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND t.ProductID = " + ((int)GarletorUtils.Structs.GarletorProducts.Accommodation).ToString() + ")/(SELECT SUM(t.Amount) FROM SdTransactions as t WITH (NOLOCK) WHERE t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND t.PaymentTypeID IS NOT NULL AND t.Amount < 0 AND DATEADD(dd, DATEDIFF(dd, 0, t.DateEffective), 0)>DATEADD(dd, DATEDIFF(dd, 0, t.DateCreated), 0))), " +
                            "((SELECT SUM(t.Amount) FROM SdTransactions as t WITH (NOLOCK) WHERE t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND t.ExpenseTypeID IN (SELECT ExpenseTypeID FROM GarletorExpenseTypes WHERE ShowRefund= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "))/(SELECT SUM(t.Amount) FROM SdTransactions as t WITH (NOLOCK) WHERE t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND t.PaymentTypeID IS NOT NULL AND t.Amount < 0 AND DATEADD(dd, DATEDIFF(dd, 0, t.DateEffective), 0)>DATEADD(dd, DATEDIFF(dd, 0, t.DateCreated), 0))), " +
                            "(SELECT ReservationStatusID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID) " +
                            "FROM SdTransactions WITH (NOLOCK) INNER JOIN GarletorPaymentTypes WITH (NOLOCK) " +
                            "ON SdTransactions.PaymentTypeID = GarletorPaymentTypes.PaymentTypeID " + pJoinStr +
                            " WHERE " + GarletorUtils.GarletorCache.GetIsDepositString("SdTransactions") + " AND SdTransactions.Cancel_TransactionID IS NULL " +
                            "AND SdTransactions.VenueID=" + GarletorUtils.GarletorCache.ActiveVenue.VenueID.ToString() +
                            " AND SdTransactions.ReservationID IS NOT NULL  " + pWhereStr;
                // Dates go in as typed parameters; the venue id and product/type ids are
                // concatenated into the SQL text.
                List<GarletorUtils.Structs.DBParam> lParams = new List<GarletorUtils.Structs.DBParam>();
                GarletorUtils.Structs.DBParam lParam = new GarletorUtils.Structs.DBParam();
                lParam.Name = "@StartDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pStartDate;
                lParams.Add(lParam);
                lParam = new GarletorUtils.Structs.DBParam();
                lParam.Name = "@EndDate";
                lParam.DBType = DbType.DateTime;
                // @EndDate is always bound to mEndDate, the month's last second, whatever pEndDate
                // the caller passed.
                lParam.Value = mEndDate;
                lParams.Add(lParam);
                // @ThirdDate is bound only when requested; none of the where fragments built in
                // this class reference it.
                if (pHasThirdDate)
                {
                    lParam = new GarletorUtils.Structs.DBParam();
                    lParam.Name = "@ThirdDate";
                    lParam.DBType = DbType.DateTime;
                    lParam.Value = pThirdDate;
                    lParams.Add(lParam);
                }
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, lParams));
                mCol = 1;
                // Per-row locals: the variable named venueId holds column 14 and reservationId
                // holds column 13, both ratios, read before the cells are written.
                decimal venueId = 0;
                decimal reservationId = 0;
                decimal amount = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    // Column 1 is the folio; when there is no positive reservation id, the cell is
                    // left blank but the column is still consumed so later cells stay aligned.
                    if (SBase.Utils.SQLObjectGetId(dr[0]) > 0)
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(dr[0]));
                    }
                    else
                    {
                        mCol++;
                    }
                    venueId = SBase.Utils.SQLObjectGetDecimal(dr[14]);
                    reservationId = SBase.Utils.SQLObjectGetDecimal(dr[13]);
                    amount = SBase.Utils.SQLObjectGetDecimal(dr[6]);
                    // The three dates are written as strings, not date values.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[1]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[2]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[3]).ToString());
                    // An empty account name is shown as "Guest".
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[4]) == "" ? "Guest" : SBase.Utils.SQLObjectGetString(dr[4]).Trim());
                    // Without a reservation, the guest, arrival and departure columns are skipped
                    // together so that description lands in column 9.
                    if (SBase.Utils.SQLObjectGetId(dr[0]) <= 0)
                    {
                        mCol++;
                        mCol++;
                        mCol++;
                    }
                    else
                    {
                        GarletorUtils.SdhReservation reservation = new GarletorUtils.SdhReservation(SBase.Utils.SQLObjectGetId(dr[0]));
                        // Guest name is looked up by the ContactID in column 10; arrival and
                        // departure are reduced to their date part.
                        mExcelView.setCellValue(mRow, mCol++, GarletorUtils.GarletorContact.GetTitleSurname(SBase.Utils.SQLObjectGetId(dr[10])));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[8]).Date.ToString());
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[9]).Date.ToString());
                    }
                   
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[5]).Trim());
                    // Column 6 is added to the section accumulator and written to column 10.
                    mTotalDepAmount += SBase.Utils.SQLObjectGetDecimal(dr[6]);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(dr[6]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[7]).Trim());
                    // When the reservation's IsActive flag is false, the row gets "Cancelled" plus
                    // two figures: amount times the column-13 ratio and amount times the column-14
                    // ratio. For example, amount −300 with ratio −0.5 gives 150. Each branch
                    // advances mRow on its last cell, so the row moves exactly once.
                    if (!SBase.Utils.SQLGetObjectBoolean(dr[11]))
                    {
                        mExcelView.setCellValue(mRow, mCol++, "Cancelled");
                        mExcelView.setCellValue(mRow, mCol++, (amount * reservationId).ToString());
                        mExcelView.setCellValue(mRow++, mCol++, (amount * venueId).ToString());
                    }
                    else
                    {
                        // Active reservations end at column 12 with the status description; the
                        // fee and refund columns stay empty.
                        mExcelView.setCellValue(mRow++, mCol++, GarletorUtils.GarletorCache.GetReservationStatus(SBase.Utils.SQLObjectGetId(dr[15])).Description);
                    }

                    mCol = 1;
                    SBase.Utils.SQLObjectGetId(dr[0]);
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the same message and the original exception as inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Lists deposits captured within the month whose effective date is on or after the month
        /// start.
        /// </summary>
        private void getAllDepositsReceived(bool includeRefunds)
        {
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Received");
            mRow++;
            printDepositDetailsHeader();
            // The capture date must fall in the month and the effective date must not be earlier
            // than its first day.
            whereStr = " AND SdTransactions.DateCreated >= @StartDate AND SdTransactions.DateCreated <= @EndDate AND SdTransactions.DateEffective >= @StartDate";
            if (includeRefunds)
            {
                getDepositDetails(mStartDate, mEndDate, "", whereStr);
            }
            else
            {
                getNoRefundsDetails(mStartDate, mEndDate, whereStr);
            }
            mTotalReceived = printDepositTotals();
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// Refund-excluding query whose venue-account exclusion is cut at DateCreated &lt;=
        /// mEndDate.
        /// </summary>
        private void getNoRefundsDetails(DateTime pStartDate, DateTime pEndDate, string pWhereStr)
        {
            getNoRefundsDetails(pStartDate, pEndDate, DateTime.Today, pWhereStr, false, false);
        }

        /// <summary>
        /// Refund-excluding counterpart of getDetails: same base filter without the ReservationID
        /// check, plus an exclusion of the venue-account deposit entries selected by
        /// setDepositsRefunded. It writes 11 columns, through User, per row. It does not reset
        /// mTotalDepAmount and relies on printDepositTotals having zeroed it after the previous
        /// section.
        /// </summary>
        private void getNoRefundsDetails(DateTime pStartDate, DateTime pEndDate, DateTime pThirdDate, string pWhereStr, bool pHasThirdDate, bool pUseStartDate)
        {
            // Normalises pEndDate to the last second of its day; unlike getDetails, this
            // normalised value is what gets bound as @EndDate.
            pEndDate = pEndDate.Date;
            pEndDate = pEndDate.AddDays(1);
            pEndDate = pEndDate.AddSeconds(-1);
            try
            {
                // Columns 0 to 10 have the same meaning and order as in getDetails, so the
                // row-writing code indexes them the same way.
                string sql = "SELECT  SdTransactions.ReservationID, " +
                            "SdTransactions.DateCreated, " +
                            "SdTransactions.BankDate, " +
                            "SdTransactions.DateEffective, " +
                            "(SELECT " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID) AS AccountName, " +
                            "SdTransactions.Comments, SdTransactions.Amount, " +
                            "(SELECT (SdUsers.Firstname   + ' ' + SdUsers.Lastname) FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID  ) AS UserName, " +
                            "(SELECT DateArrival FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                            "(SELECT DateDepart FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                            "(SELECT ContactID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID) " +
                            "FROM SdTransactions INNER JOIN GarletorPaymentTypes WITH (NOLOCK) " +
                            "ON SdTransactions.PaymentTypeID = GarletorPaymentTypes.PaymentTypeID  " +
                            "WHERE " + GarletorUtils.GarletorCache.GetIsDepositString("SdTransactions") + " AND SdTransactions.Cancel_TransactionID IS NULL " +
                            "AND SdTransactions.VenueID=" + GarletorUtils.GarletorCache.ActiveVenue.VenueID.ToString() + " " + pWhereStr;
                // Excludes deposits with no Cancel_TransactionID and no Original_AccountID whose
                // AccountID equals the active venue id, the same criteria setDepositsRefunded uses
                // to list refunds, here bounded only by a creation cutoff.
                sql += " AND SdTransactions.TransactionID NOT IN (SELECT TR.TransactionID FROM SdTransactions TR WITH (NOLOCK) WHERE " +
                       "TR.Cancel_TransactionID IS NULL AND TR.Original_AccountID IS NULL AND TR.AccountID=" + GarletorUtils.GarletorCache.ActiveVenue.VenueID.ToString() + " AND " +
                       GarletorUtils.GarletorCache.GetIsDepositString("TR");

                // The cutoff also closes the subquery's parenthesis: before the month start for
                // the BF section, up to month end otherwise.
                if (pUseStartDate)
                {
                    sql += " AND TR.DateCreated < @DateCreatedStart)";
                }
                else
                {
                    sql += " AND TR.DateCreated <= @DateCreatedEnd)";
                }

                List<GarletorUtils.Structs.DBParam> lParams = new List<GarletorUtils.Structs.DBParam>();
                GarletorUtils.Structs.DBParam lParam = new GarletorUtils.Structs.DBParam();
                lParam.Name = "@StartDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pStartDate;
                lParams.Add(lParam);
                lParam = new GarletorUtils.Structs.DBParam();
                lParam.Name = "@EndDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = pEndDate;
                lParams.Add(lParam);
                if (pHasThirdDate)
                {
                    lParam = new GarletorUtils.Structs.DBParam();
                    lParam.Name = "@ThirdDate";
                    lParam.DBType = DbType.DateTime;
                    lParam.Value = pThirdDate;
                    lParams.Add(lParam);
                }
                // Binds only the cutoff parameter the subquery text uses, so the names in the SQL
                // and the parameter list match.
                if (pUseStartDate)
                {
                    lParam = new GarletorUtils.Structs.DBParam();
                    lParam.Name = "@DateCreatedStart";
                    lParam.DBType = DbType.DateTime;
                    lParam.Value = mStartDate;
                    lParams.Add(lParam);
                }
                else
                {
                    lParam = new GarletorUtils.Structs.DBParam();
                    lParam.Name = "@DateCreatedEnd";
                    lParam.DBType = DbType.DateTime;
                    lParam.Value = mEndDate;
                    lParams.Add(lParam);
                }
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, lParams));
                mCol = 1;
                foreach (DataRow dr in dt.Rows)
                {
                    if (SBase.Utils.SQLObjectGetId(dr[0]) > 0)
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(dr[0]));
                    }
                    else
                    {
                        mCol++;
                    }
                    // The capture date is written as a DateTime value here, whereas getDetails
                    // writes it as a string.
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[1]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[2]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[3]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[4]) == "" ? "Guest" : SBase.Utils.SQLObjectGetString(dr[4]).Trim());
                    if (SBase.Utils.SQLObjectGetId(dr[0]) <= 0)
                    {
                        mCol++;
                        mCol++;
                        mCol++;
                    }
                    else
                    {
                        // Folio, dates, company, guest and description follow the same column
                        // layout as getDetails.
                        GarletorUtils.SdhReservation reservation = new GarletorUtils.SdhReservation(SBase.Utils.SQLObjectGetId(SBase.Utils.SQLObjectGetId(dr[0])));
                        mExcelView.setCellValue(mRow, mCol++, GarletorUtils.GarletorContact.GetTitleSurname(SBase.Utils.SQLObjectGetId(dr[10])));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[8]).Date.ToString());
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[9]).Date.ToString());
                    }
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[5]).Trim());
                    mTotalDepAmount += SBase.Utils.SQLObjectGetDecimal(dr[6]);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(dr[6]));
                    // The row ends at the User column and mRow advances once per transaction.
                    mExcelView.setCellValue(mRow++, mCol++, SBase.Utils.SQLObjectGetString(dr[7]).Trim());
                    mCol = 1;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes a bold "Total" row at mRow with the accumulated amount in mTotalDepAmountCol,
        /// advances mRow past it, zeroes the accumulator and returns the amount. An empty section
        /// therefore totals 0.
        /// </summary>
        private decimal printDepositTotals()
        {
            decimal lTotalDepAmount = mTotalDepAmount;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow, 1, "Total");
            mExcelView.setCellValue(mRow++, mTotalDepAmountCol, mTotalDepAmount);
            mTotalDepAmount = 0;
            return lTotalDepAmount;
        }

        /// <summary>
        /// Refund-excluding query whose venue-account exclusion is cut at DateCreated &lt;
        /// mStartDate, used only for brought-forward deposits.
        /// </summary>
        private void getNoRefundsStartDateDetails(DateTime pStartDate, DateTime pEndDate, string pWhereStr)
        {
            getNoRefundsDetails(pStartDate, pEndDate, DateTime.Today, pWhereStr, false, true);
        }

        /// <summary>
        /// Lists deposits captured within the month but effective before it. They fall under
        /// received but not under brought forward, so the summary subtracts them.
        /// </summary>
        private void getAllDepositsReceivedStartDate(bool includeRefunds)
        {
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Received (Applied before " + mStartDate.ToString("dd/MM/yyyy") + ")");
            mRow++;
            printDepositDetailsHeader();
            // For example, a deposit captured on day 3 of the month with an effective date in the
            // previous month matches here.
            whereStr = " AND SdTransactions.DateCreated >= @StartDate AND SdTransactions.DateCreated <= @EndDate AND SdTransactions.DateEffective < @StartDate";
            if (includeRefunds)
            {
                getDepositDetails(mStartDate, mEndDate, "", whereStr);
            }
            else
            {
                getNoRefundsDetails(mStartDate, mEndDate, whereStr);
            }
            mTotalReceivedStartDate = printDepositTotals();
            mRow++;
            mCol = 1;
        }
        /// <summary>
        /// Lists deposits captured after month end but effective within the month. The applied
        /// section counts them while no received or BF section does, so the summary adds them back.
        /// </summary>
        private void getAllDepositsAppliedEndDate(bool includeRefunds)
        {
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Applied (Received after " + mEndDate.ToString("dd/MM/yyyy") + ")");
            mRow++;
            printDepositDetailsHeader();
            // The capture date must be past the last second of the month, and the effective date
            // must fall within the month.
            whereStr = " AND SdTransactions.DateCreated > @EndDate AND SdTransactions.DateEffective >= @StartDate AND SdTransactions.DateEffective <= @EndDate";
            if (includeRefunds)
            {
                getDepositDetails(mStartDate, mEndDate, "", whereStr);
            }
            else
            {
                getNoRefundsDetails(mStartDate, mEndDate, whereStr);
            }
            mTotalAppliedEndDate = printDepositTotals();
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// Lists every deposit effective within the month, whatever its capture date.
        /// </summary>
        private void getAllDepositsApplied(bool includeRefunds)
        {
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Applied");
            mRow++;
            printDepositDetailsHeader();
            // Only the effective date is bounded, from midnight on day 1 to the month's last
            // second.
            whereStr = " AND SdTransactions.DateEffective >= @StartDate AND SdTransactions.DateEffective <= @EndDate";
            if (includeRefunds)
            {
                getDepositDetails(mStartDate, mEndDate, "", whereStr);
            }
            else
            {
                getNoRefundsDetails(mStartDate, mEndDate, whereStr);
            }
            mTotalApplied = printDepositTotals();
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// Refunded section, used only by the refund-excluding report: lists the venue-account
        /// deposit entries captured during the month.
        /// </summary>
        private void getDepositsRefunded()
        {
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Refunded");
            mRow++;
            printDepositDetailsHeader();
            setDepositsRefunded();
            mTotalRefunded = printDepositTotals();
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// Queries non-cancelled deposit entries with no Original_AccountID whose AccountID equals
        /// the active venue id, captured within the month and ordered by effective date. Rows are
        /// written like getNoRefundsDetails and summed into mTotalDepAmount.
        /// </summary>
        private void setDepositsRefunded()
        {
            // Moves mEndDate to the last second of its day; since it already holds the month's
            // last second, the value is unchanged and later sections see the same bound.
            mEndDate = mEndDate.Date;
            mEndDate = mEndDate.AddDays(1);
            mEndDate = mEndDate.AddSeconds(-1);
            try
            {
                // Unlike the other queries, this one has no payment-type join or ReservationID
                // condition and is the only one with an ORDER BY.
                string sql = "SELECT  SdTransactions.ReservationID, " +
                            "SdTransactions.DateCreated, " +
                            "SdTransactions.BankDate, " +
                            "SdTransactions.DateEffective, " +
                            "(SELECT " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID) AS AccountName, " +
                            "SdTransactions.Comments, " +
                            "SdTransactions.Amount, " +
                            "(SELECT (SdUsers.Firstname   + ' ' + SdUsers.Lastname) FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID  ) AS UserName, " +
                            "(SELECT DateArrival FROM SdReservations WITH (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID), " +
                            "(SELECT DateDepart FROM SdReservations WITH (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID), " +
                            "(SELECT ContactID FROM SdReservations WITH (NOLOCK) WHERE SdTransactions.ReservationID=SdReservations.ReservationID) " +
                            "FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.Original_AccountID IS NULL AND " +
                            "SdTransactions.AccountID=" + GarletorUtils.GarletorCache.ActiveVenue.VenueID.ToString() + " AND " + GarletorUtils.GarletorCache.GetIsDepositString("SdTransactions") + " AND" +
                            " SdTransactions.DateCreated >= @DateCreatedStart AND SdTransactions.DateCreated <= @DateCreatedEnd ORDER BY SdTransactions.DateEffective";
                List<GarletorUtils.Structs.DBParam> lParams = new List<GarletorUtils.Structs.DBParam>();
                GarletorUtils.Structs.DBParam lParam = new GarletorUtils.Structs.DBParam();
                lParam.Name = "@DateCreatedStart";
                lParam.DBType = DbType.DateTime;
                lParam.Value = mStartDate;
                lParams.Add(lParam);
                lParam = new GarletorUtils.Structs.DBParam();
                lParam.Name = "@DateCreatedEnd";
                lParam.DBType = DbType.DateTime;
                lParam.Value = mEndDate;
                lParams.Add(lParam);
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, lParams));
                mCol = 1;
                foreach (DataRow dr in dt.Rows)
                {
                    // Folio handling matches the other writers: a blank cell when there is no
                    // positive reservation id.
                    if (SBase.Utils.SQLObjectGetId(dr[0]) > 0)
                    {
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(dr[0]));
                    }
                    else
                    {
                        mCol++;
                    }
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[1]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[2]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[3]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[4]) == "" ? "Guest" : SBase.Utils.SQLObjectGetString(dr[4]).Trim());
                    if (SBase.Utils.SQLObjectGetId(dr[0]) <= 0)
                    {
                        mCol++;
                        mCol++;
                        mCol++;
                    }
                    else
                    {
                        GarletorUtils.SdhReservation reservation = new GarletorUtils.SdhReservation(SBase.Utils.SQLObjectGetId(SBase.Utils.SQLObjectGetId(dr[0])));
                        // Guest name uses GetNameSurname here, and arrival and departure keep
                        // their time part, unlike the other writers.
                        mExcelView.setCellValue(mRow, mCol++, GarletorUtils.GarletorContact.GetNameSurname(SBase.Utils.SQLObjectGetId(dr[10])));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[8]).ToString());
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(dr[9]).ToString());
                    }
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(dr[5]).Trim());
                    mTotalDepAmount += SBase.Utils.SQLObjectGetDecimal(dr[6]);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(dr[6]));
                    // The row ends at the User column, as in getNoRefundsDetails.
                    mExcelView.setCellValue(mRow++, mCol++, SBase.Utils.SQLObjectGetString(dr[7]).Trim());
                    mCol = 1;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Lists deposits captured by month end but effective after it, the amount still on hand
        /// when the month closes.
        /// </summary>
        private void getDepositsCF(bool includeRefunds)
        {
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + 3, HorizontalAlignment.Center, VerticalAlignment.Center);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Carried Forward");
            mRow++;
            printDepositDetailsHeader();
            // For example, a deposit captured on the 28th and effective in the following month
            // matches here.
            whereStr = " AND SdTransactions.DateEffective > @EndDate AND SdTransactions.DateCreated <= @EndDate";
            if (includeRefunds)
            {
                // mEndDate is passed as both bounds, so @StartDate also equals the month's last
                // second; the filter uses only @EndDate.
                getDepositDetails(mEndDate, mEndDate, "", whereStr);
            }
            else
            {
                getNoRefundsDetails(mEndDate, mEndDate, whereStr);
            }
            // This total is written on the CF sheet; the summary computes its own carried-forward
            // figure from the other totals.
            mTotalCF = printDepositTotals();
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// 1-based column where printDepositTotals writes section totals; it must stay equal to the
        /// Amount column's position (10th) in printDepositDetailsHeader.
        /// </summary>
        int mTotalDepAmountCol = 10;
    }
}
