/*
 * Builds a spreadsheet report of stock issued in a date range, grouped by storage area, and passes
 * it to the report converter. The caller may limit it to one storage area. After the header row,
 * one query fetches the matching issue records ordered by storage area ID. Each record becomes one
 * row showing issued quantity, balance, user, date, cost and reason. A subtotal is written
 * whenever the area ID changes and once after the last record, followed by a grand total. The
 * worksheet and its cursors are fields that every call resets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using SBase;
using GarletorUtils;
using GarletorUtils.Structs;
using GarletorUtils.Enums;

using TorteBex.ReportConverter;

namespace TorteBex.POS_And_Stock
{
    public class IssuedStockStorageArea
    {
        /// <summary>
        /// Worksheet being filled. A new one is created on each report call, so only the latest
        /// report is kept.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// Cursors for the next cell. The header uses row 1, and data, subtotal and blank lines
        /// move row down from there.
        /// </summary>
        private Int32 row, col;

        /// <summary>
        /// pStorageAreaID of -1 or any other negative value means all storage areas. Only the date
        /// parts of the two dates bound the query.
        /// </summary>
        public Report IssuedStockStorageAreaReport(DateTime pStartDate, DateTime pEndDate, Int32 pStorageAreaID)
        {
            String lSheetName;
            List<String> lInfo = new List<String>();
            lSheetName = "Issued Stock By Storage Area";
            lInfo.Add("This report displays a list of all stock issued within the user specified time period.");
            lInfo.Add("Option exists to display stock issued by storage areas.");

            excelView = new ClosedXML("Issued Stock By Storage Area");
            row = 1;
            col = 1;
            // Bold is set on row 1 before the header text is written, so every header cell is
            // bold.
            excelView.setRowFontBold(row);

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Receiving User");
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

            excelView.setColWidth(col, 19);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Master Quantity Issued");
            col++;

            excelView.setColWidth(col, 19);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Smaller Quantity Issued");
            col++;

            excelView.setColWidth(col, 18);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Master Balance");
            col++;

            excelView.setColWidth(col, 18);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Smaller Balance");
            col++;

            excelView.setColWidth(col, 16);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Storage Area");
            col++;

            excelView.setColWidth(col, 19);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Date Issued");
            col++;

            excelView.setColWidth(col, 12);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            // The currency format on this column applies to the decimal costs and subtotals
            // written into it.
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Total Cost Price");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Issue Reason");
            // Row moves to 2 for data. Col is left as is because data cells below use fixed column
            // numbers.
            row++;

            String lSQL = "SELECT stock.ReceivingUserID,stock.ProductID,stock.Quantity,stock.StorageAreaID,stock.DateIssued,stock.ProductName,stock.Measurement,stock.CostPrice,stock.Reason,stock.RecipeID FROM GarletorIssuedStock as stock WHERE stock.DateIssued>=@StartDate AND stock.DateIssued<=@EndDate";
            // A non-negative area ID appends an equality filter on StorageAreaID. Otherwise every
            // area in the date range is included.
            if (pStorageAreaID > -1)
            {
                lSQL += " AND stock.StorageAreaID=" + Utils.SQLSetIdStr(pStorageAreaID);
            }
            // Ordering by area ID keeps each area's records together, which the subtotal logic in
            // the loop depends on.
            lSQL += " ORDER BY stock.StorageAreaID";
            List<DBParam> lParams = new List<DBParam>();
            DBParam lParam;
            lParam = new DBParam
            {
                Name = "@StartDate",
                DBType = DbType.DateTime,
                Value = pStartDate.Date
            };
            lParams.Add(lParam);

            // The end bound is 23:59:59 of the end day, so issues made late that day still pass
            // the <= test.
            lParam = new DBParam
            {
                Name = "@EndDate",
                DBType = DbType.DateTime,
                Value = pEndDate.Date.AddDays(1).AddSeconds(-1)
            };
            lParams.Add(lParam);

            // Row values are read by position, so indexes 0 to 9 in the loop must match the SELECT
            // column order.
            DataTable lDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams));

            Decimal lRunningTotal = 0, lGrandTotal = 0;
            // -1 marks that no area has been seen yet. The >= 0 check below keeps a subtotal from
            // being written before the first record.
            Int32 lLastStorageAreaGroup = -1;
            foreach (DataRow lRow in lDataTable.Rows)
            {
                String lProductUser = GarletorCache.UserDisplayName(Utils.SQLObjectGetId(lRow[0]));
                SdhProduct lProduct = GarletorCache.GetProduct(Utils.SQLObjectGetId(lRow[1]));
                Decimal lQuantity = Convert.ToDecimal(lRow[2]);
                Int32 lStorageID = Utils.SQLObjectGetId(lRow[3]);
                String lProductName = Utils.SQLObjectGetString(lRow[5]);
                Decimal lCost = Utils.SQLObjectGetDecimal(lRow[7]);
                String lReason = Utils.SQLObjectGetString(lRow[8]);
                Int32 lRecipeID = Utils.SQLObjectGetId(lRow[9]);
                SdhProduct lRecipe = null;
                // A positive recipe ID adds the recipe's name in brackets to the description
                // column.
                if (lRecipeID > 0)
                {
                    lRecipe = GarletorCache.GetProduct(lRecipeID);
                }
                //Format the totals 
                if (lStorageID != lLastStorageAreaGroup && lLastStorageAreaGroup >= 0)
                {
                    // On an area change, the previous area's subtotal is labelled with that area's
                    // name and written on the current row. The running total then resets, and row
                    // skips two, leaving a blank line.
                    excelView.setRowFontBold(row);
                    excelView.setCellAlignment(row, 10, HorizontalAlignment.Right);
                    excelView.setCellValue(row, 9, GarletorCache.GetStorageAreaName(lLastStorageAreaGroup) + " Total :");
                    excelView.setCellValue(row, 10, lRunningTotal);
                    lRunningTotal = 0;

                    row += 2;
                }
                // Updated straight after the change check, so the next record compares against
                // this record's area.
                lLastStorageAreaGroup = lStorageID;
                excelView.setCellAlignment(row, 9, HorizontalAlignment.Right);
                Decimal lFraction = 0;
                SdhProduct lSmallerProduct = null;
                //Fill the Excel Worksheet 
                excelView.setCellValue(row, 1, lProductUser);
                // The name saved on the issue record is shown when present, with the cached
                // product name as the fallback.
                excelView.setCellValue(row, 2, String.IsNullOrEmpty(lProductName) ? lProduct.Name : lProductName);
                excelView.setCellValue(row, 3, lProduct.Description + (lRecipe != null ? " (" + lRecipe.Name + ")" : ""));
                // Bulk quantities in millilitres are divided by 1000 and in milligrams by 1000000
                // before splitting. For example, 750 millilitres becomes 0.75.
                if (lProduct.IsBulkProduct)
                {
                    if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Millilitres)
                    {
                        lQuantity = lQuantity / 1000;
                    }
                    else if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Milligrams)
                    {
                        lQuantity = lQuantity / 1000000;
                    }
                }
                // Quantity, fraction and smaller product are passed by reference, and the helper
                // may change all three. The cost below uses the adjusted lQuantity.
                GarletorCache.doStockProductFractionUnits(lProduct, ref lQuantity, ref lFraction, ref lSmallerProduct);
                // With no smaller product from the helper, the product's small-units product is
                // fetched instead. That lookup may also yield null.
                if (lSmallerProduct == null)
                {
                    lSmallerProduct = GarletorCache.GetProduct(lProduct.SmallUnitsProductID);
                }
                // Unit-measured products show the master quantity truncated to whole units; other
                // types show it in full.
                excelView.setCellValue(row, 4, (lProduct.MeasurementTypeID == (int)MeasurementTypes.Units ? Math.Truncate(lQuantity) : lQuantity).ToString() + " x " + GarletorCache.GetProductMeasurementString(lProduct));
                // The cell is blank when the fraction is zero or below. Without a smaller product
                // the measurement suffix is left off.
                excelView.setCellValue(row, 5, lFraction <= 0.0000m ? "" : lFraction.ToString("0.####") + (lSmallerProduct != null ? " x " + GarletorCache.GetProductMeasurementString(lSmallerProduct): ""));
                excelView.setCellValue(row, 8, GarletorCache.GetStorageAreaName(lStorageID));
                excelView.setCellValue(row, 9, Utils.SQLObjectGetDateTime(lRow[4]).ToString("dd/MM/yyyy  HH:mm"));
                // The base cost is the master quantity times the record's own cost when positive,
                // otherwise times the product's cost price.
                Decimal lCostPrice = lCost > 0 ? lCost * lQuantity : (lProduct.CostPrice * lQuantity);
                //Need to figure out if it is a bulk product that has been sold in fractions
                if (lProduct.IsBulkProduct && lSmallerProduct != null)
                {
                    //If this is a bulk product that has been sold in fractions then determine 
                    //the value of the quantity and adjust the fraction accordingly
                    Decimal lTotalBulkFraction = 0;
                    // Bulk fraction cost uses the smaller product's sales quantity in master
                    // units. For example, 500 millilitres gives 0.5, so fraction 3 at record cost
                    // 4 adds 0.5 × 3 × 4 = 6. Any other measurement type leaves the factor 0.
                    if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Millilitres)
                    {
                        lTotalBulkFraction = lSmallerProduct.SalesQuantity / 1000;
                    }
                    else if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Milligrams)
                    {
                        lTotalBulkFraction = lSmallerProduct.SalesQuantity / 1000000;
                    }
                    lCostPrice += lCost > 0 && lSmallerProduct != null ? lCost * (lTotalBulkFraction * lFraction) : 0;
                }
                else
                {
                    // Non-bulk fraction cost is the fraction's share of the master sales quantity.
                    // For example, a smaller sales quantity of 2, fraction 3, master 12 and cost 8
                    // adds 8 × 6 / 12 = 4. A master sales quantity of zero or less counts as 1. In
                    // both branches this is added only when the record's cost is positive.
                    lCostPrice += lCost > 0 && lSmallerProduct != null ? lCost * ((lSmallerProduct.SalesQuantity * lFraction) / (lProduct.SalesQuantity > 0 ? lProduct.SalesQuantity : 1)) : 0;
                }
                lRunningTotal += (lCostPrice);
                lGrandTotal += (lCostPrice);
                excelView.setCellValue(row, 10, lCostPrice);
                excelView.setCellValue(row, 11, lReason);
                // The balance is looked up by product and storage area alone, so it does not vary
                // with the report's dates.
                Decimal lTotalBalance = SdhProducts.GetCurrentBalanceInStorageArea(lProduct.ProductID, lStorageID);
                // Non-bulk balances are divided by the sales quantity, e.g. 36 with a sales
                // quantity of 12 shows as 3. Bulk balances are scaled by 1000 or 1000000 like the
                // issued quantity.
                if (!lProduct.IsBulkProduct)
                {
                    lTotalBalance /= lProduct.SalesQuantity > 0 ? lProduct.SalesQuantity : 1;
                }
                else if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Millilitres)
                {
                    lTotalBalance = lTotalBalance / 1000;
                }
                else if (lProduct.MeasurementTypeID == (int)MeasurementTypes.Milligrams)
                {
                    lTotalBalance = lTotalBalance / 1000000;
                }
                // The issued split's fraction and smaller product go into this call and may be
                // overwritten by the balance split.
                GarletorCache.doStockProductFractionUnits(lProduct, ref lTotalBalance, ref lFraction, ref lSmallerProduct);
                // The master balance is not truncated, even for unit-measured products.
                excelView.setCellValue(row, 6, lTotalBalance.ToString() + " x " + GarletorCache.GetProductMeasurementString(lProduct));
                excelView.setCellValue(row, 7, lFraction <= 0.0000m ? "" : lFraction.ToString("0.####") + (lSmallerProduct != null ? " x " + GarletorCache.GetProductMeasurementString(lSmallerProduct): ""));

                row++;
            }

            // Without records no area subtotal is written. The two increments that follow still
            // run, so the grand total lands on row 4.
            if (lDataTable.Rows.Count > 0)
            {
                excelView.setRowFontBold(row);
                excelView.setCellAlignment(row, 10, HorizontalAlignment.Right);
                excelView.setCellValue(row, 9, GarletorCache.GetStorageAreaName(lLastStorageAreaGroup) + " Total :");
                excelView.setCellValue(row, 10, lRunningTotal);
            }
            row++;

            // This extra increment leaves a blank row before the grand total.
            row++;
            excelView.setRowFontBold(row);
            excelView.setCellValue(row, 9, "Grand Total :");
            // Here the grand total cell is left aligned and holds two-decimal text rather than a
            // number.
            excelView.setCellAlignment(row, 10, HorizontalAlignment.Left);
            excelView.setCellValue(row, 10, lGrandTotal.ToString("0.00"));

            // The dates are passed to the converter as the caller gave them, not as the adjusted
            // query bounds.
            return ReportConverter.Converter.ConvertFromExcel(excelView, lSheetName, lInfo, pStartDate, pEndDate);
        }
    }
}
