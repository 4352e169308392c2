/*
 * Builds the bottom-movers report. It writes a three-column caption row onto a ClosedXML sheet,
 * runs a grouped SQL query over transactions for the chosen period, and writes one row per
 * returned product followed by a bold total row. It then hands the sheet to the report converter.
 * The row and col fields act as a write cursor that the method resets at the start and advances as
 * it writes, so the layout depends on the order of the cell writes.
 */
using System;
using System.Collections.Generic;
using GarletorUtils;
using GarletorUtils.Enums;

namespace TorteBex.POS_And_Stock
{
    public class BottomMovers
    {
        #region Fields
        /// <summary>
        /// Sheet being filled; a new one is created on each call, so each report starts from an
        /// empty sheet.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// 1-based write cursor: row 1 holds the column captions and product data starts at row 2.
        /// </summary>
        private int row;
        private int col;
        #endregion

        /// <summary>
        /// This report indicates the least moving, or least sold, products and their quantities
        /// </summary>
        /// <param name="pStartDate">The start date the user entered for the report</param>
        /// <param name="pEndDate">The end date the user entered for the report</param>
        /// <param name="pByCreated">Whether they wanted by Transaction Date Created or Transaction Date Worked</param>
        /// <param name="pProducts">In this report the user can specify how many of the bottom products will be seen.</param>        
        public Report BottomMoversReport(DateTime pStartDate, DateTime pEndDate, bool pByCreated, int pProducts)
        {
            // Moves the end date to the last second of that day so the inclusive <= comparison
            // covers the whole day; an end date at midnight becomes 23:59:59 of the same day. The
            // start date is cut to its date part later, when it is bound as a parameter.
            pEndDate = pEndDate.AddDays(1).AddSeconds(-1); //For include time in SQL Query

            string stmt;
            var subheaders = new List<string>();
            string reportHeader = "Bottom " + pProducts.ToString() + " Products";
            subheaders.Add("This report displays a list of the least sold products within a specific period, ordered by the least sold products first.");
            subheaders.Add("Products are displayed based on either created date or effective date of the charge. The number of products to show on the report can be chosen (e.g. bottom 3 products only).");
            subheaders.Add("Products where the quantity sold is 0 in the selected time period, will not be included in this report.");

            this.excelView = new ClosedXML("Bottom " + pProducts.ToString() + " Products");

            this.row = 1;
            this.col = 1;

            this.excelView.setRowFontBold(this.row);

            this.excelView.setColWidth(this.col, 20);
            this.excelView.setColFontSize(this.col, 8);
            this.excelView.setColAlignment(this.col, System.Windows.Forms.HorizontalAlignment.Left);
            this.excelView.setCellValue(this.row, this.col, "Product");
            this.col++;

            this.excelView.setColWidth(this.col, 14);
            this.excelView.setColFontSize(this.col, 8);
            this.excelView.setColAlignment(this.col, System.Windows.Forms.HorizontalAlignment.Left);
            this.excelView.setCellValue(this.row, this.col, "Qty Sold");
            this.col++;

            this.excelView.setColWidth(this.col, 20);
            this.excelView.setColFontSize(this.col, 8);
            this.excelView.setColAlignment(this.col, System.Windows.Forms.HorizontalAlignment.Right);
            this.excelView.setColFormat(4, this.excelView.getCurrencyFormat());
            this.excelView.setCellValue(this.row, this.col, "Total Amount (Excl.)");

            this.row++;
            this.col = 1;

            // TOP N with ORDER BY qty ASC, Amount ASC keeps the N products with the lowest summed
            // quantity, with ties broken by the lower amount. Only products flagged as stock item,
            // recipe or small product are counted. Because rows are grouped by ProductID, a
            // product with no matching transaction produces no row at all. Result columns by
            // position: 0 ProductID, 1 qty, 2 Amount, 3 AmountExcl (Amount minus Tax1).
            stmt = "SELECT TOP " + pProducts.ToString() + " SdTransactions.ProductID ,SUM(SdTransactions.Quantity) as qty ,SUM(Amount) AS Amount ,"
                 + "SUM(Amount) - SUM(Tax1) AS AmountExcl FROM SdTransactions WHERE SdTransactions.ProductID IN (SELECT ProductID FROM GarletorProducts "
                 + "WHERE StockItem=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " OR IsRecipe="+ DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +" OR IsSmallProduct=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +")";
            
            // Chooses which date column the period filter applies to; both bounds are inclusive.
            if (pByCreated)
                stmt += " AND SdTransactions.DateCreated>=@StartDate AND SdTransactions.DateCreated<=@EndDate ";
            else
                stmt += " AND SdTransactions.DateEffective>=@StartDate AND SdTransactions.DateEffective<=@EndDate ";

            // Drops transactions with no storage area, ones that carry a cancelling transaction
            // id, and ones whose AccountID is 1. A null AccountID is kept explicitly, since a <>
            // comparison with NULL is never true and would drop it.
            stmt += "AND SdTransactions.StorageAreaID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL " +
                    "AND (AccountID <> 1 OR AccountID IS NULL) GROUP BY SdTransactions.ProductID ORDER BY qty ASC, Amount ASC";
                        
            // The two date bounds are bound to the @StartDate and @EndDate placeholders; pProducts
            // is the only value built into the statement text.
            var parameters = new List<GarletorUtils.Structs.DBParam>();
            GarletorUtils.Structs.DBParam param = new GarletorUtils.Structs.DBParam();
            param.Name = "@StartDate";
            param.DBType = System.Data.DbType.DateTime;
            param.Value = pStartDate.Date;
            parameters.Add(param);

            param = new GarletorUtils.Structs.DBParam();
            param.Name = "@EndDate";
            param.DBType = System.Data.DbType.DateTime;
            param.Value = pEndDate;
            parameters.Add(param);
            
            var result = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(stmt, parameters));

