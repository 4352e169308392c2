/*
 * Builds a "top N products by gross profit" report: it queries grouped sales transactions for a
 * date window, writes the first N rows into a three-column ClosedXML sheet, and converts that
 * sheet into a Report with a title and description lines. One public method runs every step in
 * order: header row, SQL with a chosen date column, parameter binding, the row loop, then
 * conversion. The sheet and the row/column cursors are instance fields, reset at the start of each
 * call and advanced as cells are written. Each profit cell comes from the first non-null of two
 * SQL columns, or else from a fallback cost calculation for smaller-unit products.
 */
using System;
using System.Collections.Generic;
using TorteBex.ReportConverter;
using System.Data;
using DatabaseHandlers;
using GarletorUtils.Structs;
using System.Windows.Forms;
using GarletorUtils;
using GarletorUtils.Enums;
using SBase;

namespace TorteBex.POS_And_Stock
{
    public class HighestProfitItems
    {
        /// <summary>
        /// Sheet filled by the current call; recreated on every call and passed to the converter at
        /// the end.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// Write cursor: row 1 holds the headers, then row moves down one per product, plus two
        /// more when the smaller-unit subheader is inserted.
        /// </summary>
        int row;
        int col;

        /// <summary>
        /// pProducts caps how many result rows are written, and zero or a negative value leaves
        /// only the header row; pByCreated picks DateCreated over DateEffective for the date
        /// filter.
        /// </summary>
        public Report HighestProfitItemsReport(DateTime pStartDate, DateTime pEndDate, bool pByCreated, int pProducts)
        {
            // Makes the end day inclusive: day D at 00:00 becomes D 23:59:59. This adjusted value
            // is also what the converter receives as the report's end date.
            pEndDate = pEndDate.AddDays(1).AddSeconds(-1);
            var descs = new List<string>();
            string theQuery;
            List<DBParam> theParams;
            DataSet resultSet;
            DataTable resultTable;
            string title = "Top " + pProducts.ToString() + " Highest Profit Products";
            descs.Add("This report displays a list of the highest profit generating products within a user specified period; ordered by the products with the highest profit first.");
            descs.Add("The gross profit is calculated as follows : (Total Selling Amount) - (Average Cost price per unit x Quantity sold).");
            descs.Add("User can specify the number of products to show on the report (e.g. top 3 products only).");
            excelView = new ClosedXML("Top " + pProducts.ToString() + " Highest Profit Products");
            row = 1;
            col = 1;
            excelView.setRowFontBold(row);

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Qty Sold");
            col++;

            excelView.setColWidth(col, 15);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Gross Profit (Excl.)");

            row++;



            theParams = new List<DBParam>();

            // The loop reads result columns by position, so their order matters: 0 product id, 1
            // quantity sold, 2 profit estimated from the average goods-received unit price, 3
            // sales total, 5 sales minus cost, 6 that amount minus Tax1. Sorting by IsSmallProduct
            // ascending puts regular products first, which lets a single subheader separate the
            // smaller-unit group.
            theQuery = "SELECT trans.ProductID      " +
                        "   ,SUM(trans.Quantity) " +
                        "   ,((AVG(Amount)-((SELECT AVG(UnitPrice) FROM GarletorGoodsReceivedDetail WHERE ProductID=trans.ProductID)))*(COUNT(trans.ProductID))) AS profit       " +
                        "  ,SUM(Amount)      " +
                        "   ,prod.IsSmallProduct    " +
                        "   ,(SUM(Amount) - SUM(trans.CostPrice*Quantity)) as Profit2   " +
                        "   ,(SUM(Amount) - SUM(trans.CostPrice*Quantity)) - SUM(trans.Tax1) as Profit3" +
                        " FROM SdTransactions AS trans  " +
                        " INNER JOIN GarletorProducts AS prod ON prod.ProductID = trans.ProductID    " +
                        " WHERE trans.ProductID IN  " +
                        " (SELECT ProductID FROM GarletorProducts   " +
                        "    WHERE (StockItem=" + DatabaseHandler.SQLBoolean(true) + "" +
                            " OR IsRecipe = " + DatabaseHandler.SQLBoolean(true) + "" +
                            " OR IsSmallProduct=" + DatabaseHandler.SQLBoolean(true) + " )" +
                        " AND IsBulkProduct = " + DatabaseHandler.SQLBoolean(false) + ")       ";

            // Only one date column filters the window, so a transaction can fall inside or outside
            // depending on the flag.
            if (pByCreated)
            {
                theQuery += " AND trans.DateCreated>=@StartDate " +
                         " AND trans.DateCreated<=@EndDate ";
            }
            else
            {
                theQuery += " AND trans.DateEffective>=@StartDate  " +
                        " AND trans.DateEffective<=@EndDate ";
            }

            // Excludes rows with no storage area, cancelled rows and account 1. The final sort is
            // by Profit2, with profit as the tie-breaker.
            theQuery += " AND trans.StorageAreaID IS NOT NULL       " +
                     "  AND trans.Cancel_TransactionID IS NULL  " +
                     "  AND (trans.AccountID <> 1 OR AccountID IS NULL) " +
                     "  GROUP BY trans.ProductID,prod.ProductID,prod.ProfitMargin,prod.IsSmallProduct  " +
                    "   ORDER BY prod.IsSmallProduct ASC,Profit2 DESC, profit DESC";


            DBParam startDate = new DBParam
            {
                Name = "@StartDate",
                DBType = DbType.DateTime,
                Value = pStartDate.Date
            };
            theParams.Add(startDate);
            // Takes the date part of the already adjusted end and extends it again; for a midnight
            // input this gives the same D 23:59:59.
            DBParam endDate = new DBParam
            {
                Name = "@EndDate",
                DBType = DbType.DateTime,
                Value = pEndDate.Date.AddDays(1).AddSeconds(-1)
            };
            theParams.Add(endDate);
            resultSet = HelperClass.GetDataSet2(theQuery, theParams);
            resultTable = HelperClass.GetDataSetTable(resultSet);

            bool headerIseted = true;
            // Stops at whichever is smaller, pProducts or the number of result rows.
            for (int pDx = 0; pDx < pProducts; pDx++)
            {
                if (pDx >= resultTable.Rows.Count)
                {
                    break;
                }

                decimal quantity = Convert.ToDecimal(resultTable.Rows[pDx].ItemArray[1]);
                excelView.setCellAlignment(row, 3, HorizontalAlignment.Right);
                SdhProduct product = GarletorCache.GetProduct(SBase.Utils.SQLObjectGetId(resultTable.Rows[pDx].ItemArray[0]));

                // Runs at most once per call: it leaves a blank row, writes the bold label on the
                // next row, and then writes the product on the row after that. It depends on the
                // ORDER BY to keep the smaller-unit products together.
                if (product.IsSmallProduct && product.MasterProductID>0)
                {
                    if (headerIseted)
                    {
                        col = 1;
                        row += 1;
                        excelView.setRowFontBold(row);
                        excelView.setCellValue(row, col, "Smaller Unit Product");
                        row += 1;
                        excelView.setCellAlignment(row, 3, HorizontalAlignment.Right);
                        headerIseted = false;
                    }
                }
                excelView.setCellValue(row, 1, product.Name);
                excelView.setCellValue(row, 2, quantity.ToString() + " x " + GarletorCache.GetProductMeasurementString(product));

                excelView.setColFormat(3, excelView.getCurrencyFormat());

                // Prefers column 6 (profit net of Tax1) and falls back to column 2 when the SQL
                // returns NULL.
                if (resultTable.Rows[pDx].ItemArray[6] != DBNull.Value)
                {
                    excelView.setCellValue(row, 3, Convert.ToDecimal(resultTable.Rows[pDx].ItemArray[6]));

                }
                else if (resultTable.Rows[pDx].ItemArray[2] != DBNull.Value)
                {
                    excelView.setCellValue(row, 3, Convert.ToDecimal(resultTable.Rows[pDx].ItemArray[2]));
                }
                else if (product.IsSmallProduct && product.MasterProductID > 0)
                {
                    // Fallback cost per small unit is the master's average price scaled by
                    // small/big quantity. For example, a non-bulk master with SalesQuantity 24 and
                    // average price 48, with a small product of SalesQuantity 1, gives 48 × 1/24 =
                    // 2; with sales of 100 for 30 units the cell shows 100 − 60 = 40.
                    SdhProduct masterProduct = GarletorCache.GetProduct(product.MasterProductID);
                    decimal divisionStockBig = 0;
                    decimal divisionStockSmalll = 0;
                    if (masterProduct.IsBulkProduct)
                    {
                        if (masterProduct.MeasurementTypeID == (int)MeasurementTypes.Millilitres) // Convert KG to gram
                            divisionStockBig = 1000;
                        else if (masterProduct.MeasurementTypeID == (int)MeasurementTypes.Milligrams)
                            divisionStockBig = 1000000;
                            
                    }
                    else
                    {
                        divisionStockBig = masterProduct.SalesQuantity;
                    }

                     // A zero or negative small quantity counts as 1, and on the next line a big
                     // divisor of zero or less also becomes 1. A bulk master of any other
                     // measurement type therefore leaves the divisor at 1.
                     divisionStockSmalll = product.SalesQuantity <= 0 ? 1 : product.SalesQuantity;
                        

                    decimal averageCost = SdhProduct.GetProductAveragePrice(product.MasterProductID) * (divisionStockSmalll /(divisionStockBig <= 0 ? 1:divisionStockBig));

                    decimal cost = Convert.ToDecimal(resultTable.Rows[pDx].ItemArray[3]) - (quantity * averageCost);
                    excelView.setColFormat(3, excelView.getCurrencyFormat());
                    excelView.setCellValue(row, 3, cost);
                    
                }
                else
                {
                    // No source of cost was available, so the cell shows red text instead of a
                    // number.
                    excelView.setCellFontColor(row, 3, System.Drawing.Color.Red);
                    excelView.setCellValue(row, 3, "No cost price");
                }

                row += 1;
            }
             

            // The title and descriptions go with the sheet, and the caller gets the converted
            // Report back.
            return ReportConverter.Converter.ConvertFromExcel(excelView, title, descs, pStartDate, pEndDate);
        }
    }
}
