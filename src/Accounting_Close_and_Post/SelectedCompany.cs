/*
 * Builds an Excel-based report of one accounting export and wraps it in a report viewer. Entries
 * come from GarletorAccountingExports, can be limited to a single account, and are laid out
 * section by section: invoiced sales, deposit and other payments, refunds, gratuity, commission,
 * expense allocations, credit notes and supplier invoices. One row/column cursor is shared by
 * every section and helper, and mayShow reads the selected account, so the public method must set
 * that account before it fetches any data. Each section adds its total to a running figure that
 * produces the grand total and closing balance, and supplier invoices are reported separately from
 * that figure. getPayments can also group payments into Debtor entries through addDebtor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarletorUtils;
using GarletorUtils.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TorteBex.Accounting_Close_and_Post
{

    /// <summary>
    /// Keeps the worksheet and its cursor in fields, so one instance should build one report at a
    /// time; a second call resets the cursor and replaces the sheet.
    /// </summary>
    public class SelectedCompany
    {

        #region Variable Declarations

        /// <summary>
        /// Layout modes. Selected and Summary are the only values SelectedCompanyReport assigns;
        /// the Detailed checks still affect how lbSummarise is worked out.
        /// </summary>
        private enum reportType
        {
            Detailed,
            Summary,
            Selected
        }
        /// <summary>
        /// Grouping rule addDebtor uses: All folds non-account entries into shared buckets, and
        /// Guests keeps one entry per reservation and skips account holders.
        /// </summary>
        private enum debtorType
        {
            All,
            Guests
        }

        /// <summary>
        /// Account filter read by mayShow. A value of zero or less means every account is shown.
        /// SelectedCompanyReport sets it from pAccount before the first data fetch.
        /// </summary>
        private int mSelectedAccountID = -1;
        /// <summary>
        /// Worksheet being built. A new one is created on each report call.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// Column cursor, 1-based. Sections advance it cell by cell, and the total rows step it
        /// back one so the "Total" label sits left of the amount column.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Row cursor, 1-based. It only moves forward, so each section starts below where the
        /// previous one ended.
        /// </summary>
        private int mRow;

        #endregion Variable Declarations

        /// <summary>
        /// Returns the viewer for one export. pOpenBal is added to the net of all sections except
        /// supplier invoices to give the closing balance. pAccount limits rows to one account, or
        /// all accounts when it is zero or less. If pSummarise is true, each invoice becomes one
        /// summed row. pCloseDate splits deposit payments from other payments and is also passed to
        /// the viewer as its date range.
        /// </summary>
        public Report SelectedCompanyReport(int pExportId, bool pSummarise, DateTime pCloseDate, decimal pOpenBal, int pAccount)
        {
            // Starts as Selected. It changes to Summary only when no account is chosen.
            reportType lReportType = reportType.Selected;

            string lReportTitle = "Accounting Exports Report";

            List<string> lNotes = new List<string> { };
            lNotes.Add("This report shows all the data that was exported to your accounting system for the selected period that was closed off");

            // The period ends at this export's close date. For a later export it starts one second
            // after the previous export's close, so a previous close at 31/01 23:59:59 makes the
            // period begin on 01/02 at 00:00:00.
            DateTime pToDate = GarletorAccountingExports.GetClosedAccountingDate(pExportId);
            DateTime pFromDate = pToDate;
            // The first export has no earlier close, so the from date stays equal to the to date
            // and the header reads "Up until".
            if (pExportId > 1)
            {
                pFromDate = GarletorAccountingExports.GetClosedAccountingDate(pExportId - 1);
            }

            List<string> pHeaders = new List<string>();
            pHeaders.Add("Period Closed Off : " + (pExportId == 1 ? "Up until " + pToDate.ToString() : pFromDate.AddSeconds(1).ToString() + " to " + pToDate.ToString()));
            // Evaluated while the type is still Selected, before the account check below can
            // switch it to Summary.
            pHeaders.Add(lReportType == reportType.Summary ? "Display As Posted" : "Display Detailed Transactions");

            // A fresh workbook and cursor at cell (1,1) for every call.
            excelView = new ClosedXML(lReportTitle);
            mCol = 1;
            mRow = 1;

            int pExportID = pExportId;
            decimal pOpeningBalance = pOpenBal;
            // Passed with the export ID to each data call. It stays 1 when a specific account is
            // selected and becomes the export ID when all accounts are shown.
            int pUpToExport = 1;
            if (lReportType == reportType.Selected)
            {

                mSelectedAccountID = pAccount;
                // With no account chosen the report switches to Summary. That drops the Effective
                // Date column from the invoice section and uses invoice-level dates.
                if (mSelectedAccountID <= 0)
                {
                    pUpToExport = pExportID;
                    lReportType = reportType.Summary;
                }
            }
            else
            {
                pUpToExport = pExportID;
            }

            excelView.setRowFontBold(mRow);
            excelView.setCellValue(mRow, mCol, "Export ID : " + pExportID.ToString());
            mRow++;
            mRow++;

            // Reused as each section's subtotal. Each subtotal is then copied into or added to
            // pInvoicesTotal.
            decimal lGrandTotal = 0;

            // Any failure while building or converting the sheet is rethrown as one exception,
            // with the original kept as the inner exception.
            try
            {

                /* "Part 1" - Invoices */
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Invoiced Sales");
                excelView.setRowFontBold(mRow);

                // Each invoice column's width, font size, number format and alignment is set
                // together with its heading. Later sections reuse these column settings and only
                // set date formats.
                excelView.setColWidth(mCol, 10);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, lReportType == reportType.Summary ? "Issue Date" : "Created Date");

                // Summary has 11 invoice columns and other modes have 12. Row writers below skip
                // or fill the Effective Date cell to stay in step with this choice.
                if (lReportType != reportType.Summary)
                {
                    excelView.setColWidth(mCol, 10);
                    excelView.setColFontSize(mCol, 8);
                    excelView.setColFormat(mCol, "dd/MM/yyyy");
                    excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                    excelView.setCellValue(mRow, mCol++, "Effective Date");
                }
                excelView.setColWidth(mCol, 10);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");

                excelView.setColWidth(mCol, 11);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Folio Nr");

                excelView.setColWidth(mCol, 24);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "Debtor");

                excelView.setColWidth(mCol, 20);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "GL Code");

                excelView.setColWidth(mCol, 26);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "GL Description");

                excelView.setColWidth(mCol, 26);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "Comments");

                excelView.setColWidth(mCol, 11);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Quantity");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "0.00");
                excelView.setColAlignment(mCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Tax");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, excelView.getCurrencyFormat());
                excelView.setColAlignment(mCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Amount (Excl)");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, excelView.getCurrencyFormat());
                excelView.setColAlignment(mCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol, "Amount (Incl)");

                string pFailReason = "";
                List<JObject> pObjList = new List<JObject>();
                // Fills pObjList with invoices. The third argument asks for line detail unless the
                // layout is Summary. The fail reason is not read after the call.
                GarletorAccountingExports.TaxInvoices(false, ref pObjList, !(lReportType == reportType.Summary), pUpToExport, pExportID,
                    out pFailReason, mSelectedAccountID);

                // Summary rows are used only when requested and the mode is not Detailed. Since
                // the mode here is Selected or Summary, this equals pSummarise.
                bool lbSummarise = lReportType != reportType.Detailed && pSummarise;
                foreach (JObject jObj in pObjList)
                {
                    // Entries flagged PostSupplierPayment, or belonging to another account when
                    // one is selected, produce no rows and add nothing to totals.
                    if (mayShow(jObj))
                    {
                        int pReservationID = Convert.ToInt32(jObj["ResID"]);
                        foreach (JToken lines in jObj["Lines"])
                        {
                            // Every line starts a new row at column 1.
                            mCol = 1;
                            mRow++;

                            // In summarised mode the first pass writes one row for the whole
                            // invoice using totals of all its lines, then breaks out, so the
                            // remaining lines are never written individually.
                            if (lbSummarise)
                            {
                                decimal pTax;
                                decimal pExcl;
                                decimal pTotal;
                                // Sums Tax, Exclusive and Total over every line of this invoice,
                                // e.g. lines of 10+90=100 and 5+45=50 give 15, 135 and 150.
                                getOneLine(jObj["Lines"], out pTax, out pExcl, out pTotal);

                                // A line without a Created date uses the invoice's DueDate. In
                                // non-Summary layouts the Effective Date cell is left empty by
                                // skipping a column.
                                if (lines["Created"] == null)
                                {
                                    excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj["DueDate"]).ToString("dd/MM/yyyy"));
                                    if (lReportType != reportType.Summary)
                                    {
                                        mCol++;
                                    }
                                }
                                else
                                {
                                    excelView.setCellValue(mRow, mCol++, lReportType == reportType.Summary ? Convert.ToDateTime(jObj["DueDate"]).ToString("dd/MM/yyyy") : Convert.ToDateTime(lines["Created"]).ToString("dd/MM/yyyy"));
                                    if (lReportType != reportType.Summary)
                                    {
                                        excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(lines["Effective"]).ToString("dd/MM/yyyy"));
                                    }
                                }
                                // The number cells are marked as text before the invoice and folio
                                // numbers are written.
                                excelView.setCellFormatText(mRow, mCol);
                                excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj["InvoiceID"]));
                                excelView.setCellFormatText(mRow, mCol);
                                excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");

                                // Text fields are written inside double quotes. A blank debtor
                                // becomes "Casual Sale".
                                excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj["Debtor"].ToString()) + "\"");
                                // Summary rows leave GL code, description, comments and quantity
                                // empty, because the row spans several lines.
                                excelView.setCellValue(mRow, mCol++, "");
                                excelView.setCellValue(mRow, mCol++, "");
                                excelView.setCellValue(mRow, mCol++, "");
                                excelView.setCellValue(mRow, mCol++, "");

                                excelView.setCellValue(mRow, mCol++, pTax);
                                excelView.setCellValue(mRow, mCol++, pExcl);
                                excelView.setCellValue(mRow, mCol, pTotal);

                                // Only the summed invoice total counts here. The break stops
                                // further lines from adding to the total a second time.
                                lGrandTotal += pTotal;
                                break;
                            }

                            // Per-line row. It follows the same date rules as the summarised
                            // branch.
                            if (lines["Created"] == null)
                            {
                                excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj["DueDate"]).ToString("dd/MM/yyyy"));
                                if (lReportType != reportType.Summary)
                                {
                                    mCol++;
                                }
                            }
                            else
                            {
                                excelView.setCellValue(mRow, mCol++, lReportType == reportType.Summary ? Convert.ToDateTime(jObj["DueDate"]).ToString("dd/MM/yyyy") : Convert.ToDateTime(lines["Created"]).ToString("dd/MM/yyyy"));
                                if (lReportType != reportType.Summary)
                                {
                                    excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(lines["Effective"]).ToString("dd/MM/yyyy"));
                                }
                            }
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj["InvoiceID"]));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");

                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj["Debtor"].ToString()) + "\"");
                            // The first export shows no GL code.
                            excelView.setCellValue(mRow, mCol++, pExportID == 1 ? "" : "\"" + lines["Code"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + lines["Description"]?.ToString() + "\"");
                            // Summary shows the invoice Reference in Comments. Other layouts show
                            // the line's comments, which stay blank for the first export.
                            excelView.setCellValue(mRow, mCol++, lReportType == reportType.Summary ? "\"" + jObj["Reference"]?.ToString() + "\"" : (pExportID == 1 ? "" : "\"" + lines["Comments"]?.ToString() + "\""));

                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(lines["Quantity"]));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(lines["Tax"]));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(lines["Exclusive"]));
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(lines["Total"]));

                            // Adds each line's inclusive amount to the invoice subtotal.
                            lGrandTotal += Convert.ToDecimal(lines["Total"]);
                        }
                    }
                }

                // Starts the running net figure used for the grand total and the closing balance.
                decimal pInvoicesTotal = lGrandTotal;
                mRow++;
                // After the last cell mCol points at the Amount (Incl) column. Stepping back one
                // puts "Total" to its left and the subtotal under the amounts, e.g. columns 11 and
                // 12 in a 12-column layout.
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, lGrandTotal);

                /* Part 2 - Payments */
                mRow++;
                // Three row steps leave two blank rows between sections.
                mRow++;
                mRow++;

                pFailReason = "";
                pObjList = new List<JObject>();
                // Payments, refunds, gratuity and commission all come from this one list, and the
                // sections below filter it in turn.
                GarletorAccountingExports.Payments(false, ref pObjList, pUpToExport, pExportID,
                        out pFailReason, mSelectedAccountID);

                // Deposit pass: lists entries with a reservation and an effective date after
                // pCloseDate, and adds their negated totals to pInvoicesTotal.
                getPayments(true, ref mRow, ref mCol, excelView, pObjList, ref pInvoicesTotal, pCloseDate);

                mRow++;
                mRow++;
                mRow++;

                // Other pass over the same list. It lists every shown payment the deposit pass
                // rejected, so each payment before the stop point appears in exactly one of the
                // two sections.
                getPayments(false, ref mRow, ref mCol, excelView, pObjList, ref pInvoicesTotal, pCloseDate);
                /* Part 3 - Refunds */
                mRow++;
                mRow++;
                mRow++;

                mCol = 1;
                excelView.setRowFontBold(mRow);
                // Refund, gratuity and commission sections set only date formats and headings.
                // Widths and other styles remain from the invoice columns.
                excelView.setCellValue(mRow++, mCol, "Refunds");
                excelView.setRowFontBold(mRow);

                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl)");

                int pExpenseTypeID = -1;
                lGrandTotal = 0;
                foreach (JObject jObj2 in pObjList)
                {
                    if (mayShow(jObj2))
                    {
                        pExpenseTypeID = Convert.ToInt32(jObj2["ExpenseTypeID"]);
                        // Refunds are entries with no payment type whose expense type IsRefund
                        // accepts.
                        if (Convert.ToInt32(jObj2["PaymentTypeID"]) <= 0 && GarletorCache.IsRefund(pExpenseTypeID))
                        {
                            mRow++;
                            mCol = 1;

                            int pReservationID = Convert.ToInt32(jObj2["ResID"]);
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj2["DateCreated"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj2["DateEffective"]).ToString("dd/MM/yyyy"));
                            excelView.setCellFormatText(mRow, mCol);
                            // Refund rows have no invoice number, tax or exclusive amount.
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj2["Debtor"].ToString()) + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["GLCode"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["GLDesc"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["Reference"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj2["Qty"]));
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            // Amounts are negated, so a stored Total of 50 appears and counts as
                            // -50.
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(jObj2["Total"]) * (-1));

                            lGrandTotal += Convert.ToDecimal(jObj2["Total"]) * (-1);
                        }
                    }
                }
                // Refunds add their net amount to the running total.
                pInvoicesTotal += lGrandTotal;

                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, lGrandTotal);

                /* Part 4 - Gratuity Paid */
                mRow++;
                mRow++;
                mRow++;
                lGrandTotal = 0;
                // This section's heading is written only when the first matching entry appears.
                // With no matches no heading is written, but the Total row below still is.
                bool pHeaderDone = false;
                foreach (JObject jObj2 in pObjList)
                {
                    if (mayShow(jObj2))
                    {
                        pExpenseTypeID = Convert.ToInt32(jObj2["ExpenseTypeID"]);
                        // Gratuity entries have no payment type and one of the fixed expense type
                        // IDs 17, 18 or 19.
                        if (Convert.ToInt32(jObj2["PaymentTypeID"]) <= 0 && (pExpenseTypeID == 18 ||
                                pExpenseTypeID == 19 || pExpenseTypeID == 17))
                        {

                            if (!pHeaderDone)
                            {
                                pHeaderDone = true;
                                mCol = 1;
                                excelView.setRowFontBold(mRow);
                                excelView.setCellValue(mRow++, mCol, "Gratuity Paid");
                                excelView.setRowFontBold(mRow);

                                excelView.setColFormat(mCol, "dd/MM/yyyy");
                                excelView.setCellValue(mRow, mCol++, "Created Date");
                                excelView.setColFormat(mCol, "dd/MM/yyyy");
                                excelView.setCellValue(mRow, mCol++, "Effective Date");
                                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                                excelView.setCellValue(mRow, mCol++, "Debtor");
                                excelView.setCellValue(mRow, mCol++, "GL Code");
                                excelView.setCellValue(mRow, mCol++, "GL Description");
                                excelView.setCellValue(mRow, mCol++, "Comments");
                                excelView.setCellValue(mRow, mCol++, "Quantity");
                                excelView.setCellValue(mRow, mCol++, "Tax");
                                excelView.setCellValue(mRow, mCol++, "Amount (Excl)");
                                excelView.setCellValue(mRow, mCol, "Amount (Incl)");
                            }

                            // Each gratuity row uses the same layout and negation as refunds.
                            mRow++;
                            mCol = 1;

                            int pReservationID = Convert.ToInt32(jObj2["ResID"]);
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj2["DateCreated"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj2["DateEffective"]).ToString("dd/MM/yyyy"));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj2["Debtor"].ToString()) + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["GLCode"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["GLDesc"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["Reference"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj2["Qty"]));
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(jObj2["Total"]) * (-1));

                            lGrandTotal += Convert.ToDecimal(jObj2["Total"]) * (-1);
                        }
                    }
                }
                // Gratuity adds its net amount to the running total.
                pInvoicesTotal += lGrandTotal;

                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, lGrandTotal);

                /* Part 5 - Commission Paid */
                mRow++;
                mRow++;
                mRow++;
                mCol = 1;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Commission Paid");
                excelView.setRowFontBold(mRow);

                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl)");

                lGrandTotal = 0;
                foreach (JObject jObj2 in pObjList)
                {
                    if (mayShow(jObj2))
                    {
                        pExpenseTypeID = Convert.ToInt32(jObj2["ExpenseTypeID"]);
                        // Commission entries have no payment type and the Commission expense type.
                        if (Convert.ToInt32(jObj2["PaymentTypeID"]) <= 0 && pExpenseTypeID == (int)ExpenseTypes.Commission)
                        {
                            mRow++;
                            mCol = 1;

                            int pReservationID = Convert.ToInt32(jObj2["ResID"]);
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj2["DateCreated"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj2["DateEffective"]).ToString("dd/MM/yyyy"));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj2["Debtor"].ToString()) + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["GLCode"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["GLDesc"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + jObj2["Reference"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj2["Qty"]));
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(jObj2["Total"]) * (-1));

                            lGrandTotal += Convert.ToDecimal(jObj2["Total"]) * (-1);
                        }
                    }
                }
                // Commission adds its net amount to the running total.
                pInvoicesTotal += lGrandTotal;

                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, lGrandTotal);


                /* Part 6 - Expenses */
                mRow++;
                mRow++;
                mRow++;

                mCol = 1;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Allocated Expenses from previous closes");
                excelView.setRowFontBold(mRow);

                // This section has 7 columns, so its Total row falls under GL Description and
                // Amount (Incl) rather than the 12-column positions.
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol, "Amount (Incl)");


                pFailReason = "";
                pObjList = new List<JObject>();
                // Expense allocations replace the payments list. Later sections no longer see
                // payments.
                GarletorAccountingExports.ExpenseAllocations(false, ref pObjList, pUpToExport, pExportID,
                    out pFailReason, mSelectedAccountID);
                lGrandTotal = 0;
                foreach (JObject jObj in pObjList)
                {
                    if (mayShow(jObj))
                    {
                        int pReservationID = Convert.ToInt32(jObj["ResID"]);
                        mRow++;
                        mCol = 1;
                        excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj["Date"]).ToString("dd/MM/yyyy"));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj["InvoiceID"]));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");
                        excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj["Debtor"].ToString()) + "\"");
                        // The first export leaves the GL code and description blank.
                        excelView.setCellValue(mRow, mCol++, pExportID == 1 ? "" : "\"" + jObj["GLCode"]?.ToString() + "\"");
                        excelView.setCellValue(mRow, mCol++, pExportID == 1 ? "" : "\"" + jObj["GLDesc"]?.ToString() + "\"");
                        // Allocations keep their stored sign, unlike payments, refunds and credit
                        // notes.
                        excelView.setCellValue(mRow, mCol, Convert.ToDecimal(jObj["Total"]));
                        lGrandTotal += Convert.ToDecimal(jObj["Total"]);
                    }
                }
                // Allocations add their net amount to the running total.
                pInvoicesTotal += lGrandTotal;

                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, lGrandTotal);

                /* Part 7 - Credit Notes */
                mRow++;
                // Six row steps leave five blank rows before Credit Notes.
                mRow++;
                mRow++;
                mRow++;
                mRow++;
                mRow++;

                mCol = 1;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Credit Notes");
                excelView.setRowFontBold(mRow);

                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl)");

                pFailReason = "";
                pObjList = new List<JObject>();
                List<JObject> pOneLineObjList = new List<JObject>();
                // Also returns a one-line list, which this report does not read. Line detail is
                // requested unless the layout is Summary.
                GarletorAccountingExports.CreditNotes(false, ref pObjList, ref pOneLineObjList, !(lReportType == reportType.Summary), pUpToExport,
                        pExportID, out pFailReason, mSelectedAccountID);
                lGrandTotal = 0;


                foreach (JObject jObj in pObjList)
                {
                    if (mayShow(jObj))
                    {
                        foreach (JToken lines in jObj["Lines"])
                        {
                            int pReservationID = Convert.ToInt32(jObj["ResID"]);
                            mCol = 1;
                            mRow++;
                            // In Summary the invoice-level Date is used and Effective Date is left
                            // blank. Otherwise each line's own dates are used.
                            excelView.setCellValue(mRow, mCol++, lReportType != reportType.Summary ? Convert.ToDateTime(lines["Created"]).ToString("dd/MM/yyyy") : Convert.ToDateTime(jObj["Date"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, lReportType != reportType.Summary ? Convert.ToDateTime(lines["Effective"]).ToString("dd/MM/yyyy") : "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(jObj["InvoiceID"]));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, pReservationID > 0 ? pReservationID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(jObj["Debtor"].ToString()) + "\"");
                            // Unlike invoices, credit notes show GL code and comments for the
                            // first export as well.
                            excelView.setCellValue(mRow, mCol++, "\"" + lines["Code"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + lines["Description"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + lines["Comments"]?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(lines["Quantity"]));
                            // Credit note tax, exclusive and total are negated, so they reduce the
                            // net figure.
                            excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(lines["Tax"]) * (-1));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(lines["Exclusive"]) * (-1));
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(lines["Total"]) * (-1));

                            lGrandTotal += Convert.ToDecimal(lines["Total"]) * (-1);
                        }
                    }
                }
                // Credit notes add their net amount to the running total.
                pInvoicesTotal += lGrandTotal;

                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, lGrandTotal);

                /* Part 8 - Supplier Invoices */
                mRow++;
                mRow++;
                mRow++;

                mCol = 1;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Supplier Invoices");
                excelView.setRowFontBold(mRow);

                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                // The third column heading is blank and stays empty on every row to keep the
                // layout aligned.
                excelView.setCellValue(mRow, mCol++, "Order Number");
                excelView.setCellValue(mRow, mCol++, "");
                excelView.setCellValue(mRow, mCol++, "Supplier Name");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl)");

                pFailReason = "";
                pObjList = new List<JObject>();
                GarletorAccountingExports.SupplierInvoices(false, ref pObjList, pUpToExport, pExportID,
                    out pFailReason, mSelectedAccountID);
                lGrandTotal = 0;
                foreach (JObject jObj in pObjList)
                {
                    if (mayShow(jObj))
                    {
                        mRow++;
                        mCol = 1;
                        // Each supplier invoice is one row with its lines summed, e.g. lines
                        // totalling 40 and 60 show 100.
                        decimal pTotal = 0;
                        decimal pExcl = 0;
                        decimal pTax = 0;
                        foreach (JToken line in jObj["Lines"])
                        {
                            pTotal += Convert.ToDecimal(line["Total"]);
                            pExcl += Convert.ToDecimal(line["Exclusive"]);
                            pTax += Convert.ToDecimal(line["Tax"]);
                        }
                        excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(jObj["Date"]).ToString("dd/MM/yyyy"));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, "\"" + jObj["OrderNumber"]?.ToString() + "\"");
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "\"" + jObj["SupplierName"]?.ToString() + "\"");
                        // Supplier rows leave GL code, description, comments and quantity empty.
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, pTax);
                        excelView.setCellValue(mRow, mCol++, pExcl);
                        excelView.setCellValue(mRow, mCol, pTotal);

                        lGrandTotal += pTotal;
                    }
                }
                // Kept apart from pInvoicesTotal, so supplier invoices do not change the grand
                // total or the closing balance.
                decimal Grand_Total_Suppliers = lGrandTotal;

                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Total");
                // mCol is not advanced here, so the closing rows below reuse the same label and
                // amount columns.
                excelView.setCellValue(mRow, mCol + 1, lGrandTotal);

                /* End */
                mRow++;
                mRow++;
                mRow++;

                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Grand Total");
                // The net of all earlier sections except supplier invoices.
                excelView.setCellValue(mRow++, mCol + 1, pInvoicesTotal);

                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Closing Balance");
                // For example, an opening balance of 1000 and a net of -250 give a closing balance
                // of 750.
                excelView.setCellValue(mRow++, mCol + 1, pOpeningBalance + pInvoicesTotal);

                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Suppliers Total");
                // Shown for information only, outside the balance.
                excelView.setCellValue(mRow, mCol + 1, Grand_Total_Suppliers);

                // Turns the workbook, headers and notes into the returned viewer. The close date
                // is passed as both ends of its date range.
                ReportConverter.FromExcelReport excelConverter = new ReportConverter.FromExcelReport(excelView, lReportTitle, pHeaders, lNotes, pCloseDate, pCloseDate, false);
                return excelConverter.GetReportViewer();

            }
            catch (Exception v)
            {
                throw new Exception("Could not generate report", v);
            }
        }

        /// <summary>
        /// Filters rows for every section. Returns false for entries flagged PostSupplierPayment.
        /// Otherwise it returns true when no account is selected, or when the entry's AccID matches
        /// the selected one.
        /// </summary>
        private bool mayShow(JObject pObj)
        {
            // This check runs before the account filter, so flagged entries are hidden even when
            // all accounts are shown.
            if (pObj["PostSupplierPayment"] != null && Convert.ToBoolean(pObj["PostSupplierPayment"]))
            {
                return false;
            }

            // A missing AccID is treated as -1, so such an entry never matches a positive selected
            // account.
            int pAccID = -1;
            if (pObj["AccID"] != null)
            {
                pAccID = Convert.ToInt32(pObj["AccID"]);
            }

            if (mSelectedAccountID <= 0)
            {
                return true;
            }

            return mSelectedAccountID == pAccID;
        }

        /// <summary>
        /// Sums Tax, Exclusive and Total over the given lines. An empty line list gives zeros.
        /// </summary>
        private void getOneLine(JToken pLines, out decimal tax, out decimal excl, out decimal total)
        {
            tax = 0;
            excl = 0;
            total = 0;
            foreach (JToken token in pLines)
            {
                tax += Convert.ToDecimal(token["Tax"]);
                excl += Convert.ToDecimal(token["Exclusive"]);
                total += Convert.ToDecimal(token["Total"]);
            }
        }

        /// <summary>
        /// Returns the debtor name, or "Casual Sale" when it is null or empty.
        /// </summary>
        string getDebtor(string pDebtor)
        {
            return !string.IsNullOrEmpty(pDebtor) ? pDebtor : "Casual Sale";
        }

        /// <summary>
        /// Runs the full payment section with an empty debtor list and the All grouping.
        /// </summary>
        private void getPayments(bool pIsDeposit, ref int pRow, ref int pCol, ClosedXML pExcelView, List<JObject> pObjList, ref decimal pAccGrandTotal, DateTime pCloseDate)
        {
            List<Debtor> lDebtor = new List<Debtor>();
            getPayments(pIsDeposit, ref pRow, ref pCol, pExcelView, pObjList, ref pAccGrandTotal, ref lDebtor, debtorType.All, pCloseDate);
        }
        /// <summary>
        /// Writes one payment section and adds its total to pAccGrandTotal. The heading, rows and
        /// Total row are written only when pExcelView is not null; totals and debtor grouping run
        /// either way. pRow and pCol are passed by reference so the caller's cursor continues after
        /// this section.
        /// </summary>
        private void getPayments(bool pIsDeposit, ref int pRow, ref int pCol, ClosedXML pExcelView, List<JObject> pObjList, ref decimal pAccGrandTotal, ref List<Debtor> pDebtors, debtorType pDebtorType, DateTime pCloseDate)
        {

            if (pExcelView != null)
            {
                pCol = 1;
                pExcelView.setRowFontBold(pRow);
                pExcelView.setCellValue(pRow++, pCol, (pIsDeposit ? "Deposit" : "Other") + " Payments Received");
                pExcelView.setRowFontBold(pRow);

                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Created Date");
                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Effective Date");
                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Bank Date");

                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Invoice Date");
                pExcelView.setCellValue(pRow, pCol++, "Invoice Nr");
                pExcelView.setCellValue(pRow, pCol++, "Folio Nr");
                pExcelView.setCellValue(pRow, pCol++, "Debtor");
                pExcelView.setCellValue(pRow, pCol++, "GL Code");
                pExcelView.setCellValue(pRow, pCol++, "GL Description");
                pExcelView.setCellValue(pRow, pCol++, "Comments");
                pExcelView.setCellValue(pRow, pCol++, "Quantity");
                pExcelView.setCellValue(pRow, pCol++, "Tax");
                pExcelView.setCellValue(pRow, pCol++, "Amount (Excl)");
                pExcelView.setCellValue(pRow, pCol, "Amount (Incl)");
            }

            // Kept separate from pAccGrandTotal so this section can show its own Total row.
            decimal lDepositTotal = 0;

            foreach (JObject jObj2 in pObjList)
            {
                if (mayShow(jObj2))
                {
                    // The loop stops, rather than skips, at the first shown entry whose
                    // PaymentTypeID is zero or less. Later entries are not listed, even if they
                    // have a payment type.
                    if (Convert.ToInt32(jObj2["PaymentTypeID"]) <= 0)
                    {
                        break;
                    }
                    DateTime lDateEffective = Convert.ToDateTime(jObj2["DateEffective"]);
                    int pReservationID = Convert.ToInt32(jObj2["ResID"]);
                    // Deposit rows need a reservation and an effective date after the close date.
                    // The other pass rejects exactly that combination. For example, a reservation
                    // payment effective one day after the close is a deposit, and the same payment
                    // effective on the close date is an other payment.
                    if (pIsDeposit)
                    {
                        if (pReservationID <= 0) continue;
                        if (lDateEffective <= Convert.ToDateTime(pCloseDate)) continue;
                    }
                    else if (pReservationID > 0 && lDateEffective > Convert.ToDateTime(pCloseDate)) continue;

                    // An invoice ID of zero or less leaves the Invoice Nr cell empty.
                    int pInvoiceID = Convert.ToInt32(jObj2["InvoiceID"]);
                    if (pExcelView != null)
                    {
                        pRow = pRow + 1;
                        pCol = 1;
                        pExcelView.setCellValue(pRow, pCol++, Convert.ToDateTime(jObj2["DateCreated"]).ToString("dd/MM/yyyy"));
                        pExcelView.setCellValue(pRow, pCol++, Convert.ToDateTime(jObj2["DateEffective"]).ToString("dd/MM/yyyy"));
                        // Bank Date comes from the entry's Date field.
                        pExcelView.setCellValue(pRow, pCol++, Convert.ToDateTime(jObj2["Date"]).ToString("dd/MM/yyyy"));

                        // Invoice Date is written from the IssueDateString token as given, without
                        // date parsing.
                        pExcelView.setCellValue(pRow, pCol++, jObj2["IssueDateString"]);
                        pExcelView.setCellFormatText(pRow, pCol);
                        pExcelView.setCellValue(pRow, pCol++, pInvoiceID > 0 ? pInvoiceID.ToString() : "");
                        pExcelView.setCellFormatText(pRow, pCol);
                        pExcelView.setCellValue(pRow, pCol++, pReservationID > 0 ? pReservationID.ToString() : "");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + getDebtor(jObj2["Debtor"].ToString()) + "\"");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + jObj2["GLCode"]?.ToString() + "\"");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + jObj2["GLDesc"]?.ToString() + "\"");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + jObj2["Reference"]?.ToString() + "\"");
                        pExcelView.setCellValue(pRow, pCol++, jObj2["Qty"]);
                        pExcelView.setCellValue(pRow, pCol++, "");
                        pExcelView.setCellValue(pRow, pCol++, "");
                        // Payments are stored as negatives of the amount received, so a Total of
                        // -200 is shown and counted as 200.
                        pExcelView.setCellValue(pRow, pCol, Convert.ToDecimal(jObj2["Total"]) * (-1));
                    }
                    // Counted whether or not a worksheet is present.
                    lDepositTotal += Convert.ToDecimal(jObj2["Total"]) * (-1);
                    // Records the payment for debtor grouping, using the same negated amount.
                    Debtor lDebtor = new Debtor();
                    lDebtor.Balance = Convert.ToDecimal(jObj2["Total"]) * (-1);
                    lDebtor.Name = getDebtor(jObj2["Debtor"].ToString());
                    lDebtor.ReservationID = Convert.ToInt32(jObj2["ResID"]);
                    lDebtor.AccountID = Convert.ToInt32(jObj2["AccID"]);
                    addDebtor(ref pDebtors, lDebtor, pDebtorType);
                }
            }

            // Adds this section's net payments to the caller's running total through the ref
            // parameter.
            pAccGrandTotal += lDepositTotal;

            if (pExcelView != null)
            {
                // Total row below the last payment. Stepping the column back one puts the label
                // left of the amount.
                pRow = pRow + 1;
                pCol = pCol - 1;
                pExcelView.setRowFontBold(pRow);
                pExcelView.setCellValue(pRow, pCol++, "Total");
                pExcelView.setCellValue(pRow, pCol, lDepositTotal);
            }

        }

        /// <summary>
        /// Merges pDebtor into pDebtors or appends it. A null list is created first. With Guests,
        /// entries with an account or without a reservation are dropped, and the rest merge by
        /// reservation. With All, entries merge by account, into one "Guest Control" entry, or into
        /// one casual entry.
        /// </summary>
        void addDebtor(ref List<Debtor> pDebtors, Debtor pDebtor, debtorType pDebtorType)
        {
            // Guests skips account holders and entries without a reservation, and labels the rest
            // with their reservation number, e.g. "Smith - 42".
            if (pDebtorType == debtorType.Guests)
            {
                if (pDebtor.AccountID > 0 || pDebtor.ReservationID <= 0) return;
                pDebtor.Name = pDebtor.Name + " - " + pDebtor.ReservationID.ToString();
            }
            else if (pDebtorType == debtorType.All)
            {
                // With All, an entry with neither account nor reservation becomes "Casual Sales".
                // A reservation without an account becomes "Guest Control", so all such guests
                // share one balance.
                if (pDebtor.AccountID <= 0 && pDebtor.ReservationID <= 0)
                {
                    pDebtor.Name = "Casual Sales";
                }
                else if (pDebtor.AccountID <= 0 && pDebtor.ReservationID > 0)
                {
                    pDebtor.Name = "Guest Control";
                }
            }

            if (pDebtors == null) pDebtors = new List<Debtor>();
            // The first debtor is added directly, without searching.
            if (pDebtors.Count <= 0)
            {
                pDebtors.Add(pDebtor);
                return;
            }

            bool lAdded = false;
            // Finds the first existing debtor that matches under the current grouping.
            for (int i = 0; i < pDebtors.Count; i++)
            {
                // Entries with an account merge by AccountID.
                if (pDebtor.AccountID > 0)
                {
                    if (pDebtors[i].AccountID != pDebtor.AccountID) continue;
                }
                else if (pDebtor.ReservationID > 0)
                {
                    // Under All, reservation-only entries merge into the entry named "Guest
                    // Control". Under Guests they merge only with the same reservation.
                    if (pDebtorType == debtorType.All)
                    {
                        if (pDebtors[i].Name != "Guest Control") continue;
                    }
                    else
                    {
                        if (pDebtors[i].ReservationID != pDebtor.ReservationID) continue;
                    }
                }
                else if (!(pDebtors[i].AccountID <= 0 && pDebtors[i].ReservationID <= 0)) continue;
                // Reads, updates and writes back the element, so the change is kept whether Debtor
                // is a class or a struct.
                var lDeb = pDebtors[i];
                lAdded = true;
                lDeb.Balance += pDebtor.Balance;
                pDebtors[i] = lDeb;
                break;
            }

            // A debtor with no matching entry is appended as a new one.
            if (!lAdded)
            {
                pDebtors.Add(pDebtor);
            }
        }
    }

}
