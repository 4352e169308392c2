/*
 * Builds a cash flow forecast spreadsheet for a date range and returns it converted to a report.
 * The public method stores the range in fields, creates a fresh sheet and resets the row and
 * column cursor, then calls the print method. The print method writes a range heading and four
 * sections in order. The first three sections each run a generated SQL batch and write one row per
 * qualifying reservation and payer, followed by a subtotal formula. The fourth section writes
 * per-company balances, its own subtotal, and a grand total that sums all four subtotal cells. Any
 * failure while building is rethrown wrapped in a single exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DatabaseHandlers;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;
using SBase;

namespace TorteBex.Revenue
{
    /// <summary>
    /// Every call to the public method overwrites all fields, so an instance holds the state of
    /// only one report at a time.
    /// </summary>
    public class CashFlowForecast
    {
        /// <summary>
        /// The sheet under construction. A new one is created for each report and is handed to the
        /// converter once it is filled.
        /// </summary>
        ClosedXML mExcelView;
        /// <summary>
        /// One-based write cursor. mRow only ever increases, so the sections stack downward, and
        /// mCol is reset to 1 at the start of each written row.
        /// </summary>
        int mCol, mRow;
        DateTime mStart;
        DateTime mEnd;

        /// <summary>
        /// Returns the converted report. The converter receives the caller's original dates, not
        /// the adjusted end stored in mEnd.
        /// </summary>
        public Report CashFlowForecastReport(DateTime pStartDate, DateTime pEndDate)
        {
            mStart = pStartDate;
            // An end day at midnight becomes 23:59:59 of that same day. Any time part already on
            // pEndDate is carried forward by the same one day minus one second.
            mEnd = pEndDate.AddDays(1).AddSeconds(-1);

            string lTitle;
            List<string> lSubTitle = new List<string>();

            lTitle = "Cash Flow Forecast";
            lSubTitle.Add("Cash Flow Forecast");
            // The title is reused as the converter's title, and the subtitle list holds the same
            // text.
            mExcelView = new ClosedXML(lTitle);
            // Cell (1,1) receives the range heading before any section is written.
            mCol = 1;
            mRow = 1;

            printCashFlowForecastReport();

            return Converter.ConvertFromExcel(mExcelView, lTitle, lSubTitle, pStartDate, pEndDate);
        }

        private void printCashFlowForecastReport()
        {
            // Chooses one of three heading formats so that shared parts are not repeated. With
            // start day 5 and end day 20 of the same month, it writes "05 - 20" followed by the
            // month and year once.
            mExcelView.setRowFontSize(mRow, 11);
            if (mStart.Year == mEnd.Year)
            {
                if (mStart.Month == mEnd.Month)
                {
                    mExcelView.setCellValue(mRow, mCol, mStart.ToString("dd") + " - " + mEnd.ToString("dd") + " " + mStart.ToString("MMM") + " " + mStart.ToString("yyyy"));
                }
                else
                {
                    // Same year but different months: each day shows its own month, and the year
                    // is written once using the start's year.
                    mExcelView.setCellValue(mRow, mCol, mStart.ToString("dd") + " " + mStart.ToString("MMM") + " - " + mEnd.ToString("dd") + " " + mEnd.ToString("MMM") + " " + mStart.ToString("yyyy"));
                }
            }
            else
            {
                // Different years: both ends are written in full.
                mExcelView.setCellValue(mRow, mCol, mStart.ToString("dd") + " " + mStart.ToString("MMM") + " " + mStart.ToString("yyyy") + " - " + mEnd.ToString("dd") + " " + mEnd.ToString("MMM") + " " + mEnd.ToString("yyyy"));
            }

            try
            {
                // Both parameters are built once and passed to every query. The pass 3 query does
                // not reference them.
                DBParam lParam;
                List<DBParam> lParms = new List<DBParam>();
                lParam = new DBParam();
                lParam.Name = "@StartDate";
                lParam.DBType = DbType.DateTime;
                // Only the date part is sent, so the start is always midnight, even if pStartDate
                // carried a time.
                lParam.Value = mStart.Date;
                lParms.Add(lParam);
                lParam = new DBParam();
                lParam.Name = "@EndDate";
                lParam.DBType = DbType.DateTime;
                lParam.Value = mEnd;
                lParms.Add(lParam);
                string q = "";
                // totalstart marks the first data row of the current section. totalend is the
                // column of the last amount.
                int totalstart = 0;
                int totalend = 0;
                // Collects the row of each section subtotal. These feed the grand total.
                List<int> totals = new List<int>();

                // Each pass builds one section: 0 deposits, 1 outstanding bills, 2 old debt, 3
                // company balances.
                for (int pass = 0; pass < 4; ++pass)
                {
                    // Two empty rows separate each section from what was written above it.
                    mRow++;
                    mRow++;
                    mCol = 1;
                    mExcelView.setRowFontSize(mRow, 11);

                    mExcelView.setRowFontUnderline(mRow);
                    
                    if (pass == 0)
                        mExcelView.setCellValue(mRow, mCol, "Monies receivable from confirmation deposits");
                    else if (pass == 1)
                        mExcelView.setCellValue(mRow, mCol, "Monies receivable from settling of outstanding bill");
                    else if (pass == 2)
                        mExcelView.setCellValue(mRow, mCol, "Monies receivable from old outstanding debt");
                    else if (pass == 3)
                        mExcelView.setCellValue(mRow, mCol, "Company Debtors Balance");

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    // One empty row sits between the section heading and the column header row.
                    mRow++;
                    mRow++;
                    mExcelView.setRowFontBold(mRow);
                    mExcelView.setRowFontSize(mRow, 11);
                    // Widths, number formats and alignment are set on whole columns. Every pass
                    // repeats the same settings, and only the header text changes by pass. The
                    // columns run from 1 (Folio) to 11.
                    mExcelView.setColWidth(mCol, 16);
                    mExcelView.setCellValue(mRow, mCol++, "Folio");                    
                    mExcelView.setColWidth(mCol, 16);
                    mExcelView.setCellValue(mRow, mCol++, "Invoice");
                    mExcelView.setColWidth(mCol, 16);
                    // Columns 3 to 5 receive DateTime values and use this date format.
                    mExcelView.setColFormat(mCol, "dd.MM.yyy");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, "Booking date");  
                    mExcelView.setColWidth(mCol, 16);
                    mExcelView.setColFormat(mCol, "dd.MM.yyy");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, "Arrival date");
                    mExcelView.setColWidth(mCol, 16);
                    mExcelView.setColFormat(mCol, "dd.MM.yyy");
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, "Departure date");
                    mExcelView.setColWidth(mCol, 50);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, "Company");
                    mExcelView.setColWidth(mCol, 50);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol++, "Guest");
                    mExcelView.setColWidth(mCol, 16);
                    mExcelView.setCellValue(mRow, mCol++, "No Show");
                    // Column 9 holds the charge total. Its header text depends on the pass.
                    mExcelView.setColWidth(mCol, 20.33);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

                    if (pass == 0)
                        mExcelView.setCellValue(mRow, mCol++, "Accomodation");
                    else
                        mExcelView.setCellValue(mRow, mCol++, "Sales");

                    // Column 10, payments received, wraps its long header text.
                    mExcelView.setColWidth(mCol, 16);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellWrapText(mRow, mCol);
                    mExcelView.setCellValue(mRow, mCol++, "Payments received");
                    mExcelView.setColWidth(mCol, 27.83);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());

                    // Captured before the last increment, so totalend is 11. Pass 3 writes its
                    // balances there, and every subtotal and the grand total also use this column.
                    totalend = mCol;

                    if (pass == 0)
                        mExcelView.setCellValue(mRow, mCol++, "Deposit due");
                    else if (pass == 1)
                        mExcelView.setCellValue(mRow, mCol++, "Balance after deposit");
                    else
                        mExcelView.setCellValue(mRow, mCol++, "Balance");

                    mRow++;

                    // For passes 0, 1 and 3 the payer match also accepts rows with the same
                    // account. Pass 2 leaves this out, so its per-row sums match only rows where
                    // both sides have a contact and no account.
                    string temp1 = pass != 2 ? " OR (tmp.AccountID IS NOT NULL AND SdTransactions.AccountID = tmp.AccountID)" : "";
                    string temp2 = "";
                    
                    // Passes 0 and 1 first fill #Temp with transactions of active, non-conference
                    // reservations whose arrival and departure both fall in the range, excluding
                    // status IDs 5, 3 and 4. Pass 0 takes rows without a payment type whose
                    // product type type is 0. It also requires the payer to have no payments and a
                    // nonzero type-0 total. Pass 1 takes rows with a payment type whose product
                    // type type is not 2, or that have no product. It requires the payer's nonzero
                    // total over those products.
                    if (pass != 2)
                    {
                        temp2 = "CREATE TABLE #Temp(ReservationID INT,AccountID INT,ContactID INT,PaymentTypeID INT,Amount MONEY)";
                        temp2 += " INSERT INTO #Temp SELECT R.ReservationID,ST.AccountID,ST.ContactID,ST.PaymentTypeID,ISNULL(ST.Amount, 0) FROM SdReservations R WITH (NOLOCK) INNER JOIN SdTransactions ST WITH (NOLOCK) ON R.ReservationID = ST.ReservationID WHERE R.DateArrival >= @StartDate AND R.DateDepart <= @EndDate AND ST.PaymentTypeID IS" + (pass == 0 ? "" : " NOT") + " NULL AND R.ReservationStatusID <> 5 AND R.ReservationStatusID <> 3 AND R.ReservationStatusID <> 4 AND R.IsConference = " + DatabaseHandler.SQLBoolean(false) + " AND R.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND ST.Cancel_TransactionId IS NULL AND" + (pass != 0 ? " (ST.ProductID IN (SELECT ProductID FROM GarletorProducts WITH(NOLOCK) WHERE GarletorProducts.ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE GarletorProductTypes.ProductTypeType <> 2)) OR ST.ProductID IS NULL)" : " ST.ProductID IN (SELECT ProductID FROM GarletorProducts WITH (NOLOCK) WHERE GarletorProducts.ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH (NOLOCK) WHERE GarletorProductTypes.ProductTypeType = 0))") + (pass == 0 ? " AND (SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.Cancel_TransactionId IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND ((SdTransactions.ContactID = ST.ContactID AND SdTransactions.AccountID IS NULL AND ST.AccountID IS NULL) OR ( ST.AccountID IS NOT NULL AND SdTransactions.AccountID = ST.AccountID))) = 0 AND (SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.ProductID in (SELECT ProductID FROM GarletorProducts WITH (NOLOCK)WHERE ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE ProductTypeType = 0)) AND Cancel_TransactionId IS NULL AND((SdTransactions.ContactID = ST.ContactID AND SdTransactions.AccountID is null AND ST.AccountID is null) OR(ST.AccountID IS NOT NULL AND SdTransactions.AccountID = ST.AccountID))) <> 0" : " AND (SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) \tWHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.Cancel_TransactionId IS NULL AND(SdTransactions.ProductID IN(SELECT ProductID FROM GarletorProducts WITH(NOLOCK) WHERE GarletorProducts.ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE GarletorProductTypes.ProductTypeType <> 2)) OR SdTransactions.ProductID IS NULL) AND ((SdTransactions.ContactID = ST.ContactID AND SdTransactions.AccountID IS NULL AND ST.AccountID IS NULL) OR ( ST.AccountID IS NOT NULL AND SdTransactions.AccountID = ST.AccountID))) <> 0");
                        temp2 += " GROUP BY R.ReservationID,ST.AccountID,ST.ContactID,ST.Amount,ST.PaymentTypeID ORDER BY R.ReservationID";
                        // Clearing ContactID on account rows makes the later grouping produce one
                        // line per company account rather than one line per guest on that account.
                        temp2 += " UPDATE #Temp SET ContactID = NULL WHERE AccountID IS NOT NULL";
                    }
                    // For pass 2, q starts empty and the main SELECT joins SdTransactions directly
                    // as tmp.
                    q = temp2;

                    // The column order here is read by position below: 0 reservation, 1 invoice, 2
                    // created, 3 arrival, 4 departure, 5 company, 6 guest, 7 charge total, 8
                    // balance, 9 allocated, 10 deposit amount, 11 deposit percentage, 12 no-show,
                    // and 13 payments for passes 1 and 2 only. Pass 2 selects reservations with
                    // status 3 or 4 that departed by now, and keeps groups through a HAVING clause
                    // that requires a nonzero charge sum.
                    q += " SELECT R.ReservationID,(SELECT TOP 1 invoiceid FROM SxInvoiceTransaction WITH (NOLOCK) WHERE TransactionID IN (SELECT TransactionID FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID) AND IsCancelled = " + DatabaseHandler.SQLBoolean(false) + ") AS 'InvoiceID',R.DateCreated,R.DateArrival,R.DateDepart,(SELECT Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = tmp.AccountID) AS 'Company Name',(SELECT Firstname + ' ' + Lastname FROM " + GarletorCache.GetSharedTableName("SdContacts") + " C WITH (NOLOCK) WHERE C.ContactID = tmp.ContactID) AS 'Guest'" + (pass == 0 ? ",(SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.ProductID in (SELECT ProductID FROM GarletorProducts WITH (NOLOCK)WHERE ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE ProductTypeType = 0)) AND Cancel_TransactionId IS NULL AND((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID IS NULL AND tmp.AccountID IS NULL)" + temp1 + ")) AS 'Accommadation'" : ",(SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND(SdTransactions.ProductID in (SELECT ProductID FROM GarletorProducts WITH(NOLOCK) WHERE ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE ProductTypeType <> 2)) OR SdTransactions.ProductID IS NULL) AND SdTransactions.PaymentTypeID IS NULL AND Cancel_TransactionId IS NULL AND((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID IS NULL AND tmp.AccountID IS NULL)" + temp1 + ")) AS 'Charges'") + ",(SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.Cancel_TransactionId IS NULL AND ((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID IS NULL AND tmp.AccountID IS NULL)" + temp1 + ")) AS 'Balance',(SELECT SUM(SXT.Amount) FROM SxInvoiceTransaction SXT WITH (NOLOCK) WHERE SXT.InvoiceID IN (SELECT SX.InvoiceID FROM SxInvoiceTransaction SX WITH (NOLOCK) WHERE SX.TransactionID IN (SELECT TransactionID FROM SdTransactions S WITH (NOLOCK) WHERE S.ReservationID = R.ReservationID) AND SX.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " GROUP BY SX.InvoiceID) AND IsAllocated = " + DatabaseHandler.SQLBoolean(true) + ") AS 'Allocated',DepositAmount,DepositPercentage,NoShow" + (pass == 0 ? "" : ",(SELECT SUM(Amount) FROM SdTransactions WITH(NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.Cancel_TransactionId IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND ((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID IS NULL AND tmp.AccountID IS NULL)" + temp1 + ")) AS 'Payments'") + " FROM SdReservations R WITH (NOLOCK) INNER JOIN " + (pass != 2 ? "#Temp" : "SdTransactions") + " tmp WITH (NOLOCK) ON R.ReservationID = tmp.ReservationID" + (pass < 2 ? " WHERE R.DateArrival >= @StartDate AND R.DateDepart <= @EndDate AND tmp.PaymentTypeID IS" + (pass == 0 ? "" : " NOT") + " NULL AND R.ReservationStatusID <> 5 AND R.ReservationStatusID <> 3 AND R.ReservationStatusID <> 4 AND R.IsConference = " + DatabaseHandler.SQLBoolean(false) : " WHERE R.DateDepart <= GETDATE() AND (R.ReservationStatusID = 3 OR R.ReservationStatusID = 4) AND R.IsConference = " + DatabaseHandler.SQLBoolean(false)) + " AND R.IsActive = " + DatabaseHandler.SQLBoolean(true) + (pass == 1 ? " AND (SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) 	WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.Cancel_TransactionId IS NULL AND(SdTransactions.ProductID IN(SELECT ProductID FROM GarletorProducts WITH(NOLOCK) WHERE GarletorProducts.ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE GarletorProductTypes.ProductTypeType <> 2)) OR SdTransactions.ProductID IS NULL) AND ((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID IS NULL AND tmp.AccountID IS NULL) OR ( tmp.AccountID IS NOT NULL AND SdTransactions.AccountID = tmp.AccountID))) <> 0" : (pass == 0 ? " AND (SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.Cancel_TransactionId IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND ((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID IS NULL AND tmp.AccountID IS NULL) OR ( tmp.AccountID IS NOT NULL AND SdTransactions.AccountID = tmp.AccountID))) = 0 AND (SELECT isnull(SUM(Amount),0) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND SdTransactions.ProductID in (SELECT ProductID FROM GarletorProducts WITH (NOLOCK)WHERE ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE ProductTypeType = 0)) AND Cancel_TransactionId IS NULL AND((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID is null AND tmp.AccountID is null)" + temp1 + ")) <> 0" : (""))) + (pass != 2 ? " GROUP BY R.ReservationID,R.DateCreated,R.DateArrival,R.DateDepart,R.DepositAmount,DepositPercentage,NoShow,R.IsConference,tmp.AccountID,tmp.ContactID ORDER BY R.ReservationID" : " GROUP BY R.ReservationID,R.DateCreated,R.DateArrival,R.DateDepart,tmp.AccountID,R.ContactID,tmp.ContactID,R.IsConference,R.DepositAmount,DepositPercentage,NoShow HAVING (SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ReservationID = R.ReservationID AND(SdTransactions.ProductID in (SELECT ProductID FROM GarletorProducts WITH(NOLOCK) WHERE ProductTypeID in (SELECT ProductTypeID FROM GarletorProductTypes WITH(NOLOCK) WHERE ProductTypeType <> 2)) OR SdTransactions.ProductID IS NULL) AND Cancel_TransactionId IS NULL AND ((SdTransactions.ContactID = tmp.ContactID AND SdTransactions.AccountID is null AND tmp.AccountID is null) OR (tmp.AccountID IS NOT NULL AND SdTransactions.AccountID = tmp.AccountID) OR (SdTransactions.AccountID IS NULL AND SdTransactions.ContactID IS NULL))) <> 0 ORDER BY R.ReservationID");
                    // #Temp is created and dropped within the same batch, so the next pass can
                    // create it again.
                    if (pass != 2)
                        q += " Begin	Drop Table #Temp End";
                    int tot1;
                    // Passes 0 to 2 share this row writer. Only the last three columns differ
                    // between them.
                    if (pass < 3)
                    {
                        DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(q, lParms));
                        // Data rows start directly below the header row.
                        totalstart = mRow;

                        foreach (DataRow x1 in dt.Rows)
                        {
                            // A row is skipped when its balance is zero, or when balance plus
                            // allocated amount is zero. For example, a balance of 150 with -150
                            // allocated is skipped.
                            if (!GarletorCache.IsZero(Utils.SQLObjectGetDecimal(x1[8])) && (Utils.SQLObjectGetDecimal(x1[9]) + Utils.SQLObjectGetDecimal(x1[8])) != 0)
                            {
                                mExcelView.setRowFontSize(mRow, 11);
                                mCol = 1;
                                // Values are written in header order. The no-show flag at index 12
                                // goes to column 8, ahead of the amounts.
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(x1[0]));
                                tot1 = Utils.SQLObjectGetId(x1[1]);
                                // An invoice ID of zero or less leaves the Invoice cell empty.
                                mExcelView.setCellValue(mRow, mCol++, (tot1 > 0 ? tot1.ToString() : ""));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(x1[2]));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(x1[3]));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(x1[4]));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(x1[5]));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetString(x1[6]));
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLGetObjectBoolean(x1[12]) ? "Yes" : "No");
                                // Amounts are written as two-decimal strings.
                                mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDecimal(x1[7]).ToString("0.00"));
                                // Pass 0 has no Payments column in its query, so it writes a fixed
                                // 0.00. Its rows were selected for having no payments.
                                mExcelView.setCellValue(mRow, mCol++, pass == 0? "0.00": Utils.SQLObjectGetDecimal(x1[13]).ToString("0.00"));
                                // Pass 0 computes the deposit due. A positive fixed deposit amount
                                // wins. Otherwise the percentage is applied to the accommodation
                                // total: 1200 at 25 gives 300.00.
                                if (pass == 0)
                                {
                                    decimal x2 = Utils.SQLObjectGetDecimal(x1[10]);
                                    decimal x3 = Utils.SQLObjectGetDecimal(x1[11]);
                                    if (x2 > 0)
                                    {
                                        mExcelView.setCellValue(mRow, mCol++, x2.ToString("0.00"));
                                    }
                                    else
                                    {
                                        mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDecimal(x1[7]) * x3 / 100).ToString("0.00"));
                                    }
                                }
                                else if(pass == 2)
                                {
                                    // Pass 2 shows the reservation balance from index 8.
                                    mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetDecimal(x1[8]).ToString("0.00"));
                                }
                                else
                                {
                                    // Pass 1 writes a formula in column 11 that sums columns 9 and
                                    // 10 of the same row. It does not write a computed value.
                                    mExcelView.setCellSumFormula(mRow, mCol, mRow, mCol - 2, mRow, mCol - 1);
                                }
                                mRow++;
                            }
                        }
                        // One empty row, then a subtotal of the last column over the data rows.
                        // The sum's range stops at mRow-2 so that the empty row is excluded.
                        mRow++;
                        mExcelView.setBorders(mRow, totalend, mRow, totalend, Color.Black, ClosedXML.BorderSide.Bottom);
                        mExcelView.setBordersThin(mRow, totalend, mRow, totalend, Color.Black, ClosedXML.BorderSide.Top);
                        mExcelView.setCellFontBold(mRow, totalend);
                        mExcelView.setRowFontSize(mRow, 11);
                        mExcelView.setCellSumFormula(mRow, totalend, totalstart, totalend, mRow-2, totalend);
                        // Records the subtotal row so the grand total can reference it.
                        totals.Add(mRow);
                    }

                    if (pass == 3)
                    {

                        // Shared WHERE tail: uncancelled transactions of the account, effective by
                        // now, that either belong to an active reservation already departed or
                        // have no reservation.
                        string q3 = "WITH (NOLOCK) WHERE T.Cancel_TransactionID IS NULL and DateEffective <= GETDATE() and T.AccountID = A.AccountID AND (((SELECT IsActive FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = T.ReservationID) = 1 AND (SELECT DateDepart FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = T.ReservationID) <= GETDATE()) OR T.ReservationID IS NULL)";
                        // One row per account with a nonzero balance. Column 0 is the name. Column
                        // 1 is a comma list of up to 10 of the highest non-cancelled invoice IDs;
                        // SUBSTRING from position 4 drops the leading " , " and caps the list at
                        // 1000 characters. Column 2 is the balance.
                        q = "SELECT A.Name AS 'Company Name',substring((Select ' , ' + cast(ST1.InvoiceID as varchar(50))  AS[text()] From SxInvoiceTransaction ST1 WITH (NOLOCK) Where ST1.InvoiceID is not null AND ST1.InvoiceID in (Select Top 10 InvoiceID From SxInvoiceTransaction SIT WITH (NOLOCK) Where InvoiceID is not null AND SIT.TransactionID in (select T.TransactionID from SdTransactions T "+q3+") AND SIT.IsCancelled = "+DatabaseHandler.SQLBoolean(false) + " ORDER BY SIT.InvoiceID DESC) GROUP BY ST1.InvoiceID ORDER BY ST1.InvoiceID For XML PATH ('')), 4, 1000) [InvoiceID],(select ISNULL(SUM(T.Amount),0) from SdTransactions T "+q3+") AS 'Balance'FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " A WITH (NOLOCK) group by A.AccountID, A.Name HAVING (select SUM(T.Amount) from SdTransactions T " + q3 + ")  <> 0 ORDER BY A.Name";
                        
                        DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(q, lParms));
                        totalstart = mRow;

                        foreach (DataRow x1 in dt.Rows)
                        {
                            // Accounts whose balance is zero are left out.
                            if (!GarletorCache.IsZero(Utils.SQLObjectGetDecimal(x1[2])))
                            {
                                mExcelView.setRowFontSize(mRow, 11);
                                // Column 2 is set to text, so the comma list of IDs stays a
                                // string. The company name goes under the Company header in column
                                // 6, and the balance goes in column 11.
                                mExcelView.setCellFormatText(mRow, 2);
                                mExcelView.setCellValue(mRow, 2, Utils.SQLObjectGetString(x1[1]));
                                mExcelView.setCellValue(mRow, 6, Utils.SQLObjectGetString(x1[0]));
                                mExcelView.setCellValue(mRow, totalend, Utils.SQLObjectGetDecimal(x1[2]).ToString("0.00"));
                                mRow++;
                            }
                        }
                        // Same subtotal layout as the earlier passes, using this section's own
                        // start row.
                        mRow++;
                        mExcelView.setBorders(mRow, totalend, mRow, totalend, Color.Black, ClosedXML.BorderSide.Bottom);
                        mExcelView.setBordersThin(mRow, totalend, mRow, totalend, Color.Black, ClosedXML.BorderSide.Top);
                        mExcelView.setCellFontBold(mRow, totalend);
                        mExcelView.setRowFontSize(mRow, 11);
                        mExcelView.setCellSumFormula(mRow, totalend, totalstart, totalend, mRow-2, totalend);
                        totals.Add(mRow);
                        mRow++;
                        mRow++;
                        // Builds "=SUM( a , b , c , d )" from the cell names of the four recorded
                        // subtotal rows, one per pass, in the last column.
                        q = "=SUM( ";
                        for (int x1 = 0; x1 < totals.Count; ++x1)
                        {
                            if (x1 > 0)
                                q += " , ";
                            q += mExcelView.getCellName(totals[x1], totalend);
                        }
                        q+= " )";
                        // The grand total sits two rows below the last subtotal and has the same
                        // border styling.
                        mExcelView.setBorders(mRow, totalend, mRow, totalend, Color.Black, ClosedXML.BorderSide.Bottom);
                        mExcelView.setBordersThin(mRow, totalend, mRow, totalend, Color.Black, ClosedXML.BorderSide.Top);
                        mExcelView.setRowFontSize(mRow, totalend);

                        mExcelView.setCellFontBold(mRow, totalend);
                        // Writes the prebuilt formula text directly, instead of a single range.
                        mExcelView.setCellSumFormula1(mRow, totalend, q);
                    }
                }              
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, leaves the method with the original
                // error as the inner exception. The partly filled sheet is never returned.
                throw new Exception("Could not run report", ex);
            }
        }      
    }
}