            decimal totalAmount = 0;
            foreach (System.Data.DataRow r in result.Rows)
            {
                // Column 0 is the ProductID; the name, bulk flag and measurement type come from
                // the cached product rather than from the query.
                GarletorUtils.SdhProduct product = GarletorUtils.GarletorCache.GetProduct(SBase.Utils.SQLObjectGetId(r[0]));

                this.excelView.setCellValue(this.row, 1, product.Name);
                decimal qty = Convert.ToDecimal(r.ItemArray[1]);
                // Bulk quantities are scaled before display: millilitre products are divided by
                // 1000 (2500 becomes 2.5), and every other measurement type by 1000000 (3000000
                // becomes 3).
                if (product.IsBulkProduct)
                {
                    if (product.MeasurementTypeID == (int)MeasurementTypes.Millilitres) qty = qty / 1000;
                    else qty = qty / 1000000;
                }

                // The quantity is written as text, the number followed by " x " and the product's
                // measurement string, so this column is not numeric in the sheet.
                this.excelView.setCellValue(this.row, 2, qty.ToString() + " x " + GarletorUtils.GarletorCache.GetProductMeasurementString(product));
                // Column 3 shows AmountExcl, and the total adds the same value, so the total row
                // equals the sum of the amounts shown above it.
                this.excelView.setCellValue(this.row, 3, Convert.ToDecimal(r[3]));
                totalAmount += Convert.ToDecimal(r[3]);
                this.row++;
            }

            // Leaves one blank row before the total; with three products the data fills rows 2 to
            // 4, row 5 stays empty and the total lands on row 6.
            this.row++;

            this.excelView.setRowFontBold(this.row);
            this.excelView.setCellAlignment(this.row, 2, System.Windows.Forms.HorizontalAlignment.Right);
            this.excelView.setCellValue(this.row, 2, "Total :");
            this.excelView.setCellAlignment(this.row, 3, System.Windows.Forms.HorizontalAlignment.Right);
            this.excelView.setColFormat(3, this.excelView.getCurrencyFormat());
            this.excelView.setCellValue(this.row, 3, totalAmount);

            // With five arguments only the first ConvertFromExcel overload matches, so the
            // subheader texts travel as the report's descriptions and its subheader list is empty.
            // The adjusted end date, not the one entered, is passed on.
            var report = ReportConverter.Converter.ConvertFromExcel(this.excelView, reportHeader, subheaders, pStartDate, pEndDate);
            return report;
        }
    }
}
