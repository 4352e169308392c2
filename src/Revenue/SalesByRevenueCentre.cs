/*
 * Builds a spreadsheet report of sale transactions in a date range, with one subtotal block per
 * revenue centre and a grand total row, and turns it into a report object.
 * IncomeByRevenueCentreReport sets the date window and a fresh sheet, then calls
 * printRevenueCentreReport. That method writes a 16-column header and runs one SQL query with
 * optional filters. It then walks the sorted rows and writes a detail line for each one, emitting
 * a subtotal row each time the centre name changes. The class fields act as a shared write cursor
 * and date range for these steps, so a call must start from the public method.
 */
using GarletorUtils;
using GarletorUtils.Structs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace TorteBex.Revenue
{
    /// <summary>
    /// Instance state is reset at the start of each IncomeByRevenueCentreReport call, so one
    /// instance should not run two reports at the same time.
    /// </summary>
    public class IncomeByRevenueCentre
    {
        /// <summary>
        /// The sheet being built. It is created per report and handed to the converter at the end.
        /// </summary>
        private TorteBex.ClosedXML mExcelView;
        /// <summary>
        /// These two fields form a one-based cursor that every write method reads and advances.
        /// mCol is set back to 1 at the start of each detail row, and mRow only ever moves down.
        /// </summary>
        private int mCol;
        private int mRow;        
        private DateTime mStart;
        private DateTime mEnd;

        /// <summary>
        /// Centre, category and product ids only filter the query when they are above zero. The
        /// centre id also accepts -2, which selects terminals whose revenue group is 0. The
        /// returned report is built from the sheet together with the caller's original start and
        /// end dates.
        /// </summary>
        public TorteBex.Report IncomeByRevenueCentreReport(DateTime pStartDate, DateTime pEndDate,
                                                            int pRevenueCentreID, 
                                                            int pCategoryID,
                                                            int pProductID)
        {
            mStart = pStartDate;
            // Stretches the end date to the last second of that day, so that the inclusive <=
            // comparison covers the whole final day. For example, an end date at midnight becomes
            // 23:59:59 on the same day.
            mEnd = pEndDate.AddDays(1).AddSeconds(-1);
           
            string lReportDoc;
            List<string> lFilters = new List<string>();

            lReportDoc = "Revenue Centres";

            // These two texts are passed to the converter as the report's description lines. They
            // do not affect the query.
            lFilters.Add("This report displays a list of all sale transactions (excluding Accommodation and Conference charges) which are effective between the user specified dates per revenue centre (as set up per Terminal). Use this report to measure your revenue for revenue groups.");
            lFilters.Add("Items are grouped by products.");

            // A new sheet and a cursor reset to row 1, column 1 for each call, so nothing from an
            // earlier run carries over.
            mExcelView = new TorteBex.ClosedXML(lReportDoc);
            mCol = 1;
            mRow = 1;

            printRevenueCentreReport(pRevenueCentreID, pCategoryID, pProductID);
            // Uses the unadjusted pEndDate for the report heading, not mEnd.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, lReportDoc, lFilters, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes the header in row 1 and then the data starting in row 2. The column order set
        /// here must match the fixed column numbers 8 to 16 used later for subtotals. Any failure
        /// inside the query or writing part is rethrown wrapped with the message "Could not run
        /// report".
        /// </summary>
        private void printRevenueCentreReport(int pRevenueCentreID,int pCategoryID, int pProductID)
        {                                                           
            // Each header cell sets the width, alignment and optional number format for its whole
            // column, then writes the title and moves mCol right. The 16 titles end up in columns
            // 1 to 16 in the order written.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 13);
            mExcelView.setCellValue(mRow, mCol++, "Revenue Centre");

            mExcelView.setColWidth(mCol, 13);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Terminal Id");

            mExcelView.setColWidth(mCol, 22);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "User");
            
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            // Column formats apply to later detail cells that get no format of their own. Examples
            // are the date in column 4, and the Total Sales (Incl.) and GP % values in columns 14
            // and 16, which keep the "0.00" format set here.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Effective Date");
            
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");
            
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Category");
            
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Sub Category");

            mExcelView.setColWidth(mCol, 22);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Product");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setCellValue(mRow, mCol++, "Quantity");
            
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Cost Price / Unit (Excl.)");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setCellValue(mRow, mCol++, "Unit Price (Incl.)");
            
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setCellValue(mRow, mCol++, "Unit Price (Excl.)");
            
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");            
            mExcelView.setColWidth(mCol, 14);
            mExcelView.setCellValue(mRow, mCol++, "Total Sales (Excl.)");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColWidth(mCol, 14);
            mExcelView.setCellValue(mRow, mCol++, "Total Sales (Incl.)");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");            
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, "Gross Profit (Excl.)");

            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setColFormat(mCol, "0.00");
            mExcelView.setColWidth(mCol, 14);
            mExcelView.setCellValue(mRow, mCol++, "Gross Profit % (Excl.)");
            
            // Moves the cursor to row 2, where the first detail line goes.
            mRow++;
            mCol = 1;
            string lString;
            try
            {
                // The SELECT list order is what the loop reads by index: 0 centre name, 1
                // terminal, 2 user, 3 date, 4 folio, 5 category, 6 sub category, 7 comments, 8
                // qty, 9 unit price, 10 amount less Tax1, 11 cost price, 12 gross profit, 13
                // markup text, 14 tax percentage, 15 taxable flag, 16 unit excl, 17 amount. The
                // centre is looked up through POSTerminalIDs when that is set, and through
                // TerminalID otherwise. Gross profit is (Amount - Tax1) - CostPrice*Quantity; for
                // example, 115 - 15 - 30*2 = 40. Unit excl is 0 when the quantity is 0.
                lString = "SELECT (SELECT Name FROM GarletorPOSRevenueCentres PR (NOLOCK) " +
                                    "WHERE PR.POSRevenueId = ((CASE " +
                                    "WHEN T.POSTerminalIDs IS NULL THEN (SELECT RevGroup FROM SdPOSTerminals PTS WHERE PTS.TerminalNo = T.TerminalID) " + 
                                    "ELSE (SELECT RevGroup FROM SdPOSTerminals PTS WHERE PTS.TerminalNo = T.POSTerminalIDs) END))) AS RevenueCentre" + 
                            ",T.POSTerminalIds" +
                            ",LTRIM((SELECT ISNULL(FirstName, '') + ' ' + ISNULL(LastName, '') FROM SdUsers U WITH (NOLOCK) WHERE U.UserId = T.UserId)) AS Users " +
                            ",T.DateEffective" +
                            ",T.ReservationId" +
                            ",ISNULL((SELECT Name FROM GarletorProductTypes PT (NOLOCK) WHERE PT.ProductTypeId = T.CategoryID), " +
                                    "(SELECT Name FROM GarletorProductTypes PT (NOLOCK) WHERE PT.ProductTypeId = (SELECT ProductTypeId FROM GarletorProducts P WHERE P.ProductId=T.ProductId))) AS Category" +
                            ",(SELECT Name FROM GarletorSubCategories PT (NOLOCK) WHERE PT.SubCategoryId = (SELECT SubCategoryId FROM GarletorProducts P (NOLOCK) WHERE P.ProductId=T.ProductId)) AS SubCategory" +                            
                            ",T.Comments" +
                            ",T.Quantity" +
                            ",T.UnitPrice" +
                            ",(T.Amount - T.Tax1)" +
                            ",T.CostPrice" +
                            ",(T.Amount - T.Tax1) - (T.CostPrice * T.Quantity)" +
                            ", ISNULL(CAST((((T.Amount / NULLIF((T.CostPrice * T.Quantity), 0)) - 1) * 100) AS NVARCHAR) + '%', 'No Cost Price') " +
                            ",(SELECT tx.Percentage FROM GarletorTaxes tx (NOLOCK) WHERE tx.TaxID = (SELECT pt.TaxID FROM SxProductTypeTax pt (NOLOCK) WHERE pt.ProductTypeID = T.CategoryID)) " +
                            ",(SELECT p.IsTaxable FROM GarletorProducts p (NOLOCK) WHERE p.ProductID = T.ProductID) " +
                            ",ISNULL((T.Amount - T.Tax1) / NULLIF(T.Quantity, 0), 0) " +
                            ",T.Amount" +
                            " FROM SdTransactions T WITH (NOLOCK)" +
                            " WHERE T.DateEffective>=@Start" +
                            " AND T.DateEffective<=@End" +
                            " AND T.ProductId IS NOT NULL" +                          
                            " AND T.Cancel_TransactionId IS NULL";


                // The centre filter uses the same rule as the centre name: a row's POSTerminalIds
                // is checked when present, otherwise its TerminalID. With any id other than a
                // positive one or -2, such as 0 or -1, there is no centre restriction.
                if (pRevenueCentreID > 0)
                {   lString += " AND ((T.POSTerminalIds IS NULL " +
                                    "AND T.TerminalID IN (SELECT TerminalNo FROM SdPOSTerminals (NOLOCK) WHERE RevGroup = " + SBase.Utils.SQLSetIdParm(pRevenueCentreID) + "))  " +
                                    "OR (T.POSTerminalIds IN (SELECT TerminalNo FROM SdPOSTerminals (NOLOCK) WHERE RevGroup = " + SBase.Utils.SQLSetIdParm(pRevenueCentreID) + "))) "; 
                }
                else if(pRevenueCentreID == -2)
                { lString += " AND ((T.POSTerminalIds IS NULL " +
                                    "AND T.TerminalID IN (SELECT TerminalNo FROM SdPOSTerminals (NOLOCK) WHERE RevGroup = 0))  " +
                                    "OR (T.POSTerminalIds IN (SELECT TerminalNo FROM SdPOSTerminals (NOLOCK) WHERE RevGroup = 0))) "; 
                }

                // A positive category limits rows to products of that product type. Otherwise the
                // added clause only repeats the non-null product condition already in the WHERE.
                if (pCategoryID > 0) { lString += " AND T.ProductID IN (SELECT P.ProductId FROM GarletorProducts P WITH (NOLOCK) WHERE P.ProductTypeID = " + pCategoryID + ")"; }
                else { lString += " AND T.ProductID IS NOT NULL"; }

                if (pProductID > 0) { lString += " AND T.ProductID = " + pProductID; }

                // Sorting by RevenueCentre first is what makes the change-of-centre check in the
                // loop work. Without it, one centre could appear in several separate blocks, each
                // with its own subtotal.
                lString += " ORDER BY RevenueCentre,T.POSTerminalIds,Category,SubCategory,T.Comments,T.DateEffective";

                // Holds the display name of the centre whose block is open. The empty start value
                // never equals a real name, because an empty name is replaced by "< None >".
                string lLastCentreId = "";
                string lCentreId;

                List<GarletorUtils.Structs.DBParam> lSPParams = new List<DBParam>();
                // Only the two dates are sent as query parameters. The id filters are already
                // written into the SQL text above.
                GarletorUtils.Structs.DBParam lParam = new GarletorUtils.Structs.DBParam { Name = "@Start", DBType = DbType.DateTime, Value = mStart }; lSPParams.Add(lParam);
                lParam = new GarletorUtils.Structs.DBParam { Name = "@End", DBType = DbType.DateTime, Value = mEnd }; lSPParams.Add(lParam);               
                // The rows come back in the ORDER BY sequence. An empty result skips the loop and
                // the final subtotal, leaving only the grand total.
                DataTable lAccoms = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lString, lSPParams));

                // Grand totals, built from each finished centre subtotal rather than from
                // individual rows.
                decimal lQty_Tot = 0;
                decimal lCost_Tot = 0;
                decimal lUnitIncl_Tot = 0;
                decimal lUnitExcl_Tot = 0;
                decimal lTSales_Excl_Tot = 0;
                decimal lTSales_Incl_Tot = 0;
                decimal lGP_Excl_Tot = 0;

                // Running sums for the centre currently open. They are written to a subtotal row
                // and set back to zero whenever the centre changes.
                decimal lQty = 0;
                decimal lCost = 0;
                decimal lUnitIncl = 0;
                decimal lUnitExcl = 0;
                decimal lTSales_Excl = 0;
                decimal lTSales_Incl = 0;
                decimal lGP_Excl = 0;

                int lTmp;

                // Fixed sheet columns for subtotal and total rows, matching the header order: 8
                // Product (used for the label), 9 Quantity, up to 16 GP %.
                int lLabelCol = 8;
                int lQtyCol = 9;
                int lCost_Col = 10;
                int lUnitIncl_Col = 11;
                int lUnitExcl_Col = 12;
                int lTSales_Excl_Col = 13;
                int lTSales_Incl_Col = 14;
                int lGP_Excl_Col = 15;
                int lGP_Col = 16;

                // Starts as false, so the first row opens a block without writing a subtotal for a
                // centre that does not exist yet.
                bool lFirstCentre = false;
                foreach (DataRow row in lAccoms.Rows)
                {
                    // Each detail line starts at column 1. The writes below move mCol through 1 to
                    // 16.
                    mCol = 1;
                    // A null or empty centre name is shown and grouped as "< None >". Other names
                    // are trimmed before the comparison.
                    lCentreId = SBase.Utils.SQLObjectGetString(row[0]) == "" ? "< None >" : SBase.Utils.SQLObjectGetString(row[0]).Trim();
                    if (lCentreId != lLastCentreId)
                    {
                        // On each centre change after the first, writes the finished centre's
                        // subtotal on the current row, which is the row just after its last detail
                        // line.
                        if (lFirstCentre)
                        {
                            mExcelView.setRowFontBold(mRow);
                            mExcelView.setCellAlignment(mRow, lLabelCol, HorizontalAlignment.Right);
                            mExcelView.setCellValue(mRow, lLabelCol, "Total: ");

                            mExcelView.setCellFormat(mRow, lQtyCol, "0");
                            mExcelView.setCellFormat(mRow, lCost_Col, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                            mExcelView.setCellFormat(mRow, lUnitIncl_Col, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                            mExcelView.setCellFormat(mRow, lUnitExcl_Col, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                            mExcelView.setCellFormat(mRow, lTSales_Excl_Col, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                            mExcelView.setCellFormat(mRow, lTSales_Incl_Col, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                            mExcelView.setCellFormat(mRow, lGP_Excl_Col, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                            // Unlike the detail rows, the subtotal GP % is stored as a fraction
                            // and shown with a percent format. For example, 0.25 is displayed as
                            // 25.00 %.
                            mExcelView.setCellFormat(mRow, lGP_Col, " 0.00 % ");

                            mExcelView.setCellValue(mRow, lGP_Excl_Col, lGP_Excl);
                            mExcelView.setCellValue(mRow, lQtyCol, lQty);
                            mExcelView.setCellValue(mRow, lCost_Col, lCost);
                            mExcelView.setCellValue(mRow, lUnitIncl_Col, lUnitIncl);
                            mExcelView.setCellValue(mRow, lUnitExcl_Col, lUnitExcl);
                            mExcelView.setCellValue(mRow, lTSales_Excl_Col, lTSales_Excl);
                            mExcelView.setCellValue(mRow, lTSales_Incl_Col, lTSales_Incl);
                            // The subtotal margin is gross profit divided by total sales excl,
                            // computed with a quantity of 1. For example, 40 / 160 gives 0.25.
                            mExcelView.setCellValue(mRow, lGP_Col, getPercentage(lGP_Excl, 1, lTSales_Excl));

                            // Adds the finished subtotal into the grand totals before the sums are
                            // cleared.
                            lGP_Excl_Tot += lGP_Excl;
                            lQty_Tot += lQty;
                            lCost_Tot += lCost;
                            lUnitIncl_Tot += lUnitIncl;
                            lUnitExcl_Tot += lUnitExcl;
                            lTSales_Excl_Tot += lTSales_Excl;
                            lTSales_Incl_Tot += lTSales_Incl;

                            lGP_Excl = 0;
                            lQty = 0;
                            lCost = 0;
                            lUnitIncl = 0;
                            lUnitExcl = 0;
                            lTSales_Excl = 0;
                            lTSales_Incl = 0;

                            // Moving two rows leaves one blank row between this subtotal and the
                            // next centre's first detail line.
                            mRow++;
                            mRow++;
                        }
                        else { lFirstCentre = true; }

                        // Switches the open block to the new centre. This also happens on the very
                        // first row.
                        lLastCentreId = lCentreId;
                    }

                    // The folio id from column 4 is shown only when it is above zero. Otherwise
                    // the cell is left empty.
                    lTmp = SBase.Utils.SQLObjectGetId(row[4]);
                    
                    // Every index here must follow the SELECT order. Adding or removing a selected
                    // column moves every later index.
                    decimal aTSales_Excl = SBase.Utils.SQLObjectGetDecimal(row[10]);
                    decimal aTSales_Incl = SBase.Utils.SQLObjectGetDecimal(row[17]);
                    decimal aGP_Excl = SBase.Utils.SQLObjectGetDecimal(row[12]);
                    decimal aCostPrice = SBase.Utils.SQLObjectGetDecimal(row[11]);
                    decimal aTax = SBase.Utils.SQLObjectGetDecimal(row[14]);
                    bool aIsTaxable = SBase.Utils.SQLGetObjectBoolean(row[15]);
                    decimal aUnitExcl = SBase.Utils.SQLObjectGetDecimal(row[16]);
                    decimal aQty = SBase.Utils.SQLObjectGetDecimal(row[8]);

                    ProductCalculationType.CalculateAmountsFromPriceExcl(aTSales_Excl, aCostPrice, aTax, aIsTaxable);

                    // Fills columns 1 to 8 with text values, then writes the numeric columns. The
                    // currency formats are set cell by cell with the active venue's symbol.
                    mExcelView.setCellValue(mRow, mCol++, lCentreId);
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[1]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[2]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[3]));
                    mExcelView.setCellValue(mRow, mCol++, lTmp > 0 ? lTmp.ToString() : "");
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[5]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[6]));
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[7]));
                    mExcelView.setCellValue(mRow, mCol++, aQty);

                    mExcelView.setCellFormat(mRow, mCol, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                    mExcelView.setCellValue(mRow, mCol++, aCostPrice);

                    mExcelView.setCellFormat(mRow, mCol, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                    mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(row[9]));

                    mExcelView.setCellFormat(mRow, mCol, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                    mExcelView.setCellValue(mRow, mCol++, aUnitExcl);

                    mExcelView.setCellFormat(mRow, mCol, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                    mExcelView.setCellValue(mRow, mCol++, aTSales_Excl);

                    // No cell format is set here, so the value falls back to the "0.00" column
                    // format from the header.
                    mExcelView.setCellValue(mRow, mCol++, aTSales_Incl);

                    mExcelView.setCellFormat(mRow, mCol, GarletorCache.ActiveVenue.CurrencySymbol + " 0.00");
                    mExcelView.setCellValue(mRow, mCol++, aGP_Excl);

                    // The detail GP % is a plain number scaled by 100, not a fraction. For
                    // example, a gross profit of 25 on 2 units at 50 excl gives 25 / 100 * 100 =
                    // 25.
                    mExcelView.setCellValue(mRow, mCol++, (getPercentage(aGP_Excl, aQty, aUnitExcl) * 100));

                // Cost and both unit prices are added as per-unit values, so their subtotals are
                // sums of unit figures and not quantity-weighted.
                lQty += SBase.Utils.SQLObjectGetDecimal(row[8]);
                lCost += aCostPrice;
                lUnitIncl += SBase.Utils.SQLObjectGetDecimal(row[9]);
                lUnitExcl += SBase.Utils.SQLObjectGetDecimal(row[16]);
                lTSales_Excl += aTSales_Excl;
                lTSales_Incl += aTSales_Incl;
                lGP_Excl += aGP_Excl;
                mRow++;
            }

            // Closes the last centre's block, which the loop never reaches because no further name
            // change follows it. This is skipped when there were no rows.
            if (lAccoms.Rows.Count > 0)
            {
                mCol = 8;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Total: ");

                mExcelView.setCellFormat(mRow, mCol++, "0");
                // These subtotal and total rows take their currency format from the sheet, while
                // the mid-loop subtotals build it from the venue currency symbol.
                mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
                mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
                mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
                mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
                mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
                mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
                mExcelView.setCellFormat(mRow, lGP_Col, "0.00 % ");

                mExcelView.setCellValue(mRow, lGP_Excl_Col, lGP_Excl);                
                mExcelView.setCellValue(mRow, lQtyCol, lQty);
                mExcelView.setCellValue(mRow, lCost_Col, lCost);
                mExcelView.setCellValue(mRow, lUnitIncl_Col, lUnitIncl);                
                mExcelView.setCellValue(mRow, lUnitExcl_Col, lUnitExcl);
                mExcelView.setCellValue(mRow, lTSales_Excl_Col, lTSales_Excl);
                mExcelView.setCellValue(mRow, lTSales_Incl_Col, lTSales_Incl);
                mExcelView.setCellValue(mRow, lGP_Col, getPercentage(lGP_Excl, 1, lTSales_Excl));

                lGP_Excl_Tot += lGP_Excl;
                lQty_Tot += lQty;
                lCost_Tot += lCost;
                lUnitIncl_Tot += lUnitIncl;
                lUnitExcl_Tot += lUnitExcl;
                lTSales_Excl_Tot += lTSales_Excl;
                lTSales_Incl_Tot += lTSales_Incl;
            }

            // The grand total goes directly below the last subtotal with no gap. With no rows it
            // lands on row 3 and shows zeros, because getPercentage returns 0.
            mRow++;
            mCol = 8;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Grand Total :");

            mExcelView.setCellFormat(mRow, mCol++, "0");
            mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
            mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
            mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
            mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
            mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
            mExcelView.setCellFormat(mRow, mCol++, mExcelView.getCurrencyFormat());
            mExcelView.setCellFormat(mRow, lGP_Col, "0.00 % ");

            mExcelView.setCellValue(mRow, lGP_Excl_Col, lGP_Excl_Tot);
            mExcelView.setCellValue(mRow, lQtyCol, lQty_Tot);
            mExcelView.setCellValue(mRow, lCost_Col, lCost_Tot);
            mExcelView.setCellValue(mRow, lUnitIncl_Col, lUnitIncl_Tot);
            mExcelView.setCellValue(mRow, lUnitExcl_Col, lUnitExcl_Tot);
            mExcelView.setCellValue(mRow, lTSales_Excl_Col, lTSales_Excl_Tot);
            mExcelView.setCellValue(mRow, lTSales_Incl_Col, lTSales_Incl_Tot);
            // The overall margin is the grand gross profit divided by grand sales excl. It is not
            // an average of the centre margins.
            mExcelView.setCellValue(mRow, lGP_Col, getPercentage(lGP_Excl_Tot, 1, lTSales_Excl_Tot));

            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception, so the caller sees one
                // message with the cause still attached.
                throw new Exception("Could not run report", ex);
            }
        }

        /// <summary>
        /// Returns pTotal / (pQty * pUnitPriceExcl) as a plain ratio. It returns 0 when any of the
        /// three inputs is zero, which avoids dividing by zero. For example, (40, 1, 160) gives
        /// 0.25, and (25, 2, 50) also gives 0.25.
        /// </summary>
        private decimal getPercentage(decimal pTotal, decimal pQty, decimal pUnitPriceExcl)
        {
            if (pTotal == 0) { return 0; }
            if (pQty == 0) { return 0; }
            if (pUnitPriceExcl == 0) { return 0; }
            return (pTotal / (pQty * pUnitPriceExcl));
        }
    }
}
