/*
 * Builds a stock loss spreadsheet for a date range in two sections, each with its own total, then
 * converts it into a Report stamped with that range. The first section lists GarletorStockLoss
 * entries, using the linked transaction's cost or, when that is not positive, a cost rebuilt from
 * the product, its master product or its recipe ingredients. The second lists stock takes where
 * the recorded units fell below the available balance, valuing the shortfall from the stored
 * variance cost, the stored cost price or the product cost. Both sections share one date parameter
 * list, pass quantities through GarletorCache.doStockProductFractionUnits, and show values negated
 * as loss.
 */
using ClosedXML.Excel;
using Newtonsoft.Json;
using GarletorUtils;
using GarletorUtils.Enums;
using System;
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;
using System.IO.Compression;
using TorteBex.ReportConverter;
using DatabaseHandlers;
using GarletorUtils.Structs;

namespace TorteBex.POS_And_Stock
{
    public class StockLoss
    {
        #region Private Properties
        /// <summary>
        /// Worksheet and cursor for the current call; StockLossReport recreates the sheet and
        /// resets row and col at its start.
        /// </summary>
        private ClosedXML excelView;
        private int row;
        private int col;
        #endregion
        public Report StockLossReport(DateTime pStartDate, DateTime pEndDate)
        {
            string mName;
            List<string> mFilters = new List<string>();

            mName = "Stock Loss";
            mFilters.Add("This report displays a list of all stock loss entries that were recorded in the user selected time period.");
            mFilters.Add("Stock losses occur where negative variances exist when stock takes are completed or when charges are reversed in your POS and not returned into stock.");
            excelView = new ClosedXML("Stock Loss");

            row = 1;
            col = 1;
            excelView.setRowFontBold(row);
            excelView.setColWidth(col, 16);
            excelView.setColFontSize(col, 8);
            excelView.setColFormat(col, "dd/MM/yyyy");
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Date");

            col++;
            excelView.setColWidth(col, 17);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product");

            col++;
            excelView.setColWidth(col, 17);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product Description");

            col++;
            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellValue(row, col, "Quantity");

            col++;
            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            // Untitled column 5 holds the fractional part returned by doStockProductFractionUnits,
            // together with the master product's measurement.
            excelView.setCellValue(row, col, "");

            col++;
            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Reason");

            col++;
            excelView.setColWidth(col, 15);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Value (Tax Excl.)");

            // The start is midnight of the start day and the end is one second before midnight
            // after the end day, whatever times are passed in. For example, a range of the 1st to
            // the 5th covers up to the 5th at 23:59:59. Both queries reuse this list.
            List<DBParam> dbParams = new List<DBParam>
            {
                new DBParam
                {
                    Name = "@StartDate",
                    DBType = DbType.DateTime,
                    Value = pStartDate.Date
                },
                new DBParam
                {
                    Name = "@EndDate",
                    DBType = DbType.DateTime,
                    Value = pEndDate.Date.AddDays(1).AddSeconds(-1)
                }
            };

            // The loop reads columns by index: 0 product ID, 3 quantity with null as 0, 4 creation
            // date, 5 reason, and 6 the cost price of the linked SdTransactions row.
            string lQuery = "SELECT ProductID,StorageAreaID,PosTabID,ISNULL(Quantity,0),DateCreated,Reason," +
                "(SELECT T.CostPrice FROM SdTransactions T WITH (NOLOCK) WHERE T.TransactionId = GarletorStockLoss.TransactionId) " +
                "FROM GarletorStockLoss WHERE DateCreated>=@StartDate AND DateCreated<=@EndDate";

            DataTable lStockTransactions = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lQuery, dbParams));
            // Leaves a blank line after the header, so the section title lands on row 3.
            row++;
            row++;
            excelView.setRowFontBold(row);
            excelView.setColWidth(1, 15);
            excelView.setColFontSize(1, 8);
            excelView.setCellValue(row,1,"Voided POS Transactions");
            row++;
            decimal lTotalValue = 0;
            foreach (DataRow lTransaction in lStockTransactions.Rows)
            {
                // The product is taken from the cache by the stored ID, and its flags decide which
                // costing path below applies.
                SdhProduct lProduct = GarletorCache.GetProduct(SBase.Utils.SQLObjectGetId(lTransaction[0]));
                decimal lTransValue = SBase.Utils.SQLObjectGetDecimal(lTransaction[6]);
                // A stored cost of zero or less triggers a rebuild from product data; a positive
                // stored cost is used as is.
                if (lTransValue <= 0)
                {
                    #region POS Sale Transactions
                    // A small product cut from a master costs its share of the master's cost:
                    // SalesQuantity over the master's content, which is 1000 for liquid, 1000000
                    // for solid, or else the master's SalesQuantity. For example, a liquid master
                    // costing 100 with SalesQuantity 250 gives 25 per unit, and a quantity of 2
                    // gives 50. The quantity goes through Convert.ToInt32, so fractions are
                    // rounded to whole units.
                    if (lProduct.IsSmallProduct && lProduct.MasterProductID > 0 && lProduct.SalesQuantity > 0) //is the product part of a larger bulk product?
                    {
                        SdhProduct lMasterProd = GarletorCache.GetProduct(lProduct.MasterProductID);
                        decimal lMasterProdQty;
                        switch ((MeasurementTypes)lMasterProd.MeasurementTypeID)
                        {
                            case MeasurementTypes.Liquid:
                                lMasterProdQty = 1000;
                                break;
                            case MeasurementTypes.Solid:
                                lMasterProdQty = 1000000;
                                break;
                            default:
                                lMasterProdQty = lMasterProd.SalesQuantity;
                                break;
                        }
                        lTransValue = (lMasterProd.CostPrice) * (lProduct.SalesQuantity / lMasterProdQty) * Convert.ToInt32(lTransaction[3]);
                    }
                    else if (lProduct.IsRecipe)
                    {

                        // Ingredient IDs and quantities are looked up with the loss date passed
                        // in.
                        int[] recipePriceStructs = Recipes.GetRecipeProductIDs(lProduct.ProductID, SBase.Utils.SQLObjectGetDateTime(lTransaction[4]));
                        foreach (int lRecipeProduct in recipePriceStructs)
                        {
                            SdhProduct lProductRecipe = GarletorCache.GetProduct(lRecipeProduct);
                            decimal lSaleUnits = Recipes.GetRecipeProductQty(lProduct.ProductID, lRecipeProduct, SBase.Utils.SQLObjectGetDateTime(lTransaction[4]));
                            // Turns the ingredient quantity into sale units. Bulk liquid divides
                            // by 1000 and bulk solid by 1000000, while a small product divides by
                            // its SalesQuantity; for example, 660 with SalesQuantity 330 gives 2
                            // units.
                            if (lProductRecipe.IsBulkProduct)
                            {
                                switch ((MeasurementTypes)lProductRecipe.MeasurementTypeID)
                                {
                                    case MeasurementTypes.Liquid:
                                        lSaleUnits = lSaleUnits / 1000;
                                        break;
                                    case MeasurementTypes.Solid:
                                        lSaleUnits = lSaleUnits / 1000000;
                                        break;
                                }
                            }
                            else if (lProductRecipe.IsSmallProduct && lProductRecipe.SalesQuantity > 0)
                            {
                                lSaleUnits = lSaleUnits / lProductRecipe.SalesQuantity;
                            }
                            // Ingredient costs are added onto lTransValue, which still holds the
                            // stored value read above. Each ingredient's cost times its units
                            // times the loss quantity accumulates into that total.
                            if (lProductRecipe.IsSmallProduct && lProductRecipe.MasterProductID > 0 && lProductRecipe.SalesQuantity > 0) //is the product part of a larger bulk product?
                            {
                                SdhProduct lMasterProd = GarletorCache.GetProduct(lProductRecipe.MasterProductID);
                                decimal lMasterProdQty;
                                switch ((MeasurementTypes)lMasterProd.MeasurementTypeID)
                                {
                                    case MeasurementTypes.Liquid:
                                        lMasterProdQty = 1000; ;
                                        break;
                                    case MeasurementTypes.Solid:
                                        lMasterProdQty = 1000000;
                                        break;
                                    default:
                                        lMasterProdQty = lMasterProd.SalesQuantity;
                                        break;
                                }
                                // Uses the same master share as for a plain small product, scaled
                                // by the ingredient's sale units.
                                lTransValue += (lMasterProd.CostPrice) * (lProductRecipe.SalesQuantity / lMasterProdQty) * lSaleUnits * Convert.ToInt32(lTransaction[3]);
                            }
                            else
                            {
                                lTransValue += lProductRecipe.CostPrice * lSaleUnits * Convert.ToInt32(lTransaction[3]);
                            }
                        }
                    }
                    else
                    { //no conversions or recipes required, simple product sale           
                        // A plain product costs its cost price times the whole-number loss
                        // quantity.
                        lTransValue = lProduct.CostPrice * Convert.ToInt32(lTransaction[3]);
                    }
                    #endregion
                }

                // The date column shows only the day, in dd/MM/yyyy form.
                excelView.setCellValue(row, 1, SBase.Utils.SQLObjectGetDateTime(lTransaction[4]).ToString("dd/MM/yyyy"));
                excelView.setCellValue(row, 2, lProduct.Name);
                excelView.setCellValue(row, 3, lProduct.Description);
                decimal lSoldQty = Convert.ToDecimal(lTransaction[3]);
                decimal lSoldFraction = 0;
                SdhProduct lMasterProduct = null;
                // May rewrite lSoldQty and set a fraction and a master product; columns 4 and 5
                // show the results with their measurement strings.
                GarletorCache.doStockProductFractionUnits(lProduct, ref lSoldQty, ref lSoldFraction, ref lMasterProduct);
                excelView.setCellValue(row, 4, lSoldQty.ToString("0.####") + " x " + GarletorCache.GetProductMeasurementString(lProduct));
                excelView.setCellValue(row, 5, lSoldFraction > 0 ? lSoldFraction.ToString("0.####") + (lMasterProduct != null ? " x " + GarletorCache.GetProductMeasurementString(lMasterProduct) : "") : "");
                excelView.setCellValue(row, 6, SBase.Utils.SQLObjectGetString(lTransaction[5]));
                excelView.setColFormat(7, excelView.getCurrencyFormat());
                // Written as text with up to four decimals and negated, so a loss shows as
                // negative; the running total keeps the positive sum.
                excelView.setCellValue(row, 7, (-lTransValue).ToString("0.####"));
                lTotalValue += lTransValue;

                row++;
            }
            row++;
            // The total row sits after one blank row, with its label in column 1 and the negated
            // sum in column 7.
            excelView.setRowFontBold(row);
            excelView.setCellValue(row, 1, "Total Value:");
            excelView.setColFormat(7, excelView.getCurrencyFormat());
            excelView.setCellValue(row, 7, (-lTotalValue).ToString("0.####"));

