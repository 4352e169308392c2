/*
 * Builds a spreadsheet with one block per recipe, then converts it into a Report. Each block lists
 * the recipe's ingredients with quantity and cost, followed by lines for cost, selling price,
 * gross profit and GP%. The selling price comes from the current month's rate row for the venue's
 * default rate name, picking today's entry from a comma-separated list. recipeTotalCostPrice sums
 * ingredient costs and getTaxPercent reads the product type's tax rate; both feed
 * GarletorCache.CalculateAmountsFromPriceIncl, whose tax-excluded price and GP% are written out.
 * Each block's detail rows are grouped so they can be collapsed under the recipe name.
 */
using ClosedXML.Excel;
using Newtonsoft.Json;
using GarletorUtils;
using GarletorUtils.Enums;
using GarletorUtils.Structs;
using System;
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;
using System.IO.Compression;
using TorteBex.ReportConverter;
using DatabaseHandlers;
namespace TorteBex.POS_And_Stock
{
    public class RecipeProducts
    {
        #region Private Properties
        /// <summary>
        /// Worksheet and cursor for the current call; RecipeProductsReport recreates the sheet and
        /// resets row and col at its start.
        /// </summary>
        private ClosedXML excelView;
        private int col;
        private int row;
        #endregion

        public Report RecipeProductsReport()
        {
            int lRateNameID = GarletorCache.ActiveVenue.DefaultRateNameID;
            string mName;
            List<string> mFilters = new List<string>();
            mName = "Recipe Products";
            mFilters.Add("This report displays a list of each recipe with the Cost Price, Selling Price and GP%. \nAlong with any products linked to that recipe.");

            excelView = new ClosedXML("Recipe Products");
            col = 1;
            row = 1;
            // Two row steps per recipe leave a blank line before each recipe header, so the first
            // header lands on row 3.
            foreach (RecipeStruct recipe in Recipes.LoadAll(true, DateTime.Now))
            {
                col = 1;
                row++;
                row++;
                excelView.setRowFontBold(row);
                excelView.setRowFontSize(row, 10);
                excelView.setCellValue(row, col++, recipe.Name);
                excelView.setCellValue(row, col++, "Measurement");
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellValue(row, col++, "Cost Price (Excl.) ");
                row++;
                // First ingredient row, kept as the start of the grouped range that is closed
                // after the summary lines.
                int gr_orp = row;
                foreach (RecipeProductDetails recipeproduct in recipe.Products)
                {
                    col = 1;
                    SdhProduct product = GarletorCache.GetProduct(recipeproduct.ProductId);
                    // Ingredients whose product is not found in the cache write no row.
                    if (product != null)
                    {
                        string pr = string.Empty;
                        string pm = string.Empty;
                        decimal pqty = recipeproduct.Qty;
                        // Any exception here, such as a division by a zero SalesQuantity, is
                        // swallowed. The measurement cell is then written with whatever pr held at
                        // that point, often the empty string.
                        try
                        {
                            // Liquid and solid quantities switch to litres or kilograms from 1000
                            // upward; for example, a liquid quantity of 1500 becomes "1.5 litre",
                            // while anything below 1000 stays in ml or grams. Singular or plural
                            // "Unit" depends on whether Qty divided by the product's SalesQuantity
                            // exceeds 1. Other measurement types print the raw quantity and base
                            // the plural on Qty alone.
                            switch (GarletorCache.GetProductMeasurementType(recipeproduct.ProductId))
                            {
                                case MeasurementTypes.Liquid:
                                    if (pqty < 1000)
                                        pm = "ml";
                                    else if (pqty >= 1000)
                                    {
                                        pqty = recipeproduct.Qty / 1000;
                                        pm = "litre";
                                    }
                                    pr = pqty.ToString("0.##") + " " + pm + " - " + recipeproduct.Units.ToString("0.##") + (recipeproduct.Qty / product.SalesQuantity > 1 ? " Units" : " Unit");
                                    break;
                                case MeasurementTypes.Solid:
                                    if (pqty < 1000)
                                        pm = "gram";
                                    else if (pqty >= 1000)
                                    {
                                        pqty = recipeproduct.Qty / 1000;
                                        pm = "kg";
                                    }
                                    pr = pqty.ToString("0.##") + " " + pm + " - " + recipeproduct.Units.ToString("0.##") + (recipeproduct.Qty / product.SalesQuantity > 1 ? " Units" : " Unit");
                                    break;
                                default:
                                    pr = pqty.ToString("0.##") + " - " + (recipeproduct.Qty > 1 ? " Units" : " Unit");
                                    break;
                            }
                        }
                        catch
                        {
                        }
                        excelView.setCellValue(row, col++, product.Name);
                        excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Left);
                        excelView.setCellValue(row, col++, pr);
                        excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                        excelView.setCellFormat(row, col, excelView.getCurrencyFormat());
                        // The line cost is the ingredient's cost price times its unit count, the
                        // same product that recipeTotalCostPrice sums.
                        excelView.setCellValue(row, col++, recipeproduct.CostPrice * recipeproduct.Units);
                        row++;
                    }
                }
                row++;
                decimal selling_price = 0;
                bool isPriceIncl = false;
                decimal priceCostTotal = 0;
                // Reads at most one active rate row: the recipe's own ID as ProductID, the current
                // month and year, and the venue's default rate name.
                string lquery = "SELECT TOP 1 SdMonthRates.Unit, GarletorProducts.IsTaxable ";
                lquery += " FROM SdMonthRates ";
                lquery += " LEFT JOIN GarletorProducts GarletorProducts ON SdMonthRates.ProductID=GarletorProducts.ProductID ";
                lquery += " WHERE SdMonthRates.ProductID=" + recipe.RecipeID.ToString();
                lquery += " AND SdMonthRates.MonthVal=" + DateTime.Now.Month.ToString() ;
                lquery += " AND SdMonthRates.YearVal=" + DateTime.Now.Year.ToString() ;
                lquery += " AND SdMonthRates.RateNameID=" + lRateNameID.ToString();
                lquery += " AND SdMonthRates.IsActive=" + DatabaseHandler.SQLBoolean(true);

                DataTable lResult = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(lquery, ""));
                foreach (DataRow lRecord in lResult.Rows)
                {
                    // Unit holds one comma-separated price per day of the month, so index Day - 1
                    // picks today's; on the 3rd it takes the third entry. Only the first row is
                    // read. With no row, the selling price stays 0 and isPriceIncl stays false.
                    // The row's IsTaxable value becomes isPriceIncl.
                    selling_price = Convert.ToDecimal(SBase.Utils.SQLObjectGetString(lRecord[0]).Split(Convert.ToChar(","))[DateTime.Now.Day - 1]);
                    isPriceIncl = SBase.Utils.SQLGetObjectBoolean((lRecord[1]));
                    break;
                }

