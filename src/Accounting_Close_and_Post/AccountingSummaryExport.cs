/*
 * Turns the printing data of an accounting summary export into a one-section report, in two nearly
 * identical variants, ExportDetail and ExportSummary. Each public print method looks up the closed
 * accounting date for the export ID, and for IDs above 1 the one before it. It writes the covered
 * period into the report parameters, defines twelve columns and fills the rows through its own
 * private LoadData. LoadData emits one row per main summary row, and straight after each main row
 * that has a debtor it emits the matching sub-rows from the sub-item groups. The two variants
 * differ only in how LoadData aligns cells and whether sub-row value cells carry the active
 * venue's currency symbol.
 */
using System;
using System.Collections.Generic;
using GarletorUtils;
using System.Data.SqlClient;

namespace TorteBex.Accounting_Close_and_Post
{
    /// <summary>
    /// Builds the detail variant of the report, in which every data cell, main or sub, is
    /// left-aligned and the values are written exactly as the row objects hold them.
    /// </summary>
    public class ExportDetail
    {
        /// <summary>
        /// One builder per instance, created in the constructor and used for the section, the
        /// columns, the rows and the cells of each report this instance makes.
        /// </summary>
        private ReportBuilder mBuilder;

        public ExportDetail()
        {
            mBuilder = new ReportBuilder();
        }

        /// <summary>
        /// Returns a report titled Sales that holds one parameter line for the period and one
        /// section of twelve columns. Its rows come from LoadData in the order that method emits
        /// them.
        /// </summary>
        public Report doExportDetailPrint(Int32 pExportID, GarletorUtils.DayEndAnalysisClass.AccountingSummaryExportPrintingData pGuestLedgerPrintingData)
        {
            try
            {
                // The closed date of this export marks the end of the period that is printed.
                DateTime lClosedAccountingDate = GarletorAccountingExports.GetClosedAccountingDate(pExportID);
                DateTime lPreviousClosedAccountingDate = lClosedAccountingDate;
                
                // Export 1 has no earlier export, so the previous date is only fetched for higher
                // IDs and otherwise stays equal to the closed date.
                if (pExportID > 1)
                {
                    lPreviousClosedAccountingDate = GarletorAccountingExports.GetClosedAccountingDate(pExportID - 1);
                }

                List<String> lReportParameters = new List<string>();
                
                // The period starts one second after the previous close, so two exports in a row
                // do not share a boundary instant. For example, if the previous close was at
                // 23:59:59, this range starts at midnight of the next day. Both dates are
                // formatted with DateTime.ToString(), so the text follows the current culture.
                lReportParameters.Add("Period Closed Off : " + (pExportID == 1 ? "Up until " + lClosedAccountingDate.ToString() : lPreviousClosedAccountingDate.AddSeconds(1).ToString() + " to " + lClosedAccountingDate.ToString()));

                Report lReport = new Report("Sales", lReportParameters, new List<string>(), DateTime.Now, DateTime.Now, false);

                // The order of the columns added here must match the order of the cells in each
                // row built by LoadData, Debtor first and Total Credit last, because the cells are
                // added by position and not by name.
                Report.Section lSection = mBuilder.NewSection();
                // Debtor is given 150 and the eleven other columns 90 each, 1140 in all.
                lSection.Columns.Add(mBuilder.NewColumn("Debtor", true, false, "", "", 0, 0, 150));
                lSection.Columns.Add(mBuilder.NewColumn("GL Code", true, false, "", "", 0, 0, 90));
                lSection.Columns.Add(mBuilder.NewColumn("GL Description", true, false, "", "", 0, 0, 90));
                lSection.Columns.Add(mBuilder.NewColumn("Folio", true, false, "", "", 0, 0, 90));
                // From Effective Date onward the column headers are right-aligned, while the first
                // four use the builder's default alignment.
                lSection.Columns.Add(mBuilder.NewColumn("Effective Date", true, false, "", "", 0, 0, 90, 0,ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Bank Date", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Capture Date", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Excl. Tax", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Tax", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Incl. Tax", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Tax %", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Total Credit", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                // The rows are added to the section before the section is added to the report.
                lSection.Rows.AddRange(LoadData(pGuestLedgerPrintingData));

                lReport.AddSection(lSection);

                return lReport;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Flattens the printing data into report rows, each main row followed by its sub-rows. The
        /// subrow argument is not read here.
        /// </summary>
        private List<Report.Row> LoadData(GarletorUtils.DayEndAnalysisClass.AccountingSummaryExportPrintingData pGuestLedgerPrintingData, Boolean subrow = false)
        {
            List<Report.Row> lReportRowDetails = new List<Report.Row>();

            // The main rows are taken from itemData.Rows, so itemData must not be null.
            List<DayEndAnalysisClass.AccountingSummaryExportRow> lMainSummaryData = pGuestLedgerPrintingData.itemData.Rows;
            Report.Row lRow;
            // The sub-rows come as a list of groups, and every group is searched for each main
            // row.
            List<List<DayEndAnalysisClass.AccountingSummaryExportRow>> lSubMainSummaryData = pGuestLedgerPrintingData.SubItemData;

            foreach (DayEndAnalysisClass.AccountingSummaryExportRow summaryData in lMainSummaryData)
            {
                // The main row takes its bold setting from the FontBold value of its data, while
                // sub-rows pass false in that position.
                lRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, summaryData.FontBold, false, "", "", 0, 30);

                // Twelve cells follow in column order, each passing the row property through as it
                // stands.
                lRow.Cells.Add(mBuilder.NewCell(summaryData.Debtor, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.GLCode, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.GLDescription, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.Folio, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.EffectiveDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.BankDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.CaptureDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.ExclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.Tax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.InclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.TaxPercentage, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.TotalCredit, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));

                lReportRowDetails.Add(lRow);

                // Only a main row with a non-null Debtor gets sub-rows, so SubItemData and Tag
                // must be non-null whenever such a row is present. A null list in a foreach, or a
                // null Tag, throws a NullReferenceException.
                if (summaryData.Debtor != null)
                {
                    // Matching sub-rows are appended group by group, in the order they are stored.
                    // A sub-row whose name matches several main rows is printed under each of
                    // them.
                    foreach (List<DayEndAnalysisClass.AccountingSummaryExportRow> subSummaryData in lSubMainSummaryData)
                    {
                        foreach (DayEndAnalysisClass.AccountingSummaryExportRow subSummaryInnerData in subSummaryData)
                        {
                            // The string == compares by value, so a sub-row attaches to a main row
                            // when its SubRowDropDownName equals that main row's Tag.Description
                            // exactly, case included.
                            if (summaryData.Tag.Description == subSummaryInnerData.SubRowDropDownName)
                            {
                                // The same lRow variable is reused for each new row. This does not
                                // matter, because every row has already been added to the list
                                // before the variable is assigned again.
                                lRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, false, false, "", "", 0, 30);

                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.Debtor, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.GLCode, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.GLDescription, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.Folio, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.EffectiveDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.BankDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.CaptureDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.ExclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.Tax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.InclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.TaxPercentage, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.TotalCredit, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));

                                lReportRowDetails.Add(lRow);
                            }
                        }
                    }
                }
            }

            // With no main rows the list is empty and the section has headers only.
            return lReportRowDetails;
        }
    }

