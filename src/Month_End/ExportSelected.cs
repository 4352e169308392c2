/*
 * Builds a month-end accounting summary as an Excel sheet and converts it into a Report.
 * doExportMonthEnd loads the summary rows, then expandALL repeatedly calls printReport. Each call
 * rebuilds the whole row list with one collapsed section opened: a section is marked by Debtor
 * text starting with "+", its header is re-marked with "-", and detail rows are inserted beneath
 * it. The detail rows come from the period's transactions or, for the Suppliers section, from GRV
 * invoice totals per supplier. expandLineItem decides which rows belong to the section being
 * opened, while isSales, isExpense and the getGRVBalances overloads filter and total the source
 * data. The fields carry state between these calls, so mReportData and mItems must be loaded
 * before expansion runs, and the sheet is written from the fully expanded list with each "-"
 * header bolded and its detail rows grouped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using GarletorUtils;
using static GarletorUtils.DayEndAnalysisClass;
using GarletorUtils.Structs;
using GarletorUtils.Enums;

namespace TorteBex.Month_End
{
    /// <summary>
    /// Keeps the loaded report data, the working row list and the sheet in instance fields, so an
    /// instance serves one export at a time; doExportMonthEnd assigns each field again before using
    /// it.
    /// </summary>
    public class ExportSelected
    {
        /// <summary>
        /// Report mode read by the filtering methods; doExportMonthEnd sets it to MonthEnd, and the
        /// BestGuess branches elsewhere change which transactions are kept and whether amounts have
        /// their sign flipped.
        /// </summary>
        private ReportAccountingType mAccountingType;
        /// <summary>
        /// Source data for the whole export: Balances supplies the close date and debtor name,
        /// Transactions feeds the detail rows of ordinary sections, and GRVInvoices feeds the
        /// Suppliers rows.
        /// </summary>
        private AccountingExportStruct mReportData;
        /// <summary>
        /// Sheet wrapper that receives cell values, column widths, bold rows and row groups, and is
        /// then handed to the report converter.
        /// </summary>
        private ClosedXML excelview;
        /// <summary>
        /// Current ordered row list; expandALL replaces it after each printReport call, and the
        /// writing loop reads it front to back, so list order becomes sheet row order.
        /// </summary>
        private List<AccountingSummaryExportRow> mItems;

        /// <summary>
        /// Returns the finished Report for pMonthEndID. It loads the summary, opens every collapsed
        /// section, writes a header row plus one sheet row per item, and converts the workbook. Any
        /// exception raised inside the try is rethrown as a new Exception with the same message and
        /// the original as its inner exception.
        /// </summary>
        public Report doExportMonthEnd(int pMonthEndID)
        {
            string fileName;
            // Stays empty and is passed to the converter as its sort-column list.
            List<string> sortedCols = new List<string>();
            // Passed to expandALL so it opens sections marked "+" rather than closing sections
            // marked "-".
            bool expand = true;

            fileName = "Month End";
            try
            {
                mAccountingType = ReportAccountingType.MonthEnd;
                // Fetches the balances, transactions and GRV invoices that every later step reads
                // through mReportData.
                mReportData = GarletorMonthEnds.GetAcountingSummaryData(mAccountingType, pMonthEndID);
                // Turns the loaded data into the starting summary rows; section header rows carry
                // Debtor text prefixed with "+" or "-" and a Tag that later decides which detail
                // rows belong to them.
                AccountingSummaryExportModel exportObj = DayEndAnalysisClass.AccountingSummaryExportPrintReport(mReportData, pMonthEndID, mAccountingType);
                mItems = exportObj.Rows;

                //Expand
                expandALL(expand, pMonthEndID);

                // The sheet name is built from the close date, with day and month padded by
                // alterDate: day 5 and month 3 give "0503", and the four-digit year follows
                // unpadded.
                string day = alterDate(mReportData.Balances.CloseDate.Day);
                string month = alterDate(mReportData.Balances.CloseDate.Month);
                string year = mReportData.Balances.CloseDate.Year.ToString();
                string dateExport = day + month + year;
                // The time part is padded the same way, so hour 14, minute 7 and second 9 give
                // "140709" and the name ends with "Sales140709".
                string hour = alterDate(mReportData.Balances.CloseDate.Hour);
                string minute = alterDate(mReportData.Balances.CloseDate.Minute);
                string second = alterDate(mReportData.Balances.CloseDate.Second);
                string timeExport = hour + minute + second;
                excelview = new ClosedXML(dateExport.Trim() + "Sales" + timeExport.Trim());

                // countRow is the next sheet row to write, starting at 1; groupStart is the first
                // detail row of the open group, with -1 meaning no group is open; col walks the
                // twelve columns left to right.
                int countRow = 1, groupStart = -1, col;
                col = 1;
                // Header row with twelve titled columns and fixed widths; the per-item loop below
                // writes values in this same column order, so both lists have to change together.
                excelview.setCellValue(countRow, col, "Debtor");
                excelview.setColWidth(col, 12);
                col += 1;
                excelview.setCellValue(countRow, col, "GL Code");
                excelview.setColWidth(col, 7);
                col += 1;
                excelview.setCellValue(countRow, col, "GL Description");
                excelview.setColWidth(col, 11);
                col += 1;
                excelview.setCellValue(countRow, col, "Folio");
                excelview.setColWidth(col, 4);
                col += 1;
                excelview.setCellValue(countRow, col, "Effective Date");
                excelview.setColWidth(col, 11);
                col += 1;
                excelview.setCellValue(countRow, col, "Bank Date");
                excelview.setColWidth(col, 8);
                col += 1;
                excelview.setCellValue(countRow, col, "Capture Date");
                excelview.setColWidth(col, 10);
                col += 1;
                excelview.setCellValue(countRow, col, "Excl. Tax");
                excelview.setColWidth(col, 8);
                col += 1;
                excelview.setCellValue(countRow, col, "Tax");
                excelview.setColWidth(col, 8);
                col += 1;
                excelview.setCellValue(countRow, col, "Incl. Tax");
                excelview.setColWidth(col, 8);
                col += 1;
                excelview.setCellValue(countRow, col, "Tax %");
                excelview.setColWidth(col, 5);
                col += 1;
                excelview.setCellValue(countRow, col, "Total Credit");
                excelview.setColWidth(col, 10);

                // Data rows begin on row 2, directly under the header row.
                countRow += 1;

                // Holds the Tag of the header row that opened the current group; a fresh empty
                // TagStruct means no group is being tracked.
                TagStruct groupTag = new TagStruct();
                for (int i = 0; i < mItems.Count; i++)
                {
                    // Each item starts writing again from the first column.
                    col = 1;

                    //If group is done, end.
                    if (groupStart > 0 && !string.IsNullOrEmpty(groupTag.GLCode) && mItems[i].Tag.GLCode != groupTag.GLCode)
                    {
                        // countRow - 1 is the last row already written, because the current item
                        // has not been written yet.
                        excelview.group(groupStart, countRow - 1);
                        groupStart = -1;
                        groupTag = new TagStruct();
                    }

                    //Group Start.
                    if (mItems[i].Debtor != null && !string.IsNullOrEmpty(mItems[i].Debtor) && mItems[i].Debtor.StartsWith("-"))
                    {
                        if (groupStart > 0)
                        {
                            excelview.group(groupStart, countRow - 1);
                        }
                        // The header row is left out of its own group, so it stays visible when
                        // the group is collapsed in the sheet.
                        groupStart = countRow + 1;
                        groupTag = mItems[i].Tag;
                        excelview.setRowFontBold(countRow);
                    }

                    // A null Debtor leaves the cell blank. The "-" marker is stripped before
                    // writing, so "- Sales" becomes "Sales", while other text, including the
                    // two-space indent of detail rows, is written as it stands.
                    if (mItems[i].Debtor != null)
                    {
                        string varDebtor = mItems[i].Debtor;
                        if (!string.IsNullOrEmpty(varDebtor) && varDebtor.StartsWith("-"))
                        {
                            excelview.setCellValue(countRow, col, varDebtor.Substring(1).Trim());
                        }
                        else
                        {
                            excelview.setCellValue(countRow, col, varDebtor);
                        }
                    }

                    // col advances for every column whether or not a value was written, which
                    // keeps each value under its own header even when earlier fields are null.
                    col += 1;
                    if (mItems[i].GLCode != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].GLCode);
                    }
                    col += 1;
                    if (mItems[i].GLDescription != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].GLDescription);
                    }
                    col += 1;
                    if (mItems[i].Folio != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].Folio);
                    }
                    col += 1;
                    if (mItems[i].EffectiveDate != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].EffectiveDate);
                    }
                    col += 1;
                    if (mItems[i].BankDate != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].BankDate);
                    }
                    col += 1;
                    if (mItems[i].CaptureDate != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].CaptureDate);
                    }
                    col += 1;
                    if (mItems[i].ExclTax != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].ExclTax);
                    }
                    col += 1;
                    if (mItems[i].Tax != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].Tax);
                    }
                    col += 1;
                    if (mItems[i].InclTax != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].InclTax);
                    }
                    col += 1;
                    if (mItems[i].TaxPercentage != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].TaxPercentage);
                    }
                    col += 1;
                    if (mItems[i].TotalCredit != null)
                    {
                        excelview.setCellValue(countRow, col, mItems[i].TotalCredit);
                    }
                    // Exactly one sheet row is used per item, so row numbers stay in step with
                    // list order.
                    countRow += 1;
                }
                // Closes a group still open after the last item, so the final section's detail
                // rows are grouped too.
                if (groupStart > 0)
                {
                    excelview.group(groupStart, countRow - 1);
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the same message, keeping the original exception as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
            // Runs after the try, so it is reached only when the sheet was built without an
            // exception; the file name is "Month End" and both date arguments are the current
            // time.
            return ReportConverter.Converter.ConvertFromExcel(excelview, fileName, new List<string>(), sortedCols, DateTime.Now, DateTime.Now, false);
        }

        /// <summary>
        /// Opens sections one at a time until none remain. With pExpand true it looks for Debtor
        /// text starting with "+", with false for text starting with "-". Each hit calls
        /// printReport for that row, replaces mItems with the rebuilt list and restarts the scan
        /// from the top, because indexes into the old list no longer apply. The loop ends only when
        /// a full scan finds no matching row. Rows with a null Debtor are skipped.
        /// </summary>
        private void expandALL(bool pExpand, int pMonthEndID)
        {
            bool found = true; List<AccountingSummaryExportRow> inserts = new List<AccountingSummaryExportRow>();
            List<AccountingSummaryExportRow> newItems = new List<AccountingSummaryExportRow>();

            while (found)
            {
                found = false;
                for (int i = 0; i < mItems.Count; i++)
                {
                    if (mItems[i].Debtor == null)
                    {
                        continue;
                    }
                    if ((pExpand && mItems[i].Debtor.StartsWith("+")) || (!pExpand && mItems[i].Debtor.StartsWith("-")))
                    {
                        // found stays true so the outer while makes another full pass over the
                        // rebuilt list.
                        found = true;
                        printReport(mItems[i], out inserts, pMonthEndID);
                        // mItems becomes the result of GarletorCache.DeepCopy over the rebuilt
                        // rows; inserts is cleared afterwards and the for loop is left at once.
                        mItems = GarletorCache.DeepCopy(inserts);
                        inserts.Clear();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Pads a date or time part to two digits: 7 becomes "07" and 12 stays "12". Values of 10
        /// or more are returned at full length, so a year passes through unchanged.
        /// </summary>
        private string alterDate(int pDte)
        {
            string returnDte;
            if (pDte < 10)
            {
                returnDte = "0" + pDte.ToString();
            }
            else
            {
                returnDte = pDte.ToString();
            }
            return returnDte;
        }

        /// <summary>
        /// Rebuilds the entire row list into pItems with pItem's section opened. Every row of
        /// mItems is visited in order, and expandLineItem decides whether it belongs to the section
        /// being opened. The matching "+" header with pItem's GL code is re-added with "-" and
        /// followed by its new detail rows; other matching rows may be re-added with a leading "-"
        /// turned into "+"; rows outside the section are kept or dropped by the rules in the
        /// nonCalculate region. pItems starts as a new empty list before any work is done.
        /// </summary>
        private void printReport(AccountingSummaryExportRow pItem, out List<AccountingSummaryExportRow> pItems, int pMonthEndID)
        {
            string folio = string.Empty;
            pItems = new List<AccountingSummaryExportRow>();
            try
            {
                // tag is the clicked row's tag; rows and transactions are compared against it to
                // decide what belongs to the section.
                TagStruct tag = pItem.Tag;
                TagStruct selTag = new TagStruct();
                List<int> msgsDisplayed = new List<int>();
                try
                {
                    if (pItem.TaxPercentage != null || !string.IsNullOrEmpty(pItem.TaxPercentage))
                    {
                        if (!string.IsNullOrEmpty(pItem.TaxPercentage))
                        {
                            Convert.ToDouble(pItem.TaxPercentage);
                        }
                    }
                }
                catch
                {
                }
                int itemCount = 0;
                AccountingSummaryExportRow newRecord = null;
                foreach (AccountingSummaryExportRow item in mItems)
                {
                    itemCount += 1;
                    TagStruct itemTag = item.Tag;

                    // Rows outside pItem's section fall to the nonCalculate branch at the end of
                    // the loop body.
                    if (expandLineItem(pItem, item, itemTag, tag))
                    {
                        // Picks out the section header itself: a row in the same section that is
                        // still collapsed and shares the clicked row's GL code.
                        if (item.Debtor != null && item.Debtor.StartsWith("+") && item.GLCode == pItem.GLCode)
                        {
                            //Expanding breaks record - Show original row again
                            newRecord = GarletorCache.DeepCopy(item);
                            // The copy gets "-" in place of "+", which marks it as open, so
                            // expandALL does not pick it again and the sheet writer treats it as a
                            // group header. Replace swaps every "+" in the text, not only the
                            // first one.
                            newRecord.Debtor = newRecord.Debtor.Replace("+", "-");
                            pItems.Add(newRecord);

                            //Load rows of specific section ( Do not load for Suppliers )
                            if (tag.GLCode != "Suppliers")
                            {
                                // Each transaction is tested against the section's tag, and each
                                // one that passes adds one detail row directly after the header,
                                // in transaction order.
                                if (mReportData.Transactions != null && mReportData.Transactions.Count > 0)
                                {
                                    for (int iTrans = 0; iTrans < mReportData.Transactions.Count; iTrans++)
                                    {
                                        // Outside BestGuess mode only transactions reconciled
                                        // under this month end, or reversals, are used.
                                        if (mAccountingType != ReportAccountingType.BestGuess && mReportData.Transactions[iTrans].ReconID != pMonthEndID && !mReportData.Transactions[iTrans].IsReversal)
                                        {
                                            continue;
                                        }
                                        // Only transactions posted to the section's own GL code
                                        // can become its detail rows.
                                        if (mReportData.Transactions[iTrans].GLCode != tag.GLCode)
                                        {
                                            continue;
                                        }
                                        if (mAccountingType == ReportAccountingType.BestGuess)
                                        {
                                            // BestGuess mode leaves out transactions that carry an
                                            // invoice.
                                            if (mReportData.Transactions[iTrans].InvoiceID > 0)
                                            {
                                                continue;
                                            }
                                        }

                                        // Payment transactions are listed only under payment
                                        // sections; other sections skip them.
                                        if (mReportData.Transactions[iTrans].PaymentTypeID > 0)
                                        {
                                            if (!tag.IsPayment)
                                            {
                                                continue;
                                            }

                                            // Payments are split by the close date. Non-deposit
                                            // sections keep payments whose effective date, taken
                                            // as date only, is on or before the close date, and
                                            // deposit sections keep those after it. Example: a
                                            // close at 18:00 and an effective date that same day
                                            // at 09:00 compares as midnight of that day, so the
                                            // payment counts as on or before the close.
                                            if (!tag.IsDeposit)
                                            {
                                                if (mReportData.Balances.CloseDate < mReportData.Transactions[iTrans].EffectiveDate.Date)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (tag.IsDeposit)
                                            {
                                                if (mReportData.Balances.CloseDate >= mReportData.Transactions[iTrans].EffectiveDate.Date)
                                                {
                                                    continue;
                                                }
                                            }
                                            // Payment-made sections keep only un-invoiced
                                            // transactions with PaymentTypeID 20. All other
                                            // payment sections skip exactly that combination, so
                                            // such a transaction is listed under only one of the
                                            // two kinds of section.
                                            if (tag.IsPaymentMade)
                                            {
                                                if (mReportData.Transactions[iTrans].InvoiceID > 0)
                                                {
                                                    continue;
                                                }
                                                if (mReportData.Transactions[iTrans].PaymentTypeID != 20)
                                                {
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                if (mReportData.Transactions[iTrans].PaymentTypeID == 20 && mReportData.Transactions[iTrans].InvoiceID <= 0)
                                                {
                                                    continue;
                                                }
                                            }

                                            // In BestGuess mode, transactions flagged
                                            // AdjustNegativeAmount have their sign flipped, so
                                            // 50.00 is shown as -50.00.
                                            decimal balance = mReportData.Transactions[iTrans].Amount;
                                            if (mAccountingType == ReportAccountingType.BestGuess)
                                            {
                                                if (mReportData.Transactions[iTrans].AdjustNegativeAmount)
                                                {
                                                    balance *= -1;
                                                }
                                            }
                                            // The folio shows the reservation ID only when it is
                                            // positive and is blank otherwise; it is reset for
                                            // each transaction so an earlier value does not carry
                                            // over.
                                            folio = string.Empty;
                                            if (mReportData.Transactions[iTrans].ReservationID > 0)
                                            {
                                                folio = mReportData.Transactions[iTrans].ReservationID.ToString();
                                            }

                                            // Deposit rows show the active venue's deposit code in
                                            // place of the debtor name, but only when that code is
                                            // set.
                                            string debtor = mReportData.Balances.Debtor;
                                            if (tag.IsDeposit && !string.IsNullOrEmpty(GarletorCache.ActiveVenue.PastelDepositCode))
                                            {
                                                debtor = GarletorCache.ActiveVenue.PastelDepositCode;
                                            }
                                            AccountingSummaryExportRow nextRow = new AccountingSummaryExportRow();
                                            selTag = new TagStruct();
                                            selTag.GLCode = tag.GLCode;
                                            selTag.TransactionID = mReportData.Transactions[iTrans].TransactionID;
                                            selTag.ReservationID = mReportData.Transactions[iTrans].ReservationID;
                                            selTag.AccountID = mReportData.Transactions[iTrans].AccountID;
                                            selTag.IsPayment = true;
                                            // This flag compares the close date with the full
                                            // effective date and time, unlike the date-only filter
                                            // above, so it can differ from the section the row was
                                            // listed under.
                                            selTag.IsDeposit = mReportData.Balances.CloseDate < mReportData.Transactions[iTrans].EffectiveDate;
                                            selTag.IsPaymentMade = tag.IsPaymentMade;
                                            selTag.IsInvoiced = tag.IsInvoiced;
                                            nextRow.Tag = selTag;
                                            // The two leading spaces indent detail rows under
                                            // their header text, and because the text does not
                                            // start with "+" or "-", neither expandALL nor the
                                            // sheet writer treats these rows as section headers.
                                            nextRow.Debtor = "  " + debtor;
                                            nextRow.GLCode = mReportData.Transactions[iTrans].GLCode.ToString();
                                            nextRow.GLDescription = mReportData.Transactions[iTrans].Description.ToString();
                                            nextRow.Folio = folio;
                                            nextRow.EffectiveDate = mReportData.Transactions[iTrans].EffectiveDate.ToShortDateString();
                                            nextRow.BankDate = mReportData.Transactions[iTrans].BankDate.ToShortDateString();
                                            nextRow.CaptureDate = mReportData.Transactions[iTrans].CreatedDate.ToShortDateString();
                                            nextRow.ExclTax = string.Empty;
                                            nextRow.Tax = string.Empty;
                                            nextRow.InclTax = string.Empty;
                                            nextRow.TaxPercentage = string.Empty;
                                            // Payment amounts go only in the Total Credit column,
                                            // formatted with two decimals; all four tax columns
                                            // are left blank.
                                            nextRow.TotalCredit = balance.ToString("0.00");

                                            pItems.Add(nextRow);
                                        }
                                        else if (mReportData.Transactions[iTrans].ExpenseTypeID > 0)
                                        {
                                            // For expense-type transactions, the section's sales
                                            // and expense flags must both equal what isSales and
                                            // isExpense report for the transaction, so each
                                            // transaction is listed under the matching kind of
                                            // section.
                                            if (tag.IsSalesSection != isSales(mReportData.Transactions[iTrans], pMonthEndID) || tag.IsExpenseSection != isExpense(mReportData.Transactions[iTrans], pMonthEndID))
                                            {
                                                continue;
                                            }
                                            if (mAccountingType == ReportAccountingType.BestGuess)
                                            {
                                                // In BestGuess mode the section's ExcludeOthers must
                                                // equal the transaction's ExcludeFromOthers flag, in
                                                // either direction.
                                                if (tag.ExcludeOthers && !mReportData.Transactions[iTrans].ExcludeFromOthers || !tag.ExcludeOthers && mReportData.Transactions[iTrans].ExcludeFromOthers)
                                                {
                                                    continue;
                                                }
                                            }

                                            folio = string.Empty;
                                            if (mReportData.Transactions[iTrans].ReservationID > 0)
                                            {
                                                folio = mReportData.Transactions[iTrans].ReservationID.ToString();
                                            }

                                            // When the clicked row has no tax percentage, the
                                            // detail row shows only Incl. Tax, with no tax split
                                            // and no Tax % value.
                                            if (pItem.TaxPercentage == null || string.IsNullOrEmpty(pItem.TaxPercentage))
                                            {
                                                decimal balance = mReportData.Transactions[iTrans].Amount;
                                                if (mAccountingType == ReportAccountingType.BestGuess)
                                                {
                                                    if (mReportData.Transactions[iTrans].AdjustNegativeAmount)
                                                    {
                                                        balance *= -1;
                                                    }
                                                }

                                                AccountingSummaryExportRow nextRow = new AccountingSummaryExportRow();
                                                selTag = new TagStruct();
                                                selTag.GLCode = tag.GLCode;
                                                selTag.TransactionID = mReportData.Transactions[iTrans].TransactionID;
                                                selTag.ReservationID = mReportData.Transactions[iTrans].ReservationID;
                                                selTag.AccountID = mReportData.Transactions[iTrans].AccountID;
                                                selTag.ExcludeOthers = tag.ExcludeOthers;
                                                selTag.IsExpense = tag.IsExpense;
                                                selTag.TaxPercentage = mReportData.Transactions[iTrans].TaxPercentage;
                                                nextRow.Tag = selTag;
                                                nextRow.Debtor = "  " + mReportData.Balances.Debtor;
                                                nextRow.GLCode = mReportData.Transactions[iTrans].GLCode.ToString();
                                                nextRow.GLDescription = mReportData.Transactions[iTrans].Description.ToString();
                                                nextRow.Folio = folio;
                                                nextRow.EffectiveDate = mReportData.Transactions[iTrans].EffectiveDate.ToShortDateString();
                                                nextRow.BankDate = string.Empty;
                                                nextRow.CaptureDate = mReportData.Transactions[iTrans].CreatedDate.ToShortDateString();
                                                nextRow.ExclTax = string.Empty;
                                                nextRow.Tax = string.Empty;
                                                nextRow.InclTax = balance.ToString("0.00");

                                                pItems.Add(nextRow);
                                            }
                                            else if (mReportData.Transactions[iTrans].TaxPercentage == tag.TaxPercentage)
                                            {
                                                // Rows are added here only when the transaction's
                                                // tax percentage equals the section's. Example:
                                                // Amount 115.00 and TaxAmount 15.00 give Excl. Tax
                                                // 100.00, Tax 15.00 and Incl. Tax 115.00; in
                                                // BestGuess mode with AdjustNegativeAmount both
                                                // amounts flip first, giving -100.00, -15.00 and
                                                // -115.00. A transaction with another tax percentage
                                                // adds no row.
                                                decimal balance = mReportData.Transactions[iTrans].Amount;
                                                decimal taxBalance = mReportData.Transactions[iTrans].TaxAmount;
                                                if (mAccountingType == ReportAccountingType.BestGuess)
                                                {
                                                    if (mReportData.Transactions[iTrans].AdjustNegativeAmount)
                                                    {
                                                        balance *= -1;
                                                        taxBalance *= -1;
                                                    }
                                                }

                                                AccountingSummaryExportRow nextRow = new AccountingSummaryExportRow();
                                                selTag = new TagStruct();
                                                selTag.GLCode = tag.GLCode;
                                                selTag.TransactionID = mReportData.Transactions[iTrans].TransactionID;
                                                selTag.ReservationID = mReportData.Transactions[iTrans].ReservationID;
                                                selTag.AccountID = mReportData.Transactions[iTrans].AccountID;
                                                selTag.TaxPercentage = mReportData.Transactions[iTrans].TaxPercentage;
                                                nextRow.Tag = selTag;
                                                nextRow.Debtor = "  " + mReportData.Balances.Debtor;
                                                nextRow.GLCode = mReportData.Transactions[iTrans].GLCode.ToString();
                                                nextRow.GLDescription = mReportData.Transactions[iTrans].Description.ToString();
                                                nextRow.Folio = folio;
                                                nextRow.EffectiveDate = mReportData.Transactions[iTrans].EffectiveDate.ToShortDateString();
                                                nextRow.BankDate = string.Empty;
                                                nextRow.CaptureDate = mReportData.Transactions[iTrans].CreatedDate.ToShortDateString();
                                                nextRow.ExclTax = (balance - taxBalance).ToString("0.00");
                                                nextRow.Tax = taxBalance.ToString("0.00");
                                                nextRow.InclTax = balance.ToString("0.00");
                                                nextRow.TaxPercentage = mReportData.Transactions[iTrans].TaxPercentage.ToString("0.00");

                                                pItems.Add(nextRow);
                                            }
                                        }
                                        else if (mReportData.Transactions[iTrans].TaxPercentage == tag.TaxPercentage)
                                        {
                                            // Transactions that are neither payments nor expenses
                                            // are listed when their tax percentage equals the
                                            // section's; their amounts are used as stored, with no
                                            // BestGuess sign flip.
                                            folio = string.Empty;
                                            if (mReportData.Transactions[iTrans].ReservationID > 0)
                                            {
                                                folio = mReportData.Transactions[iTrans].ReservationID.ToString();
                                            }
                                            AccountingSummaryExportRow nextRow = new AccountingSummaryExportRow();
                                            selTag = new TagStruct();
                                            selTag.GLCode = tag.GLCode;
                                            selTag.TransactionID = mReportData.Transactions[iTrans].TransactionID;
                                            selTag.ReservationID = mReportData.Transactions[iTrans].ReservationID;
                                            selTag.AccountID = mReportData.Transactions[iTrans].AccountID;
                                            selTag.TaxPercentage = mReportData.Transactions[iTrans].TaxPercentage;
                                            nextRow.Tag = selTag;
                                            nextRow.Debtor = "  " + mReportData.Balances.Debtor;
                                            nextRow.GLCode = mReportData.Transactions[iTrans].GLCode.ToString();
                                            nextRow.GLDescription = mReportData.Transactions[iTrans].Description.ToString();
                                            nextRow.Folio = folio;
                                            nextRow.EffectiveDate = mReportData.Transactions[iTrans].EffectiveDate.ToShortDateString();
                                            nextRow.BankDate = string.Empty;
                                            nextRow.CaptureDate = mReportData.Transactions[iTrans].CreatedDate.ToShortDateString();
                                            // Excl. Tax is derived as Amount minus TaxAmount, so
                                            // 230.00 with 30.00 tax shows 200.00.
                                            nextRow.ExclTax = (mReportData.Transactions[iTrans].Amount - mReportData.Transactions[iTrans].TaxAmount).ToString("0.00");
                                            nextRow.Tax = mReportData.Transactions[iTrans].TaxAmount.ToString("0.00");
                                            nextRow.InclTax = mReportData.Transactions[iTrans].Amount.ToString("0.00");
                                            nextRow.TaxPercentage = mReportData.Transactions[iTrans].TaxPercentage.ToString("0.00");

                                            pItems.Add(nextRow);
                                        }
                                    }
                                }
                            }
                            else /* Suppliers */
                            {
                                // For Suppliers, continue moves on to the next item when the
                                // debtor text differs; the "-" header copy has already been added
                                // above by then.
                                if (pItem.Debtor != item.Debtor)
                                {
                                    continue;
                                }
                                // Collects names already handled, so the loop adds at most one row
                                // per distinct supplier, in the order suppliers first appear in
                                // GRVInvoices.
                                List<string> supplierNames = new List<string>();
                                if (mReportData.GRVInvoices != null && mReportData.GRVInvoices.Count > 0)
                                {
                                    for (int iTrans = 0; iTrans < mReportData.GRVInvoices.Count; iTrans++)
                                    {
                                        if (!supplierNames.Contains(mReportData.GRVInvoices[iTrans].SupplierName))
                                        {
                                            supplierNames.Add(mReportData.GRVInvoices[iTrans].SupplierName);
                                            decimal balance = 0;
                                            decimal balance2 = 0;
                                            // The header text selects the total, tested in this
                                            // order so the first match wins. "General Expenses"
                                            // sums general-expense product lines. "C.O.S." sums
                                            // the other lines: only tax-free lines excluding tax
                                            // when the text contains "EXCL" in any case, otherwise
                                            // taxed lines including tax. "Delivery Fee" and
                                            // "Discount" sum invoice-level fields. Text matching
                                            // none leaves both totals at zero, so no row is added.
                                            if (pItem.Debtor.Contains("General Expenses"))
                                            {
                                                getGRVBalances(true, false, mReportData.GRVInvoices[iTrans].SupplierName, out balance, out balance2);
                                            }
                                            else if (pItem.Debtor.Contains("C.O.S."))
                                            {
                                                getGRVBalances(false, pItem.Debtor.ToUpper().Contains("EXCL") ? true : false, mReportData.GRVInvoices[iTrans].SupplierName, out balance, out balance2);
                                            }
                                            else if (pItem.Debtor.Contains("Delivery Fee"))
                                            {
                                                balance = getGRVBalances(true, false, mReportData.GRVInvoices[iTrans].SupplierName);
                                            }
                                            else if (pItem.Debtor.Contains("Discount"))
                                            {
                                                balance = getGRVBalances(false, true, mReportData.GRVInvoices[iTrans].SupplierName);
                                            }

                                            // Suppliers whose total is zero get no row.
                                            if (balance != 0)
                                            {
                                                AccountingSummaryExportRow nextRow = new AccountingSummaryExportRow();
                                                // The row's tag records the supplier name and the
                                                // header text as Parent; later rebuilds compare
                                                // Parent with the clicked header's text, with its
                                                // marker swapped, to decide whether the row is kept.
                                                tag = new TagStruct();
                                                tag.GLCode = "Suplliers";
                                                tag.SupplierName = mReportData.GRVInvoices[iTrans].SupplierName;
                                                tag.Parent = pItem.Debtor;
                                                nextRow.Tag = tag;
                                                nextRow.Debtor = "";
                                                nextRow.GLCode = string.Empty;
                                                nextRow.GLDescription = mReportData.GRVInvoices[iTrans].SupplierName;
                                                nextRow.Folio = string.Empty;
                                                nextRow.EffectiveDate = string.Empty;
                                                nextRow.BankDate = string.Empty;
                                                nextRow.CaptureDate = string.Empty;
                                                nextRow.ExclTax = string.Empty;
                                                // The Tax column shows balance2, which stays 0 for
                                                // delivery-fee and discount totals, so those rows
                                                // show "0.00".
                                                nextRow.Tax = balance2.ToString("0.00");
                                                nextRow.InclTax = balance.ToString("0.00");
                                                nextRow.TaxPercentage = string.Empty;

                                                pItems.Add(nextRow);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other rows of the same section. The condition reduces to: the tag
                            // has IsDeposit or IsPayment set, has neither isPayment nor IsExpense
                            // set, and the row is not a "Suplliers" row whose Parent equals the
                            // clicked header text with its marker swapped either way. Passing rows
                            // are copied, and a leading "-" is turned back into "+"; failing rows
                            // are left out of the rebuilt list.
                            if ((
                                item.Tag.IsDeposit ||
                                item.Tag.isPayment ||
                                item.Tag.IsPayment ||
                                item.Tag.IsExpense) &&
                                !(item.Tag.isPayment ||
                                item.Tag.IsExpense) &&
                                (itemTag.GLCode != "Suplliers" || (itemTag.Parent != pItem.Debtor.Replace("-", "+") && itemTag.Parent != pItem.Debtor.Replace("+", "-"))
                                ))
                            {
                                newRecord = GarletorCache.DeepCopy(item);
                                if (!string.IsNullOrEmpty(newRecord.Debtor) && newRecord.Debtor.StartsWith("-"))
                                {
                                    // Replace swaps every "-" in the copied text, not only the
                                    // leading marker.
                                    newRecord.Debtor = newRecord.Debtor.Replace("-", "+");
                                }
                                pItems.Add(newRecord);
                            }
                        }
                    }
                    else
                    {
                        #region nonCalculate
                        //Exclude calculate section ..
                        if (item.GLCode != null && pItem.GLCode != null && item.GLCode == pItem.GLCode)
                        {
                            // Rows outside the section that share the clicked row's GL code and
                            // carry any of these flags. They are kept when the clicked row has a
                            // non-empty tax percentage that differs from theirs. Otherwise they
                            // are kept only when they differ on the deposit split (for payment
                            // sections), ExcludeOthers (BestGuess only), IsPaymentMade, or
                            // IsInvoiced (between payment-made tags); when none of these differ,
                            // the final continue drops them.
                            if (item.Tag.IsDeposit ||
                                item.Tag.isPayment ||
                                item.Tag.IsPayment ||
                                item.Tag.IsExpense ||
                                item.Tag.isPayment ||
                                item.Tag.IsPayment ||
                                item.Tag.IsExpense)
                            {

                                if (string.IsNullOrEmpty(pItem.TaxPercentage) || pItem.TaxPercentage == item.TaxPercentage)
                                {
                                    // For payment sections, a row on the other side of the deposit
                                    // split is kept as a separate section.
                                    if (tag.IsPayment && itemTag.IsPayment && itemTag.IsDeposit != tag.IsDeposit) //Payments & Deposits
                                    {
                                        pItems.Add(item);
                                        continue;
                                    }

                                    // ExcludeOthers is compared only in BestGuess mode; the
                                    // payment-made and invoiced checks run in both modes.
                                    if (mAccountingType == ReportAccountingType.BestGuess)
                                    {
                                        if (tag.ExcludeOthers != itemTag.ExcludeOthers)
                                        {
                                            pItems.Add(item);
                                            continue;
                                        }
                                        if (tag.IsPaymentMade != itemTag.IsPaymentMade)
                                        {
                                            pItems.Add(item);
                                            continue;
                                        }
                                        if (tag.IsPaymentMade && tag.IsInvoiced != itemTag.IsInvoiced)
                                        {
                                            pItems.Add(item);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (tag.IsPaymentMade != itemTag.IsPaymentMade)
                                        {
                                            pItems.Add(item);
                                            continue;
                                        }
                                        if (tag.IsPaymentMade && tag.IsInvoiced != itemTag.IsInvoiced)
                                        {
                                            pItems.Add(item);
                                            continue;
                                        }
                                    }
                                    continue;
                                }
                                else
                                {
                                    pItems.Add(item);
                                    continue;
                                }
                            }

                        }

                        // Every other row. Because && binds tighter than ||, a row is kept when
                        // its tag has a non-null GL code other than "Suplliers", or when its
                        // Parent is set and differs from both swapped forms of the clicked header
                        // text. Example: for the header "-X" the swapped forms are "+X" and "-X",
                        // so a supplier row with Parent "+X" is dropped, while one with Parent
                        // "+Y" is kept.
                        if (itemTag.GLCode != null && itemTag.GLCode != "Suplliers" || (itemTag.Parent != null && itemTag.Parent != pItem.Debtor.Replace("-", "+") && itemTag.Parent != pItem.Debtor.Replace("+", "-")))
                        {
                            pItems.Add(item);
                        }

                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the same message, keeping the original exception as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true when pRowItem belongs to the same section as the clicked pItem, comparing
        /// pRowItem's tag (itemTag) with pItem's tag. It checks the GL code, the tax percentage,
        /// the deposit split for payments, the debtor text for Suppliers, ExcludeOthers in
        /// BestGuess mode, the payment-made and invoiced flags, and the sales and expense section
        /// flags. The first mismatch returns false.
        /// </summary>
        private bool expandLineItem(AccountingSummaryExportRow pItem, AccountingSummaryExportRow pRowItem, TagStruct itemTag, TagStruct tag)
        {
            if (itemTag.GLCode != tag.GLCode)
            {
                return false;
            }
            // Traced through, these nested tests come down to one case: when pItem's tax
            // percentage text is non-empty and differs from pRowItem's, the result is false.
            // Example: "15.00" against "0.00" returns false, while "15.00" against "15.00" goes on
            // to the flag checks below. When pItem's text is null or empty, the block returns
            // nothing and the checks continue.
            if (pItem.TaxPercentage != null && !string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage != null && !string.IsNullOrEmpty(pItem.TaxPercentage))
            {
                if (pItem.TaxPercentage != null && !string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage == null && string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage != "0.00")
                {
                    if (pItem.TaxPercentage == null && string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage == null && string.IsNullOrEmpty(pItem.TaxPercentage) || pItem.TaxPercentage != pRowItem.TaxPercentage)
                    {
                        if (pItem.TaxPercentage == null && string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage == null && string.IsNullOrEmpty(pItem.TaxPercentage) || !string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage != "0.00")
                        {
                            if (pItem.TaxPercentage == null && string.IsNullOrEmpty(pItem.TaxPercentage) || pRowItem.TaxPercentage != null && !string.IsNullOrEmpty(pItem.TaxPercentage) || !string.IsNullOrEmpty(pItem.TaxPercentage))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            // In payment sections, rows on different sides of the deposit split are separate
            // sections.
            if (tag.IsPayment && tag.IsDeposit != itemTag.IsDeposit) //Payments & Deposits
            {
                return false;
            }
            // Supplier sections are told apart only by their header text, since they share the
            // "Suppliers" GL code.
            if (tag.GLCode == "Suppliers" && pItem.Debtor != pRowItem.Debtor)
            {
                return false;
            }
            if (mAccountingType == ReportAccountingType.BestGuess)
            {
                if (tag.ExcludeOthers != itemTag.ExcludeOthers)
                {
                    return false;
                }
            }
            // IsInvoiced is compared only when both tags are payment-made.
            if (tag.IsPaymentMade != itemTag.IsPaymentMade)
            {
                return false;
            }
            else if (tag.IsPaymentMade && tag.IsInvoiced != itemTag.IsInvoiced)
            {
                return false;
            }

            // The sales and expense section flags must match as well, so a sales section and an
            // expense section on the same GL code are kept apart.
            if (tag.IsSalesSection != itemTag.IsSalesSection)
            {
                return false;
            }
            if (tag.IsExpenseSection != itemTag.IsExpenseSection)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether a transaction counts as a sales line, for comparison with a section's
        /// IsSalesSection flag. Outside BestGuess mode it needs the reconciliation or reversal
        /// test, and any expense type rejects the transaction. In BestGuess mode only expense type
        /// 26 may pass, and GL codes ending in " (Credit Note)" are rejected. In both modes,
        /// payments and levy transactions are never sales.
        /// </summary>
        private bool isSales(AccountingTransStruct pTran, int pMonthEndID)
        {
            if (mAccountingType != ReportAccountingType.BestGuess && pTran.ReconID != pMonthEndID && !pTran.IsReversal)
            {
                return false;
            }
            if (pTran.PaymentTypeID > 0)
            {
                return false;
            }
            if (mAccountingType == ReportAccountingType.BestGuess)
            {
                if ((pTran.ExpenseTypeID > 0 && pTran.ExpenseTypeID != 26) || pTran.GLCode.EndsWith(" (Credit Note)")) { return false; }
            }
            if (mAccountingType != ReportAccountingType.BestGuess && pTran.ExpenseTypeID > 0)
            {
                return false;
            }
            if (pTran.LevyID > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether a transaction counts as an expense line, for comparison with a section's
        /// IsExpenseSection flag. It needs a positive expense type and no payment type, and the
        /// reconciliation test applies outside BestGuess mode. Expense type 24 is never an expense.
        /// BestGuess mode also rejects credit-note GL codes, type 26, transactions not flagged
        /// ExcludeFromOthers, refunds and commission.
        /// </summary>
        private bool isExpense(AccountingTransStruct pTran, int pMonthEndID)
        {
            if (mAccountingType != ReportAccountingType.BestGuess && pTran.ReconID != pMonthEndID && !pTran.IsReversal)
            {
                return false;
            }
            if (pTran.ExpenseTypeID <= 0)
            {
                return false;
            }
            if (pTran.PaymentTypeID > 0)
            {
                return false;
            }
            if (mAccountingType == ReportAccountingType.BestGuess)
            {
                if (pTran.GLCode.EndsWith(" (Credit Note)") || pTran.ExpenseTypeID == 26 || !pTran.ExcludeFromOthers || pTran.IsReFund) { return false; }
                if (pTran.ExpenseTypeID == (int)ExpenseTypes.Commission) { return false; }
            }
            if (pTran.ExpenseTypeID == 24)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sums Amount into balance and TaxAmount into taxBalance over transactions whose GL code,
        /// invoice ID and tax percentage all equal the arguments exactly, after the same
        /// reconciliation filter used elsewhere. Both outputs start at zero, so no match yields 0
        /// and 0. Example: two matching transactions of 115.00 and 57.50, with tax 15.00 and 7.50,
        /// give 172.50 and 22.50.
        /// </summary>
        private void getBalances(string pSelectedGLCode, int pInvoiceID, TagStruct pTag, double pTaxPerc, out decimal balance, out decimal taxBalance, int pMonthEndID)
        {
            balance = 0;
            taxBalance = 0;
            try
            {
                //Calculate Amounts specific to current Item...
                if (mReportData.Transactions != null && mReportData.Transactions.Count > 0)
                {
                    for (int iTrans = 0; iTrans < mReportData.Transactions.Count; iTrans++)
                    {
                        if (mAccountingType != ReportAccountingType.BestGuess && mReportData.Transactions[iTrans].ReconID != pMonthEndID && !mReportData.Transactions[iTrans].IsReversal)
                        {
                            continue;
                        }

                        if (
                        pSelectedGLCode == mReportData.Transactions[iTrans].GLCode &&
                        pInvoiceID == mReportData.Transactions[iTrans].InvoiceID &&
                        pTaxPerc == mReportData.Transactions[iTrans].TaxPercentage
                            )
                        {
                            // For payment tags, IsDeposit must equal whether the effective date
                            // and time fall after the close date; since < binds tighter than !=,
                            // the comparison result is what gets matched against the flag.
                            if (pTag.IsPayment && pTag.IsDeposit != mReportData.Balances.CloseDate < mReportData.Transactions[iTrans].EffectiveDate)
                            {
                                continue;
                            }
                            // In BestGuess mode, payment-made tags skip invoiced type-20 payments
                            // and other payment tags skip un-invoiced ones, so each such payment
                            // is counted on only one side.
                            if (pTag.IsPayment && mAccountingType == ReportAccountingType.BestGuess && pTag.IsPaymentMade && mReportData.Transactions[iTrans].PaymentTypeID == 20 && mReportData.Transactions[iTrans].InvoiceID > 0)
                            {
                                continue;
                            }
                            if (pTag.IsPayment && mAccountingType == ReportAccountingType.BestGuess && !pTag.IsPaymentMade && mReportData.Transactions[iTrans].PaymentTypeID == 20 && mReportData.Transactions[iTrans].InvoiceID <= 0)
                            {
                                continue;
                            }

                            // Expense tags count only transactions whose ExcludeFromOthers equals
                            // the tag's ExcludeOthers.
                            if (pTag.IsExpense && pTag.ExcludeOthers != mReportData.Transactions[iTrans].ExcludeFromOthers)
                            {
                                continue;
                            }

                            balance += mReportData.Transactions[iTrans].Amount;
                            taxBalance += mReportData.Transactions[iTrans].TaxAmount;
                        }
                    }
                }
                //End - Calculate Amounts specific to current Item...
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Totals GRV invoice lines for one supplier, or for every supplier when pSupplierName is
        /// null or empty. pGeneralExpense true sums general-expense product lines including tax,
        /// with their tax. Otherwise other lines are summed: with pExclTax only tax-free lines
        /// excluding tax, without it only taxed lines including tax, with their tax. Both outputs
        /// start at zero.
        /// </summary>
        private void getGRVBalances(bool pGeneralExpense, bool pExclTax, string pSupplierName, out decimal pBalance, out decimal pTaxBalance)
        {
            decimal exclVal = 0, inclVal = 0;
            pBalance = 0;
            pTaxBalance = 0;
            try
            {
                if (mReportData.GRVInvoices != null && mReportData.GRVInvoices.Count > 0)
                {
                    for (int i = 0; i < mReportData.GRVInvoices.Count; i++)
                    {
                        if (String.IsNullOrEmpty(pSupplierName) || pSupplierName == mReportData.GRVInvoices[i].SupplierName)
                        {
                            for (int iD = 0; iD < mReportData.GRVInvoices[i].Details.Count; iD++)
                            {
                                // Line value before tax is UnitPrice times net units plus the
                                // line's Discount. Example: price 10, 5 received and 1 returned,
                                // discount 0, give 40; at 15 percent tax the inclusive value is 40
                                // × 115 / 100 = 46 and the tax part is 6.
                                exclVal = (mReportData.GRVInvoices[i].Details[iD].UnitPrice * (mReportData.GRVInvoices[i].Details[iD].UnitsReceived - mReportData.GRVInvoices[i].Details[iD].UnitsReturned)) + mReportData.GRVInvoices[i].Details[iD].Discount;
                                inclVal = exclVal * (decimal)((100 + mReportData.GRVInvoices[i].Details[iD].TaxPercentage) / 100);
                                // Each line is tested per product, so one invoice can add to both
                                // the general-expense total and the cost-of-sales totals.
                                bool genex = GarletorCache.IsGeneralExpense(mReportData.GRVInvoices[i].Details[iD].ProductID);
                                if (pGeneralExpense && genex)
                                {
                                    pBalance += inclVal;
                                    pTaxBalance += (inclVal - exclVal);
                                }
                                else if (!pGeneralExpense && !genex)
                                {
                                    // Exclusive mode adds only tax-free lines, and adds nothing to
                                    // pTaxBalance because those lines carry no tax.
                                    if (pExclTax)
                                    {
                                        if (mReportData.GRVInvoices[i].Details[iD].TaxPercentage == 0)
                                        {
                                            pBalance += exclVal;
                                        }
                                    }
                                    else
                                    {
                                        if (mReportData.GRVInvoices[i].Details[iD].TaxPercentage != 0)
                                        {
                                            pBalance += inclVal;
                                            pTaxBalance += (inclVal - exclVal);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //End - Calculate Amounts for GRV Invoices Specific to supplier...
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Sums one invoice-level field for a supplier, or for every supplier when pSupplierName is
        /// null or empty: DeliveryFee when pDeliveryFee is set, otherwise Discount when pDiscount
        /// is set, otherwise Amount. pDeliveryFee takes precedence when both flags are true. The
        /// result is zero when there are no invoices.
        /// </summary>
        private decimal getGRVBalances(bool pDeliveryFee, bool pDiscount, string pSupplierName)
        {
            decimal pBalance = 0;
            try
            {
                //Calculate Amounts for GRV Invoices Specific to supplier...
                if (mReportData.GRVInvoices != null && mReportData.GRVInvoices.Count > 0)
                {
                    for (int i = 0; i < mReportData.GRVInvoices.Count; i++)
                    {
                        if (String.IsNullOrEmpty(pSupplierName) || pSupplierName == mReportData.GRVInvoices[i].SupplierName)
                        {
                            if (pDeliveryFee)
                            {
                                pBalance += mReportData.GRVInvoices[i].DeliveryFee;
                            }
                            else if (pDiscount)
                            {
                                pBalance += mReportData.GRVInvoices[i].Discount;
                            }
                            else
                            {
                                pBalance += mReportData.GRVInvoices[i].Amount;
                            }
                        }
                    }
                }
                //End - Calculate Amounts for GRV Invoices Specific to supplier...
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }

            return pBalance;
        }
    }
}
