/*
 * Builds the stock margins report as a spreadsheet and converts it to a Report. It writes a
 * 16-column header, then queries active products filtered by stock flags, storage area and
 * category, and writes one row per product: quantities, categories, storage areas, last cost,
 * selling prices and gross profit. The fields excelView, row and col are shared between the header
 * and body steps. Selling prices come from month rates loaded for the active venue's default rate
 * and the current month. getTaxPercent and removeTax turn each tax-inclusive price into an
 * exclusive one before the margins are worked out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.IO.Compression;
using DatabaseHandlers;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Enums;
using SBase;

namespace TorteBex.POS_And_Stock
{
    /// <summary>
    /// Report of stock margins
    /// </summary>
    public class StockMargins
    {
        /// <summary>
        /// Spreadsheet being built; it is recreated on each call to StockMarginsReport, so it only
        /// holds the latest report.
        /// </summary>
        private ClosedXML excelView;

        /// <summary>
        /// Current sheet row: 1 holds the header, and each new product moves it down by one.
        /// </summary>
        private int row;
        /// <summary>
        /// Next column to write, reset to 1 at the start of each product row and advanced by every
        /// col++ write.
        /// </summary>
        private int col;

        /// <summary>
        /// Report
        /// </summary>
        public Report StockMarginsReport(int pStorageAreaID, int pCategoryID, bool pIsAllProducts)
        {
            string _title;
            List<string> subReports = new List<string>();

            _title = "Stock Margins";
            subReports.Add("This report displays a list of all the stock products.");

            // A fresh sheet on every call, so no rows or formats carry over from an earlier
            // report.
            excelView = new ClosedXML("Stock Margins");

            row = 1;
            col = 1;

            // Only the header row is bolded; data rows start at row 2.
            excelView.setRowFontBold(row);

            #region "COLUMNS"
            
            // The 16 header columns set up below must match, in order, the cells each product row
            // writes; the body writes the storage area list straight to column 11 by number.
            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product Name");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Product Description");
            col++;

            excelView.setColWidth(col, 22);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Category");
            col++;

            excelView.setColWidth(col, 22);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Sub Category");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Units Available");
            col++;

            excelView.setColWidth(col, 10);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Measurement");
            col++;

            excelView.setColWidth(col, 16);
            excelView.setColFontSize(col, 8);
            excelView.setCellValue(row, col, "Smaller Units Available");
            col++;

            excelView.setColWidth(col, 10);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);            
            excelView.setCellValue(row, col, "Measurement");
            col++;

            excelView.setColWidth(col, 20);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Portions Available");
            col++;

            excelView.setColWidth(col, 18);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Smaller Unit Measurement");
            col++;

            excelView.setColWidth(col, 22);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Left);
            excelView.setCellValue(row, col, "Storage Area");
            col++;

            excelView.setColWidth(col, 16);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Last Cost Price (Excl.)");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Selling Price(Excl.)");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Selling Price(Incl.)");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Gross Profit (Excl.)");
            col++;

            excelView.setColWidth(col, 14);
            excelView.setColFontSize(col, 8);
            excelView.setColAlignment(col, HorizontalAlignment.Right);
            excelView.setCellValue(row, col, "Gross Profit % (Excl.)");
            col++;

            #endregion

            // DISTINCT over product, goods-on-hand area and type area gives one row per product
            // and area pair, so a product held in several areas comes back several times. FULL
            // JOINs keep products with no goods-on-hand row, whose area then comes from the
            // product type. Ordering by name is what makes repeats of a product appear one after
            // another.
            string _query = "SELECT DISTINCT GarletorProducts.ProductID " 
                + ",StorageAreaID " 
                + ",GarletorProducts.Name " 
                + ",GarletorStorageAreas.AreaID FROM GarletorGoodsOnHand " 
                + "FULL JOIN GarletorProducts " 
                + "ON GarletorGoodsOnHand.ProductID = GarletorProducts.ProductID "
                + "FULL JOIN GarletorProductTypes "
                + "ON GarletorProducts.ProductTypeID = GarletorProductTypes.ProductTypeID "
                + "FULL JOIN GarletorStorageAreas "
                + "ON GarletorProductTypes.StorageAreas = GarletorStorageAreas.AreaID "
                + "WHERE  GarletorProducts.IsActive=" + DatabaseHandler.SQLBoolean(true) + " AND GarletorProductTypes.ProductTypeType=" + (int)ProductTypeTypes.enmProduct;

            // When not all products are wanted, only stock items, small products or recipes are
            // kept.
            if (!pIsAllProducts)
            {
                _query += " AND (GarletorProducts.StockItem="
                    + DatabaseHandler.SQLBoolean(true) + " OR GarletorProducts.IsSmallProduct="
                    + DatabaseHandler.SQLBoolean(true) + " OR GarletorProducts.IsRecipe="
                    + DatabaseHandler.SQLBoolean(true) + ")";
            }

            // A row matches the area if its goods-on-hand record is in it, if it has no
            // goods-on-hand record and its type's area matches, or if its master product has a
            // goods-on-hand record there. Any ID of -1 or below skips this filter.
            if (pStorageAreaID > -1)
            {
                _query += " AND (GarletorGoodsOnHand.StorageAreaID=" + pStorageAreaID +
                                    " OR (GarletorGoodsOnHand.StorageAreaID IS NULL AND GarletorStorageAreas.AreaID =" + pStorageAreaID + ")" +
                                    "OR " + pStorageAreaID + " IN (SELECT GOH.StorageAreaID FROM GarletorGoodsOnHand GOH WHERE GOH.ProductID=GarletorProducts.MasterProductID))";
            }

            // A product matches the category if it appears in any of its five category slots; 0 or
            // below skips this filter.
            if (pCategoryID > 0)
            {
                int _categoryID = pCategoryID;
                _query += " AND (GarletorProducts.ProductTypeID=" + _categoryID + " " +
                    "OR GarletorProducts.CategoryID2=" + _categoryID + " " +
                    "OR GarletorProducts.CategoryID3=" + _categoryID + " " +
                    "OR GarletorProducts.CategoryID4=" + _categoryID + " " +
                    "OR GarletorProducts.CategoryID5=" + _categoryID + ")";
            }

            _query += " ORDER BY GarletorProducts.Name";

            DataTable _dataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(_query, ""));
            // Stays empty unless rows were found, in which case the selling price lookup below
            // reads from it.
            SdhMonthRates _monthRates = new SdhMonthRates();

            string _formattedString = "";
            string _string = "";
            if (_dataTable.Rows.Count > 0)
            {
                // Loads rates for today's month and year, so selling prices depend on the date the
                // report is run.
                loadMonthRates(ref _monthRates, GarletorCache.ActiveVenue.DefaultRateNameID, DateTime.Now.Month, DateTime.Now.Year);
            }

            string _strType = "";
            // ID of the product last written; -1 never matches a product, so the first data row
            // always starts a new sheet row.
            int _prevProductID = -1;

            foreach (DataRow _dataRow in _dataTable.Rows)
            {
                SdhProduct _smallProduct = null;

                SdhProduct _product = GarletorCache.GetProduct(Utils.SQLObjectGetId(_dataRow[0]));
                int _storageAreaID = Utils.SQLObjectGetId(_dataRow[1]);

                // Uses the goods-on-hand area when the row has one (ID above 0), otherwise the
                // product type's area from column 3.
                string _storageAreaName = GarletorCache.GetStorageAreaName(_storageAreaID > 0 ? _storageAreaID : Utils.SQLObjectGetId(_dataRow[3]));

                // A repeat of the previous product does not start a new row; it adds this area to
                // the comma-separated list in column 11 (Storage Area). Only repeats that directly
                // follow each other are merged this way.
                if (_product.ProductID == _prevProductID)
                {
                    _strType = _strType + "," + _storageAreaName;
                    excelView.setCellValue(row, 11, _strType);
                }
                else
                {
                    _strType = _storageAreaName;

                    col = 1;
                    row += 1;
                    decimal _availableUnits = 0;
                    decimal _availablePortions = 0;
                    if (pStorageAreaID > 0)
                    {
                        // A small product with a master product and a positive sales quantity
                        // takes its stock balance from the master product. Above 0, only the
                        // chosen area is counted; otherwise the balance is summed over all areas.
                        _availableUnits = SdhProducts.GetCurrentBalanceInStorageArea((_product.IsSmallProduct && _product.MasterProductID > 0 && _product.SalesQuantity > 0) ? _product.MasterProductID : _product.ProductID, pStorageAreaID);
                    }
                    else
                    {
                        _availableUnits = SdhProducts.GetCurrentBalanceInAllStorageAreas((_product.IsSmallProduct && _product.MasterProductID > 0 && _product.SalesQuantity > 0) ? _product.MasterProductID : _product.ProductID);
                    }
                    // Converts the balance into sales units, rounded to 2 places. Example: balance
                    // 1500 with sales quantity 750 gives 2.00 units.
                    if (_product.MeasurementTypeID > 0 && _product.SalesQuantity > 0) _availableUnits = Math.Round((_availableUnits / _product.SalesQuantity), 2);

                    // Portions express the units in terms of the linked smaller-units product.
                    // Example: 2 units with sales quantity 750 and a small product of 25 give 2 ×
                    // 750 / 25 = 60 portions. With no usable small product, portions equal units.
                    if(_product.SmallUnitsProductID > 0)
                    {
                        _smallProduct = GarletorCache.GetProduct(_product.SmallUnitsProductID);
                        if(_smallProduct != null && _smallProduct.SalesQuantity > 0)
                        {
                            if(_product.SalesQuantity > 0)
                                _availablePortions = (_availableUnits * _product.SalesQuantity) / _smallProduct.SalesQuantity;
                            else
                                _availablePortions = (_availableUnits) / _smallProduct.SalesQuantity;
                        }
                        else
                            _availablePortions = _availableUnits;
                    }
                    else
                        _availablePortions = _availableUnits;

                    // Runs after the portions are worked out, so portions keep the undivided value
                    // while bulk units are scaled by 1000 for litres or 1,000,000 for kilograms.
                    if (_product.IsBulkProduct)
                    {                        
                        if (_product.MeasurementTypeID == (int)MeasurementTypes.Litres)
                        {
                            _availableUnits = _availableUnits / 1000;
                        }
                        else if (_product.MeasurementTypeID == (int)MeasurementTypes.Kilograms)
                        {
                            _availableUnits = _availableUnits / 1000000;
                        }
                    }

                    // Columns 1 and 2: product name and description.
                    excelView.setCellValue(row, col++, _product.Name);
                    excelView.setCellValue(row, col++, _product.Description);

                    // Category column: the main product type name, then the name of each further
                    // category slot above 0, joined with ", ".
                    string _strCategories = GarletorCache.GetProductTypeNameFromProductID(_product.ProductID);

                    if (_product.CategoryID2 > 0)
                    {
                        _strCategories = _strCategories + ", " + GarletorCache.GetProductTypeNameFromProductTypeID((int)_product.CategoryID2);
                    }

                    if (_product.CategoryID3 > 0)
                    {
                        _strCategories = _strCategories + ", " + GarletorCache.GetProductTypeNameFromProductTypeID((int)_product.CategoryID3);
                    }

                    if (_product.CategoryID4 > 0)
                    {
                        _strCategories = _strCategories + ", " + GarletorCache.GetProductTypeNameFromProductTypeID((int)_product.CategoryID4);
                    }

                    if (_product.CategoryID5 > 0)
                    {
                        _strCategories = _strCategories + ", " + GarletorCache.GetProductTypeNameFromProductTypeID((int)_product.CategoryID5);
                    }

                    excelView.setCellValue(row, col++, _strCategories);

                    // Sub category column: each sub category slot above 0 adds its name; if only
                    // later slots are set, the text starts with ", ".
                    string _subCategories = "";
                    if (_product.SubCategoryID > 0)
                    {
                        _subCategories = SubCategory.GetSubCategory(_product.SubCategoryID).Name;
                    }

                    if (_product.SubCategoryID2 > 0)
                    {
                        _subCategories = _subCategories + ", " + SubCategory.GetSubCategory(_product.SubCategoryID2).Name;
                    }

                    if (_product.SubCategoryID3 > 0)
                    {
                        _subCategories = _subCategories + ", " + SubCategory.GetSubCategory(_product.SubCategoryID3).Name;
                    }

                    if (_product.SubCategoryID4 > 0)
                    {
                        _subCategories = _subCategories + ", " + SubCategory.GetSubCategory(_product.SubCategoryID4).Name;
                    }

                    if (_product.SubCategoryID5 > 0)
                    {
                        _subCategories = _subCategories + ", " + SubCategory.GetSubCategory(_product.SubCategoryID5).Name;
                    }

                    excelView.setCellValue(row, col++, _subCategories);

                    decimal _partbtls = 0;

                    // Passed by ref, so the call may rewrite the unit count, the part quantity and
                    // the small product used in the cells below.
                    GarletorCache.doStockProductFractionUnits(_product, ref _availableUnits, ref _partbtls, ref _smallProduct);

                    _formattedString = "";
                    // The unit count always has two decimals here; for products measured in plain
                    // units the decimals are cut off (12.50 becomes 12), not rounded.
                    _string = _availableUnits.ToString("0.00");                           

                    //split decimal strings after .
                    if (GarletorCache.GetProductMeasurementString(_product).Trim().ToUpper() == "UNITS")
                    {
                        if (_string.Contains("."))
                        {
                            _formattedString = _string.Substring(0, _string.IndexOf("."));
                        }
                        else
                            _formattedString = _string;
                    }
                    else
                        _formattedString = _string;

                    // Non-stock items get six empty cells so the storage area, cost and price
                    // cells still land in columns 11 to 16.
                    if (_product.IsStockItem == false)
                    {
                        excelView.setCellValue(row, col++, "");
                        excelView.setCellValue(row, col++, "");
                        excelView.setCellValue(row, col++, "");
                        excelView.setCellValue(row, col++, "");
                        excelView.setCellValue(row, col++, "");
                        excelView.setCellValue(row, col++, "");
                    }
                    else
                    {
                        // Columns 5 to 8: whole or decimal units with their measurement, then the
                        // part quantity and its measurement only when the part quantity is not
                        // zero.
                        excelView.setCellValue(row, col++, _formattedString);
                        excelView.setCellValue(row, col++, " x " + GarletorCache.GetProductMeasurementString(_product));
                        excelView.setCellValue(row, col++, _partbtls != 0 ? _partbtls.ToString("0.00") : "");
                        excelView.setCellValue(row, col++, _partbtls != 0 && _smallProduct != null ? " x " + GarletorCache.GetProductMeasurementString(_smallProduct) : "");

                        // Label for the portions column: the small product's name plus the
                        // product's measurement type, or a single space when there is no small
                        // product.
                        string _smallunitName = (_smallProduct != null ? " x " + _smallProduct.Name + GarletorCache.GetProductMeasurementType(_product.ProductID).ToString() : " ");

                        // Litre products with no smaller-units product show bulk portions per
                        // litre (divided by 1000). Otherwise they show the sales size, in ml below
                        // 1000 (750 gives "750 ml"), or in litres from 1000 up (2000 gives "2
                        // litre").
                        if (_product.MeasurementTypeID == (int)MeasurementTypes.Litres && _product.SmallUnitsProductID < 0)
                        {
                            if (_product.IsBulkProduct)
                            {
                                excelView.setCellValue(row, col++, _availablePortions / 1000);
                                excelView.setCellValue(row, col++, " x 1 litre");
                            }
                            else
                            {
                                excelView.setCellValue(row, col++, _availablePortions.ToString());
                                excelView.setCellValue(row, col++, " x " + (_product.SalesQuantity < 1000 ? _product.SalesQuantity + " ml" : (_product.SalesQuantity / 1000) + " litre"));
                            }
                        }
                        else if (_product.MeasurementTypeID == (int)MeasurementTypes.Kilograms && _product.SmallUnitsProductID < 0)
                        {
                            // Kilogram products use mg, g and kg steps: 500 gives "500 mg", 500000
                            // gives "500 g", 2000000 gives "2.00 kg". Bulk portions are divided by
                            // 1,000,000 and shown per kg.
                            if (_product.IsBulkProduct)
                            {
                                excelView.setCellValue(row, col++, (_availablePortions / 1000000).ToString("0.00"));
                                excelView.setCellValue(row, col++, " x 1 kg");
                            }
                            else
                            {
                                excelView.setCellValue(row, col++, _availablePortions.ToString());
                                excelView.setCellValue(row, col++, " x " + (_product.SalesQuantity < 1000000 ? _product.SalesQuantity > 999 ? (_product.SalesQuantity / 1000) + " g" : _product.SalesQuantity + " mg" : (_product.SalesQuantity / 1000000).ToString("0.00") + " kg"));
                            }
                        }
                        else if (_availablePortions.ToString().Contains("."))
                        {
                            // Portions with one decimal digit are shown to one place (2.5); longer
                            // ones go through the two-decimal formatting below.
                            if (_availablePortions.ToString().Split(Convert.ToChar("."))[1].Length == 1)
                            {
                                excelView.setCellValue(row, col++, _availablePortions.ToString("0.0"));
                                excelView.setCellValue(row, col++, _smallunitName);
                            }
                            else
                            {
                                //split decimal strings after .
                                _formattedString = "";
                                _string = _availablePortions.ToString("0.00");
                                if (_smallunitName.Trim().ToUpper() == "UNITS")
                                {
                                    if (_string.Contains("."))
                                    {
                                        _formattedString = _string.Substring(0, _string.IndexOf("."));
                                    }
                                    else
                                        _formattedString = _string;
                                }
                                else
                                    _formattedString = _string;

                                excelView.setCellValue(row, col++, _formattedString);
                                excelView.setCellValue(row, col++, _smallunitName);
                            }
                        }
                        else
                        {
                            // Whole-number portions are written as they are.
                            excelView.setCellValue(row, col++, _availablePortions.ToString());
                            excelView.setCellValue(row, col++, _smallunitName);
                        }
                    }

                    // The last cost comes from the same product whose stock was counted: the
                    // master for qualifying small products, otherwise the product itself.
                    decimal _lastcost = SdhProduct.GetProductLastPrice((_product.IsSmallProduct && _product.MasterProductID > 0 && _product.SalesQuantity > 0) ? _product.MasterProductID : _product.ProductID);

                    // The master's cost is scaled down to one small-product portion. Bulk litre
                    // master: cost 50 with small size 250 gives 50 / (1000 / 250) = 12.5. Non-bulk
                    // master of 750 with small size 250 gives cost / 3.
                    if (_product.IsSmallProduct && _product.MasterProductID > 0 && _product.SalesQuantity > 0)
                    {
                        SdhProduct _masterProduct = GarletorCache.GetProduct(_product.MasterProductID);

                        if (_masterProduct.IsBulkProduct)
                        {
                            switch (_masterProduct.MeasurementTypeID)
                            {
                                case (int)MeasurementTypes.Litres:
                                    _lastcost = _lastcost / (1000 / _product.SalesQuantity);
                                    break;
                                case (int)MeasurementTypes.Kilograms:
                                    _lastcost = _lastcost / (1000000 / _product.SalesQuantity);
                                    break;
                            }
                        }
                        else if (_masterProduct.SalesQuantity > 0)
                        {
                            _lastcost = _lastcost / (_masterProduct.SalesQuantity / _product.SalesQuantity);
                        }
                    }
                    
                    // Column 11 holds this first area; later repeat rows of the same product add
                    // to it.
                    excelView.setCellValue(row, col++, _storageAreaName);
                    // Each currency format is set on col before the write that advances it, so it
                    // applies to the column being filled.
                    excelView.setColFormat(col, excelView.getCurrencyFormat());
                    excelView.setCellValue(row, col++, _lastcost);                    
                                        

                    // Today's rate for this product from the day-indexed unit array (day 1 is
                    // index 0). With no matching rate FirstOrDefault gives 0, which shows as "Not
                    // Specified".
                    decimal _sellingPrice = _monthRates.mRateVals.Where(t => t.mProductID == _product.ProductID).Select(t => t.mUnit[DateTime.Now.Day - 1]).FirstOrDefault();

                    excelView.setColFormat(col, excelView.getCurrencyFormat());
                    // Column 13 is the selling price without tax: 115 at 15% gives 100.
                    excelView.setCellValue(row, col++, _sellingPrice > 0 ? removeTax(_sellingPrice, getTaxPercent(_product.ProductTypeID)).ToString() : "Not Specified");
                    excelView.setColFormat(col, excelView.getCurrencyFormat());
                    // Column 14 is the rate as loaded, used as the tax-inclusive price.
                    excelView.setCellValue(row, col++, _sellingPrice > 0 ? _sellingPrice.ToString() : "Not Specified" );
                    excelView.setColFormat(col, excelView.getCurrencyFormat());
                    // Gross profit excluding tax needs both a price and a cost above 0: 100
                    // excluding tax minus a cost of 60 gives 40.
                    excelView.setCellValue(row, col++, _sellingPrice > 0 && _lastcost > 0 ? (removeTax(_sellingPrice, getTaxPercent(_product.ProductTypeID)) - _lastcost).ToString() : "Not Specified");
                    // Margin as a share of the tax-exclusive price: 40 / 100 × 100 gives "40.00%".
                    // This column gets no currency format.
                    excelView.setCellValue(row, col++, _sellingPrice > 0 && _lastcost > 0 ? (((removeTax(_sellingPrice, getTaxPercent(_product.ProductTypeID)) - _lastcost) / (removeTax(_sellingPrice, getTaxPercent(_product.ProductTypeID)))) * 100).ToString("0.00") + "%" : "Not Specified");

                    // Set only when a new row was written, so later rows for the same product are
                    // merged into it.
                    _prevProductID = _product.ProductID;
                }
            }

            // The report start and end dates are both set to the time of the run.
            return ReportConverter.Converter.ConvertFromExcel(excelView, _title, subReports, DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Fills the given rates object for one rate name, month and year, and returns the Load
        /// result. StockMarginsReport ignores that result, so if loading fails, prices show "Not
        /// Specified".
        /// </summary>
        private bool loadMonthRates(ref SdhMonthRates pMonthRates, int pRateNameID, int pMonth, int pYear)
        {
            return pMonthRates.Load(pRateNameID, pMonth, pYear);
        }

        /// <summary>
        /// Reads the tax percentage linked to a product type. With no rows or an empty value it
        /// returns 0; with several rows the last one read wins. It runs one query per call, and the
        /// report calls it up to four times per priced product.
        /// </summary>
        private decimal getTaxPercent(int productTypeID)
        {
            decimal _taxPercent = 0;
            DataTable _type = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT Percentage FROM GarletorTaxes sdt INNER JOIN SxProductTypeTax sxt ON sdt.TaxID = sxt.TaxID WHERE sxt.ProductTypeID = " + productTypeID, ""));

            foreach (DataRow dr in _type.Rows)
            {
                _taxPercent = (dr[0].ToString().Length > 0 ? decimal.Parse(dr[0].ToString()) : 0);
            }

            return _taxPercent;
        }

        /// <summary>
        /// Divides a tax-inclusive amount by 1 plus the rate: 115 at 15% gives 115 / 1.15 = 100. A
        /// rate of 0 returns the amount unchanged.
        /// </summary>
        private decimal removeTax(decimal pAmmount, decimal pTaxPercentage)
        {
            return pAmmount / (1 + (pTaxPercentage / 100));
        }
    }
}