            // Selects only stock takes with a negative variance, meaning recorded units below the
            // available balance, within the same date range.
            DataTable lStockTakeTransactions = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(
                "SELECT ProductID,StorageAreaID,BalanceAvailable,UnitsRecorded,StockTakeDateTime,Reason,CostPrice,VarianceCost FROM GarletorStockTake WITH (NOLOCK) WHERE StockTakeDateTime>=@StartDate AND StockTakeDateTime<=@EndDate AND (UnitsRecorded - BalanceAvailable) < 0",
                dbParams));

            row++;
            row++;
            excelView.setRowFontBold(row);
            excelView.setColWidth(1, 15);
            excelView.setColFontSize(1, 8);
            excelView.setColAlignment(1, HorizontalAlignment.Left);
            excelView.setCellValue(row, 1, "Stock Take Variances");
            row++;
            lTotalValue = 0;
            foreach (DataRow lTransaction in lStockTakeTransactions.Rows)
            {
                SdhProduct lProduct = GarletorCache.GetProduct(SBase.Utils.SQLObjectGetId(lTransaction[0]));
                // Gives the shortfall as a positive number; for example, a balance of 5000 with
                // 3500 recorded gives 1500.
                decimal lSoldQty = Convert.ToDecimal(lTransaction[2]) - Convert.ToDecimal(lTransaction[3]);
                decimal lPrice = lProduct.CostPrice;

                // Price priority is the stored VarianceCost, then the stored CostPrice, then the
                // product's cost from the cache.
                if (lTransaction["VarianceCost"] != System.DBNull.Value)
                {
                    lPrice = Convert.ToDecimal(lTransaction["VarianceCost"]);
                }
                else if (lTransaction["CostPrice"] != System.DBNull.Value)
                {
                    lPrice = Convert.ToDecimal(lTransaction["CostPrice"]);
                }
                decimal lPriceTotal = lPrice * lSoldQty;
                // Bulk products convert from base units: liquid divides both value and quantity by
                // 1000, and solid by 1000000. For example, 1500 short at a price of 40 gives
                // 60000, which becomes 60 with a quantity of 1.5. Other liquid or solid products
                // with a positive SalesQuantity divide both figures by it; anything else keeps the
                // raw figures.
                if (lProduct.IsBulkProduct)
                {
                    if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Liquid)
                    {
                        lPriceTotal = lPriceTotal / 1000;
                        lSoldQty = lSoldQty / 1000;
                    }
                    else if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Solid)
                    {
                        lPriceTotal = lPriceTotal / 1000000;
                        lSoldQty = lSoldQty / 1000000;
                    }
                }
                else if (lProduct.SalesQuantity > 0)
                {
                    if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Liquid || lProduct.MeasurementTypeID == (int)MeasurementTypes.Solid)
                    {
                        lPriceTotal = lPriceTotal / lProduct.SalesQuantity;
                        lSoldQty = lSoldQty / lProduct.SalesQuantity;
                    }
                }

                // Unlike the first section, the date is written with default formatting, so its
                // time of day shows.
                excelView.setCellValue(row, 1, SBase.Utils.SQLObjectGetDateTime(lTransaction[4]).ToString());
                excelView.setCellValue(row, 2, lProduct.Name);
                excelView.setCellValue(row, 3, lProduct.Description);
                decimal lSoldFraction = 0;
                SdhProduct lMasterProduct = null;
                GarletorCache.doStockProductFractionUnits(lProduct, ref lSoldQty, ref lSoldFraction, ref lMasterProduct);
                excelView.setCellValue(row, 4, lSoldQty.ToString("0.####") + " x " + GarletorCache.GetProductMeasurementString(lProduct));
                excelView.setCellValue(row, 5, lSoldFraction > 0 ? lSoldFraction.ToString("0.####") + (lMasterProduct != null ? " x " + GarletorCache.GetProductMeasurementString(lMasterProduct) : "") : "");
                string lReason = SBase.Utils.SQLObjectGetString(lTransaction[5]);
                // An empty reason is shown as "Stock Variance".
                excelView.setCellValue(row, 6, lReason == "" ? "Stock Variance" : lReason);
                excelView.setColFormat(7, excelView.getCurrencyFormat());
                excelView.setCellValue(row, 7, (-lPriceTotal).ToString("0.####"));
                // The total restarts at 0 for this section; like the first, it sums positive
                // values and is written negated.
                lTotalValue += lPriceTotal;
                row++;
            }

            row++;
            excelView.setRowFontBold(row);
            excelView.setCellValue(row, 1, "Total Value:");
            excelView.setColFormat(7, excelView.getCurrencyFormat());
            excelView.setCellValue(row, 7, (-lTotalValue).ToString("0.####"));

            // The report dates are the requested start and end.
            return Converter.ConvertFromExcel(excelView, mName, mFilters, pStartDate, pEndDate);

        }

    }
}
