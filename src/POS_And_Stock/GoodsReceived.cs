/*
 * Builds the "Goods Received" report as a spreadsheet, then converts it into a Report. It reads
 * goods-received headers in a date range, joined to the shared accounts table, and can drop
 * "SEMPER VARIANCE" orders or keep one receiving user's entries. It then loads detail lines for
 * every order at once. For each header that has detail lines, it writes a grey header block, that
 * header's values and a product sub-table, matching details to the header in memory by order
 * number. The excelView, row and col fields carry the sheet and write position through one call
 * and are reset at its start.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GarletorUtils;
using GarletorUtils.Structs;
using System.Data;
using SBase;


namespace TorteBex.POS_And_Stock
{
    public class GoodsReceived
    {

        /// <summary>
        /// The sheet and cursor live on the instance and are reset in GoodsReceivedReport, so two
        /// calls on one instance must not run at the same time.
        /// </summary>
        ClosedXML excelView;
        int row;
        int col;

        public Report GoodsReceivedReport(DateTime pStartDate, DateTime pEndDate, bool pByDate, bool pSemperVariance, int pEmployee)
        {
            // Moves the bound to one second before the next day, so the inclusive <= comparison
            // covers the whole end day. A midnight end date becomes 23:59:59 that day; an input of
            // 10:00 would become 09:59:59 the following day.
            pEndDate = pEndDate.AddDays(1).AddSeconds(-1);
            List<String> summ = new List<string>();
            String repName = "Goods Received";
            summ.Add("This report displays a list of all stock received within the user specified time period.");
            summ.Add("The report can be sorted according to names of suppliers or receival dates. The option is given to show only goods received entries logged for a certain user or for all users.");
            excelView = new ClosedXML(repName);
            row = 1;
            col = 1;

            // The table name is resolved at run time and concatenated into the SQL, because a
            // table name cannot be passed as a parameter.
            string acctTable = GarletorCache.GetSharedTableName("SdAccounts");

            String qry = "";
            List<DBParam> param = new List<DBParam>();
            // Later reads are by column position: 0 date, 1 order number, 2 invoice number, 3
            // discount, 4 delivery cost, 5 supplier, 6 storage area, 7 user, 8 invoice amount, 9
            // detail line count, 10 discount tax flag, 11 delivery tax flag, 13 currency number,
            // 14 foreign rate. Reordering the select list breaks every dr[n] below. The inner join
            // drops headers whose supplier has no account row.
            qry = "SELECT G.DateTimeReceived,G.OrderNumber,G.InvoiceNumber,G.DiscountAmount,G.DeliveryCost,G.SupplierID,G.StorageAreaID,G.ReceivingUserID,G.InvoiceAmount,(SELECT COUNT(*) FROM SdlGoodsReceivedDetail WHERE SdlGoodsReceivedDetail.OrderNumber=G.OrderNumber),G.DiscountIncTax,G.DeliveryCostInclTax,G.DeliveryCostInclTax,G.CurrencyNumber,G.ForeignRate "
                 + "FROM SdlGoodsReceivedHeader G "
             + "INNER JOIN " + acctTable + " ON G.SupplierID=" + acctTable + ".AccountID "
             + "WHERE G.DateTimeReceived>=@StartDate AND G.DateTimeReceived<=@EndDate";

            // Variance entries are excluded unless the caller asks for them.
            if (!pSemperVariance)
                qry += " AND G.OrderNumber NOT LIKE 'SEMPER VARIANCE%'";
            
            // An employee id of zero or less means all users; a positive id limits rows to that
            // receiving user.
            if (pEmployee > 0)
                qry += " AND G.ReceivingUserID=" + Utils.SQLSetIdStr(pEmployee);

            // Sort by receive time, or else by supplier name from the joined accounts table.
            if (pByDate)
                qry += " ORDER BY G.DateTimeReceived";
            else
                qry += " ORDER BY " + acctTable + ".Name";

            // The dates go in as typed parameters, matching the @StartDate and @EndDate
            // placeholders in the WHERE clause.
            DBParam parm = new DBParam { Name = "@StartDate", DBType = DbType.DateTime, Value = pStartDate };
            param.Add(parm);
            parm = new DBParam { Name = "@EndDate", DBType = DbType.DateTime, Value = pEndDate };
            param.Add(parm);

            DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(qry, param));

            // The detail query has no date or user filter, so it loads lines for every order and
            // matching happens in memory. Columns are 0 order number, 1 product, 2 units received,
            // 3 unit price, 4 tax percentage and 5 returned units. Returned units are summed per
            // group, with nulls counted as 0.
            qry = "SELECT OrderNumber,ProductID,NumUnitsReceived,UnitPrice,TaxPerc,SUM(ISNULL(NumUnitsReturned,0)) AS NumUnitsReturned FROM SdlGoodsReceivedDetail";

            if (!pSemperVariance)
                qry += " WHERE OrderNumber NOT LIKE 'SEMPER VARIANCE%'";

            qry += " GROUP BY OrderNumber,ProductID,NumUnitsReceived,UnitPrice,TaxPerc,NumUnitsReceived";

            DataTable dt2 = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(qry, ""));

            // The currency list is fetched from the cache only on the first header that names a
            // currency, and then reused.
            List<SdhCurrency> currList = null;

            foreach (DataRow dr in dt.Rows)
            {
                col = 1;
                // dr[9] is the detail line count, so a header with no lines writes nothing at all,
                // not even its header block.
                if (Convert.ToInt32(dr[9]) > 0)
                {
                    // The header row has eleven fixed columns, each given a width, 8-point font,
                    // grey fill and left alignment. Column 1 also gets the date-time format.
                    excelView.setRowFontBold(row);

                    excelView.setColWidth(col, 15);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setColFormat(col, "dd/MM/yyyy HH:mm:ss");
                    excelView.setCellValue(row, col, "Date Received");
                    col++;

                    excelView.setColWidth(col, 14);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Order Number");
                    col++;

                    excelView.setColWidth(col, 14);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Invoice Number");
                    col++;

                    excelView.setColWidth(col, 14);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Discount Amount");
                    col++;

                    excelView.setColWidth(col, 14);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Discount Tax");
                    col++;

                    excelView.setColWidth(col, 14);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Delivery Charges");
                    col++;

                    excelView.setColWidth(col, 14);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Delivery Tax");
                    col++;

                    excelView.setColWidth(col, 15);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Supplier");
                    col++;

                    excelView.setColWidth(col, 12);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Storage Area");
                    col++;

                    excelView.setColWidth(col, 15);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Receiving User");
                    col++;

                    excelView.setColWidth(col, 15);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Invoice Total (Incl.)");
                    col++;

                    // A null currency number becomes -1. Only a positive number adds the
                    // foreign-currency column and the converted value.
                    int currNum = dr[13] == DBNull.Value ? -1 : Convert.ToInt32(dr[13]);
                    string currSymbol = GarletorCache.ActiveVenue.CurrencySymbol;

                    // The twelfth header is added only when the number matches a cached currency.
                    // In that case currSymbol switches from the venue's symbol to that currency's
                    // symbol.
                    if (currNum > 0)
                    {
                        if (currList == null)
                            currList = GarletorCache.Currencies;

                        if (!GarletorCache.ListIsNullOrEmpty(currList))
                        {
                            for (int i = 0; i < currList.Count; i++)
                            {
                                if (currList[i].CurrencyNumber == currNum)
                                {
                                    excelView.setColWidth(col, 15);
                                    excelView.setColFontSize(col, 8);
                                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                                    excelView.setCellValue(row, col, "Invoice Total (Incl.)(" + currList[i].Symbol + ")");
                                    currSymbol = currList[i].Symbol;

                                    col++;
                                    break;
                                }
                            }
                        }
                    }
                    
                    // Moves to the data row under the header row.
                    row++;

                    // Columns 4, 6 and 11 hold money amounts and are right-aligned.
                    excelView.setCellAlignment(row, 4, HorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 6, HorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 11, HorizontalAlignment.Right);

                    excelView.setCellValue(row, 1, Utils.SQLObjectGetDateTime(dr[0]).ToString());
                    excelView.setCellValue(row, 2, Utils.SQLObjectGetString(dr[1]));
                    // An invoice number stored as "?" is shown blank.
                    excelView.setCellValue(row, 3, Utils.SQLObjectGetString(dr[2]) == "?" ? "" : Utils.SQLObjectGetString(dr[2]));
                    excelView.setColFormat(4,excelView.getCurrencyFormat());
                    // The discount is always shown as negative: a stored 5 or -5 both appear as
                    // -5.
                    excelView.setCellValue(row, 4, -Math.Abs(Utils.SQLObjectGetDecimal(dr[3])));
                    // Columns 5 and 7 show whether the discount and the delivery cost include tax,
                    // taken from the flag columns 10 and 11.
                    excelView.setCellValue(row, 5, Utils.SQLGetObjectBoolean(dr[10]) ? "Inclusive" : "Exclusive");
                    excelView.setColFormat(6, excelView.getCurrencyFormat());
                    excelView.setCellValue(row, 6, Utils.SQLObjectGetDecimal(dr[4]));
                    excelView.setCellValue(row, 7, Utils.SQLGetObjectBoolean(dr[11]) ? "Inclusive" : "Exclusive");
                    // Supplier, storage area and user names come from cache lookups by ID, not
                    // from the query.
                    excelView.setCellValue(row, 8, GarletorCache.GetAccountName(Utils.SQLObjectGetId(dr[5])));
                    excelView.setCellValue(row, 9, GarletorCache.GetStorageAreaName(Utils.SQLObjectGetId(dr[6])));
                    excelView.setCellValue(row, 10, GarletorCache.UserDisplayName(Utils.SQLObjectGetId(dr[7])));
                    excelView.setColFormat(11,excelView.getCurrencyFormat());
                    excelView.setCellValue(row, 11, Utils.SQLObjectGetDecimal(dr[8]));

                    // This branch runs whenever currNum is positive. If no cached currency
                    // matched, the cell uses the venue symbol and has no header above it.
                    if (currNum > 0)
                    {
                        excelView.setCellFormat(row, 12, excelView.getCurrencyFormat(currSymbol));
                        // Foreign total equals invoice amount times foreign rate, so 200 at a rate
                        // of 0.5 shows 100 with the currency's format.
                        excelView.setCellValue(row, 12, Utils.SQLObjectGetDecimal(dr[8]) * Utils.SQLObjectGetDecimal(dr[14]));
                    }

                    // Two increments leave one blank row between the header block and the product
                    // table.
                    row++;
                    row++;
                    
                    // The product sub-header has eight columns. Column 3 has a blank heading and
                    // holds the fractional remainder from the unit split below.
                    col = 1;
                    excelView.setRowFontBold(row);

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Product");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Units Received");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellValue(row, col, "");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Unit Price");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Tax Percentage");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Tax Amount");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Total (Excl.)");
                    col++;

                    excelView.setColFontSize(col, 8);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    excelView.setCellValue(row, col, "Units Returned");

                    row++;

                    // Every detail row is scanned for each header, so the work grows with headers
                    // times detail lines. Order numbers are compared as strings.
                    foreach (DataRow dr2 in dt2.Rows)
                    {
                        if (dr[1].ToString() == dr2[0].ToString())
                        {
                            SdhProduct product = GarletorCache.GetProduct(Utils.SQLObjectGetId(dr2[1]));
                            // The line total excludes tax: unit price times units received, so
                            // 12.50 x 4 gives 50.00.
                            decimal total = Utils.SQLObjectGetDecimal(dr2[3]) * Convert.ToDecimal(dr2[2]);

                            excelView.setCellAlignment(row, 5, HorizontalAlignment.Right);
                            excelView.setCellAlignment(row, 6, HorizontalAlignment.Right);
                            excelView.setCellAlignment(row, 7, HorizontalAlignment.Right);
                            excelView.setCellAlignment(row, 8, HorizontalAlignment.Left);

                            excelView.setCellValue(row, 1, product.Name);

                            decimal fraction = 0;
                            SdhProduct mainRelProduct = null;
                            // The received quantity is passed by ref together with fraction and
                            // mainRelProduct. Columns 2 and 3 therefore show the values left after
                            // doStockProductFractionUnits, not the raw quantity.
                            decimal unitsOrdered = Convert.ToDecimal(dr2[2]);

                            GarletorCache.doStockProductFractionUnits(product, ref unitsOrdered, ref fraction, ref mainRelProduct);
                            excelView.setCellValue(row, 2, unitsOrdered.ToString() + " x "
                                + GarletorCache.GetProductMeasurementString(product));
                            // The fraction is shown only when positive. It carries the related
                            // product's measurement when one was returned, and the cell is blank
                            // otherwise.
                            excelView.setCellValue(row, 3, fraction > 0 ? fraction.ToString() 
                                + (mainRelProduct != null ? " x " + GarletorCache.GetProductMeasurementString(mainRelProduct) : "") : "");
                            

                            decimal percentage = Utils.SQLObjectGetDecimal(dr2[4]);

                            excelView.setColFormat(4,excelView.getCurrencyFormat());
                            excelView.setCellValue(row, 4, Utils.SQLObjectGetDecimal(dr2[3]));
                            excelView.setCellValue(row, 5, percentage.ToString() + "%");
                            excelView.setColFormat(6,excelView.getCurrencyFormat());
                            // Tax is the line total times percentage / 100, so 50.00 at 15 gives
                            // 7.50. A zero or negative percentage gives 0.
                            excelView.setCellValue(row, 6, total * (percentage > 0 ? percentage / 100 : 0));
                            excelView.setColFormat(7,excelView.getCurrencyFormat());
                            excelView.setCellValue(row, 7, total);
                            // Returned units are the grouped sum from the detail query, shown with
                            // the product's measurement string.
                            decimal unitsReturned = Convert.ToDecimal(dr2[5]);
                            excelView.setCellValue(row, 8, unitsReturned.ToString() + " x "
                                + GarletorCache.GetProductMeasurementString(product));

                            row++;
                        }
                    }

                    // Two increments leave a blank row before the next order's header block.
                    row++;
                    row++;
                }
            }

            // The sheet is converted with the report name, summary lines, the original start date
            // and the extended end date.
            return ReportConverter.Converter.ConvertFromExcel(excelView, repName, summ, pStartDate, pEndDate);
        }

    }

}
