/*
 * Builds a detailed month-end cash flow spreadsheet and converts it into a Report.
 * GetMonthEndCashflowDetailedReport creates the sheet and calls printCashflowDetailed. That method
 * looks up the month-end date, then fills four blocks from top to bottom: per-folio totals posted
 * in this month end, reversals of postings from other month ends, payments from lower month ends
 * that take effect after this month, and payments from lower month ends that take effect within
 * it. The first two blocks come from repeated getCashFlow calls that merge SQL aggregates into one
 * shared row list, which mayShow then filters. mExcelView, mRow and mCol act as a write cursor
 * shared by every section, so each block starts where the previous one left mRow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using SBase;
using DatabaseHandlers;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Enums;
using GarletorUtils.Structs;

namespace TorteBex.Month_End
{
    /// <summary>
    /// Each instance keeps one sheet and one row and column cursor, and every writing method reads
    /// and moves them.
    /// </summary>
    public class MonthEndCashflowDetailed
    {
        /// <summary>
        /// Sheet being filled. It is replaced on each call to GetMonthEndCashflowDetailedReport and
        /// written by every print step through the cursor fields below.
        /// </summary>
        ClosedXML mExcelView;
        /// <summary>
        /// mCol and mRow are 1-based column and row cursors. printCashflowDetailed moves mRow down
        /// before writing each block, so with the starting value 1 the header lands on row 2.
        /// </summary>
        int mCol = 1;
        int mRow = 1;

        /// <summary>
        /// Produces the finished report for one month end: it builds a new sheet, fills it for
        /// pMonthEndID, and hands it to the converter together with a title and the explanatory
        /// notes below.
        /// </summary>
        public Report GetMonthEndCashflowDetailedReport(int pMonthEndID)
        {
            // A new sheet is created on every call, so nothing from an earlier report is carried
            // over.
            mExcelView = new ClosedXML("Cashflow Detailed Analysis");

            // Notes passed to the converter alongside the sheet. They explain how the columns and
            // the lower sections are to be read; the sheet-building code does not use them.
            List<string> preparedByList = new List<string>() {
                "List of all payment received including those recorded in debtors",
                "Payment where the guest name and company name appear are recorded on the company account",
                "Payments where only the guest name appears are recorded on the guest account",
                "Payments where a folio number appears indicates the payment was recorded on the reservation",
                "Payments where only the company name appears indiactes the payment was recorded on the debtor account",
                "Deposit received and allocated to suspense are payments that apply to future reservations (i.e. the effective date of the payment is greater than the month selected)",
                "Other payments received include all other payments recorded on the month selected that are NOT allocated to future reservations",
                "Commissions Paid indicate if the commission has been paid",
                "The refund paid columns indicate if the refund has been processed",
                "Future dated payment displays a list of all payments received in months older than the month selected that apply to future dated reservations and held in suspense",
                "Payment to be applied this month displays all payments received in months older than the month selected that must be applied to the month selected"
            };

            // Must run before the conversion so the converter receives the finished rows, totals
            // and formatting.
            printCashflowDetailed(pMonthEndID);

            return Converter.ConvertFromExcel(mExcelView, "Cashflow Detailed Analysis", preparedByList, DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Writes all blocks of the sheet in a fixed order. The header layout (fixed columns 1 to
        /// 9, then one column per active refund expense type from 10 onwards) must match the order
        /// in which getCashFlow fills each row's Refunds list, because refund amounts are placed by
        /// list position and not by ID.
        /// </summary>
        void printCashflowDetailed(int pMonthEndID)
        {
            string sql;
            DBParam sqlParam;

            GarletorUtils.Structs.cashFlowReportRow cashRow;

            // The month-end date is the cut-off between deposits and payments and the limit on
            // reversal change dates. The later queries also derive the first and last day of the
            // month from it.
            DateTime monthEndDate = this.getMonthEndDate(pMonthEndID);

            int i;
            int s;

            // Header row. A row height of 36 and wrapped text let the long column titles fit
            // inside the 15-wide columns.
            this.mCol = 1;
            this.mRow++;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowHeight(this.mRow, 36);
            mExcelView.setRowWrapText(this.mRow);
            mExcelView.setRowAlignment(this.mRow, System.Windows.Forms.HorizontalAlignment.Left);
            
            // Fixed columns: 1 folio, 2 arrival, 3 departure, 4 guest, 5 company, 6 deposits, 7
            // other payments, 8 commissions paid, 9 commissions written off. The row loops below
            // write to these numbers directly, so moving a header also means changing those
            // writes.
            mExcelView.setColWidth(this.mCol, 10);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Folio");
            mExcelView.setColWidth(this.mCol, 15);
            // Arrival and departure get a date format for the whole column, matching the DateTime
            // values written into them in the first two blocks.
            mExcelView.setColFormat(this.mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(this.mRow, this.mCol++, "Arrival");
            mExcelView.setColWidth(this.mCol, 15);
            mExcelView.setColFormat(this.mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(this.mRow, this.mCol++, "Departure");
            mExcelView.setColWidth(this.mCol, 20);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Guest Name");
            mExcelView.setColWidth(this.mCol, 20);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Company");
            mExcelView.setColWidth(this.mCol, 15);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Deposit - Received this month and allocated to suspense account");
            mExcelView.setColWidth(this.mCol, 15);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Other Payments - Received");
            mExcelView.setColWidth(this.mCol, 15);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Commissions Paid");
            mExcelView.setColWidth(this.mCol, 15);
            mExcelView.setCellValue(this.mRow, this.mCol++, "Commissions Written Off");

            // Adds one header column per expense type that is both active and flagged to show as a
            // refund, in cache order. For example, with two such types they become columns 10 and
            // 11.
            if (GarletorCache.ExpenseTypes != null)
            {
                foreach (GarletorExpenseType tempExp in GarletorCache.ExpenseTypes)
                {
                    if (tempExp.IsActive && tempExp.ShowAsRefund)
                    {
                        mExcelView.setColWidth(this.mCol, 15);
                        mExcelView.setCellValue(this.mRow, this.mCol++, tempExp.Name);
                    }
                }
            }

            // Column of the first refund amount; it is reset again for each row below.
            i = 10;

            // s is the first data row after the header and the top of every SUM range in the
            // totals row. With the header on row 2, s is 3.
            s = this.mRow + 1;

            // Accumulator for the first block. Each getCashFlow call merges its aggregates into
            // it, so the call order decides which type creates a folio's row and with it the guest
            // and company text. Deposits are fetched first, then payments, commissions paid,
            // commission write-offs and refunds.
            List<cashFlowReportRow> rows = new List<cashFlowReportRow>();

            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, false, GarletorUtils.Enums.cashFlowTypes.DepositRecieved);
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, false, GarletorUtils.Enums.cashFlowTypes.PaymentRecieved);
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, false, GarletorUtils.Enums.cashFlowTypes.CommissionPaid);
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, false, GarletorUtils.Enums.cashFlowTypes.CommissionWriteOff);
            if (GarletorCache.ExpenseTypes != null)
            {
                for (int i1 = 0; i1 < GarletorCache.ExpenseTypes.Count; i1++)
                {
                    if (GarletorCache.ExpenseTypes[i1].IsActive && GarletorCache.ExpenseTypes[i1].ShowAsRefund)
                    {
                        // One query per refund expense type. Its ID is passed so the amount lands
                        // in the matching Refunds entry.
                        this.getCashFlow(ref rows, pMonthEndID, monthEndDate, false, GarletorUtils.Enums.cashFlowTypes.Refunds, GarletorCache.ExpenseTypes[i1].ExpenseTypeID);
                    }
                }
            }

            // Rows are written in list order: rows created by earlier calls come first, and within
            // each call they follow the ReservationID order of its query.
            for (int i1 = 0; i1 < rows.Count; i1++)
            {
                cashRow = rows[i1];

                // Rows whose every amount is zero are skipped, for example a folio whose only
                // aggregate summed to zero.
                if (mayShow(cashRow))
                {
                    this.mRow++;
                    // The folio cell stays blank for rows without a reservation; debtor and
                    // casual-sales rows carry an ID of 0 or less.
                    this.mExcelView.setCellValue(mRow, 1, (cashRow.reservationID > 0 ? cashRow.reservationID.ToString() : ""));
                    // SqlDateTime.MinValue, the smallest value SQL Server's datetime can hold, is
                    // treated as no date and leaves the cell empty.
                    if (Convert.ToDateTime(cashRow.arrive) != SqlDateTime.MinValue.Value)
                    {
                        this.mExcelView.setCellValue(mRow, 2, Convert.ToDateTime(cashRow.arrive));
                    }
                    if (Convert.ToDateTime(cashRow.depart) != SqlDateTime.MinValue.Value)
                    {
                        this.mExcelView.setCellValue(mRow, 3, Convert.ToDateTime(cashRow.depart));
                    }
                    if (cashRow.guest != String.Empty) this.mExcelView.setCellValue(mRow, 4, cashRow.guest);
                    if (cashRow.account != String.Empty) this.mExcelView.setCellValue(mRow, 5, cashRow.account);
                    // Zero amounts are left blank rather than written as 0, so only the columns a
                    // folio actually used show values.
                    if (cashRow.DepRec != Decimal.Zero) this.mExcelView.setCellValue(mRow, 6, cashRow.DepRec);
                    if (cashRow.PayRec != Decimal.Zero) this.mExcelView.setCellValue(mRow, 7, cashRow.PayRec);
                    if (cashRow.CommPaid != Decimal.Zero) this.mExcelView.setCellValue(mRow, 8, cashRow.CommPaid);
                    if (cashRow.CommWriteOff != Decimal.Zero) this.mExcelView.setCellValue(mRow, 9, cashRow.CommWriteOff);
                    if (cashRow.Refunds != null)
                    {
                        // Refund amounts go to columns 10, 11 and so on by their position in
                        // Refunds. getCashFlow built that list in the same filtered cache order as
                        // the header columns.
                        i = 10;

                        for (int i2 = 0; i2 < cashRow.Refunds.Count; i2++)
                        {
                            expenseType refund = cashRow.Refunds[i2];
                     
                            if (refund.amount != Decimal.Zero) this.mExcelView.setCellValue(mRow, i, refund.amount);
                            // The currency format is applied even when the amount is zero and the
                            // cell stays empty.
                            mExcelView.setCellFormat(mRow, i, mExcelView.getCurrencyFormat());
                            
                            i++;
                        }
                    }

                    // Date and currency formats are set on every written row, whether or not a
                    // value went into the cell.
                    this.mExcelView.setCellFormat(mRow, 2, "dd/MM/yyyy");
                    this.mExcelView.setCellFormat(mRow, 3, "dd/MM/yyyy");

                    mExcelView.setCellFormat(mRow, 6, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFormat(mRow, 7, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFormat(mRow, 8, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFormat(mRow, 9, mExcelView.getCurrencyFormat());
                }
            }

            // Leaves one blank row, then writes the reversal block heading merged across columns 1
            // to 6.
            this.mRow++;
            this.mRow++;

            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 6, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(mRow, 1, "Adjustments of transactions recorded on previous month end plus reversals recorded after this month end");

            // A fresh list for the reversal block, so reversals are never merged into the folio
            // rows of the first block.
            rows = new List<cashFlowReportRow>();

            // With isCancelled true, getCashFlow selects reversed transactions with negated sums.
            // Its matching step is skipped in this mode, so every aggregate becomes its own row
            // and one folio can appear once per type.
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, true, GarletorUtils.Enums.cashFlowTypes.DepositRecieved);
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, true, GarletorUtils.Enums.cashFlowTypes.PaymentRecieved);
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, true, GarletorUtils.Enums.cashFlowTypes.CommissionPaid);
            this.getCashFlow(ref rows, pMonthEndID, monthEndDate, true, GarletorUtils.Enums.cashFlowTypes.CommissionWriteOff);
            if (GarletorCache.ExpenseTypes != null)
            {
                for (int i1 = 0; i1 < GarletorCache.ExpenseTypes.Count; i1++)
                {
                    if(GarletorCache.ExpenseTypes[i1].IsActive && GarletorCache.ExpenseTypes[i1].ShowAsRefund)
                    {
                        this.getCashFlow(ref rows, pMonthEndID, monthEndDate, true, GarletorUtils.Enums.cashFlowTypes.Refunds, GarletorCache.ExpenseTypes[i1].ExpenseTypeID);
                    }
                }
            }

            // Same cell layout as the first block. Negative amounts here reduce the column totals
            // below.
            for (int i1 = 0; i1 < rows.Count; i1++)
            {
                cashRow = rows[i1];
                if (mayShow(cashRow))
                {
                    this.mRow++;
                    this.mExcelView.setCellValue(mRow, 1, (cashRow.reservationID > 0 ? cashRow.reservationID.ToString() : ""));
                    if (Convert.ToDateTime(cashRow.arrive) != SqlDateTime.MinValue.Value)
                    {
                        this.mExcelView.setCellValue(mRow, 2, Convert.ToDateTime(cashRow.arrive));
                    }
                    if (Convert.ToDateTime(cashRow.depart) != SqlDateTime.MinValue.Value)
                    {
                        this.mExcelView.setCellValue(mRow, 3, Convert.ToDateTime(cashRow.depart));
                    }
                    if (cashRow.guest != String.Empty) this.mExcelView.setCellValue(mRow, 4, cashRow.guest);
                    if (cashRow.account != String.Empty) this.mExcelView.setCellValue(mRow, 5, cashRow.account);
                    if (cashRow.DepRec != Decimal.Zero) this.mExcelView.setCellValue(mRow, 6, cashRow.DepRec);
                    if (cashRow.PayRec != Decimal.Zero) this.mExcelView.setCellValue(mRow, 7, cashRow.PayRec);
                    if (cashRow.CommPaid != Decimal.Zero) this.mExcelView.setCellValue(mRow, 8, cashRow.CommPaid);
                    if (cashRow.CommWriteOff != Decimal.Zero) this.mExcelView.setCellValue(mRow, 9, cashRow.CommWriteOff);
                    if (cashRow.Refunds != null)
                    {
                        i = 10;

                        for (int i2 = 0; i2 < cashRow.Refunds.Count; i2++)
                        {
                            expenseType refund = cashRow.Refunds[i2];
                     
                            if (refund.amount != Decimal.Zero) this.mExcelView.setCellValue(mRow, i, refund.amount);
                            mExcelView.setCellFormat(mRow, i, mExcelView.getCurrencyFormat());
                            
                            i++;
                        }
                    }

                    // Format cells with dates
                    this.mExcelView.setCellFormat(mRow, 2, "dd/MM/yyyy");
                    this.mExcelView.setCellFormat(mRow, 3, "dd/MM/yyyy");

                    mExcelView.setCellFormat(mRow, 6, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFormat(mRow, 7, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFormat(mRow, 8, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFormat(mRow, 9, mExcelView.getCurrencyFormat());
                }
            }

            // Totals row after one blank line. Each SUM runs from s to the row above, covering
            // both the first block and the reversal block; the blank and heading rows in between
            // hold no numbers in these columns. Example: header on row 2, three folio rows and one
            // reversal row put the totals on row 10, with ranges from row 3 to row 9.
            this.mRow++;
            this.mRow++;
            // Sums start at column 6, the first amount column. Columns 6 to 9 are the fixed amount
            // columns.
            this.mCol = 6;
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 4, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(mRow, 1, "Total cash flow activity for the month");
            this.mExcelView.setCellSumFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(s, mCol) + ":" + mExcelView.getCellName(this.mRow - 1, mCol) + ")");
            this.mExcelView.setCellFormat(mRow, mCol, this.mExcelView.getCurrencyFormat());
            this.mCol++;
            this.mExcelView.setCellSumFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(s, mCol) + ":" + mExcelView.getCellName(this.mRow - 1, this.mCol) + ")");
            this.mExcelView.setCellFormat(mRow, mCol, this.mExcelView.getCurrencyFormat());
            this.mCol++;
            this.mExcelView.setCellSumFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(s, mCol) + ":" + mExcelView.getCellName(this.mRow - 1, mCol) + ")");
            this.mExcelView.setCellFormat(mRow, mCol, this.mExcelView.getCurrencyFormat());
            this.mCol++;
            this.mExcelView.setCellSumFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(s, mCol) + ":" + mExcelView.getCellName(this.mRow - 1, mCol) + ")");
            this.mExcelView.setCellFormat(mRow, mCol, this.mExcelView.getCurrencyFormat());
            this.mCol++;

            // One SUM per refund column, walked in the same filtered cache order as the header so
            // each formula lines up with its column.
            if (GarletorCache.ExpenseTypes != null)
            {
                foreach (GarletorExpenseType tempExp in GarletorCache.ExpenseTypes)
                {
                    if (tempExp.IsActive && tempExp.ShowAsRefund)
                    {
                        this.mExcelView.setCellSumFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(s, mCol) + ":" + mExcelView.getCellName(this.mRow - 1, mCol) + ")");
                        this.mExcelView.setCellFormat(mRow, mCol, this.mExcelView.getCurrencyFormat());
                        this.mCol++;
                    }
                }
            }

            this.mExcelView.setCellSumFormula1(mRow, mCol, "=Sum(" + mExcelView.getCellName(s, mCol) + ":" + mExcelView.getCellName(this.mRow - 1, mCol) + ")");
            this.mExcelView.setCellFormat(mRow, mCol, this.mExcelView.getCurrencyFormat());

            // tTot holds the current row's amount. totDue totals the current lower section and is
            // reset between sections. totTot runs across both lower sections for the final line.
            Decimal tTot = Decimal.Zero;
            Decimal totTot = Decimal.Zero;
            Decimal totDue = Decimal.Zero;

            // Future dated payments

            this.mRow++;
            // Future-dated block heading after one blank row. The heading is written and mRow
            // moves onto the sub-header row in the same call.
            this.mRow++;
            this.mCol = 1;

            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 4, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(this.mRow++, 1, "Future Dated Payments :");

            // Sub-header for the twelve columns filled by the query below. Amount is column 11,
            // which the section total also uses.
            mExcelView.setRowFontBold(this.mRow);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Folio");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Arrival");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Departure");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Payment Code");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Payment Description");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Capture Date");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Effective Date");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Bank Date");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Guest Name");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Company");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Amount");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Remarks");
            this.mRow++;

            // Selects payment transactions posted under a MonthEndID lower than this one whose
            // effective date is after the last day of this month. Result columns by index: 0
            // folio, 1 and 2 arrival and departure, 3 and 4 payment code and description, 5
            // capture date, 6 effective date, 7 bank date, 8 guest, 9 company, 10 amount, 11
            // change reason, 12 cancelling transaction.
            sql = " SELECT T.ReservationID" +
                  ",(SELECT R.DateArrival FROM SdReservations AS R (NOLOCK) WHERE R.ReservationID = T.ReservationID) AS Arrival" +
                  ",(SELECT R.DateDepart FROM SdReservations AS R (NOLOCK) WHERE R.ReservationID = T.ReservationID) AS Depart" +
                  ",(SELECT P.Name FROM GarletorPaymentTypes AS P (NOLOCK) WHERE P.PaymentTypeID = T.PaymentTypeID) AS PayCode" +
                  ",(SELECT P.Description FROM GarletorPaymentTypes AS P (NOLOCK) WHERE P.PaymentTypeID = T.PaymentTypeID) AS PayDescription" +
                  ",T.DateCreated,T.DateEffective,T.BankDate" +
                  ",(SELECT C.FirstName + ' ' + C.LastName FROM  " + GarletorCache.GetSharedTableName("SdContacts") + " AS C (NOLOCK) WHERE C.ContactID = T.ContactID) AS GuestName" +
                  ",(SELECT A.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " AS A (NOLOCK) WHERE A.AccountID = T.AccountID) AS Company" +
                  ",T.Amount,T.ChangeReason,T.Cancel_TransactionID FROM SdTransactions AS T (NOLOCK) WHERE T.MonthEndID IN " +
                  "(SELECT M.MonthEndID FROM GarletorMonthEnds AS M WHERE M.MonthEndID < @MonthEndID) AND T.DateEffective > @LastDayOfMonth AND T.PaymentTypeID IS NOT NULL";

            try
            {
                List<DBParam> sqlParams = new List<DBParam>();
                sqlParam = new DBParam();
                sqlParam.Name = "@MonthEndID";
                sqlParam.DBType = System.Data.DbType.Int32;
                sqlParam.Value = pMonthEndID;
                sqlParams.Add(sqlParam);
                sqlParam = new DBParam();
                sqlParam.Name = "@LastDayOfMonth"; ;
                sqlParam.DBType = System.Data.DbType.DateTime;
                // Last calendar day of the month-end date's month at midnight. For example, any
                // date in a 30-day month gives day 30 of that month.
                sqlParam.Value = new DateTime(monthEndDate.Year, monthEndDate.Month, System.DateTime.DaysInMonth(monthEndDate.Year, monthEndDate.Month));
                sqlParams.Add(sqlParam);

                // Each result row becomes one sheet row, starting at column 1.
                foreach (DataRow dr1 in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, sqlParams)).Rows)
                {
                    mCol = 1;

                    // The amount is read first, so both running totals include every row whether
                    // or not its other fields are empty.
                    tTot = Utils.SQLObjectGetDecimal(dr1[10]);

                    totDue = totDue + tTot;

                    totTot = totTot + tTot;

                    // Each field either writes a value or only advances mCol. An empty field
                    // therefore leaves a blank cell and every later value still lands in its own
                    // column. The -1 check marks a row without a folio.
                    if (Utils.SQLObjectGetId(dr1[0]) == -1)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetId(dr1[0]));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[1]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        // Dates in the lower blocks are written as dd/MM/yyyy text, unlike the
                        // DateTime values in the upper blocks.
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[1]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[2]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[2]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetString(dr1[3]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[3]));
                    }

                    if (Utils.SQLObjectGetString(dr1[4]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[4]));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[5]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        // The capture date keeps its time of day.
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[5]).ToString("dd/MM/yyyy HH:mm:ss"));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[6]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[6]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[7]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[7]).ToString("dd/MM/yyyy"));
                    }


                    if (Utils.SQLObjectGetString(dr1[8]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[8]));
                    }

                    if (Utils.SQLObjectGetString(dr1[9]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[9]));
                    }

                    // The amount is always written, even when zero, and formatted as currency in
                    // column 11.
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    this.mExcelView.setCellValue(mRow, this.mCol++, tTot);

                    if (Utils.SQLObjectGetString(dr1[11]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[11]));
                    }

                    // Rows that carry a cancelling transaction ID are shown in red.
                    if (Utils.SQLObjectGetId(dr1[12]) != -1)
                    {
                        this.mExcelView.setRowFontColor(mRow, Color.Red);
                    }

                    this.mRow++;
                }
            }
            catch (Exception ex)
            {
                // Wraps any query or sheet failure in an exception that names the step, with the
                // original kept as the inner exception.
                throw new Exception("Could not get payments", ex);
            }

            // The section total goes on the row after the last payment, in the Amount column. With
            // no rows it sits directly under the sub-header and shows 0.
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 4, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(mRow, 1, "Total Future Dated Payments");
            mExcelView.setCellFormat(mRow, 11, mExcelView.getCurrencyFormat());
            this.mExcelView.setCellValue(mRow, 11, totDue);
            // Reset so the next section totals only its own rows; totTot keeps accumulating.
            totDue = Decimal.Zero;

            // Payment to be applied this month

            this.mRow++;
            // Second lower block, placed after one blank row, with the same heading and sub-header
            // pattern as the future-dated block.
            this.mRow++;
            this.mCol = 1;

            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 4, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(this.mRow++, 1, "Payments to be applied this month :");

            mExcelView.setRowFontBold(this.mRow);
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Folio");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Arrival");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Departure");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Payment Code");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Payment Description");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Capture Date");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Effective Date");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Bank Date");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Guest Name");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Company");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Amount");
            this.mExcelView.setCellValue(this.mRow, this.mCol++, "Remarks");
            this.mRow++;

            // Same columns as the future-dated query, but the effective date must fall between the
            // first and last day of this month. The two ranges do not overlap, so each payment
            // appears in at most one of the two lower blocks.
            sql = " SELECT T.ReservationID" +
                  ",(SELECT R.DateArrival FROM SdReservations AS R (NOLOCK) WHERE R.ReservationID = T.ReservationID) AS Arrival" +
                  ",(SELECT R.DateDepart FROM SdReservations AS R (NOLOCK) WHERE R.ReservationID = T.ReservationID) AS Depart" +
                  ",(SELECT P.Name FROM GarletorPaymentTypes AS P (NOLOCK) WHERE P.PaymentTypeID = T.PaymentTypeID) AS PayCode" +
                  ",(SELECT P.Description FROM GarletorPaymentTypes AS P (NOLOCK) WHERE P.PaymentTypeID = T.PaymentTypeID) AS PayDescription" +
                  ",T.DateCreated,T.DateEffective,T.BankDate" +
                  ",(SELECT C.FirstName + ' ' + C.LastName FROM  " + GarletorCache.GetSharedTableName("SdContacts") + " AS C (NOLOCK) WHERE C.ContactID = T.ContactID) AS GuestName" +
                  ",(SELECT A.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " AS A (NOLOCK) WHERE A.AccountID = T.AccountID) AS Company" +
                  ",T.Amount,T.ChangeReason,T.Cancel_TransactionID FROM SdTransactions AS T (NOLOCK) WHERE T.MonthEndID IN " +
                  "(SELECT M.MonthEndID FROM GarletorMonthEnds AS M (NOLOCK) WHERE M.MonthEndID < @MonthEndID) AND T.DateEffective >= @FirstDayOfMonth AND T.DateEffective <= @LastDayOfMonth AND T.PaymentTypeID IS NOT NULL";

            try
            {
                List<DBParam> sqlParams = new List<DBParam>();
                sqlParam = new DBParam();
                sqlParam.Name = "@MonthEndID";
                sqlParam.DBType = DbType.Int32;
                sqlParam.Value = pMonthEndID;
                sqlParams.Add(sqlParam);
                sqlParam = new DBParam();
                sqlParam.Name = "@FirstDayOfMonth";
                sqlParam.DBType = DbType.DateTime;
                // First day of the month-end date's month.
                sqlParam.Value = new DateTime(monthEndDate.Year, monthEndDate.Month, 1);
                sqlParams.Add(sqlParam);
                sqlParam = new DBParam();
                sqlParam.Name = "@LastDayOfMonth";
                sqlParam.DBType = DbType.DateTime;
                sqlParam.Value = new DateTime(monthEndDate.Year, monthEndDate.Month, System.DateTime.DaysInMonth(monthEndDate.Year, monthEndDate.Month));
                sqlParams.Add(sqlParam);

                foreach (DataRow dr1 in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, sqlParams)).Rows)
                {
                    mCol = 1;

                    tTot = Utils.SQLObjectGetDecimal(dr1[10]);

                    totDue = totDue + tTot;

                    totTot = totTot + tTot;

                    if (Utils.SQLObjectGetId(dr1[0]) == -1)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetId(dr1[0]));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[1]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[1]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[2]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[2]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetString(dr1[3]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[3]));
                    }

                    if (Utils.SQLObjectGetString(dr1[4]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[4]));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[5]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[5]).ToString("dd/MM/yyyy HH:mm:ss"));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[6]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[6]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetDateTime(dr1[7]) == SqlDateTime.MinValue)
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetDateTime(dr1[7]).ToString("dd/MM/yyyy"));
                    }

                    if (Utils.SQLObjectGetString(dr1[8]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[8]));
                    }

                    if (Utils.SQLObjectGetString(dr1[9]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[9]));
                    }

                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    this.mExcelView.setCellValue(mRow, this.mCol++, tTot);

                    if (Utils.SQLObjectGetString(dr1[11]) == "")
                    {
                        mCol++;
                    }
                    else
                    {
                        this.mExcelView.setCellValue(mRow, this.mCol++, Utils.SQLObjectGetString(dr1[11]));
                    }

                    // Rows with a cancelling transaction are shown in red, as in the block above.
                    if (Utils.SQLObjectGetId(dr1[12]) != -1)
                    {
                        this.mExcelView.setRowFontColor(mRow, Color.Red);
                    }

                    this.mRow++;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get payments", ex);
            }

            // Section total in column 11. totDue was reset after the previous block, so it covers
            // only these rows.
            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 4, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(mRow, 1, "Total Payments to be applied this month");
            mExcelView.setCellFormat(mRow, 11, mExcelView.getCurrencyFormat());
            this.mExcelView.setCellValue(mRow, 11, totDue);

            // The grand total of both lower blocks follows after one blank row. For example, 150
            // in future-dated payments plus 200 to be applied this month gives 350.
            this.mRow++;

            // Payments received in previous month's to be applied this month plus future dated payments

            this.mRow++;
            this.mCol = 1;

            mExcelView.setRowFontBold(mRow);
            mExcelView.mergeAndAlign(mRow, 1, mRow, 6, HorizontalAlignment.Left, VerticalAlignment.Center);
            this.mExcelView.setCellValue(mRow, 1, "Total Payments received in previous months to be applied this month plus future dated payments held");
            mExcelView.setCellFormat(mRow, 11, mExcelView.getCurrencyFormat());
            this.mExcelView.setCellValue(mRow, 11, totTot);
        }

        /// <summary>
        /// Overload for every type except refunds. It passes -1 as the expense type ID, which only
        /// the refund filter reads.
        /// </summary>
        void getCashFlow(ref List<cashFlowReportRow> pRows, int pMonthEndID, DateTime monthEndDate, bool isCancelled, cashFlowTypes pType)
        {
            this.getCashFlow(ref pRows, pMonthEndID, monthEndDate, isCancelled, pType, -1);
        }

        /// <summary>
        /// Runs one aggregate query for the given cash-flow type and merges each result into pRows.
        /// In normal mode, sums are added into an existing row for the same folio or appended as a
        /// new row. In reversal mode, sums are negated and every result becomes a new row.
        /// </summary>
        void getCashFlow(ref List<cashFlowReportRow> pRows, int pMonthEndID, DateTime monthEndDate, bool isCancelled, cashFlowTypes pType, int expTypeID)
        {
            expenseType tempRef;

            cashFlowReportRow cashFindRow = new cashFlowReportRow();

            Boolean vFound = false;
            String payDesc = "";

            // Sums amounts per reservation and account pair. Column 0 is the total (negated in
            // reversal mode), 1 and 2 are the IDs, 3 and 4 the reservation dates, 5 the last name
            // of the reservation's contact and 6 the account name.
            String strSQL = " SELECT" +
                            (isCancelled ? " SUM(T.Amount * -1)" : " SUM(T.Amount)") + ",T.ReservationID,T.AccountID" +
                            ",(SELECT TOP 1 R.DateArrival FROM SdReservations R (NOLOCK) WHERE R.ReservationID=T.ReservationID)" +
                            ",(SELECT TOP 1 R.DateDepart FROM SdReservations R (NOLOCK) WHERE R.ReservationID=T.ReservationID)" +
                            ",(SELECT TOP 1 C.Lastname FROM " + GarletorCache.GetSharedTableName("SdContacts") + " C (NOLOCK) " +
                            "WHERE C.Contactid=(SELECT TOP 1 Contactid FROM SdReservations R (NOLOCK) WHERE R.ReservationID=T.ReservationID))" +
                            ",(SELECT TOP 1 A.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " A (NOLOCK) WHERE A.AccountID=T.AccountID)" +
                            " FROM SdTransactions T WITH (NOLOCK)" +
                            " WHERE T.MonthEndID = " + pMonthEndID.ToString();

            // Reversal mode keeps only transactions that carry a cancelling link, are payments or
            // commission expenses, and were changed on or before the month-end date.
            if (isCancelled) strSQL = strSQL + " AND T.Cancel_TransactionID IS NOT NULL";
            if (isCancelled) strSQL = strSQL + " AND (T.PaymentTypeID IS NOT NULL OR (T.ExpenseTypeID IS NOT NULL AND T.ExpenseTypeID=" +
                                               ((int)GarletorUtils.Enums.ExpenseTypes.Commission).ToString() + "))";
            // It also requires that the linked transaction points back at T and was posted under a
            // different, non-null month end. Reversals whose counterpart sits in this same month
            // end are therefore excluded.
            if (isCancelled) strSQL = strSQL + " AND T.DateChanged<=@DateChanged AND T.TransactionID IN " +
                                               "(SELECT C.Cancel_TransactionID FROM SdTransactions C (NOLOCK) WHERE C.TransactionID=T.Cancel_TransactionID" +
                                               " AND C.MonthEndID IS NOT NULL AND C.MonthEndID<>" + pMonthEndID.ToString() + ")";

            // Type filters. A payment on a reservation counts as a deposit when its effective date
            // is after the month-end date, and as a payment otherwise. Payments without a
            // reservation are always payments. A payment with a non-null effective date therefore
            // falls in exactly one of the two.
            if (pType == cashFlowTypes.Refunds)
            {
                strSQL = strSQL + " AND T.ExpenseTypeID=" + expTypeID.ToString() + " AND T.ExpenseTypeID IS NOT NULL";
            } else if (pType == cashFlowTypes.DepositRecieved)
            {
                strSQL = strSQL + " AND T.DateEffective>@DateArrival AND T.ReservationID IS NOT NULL AND T.PaymentTypeID IS NOT NULL";
            } else if (pType == cashFlowTypes.PaymentRecieved)
            {
                strSQL = strSQL + " AND (T.ReservationID IS NULL OR (T.DateEffective<=@DateArrival AND T.ReservationID IS NOT NULL)) AND T.PaymentTypeID IS NOT NULL";
            } else if (pType == cashFlowTypes.CommissionPaid)
            {
                // Commission rows need the paid flag and a positive amount. In reversal mode the
                // test flips to a negative amount, which the negated sum turns positive: a
                // qualifying row of -80 contributes 80.
                strSQL = strSQL + " AND T.CommissionPaid=" + DatabaseHandler.SQLBoolean(true) + (isCancelled ? " AND T.Amount<0" : " AND T.Amount>0") + 
                                  " AND T.ExpenseTypeID=" + ((int)GarletorUtils.Enums.ExpenseTypes.Commission).ToString() + " AND T.ExpenseTypeID IS NOT NULL";
            } else if (pType == cashFlowTypes.CommissionWriteOff)
            {
                // Write-offs use the same paid-flag and sign rules as commissions paid, but with
                // the write-off expense type.
                strSQL = strSQL + " AND T.CommissionPaid=" + DatabaseHandler.SQLBoolean(true) + (isCancelled ? " AND T.Amount<0" : " AND T.Amount>0") + 
                                  " AND T.ExpenseTypeID=" + ((int)GarletorUtils.Enums.ExpenseTypes.CommissionWriteOff).ToString() + " AND T.ExpenseTypeID IS NOT NULL";
            }

            // Grouping by both IDs means that one reservation billed to two accounts returns two
            // result rows.
            strSQL = strSQL + " GROUP BY T.ReservationID, T.AccountID ORDER BY T.ReservationID";
            

            try
            {
                // Creates the list when the caller passes null; because the list is passed by ref,
                // the caller sees the new list.
                if (pRows == null)
                {
                    pRows = new List<cashFlowReportRow>();
                }

                List<DBParam> sqlParams = new List<DBParam>();
                // @DateChanged is added only in reversal mode, and @DateArrival only for deposit
                // and payment types. This matches which placeholders the built SQL contains. Both
                // carry the month-end date.
                if (isCancelled)
                {
                    DBParam sqlParam = new DBParam();
                    sqlParam.Name = "@DateChanged";
                    sqlParam.DBType = DbType.DateTime;
                    sqlParam.Value = monthEndDate;
                    sqlParams.Add(sqlParam);
                }
                if (pType == cashFlowTypes.PaymentRecieved || pType == cashFlowTypes.DepositRecieved)
                {
                    DBParam sqlParam = new DBParam();
                    sqlParam.Name = "@DateArrival";
                    sqlParam.DBType = DbType.DateTime;
                    sqlParam.Value = monthEndDate;
                    sqlParams.Add(sqlParam);
                }
                foreach (DataRow dr1 in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(strSQL, sqlParams)).Rows)
                {
                    Decimal amount = Utils.SQLObjectGetDecimal(dr1[0]);
                    // Normal mode drops zero sums. Reversal mode keeps them, and mayShow later
                    // hides any row that stays all zero.
                    if (isCancelled || amount != Decimal.Zero)
                    {
                        Int32 resID = Utils.SQLObjectGetId(dr1[1]);
                        Int32 acctID = Utils.SQLObjectGetId(dr1[2]);
                        DateTime arrDate = Utils.SQLObjectGetDateTime(dr1[3]);
                        DateTime depDate = Utils.SQLObjectGetDateTime(dr1[4]);
                        String guestName = Utils.SQLObjectGetString(dr1[5]);
                        String acctName = Utils.SQLObjectGetString(dr1[6]);

                        // Rows with neither a reservation nor an account are labelled casual sales
                        // in both name columns. Rows with an account only get Debtor as the guest
                        // name and keep the account name.
                        if (resID <= 0 && acctID <= 0)
                        {
                            guestName = "Casual Sales";
                            acctName = "Casual Sales";
                        } else if (resID <= 0 && acctID > 0)
                        {
                            guestName = "Debtor";
                        }

                        // Searches for an existing row to add into. In normal mode a row matches
                        // by reservation when resID is positive, or by the exact reservation and
                        // account pair, which is how reservation-less rows merge per account.
                        // Example: a deposit for folio 42 under account 7 and a payment for folio
                        // 42 under account 0 both go to the single row for 42. In reversal mode
                        // nothing matches.
                        vFound = false;

                        for (int i = 0; i < pRows.Count; i++)
                        {
                            cashFindRow =  new cashFlowReportRow();
                            cashFindRow = pRows[i];
                            if (!isCancelled && ((resID > 0 && cashFindRow.reservationID == resID) || (cashFindRow.reservationID == resID && cashFindRow.accountID == acctID)))
                            {
                                vFound = true;
                                // Adds into the column for this type and stores the row back into
                                // the list so the list holds the new total.
                                if (pType == cashFlowTypes.CommissionPaid)
                                {
                                    cashFindRow.CommPaid = cashFindRow.CommPaid + amount;
                                    pRows[i] = cashFindRow;
                                    break;
                                } else if (pType == cashFlowTypes.CommissionWriteOff)
                                {
                                    cashFindRow.CommWriteOff = cashFindRow.CommWriteOff + amount;
                                    pRows[i] = cashFindRow;
                                    break;
                                } else if (pType == cashFlowTypes.DepositRecieved)
                                {
                                    cashFindRow.DepRec = cashFindRow.DepRec + amount;
                                    pRows[i] = cashFindRow;
                                    break;
                                }
                                else if (pType == cashFlowTypes.PaymentRecieved)
                                {
                                    cashFindRow.PayRec = cashFindRow.PayRec + amount;
                                    pRows[i] = cashFindRow;
                                    break;
                                } else if (pType == cashFlowTypes.Refunds && cashFindRow.Refunds != null)
                                {
                                    // Adds into the Refunds entry with the same expense type ID.
                                    // If no entry matches, the amount is not recorded; the search
                                    // stops either way.
                                    for (int i1 = 0; i1 < cashFindRow.Refunds.Count; i1++)
                                    {
                                        tempRef = cashFindRow.Refunds[i1];
                                        if (tempRef.expTypeID == expTypeID)
                                        {
                                            tempRef.amount = tempRef.amount + amount;
                                            cashFindRow.Refunds[i1] = tempRef;
                                            pRows[i] = cashFindRow;
                                            break;
                                        }
                                    }

                                    break;
                                } else
                                {
                                    // Any other type stops the search without adding anything.
                                    break;
                                }
                            }
                        }

                        // A new row takes its identifiers, dates and names from this result, with
                        // all amounts starting at zero.
                        if (!vFound)
                        {
                            cashFindRow = new cashFlowReportRow();
                            cashFindRow.reservationID = resID;
                            cashFindRow.accountID = acctID;
                            cashFindRow.arrive = arrDate;
                            cashFindRow.depart = depDate;
                            cashFindRow.guest = guestName;
                            cashFindRow.account = acctName;
                            cashFindRow.description = payDesc;
                            cashFindRow.PayRec = Decimal.Zero;
                            cashFindRow.DepRec = Decimal.Zero;
                            cashFindRow.CommWriteOff = Decimal.Zero;
                            cashFindRow.CommPaid = Decimal.Zero;
                            cashFindRow.Refunds = new List<expenseType>();

                            // One zero refund entry per active refund expense type, in cache
                            // order, so refund amounts later line up with header columns 10
                            // onwards.
                            if (GarletorCache.ExpenseTypes != null)
                            {
                                for (int i = 0; i < GarletorCache.ExpenseTypes.Count; i++)
                                {
                                    if (GarletorCache.ExpenseTypes[i].IsActive && GarletorCache.ExpenseTypes[i].ShowAsRefund)
                                    {
                                        tempRef = new expenseType();
                                        tempRef.amount = Decimal.Zero;
                                        tempRef.expTypeID = GarletorCache.ExpenseTypes[i].ExpenseTypeID;
                                        cashFindRow.Refunds.Add(tempRef);
                                    }
                                }
                            }

                            // Puts this result's amount into its type's column and appends the
                            // row.
                            if (pType == cashFlowTypes.CommissionPaid)
                            {
                                cashFindRow.CommPaid = amount;
                                pRows.Add(cashFindRow);
                            } else if (pType == cashFlowTypes.CommissionWriteOff)
                            {
                                cashFindRow.CommWriteOff = amount;
                                pRows.Add(cashFindRow);
                            } else if (pType == cashFlowTypes.DepositRecieved)
                            {
                                cashFindRow.DepRec = amount;
                                pRows.Add(cashFindRow);
                            } else if (pType == cashFlowTypes.PaymentRecieved)
                            {
                                cashFindRow.PayRec = amount;
                                pRows.Add(cashFindRow);
                            } else if (pType == cashFlowTypes.Refunds && cashFindRow.Refunds != null)
                            {
                                // A new refund row is appended only when its expense type is among
                                // the prepared entries.
                                for (int i1 = 0; i1 < cashFindRow.Refunds.Count; i1++)
                                {
                                    tempRef = cashFindRow.Refunds[i1];
                                    if (tempRef.expTypeID == expTypeID)
                                    {
                                        tempRef.amount = tempRef.amount + amount;
                                        cashFindRow.Refunds[i1] = tempRef;
                                        pRows.Add(cashFindRow);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while querying or merging is rethrown with the original kept as the
                // inner exception.
                throw new Exception("Could not load the data", ex);
            }
        }

        /// <summary>
        /// Reads the month-end date. If no row matches, the current date and time is returned; if
        /// several rows match, the last one wins.
        /// </summary>
        DateTime getMonthEndDate(int pMonthEndID)
        {
            DateTime dtData = DateTime.Now;

            try
            {
                String strSQL = "SELECT MonthEndDate FROM GarletorMonthEnds (NOLOCK) WHERE MonthEndID=" + pMonthEndID.ToString();
                foreach (DataRow dr1 in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(strSQL, "")).Rows)
                {
                    dtData = Utils.SQLObjectGetDateTime(dr1[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get Month End Date", ex);
            }

            return dtData;
        }

        /// <summary>
        /// Returns true when any amount on the row is non-zero, including each refund entry. A row
        /// whose fixed amounts are all zero and whose Refunds list is null or all zero returns
        /// false.
        /// </summary>
        bool mayShow(cashFlowReportRow cashFindRow)
        {
            if (cashFindRow.DepRec != Decimal.Zero) return true;
            if (cashFindRow.PayRec != Decimal.Zero) return true;
            if (cashFindRow.CommPaid != Decimal.Zero) return true;
            if (cashFindRow.CommWriteOff != Decimal.Zero) return true;
            if (cashFindRow.Refunds != null)
            {
                for (int i = 0; i < cashFindRow.Refunds.Count; i++)
                {
                    if (cashFindRow.Refunds[i].amount != Decimal.Zero) return true;
                }
            }
            return false;
        }
    }
}
