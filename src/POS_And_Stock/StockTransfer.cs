/*
 * Builds the Stock Transfer spreadsheet, with one row for each recorded move of stock between
 * storage areas within a date range. StockTransferReport writes the header row and runs one
 * parameterised query filtered by date, and optionally by source area, destination area and
 * product. Rows whose product does not match the optional category or subcategory are then dropped
 * before writing. Unit cost comes from the goods-on-hand rows the transfer created, falling back
 * to the product's cost prices when none exist. The finished sheet goes to ReportConverter with
 * the requested period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using SBase;
using GarletorUtils;
using GarletorUtils.Enums;
using GarletorUtils.Structs;

namespace TorteBex.POS_And_Stock
{
    public class StockTransfer
    {

        #region Variable Definitions
        /// <summary>
        /// Recreated on each call. mCol and mRow are the write cursor, and row 1 holds the headers.
        /// </summary>
        private ClosedXML excelView;
        private int mCol;
        private int mRow;
        #endregion

        /// <summary>
        /// An id of 0 or less turns its filter off. Category and subcategory are checked in memory
        /// after the query, so they do not narrow what the database returns.
        /// </summary>
        public Report StockTransferReport(DateTime pStartDate, DateTime pEndDate, int pFromStorageAreaID, int pToStorageAreaID, int pProductID, int pCategoryID, int pSubCategoryID)
        {
            #region Variable Definitions
            string reportName;
            List<string> description = new List<string>();
            #endregion

            #region Initializations ...
            reportName = "Stock Transfer";
            #endregion

            #region Definitions of Descriptions/Parameters
            description.Add("This report generates a list of all stock products that were transferred from one storage area to another using the Transfer Stock function in RES.");
            description.Add("Products included in this report are those, where the transfer date of the product falls between the user specified period.");
            #endregion

            #region ClosedXML - Setup ...
            excelView = new ClosedXML("Stock Transfer");
            mCol = 1;
            mRow = 1;
            excelView.setRowFontBold(mRow);

            excelView.setColWidth(mCol, 18);
            excelView.setColFontSize(mCol, 8);
            // Date-time format for the first column, which receives the transfer date as a
            // DateTime.
            excelView.setColFormat(mCol, "dd/MM/yyyy HH:mm:ss");
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "Transfer Date");

            excelView.setColWidth(mCol, 18);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "Product Name");

            excelView.setColWidth(mCol, 22);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "Product Description");

            excelView.setColWidth(mCol, 14);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "No of Units");

            excelView.setColWidth(mCol, 18);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "From Storage Area");

            excelView.setColWidth(mCol, 18);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "To Storage Area");

            excelView.setColWidth(mCol, 20);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "User");

            excelView.setColWidth(mCol, 19);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
            excelView.setColFormat(mCol, excelView.getCurrencyFormat());
            excelView.setCellValue(mRow, mCol++, "Cost Price Per Unit");

            excelView.setColWidth(mCol, 19);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
            excelView.setColFormat(mCol, excelView.getCurrencyFormat());
            // The last header leaves mCol as it is, because the data loop resets it to 1 for each
            // row.
            excelView.setCellValue(mRow, mCol, "Total Cost Price");
            #endregion
            
            #region Database Loading/Querying, Data Manipulation & Data Writing
            List<DBParam> PT = new List<DBParam>();
            // CostPrice is the average UnitPrice (SUM / COUNT) of the goods-on-hand rows linked to
            // this transfer and product in the destination area. ISNULL falls back to the source
            // area's rows, and the value stays NULL when neither area has any.
            string selQuery = "SELECT TransferDate,ProductID,Units,FromStorageAreaID,ToStorageAreaID,UserID " +
                              ",ISNULL((SELECT(SUM(GOH.UnitPrice) / COUNT(*)) " +
                              "FROM GarletorGoodsOnHand GOH " +
                              "WHERE GOH.StockTransferID = GarletorStockTransfer.StockTransferID AND GOH.StorageAreaID = GarletorStockTransfer.ToStorageAreaID AND GOH.ProductID = GarletorStockTransfer.ProductID)," +
                              "(SELECT(SUM(GOH.UnitPrice) / COUNT(*)) FROM GarletorGoodsOnHand GOH " +
                              "WHERE GOH.StockTransferID = GarletorStockTransfer.StockTransferID AND GOH.StorageAreaID = GarletorStockTransfer.FromStorageAreaID AND GOH.ProductID = GarletorStockTransfer.ProductID)) AS CostPrice FROM GarletorStockTransfer " +
                              " WHERE TransferDate >= @StartDate AND TransferDate <= @EndDate" +
                              (pFromStorageAreaID > 0 ? " AND FromStorageAreaID = " + pFromStorageAreaID : "") +
                              (pToStorageAreaID > 0 ? " AND ToStorageAreaID = " + pToStorageAreaID : "") +
                              (pProductID > 0 ? " AND ProductID = " + pProductID : "") +
                              " ORDER BY (SELECT Name FROM GarletorProducts P WHERE P.ProductID=GarletorStockTransfer.ProductID)";
            DBParam DT = new DBParam() { Name = "@StartDate", DBType = DbType.DateTime, Value = pStartDate.Date };
            PT.Add(DT);
            // The end date becomes the last second of that day, so transfers made at any time on
            // the end day are included.
            DT = new DBParam() { Name = "@EndDate", DBType = DbType.DateTime, Value = (pEndDate.Date.AddDays(1).AddSeconds(-1)) };
            PT.Add(DT);
            foreach (DataRow dr in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(selQuery, PT)).Rows)
            {
                mCol = 1;
                SdhProduct Prod = GarletorCache.GetProduct(dr[1].SQLObjectGetId());
                // The when guard keeps the row when the id equals ProductTypeID or any of
                // CategoryID2 to CategoryID5. The default case skips to the next transfer.
                if (pCategoryID > 0)
                {
                    switch (pCategoryID)
                    {
                        case var value when (value == Prod.ProductTypeID || value == Prod.CategoryID2 || value == Prod.CategoryID3 || value == Prod.CategoryID4 || value == Prod.CategoryID5):
                            break;
                        default:
                            continue;
                    }
                }
                // The same test against SubCategoryID to SubCategoryID5. When both ids are given,
                // a row must pass both filters.
                if (pSubCategoryID > 0)
                {
                    switch (pSubCategoryID)
                    {
                        case var value when (value == Prod.SubCategoryID || value == Prod.SubCategoryID2 || value == Prod.SubCategoryID3 || value == Prod.SubCategoryID4 || value == Prod.SubCategoryID5):
                            break;
                        default:
                            continue;
                    }
                }
                // The row advances only after the filters pass, so skipped transfers leave no
                // blank rows and the first data row is 2.
                mRow++;
                excelView.setCellValue(mRow, mCol++, dr[0].SQLObjectGetDateTime()); //Transfer Date
                excelView.setCellValue(mRow, mCol++, Prod.Name); //Product Name
                excelView.setCellValue(mRow, mCol++, Prod.Description); //Product Description
                decimal lUnits = dr[2].SQLObjectGetDecimal();
                // Quantity is shown with up to four decimals and no trailing zeros, so 2.5000
                // prints as 2.5 followed by the product's measure.
                excelView.setCellValue(mRow, mCol++, lUnits.ToString("0.####") + " x " + GarletorCache.GetProductMeasurementString(Prod));
                excelView.setCellValue(mRow, mCol++, GarletorCache.GetStorageAreaName(dr[3].SQLObjectGetId()));
                excelView.setCellValue(mRow, mCol++, GarletorCache.GetStorageAreaName(dr[4].SQLObjectGetId()));
                excelView.setCellValue(mRow, mCol++, GarletorCache.GetUserFirstLastName(dr[5].SQLObjectGetId()));
                decimal lUnitPrice = 0; decimal lTotalPrice = 0;
                // When there is no CostPrice, the unit cost is the product's average cost in the
                // destination area (dr[4]), or its last cost price when that average is not
                // positive.
                if (dr[6] == System.DBNull.Value || dr[6] == null)
                {
                    ProductCostPrices PCP = GoodsOnHand.GetCostPricesForProducts(new List<int> { Prod.ProductID }, dr[4].SQLObjectGetId())[Prod.ProductID];
                    if (PCP.AverageCostPrice <= 0)
                        lUnitPrice = SdhProduct.GetProductLastPrice(Prod.ProductID);
                    else
                        lUnitPrice = PCP.AverageCostPrice;
                }
                else
                {
                    lUnitPrice = dr[6].SQLObjectGetDecimal();
                }
                // Total cost is unit cost times units, so 12.50 × 4 gives 50.00.
                lTotalPrice = lUnitPrice * lUnits;
                excelView.setCellValue(mRow, mCol, lUnitPrice);
                excelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol, lTotalPrice);
                excelView.setCellAlignment(mRow, mCol++, HorizontalAlignment.Right);
            }
            #endregion

            // convert results
            return ReportConverter.Converter.ConvertFromExcel(excelView, reportName, description, pStartDate, pEndDate);
        }
    }
}
