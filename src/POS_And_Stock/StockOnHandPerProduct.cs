/*
 * Builds a stock-on-hand spreadsheet for the active venue's default rate and hands it to
 * ReportConverter, with one row for each product whose combined balance is non-zero.
 * StockOnHandPerProductReport writes the header row and queries products from goods on hand,
 * sorted so non-bulk products come before bulk ones. For each product it converts the balance into
 * sales units, smaller units and portions, and prices it against today's value from the current
 * month's rates. It also adds up cost, selling value and gross profit for a final totals row. The
 * helper methods load the month rates, look up a product type's tax percentage and take tax off a
 * rate price. The excelView, col and row fields hold the sheet and the write position between
 * steps, and each call resets them.
 */
using SBase;
using GarletorUtils;
using GarletorUtils.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace TorteBex.POS_And_Stock
{
    #region Stock On Hand Per Product Header - Total Details
    public class StockOnHandPerProduct
    {
        #region Variable Definitions
        /// <summary>
        /// The sheet being built. It is recreated at the start of each report call, so one instance
        /// can produce several reports one after another.
        /// </summary>
        ClosedXML excelView;
        /// <summary>
        /// 1-based column cursor. Headers and data cells both advance it with col++, so data writes
        /// must follow the same order as the headers.
        /// </summary>
        int col;
        /// <summary>
        /// 1-based row cursor. Row 1 holds the headers and product rows start below the Non-Bulk
        /// Products label.
        /// </summary>
        int row;
        #endregion

        /// <summary>
        /// Produces the report in one pass: headers, then one row per product, then a bold totals
        /// row two rows below the last product. Prices come from the default rate's values for
        /// today. A product with no price for today shows Not Specified and adds zero to the
        /// selling value and gross profit figures.
        /// </summary>
        public Report StockOnHandPerProductReport()
        {
            #region Variable Definitions
            // Every price in the report is read from this rate, and its description is shown among
            // the report parameters.
            int pRateNameID = GarletorCache.ActiveVenue.DefaultRateNameID;
            GarletorCache.CalculationType priceCalculation = new GarletorCache.CalculationType();
            string reportName;
            List<string> description = new List<string>();
            reportName = "Stock On Hand Per Products";
            description.Add("Rate Selected: " + SdhRateNames.getRateDescription(pRateNameID));
            excelView = new ClosedXML("Stock On Hand Per Products");
            col = 1;
            row = 1;
            bool first = true;
            // totals adds up cost value, grossProfitTotal adds up selling value (printed as Total
            // Selling Value) and getOut adds up gross profit amounts; all three feed the final
            // row.
            decimal totals = 0;
            decimal getOut = 0;
            decimal grossProfitTotal = 0;
            #endregion
            #region Headers
            // Only row 1 is made bold. Widths, font sizes, alignments and currency formats are set
            // on whole columns, so they also reach the data rows written later.
            excelView.setRowFontBold(row);

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product Description");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Units Available");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setCellValue(row, col, "Smaller Units Available");
            col++;


            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Portions Available");
            col++;

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Total Cost Value (Excl.)");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Average Cost Price (Excl.)");
            col++;


            excelView.setColWidth(col, 16);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Last Cost Price (Excl.)");
            col++;


            excelView.setColWidth(col, 28);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Total Selling Value (Excl.) / Smaller Unit");
            col++;

            excelView.setColWidth(col, 23);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Selling Price (Excl.) / Smaller Unit");
            col++;

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Total Selling Value (Excl.)");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Selling Price (Excl.)");
            col++;

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Gross Profit (Excl.) / Smaller Unit");
            col++;

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Gross Profit (Excl.)");
            col++;

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Gross Profit % / Smaller Unit");
            col++;

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Gross Profit % (Excl.)");
            #endregion

            // Leaves a blank row under the headers, writes the Non-Bulk Products label and moves
            // to the first data row. The query's sort puts non-bulk products first, so this label
            // heads them.
            row++;
            row++;
            excelView.setRowFontBold(row);
            excelView.setColFontSize(1, 8);
            excelView.setColAlignment(1, HorizontalAlignment.Left);
            excelView.setCellValue(row++, 1, "Non-Bulk Products");

            #region Variable Definition
            GarletorCache.CalculationType rCalc = new GarletorCache.CalculationType();
            SdhMonthRates monthRates = new SdhMonthRates();
            // Returns one row per product that has a goods-on-hand row with non-zero BalanceAvail,
            // sorted by IsBulkProduct and then Name. This sort is what lets a single flag switch
            // from the non-bulk section to the bulk section.
            DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT DISTINCT GarletorGoodsOnHand.ProductID,GarletorProducts.Name,GarletorProducts.IsBulkProduct FROM GarletorGoodsOnHand INNER JOIN GarletorProducts ON GarletorGoodsOnHand.ProductID = GarletorProducts.ProductID WHERE BalanceAvail <> 0" + " ORDER BY GarletorProducts.IsBulkProduct,GarletorProducts.Name", ""));
            #endregion
            // Rates are loaded for the current month and year, and only when at least one product
            // was found. Later lookups index into these values by the day of the month.
            if (dt.Rows.Count > 0) { loadMonthRates(ref monthRates, pRateNameID, DateTime.Now.Month, DateTime.Now.Year); }
            foreach (DataRow dr in dt.Rows)
            {
                col = 1;
                string strVal = "";
                string strVal2 = "";
                SdhProduct pAdjProd = null;
                // dr[0] is the ProductID. The balance is then recomputed across all storage areas
                // through SdhProducts.
                SdhProduct lProd = GarletorCache.GetProduct(dr[0].SQLObjectGetId());
                decimal lBalanceAvail = SdhProducts.GetCurrentBalanceInAllStorageAreas(lProd.ProductID);
                // lBalanceAvail0 keeps the raw balance in the product's base measure for the cost
                // calculations, while lBalanceAvail is converted below.
                decimal lBalanceAvail0 = lBalanceAvail;
                decimal lBalanceAvailSI = 0;
                #region Header
                // This runs before the balance check, so the label appears at the first bulk
                // product even when that product's combined balance is zero and it writes no row.
                if (first && lProd.IsBulkProduct == true)
                {
                    first = false;
                    row++; row++;
                    excelView.setRowFontBold(row);
                    excelView.setCellValue(row, col, "Bulk Products");
                    row++;
                }
                #endregion

                if (lBalanceAvail != 0)
                {
                    // Converts the base quantity to sales units: 3000 with SalesQuantity 750 gives
                    // 4. A product without a measurement type or sales quantity keeps the raw
                    // count.
                    if (lProd.MeasurementTypeID > 0 && lProd.SalesQuantity > 0)
                    {
                        lBalanceAvail = lBalanceAvail / lProd.SalesQuantity;
                    }

                    #region Conversions From Smaller Units
                    // lBalanceAvailSI counts stock in packs of the linked smaller-unit product: 4
                    // units of 750 with a smaller pack of 250 gives (4 × 750) / 250 = 12. Without
                    // a link, or when the smaller pack's sales quantity is not positive, it equals
                    // the sales-unit count.
                    if (lProd.SmallUnitsProductID > 0)
                    {
                        pAdjProd = GarletorCache.GetProduct(lProd.SmallUnitsProductID);
                        if (pAdjProd.SalesQuantity <= 0)
                        {
                            lBalanceAvailSI = lBalanceAvail;
                        }
                        else if (lProd.SalesQuantity > 0)
                        {
                            lBalanceAvailSI = (lBalanceAvail * lProd.SalesQuantity) / pAdjProd.SalesQuantity;
                        }
                        else
                        {
                            lBalanceAvailSI = lBalanceAvail / pAdjProd.SalesQuantity;
                        }
                    }
                    else
                    {
                        lBalanceAvailSI = lBalanceAvail;
                    }
                    #endregion

                    #region Bulk Product Conversions
                    // Bulk products are rescaled further, dividing by 1000 for millilitres and
                    // 1000000 for milligrams, so a value of 2500 for a millilitre product becomes
                    // 2.5.
                    if (lProd.IsBulkProduct == true)
                    {
                        if (lProd.MeasurementTypeID == (int)MeasurementTypes.Millilitres)
                        {
                            lBalanceAvail = lBalanceAvail / 1000;
                        }
                        else if (lProd.MeasurementTypeID == (int)MeasurementTypes.Milligrams)
                        {
                            lBalanceAvail = lBalanceAvail / 1000000;
                        }
                    }
                    #endregion

                    excelView.setCellValue(row, col++, lProd.Name);
                    excelView.setCellValue(row, col++, lProd.Description);
                    decimal lBalanceAvailP = 0;
                    // The balance, the portion count and the smaller-unit product are passed by
                    // reference. The two quantity columns print whatever values this call leaves
                    // in them.
                    GarletorCache.doStockProductFractionUnits(lProd, ref lBalanceAvail, ref lBalanceAvailP, ref pAdjProd);
                    strVal = "";
                    strVal2 = lBalanceAvail.ToString("0.00");
                    // UNITS products are cut to the whole part, not rounded: 4.756 becomes "4.76"
                    // and then "4". Other measures keep two decimals.
                    if (GarletorCache.GetProductMeasurementString(lProd).Trim().ToUpper() == "UNITS")
                    {
                        if (strVal2.Contains("."))
                        {
                            strVal = strVal2.Substring(0, strVal2.IndexOf("."));
                        }
                        else
                        {
                            strVal = strVal2;
                        }
                    }
                    else
                    {
                        strVal = strVal2;
                    }
                    excelView.setCellValue(row, col++, strVal + " x " + GarletorCache.GetProductMeasurementString(lProd));
                    // The smaller-unit count is printed with the smaller-unit product's measure
                    // when there is one, and as a bare number otherwise.
                    excelView.setCellValue(row, col++, lBalanceAvailP.ToString("0.00") + (pAdjProd != null ? " x " + GarletorCache.GetProductMeasurementString(pAdjProd) : ""));
                    string smallUnitProdName;
                    // Suffix for the Portions column: the smaller-unit product's name, or the
                    // product's measurement type when none is linked.
                    if (pAdjProd == null)
                    {
                        smallUnitProdName = " " + GarletorCache.GetProductMeasurementType(lProd.ProductID).ToString();
                    }
                    else
                    {
                        smallUnitProdName = " x " + pAdjProd.Name;
                    }

                    #region Portions Available ~ Column
                    // Millilitre products with a negative SmallUnitsProductID show portions as
                    // volume. Bulk stock is shown as litres; other stock is shown as a count times
                    // the pack size, e.g. 12 x 750 ml, or 12 x 1.5 litre for a 1500 pack.
                    if (lProd.MeasurementTypeID == (int)MeasurementTypes.Millilitres && lProd.SmallUnitsProductID < 0)
                    {
                        if (lProd.IsBulkProduct)
                        {
                            excelView.setCellValue(row, col++, (lBalanceAvailSI / 1000) + " x 1 litre");
                        }
                        else
                        {
                            excelView.setCellValue(row, col++, lBalanceAvailSI + " x " + (lProd.SalesQuantity < 1000 ? lProd.SalesQuantity + " ml" : (lProd.SalesQuantity / 1000) + " litre"));
                        }
                    }
                    else if (lProd.MeasurementTypeID == (int)MeasurementTypes.Milligrams && lProd.SmallUnitsProductID < 0)
                    {
                        if (lProd.IsBulkProduct)
                        {
                            excelView.setCellValue(row, col++, (lBalanceAvailSI / 1000000) + " x 1 kg");
                        }
                        else
                        {
                            // A pack below 1000 is shown in mg, from 1000 up to 999999 in g, and
                            // from 1000000 up in kg, so a 500000 pack reads 500 g.
                            excelView.setCellValue(row, col++, lBalanceAvailSI + " x " + (lProd.SalesQuantity < 1000000 ? (lProd.SalesQuantity > 999 ? (lProd.SalesQuantity / 1000) + " g" : lProd.SalesQuantity + " mg") : (lProd.SalesQuantity / 1000000) + " kg"));
                        }
                    }
                    else if (lBalanceAvailSI.ToString().Contains("."))
                    {
                        if (lBalanceAvailSI.ToString().Split(Convert.ToChar("."))[1].Length == 1)
                        {
                            excelView.setCellValue(row, col++, lBalanceAvailSI.ToString("0.0") + smallUnitProdName);
                        }
                        else
                        {
                            strVal = "";
                            strVal2 = lBalanceAvailSI.ToString("0.00");
                            if (GarletorCache.GetProductMeasurementString(lProd).Trim().ToUpper() == "UNITS")
                            {
                                if (strVal2.Contains("."))
                                {
                                    strVal = strVal2.Substring(0, strVal2.IndexOf("."));
                                }
                                else
                                {
                                    strVal = strVal2;
                                }
                            }
                            else
                            {
                                strVal = strVal2;
                            }
                            excelView.setCellValue(row, col++, strVal + smallUnitProdName);
                        }
                    }
                    else
                    {
                        excelView.setCellValue(row, col++, lBalanceAvailSI + smallUnitProdName);
                    }
                    #endregion

                    // Sets the quantity the average cost is multiplied by. Millilitre and gram
                    // products use sales units, or litres or kilograms when bulk (bulk 5000 ml
                    // gives 5); other measurement types use the raw balance.
                    decimal BalanceAvailCost = lBalanceAvail0;
                    switch (GarletorCache.GetProductMeasurementType(lProd.ProductID))
                    {
                        case MeasurementTypes.Millilitres:
                        case MeasurementTypes.Grams:
                            if (!GarletorCache.GetProduct(lProd.ProductID).IsBulkProduct)
                            {
                                BalanceAvailCost = lProd.SalesQuantity > 0 ? lBalanceAvail0 / lProd.SalesQuantity : lBalanceAvail0;
                            }
                            else
                            {
                                BalanceAvailCost = lBalanceAvail0 / (lProd.MeasurementTypeID == (int)MeasurementTypes.Millilitres ? 1000 : 1000000);
                            }
                            break;
                    }
                    // The average cost is looked up for the raw balance and multiplied by the
                    // converted quantity to give Total Cost Value.
                    decimal AvgCost = GarletorCache.GetAvgPrice(lProd, lBalanceAvail0);
                    decimal TotalCost = AvgCost * BalanceAvailCost;
                    decimal lLastPrice = SdhProduct.GetProductLastPrice(lProd.ProductID);
                    decimal taxPer = getTaxPercent(lProd.ProductTypeID);
                    // Today's rate price. mUnit is indexed by day of month minus one, so the 1st
                    // reads index 0. A product with no rate row yields 0, which later prints as
                    // Not Specified.
                    decimal lProductPrice = monthRates.mRateVals.Where(t => t.mProductID == lProd.ProductID).Select(t => t.mUnit[(DateTime.Now.Day - 1)]).FirstOrDefault();
                    // Takes the product type's tax off the rate price, so 115 at 15% gives 100.
                    lProductPrice = removeTax(lProductPrice, taxPer);
                    decimal AvgCostSmaller = 0;
                    decimal lLastPriceSmaller = 0;
                    decimal TotalCostSmaller = 0;

                    // Smaller-unit figures are worked out only when a smaller-unit product is
                    // linked. Otherwise they stay 0, so the smaller-unit selling columns show Not
                    // Specified and their gross profit is 0.
                    if (pAdjProd != null)
                    {
                        AvgCostSmaller = GarletorCache.GetAvgPrice(pAdjProd, lBalanceAvail0);
                        // smallest product: package/ bottle
                        AvgCostSmaller = 0;
                        // TotalCostSmaller scales the last cost price to one smaller pack. For
                        // non-bulk products it uses pack / SalesQuantity, e.g. 250 / 750 × 90 =
                        // 30. Bulk millilitre or gram products divide the pack size by 1000 or
                        // 1000000 instead.
                        decimal pSmallestPackSales = (pAdjProd.SalesQuantity > 0 ? pAdjProd.SalesQuantity : 0);
                        if (lProd.IsBulkProduct == true)
                        {
                            switch (((MeasurementTypes)lProd.MeasurementTypeID))
                            {
                                case MeasurementTypes.Millilitres:
                                    //ltr to ml
                                    TotalCostSmaller = pSmallestPackSales / 1000 * lLastPrice;
                                    break;
                                case MeasurementTypes.Grams:
                                    //kg to grams
                                    TotalCostSmaller = pSmallestPackSales / 1000000 * lLastPrice;
                                    break;
                            }
                        }
                        else
                        {
                            if (lProd.SalesQuantity > 0)
                            {
                                TotalCostSmaller = pSmallestPackSales / lProd.SalesQuantity * lLastPrice;
                            }
                        }
                        
                        decimal taxPerSmaller = getTaxPercent(pAdjProd.ProductTypeID);
                        // The smaller pack's selling price, read from today's rate, with its own
                        // product type's tax taken off.
                        lLastPriceSmaller = monthRates.mRateVals.Where(t => t.mProductID == pAdjProd.ProductID).Select(t => t.mUnit[(DateTime.Now.Day - 1)]).FirstOrDefault();
                        lLastPriceSmaller = removeTax(lLastPriceSmaller, taxPerSmaller);
                    }

                    excelView.setCellValue(row, col++, TotalCost.ToString("0.00"));//Total Cost Value (Excl.)
                    excelView.setCellValue(row, col++, AvgCost.ToString("0.00"));   //Averager Cost
                    excelView.setCellValue(row, col++, lLastPrice.ToString("0.00"));//Last Cost
                    // A price of 0 means no price. Selling value is count × price only when the
                    // price is positive.
                    excelView.setCellValue(row, col++, (lLastPriceSmaller > 0 ? (lBalanceAvailSI * lLastPriceSmaller).ToString("0.00") : "Not Specified"));//Total Selling Value (Excl.) / Smaller Unit
                    excelView.setCellValue(row, col++, (lLastPriceSmaller > 0 ? lLastPriceSmaller.ToString("0.00") : "Not Specified"));                     //Selling Price (Excl.) / Smaller Unit
                    excelView.setCellValue(row, col++, (lProductPrice > 0 ? (lBalanceAvail * lProductPrice).ToString("0.00") : "Not Specified"));        //Total Selling Value (Excl.)
                    excelView.setCellValue(row, col++, (lProductPrice > 0 ? lProductPrice.ToString("0.00") : "Not Specified"));                            //Selling Price (Excl.)

                    // rCalc and priceCalculation are declared outside the loop, so the else
                    // branches set them to zero. Without that reset, a product with no price would
                    // repeat the previous product's profit.
                    if (lLastPriceSmaller > 0)      //Gross Profit % / Smaller Unit
                    {
                        // Gross profit of one smaller pack, from its excl. price and the scaled
                        // cost worked out above.
                        rCalc = GarletorCache.CalculateAmountsFromPriceIncl(lLastPriceSmaller, TotalCostSmaller, 0, false);
                    }
                    else
                    {
                        rCalc.mGpAmount = 0;
                        rCalc.mGpPercentage = 0;
                    }

                    getOut += rCalc.mGpAmount;
                    excelView.setCellValue(row, col++, rCalc.mGpAmount);//Gross Profit (Excl.) / Smaller Unit
                    
                    if (lProductPrice > 0)          //Gross Profit % (Excl.)
                    {
                        // Gross profit per sales unit, from today's excl. price and the last cost
                        // price.
                        priceCalculation = GarletorCache.CalculateAmountsFromPriceIncl(lProductPrice, lLastPrice, 0, false);
                    }
                    else
                    {
                        priceCalculation.mGpAmount = 0;
                        priceCalculation.mGpPercentage = 0;
                    }

                    excelView.setCellValue(row, col++, priceCalculation.mGpAmount);//Gross Profit (Excl.)
                    
                    excelView.setCellValue(row, col++, (rCalc.mGpPercentage.ToString("0.00") + "%"));      //Gross Profit % / Smaller Unit
                    excelView.setCellValue(row, col++, (priceCalculation.mGpPercentage.ToString("0.00") + "%"));//Gross Profit % (Excl.)

                    // Running totals for the last row. The selling total adds both selling values
                    // of this row, and each is zero when its price is missing.
                    totals = totals + TotalCost + AvgCostSmaller;   
                    grossProfitTotal = grossProfitTotal + (lBalanceAvail * lProductPrice) + ((lBalanceAvailSI * lLastPriceSmaller));
                    getOut = getOut + priceCalculation.mGpAmount;;
                    
                    row++;

                }
            }

            // The totals sit two rows below the last product, written as labelled text with the
            // venue currency symbol in columns 5, 7 and 9.
            row++;
            row++;
            excelView.setRowFontBold(row);
            excelView.setCellValue(row, 5, "Total Cost Value: " + GarletorCache.ActiveVenue.CurrencySymbol + totals.ToString(" 0.00"));
            excelView.setCellValue(row, 7, "Total Selling Value: " + GarletorCache.ActiveVenue.CurrencySymbol + grossProfitTotal.ToString(" 0.00"));
            excelView.setCellValue(row, 9, "Total Gross Profit (Excl.): " + getOut.ToString(GarletorCache.ActiveVenue.CurrencySymbol + " 0.00"));

            // convert results
            return ReportConverter.Converter.ConvertFromExcel(excelView, reportName, description, DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Fills pMonthRates with the rate's values for the given month and returns the result of
        /// Load. An ApplicationException is passed on to the caller.
        /// </summary>
        private bool loadMonthRates(ref SdhMonthRates pMonthRates, int pRateNameID, int pMonth, int pYear)
        {
            try
            {
                return pMonthRates.Load(pRateNameID, pMonth, pYear);
            }
            catch (ApplicationException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the percentage from the tax rows linked to the product type. With several rows
        /// the last one read wins; with no rows or an empty value the result is 0.
        /// </summary>
        private decimal getTaxPercent(int productTypeID)
        {
            decimal lTaxPercentage = 0;
            DataTable dtTaxes = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT Percentage FROM GarletorTaxes sdt INNER JOIN SxProductTypeTax sxt ON sdt.TaxID = sxt.TaxID WHERE sxt.ProductTypeID = " + productTypeID, ""));
            foreach (DataRow dr in dtTaxes.Rows)
            {
                lTaxPercentage = dr[0].ToString().Length > 0 ? decimal.Parse(dr[0].ToString()) : 0;
            }
            return lTaxPercentage;
        }

        /// <summary>
        /// Turns a tax-inclusive amount into an excl. amount: 230 at 15% gives 230 / 1.15 = 200,
        /// and a 0% rate leaves it unchanged.
        /// </summary>
        private decimal removeTax(decimal pAmmount, decimal pTaxPercentage)
        {
            return pAmmount / (1 + (pTaxPercentage / 100));
        }
    }
    #endregion
}
