/*
 * Builds the goods-received-per-supplier report. One query reads goods-received header rows for a
 * date range, joins them to supplier accounts, and sorts them by supplier name and then date. The
 * report method walks the rows and collects each supplier's invoices and running totals into a
 * GRVSupplier value. It calls printSupplier whenever the supplier name changes, and once more
 * after the last row. printSupplier writes that supplier's block to the shared ClosedXML sheet and
 * advances a row cursor passed by reference, so blocks stack down the sheet; the finished sheet is
 * converted into a Report with the title, notes and date range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using SBase;
using TorteBex;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;

namespace TorteBex.POS_And_Stock
{
    public class GoodsReceivedPerSupplier
    {
        /// <summary>
        /// Sheet the report is built on; it is recreated on each call to the report method and
        /// passed by reference to printSupplier.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// Last row written on the sheet; printSupplier moves it forward through its ref parameter,
        /// so each supplier block starts below the previous one.
        /// </summary>
        private int row;
        private int col;

        /// <summary>
        /// A pSupplierID above zero limits the report to that supplier, while zero or less includes
        /// every supplier; pInclSemperVariance keeps rows whose order number starts with SEMPER
        /// VARIANCE.
        /// </summary>
        public Report GoodsReceivedPerSupplierReport(DateTime pStartDate, DateTime pEndDate, bool pInclSemperVariance, int pSupplierID)
        {
            // Moves the end date to the last second of its day, so 5 March 00:00 becomes 5 March
            // 23:59:59 and the whole day is included; this later value is also what the converter
            // receives.
            pEndDate = pEndDate.AddDays(1).AddSeconds(-1);

            var notesList = new List<string>
            {
                "This report displays a list of all stock received within the user specified time period.",
                "The report shows the stock received per supplier"
            };

            var title = "Goods Received Per Supplier";

            excelView = new ClosedXML("Goods Received Per Supplier");

            // Resets the cursor so a second call on the same instance starts at the top of its new
            // sheet.
            this.row = 1;
            this.col = 1;

            var paramList = new List<DBParam>();

            var tableSuppliers = GarletorCache.GetSharedTableName("SdAccounts");

            // The column order here fixes the indexes read in the loop below, from 0 for date
            // received through 13 for foreign rate; adding or reordering columns means updating
            // those indexes.
            var query = "SELECT " +
                        "GR.DateTimeReceived,GR.OrderNumber,GR.InvoiceNumber," +
                        "GR.DiscountAmount,GR.DeliveryCost,AC.Name," +
                        "GR.StorageAreaID,GR.ReceivingUserID,GR.InvoiceAmount,GR.DiscountIncTax," +
                        "GR.DeliveryCostInclTax,GR.InvTaxTotal,GR.CurrencyNumber,GR.ForeignRate" +
                        " FROM GarletorGoodsReceivedHeader AS GR " +
                        string.Concat("INNER JOIN ", tableSuppliers, " AS AC ON GR.SupplierID=AC.AccountID ") +
                        "WHERE GR.DateTimeReceived>=@StartDate AND GR.DateTimeReceived<=@EndDate" + (pSupplierID > 0 ? " AND GR.SupplierID=" + pSupplierID.SQLSetIdStr() : "");
            
            if (!pInclSemperVariance)
            {
                query = query + " AND GR.OrderNumber NOT LIKE 'SEMPER VARIANCE%'";
            }
            // Sorting by name is what makes the grouping work: the loop starts a new supplier
            // block only when the name differs from the previous row's, so one supplier's rows
            // must be contiguous. Grouping is by name, not by account ID.
            query = query + " ORDER BY AC.Name, GR.DateTimeReceived";
            
            // The start is cut to midnight of its day.
            var param = new DBParam {Name = "@StartDate", DBType = DbType.DateTime, Value = pStartDate.Date};
            paramList.Add(param);
            // pEndDate already holds 23:59:59, so taking its Date and adding a day less a second
            // gives that same instant again.
            param = new DBParam {Name = "@EndDate", DBType = DbType.DateTime, Value = pEndDate.Date.AddDays(1).AddSeconds(-1)};
            paramList.Add(param);
            var dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(query, paramList)); //Get the resultset into a table

            //Get the current supplier name
            var supplierName = "";
            // Fallback symbol, replaced per row below when a row carries a currency number.
            var symbol = GarletorCache.ActiveVenue.CurrencySymbol;
            // Headers stays null for the first supplier, while later suppliers get an empty list;
            // both cases are checked before use.
            var supplier = new GRVSupplier {Rows = new List<GRVSupplierRow>()};
            foreach (DataRow dataRow in dt.Rows)
            {
                var invoiceAmount = dataRow[8].SQLObjectGetDecimal();
                var invoiceTax = dataRow[11].SQLObjectGetDecimal();

                var tsupplierName = dataRow[5].SQLObjectGetString();

                // A name change means the previous supplier's rows are complete, so they are
                // written out and a fresh accumulator is started. The first row skips this because
                // supplierName is still empty.
                if (string.IsNullOrEmpty(supplierName) == false && supplierName != tsupplierName)
                {
                    //print the supplier
                    printSupplier(ref excelView, ref row, supplier, supplierName);
                    supplier = new GRVSupplier
                    {
                        Rows = new List<GRVSupplierRow>(),
                        Headers = new List<GRVSupplierHeader>()
                    };
                }


                // Reads by column index from the query above; the storage area and the receiving
                // user are looked up by ID for every row.
                var grvs = new GRVSupplierRow()
                {
                    DateReceived = dataRow[0].SQLObjectGetDateTime(),
                    OrderNumber = dataRow[1].SQLObjectGetString(),
                    InvoiceNumber = dataRow[2].SQLObjectGetString() == "?" ? "" : dataRow[2].SQLObjectGetString(),
                    DiscountAmount = dataRow[3].SQLObjectGetDecimal(),
                    DeliveryCharges = dataRow[4].SQLObjectGetDecimal(),
                    DiscountTaxIncl = dataRow[9].SQLGetObjectBoolean(),
                    DeliveryTaxIncl = dataRow[10].SQLGetObjectBoolean(),
                    SupplierName = tsupplierName,
                    StorageArea = GarletorCache.GetStorageAreaName(dataRow[6].SQLObjectGetId()),
                    ReceivingUser = GarletorUsers.getUserFirstLastName(dataRow[7].SQLObjectGetId()),
                    TotalIncl = invoiceAmount,
                    Tax = invoiceTax,
                    ForeignRate = dataRow[13].SQLObjectGetDecimal(),
                    CurrencyNumber = dataRow[12] == DBNull.Value ? -1 : Convert.ToInt32(dataRow[12])
                };

                supplier.Rows.Add(grvs);

                // Only rows with a positive currency number feed the per-currency headers.
                if (grvs.CurrencyNumber > 0)
                {
                    // Falls back to the venue symbol if the currency number is not in the cached
                    // currency list.
                    symbol = GarletorCache.Currencies.Find(c => c.CurrencyNumber == grvs.CurrencyNumber)?.Symbol ?? GarletorCache.ActiveVenue.CurrencySymbol;

                    if (GarletorCache.ListIsNullOrEmpty(supplier.Headers))
                    {
                        supplier.Headers = new List<GRVSupplierHeader>();
                    }

                    var found = false;

                    // Headers hold one entry per distinct currency, in first-seen order, and
                    // printSupplier relies on that order to place columns.
                    for (var i = 0; i < supplier.Headers.Count; i++)
                    {
                        if (supplier.Headers[i].CurrencyNumber == grvs.CurrencyNumber)
                        {
                            //Add the running totals for this currency 
                            found = true;
                            // GRVSupplierHeader is a struct, so the list element is copied,
                            // updated and written back; changing the copy alone would leave the
                            // list unchanged. For example, an invoice of 100 at rate 0.5 adds 50
                            // to that currency's total.
                            var tsupplier = supplier.Headers[i];
                            tsupplier.Total = tsupplier.Total + (invoiceAmount * grvs.ForeignRate);
                            supplier.Headers[i] = tsupplier;
                            break;
                        }
                    }

                    if (found == false)
                    {
                        supplier.Headers.Add(new GRVSupplierHeader()
                        {
                            CurrencyNumber = grvs.CurrencyNumber,
                            Symbol = symbol,
                            Total = (invoiceAmount * grvs.ForeignRate)
                        });
                    }
                }

                // Supplier totals add each row's stored invoice amount and tax, whatever the row's
                // currency.
                supplier.TotalIncl = supplier.TotalIncl + invoiceAmount;
                supplier.TotalTax = supplier.TotalTax + invoiceTax;

                supplierName = tsupplierName;
            }

            // Writes the last supplier, since no name change follows it. With no rows at all
            // nothing is written, and an empty sheet is converted.
            if (string.IsNullOrEmpty(supplierName) == false && GarletorCache.ListIsNullOrEmpty(supplier.Rows) == false)
            {
                printSupplier(ref excelView, ref row, supplier, supplierName);
            }
            return ReportConverter.Converter.ConvertFromExcel(excelView, title, notesList, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes one supplier block: two blank rows, a bold name row, a blank row, a bold header
        /// row, one row per invoice, then a bold totals row. Starting from row 1, the name lands on
        /// row 4 and the headers on row 6. The local col hides the field of the same name.
        /// </summary>
        private void printSupplier(ref ClosedXML excelView, ref int row, GRVSupplier supplier, string supplierName)
        {
            row++;
            var col = 1;

            row++; //blank next row

            row++;
            excelView.setRowFontBold(row);
            excelView.setCellValue(row, 1, supplierName);

            //Add blank row too

            row++;

            row++; //new row space for headers
            excelView.setRowFontBold(row);

            // Column-wide settings apply to the whole sheet column, so each supplier block
            // re-applies the same widths and formats to columns used by earlier blocks.
            excelView.setColWidth(col, 15);
            excelView.setColFontSize(col, 8);
            excelView.setColFormat(col, "dd/MM/yyyy HH:mm:ss");
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Date Received");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Order Number");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Invoice Number");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Discount Amount");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Discount Tax");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Delivery Charges");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Delivery Tax");
            col++;

            excelView.setColWidth(col, 15);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Supplier");
            col++;

            excelView.setColWidth(col, 12);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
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
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Invoice Total (Excl.)");
            col++;

            excelView.setColWidth(col, 12);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Tax Amount");
            col++;

            excelView.setColWidth(col, 15);
            excelView.setColFontSize(col, 8);
            excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setColFormat(col, excelView.getCurrencyFormat());
            excelView.setCellValue(row, col, "Invoice Total (Incl.)");
            col++;


            // Adds one extra header per currency from column 14 on, in the same order as
            // supplier.Headers.
            if (GarletorCache.ListIsNullOrEmpty(supplier.Headers) == false)
            {
                for (var i = 0; i < supplier.Headers.Count; i++)
                {
                    excelView.setColWidth(col, 15);
                    excelView.setColFontSize(col, 8);
                    excelView.setCellColor(row, col, System.Drawing.Color.LightGray);
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Left);
                    // The header text carries the currency's symbol, so a $ currency gets the
                    // header Invoice Total (Incl.)($).
                    excelView.setCellValue(row,col,"Invoice Total (Incl.)(" + supplier.Headers[i].Symbol + ")");
                    col++;
                }
            }

            for (var i = 0; i < supplier.Rows.Count; i++)
            {
                row++;
                excelView.setCellValue(row, 1, supplier.Rows[i].DateReceived.ToString());
                excelView.setCellValue(row, 2, supplier.Rows[i].OrderNumber);
                excelView.setCellValue(row, 3, supplier.Rows[i].InvoiceNumber);
                excelView.setColFormat(4, excelView.getCurrencyFormat());
                // Discounts always show as negative: a stored 12.5 and a stored -12.5 both print
                // as -12.5.
                excelView.setCellValue(row, 4, -Math.Abs(supplier.Rows[i].DiscountAmount));
                excelView.setCellValue(row, 5,
                    supplier.Rows[i].DiscountTaxIncl ? "Inclusive" : "Exclusive");
                excelView.setColFormat(6, excelView.getCurrencyFormat());
                excelView.setCellValue(row, 6, supplier.Rows[i].DeliveryCharges);
                excelView.setCellValue(row, 7,
                    supplier.Rows[i].DeliveryTaxIncl ? "Inclusive" : "Exclusive");
                excelView.setCellValue(row, 8, supplier.Rows[i].SupplierName);
                excelView.setCellValue(row, 9, supplier.Rows[i].StorageArea);
                excelView.setCellAlignment(row, 10, HorizontalAlignment.Left);
                excelView.setCellValue(row, 10, supplier.Rows[i].ReceivingUser);
                excelView.setColFormat(11, excelView.getCurrencyFormat());
                // The excluding-tax amount is derived as invoice amount minus invoice tax, so 115
                // with tax 15 shows 100.
                excelView.setCellValue(row, 11, supplier.Rows[i].TotalIncl - supplier.Rows[i].Tax);
                excelView.setColFormat(12, excelView.getCurrencyFormat());
                excelView.setCellValue(row, 12, supplier.Rows[i].Tax);
                excelView.setColFormat(13, excelView.getCurrencyFormat());
                excelView.setCellValue(row, 13, supplier.Rows[i].TotalIncl);

                // Rows without a currency leave the extra columns empty.
                if (supplier.Rows[i].CurrencyNumber > 0)
                {
                    col = 14;
                    // col advances only past headers of other currencies, so a match at index j
                    // writes to column 14 + j, under that currency's header. Headers are unique
                    // per currency, so at most one cell is written.
                    for (var j = 0; j < supplier.Headers.Count; j++)
                    {
                        if (supplier.Headers[j].CurrencyNumber != supplier.Rows[i].CurrencyNumber)
                        {
                            col ++;
                            continue;
                        }

                        excelView.setCellFormat(row, col, excelView.getCurrencyFormat(supplier.Headers[j].Symbol));
                        excelView.setCellValue(row, col, supplier.Rows[i].TotalIncl * supplier.Rows[i].ForeignRate);
                    }
                }

            }

            // The totals row sits directly below the last invoice row and leaves row pointing at
            // it, so the next block's blank rows follow it.
            row++;
            excelView.setRowFontBold(row);

            excelView.setCellAlignment(row, 10, HorizontalAlignment.Right);
            excelView.setCellValue(row, 10, "Totals :");

            excelView.setColFormat(11, excelView.getCurrencyFormat());
            excelView.setCellValue(row, 11, supplier.TotalIncl - supplier.TotalTax);
            excelView.setColFormat(12, excelView.getCurrencyFormat());
            excelView.setCellValue(row, 12, supplier.TotalTax);
            excelView.setColFormat(13, excelView.getCurrencyFormat());
            excelView.setCellValue(row, 13, supplier.TotalIncl);

            // Per-currency totals line up in the same columns as the currency headers and the
            // invoice values above them.
            if (GarletorCache.ListIsNullOrEmpty(supplier.Headers) == false)
            {
                col = 14;

                for (var i = 0; i < supplier.Headers.Count; i++)
                {
                    excelView.setCellAlignment(row, col, HorizontalAlignment.Right);
                    excelView.setCellFormat(row, col, excelView.getCurrencyFormat(supplier.Headers[i].Symbol));
                    excelView.setCellValue(row, col, supplier.Headers[i].Total);
                    col++;
                }
            }
        }
        #region Data Structures

        /// <summary>
        /// Accumulates one supplier's rows, per-currency totals and overall totals until
        /// printSupplier writes them.
        /// </summary>
        private struct GRVSupplier
        {
            public List<GRVSupplierRow> Rows;
            //currency headers, if any
            public List<GRVSupplierHeader> Headers;
            /// <summary>
            /// Sums of stored invoice amounts and tax over all of the supplier's rows.
            /// </summary>
            public decimal TotalIncl;
            public decimal TotalTax;
        }

        /// <summary>
        /// One currency seen for a supplier, with the sum of its invoice amounts each multiplied by
        /// its foreign rate.
        /// </summary>
        private struct GRVSupplierHeader
        {
            public string Symbol;
            public int CurrencyNumber;
            public decimal Total;
        }

        /// <summary>
        /// One goods-received record with the storage area and receiving user already turned into
        /// display names; CurrencyNumber is -1 when the record has no currency.
        /// </summary>
        private struct GRVSupplierRow
        {
            public int CurrencyNumber;
            public DateTime DateReceived;
            public string OrderNumber;
            public string InvoiceNumber;
            public string Supplier;
            public string StorageArea;
            public string UserName;
            public decimal TotalExcl;
            public decimal Tax;
            public decimal TotalIncl;
            public decimal ForeignRate;
            public decimal DiscountAmount;
            public decimal DeliveryCharges;
            public bool DiscountTaxIncl;
            public bool DeliveryTaxIncl;
            public string SupplierName;
            public string ReceivingUser;
        }
        #endregion
    }
}
