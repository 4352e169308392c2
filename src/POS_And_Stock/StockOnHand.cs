/*
 * Builds a stock-on-hand spreadsheet with one row per product and storage area that has a non-zero
 * balance, then turns it into a Report. StockOnHandReport writes a formatted header row through
 * the shared excelView, row and col fields. It queries the distinct product and area pairs,
 * filtered by optional category, sub-category and storage area, and loads the current month's
 * rates once when there are rows. For each pair it converts the balance into full and smaller
 * units, gets cost prices, takes tax off selling prices with getTaxPercent and removeTax, and
 * works out gross profit; getValue prices a linked smaller-unit product at average cost. Running
 * totals go into a footer row, and since the fields are reset on each call, calls on one instance
 * must not overlap.
 */
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Enums;
using GarletorUtils.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using SBase;

namespace TorteBex.POS_And_Stock
{
    /*
     *  NB!!!! NB!!!! NB!!!!
     *  This includes all the Goods On Hand
     */
    public class StockOnHand
    {
        /// <summary>
        /// The worksheet being filled. It is replaced at the start of every StockOnHandReport call
        /// and handed to the converter at the end.
        /// </summary>
        ClosedXML excelView;

        /// <summary>
        /// A 1-based write cursor shared by the header and data code. col goes back to 1 for each
        /// data row and moves on after every cell, so cells must be written in the same order as
        /// the headers.
        /// </summary>
        int row = 0;
        int col = 0;