                // This total is already rounded to two decimals, so the cost line and the gross
                // profit use the same rounded figure.
                priceCostTotal = recipeTotalCostPrice(recipe);
                GarletorCache.CalculationType lCalc = GarletorCache.CalculateAmountsFromPriceIncl(selling_price, priceCostTotal, getTaxPercent(recipe.ProductTypeID), isPriceIncl);

                col = 2;
                excelView.setRowFontBold(row);
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellValue(row, col++, "Recipe Cost Price (Excl.): ");
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellFormat(row, col, excelView.getCurrencyFormat());
                excelView.setCellValue(row, col++, priceCostTotal);
                row++;
                col = 2;
                excelView.setRowFontBold(row);
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellValue(row, col++, "Recipe Selling Price (Incl.): ");
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellFormat(row, col, excelView.getCurrencyFormat());
                // This and the following value cells don't advance col; each summary line resets
                // col to 2 anyway.
                excelView.setCellValue(row, col, selling_price);
                row++;
                col = 2;
                excelView.setRowFontBold(row);
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellValue(row, col++, "Recipe Selling Price (Excl.): ");
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellFormat(row, col, excelView.getCurrencyFormat());
                excelView.setCellValue(row, col, lCalc.mPriceExcl);
                row++;
                col = 2;
                excelView.setRowFontBold(row);
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellValue(row, col++, "Recipe Gross Profit (Excl.): ");
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellFormat(row, col, excelView.getCurrencyFormat());
                // Gross profit is the tax-excluded selling price less the rounded total cost; for
                // example, 50.00 minus 18.40 gives 31.60.
                excelView.setCellValue(row, col, lCalc.mPriceExcl - priceCostTotal);
                row++;
                col = 2;
                excelView.setRowFontBold(row);
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                excelView.setCellValue(row, col++, "Recipe Gross Profit % (Excl.): ");
                excelView.setCellAlignment(row, col, System.Windows.Forms.HorizontalAlignment.Right);
                // Written as text with a trailing percent sign, so this cell is not numeric.
                excelView.setCellValue(row, col, lCalc.mGpPercentage.ToString("0.00") + "%");
                row++;
                // Groups from the first ingredient row through the last summary line, leaving the
                // recipe header outside the group.
                excelView.group(gr_orp, row - 1);
            }
            for (int x = 0; x < 4; x++)
                excelView.setColWidth(x, 20);

            // Both report dates are the time of conversion.
            return Converter.ConvertFromExcel(excelView, mName, mFilters, DateTime.Now, DateTime.Now);
        }

        #region Private Functions
        /// <summary>
        /// Sums CostPrice times Units over the ingredients, then rounds to two decimals by
        /// formatting with "0.00" and parsing the result back. For example, 1.234 plus 2.5 gives
        /// 3.734, which is stored as 3.73. A recipe with no ingredients yields 0.
        /// </summary>
        private decimal recipeTotalCostPrice(RecipeStruct pRecipe)
        {
            decimal lValue = 0;
            if (pRecipe.Products.Count > 0)
            {
                foreach (RecipeProductDetails recipeproduct in pRecipe.Products)
                {
                    lValue += Convert.ToDecimal(recipeproduct.CostPrice * recipeproduct.Units);
                }
            }
            return Convert.ToDecimal(lValue.ToString("0.00"));
        }
        /// <summary>
        /// Reads the tax percentage linked to a product type. With several rows, the last one read
        /// wins; with no rows, or an empty value, the result is 0.
        /// </summary>
        private decimal getTaxPercent(int productTypeID)
        {
            decimal value = 0;
            string query = "SELECT Percentage ";
            query += "FROM GarletorTaxes sdt INNER JOIN SxProductTypeTax sxt ON sdt.TaxID = sxt.TaxID ";
            query += "WHERE sxt.ProductTypeID = " + productTypeID.ToString();
            DataTable lResult = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(query, ""));
            foreach (DataRow lRecord in lResult.Rows)
            {
                value = lRecord[0].ToString().Length > 0 ? decimal.Parse(lRecord[0].ToString()) : 0;
            }
            return value;
        }
        #endregion
    }
}
