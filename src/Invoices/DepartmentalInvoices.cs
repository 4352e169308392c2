/*
 * Builds a departmental income spreadsheet from invoiced transactions in a date range, split by
 * who was invoiced. GetDepartmentalIncomeForAllReport formats the sheet columns and stores the
 * shared state: dates, date mode, and the row and column cursors. It then calls one entity method,
 * which only builds extra SQL join and filter text and passes it to InvoiceDepartmentalTax. That
 * method asks getAllDistinctArrays for the products, levies, expense types and payment types
 * present, runs one aggregate query per item through getInvoiceDateTaxAmount, and writes rows down
 * the sheet by advancing mRow. ReportConverter then turns the filled ClosedXML sheet into the
 * returned Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using GarletorUtils;
using SBase;
using DBParam = GarletorUtils.Structs.DBParam;

namespace TorteBex.Invoices
{
    /// <summary>
    /// Report state lives in fields, so one instance builds one report at a time. mRow is set only
    /// by its initializer and by the section writers, so a report starts at row 1 only on a fresh
    /// instance.
    /// </summary>
    public class DepartmentalInvoices
    {
        /// <summary>
        /// Worksheet the report is written into. A new one is created by each
        /// GetDepartmentalIncomeForAllReport call and filled by InvoiceDepartmentalTax.
        /// </summary>
        private ClosedXML mExcelView = null;
        DateTime mStartDate;
        DateTime mEndDate;
        /// <summary>
        /// Date mode compared with ByDate: EffectiveDate (0) filters on SdInvoices.IssueDate, and
        /// any other value filters on SdInvoices.DateCreated.
        /// </summary>
        int mEffective;
        /// <summary>
        /// 1-based column and row cursors into mExcelView. Writers post-increment them, so each
        /// write moves to the next cell, and mRow++ on a line's last cell moves to the next line.
        /// </summary>
        int mCol = 1;
        int mRow = 1;

        /// <summary>
        /// Values for mEffective. Only EffectiveDate is tested by name, so CreatedDate and
        /// Cancelled both take the DateCreated filter.
        /// </summary>
        private enum ByDate
        {
            EffectiveDate = 0,
            CreatedDate = 1,
            Cancelled = 2
        }

        /// <summary>
        /// Values for pEntity. Each one chooses both report titles and which of the four
        /// getInvDepartmental methods runs.
        /// </summary>
        private enum Entity
        {
            All = 0,
            Guest = 1,
            Account = 2,
            Company = 3
        }
        /// <summary>
        /// ID and display name of one product, levy, expense type or payment type. Because it is a
        /// struct, array elements are edited in place through their index, as
        /// getDistinctProdExpPayIDs does.
        /// </summary>
        public struct myNameIDItem
        {
            public int mID;
            public string mName;
        }

        /// <summary>
        /// pEntity is an Entity value and pEffective a ByDate value. Any other pEntity leaves both
        /// titles empty and calls no section method, so the report gets formatted columns but no
        /// rows.
        /// </summary>
        public Report GetDepartmentalIncomeForAllReport(DateTime pStartDate, DateTime pEndDate, int pEntity, int pEffective)
        {
            string vReportTitle = "";
            if (pEntity == (int)Entity.All)
            {
                vReportTitle = "Departmental Income for All ";
            }
            else if (pEntity == (int)Entity.Guest)
            {
                vReportTitle = "Departmental Income for Guests";
            }
            else if (pEntity == (int)Entity.Account)
            {
                vReportTitle = "Departmental Income for Accounts";
            }
            else if (pEntity == (int)Entity.Company)
            {
                vReportTitle = "Departmental Income for Companies";
            }

            // This first title names the sheet; the second title, set further down, is the one
            // given to the converter.
            mExcelView = new ClosedXML(vReportTitle); ;
            mStartDate = pStartDate;
            // Moves the end to the last second of its day: 31 Jan 00:00 plus one day is 1 Feb
            // 00:00, minus one second is 31 Jan 23:59:59. Invoices later on the final day
            // therefore still pass the <= filters.
            mEndDate = pEndDate.AddDays(1);
            mEndDate = mEndDate.AddSeconds(-1);
            mEffective = pEffective;
            // Description lines handed to the converter with the sheet. They are text only and
            // affect no query.
            List<string> vReportDescList = new List<string>()
            {
                "This report summarises all invoiced transactions by product type for the selected period.",
                "The effective or capture date can be used as the selection criteria.",
                "The effective date is the date that appears on the invoice. It is set as the creation date unless altered.",
                "The report is produced by product type with totals for charges (sales) expenses (cos) and payments.",
                "A quantity is displayed which is the total quantity per product type  for the period (qty is the number of units sold or recorded for each transaction)."
            };
            // Column 1 holds names as text (format @) at width 30; column 2 holds quantities as
            // whole numbers at width 10.
            this.mCol = 1;
            this.mExcelView.setColFontSize(mCol, 8);
            this.mExcelView.setColWidth(mCol, 30);
            this.mExcelView.setColFormat(mCol, @"@");
            // The post-increment moves mCol to 2 after aligning column 1, so the next four calls
            // format column 2.
            this.mExcelView.setColAlignment(this.mCol++, HorizontalAlignment.Left);
            this.mExcelView.setColFontSize(mCol, 8);
            this.mExcelView.setColWidth(mCol, 10);
            this.mExcelView.setColFormat(mCol, @"0");
            this.mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);

            // Columns 3, 4 and 5 get the currency format for the excluding-tax, tax and
            // including-tax amounts. mCol is 5 when the loop ends, but every section resets it to
            // 1 before writing.
            for (int f = 0; f < 3; f++)
            {
                this.mCol++;
                this.mExcelView.setColFontSize(mCol, 8);
                this.mExcelView.setColWidth(mCol, 17);
                this.mExcelView.setColFormat(mCol, this.mExcelView.getCurrencyFormat());
                this.mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            }

            // Second title, passed to ConvertFromExcel. Its wording differs from the title used to
            // create the sheet.
            if (pEntity == (int)Entity.All)
            {
                vReportTitle = "Departmental Income Report - Including Guests, Accounts and Companies";
            }
            else if (pEntity == (int)Entity.Guest)
            {
                vReportTitle = "Departmental Income Report for Guests";
            }
            else if (pEntity == (int)Entity.Account)
            {
                vReportTitle = "Departmental Income for Accounts";
            }
            else if (pEntity == (int)Entity.Company)
            {
                vReportTitle = "Departmental Income Report for Companies";
            }
            // At most one branch runs, since pEntity holds one value. The chosen method writes all
            // sections into mExcelView before conversion.
            if (pEntity == (int)Entity.All)
            {
                getInvDepartmentalAll();
            }
            if (pEntity == (int)Entity.Guest)
            {
                getInvDepartmentalGuests();
            }
            if (pEntity == (int)Entity.Account)
            {
                getInvDepartmentalAccounts();
            }
            if (pEntity == (int)Entity.Company)
            {
                getInvDepartmentalCompanies();
            }

            // mEndDate is already at 23:59:59 here, so the converter gets the same inclusive range
            // that the queries used.
            return ReportConverter.Converter.ConvertFromExcel(this.mExcelView, vReportTitle, vReportDescList, mStartDate, mEndDate);
        }

        /// <summary>
        /// No extra join or filter is added, so every invoiced transaction in range counts,
        /// whatever its account.
        /// </summary>
        private void getInvDepartmentalAll()
        {
            string vWhereStr = "";
            string vJoinStr = "";

            InvoiceDepartmentalTax(mStartDate, mEndDate, vWhereStr, vJoinStr, false);
        }

        private void getInvDepartmentalGuests()
        {
            string vWhereStr = "";
            string vJoinStr = "";
            // Guests are transactions with no AccountID. The leading AND lets this text be
            // appended after the other WHERE conditions.
            vWhereStr = @" AND SdTransactions.AccountID IS NULL ";
            InvoiceDepartmentalTax(mStartDate, mEndDate, vWhereStr, vJoinStr, false);
        }

        private void getInvDepartmentalAccounts()
        {
            string vWhereStr = "";
            string vJoinStr = "";
            // Joins the account table, whose name comes from GarletorCache.GetSharedTableName, and
            // the account type lookup, so the filter can test AccountTypeID. Each query inserts
            // this text right after its SdInvoices join, so it may refer to SdInvoices.
            vJoinStr = " LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdInvoices.AccountID  LEFT OUTER JOIN SdlAccountTypes (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = SdlAccountTypes.AccountTypeID ";
            // Accounts are invoices with an AccountID whose account type is 2 or 7.
            vWhereStr = @" AND SdInvoices.AccountID IS NOT NULL " + @" AND ( " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = " + 2.ToString() + " OR " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID    = " + 7.ToString() + " ) ";
            InvoiceDepartmentalTax(mStartDate, mEndDate, vWhereStr, vJoinStr, false);
        }

        private void getInvDepartmentalCompanies()
        {
            string vWhereStr = "";
            string vJoinStr = "";
            vJoinStr = " LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdInvoices.AccountID  LEFT OUTER JOIN SdlAccountTypes (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = SdlAccountTypes.AccountTypeID ";
            // Companies are invoices with an AccountID whose type is neither 2 nor 7, which splits
            // account invoices between this method and getInvDepartmentalAccounts. A row whose
            // joined AccountTypeID is NULL passes neither test, because SQL comparisons with NULL
            // are never true.
            vWhereStr = @" AND SdInvoices.AccountID IS NOT NULL " + @" AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <> "
                                                                + 2.ToString() + @" AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <>  " + 7.ToString();
            InvoiceDepartmentalTax(mStartDate, mEndDate,
                                            vWhereStr, vJoinStr, false);
        }

        /// <summary>
        /// Writes up to four sections from the current mRow, in this order: Charges by product,
        /// Levies, Expenses, Payments. Each section has a bold heading row, one row per item, a
        /// bold Totals row and one blank row. A section whose array is null is skipped entirely,
        /// heading included. pWhereStr and pJoinStr carry the entity filter into every query.
        /// </summary>
        private void InvoiceDepartmentalTax(DateTime pStartDate, DateTime pEndDate, string pWhereStr, String pJoinStr, bool pIsCancelled)
        {

            myNameIDItem[] vProductsArray = null;
            myNameIDItem[] vLevyIDsArray = null;
            myNameIDItem[] vExpenseTypeIDsArray = null;
            myNameIDItem[] vPaymentTypeIDsArray = null;

            decimal vChargesExclAmount;
            decimal vChargesTax;
            decimal vChargesIncAmount;

            decimal vChargesExclAmountTotal;
            decimal vChargesTaxTotal;
            decimal vChargesIncAmountTotal;

            decimal vAmount;
            int vQuantity = 0;
            int vQuantityTotal = 0;

            string vWhereStrAll = "";

            //get all IDS
            getAllDistinctArrays(pStartDate, pEndDate, pWhereStr, pJoinStr, false, out vProductsArray, out vLevyIDsArray, out vExpenseTypeIDsArray, out vPaymentTypeIDsArray);

            //Product ids
            if (vProductsArray != null)
            {
                //reset
                vQuantity = 0;
                // Charges totals start at zero. vQuantityTotal is already zero from its
                // declaration; later sections reset it because it still holds the previous
                // section's sum.
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                // Only this heading row carries column titles. Later sections reuse the same
                // five-column layout under a heading in column 1 alone.
                mExcelView.setCellValue(mRow, (this.mCol++), "Charges");
                // Each setColAlignment follows a post-increment, so it aligns the column about to
                // be written, not the one just filled.
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, (this.mCol++), @"Quantities");
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), @"Exl. Tax");
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), @"Tax");
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow++, (this.mCol++), @"Incl Tax");

                foreach (myNameIDItem vNameIDItem in vProductsArray)
                {
                    this.mCol = 1;
                    // The item filter goes in front of the entity filter. For example, ProductID
                    // 12 for guests gives " AND SdTransactions.ProductID = 12 AND
                    // SdTransactions.AccountID IS NULL ", and one aggregate query runs per
                    // product.
                    vWhereStrAll = " AND SdTransactions.ProductID = " + vNameIDItem.mID;
                    vWhereStrAll = vWhereStrAll + pWhereStr;
                    getInvoiceDateTaxAmount(mStartDate, mEndDate, vWhereStrAll, pJoinStr, pIsCancelled,
                                                    out vQuantity, out vChargesExclAmount, out vChargesTax, out vChargesIncAmount);

                    mExcelView.setCellValue(mRow, (this.mCol++), vNameIDItem.mName);
                    mExcelView.setCellValue(mRow, (this.mCol++), vQuantity);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmount);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesTax);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmount);

                    // Section totals are plain sums of the item rows; for example, excluding-tax
                    // figures of 100 and 50 give a total of 150.
                    vChargesExclAmountTotal = vChargesExclAmountTotal + vChargesExclAmount;
                    vChargesTaxTotal = vChargesTaxTotal + vChargesTax;
                    vChargesIncAmountTotal = vChargesIncAmountTotal + vChargesIncAmount;
                    vQuantityTotal = vQuantityTotal + vQuantity;
                }
                this.mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, (this.mCol++), "Totals");
                mExcelView.setCellValue(mRow, (this.mCol++), vQuantityTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmountTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesTaxTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                // mRow++ moves below the Totals row, and the next line adds one blank row before
                // the next section.
                mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmountTotal);

                this.mRow = this.mRow + 1;
            }

            if (vLevyIDsArray != null)
            {
                // Reset because the Charges section left its sums in these variables.
                vQuantityTotal = 0;
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                //reset
                vQuantity = 0;
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                // Heading goes straight into column 1; mCol stays 1 for the item rows below.
                mExcelView.setCellValue(mRow++, 1, "Levies");

                foreach (myNameIDItem vNameIDItem in vLevyIDsArray)
                {
                    this.mCol = 1;
                    // Same per-item query as for products, filtered on LevyID instead.
                    vWhereStrAll = " AND SdTransactions.LevyID = " + vNameIDItem.mID;
                    vWhereStrAll = vWhereStrAll + pWhereStr;
                    getInvoiceDateTaxAmount(mStartDate, mEndDate, vWhereStrAll, pJoinStr, pIsCancelled,
                                                    out vQuantity, out vChargesExclAmount, out vChargesTax, out vChargesIncAmount);

                    mExcelView.setCellValue(mRow, (this.mCol++), vNameIDItem.mName);
                    mExcelView.setCellValue(mRow, (this.mCol++), vQuantity);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmount);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesTax);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmount);

                    vChargesExclAmountTotal = vChargesExclAmountTotal + vChargesExclAmount;
                    vChargesTaxTotal = vChargesTaxTotal + vChargesTax;
                    vChargesIncAmountTotal = vChargesIncAmountTotal + vChargesIncAmount;
                    vQuantityTotal = vQuantityTotal + vQuantity;
                }
                this.mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, (this.mCol++), "Totals");
                mExcelView.setCellValue(mRow, (this.mCol++), vQuantityTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmountTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesTaxTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmountTotal);

                // Leaves a blank row after the Levies totals.
                this.mRow = this.mRow + 1;
            }

            if (vExpenseTypeIDsArray != null)
            {
                // Clears the Levies sums so the Expenses totals count only expense types.
                vQuantityTotal = 0;
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                //reset
                vQuantity = 0;
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow++, 1, @"Expenses");

                foreach (myNameIDItem vNameIDItem in vExpenseTypeIDsArray)
                {
                    this.mCol = 1;
                    // Filters the transactions for this expense type, then appends the entity
                    // filter.
                    vWhereStrAll = @" AND SdTransactions.ExpenseTypeID = " + vNameIDItem.mID;
                    vWhereStrAll = vWhereStrAll + pWhereStr;
                    getInvoiceDateTaxAmount(mStartDate, mEndDate, vWhereStrAll, pJoinStr, pIsCancelled,
                                                    out vQuantity, out vChargesExclAmount, out vChargesTax, out vChargesIncAmount);

                    mExcelView.setCellValue(mRow, (this.mCol++), vNameIDItem.mName);
                    mExcelView.setCellValue(mRow, (this.mCol++), vQuantity);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmount);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesTax);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmount);

                    vChargesExclAmountTotal = vChargesExclAmountTotal + vChargesExclAmount;
                    vChargesTaxTotal = vChargesTaxTotal + vChargesTax;
                    vChargesIncAmountTotal = vChargesIncAmountTotal + vChargesIncAmount;
                    vQuantityTotal = vQuantityTotal + vQuantity;
                }
                this.mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, (this.mCol++), @"Totals");
                mExcelView.setCellValue(mRow, (this.mCol++), vQuantityTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmountTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesTaxTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmountTotal);

                // Leaves a blank row after the Expenses totals.
                this.mRow = this.mRow + 1;
            }

            if (vPaymentTypeIDsArray != null)
            {
                // Clears the Expenses sums so the Payments totals count only payment types.
                vQuantityTotal = 0;
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                //reset
                vQuantity = 0;
                vChargesIncAmountTotal = vChargesTaxTotal = vChargesExclAmountTotal = 0;

                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow++, 1, @"Payments");

                foreach (myNameIDItem vNameIDItem in vPaymentTypeIDsArray)
                {
                    this.mCol = 1;
                    // Filters the transactions for this payment type, then appends the entity
                    // filter.
                    vWhereStrAll = @" AND SdTransactions.PaymentTypeID = " + vNameIDItem.mID;
                    vWhereStrAll = vWhereStrAll + pWhereStr;
                    getInvoiceDateTaxAmount(mStartDate, mEndDate, vWhereStrAll, pJoinStr, pIsCancelled,
                                                    out vQuantity, out vChargesExclAmount, out vChargesTax, out vChargesIncAmount);

                    mExcelView.setCellValue(mRow, (this.mCol++), vNameIDItem.mName);
                    mExcelView.setCellValue(mRow, (this.mCol++), vQuantity);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmount);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, (this.mCol++), vChargesTax);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmount);

                    vChargesExclAmountTotal = vChargesExclAmountTotal + vChargesExclAmount;
                    vChargesTaxTotal = vChargesTaxTotal + vChargesTax;
                    vChargesIncAmountTotal = vChargesIncAmountTotal + vChargesIncAmount;
                    vQuantityTotal = vQuantityTotal + vQuantity;
                }
                this.mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, (this.mCol++), @"Totals");
                mExcelView.setCellValue(mRow, (this.mCol++), vQuantityTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesExclAmountTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, (this.mCol++), vChargesTaxTotal);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow++, (this.mCol++), vChargesIncAmountTotal);

                // After the last section mRow sits one blank row below the Payments totals.
                this.mRow = this.mRow + 1;
            }
        }

        /// <summary>
        /// Sums the matching transactions: amountInc is SUM(Amount), tax is SUM(Tax1), amountExcl
        /// is their difference, and quantity is SUM(Quantity). A transaction counts only through
        /// SxInvoiceTransaction to an invoice whose IsCancelled matches pIsCancelled, because that
        /// WHERE test rejects the NULL rows the left joins produce.
        /// </summary>
        private void getInvoiceDateTaxAmount(DateTime pStartDate, DateTime pEndDate, String pWhereStr, String pJoinStr, bool pIsCancelled, out int quantity, out decimal amountExcl, out decimal tax, out decimal amountInc)
        {
            string vSelectStr;
            string vWhereStr = "";

            // Uses the same date-column choice as getDistinctProdExpPayIDs, so the item lists and
            // their sums cover the same invoices.
            if (mEffective == (int)ByDate.EffectiveDate)
            {
                vWhereStr = @" AND SdInvoices.IssueDate  >=@StartDate AND SdInvoices.IssueDate  <=@EndDate ";
            }
            else
            {
                vWhereStr = @" AND SdInvoices.DateCreated  >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            }
            // Moves the end to 23:59:59 of its date. An end that is already there stays the same:
            // 31 Jan 23:59:59 becomes 31 Jan 00:00, then 1 Feb 00:00, then 31 Jan 23:59:59.
            pEndDate = pEndDate.Date;
            pEndDate = pEndDate.AddDays(1);
            pEndDate = pEndDate.AddSeconds(-1);

            // Outputs start at zero so a case with nothing matched reports zeros. An aggregate
            // query without GROUP BY still returns one row, with NULL sums, when nothing matches.
            amountExcl = tax = amountInc = decimal.Zero;
            quantity = 0;

            vSelectStr = @"SELECT SUM(SdTransactions.Amount),SUM(SdTransactions.Tax1),SUM(SdTransactions.Quantity) "
                                    + @" FROM SdTransactions (NOLOCK) "
                                    + @" LEFT OUTER JOIN  SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID"
                                    + @" LEFT OUTER JOIN  SdInvoices (NOLOCK) ON SdInvoices.InvoiceID = SxInvoiceTransaction.InvoiceID" + pJoinStr
                                    + @" WHERE SdInvoices.IsCancelled =  " + DatabaseHandlers.DatabaseHandler.SQLBoolean(pIsCancelled)
                                    + vWhereStr
                                    + pWhereStr;
            try
            {
                List<DBParam> vDBParamList = new List<DBParam>();
                DBParam vDBParam = new DBParam();

                vDBParam.Name = "@StartDate";
                vDBParam.DBType = DbType.DateTime;
                // The start is cut to midnight, so the whole first day is included.
                vDBParam.Value = pStartDate.Date;
                vDBParamList.Add(vDBParam);

                vDBParam = new DBParam();
                vDBParam.Name = "@EndDate";
                vDBParam.DBType = DbType.DateTime;
                vDBParam.Value = pEndDate;
                vDBParamList.Add(vDBParam);

                DataTable vDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSelectStr, vDBParamList));
                // At most one row arrives; the loop just reads it when it is there.
                foreach (DataRow vRow in vDataTable.Rows)
                {
                    amountInc = SBase.Utils.SQLObjectGetDecimal(vRow[0]);
                    tax = SBase.Utils.SQLObjectGetDecimal(vRow[1]);
                    // Amount is treated as including tax: an Amount of 115 with Tax1 of 15 gives
                    // amountExcl 100.
                    amountExcl = amountInc - tax;
                    // When SQLObjectGetId reports -1 the quantity is 0; otherwise the sum is
                    // converted to int.
                    quantity = (SBase.Utils.SQLObjectGetId(vRow[2]) == -1) ? 0 : Convert.ToInt32(vRow[2]);
                }
            }
            catch (Exception vEx)
            {
                // Rethrows as a plain Exception with the same message and keeps the original as
                // InnerException.
                throw new Exception(vEx.Message, vEx);
            }
        }
        /// <summary>
        /// Fills the four arrays with the distinct IDs and names found under the given filters; an
        /// array stays null when its category has no matches. The lookup order here does not
        /// matter, because InvoiceDepartmentalTax fixes the section order.
        /// </summary>
        private void getAllDistinctArrays(DateTime pStartDate, DateTime pEndDate, String pWhereStr, String pJoinStr, bool pIsCancelled, out myNameIDItem[] productsArray, out myNameIDItem[] leviesArray, out myNameIDItem[] expensesArray, out myNameIDItem[] paymentsArray)
        {
            string vSelectStr = "";
            string vFieldName = "";
            string vOrderStr = "";
            myNameIDItem[] vNameIDItem = null;

            // All four outputs start as null.
            leviesArray = expensesArray = paymentsArray = productsArray = vNameIDItem;

            //products id
            vSelectStr = @"(SELECT (SdlProducts.Name + ' - ' + SdlProducts.Description) FROM SdlProducts (NOLOCK) WHERE SdlProducts.ProductID = SdTransactions.ProductID) AS Product";
            // Each call passes a correlated subquery that looks up the display name for the row's
            // ID. For products, the name is Name and Description joined by " - ".
            vFieldName = @"ProductID";
            vOrderStr = "";
            productsArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldName, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);

            //expense ids
            vSelectStr = @"(SELECT SdlExpenseTypes.Name FROM SdlExpenseTypes (NOLOCK) WHERE SdlExpenseTypes.ExpenseTypeID = SdTransactions.ExpenseTypeID) AS Expense";
            vFieldName = @"ExpenseTypeID";
            vOrderStr = "";
            // Expense type names come from SdlExpenseTypes, looked up by ExpenseTypeID.
            expensesArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldName, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);

            //payment ids
            vSelectStr = @"(SELECT SdlPaymentTypes.Name FROM SdlPaymentTypes (NOLOCK) WHERE SdlPaymentTypes.PaymentTypeID = SdTransactions.PaymentTypeID) AS Payment";
            vFieldName = @"PaymentTypeID";
            vOrderStr = "";
            paymentsArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldName, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);

            //Levy ids
            vSelectStr = @"(SELECT SdlLevies.Name FROM SdlLevies (NOLOCK) WHERE SdlLevies.LevyID = SdTransactions.LevyID) AS Levy";
            vFieldName = @"LevyID";
            vOrderStr = "";
            // Levies are fetched last here, although they are written second in the report.
            leviesArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldName, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);
        }

        /// <summary>
        /// Runs two queries: a COUNT(DISTINCT) sizes the array, then a SELECT DISTINCT of ID and
        /// name fills it, and null is returned when the count is zero. pFieldName and pSelectStr
        /// are spliced into the SQL text; getAllDistinctArrays passes fixed column names and
        /// subqueries.
        /// </summary>
        private myNameIDItem[] getDistinctProdExpPayIDs(string pSelectStr, String pJoinStr, String pFieldName, DateTime pStartDate, DateTime pEndDate, bool pIsCancelled, string pWhereStr, string pOrderStr)
        {
            int vIndex = 0; //next item count
            int vCount = 0; //count of items
            myNameIDItem[] vNameIDItem = null;
            string vSelectStr = "";
            string vDateFilter = "";

            // pEndDate is used as passed, without the end-of-day step that getInvoiceDateTaxAmount
            // applies.
            if (mEffective == (int)ByDate.EffectiveDate)
            {
                vDateFilter = @" AND SdInvoices.IssueDate  >=@StartDate AND SdInvoices.IssueDate  <=@EndDate ";
            }
            else
            {
                vDateFilter = @" AND SdInvoices.DateCreated  >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            }

            // The INNER JOINs keep only transactions that belong to an invoice. The IS NOT NULL
            // test means, for example, that payment rows without a ProductID never create a
            // product item.
            vSelectStr = @"SELECT COUNT (DISTINCT SdTransactions." + pFieldName + " ) "
                                    + @" FROM SdTransactions (NOLOCK) "
                                    + @" INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID"
                                    + @" INNER JOIN SdInvoices           (NOLOCK) ON SdInvoices.InvoiceID               = SxInvoiceTransaction.InvoiceID" + pJoinStr
                                    + @" WHERE SdInvoices.IsCancelled =  " + DatabaseHandlers.DatabaseHandler.SQLBoolean(pIsCancelled)
                                    + @" AND SdTransactions." + pFieldName + " IS NOT NULL "
                                    + vDateFilter
                                    + pWhereStr;
            try
            {
                List<DBParam> vDBParamList = new List<DBParam>();
                DBParam vDBParam = new DBParam();

                vDBParam.Name = "@StartDate";
                vDBParam.DBType = DbType.DateTime;
                vDBParam.Value = pStartDate.Date;
                vDBParamList.Add(vDBParam);

                vDBParam = new DBParam();
                vDBParam.Name = "@EndDate";
                vDBParam.DBType = DbType.DateTime;
                vDBParam.Value = pEndDate;
                vDBParamList.Add(vDBParam);

                DataTable vDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSelectStr, vDBParamList));

                // COUNT returns a single int row. The type check guards the conversion; any other
                // type leaves vCount at 0, so null is returned.
                if (vDataTable.Rows[0].ItemArray[0].GetType() == typeof(int))
                {
                    vCount = Convert.ToInt32(vDataTable.Rows[0].ItemArray[0]);
                }
            }
            catch (Exception vEx)
            {
                throw new Exception(vEx.Message, vEx);
            }

            // The second query runs only when something exists, so an empty category costs one
            // query and yields null.
            if (vCount > 0)
            {
                // The name subquery depends only on the ID, so DISTINCT over both gives one row
                // per ID, matching vCount. pOrderStr is empty in every call, so item order is
                // whatever the database returns.
                vSelectStr = @"SELECT DISTINCT SdTransactions." + pFieldName + " ,"
                                        + pSelectStr
                                        + @" FROM SdTransactions (NOLOCK) "
                                        + @" INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID"
                                        + @" INNER JOIN SdInvoices           (NOLOCK) ON SdInvoices.InvoiceID               = SxInvoiceTransaction.InvoiceID" + pJoinStr
                                        + @" WHERE SdInvoices.IsCancelled =  " + DatabaseHandlers.DatabaseHandler.SQLBoolean(pIsCancelled)
                                        + @" AND SdTransactions." + pFieldName + " IS NOT NULL "
                                        + vDateFilter
                                        + pWhereStr
                                        + pOrderStr;
                try
                {
                    List<DBParam> vDBParamList = new List<DBParam>();
                    DBParam vDBParam = new DBParam();

                    vDBParam.Name = "@StartDate";
                    vDBParam.DBType = DbType.DateTime;
                    vDBParam.Value = pStartDate.Date;
                    vDBParamList.Add(vDBParam);

                    vDBParam = new DBParam();
                    vDBParam.Name = "@EndDate";
                    vDBParam.DBType = DbType.DateTime;
                    vDBParam.Value = pEndDate;
                    vDBParamList.Add(vDBParam);

                    DataTable vDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSelectStr, vDBParamList));
                    // The array is sized from the count query, with one slot per distinct ID.
                    vNameIDItem = new myNameIDItem[vCount];
                    foreach (DataRow vRow in vDataTable.Rows)
                    {
                        // Writes through the index into the struct element. A value that
                        // SQLObjectGetId reports as -1 is stored as 0.
                        vNameIDItem[vIndex].mID = (SBase.Utils.SQLObjectGetId(vRow[0]) == -1) ? 0 : Convert.ToInt32(vRow[0]);
                        // The name is trimmed before it becomes the first-column label.
                        vNameIDItem[vIndex].mName = SBase.Utils.SQLObjectGetString(vRow[1]).Trim();
                        vIndex++;
                    }
                }
                catch (Exception vEx)
                {
                    throw new Exception(vEx.Message, vEx);
                }
            }
            // Returns null when vCount is 0; otherwise returns the filled array.
            return vNameIDItem;
        }
    }
}