    /// <summary>
    /// Builds the summary variant. Its header, its period text and its columns match ExportDetail,
    /// and only LoadData differs: the main rows right-align their value cells, and the sub-rows
    /// prefix those cells with the currency symbol.
    /// </summary>
    public class ExportSummary
    {
        /// <summary>
        /// A separate builder owned by this instance, created in the constructor just as in
        /// ExportDetail.
        /// </summary>
        private ReportBuilder mBuilder;

        public ExportSummary()
        {
            mBuilder = new ReportBuilder();
        }

        /// <summary>
        /// Works step for step like doExportDetailPrint. It returns a single-section Sales report
        /// whose rows come from this class's LoadData.
        /// </summary>
        public Report doExportSummaryPrint(Int32 pExportID, GarletorUtils.DayEndAnalysisClass.AccountingSummaryExportPrintingData pGuestLedgerPrintingData)
        {
            try
            {
                DateTime lClosedAccountingDate = GarletorAccountingExports.GetClosedAccountingDate(pExportID);
                DateTime lPreviousClosedAccountingDate = lClosedAccountingDate;

                // Export 1 keeps the previous date equal to the closed date, and the text for it
                // uses only the closed date.
                if (pExportID > 1)
                {
                    lPreviousClosedAccountingDate = GarletorAccountingExports.GetClosedAccountingDate(pExportID - 1);
                }

                List<String> lReportParameters = new List<string>();

                // The same period text as the detail variant: for any ID other than 1 it runs from
                // one second after the previous close up to this close, and for ID 1 it reads "Up
                // until" followed by the closed date.
                lReportParameters.Add("Period Closed Off : " + (pExportID == 1 ? "Up until " + lClosedAccountingDate.ToString() : lPreviousClosedAccountingDate.AddSeconds(1).ToString() + " to " + lClosedAccountingDate.ToString()));

                Report lReport = new Report("Sales", lReportParameters, new List<string>(), DateTime.Now, DateTime.Now, false);

                Report.Section lSection = mBuilder.NewSection();
                lSection.Columns.Add(mBuilder.NewColumn("Debtor", true, false, "", "", 0, 0, 150));
                lSection.Columns.Add(mBuilder.NewColumn("GL Code", true, false, "", "", 0, 0, 90));
                lSection.Columns.Add(mBuilder.NewColumn("GL Description", true, false, "", "", 0, 0, 90));
                lSection.Columns.Add(mBuilder.NewColumn("Folio", true, false, "", "", 0, 0, 90));
                lSection.Columns.Add(mBuilder.NewColumn("Effective Date", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Bank Date", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Capture Date", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Excl. Tax", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Tax", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Incl. Tax", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Tax %", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                lSection.Columns.Add(mBuilder.NewColumn("Total Credit", true, false, "", "", 0, 0, 90, 0, ReportBuilder.HorizontalAlignment.right));
                // The twelve cells per row built by LoadData fill these twelve columns by
                // position.
                lSection.Rows.AddRange(LoadData(pGuestLedgerPrintingData));

                lReport.AddSection(lSection);

                return lReport;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// The same walk as ExportDetail.LoadData: each main row is followed by the matching
        /// sub-rows from every group, and subrow is not read.
        /// </summary>
        private List<Report.Row> LoadData(GarletorUtils.DayEndAnalysisClass.AccountingSummaryExportPrintingData pGuestLedgerPrintingData, Boolean subrow = false)
        {
            List<Report.Row> lReportRowDetails = new List<Report.Row>();

            List<DayEndAnalysisClass.AccountingSummaryExportRow> lMainSummaryData = pGuestLedgerPrintingData.itemData.Rows;
            Report.Row lRow;
            List<List<DayEndAnalysisClass.AccountingSummaryExportRow>> lSubMainSummaryData = pGuestLedgerPrintingData.SubItemData;

            foreach (DayEndAnalysisClass.AccountingSummaryExportRow summaryData in lMainSummaryData)
            {
                // The bold setting comes from the FontBold value of the main row's data.
                lRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, summaryData.FontBold, false, "", "", 0, 30);

                lRow.Cells.Add(mBuilder.NewCell(summaryData.Debtor, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.GLCode, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.GLDescription, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.Folio, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.EffectiveDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.BankDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.CaptureDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                // In main rows, Excl. Tax and every cell after it are right-aligned to match their
                // right-aligned column headers, while the first seven cells stay left-aligned.
                lRow.Cells.Add(mBuilder.NewCell(summaryData.ExclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.right));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.Tax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.right));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.InclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.right));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.TaxPercentage, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.right));
                lRow.Cells.Add(mBuilder.NewCell(summaryData.TotalCredit, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.right));

                lReportRowDetails.Add(lRow);

                // Sub-rows are only looked for under main rows that have a debtor, and this
                // requires SubItemData and Tag to be non-null.
                if (summaryData.Debtor != null)
                {
                    foreach (List<DayEndAnalysisClass.AccountingSummaryExportRow> subSummaryData in lSubMainSummaryData)
                    {
                        foreach (DayEndAnalysisClass.AccountingSummaryExportRow subSummaryInnerData in subSummaryData)
                        {
                            // The match is an exact comparison of string values between the main
                            // row's tag description and the sub-row's drop-down name.
                            if (summaryData.Tag.Description == subSummaryInnerData.SubRowDropDownName)
                            {
                                // Sub-rows are never bold, and all their cells are left-aligned.
                                lRow = mBuilder.NewRow(-1, Report.EntityTypeEnum.None, false, false, "", "", 0, 30);

                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.Debtor, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.GLCode, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.GLDescription, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.Folio, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.EffectiveDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.BankDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(subSummaryInnerData.CaptureDate, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                // Reads the currency symbol from the cached active venue on each
                                // of these cells and joins it to the value by string
                                // concatenation. A null value leaves just the symbol in the cell.
                                lRow.Cells.Add(mBuilder.NewCell(GarletorCache.ActiveVenue.CurrencySymbol + subSummaryInnerData.ExclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(GarletorCache.ActiveVenue.CurrencySymbol + subSummaryInnerData.Tax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(GarletorCache.ActiveVenue.CurrencySymbol + subSummaryInnerData.InclTax, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(GarletorCache.ActiveVenue.CurrencySymbol + subSummaryInnerData.TaxPercentage, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));
                                lRow.Cells.Add(mBuilder.NewCell(GarletorCache.ActiveVenue.CurrencySymbol + subSummaryInnerData.TotalCredit, -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, ReportBuilder.HorizontalAlignment.left));

                                lReportRowDetails.Add(lRow);
                            }
                        }
                    }
                }
            }

            // The rows come back in the order they were emitted, with each block of sub-rows
            // directly below its main row.
            return lReportRowDetails;
        }
    }
}