        /// <summary>
        /// Method to get File
        /// </summary>
        public Report StockOnHandReport(int pStorageAreaID, int pCategoryID, int pSubCategoryID)
        {
            // Holds extra " AND ..." clauses that are appended to the main query's WHERE. When
            // empty, the only condition is a non-zero BalanceAvail.
            String ReportSql = "";

            String tStoreOpeningsReportName;
            List<string> tReportHeaders = new List<string>();
            tStoreOpeningsReportName = "Stock On Hand";
            // The converter is given a single empty header string.
            tReportHeaders.Add("");

            excelView = new ClosedXML("Stock On Hand");

            //passiing values back to the excel file attempt
            col = 1;
            // Row 1 holds the column headers. Two increments later, data starts at row 3.
            row = 1;
            // A negative ID means no filter on that dimension. For example, pCategoryID 5 with the
            // other two at -1 adds only the ProductTypeID clause, with 5 formatted by SQLSetIdStr.
            if (pCategoryID > -1)
            {
                ReportSql = ReportSql + " AND GarletorProducts.ProductTypeID=" + SBase.Utils.SQLSetIdStr(pCategoryID);
            }
            if (pSubCategoryID > -1)
            {
                ReportSql = ReportSql + " AND GarletorProducts.SubCategoryID=" + SBase.Utils.SQLSetIdStr(pSubCategoryID);
            }
            if (pStorageAreaID > -1)
            {
                ReportSql = ReportSql + " AND GarletorGoodsOnHand.StorageAreaID=" + SBase.Utils.SQLSetIdStr(pStorageAreaID);
            }

            //Loads Column Headers
            bool isFirst = true;
            // Each section heading is written once, above the first non-bulk or first bulk product
            // met. The main query orders by IsBulkProduct, so products of one kind come together.
            bool isFirstBulk = true;
            // Running totals, written in the footer row after the loop.
            Decimal totValue = 0;
            Decimal totSellValue = 0;
            Decimal totGPValue = 0;

            //formatiing the column first - calibri 8
            excelView.setRowFontBold(row);
            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col++, "Product");

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col++, "Product Description");

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col++, "Storage Area");

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col++, "Full Master Units");

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            // This column gets no alignment call, so it keeps the sheet's default alignment.
            excelView.setCellValue(row, col++, "Smaller Units (Excludes Full Units)");

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col++, "Total Smaller Units (Smaller + Full)");

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Total Cost Value (Excl.)");

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Average Cost Price (Excl.)");

            excelView.setColWidth(col, 16);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Last Cost Price (Excl.)");

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Selling Price (Excl.)");

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Total Selling Value (Excl.)");

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Gross Profit (Excl.) / Smaller Unit");

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Gross Profit (Excl.)");

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col++, "Gross Profit % / Smaller Unit");

            excelView.setColWidth(col, 25);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            // The last header is written without col++, since col is reset before the first data
            // row.
            excelView.setCellValue(row, col, "Gross Profit % (Excl.)");
            // Leaves a blank row between the headers and the data.
            row++;
            row++;

            // p and tCalc live outside the loop. When a product has no price, only their GP amount
            // and percentage are zeroed, so any other fields keep the previous product's values.
            GarletorUtils.GarletorCache.CalculationType p = default(GarletorUtils.GarletorCache.CalculationType);
            GarletorUtils.GarletorCache.CalculationType tCalc = default(GarletorUtils.GarletorCache.CalculationType);
            // Holds per-product daily selling prices for one month. Prices are read from mUnit at
            // index day-of-month minus one.
            GarletorUtils.SdhMonthRates tMonthRates = new GarletorUtils.SdhMonthRates();
            // unit[0] is the ProductID and unit[1] the StorageAreaID, and both are read by
            // position below. DISTINCT collapses several goods-on-hand rows for the same product
            // and area into one report row.
            DataTable main = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT DISTINCT GarletorGoodsOnHand.ProductID ,StorageAreaID ,GarletorProducts.Name ,GarletorProducts.IsBulkProduct " +
                                            "FROM GarletorGoodsOnHand INNER JOIN GarletorProducts ON GarletorGoodsOnHand.ProductID = GarletorProducts.ProductID " +
                                            "WHERE BalanceAvail <> 0 " + ReportSql + "ORDER BY GarletorProducts.IsBulkProduct,GarletorProducts.Name", ""));
            // Rates are loaded only when there is something to report. Price lookups later treat a
            // null mRateVals as price 0.
            if (main.Rows.Count > 0)
            {
                int rateNameID = GarletorCache.ActiveVenue.DefaultRateNameID;
                // Uses the active venue's default rate name for the current month and year. The
                // success flag returned by Load is not checked.
                loadMonthRates(ref tMonthRates, rateNameID, DateTime.Now.Month, DateTime.Now.Year);
            }
            
            foreach (DataRow unit in main.Rows)
            {
                // Each product and area pair starts writing at column 1.
                col = 1;
                // This TOP 1 query acts only as a gate. The inner loop runs at most once, and only
                // when the product is active and has goods-on-hand rows in this area;
                // DateTimeReceived itself is never read.
                DataTable dataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT TOP 1 goods.DateTimeReceived " +
                                                               " FROM GarletorProducts AS prod INNER JOIN GarletorGoodsOnHand AS goods ON prod.ProductID=goods.ProductID " +
                                                               "WHERE goods.ProductID=" + SBase.Utils.SQLObjectGetId(unit[0]) + " AND StorageAreaID=" + SBase.Utils.SQLObjectGetId(unit[1]) + " AND prod.IsActive=" +
                                                               DatabaseHandlers.DatabaseHandler.SQLBoolean(true), ""));
                // Holds the display text of a quantity, truncated to whole units when needed, not
                // a category.
                String tDefaultCategory = "";
                foreach (DataRow dataTableRow in dataTable.Rows)
                {
                    SdhProduct smallProd = null;
                    SdhProduct product = GarletorCache.GetProduct(SBase.Utils.SQLObjectGetId(unit[0]));
                    // stockAvail is the balance in this storage area. stockAvailAllAreas is the
                    // balance across every area and is passed to getValue.
                    Decimal stockAvail = SdhProducts.GetCurrentBalanceInStorageArea(product.ProductID, SBase.Utils.SQLObjectGetId(unit[1]));
                    Decimal stockAvailAllAreas = SdhProducts.GetCurrentBalanceInAllStorageAreas(product.ProductID);
                    Decimal totalSmallUnits=0;

                        //Non-bulk listing in full unities displaytype (enum)
                        if (isFirst && product.IsBulkProduct == false)
                        {
                            isFirst = false;
                            excelView.setRowFontBold(row);
                            excelView.setCellValue(row, col, "Non-Bulk Products");
                            row++;
                        }
                        //bulk listing in full unities displaytype (enum)
                        else if (isFirstBulk && product.IsBulkProduct == true)
                        {
                            isFirstBulk = false;
                            excelView.setRowFontBold(row);
                            excelView.setCellValue(row, col, "Bulk Products");
                            row++;
                        }
                        // A product whose balance in this area is zero gets no data row. A section
                        // heading above may still have been written for it.
                        if (stockAvail != 0)
                        {
                            //if it has a MT and uses full units
                            if (product.MeasurementTypeID > 0 && product.SalesQuantity > 0)
                            {
                                // Converts the base measurement into full sales units. For
                                // example, 4500 ml of a 750 ml product gives 6.
                                stockAvail = stockAvail / product.SalesQuantity;
                            }
                            // has a link ID
                            if (product.SmallUnitsProductID > 0)
                            {
                                // With a linked smaller-unit product, full units are turned into
                                // smaller units. For example, 6 × 750 / 25 gives 180 for a 25 ml
                                // smaller unit. If the small product has no size, the count is
                                // copied; if only the full product lacks a size, the balance is
                                // divided by the small size.
                                smallProd = GarletorCache.GetProduct(product.SmallUnitsProductID);
                                if (smallProd.SalesQuantity <= 0)
                                {
                                    totalSmallUnits = stockAvail;
                                }
                                else if (product.SalesQuantity > 0)
                                {
                                    totalSmallUnits = ((stockAvail * product.SalesQuantity) / smallProd.SalesQuantity);
                                }
                                else
                                {
                                    totalSmallUnits = stockAvail / smallProd.SalesQuantity;
                                }
                            }
                            else
                            {
                                // Without a linked product, the smaller-unit total equals the
                                // full-unit count.
                                totalSmallUnits = stockAvail;
                            }
                            // Bulk stock is shown in litres or kilograms, so 2500 ml becomes 2.5.
                            // totalSmallUnits was set earlier and stays in the earlier unit.
                            if (product.IsBulkProduct)
                            {
                                if (product.MeasurementTypeID == (int)GarletorUtils.Enums.MeasurementTypes.Millilitres)
                                {
                                    stockAvail = stockAvail / 1000;
                                }
                                else if (product.MeasurementTypeID == (int)GarletorUtils.Enums.MeasurementTypes.Milligrams)
                                {
                                    stockAvail = stockAvail / 1000000;
                                }
                            }
                            //adding the name and details to the column
                            string tStorageArea = GarletorCache.GetStorageAreaName(SBase.Utils.SQLObjectGetId(unit[1]));
                            // Writes the first three cells: name, description and storage area
                            // name.
                            excelView.setCellValue(row, col++, product.Name);
                            excelView.setCellValue(row, col++, product.Description);
                            excelView.setCellValue(row, col++, tStorageArea);
                            //name of the storage facility - where the product is
                            Decimal totSmallUnitsExFull = 0;
                            // All three arguments are passed by ref, so the call can change
                            // stockAvail, fill totSmallUnitsExFull and set or replace smallProd.
                            // Every later smallProd check sees the result of this call.
                            GarletorCache.doStockProductFractionUnits(product, ref stockAvail, ref totSmallUnitsExFull, ref smallProd);
                            //this holds the full amount first 
                            tDefaultCategory = "";
                            //all the string checks for the stock and filters for k
                            string stockAvailFixed = stockAvail.ToString("0.####");
                            // For products measured in "UNITS", only the whole part is shown, so
                            // "6.5" becomes "6". Other measurements keep up to four decimals.
                            if (GarletorCache.GetProductMeasurementString(product).Trim().ToUpper() == "UNITS")
                            {
                                //if there is a decimal
                                if (stockAvailFixed.Contains("."))
                                {
                                    tDefaultCategory = stockAvailFixed.Substring(0, stockAvailFixed.IndexOf("."));
                                }
                                else
                                {
                                    tDefaultCategory = stockAvailFixed;
                                }
                            }
                            else
                            {
                                tDefaultCategory = stockAvailFixed;
                            }

                            // Full Master Units cell: the count, " x ", then the product's
                            // measurement string.
                            excelView.setCellValue(row, col++, tDefaultCategory + " x " + GarletorCache.GetProductMeasurementString(product));
                            // Smaller Units cell: the remainder outside full units, labelled with
                            // the small product's measurement string only when one is linked.
                            excelView.setCellValue(row, col++, totSmallUnitsExFull.ToString("0.####") + (smallProd != null ? " x " + GarletorCache.GetProductMeasurementString(smallProd) : ""));
                            // The default label is the measurement type's enum name. It is
                            // replaced with " x " and the small product's name when a small
                            // product exists.
                            String tMeasurementString = " " + GarletorCache.GetProductMeasurementType(product.ProductID).ToString();
                            if (smallProd != null)
                            {
                                tMeasurementString = " x " + smallProd.Name;
                            }
                            //  taking into account the millilitre values
                            if ((product.MeasurementTypeID == (int)GarletorUtils.Enums.MeasurementTypes.Millilitres) && product.SmallUnitsProductID < 0)
                            {
                                if (product.IsBulkProduct)
                                {
                                    excelView.setCellValue(row, col++, (totalSmallUnits / 1000).ToString("0.####") + " x 1 litre");
                                }
                                else
                                {
                                    excelView.setCellValue(row, col++, totalSmallUnits.ToString("0.####") + " x " + (product.SalesQuantity >= 1000 ? ((product.SalesQuantity / 1000).ToString() + " litre") : (product.SalesQuantity.ToString() + " ml")));
                                }
                            }
                            // Other Quantities
                            else if ((product.MeasurementTypeID == (int)GarletorUtils.Enums.MeasurementTypes.Milligrams) && product.SmallUnitsProductID < 0)
                            {
                                if (product.IsBulkProduct)
                                {
                                    excelView.setCellValue(row, col++, (totalSmallUnits / 1000000).ToString("0.####") + " x 1 kg");
                                }
                                else
                                {
                                    excelView.setCellValue(row, col++, totalSmallUnits.ToString("0.####") + " x " + (product.SalesQuantity >= 1000000 ? ((product.SalesQuantity / 1000000).ToString() + " kg") : (product.SalesQuantity <= 999 ? (product.SalesQuantity).ToString() + " mg" : (product.SalesQuantity / 1000).ToString() + " g")));
                                }
                            }
                            else
                            {
                                // The default ToString keeps the decimal's scale, so 180.00 counts
                                // as having two decimal digits. Exactly one digit after the point
                                // (2.5) prints as is; more digits get the same "UNITS" truncation
                                // as above, so 2.75 becomes "2".
                                if (totalSmallUnits.ToString().Contains("."))
                                {
                                    if (totalSmallUnits.ToString().Split(Convert.ToChar("."))[1].Length == 1)
                                    {
                                        excelView.setCellValue(row, col++, totalSmallUnits.ToString("0.####") + tMeasurementString);
                                    }
                                    else
                                    {
                                        tDefaultCategory = "";
                                        stockAvailFixed = totalSmallUnits.ToString("0.####");
                                        if (GarletorCache.GetProductMeasurementString(product).Trim().ToUpper() == "UNITS")
                                        {
                                            //if there is a decimal
                                            if (stockAvailFixed.Contains("."))
                                            {
                                                tDefaultCategory = stockAvailFixed.Substring(0, stockAvailFixed.IndexOf("."));
                                            }
                                            else
                                            {
                                                tDefaultCategory = stockAvailFixed;
                                            }
                                        }
                                        else
                                        {
                                            tDefaultCategory = stockAvailFixed;
                                        }
                                        excelView.setCellValue(row, col++, tDefaultCategory + tMeasurementString);
                                    }
                                }
                                else
                                {
                                    excelView.setCellValue(row, col++, totalSmallUnits.ToString("0.####") + tMeasurementString);
                                }
                            }

                            // The latest supplier price fills the Last Cost Price column and is
                            // the full-unit cost in the GP calculations.
                            Decimal priceFromSupplier = SdhProduct.GetProductLastPrice(product.ProductID);
                            Decimal priceSoldAtFullUnit;
                            //getting the tax percentage
                            Decimal taxpercent = getTaxPercent(product.ProductTypeID);
                            Decimal priceSoldAtSmallUnit = 0;
                            // Today's price is taken from the first rate entry for this product.
                            // FirstOrDefault yields 0 when the product has no entry, which later
                            // shows as "Not Specified".
                            priceSoldAtFullUnit = (tMonthRates.mRateVals ==null) ? (0M) : (tMonthRates.mRateVals.Where(t => (t.mProductID == product.ProductID)).Select(t => (t.mUnit[DateTime.Now.Day - 1])).FirstOrDefault());
                            //removing the tax etc
                            priceSoldAtFullUnit = removeTax(priceSoldAtFullUnit, taxpercent);
                            // valSmall is the cost value of the small product's stock in this
                            // area. valFull is the supplier cost scaled down to one small unit.
                            decimal valSmall = 0, valFull = 0;
                            if (smallProd != null)
                            {
                                valSmall = getValue(smallProd, stockAvailAllAreas, SBase.Utils.SQLObjectGetId(unit[1]));
                                // A non-positive small size counts as 0, which makes valFull 0.
                                Decimal smallSales = smallProd.SalesQuantity > 0 ? smallProd.SalesQuantity : 0;
                                // 1 litre products
                                if (product.IsBulkProduct)
                                {
                                    if ((GarletorUtils.Enums.MeasurementTypes)product.MeasurementTypeID == GarletorUtils.Enums.MeasurementTypes.Millilitres)
                                        valFull = (smallSales / 1000) * priceFromSupplier;
                                    else if ((GarletorUtils.Enums.MeasurementTypes)product.MeasurementTypeID == GarletorUtils.Enums.MeasurementTypes.Milligrams)
                                        valFull = (smallSales / 1000000) * priceFromSupplier;
                                }
                                else if (product.SalesQuantity > 0)
                                    valFull = (smallSales / product.SalesQuantity) * priceFromSupplier;
                                // The small product uses its own tax rate and its own rate entry.
                                Decimal taxpercent2 = getTaxPercent(smallProd.ProductTypeID);
                                priceSoldAtSmallUnit = (tMonthRates.mRateVals == null) ? (0M) : (tMonthRates.mRateVals.Where(t => (t.mProductID == smallProd.ProductID)).Select(t => (t.mUnit[DateTime.Now.Day - 1])).FirstOrDefault());
                                //removing the tax etc
                                priceSoldAtSmallUnit = removeTax(priceSoldAtSmallUnit, taxpercent2);
                            }
                            //pulling the cost price breakdown for products
                            ProductCostPrices tCPrice = GoodsOnHand.GetCostPricesForProducts(new List<int>() { product.ProductID }, SBase.Utils.SQLObjectGetId(unit[1]))[product.ProductID];
                            // The three cost columns are written as text with two decimals.
                            excelView.setCellValue(row, col++, tCPrice.TotalCostPrice.ToString("0.00"));
                            excelView.setCellValue(row, col++, tCPrice.AverageCostPrice.ToString("0.00"));
                            excelView.setCellValue(row, col++, priceFromSupplier.ToString("0.00"));

                            //Accounting for both full and small units
                            if (smallProd != null)
                            {
                                excelView.setCellValue(row, col++, priceSoldAtSmallUnit > 0 ? priceSoldAtSmallUnit.ToString("0.00") : "Not Specified");
                                excelView.setCellValue(row, col++, priceSoldAtSmallUnit > 0 ? (totalSmallUnits * priceSoldAtSmallUnit).ToString("0.00") : "Not Specified");
                            }
                            else
                            {
                                excelView.setCellValue(row, col++, priceSoldAtFullUnit > 0 ? priceSoldAtFullUnit.ToString("0.00") : "Not Specified");
                                excelView.setCellValue(row, col++, priceSoldAtFullUnit > 0 ? (stockAvail * priceSoldAtFullUnit).ToString("0.00") : "Not Specified");
                            }
                            // GP per smaller unit uses the small selling price against valFull as
                            // cost. With no small price, both values are zero.
                            if (priceSoldAtSmallUnit > 0)
                            {
                                tCalc = GarletorCache.CalculateAmountsFromPriceIncl(priceSoldAtSmallUnit, valFull, 0, false);
                            }
                            else
                            {
                                tCalc.mGpAmount = 0;
                                tCalc.mGpPercentage = 0;
                            }
                            // The footer GP total takes this per-small-unit amount and also the
                            // full-unit amount added further down.
                            totGPValue += tCalc.mGpAmount;
                            excelView.setCellValue(row, col++, tCalc.mGpAmount);
                            if (priceSoldAtFullUnit > 0)
                            {
                                // Full-unit GP compares the tax-exclusive full price with the
                                // latest supplier price.
                                p = GarletorCache.CalculateAmountsFromPriceIncl(priceSoldAtFullUnit, priceFromSupplier, 0, false);
                            }
                            else
                            {
                                p.mGpAmount = 0;
                                p.mGpPercentage = 0;
                            }
                            excelView.setCellValue(row, col++, p.mGpAmount);
                            // Percentages are written as text with two decimals and a "%" sign.
                            excelView.setCellValue(row, col++, (tCalc.mGpPercentage.ToString("0.00") + "%"));
                            excelView.setCellValue(row, col++, (p.mGpPercentage.ToString("0.00") + "%"));

                            // Cost total adds the area's total cost plus the small product's
                            // value. The selling total adds both valuations; without a small
                            // product its price is 0, so the second term adds nothing.
                            totValue += tCPrice.TotalCostPrice + valSmall;
                            totSellValue += (stockAvail * priceSoldAtFullUnit) + totalSmallUnits * (priceSoldAtSmallUnit);
                            totGPValue += p.mGpAmount;
                            // Moves to the next data row.
                            row++;
                        }

                }          
                
            }
            // Leaves a blank row before the footer.
            row++;
            row++;
            excelView.setRowFontBold(row);
            // Footer cells are placed by letter: G sits under Total Cost Value, K under Total
            // Selling Value and M under Gross Profit.
            excelView.setCellValue(row, "F", "Total Cost Value :");
            //adding the total in the G column underneath the last row displayed
            excelView.setCellValue(row, "G", totValue);
            excelView.setCellValue(row, "J", "Total Selling Value : ");
            excelView.setCellValue(row, "K", totSellValue);
            excelView.setCellValue(row, "L", "Total Gross Profit (Excl.) : ");
            excelView.setCellValue(row, "M", totGPValue);


            // The current time is passed as both date arguments of the converted report.
            return ReportConverter.Converter.ConvertFromExcel(excelView, tStoreOpeningsReportName, tReportHeaders, DateTime.Now, DateTime.Now);

        }
        /// <summary>
        /// Fills pMonthRates in place and passes back Load's success flag.
        /// </summary>
        private bool loadMonthRates(ref SdhMonthRates pMonthRates, int pRateNameID, int pMonth, int pYear)
        {
            return pMonthRates.Load(pRateNameID, pMonth, pYear);
        }
        /// <summary>
        /// Returns the tax percentage linked to a product type. With several matching rows the last
        /// one wins, and no rows or an empty value give 0.
        /// </summary>
        private decimal getTaxPercent(int productTypeID)
        {
            //getting the percentage value from the data
            DataTable main = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT Percentage " +
                                                                                  "FROM GarletorTaxes sdt INNER JOIN SxProductTypeTax sxt ON sdt.TaxID = sxt.TaxID " +
                                                                                  "WHERE sxt.ProductTypeID = " + productTypeID.ToString(), ""));
            Decimal tTaxPerc = 0;
            foreach (DataRow tRow in main.Rows)
            {
                // Decimal.Parse follows the current culture's number format.
                tTaxPerc = tRow[0].ToString().Length > 0 ? Decimal.Parse(tRow[0].ToString()) : 0;
            
            }
            return tTaxPerc;
        }
        /// <summary>
        /// Turns a tax-inclusive amount into a tax-exclusive one; 0% returns the amount unchanged.
        /// </summary>
        private decimal removeTax(decimal pAmmount, decimal pTaxPercentage)
        {
            return pAmmount / (1 + (pTaxPercentage / 100));
        }

        /// <summary>
        /// Values a product's stock in one storage area at average cost price. The balance is first
        /// put into selling units: non-bulk ml or mg stock is divided by SalesQuantity (or 1 when
        /// that is not positive), bulk stock becomes litres or kg, and other types use the raw
        /// balance. For example, 1500 ml of a 25 ml product at average cost 2 gives 60 × 2 = 120.
        /// </summary>
        public decimal getValue(GarletorUtils.SdhProduct pProduct, decimal pTotalBalance, int pStorageAreaID)
        {
            decimal totalSmallUnits = 0;
            switch (GarletorCache.GetProductMeasurementType(pProduct.ProductID))
            {
                case GarletorUtils.Enums.MeasurementTypes.Millilitres:
                case GarletorUtils.Enums.MeasurementTypes.Milligrams:
                    // Bulk status and measurement type are read again from the cache by ID rather
                    // than from pProduct.
                    if (GarletorCache.GetProduct(pProduct.ProductID).IsBulkProduct == false)
                        totalSmallUnits = SdhProducts.GetCurrentBalanceInStorageArea(pProduct.ProductID, pStorageAreaID) / (pProduct.SalesQuantity > 0 ? pProduct.SalesQuantity : 1);
                    else
                        totalSmallUnits = SdhProducts.GetCurrentBalanceInStorageArea(pProduct.ProductID, pStorageAreaID) /
                            ((GarletorCache.GetProduct(pProduct.ProductID).MeasurementTypeID == ((int)GarletorUtils.Enums.MeasurementTypes.Millilitres))
                            ? 1000 : 1000000);
                    break;
                default:
                    totalSmallUnits = SdhProducts.GetCurrentBalanceInStorageArea(pProduct.ProductID, pStorageAreaID);
                    break;
            }
            // Multiplies the unit count by the area's average cost price for this product.
            return GoodsOnHand.GetCostPricesForProducts(new List<int>() { pProduct.ProductID }, pStorageAreaID)[pProduct.ProductID].AverageCostPrice * totalSmallUnits;
        }
    }
}
