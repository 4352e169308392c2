/*
 * Builds a "goods received per category" spreadsheet report for a date range and turns it into a
 * Report. GoodsReceivedPerCatReport runs one grouped SQL query whose rows come back sorted by
 * category name, converts each row into a GRVCategoryRow, and collects rows until the category
 * name changes. Then printCategory writes that category's block to the shared ClosedXML sheet. The
 * field row is the write cursor both methods share, passed by ref so each block starts where the
 * previous one ended. Delivery and discount amounts are summed once per order across the whole
 * report and written after the last category.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Data;

using GarletorUtils;
using GarletorUtils.Structs;
using TorteBex.ReportConverter;

namespace TorteBex.POS_And_Stock
{
    public class GoodsReceivedPerCat
    {
        /// <summary>
        /// Worksheet builder, recreated at the start of every report call so each report begins on
        /// an empty sheet.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// row is the sheet's write cursor, reset to 1 per report; printCategory moves it forward
        /// through its ref parameter and the report method continues from where it stopped.
        /// </summary>
        private int row, col;

        /// <summary>
        /// Everything printed for one category: its order rows plus one header per foreign currency
        /// found among them. Headers is null for the first category until a row with a currency
        /// number above zero arrives; after a flush it starts as an empty list.
        /// </summary>
        private struct GRVCategory
        {
            public List<GRVCategoryRow> Rows;
            public List<GRVCategoryHeader> Headers;
        }
        /// <summary>
        /// Running total for one currency within a category: the sum of TotalIncl times ForeignRate
        /// over rows with this CurrencyNumber, printed under Symbol.
        /// </summary>
        private struct GRVCategoryHeader
        {
            public String Symbol;
            public int CurrencyNumber;
            public decimal Total;
        }
        /// <summary>
        /// One query row, meaning one order's lines inside one category. CurrencyNumber is -1 when
        /// the database value is null. UnitsReturnedTax holds the query's TotalTax column (position
        /// 8).
        /// </summary>
        private struct GRVCategoryRow
        {
            public int CurrencyNumber;
            public DateTime DateReceived;
            public String OrderNumber;
            public String InvoiceNumber;
            public String Supplier;
            public String StorageArea;
            public String UserName;
            public decimal TotalExcl;
            public decimal UnitsReturnedTax;
            public decimal TotalIncl;
            public decimal ForeignRate;
        }

        /// <summary>
        /// Queries received goods between the two dates and writes one sheet block per category,
        /// followed by delivery and discount totals. A pCategoryID of zero or less applies no
        /// category filter. pInclLordaliaVariance decides whether orders whose number starts with
        /// 'LORDALIA VARIANCE' are kept. The Report is returned even when nothing matches, in which
        /// case only title and filters are converted.
        /// </summary>
        public Report GoodsReceivedPerCatReport(DateTime pStartDate, DateTime pEndDate, Boolean pInclLordaliaVariance, int pCategoryID)
        {
            // Adjust the EndDate variable to include all records of that day.
            pEndDate = pEndDate.AddDays(1).AddSeconds(-1);

            String sql;
            List<String> filtersAdded = new List<string>();
            String title = "Goods Received Per Category";
            filtersAdded.Add("This report displays a list of all stock received per category within the user specified time period.");
            excelView = new ClosedXML(title);
            row = 1; col = 1;

            List<DBParam> pars = new List<DBParam>();
            String tableName = GarletorCache.GetSharedTableName("SdAccounts");
            // Each amount is received value minus returned value. Example: UnitPrice 10, 5
            // received, 1 returned, TaxPerc 15 gives TotalExcl 40, TotalTax 6, TotalIncl 46.
            // Receive time, discount and delivery come from correlated subqueries on the header by
            // order number. The category filter is appended only when an ID above zero is given.
            sql = "SELECT PT.Name,(SELECT DateTimeReceived FROM GarletorGoodsReceivedHeader H WHERE H.OrderNumber = GH.OrderNumber) AS TimeReceived,GH.OrderNumber,GH.InvoiceNumber,(SELECT Name FROM "+tableName+" A WHERE A.AccountID = GH.SupplierID) AS Suppler,(SELECT Name FROM GarletorStorageAreas S WHERE S.AreaID = GH.StorageAreaID) AS StorageArea,GH.ReceivingUserID,(SUM(GD.UnitPrice*GD.NumUnitsReceived) - SUM((GD.UnitPrice*GD.NumUnitsReturned))) AS TotalExcl,(SUM((GD.UnitPrice*GD.NumUnitsReceived)*(GD.TaxPerc/100)) - SUM(((GD.UnitPrice*GD.NumUnitsReturned)*(GD.TaxPerc/100)))) AS TotalTax,(SUM((GD.UnitPrice*GD.NumUnitsReceived)*((100+GD.TaxPerc)/100)) - SUM(((GD.UnitPrice*GD.NumUnitsReturned)*((100+GD.TaxPerc)/100)))) AS TotalIncl,(SELECT DiscountAmount FROM GarletorGoodsReceivedHeader H WHERE H.OrderNumber = GH.OrderNumber),(SELECT DeliveryCost FROM GarletorGoodsReceivedHeader H WHERE H.OrderNumber = GH.OrderNumber),GH.CurrencyNumber,GH.ForeignRate FROM GarletorGoodsReceivedDetail GD INNER JOIN GarletorGoodsReceivedHeader GH ON GD.OrderNumber=GH.OrderNumber INNER JOIN GarletorProducts P ON GD.ProductID=P.ProductID INNER JOIN GarletorProductTypes PT ON P.ProductTypeID=PT.ProductTypeID WHERE GH.DateTimeReceived>=@StartDate AND GH.DateTimeReceived<=@EndDate" + (pCategoryID > 0 ? (" AND PT.ProductTypeID=" + SBase.Utils.SQLSetIdStr(pCategoryID)) : "");
            // Excludes order numbers beginning with 'LORDALIA VARIANCE' unless the caller asks for
            // them.
            if (!pInclLordaliaVariance)
            {
                sql += " AND GD.OrderNumber NOT LIKE 'LORDALIA VARIANCE%'";
            }
            // Grouping by category and order produces one row per order per category. ORDER BY
            // PT.Name keeps each category's rows consecutive, which the change detection in the
            // loop below relies on.
            sql +=  " GROUP BY PT.Name, GH.OrderNumber, GH.InvoiceNumber, GH.ReceivingUserID, GH.SupplierID, GH.StorageAreaID, GH.CurrencyNumber, GH.ForeignRate ORDER BY PT.Name";
            pars.Add(new DBParam { Name = "@StartDate", DBType = DbType.DateTime, Value = pStartDate });
            pars.Add(new DBParam { Name = "@EndDate", DBType = DbType.DateTime, Value = pEndDate });
            // Columns are read by position below (0 name through 13 ForeignRate), so the SELECT
            // list order must not change without updating every index.
            DataTable dtResult =  HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, pars));

            // An empty tmpCategory means no category has been seen yet, so the first row never
            // triggers a flush.
            String tmpCategory = "";
            decimal totalDelivery = 0m;
            decimal totalDiscount = 0m;
            // Order numbers whose discount and delivery are already counted, tracked across all
            // categories, not per category.
            List<String> insertedOrders = new List<string>();
            GRVCategory numbers = new GRVCategory();
            numbers.Rows = new List<GRVCategoryRow>();

            // Inside this loop row is the DataRow, so the sheet cursor is reached as this.row.
            foreach (DataRow row in dtResult.Rows)
            {
                String categoryName = SBase.Utils.SQLObjectGetString(row[0]);
                int iCurrencyNumber = (row[12]==System.DBNull.Value)?-1:Convert.ToInt32(row[12]);
                // When the category changes, the finished category is printed before the new row
                // is added, and fresh lists are started for the next one.
                if (!String.IsNullOrEmpty(tmpCategory) && categoryName != tmpCategory)
                {
                    printCategory(ref excelView, ref this.row, numbers, tmpCategory);
                    numbers = new GRVCategory();
                    numbers.Rows = new List<GRVCategoryRow>();
                    numbers.Headers = new List<GRVCategoryHeader>();
                }

                GRVCategoryRow r = new GRVCategoryRow();
                r.CurrencyNumber = iCurrencyNumber;
                r.DateReceived = SBase.Utils.SQLObjectGetDateTime(row[1]);
                r.OrderNumber = SBase.Utils.SQLObjectGetString(row[2]);
                r.InvoiceNumber = SBase.Utils.SQLObjectGetString(row[3]);
                r.Supplier = SBase.Utils.SQLObjectGetString(row[4]);
                r.StorageArea = SBase.Utils.SQLObjectGetString(row[5]);
                r.UserName = GarletorCache.GetUserFirstLastName(SBase.Utils.SQLObjectGetId(row[6]));
                r.TotalExcl = SBase.Utils.SQLObjectGetDecimal(row[7]);
                r.UnitsReturnedTax = SBase.Utils.SQLObjectGetDecimal(row[8]);
                r.TotalIncl = SBase.Utils.SQLObjectGetDecimal(row[9]);
                r.ForeignRate = SBase.Utils.SQLObjectGetDecimal(row[13]);
                numbers.Rows.Add(r);
                // Only rows with a positive currency number add to a per-currency header. Example:
                // two rows in currency 2 with TotalIncl 100 and 50 at ForeignRate 0.5 give that
                // header a Total of 75.
                if(iCurrencyNumber > 0)
                {
                    // Falls back to the active venue's symbol when the currency number is not in
                    // the cached currency list.
                    String symbol = GarletorCache.Currencies.Find(c => c.CurrencyNumber == r.CurrencyNumber)?.Symbol ?? GarletorCache.ActiveVenue.CurrencySymbol;
                    if(GarletorCache.ListIsNullOrEmpty(numbers.Headers))
                        numbers.Headers = new List<GRVCategoryHeader>();
                    bool bFound = false;
                    for (int i = 0; i < numbers.Headers.Count; i++)
                    {
                        if (numbers.Headers[i].CurrencyNumber == r.CurrencyNumber)
                        {
                            bFound = true;
                            // GRVCategoryHeader is a struct, so the list indexer returns a copy;
                            // it is modified and written back, otherwise the added amount would be
                            // lost.
                            GRVCategoryHeader tmpHeader = numbers.Headers[i];
                            tmpHeader.Total += (r.TotalIncl * r.ForeignRate);
                            numbers.Headers[i] = tmpHeader;
                            break;
                        }
                    }
                    if(!bFound)
                    {
                        GRVCategoryHeader tmpHeader = new GRVCategoryHeader();
                        tmpHeader.CurrencyNumber = r.CurrencyNumber;
                        tmpHeader.Symbol = symbol;
                        tmpHeader.Total = r.TotalIncl * r.ForeignRate;
                        numbers.Headers.Add(tmpHeader);
                    }
                }
                // An order spanning several categories appears in several rows, but its discount
                // and delivery are counted only at its first row. Example: an order in two
                // categories with delivery 20 adds 20, not 40.
                if (!insertedOrders.Contains(r.OrderNumber))
                {
                    insertedOrders.Add(r.OrderNumber);
                    totalDiscount += SBase.Utils.SQLObjectGetDecimal(row[10]);
                    totalDelivery += SBase.Utils.SQLObjectGetDecimal(row[11]);
                }

                tmpCategory = categoryName;
            }

            // With no rows nothing is printed; otherwise the last category is flushed here because
            // the loop only prints on a name change.
            if (dtResult.Rows.Count > 0)
            {
                printCategory(ref excelView, ref this.row, numbers, tmpCategory);
                // Leaves a blank row between the last category's totals area and the report
                // totals.
                this.row++;
                this.row++;

                excelView.setCellValue(this.row, 1, "Total Delivery Charges");
                excelView.setCellAlignment(this.row, 2, HorizontalAlignment.Right);
                excelView.setCellFormat(this.row, 2, excelView.getCurrencyFormat());
                excelView.setCellValue(this.row, 2, totalDelivery);
                this.row++;
                excelView.setCellValue(this.row, 1, "Total Discount");
                excelView.setCellAlignment(this.row, 2, HorizontalAlignment.Right);
                excelView.setCellFormat(this.row, 2, excelView.getCurrencyFormat());
                // The discount is always shown as a negative amount, whatever sign is stored.
                excelView.setCellValue(this.row, 2, (-Math.Abs(totalDiscount)));
            }

            // Converts the finished sheet together with title, filter text and the requested start
            // date and adjusted end date.
            return Converter.ConvertFromExcel(excelView, title, filtersAdded, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes one category block starting at row + 1: a bold name row, a grey bold header row,
        /// one row per order, then a bold totals row. It leaves row two past the totals. Example:
        /// totals on row 10 leave row at 12, so the next name lands on row 13. The column count
        /// varies with the number of currency headers.
        /// </summary>
        private void printCategory(ref ClosedXML pExcelView, ref int row, GRVCategory pCategory, String pCategoryName) 
        { 
            row++;
            int iCol = 1;
            pExcelView.setRowFontBold(row);
            pExcelView.setCellValue(row, iCol, pCategoryName);
            row++;

            pExcelView.setRowFontBold(row);

            // Widths, font size, alignment and formats are set on whole columns, so every category
            // call reapplies the same layout to columns 1 to 9.
            pExcelView.setColWidth(iCol, 20);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setColFormat(iCol, "dd/MM/yyyy HH:mm:ss");
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setColAlignment(iCol, HorizontalAlignment.Left);
            pExcelView.setCellValue(row, iCol, "Date Received");
            iCol++;

            pExcelView.setColWidth(iCol, 14);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setColAlignment(iCol, HorizontalAlignment.Left);
            pExcelView.setCellValue(row, iCol, "Order Number");
            iCol++;

            pExcelView.setColWidth(iCol, 14);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setColAlignment(iCol, HorizontalAlignment.Left);
            pExcelView.setCellValue(row, iCol, "Invoice Number");
            iCol++;

            pExcelView.setColWidth(iCol, 15);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setColAlignment(iCol, HorizontalAlignment.Left);
            pExcelView.setCellValue(row, iCol, "Supplier");
            iCol++;

            pExcelView.setColWidth(iCol, 12);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setColAlignment(iCol, HorizontalAlignment.Left);
            pExcelView.setCellValue(row, iCol, "Storage Area");
            iCol++;

            pExcelView.setColWidth(iCol, 15);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setColAlignment(iCol, HorizontalAlignment.Left);
            pExcelView.setCellValue(row, iCol, "Receiving User");
            iCol++;

            pExcelView.setColWidth(iCol, 15);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Left);
            pExcelView.setColFormat(iCol, pExcelView.getCurrencyFormat());
            pExcelView.setCellValue(row, iCol, "Category Total (Excl.)");
            iCol++;

            pExcelView.setColWidth(iCol, 15);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Left);
            pExcelView.setColFormat(iCol, pExcelView.getCurrencyFormat());
            pExcelView.setCellValue(row, iCol, "Tax Total");
            iCol++;

            pExcelView.setColWidth(iCol, 15);
            pExcelView.setColFontSize(iCol, 8);
            pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
            pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Left);
            pExcelView.setColFormat(iCol, pExcelView.getCurrencyFormat());
            pExcelView.setCellValue(row, iCol, "Category Total (Incl.)");
            iCol++;

            // One extra column per currency header, from column 10 on, in the order the currencies
            // were first met in this category.
            if(!GarletorCache.ListIsNullOrEmpty(pCategory.Headers))
            {
                for(int i = 0; i < pCategory.Headers.Count; i++)
                {
                    pExcelView.setColWidth(iCol, 15);
                    pExcelView.setColFontSize(iCol, 8);
                    pExcelView.setCellColor(row, iCol, System.Drawing.Color.LightGray);
                    pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Left);
                    pExcelView.setCellValue(row, iCol, "Category Total (Incl.)(" + pCategory.Headers[i].Symbol + ")");
                    iCol++;
                }
            }
            
            // Data rows start directly under the header row.
            iCol = 1;
            row++;

            decimal excl, tax, incl;
            excl = 0;
            tax = 0;
            incl = 0;

            // The category's excl, tax and incl sums are built while writing and printed on the
            // totals row.
            for (int i = 0; i < pCategory.Rows.Count; i++)
            {
                iCol = 1;
                // Date received
                pExcelView.setCellValue(row, iCol++, pCategory.Rows[i].DateReceived);
                // Order number
                pExcelView.setCellValue(row, iCol++, pCategory.Rows[i].OrderNumber);
                // Invoice number
                pExcelView.setCellValue(row, iCol++, pCategory.Rows[i].InvoiceNumber);
                // Supplier
                pExcelView.setCellValue(row, iCol++, pCategory.Rows[i].Supplier);
                // Storage area
                pExcelView.setCellValue(row, iCol++, pCategory.Rows[i].StorageArea);
                // Receiving user
                pExcelView.setCellValue(row, iCol++, pCategory.Rows[i].UserName);
                // Total (excl)
                decimal iExcludingTax = pCategory.Rows[i].TotalExcl;
                excl += iExcludingTax;
                pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Right);
                pExcelView.setCellFormat(row, iCol, pExcelView.getCurrencyFormat());
                pExcelView.setCellValue(row, iCol++, iExcludingTax);
                // Tax
                decimal iTax = pCategory.Rows[i].UnitsReturnedTax;
                tax += iTax;
                pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Right);
                pExcelView.setCellFormat(row, iCol, pExcelView.getCurrencyFormat());
                pExcelView.setCellValue(row, iCol++, iTax);
                // Total (incl)
                decimal iIncludingTax = pCategory.Rows[i].TotalIncl;
                incl += iIncludingTax;
                pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Right);
                pExcelView.setCellFormat(row, iCol, pExcelView.getCurrencyFormat());
                pExcelView.setCellValue(row, iCol++, iIncludingTax);
                // Currency amount
                if (pCategory.Rows[i].CurrencyNumber > 0)
                {
                    for (int j = 0; j < pCategory.Headers.Count; j++)
                    {
                        if (pCategory.Headers[j].CurrencyNumber != pCategory.Rows[i].CurrencyNumber)
                        {
                            iCol++;
                        }
                        else
                        {
                            pExcelView.setCellFormat(row, iCol, pExcelView.getCurrencyFormat(pCategory.Headers[j].Symbol));
                            pExcelView.setCellValue(row, iCol++, iIncludingTax * pCategory.Rows[i].ForeignRate);
                            break;
                        }
                    }
                }
                row++;
            }

            // totals
            pExcelView.setRowFontBold(row);

            // Totals use fixed columns 6 to 9, matching the layout above: label under Receiving
            // User, then excl, tax and incl.
            pExcelView.setCellValue(row, 6, "Totals :");

            pExcelView.setCellAlignment(row, 7, HorizontalAlignment.Right);
            pExcelView.setCellValue(row, 7, excl);
            pExcelView.setCellAlignment(row, 8, HorizontalAlignment.Right);
            pExcelView.setCellValue(row, 8, tax);
            pExcelView.setCellAlignment(row, 9, HorizontalAlignment.Right);
            pExcelView.setCellValue(row, 9, incl);

            // Per-currency totals line up with the extra header columns, starting at column 10 in
            // the same header order.
            if (!GarletorCache.ListIsNullOrEmpty(pCategory.Headers))
            {
                iCol = 10;
                for (int i = 0; i < pCategory.Headers.Count; i++)
                {
                    pExcelView.setCellAlignment(row, iCol, HorizontalAlignment.Right);
                    pExcelView.setCellFormat(row, iCol, pExcelView.getCurrencyFormat(pCategory.Headers[i].Symbol));
                    pExcelView.setCellValue(row, iCol, pCategory.Headers[i].Total);
                    iCol++;
                }
                
            }

            // Leaves the cursor one blank row past the totals; the next printCategory call adds
            // another before writing.
            row++;
            row++;
        }
    }
}
