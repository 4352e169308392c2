/*
 * Builds the promotional loss spreadsheet for a date range and an optional category or product,
 * then converts it into a Report. One SQL batch returns two result tables. The first holds
 * promotion-rule transactions tied to a product; the second holds product-less promotion
 * transactions, shown as general discounts. Each table becomes its own titled section with a
 * subtotal, and a grand total across both follows. The sheet and its row and column cursor live in
 * fields, so each call starts a fresh sheet and resets the cursor before writing.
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
    public class PromotionalLoss
    {
        #region Private Properties
        /// <summary>
        /// Worksheet for the current call, created anew at the start of PromotionalLossReport and
        /// handed to the converter at the end. mRow and mCol are the write cursor. mCol is
        /// post-incremented as each cell is written, so a header or data row fills columns 1 to 7
        /// from left to right.
        /// </summary>
        private ClosedXML excelView;
        private int mCol;
        private int mRow;
        #endregion

        public Report PromotionalLossReport(DateTime pStartDate, DateTime pEndDate, int pCategoryID, int pProductID)
        {
            string mName;
            List<string> mFilters = new List<string>();

            mName = "Promotional Loss";
            mFilters.Add("This report displays a list of each recipe with the Cost Price, Selling Price and GP%. \nAlong with any products linked to that recipe.");
            excelView = new ClosedXML("Promotional Loss");
            mCol = 1;
            mRow = 1;
            excelView.setRowFontBold(mRow);
            excelView.setCellValue(mRow, mCol, "Effective Date");
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            excelView.setColFormat(mCol, "dd/MM/yyyy HH:mm:ss");
            excelView.setColWidth(mCol++, 15);
            excelView.setCellValue(mRow, mCol, "Product Code");
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            excelView.setColWidth(mCol++, 15);
            excelView.setCellValue(mRow, mCol, "Description");
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            excelView.setColWidth(mCol++, 15);
            excelView.setCellValue(mRow, mCol, "Category");
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            excelView.setColWidth(mCol++, 15);
            excelView.setCellValue(mRow, mCol, "Terminal");
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            excelView.setColWidth(mCol++, 15);
            excelView.setCellValue(mRow, mCol, "Quantity");
            excelView.setColAlignment(mCol, HorizontalAlignment.Center);
            excelView.setColWidth(mCol++, 15);
            excelView.setCellValue(mRow, mCol, "Promotional Value");
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            // Text format for the header only; the data loop sets this column to the currency
            // format before each value is written.
            excelView.setColFormat(mCol, "@");
            excelView.setColWidth(mCol++, 15);

            #region SQL Query
            List<DBParam> lParams = new List<DBParam>();
            // Both SELECTs return nine columns in the same order, so the row loop reads them by
            // index: 0 date, 1 product name, 2 description, 3 category, 4 terminal IDs, 7
            // promotional value, 8 quantity. This first statement keeps only uncancelled
            // transactions that have a rate rule and a matching product, and it takes the category
            // from the transaction's CategoryID.
            string mQuery = "SELECT T.DateEffective,P.Name,P.Description,(SELECT PT.Name " +
            "FROM GarletorProductTypes PT (NOLOCK) WHERE PT.ProductTypeID = T.CategoryID) AS Category,T.POSTerminalIDs,ISNULL((SELECT SXP.ReplaceValue2 " +
            "FROM SxPOSRateRules SXP WHERE SXP.LinkID = T.POSRateRuleLinkID), 1) AS ReplaceValue2,T.Amount,T.PromotionalValue," +
            "T.Quantity FROM SdTransactions T (NOLOCK) INNER JOIN GarletorProducts P (NOLOCK) ON P.ProductID = T.ProductID " +
            "WHERE T.POSRateRuleID IS NOT NULL AND T.Cancel_TransactionID IS NULL " +
            "AND DateEffective>= @StartDate AND DateEffective <= @EndDate";
            // Zero or negative IDs mean no filter; a positive category ID limits the first table
            // to that CategoryID.
            if (pCategoryID > 0)
                mQuery += " AND T.CategoryID=" + pCategoryID.ToString();
            if (pProductID > 0)
                mQuery += " AND T.ProductID=" + pProductID.ToString();
            mQuery += " ORDER BY P.Name,T.PosRuleCategoryID DESC,T.CategoryID,T.DateEffective,POSTerminalIDs,T.PromotionalValue,ReplaceValue2,T.Amount,T.Quantity ";
            // This second statement in the same batch arrives as a second DataTable and holds rule
            // transactions with no ProductID. Name and description are null, the amount is a
            // constant 0 and the quantity a constant 1. The category is looked up from
            // PosRuleCategoryID, and the product filter is not applied here.
            mQuery += " SELECT T.DateEffective,NULL AS ProductName,NULL AS ProductDescription,(SELECT PT.Name " +
            "FROM GarletorProductTypes PT (NOLOCK) WHERE PT.ProductTypeID = T.PosRuleCategoryID) AS Category,T.POSTerminalIDs,ISNULL((SELECT SXP.ReplaceValue2 " +
            "FROM SxPOSRateRules SXP WHERE SXP.LinkID = T.POSRateRuleLinkID), 1) AS ReplaceValue2,0,T.PromotionalValue,1 " +
            "FROM SdTransactions T (NOLOCK) " +
            "WHERE T.POSRateRuleID IS NOT NULL AND T.ProductID IS NULL AND T.Cancel_TransactionID IS NULL " +
            "AND DateEffective>= @StartDate AND DateEffective <= @EndDate";
            if (pCategoryID > 0)
                mQuery += " AND T.PosRuleCategoryID=" + pCategoryID.ToString();
            mQuery += " ORDER BY T.PosRuleCategoryID DESC,T.DateEffective,POSTerminalIDs,T.PromotionalValue,ReplaceValue2,T.Amount";
            #endregion
            #region Define Query Parameters
            lParams = new List<DBParam>
            {
                new DBParam {
                    Name = "@StartDate",
                    DBType = DbType.DateTime,
                    Value = pStartDate
                },
                new DBParam {
                    Name = "@EndDate",
                    DBType = DbType.DateTime,
                    Value = pEndDate
                }
            };
            #endregion

            DataSet lResultSet = HelperClass.GetDataSet2(mQuery, lParams);
            decimal lGrandTotal = 0;
            decimal lRecordTotal = 0;
            mCol = 1;
            if (lResultSet != null && lResultSet.Tables != null && lResultSet.Tables.Count > 0)
            {
                // Leaves row 2 blank, so the first section title lands on row 3 and its data
                // starts on row 4. If the batch returned no tables, only the header row exists
                // when the sheet is converted.
                mRow++;
                for (int x = 0; x < lResultSet.Tables.Count; x++)
                {
                    lRecordTotal = 0;
                    DataTable lSqlResult = lResultSet.Tables[x];
                    mCol = 1;
                    mRow++;
                    excelView.setCellFontBold(mRow, mCol);
                    // The table index decides the section: 0 is product promotions, and any later
                    // table is general discounts.
                    excelView.setCellValue(mRow, mCol, x == 0 ? "Promotional Loss By Product" : "Promotional Loss By General Discount");
                    mRow++;
                    foreach (DataRow lRecord in lSqlResult.Rows)
                    {
                        mCol = 1;
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(lRecord[0]));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRecord[1]));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRecord[2]));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRecord[3]));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRecord[4]));
                        decimal lPromoUnitValue = 0;
                        // Product rows multiply the per-unit promotional value by the quantity;
                        // for example, quantity 3 and value 2.50 give 7.50. General discount rows
                        // leave the quantity cell blank and lPromoUnitValue at 0, so their value
                        // is the promotional value as stored. A product row with a quantity of 0
                        // or less takes that same path.
                        if (x == 0)
                        {
                            lPromoUnitValue = SBase.Utils.SQLObjectGetDecimal(lRecord[8]); //Quantity
                            excelView.setCellValue(mRow, mCol++, lPromoUnitValue);
                        }
                        else
                        {
                            excelView.setCellValue(mRow, mCol++, "");
                        }
                        decimal lColumnValue = lPromoUnitValue > 0 ? (lPromoUnitValue * SBase.Utils.SQLObjectGetDecimal(lRecord[7])) : SBase.Utils.SQLObjectGetDecimal(lRecord[7]); //PromotionalValue
                        excelView.setColFormat(mCol, excelView.getCurrencyFormat());
                        excelView.setCellValue(mRow, mCol++, lColumnValue);
                        lGrandTotal += lColumnValue;
                        lRecordTotal += lColumnValue;
                        mRow++;
                    }
                    // The subtotal label goes under the Quantity column and the amount under
                    // Promotional Value.
                    mCol = 6;
                    excelView.setRowFontBold(mRow);
                    excelView.setCellValue(mRow, mCol++, "Total:");
                    excelView.setCellValue(mRow, mCol++, lRecordTotal);
                    mRow++;
                }
                // One blank row separates the last subtotal from the grand total, which sums every
                // row of both sections.
                mRow++;
                mCol = 6;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Grand Totals:");
                excelView.setCellValue(mRow, mCol++, lGrandTotal);
                mRow++;
            }
            // Both report dates are the moment of conversion, not the requested range.
            return Converter.ConvertFromExcel(excelView, mName, mFilters, DateTime.Now, DateTime.Now);
        }
    }
}
