/*
 * Builds an availability report in one of two layouts chosen by pAvailable. One is a list: for
 * each product type the active venue reports as available over the range, a bold line with its
 * count and name followed by a comma-separated line of its rooms. The other is a table with a row
 * per active, room-based, 24-hour product type and a column per day, filled from a per-type stored
 * procedure and closed with totals and a colour key. Both write into the shared mExcelView at mRow
 * and mCol, which the entry method sets up first, and the sheet then goes to the report converter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarletorUtils;
using GarletorUtils.Structs;
using TorteBex.ReportConverter;

namespace TorteBex.FrontDesk
{
    public class AvailabilityByProductType
    {
        #region Private Variables
        /// <summary>
        /// Sheet being built; a new one is created on every report call.
        /// </summary>
        ClosedXML mExcelView;
        /// <summary>
        /// 1-based write position shared by both layouts; each writer leaves mRow on the next free
        /// row.
        /// </summary>
        int mCol = 0, mRow = 0;
        /// <summary>
        /// Collects one row per product type before anything is written, so totals can be summed
        /// over every row.
        /// </summary>
        DataSet mDataSet = null;
        /// <summary>
        /// Reused row buffer: label at index 0, product count at index 1, then one value per day.
        /// Rows.Add copies the values, so refilling it does not alter rows already added.
        /// </summary>
        object[] mDataRow = null;
        /// <summary>
        /// Normalised range read by every helper: start at midnight, end at 23:59:59 of the last
        /// day.
        /// </summary>
        DateTime mStartDate, mEndDate;
        bool mOutOfServiceCheckbox = false;
        /// <summary>
        /// newVal is the number shown in a cell; oldVal is what it is compared against, and a
        /// difference colours the cell lime when highlighting is on.
        /// </summary>
        private struct availStruct
        {
            public int oldVal;
            public int newVal;
        }
        #endregion Private Variables

        #region Main Procedures & Functions
        /// <summary>
        /// pAvailable selects the room list; otherwise the table is grouped by product type with
        /// available counts. The converter gets the dates as passed in.
        /// </summary>
        public Report AvailabilityByProductTypeReport(DateTime pStartDate, DateTime pEndDate, DateTime pHighlightDate, bool pHighlightDiff, bool pAvailable)
        {
            string strReportName;
            List<string> lstReportDesc;

            // GET START DATE CORRECT TO BEGINNING OF THE DAY AND END DATE CORRECT TO END OF THE DAY
            mStartDate = pStartDate.Date;
            // Example: an end at 9 am on some day becomes 23:59:59 that day, so the whole last day
            // is covered.
            mEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);

            // INITIALIZE VARIABLES.
            lstReportDesc = new List<string>();
            strReportName = "Availability by Product Type";
            lstReportDesc.Add("Summary of available products/rooms grouped together by product type, between and on the user specified dates.");
            lstReportDesc.Add("By selecting the 'Highlight Differences' Checkbox, report will highlight all those dates where all the rooms were fully booked in red and where changes have been made since the user specified date in green.");

            // Created before either layout runs, since both write straight into it.
            mExcelView = new ClosedXML("Availability by Product Type");

            // INITIALIZE ROW AND COLUMN TO 1
            mRow = 1;
            mCol = 1;

            // pHighlightDate and pHighlightDiff affect only the table layout.
            if (pAvailable)
                ShowOnlyAvail(pStartDate, pEndDate);
            else
                ResersByProductType(true, false, pHighlightDate, pHighlightDiff);

            // PASS REPORT RESULT TO GLOBAL REPORT CONVERTER FUNCTION.
            return Converter.ConvertFromExcel(mExcelView, strReportName, lstReportDesc, pStartDate, pEndDate);
        }
        /// <summary>
        /// Writes a header row with the range, then one block per available product type. The dates
        /// shown come from the shared normalised fields.
        /// </summary>
        private void ShowOnlyAvail(DateTime pStartDate, DateTime pEndDate)
        {
            mCol = 1;
            mExcelView.setPageOrientation(true);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            // mCol is not advanced here, so the width 22 and the format below replace those just
            // set on column 1, and the start date lands in column 2.
            mExcelView.setCellValue(mRow, mCol, "Date Range:");

            mExcelView.setColWidth(mCol, 22);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setCellFormat(mRow, mCol++, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, mStartDate.ToString("dd/MM/yyyy"));

            // Leaves column 3 empty; the end label goes in column 4 and the end date in column 5.
            mCol++;
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol, "Departing:");

            mExcelView.setColWidth(mCol, 22);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setCellFormat(mRow, mCol++, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, mEndDate.ToString("dd/MM/yyyy"));
            // Thin bottom border under columns 1 to 5 of the header row.
            mExcelView.setBordersThin(mRow, 1, mRow, 5, System.Drawing.Color.Black, ClosedXML.BorderSide.Bottom);
            mRow++;
            mRow++;

            mCol = 1;
            // Receives the end as 23:59:59 of the last day, while the stored procedures get
            // midnight. A null list writes nothing below the header.
            List<AvailableProductType> availProdTypes = GarletorCache.ActiveVenue.GetAvailProductTypes(mStartDate, mEndDate);
            if(availProdTypes != null)
            {
                foreach(AvailableProductType productType in availProdTypes)
                {
                    mExcelView.setRowFontBold(mRow);
                    // Example: a count of 3 writes "3 X " followed by the type name; mRow then
                    // moves to the room line.
                    mExcelView.setCellValue(mRow++, mCol, productType.Count.ToString() + " X " + GarletorUtils.SdhProducts.GetProductTypeName(productType.ProductTypeID));
                    // The room line is set to text format before it is filled.
                    mExcelView.setCellFormatText(mRow, mCol);
                    string strRoomList = string.Empty;
                    // Joins rooms with commas and no spaces, so rooms 101, 102 and 103 give
                    // "101,102,103".
                    for(int i = 0; i < productType.Rooms.Count; i++ )
                    {
                        if(!string.IsNullOrEmpty(strRoomList))
                            strRoomList += ",";
                        strRoomList += productType.Rooms[i].ToString();
                    }
                    mExcelView.setCellValue(mRow++, mCol, strRoomList);
                    // Leaves a blank row between blocks.
                    mRow++;
                }
            }
        }
        /// <summary>
        /// Gathers every row first, then writes header, data, totals and key, because totals and
        /// red marking need all rows. Called here only with pByProduct false, so each row is one
        /// product type.
        /// </summary>
        private void ResersByProductType(bool pIsAvailableResers, bool pByProduct, DateTime pHighlightDate, bool pHighlightDiff)
        {
            int iStartRow = 0, iTotalRow = 0; int iStartCol = 0, iendCol = 0; DateTime[] daDateArr = null;
            int[] iTotalArr = null;

            // A fresh DataSet each call; the table is always found by the name given here.
            mDataSet = new DataSet();
            mDataSet.Clear();
            mDataSet.Tables.Add("DataTable");

            // Null means the end is more than a day before the start; the method then returns
            // before writing anything.
            daDateArr = getDateArray(mStartDate, mEndDate);
            if (daDateArr == null)
                return;

            // Two leading cells plus one per day, with matching object-typed columns so boxed
            // structs can be held.
            mDataRow = new object[daDateArr.Length + 2];
            for (int icol = 0; icol < mDataRow.Length; icol++)
            {
                mDataSet.Tables["DataTable"].Columns.Add();
                mDataSet.Tables["DataTable"].Columns[icol].DataType = typeof(object);
            }

            int iCount = 0, iCol;
            availStruct availObj, countOut;
            foreach (SdhProductType prodType in GarletorCache.ProductTypes) 
            {
                iCount = iCol = 0;
                // Types that are inactive, not room-based or not 24-hour never get a row.
                if (prodType.IsActive && prodType.ProductTypeType == GarletorUtils.Enums.ProductTypeTypes.RoomBased && prodType.Is24Hours)
                {
                    if (pByProduct)
                    {
                        foreach (SdhProduct product in GarletorCache.Products)
                        {
                            if (prodType.ProductTypeID == product.ProductTypeID && product.IsActive)
                            {
                                // Per-product rows use a count of 1, so each free value is 1 minus
                                // the first procedure column.
                                iCount = 1;
                                iCol = 0;
                                mDataRow[iCol++] = product.Name + " - " + prodType.Name; availObj.newVal = iCount; availObj.oldVal = availObj.newVal;
                                mDataRow[iCol++] = availObj;
                                // A product id with -1 as type id sends the helper to the
                                // per-product procedure.
                                foreach (availStruct obj in getResersByDateArray(product.ProductID, -1, iCount, pIsAvailableResers, pHighlightDate, pHighlightDiff))
                                {
                                    mDataRow[iCol++] = obj;
                                }
                                mDataSet.Tables["DataTable"].NewRow();
                                mDataSet.Tables["DataTable"].Rows.Add(mDataRow);
                            }
                        }
                    }
                    else
                    {
                        foreach (SdhProduct product in GarletorCache.Products)
                        {
                            if (prodType.ProductTypeID == product.ProductTypeID && product.IsActive)
                            {
                                // Counts active products of the type; that count is shown under
                                // Products and is the base the booked figures are subtracted from.
                                iCount++;
                            }
                        }
                        // Types without active products are left out.
                        if (iCount > 0)
                        {
                            iCol = 0;
                            mDataRow[iCol++] = prodType.Name; availObj.newVal = iCount; availObj.oldVal = availObj.newVal;
                            mDataRow[iCol++] = availObj;
                            // Values fill the buffer from index 2, one per day; more rows from the
                            // procedure than days would run past the buffer.
                            foreach (availStruct obj in getResersByDateArray(-1, prodType.ProductTypeID, iCount, pIsAvailableResers, pHighlightDate, pHighlightDiff))
                            {
                                mDataRow[iCol++] = obj;
                            }
                            mDataSet.Tables["DataTable"].NewRow();
                            mDataSet.Tables["DataTable"].Rows.Add(mDataRow);
                        }
                    }
                }
            }

            mCol = 1;
            // iStartCol stays 1 as the left edge of the border; iStartRow is reset below once data
            // exists.
            iStartRow = mRow; iStartCol = mCol;
            mExcelView.setPageOrientation(true);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            if(pByProduct)
                mExcelView.setCellValue(mRow, mCol++, "Product / Product Type");
            else
                mExcelView.setCellValue(mRow, mCol++, "Product Type");

            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Products");

            // One centred dd/MM/yyyy header per day from sheet column 3 onwards.
            for (int icol = 0; icol < daDateArr.Length; icol++)
            {
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Center);
                mExcelView.setCellFormat(mRow, mCol, "dd/MM/yyyy");
                mExcelView.setCellValue(mRow, mCol++, daDateArr[icol]);
            }
            mRow++;

            // Without rows only the header is written.
            if (mDataSet.Tables["DataTable"].Rows.Count > 0)
            {
                // One total per DataSet column; slot 0 becomes -1 so the totals loop skips the
                // label.
                iTotalArr = new int[mDataSet.Tables["DataTable"].Columns.Count];
                // Back to the header row, so the border and red marking start there.
                iStartRow = mRow - 1;
                for (int irow = 0; irow < mDataSet.Tables["DataTable"].Rows.Count; irow++)
                {
                    mCol = 1;
                    for (int icol = 0; icol < mDataSet.Tables["DataTable"].Columns.Count; icol++)
                    {
                        if (icol > 0)
                        {
                            // Columns after the label hold boxed structs, including the count
                            // column, whose total is the number of products.
                            countOut = (availStruct)mDataSet.Tables["DataTable"].Rows[irow].ItemArray[icol];
                            iTotalArr[icol] += countOut.newVal;
                            mExcelView.setCellValue(mRow, mCol++, countOut.newVal.ToString());
                            // Example: 1 free now against 3 free at the compare date colours the
                            // cell lime.
                            if (pHighlightDiff && countOut.newVal != countOut.oldVal)
                                mExcelView.setCellColor(mRow, mCol-1, System.Drawing.Color.Lime);
                        }
                        else
                        {
                            iTotalArr[icol] = -1;
                            mExcelView.setCellValue(mRow, mCol++, mDataSet.Tables["DataTable"].Rows[irow].ItemArray[icol].ToString());
                        }
                    }
                    mRow++;
                    // Applies to the row just moved to, which is the next row written.
                    mExcelView.setRowFontSize(mRow, 8);
                }
                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, mCol++, "Totals");

                // Totals fill from column 2, lined up under Products and the day columns.
                foreach (int itotal in iTotalArr)
                {
                    if (itotal != -1)
                    {
                        mExcelView.setCellValue(mRow, mCol++, itotal.ToString());
                        // A day whose free total is zero or less is coloured red from the header
                        // down to the totals row.
                        if (pIsAvailableResers && itotal <= 0)
                        {
                            for (int irow = iStartRow; irow <= mRow; irow++)
                                mExcelView.setCellColor(irow, mCol - 1, System.Drawing.Color.Red);
                        }
                    }
                }

                iTotalRow = mRow;
                // mCol is one past the last total, so the border stops at the last written column.
                iendCol = mCol - 1;
                mExcelView.setBorders(iStartRow, iStartCol, iTotalRow, iendCol, System.Drawing.Color.Black, ClosedXML.BorderSide.All);
                mRow++;
                mRow++;

                // Key rows only in available mode; the lime entry needs highlighting as well, and
                // its text goes in column 4, not 3.
                if (pIsAvailableResers)
                {
                    mExcelView.setCellValue(mRow, 1, "Table Key: ");
                    mExcelView.setCellAlignment(mRow, 1, System.Windows.Forms.HorizontalAlignment.Left);
                    mExcelView.setCellColor(mRow, 2, System.Drawing.Color.Red);
                    mExcelView.setCellValue(mRow, 3, "Dates fully booked");
                    mExcelView.setCellAlignment(mRow, 3, System.Windows.Forms.HorizontalAlignment.Left);
                    mRow++;
                    mRow++;
                    if(pHighlightDiff)
                    {
                        mExcelView.setCellColor(mRow, 2, System.Drawing.Color.Lime);
                        mExcelView.setCellValue(mRow, 4, "Changes made since " + pHighlightDate.ToString("dd/MM/yyyy"));
                    }
                }
                mRow++;
            }
        }
        #endregion Main Procedures & Functions

        #region Helper Functions
        /// <summary>
        /// Lists every calendar day from start to end inclusive. Example: start on day 5 and end on
        /// day 7 gives 7 minus 4, so 3 days. An end on the day before the start gives 0 and yields
        /// the start day alone; an earlier end yields null.
        /// </summary>
        private DateTime[] getDateArray(DateTime pStartDate, DateTime pEndDate)
        {
            int iCount = 0;
            DateTime[] retDateArr = null;
            iCount = (pEndDate.Date - (pStartDate.AddDays(-1).Date)).Days;
            if (iCount >= 0)
            {
                if (iCount == 0)
                {
                    retDateArr = new DateTime[1];
                    retDateArr[0] = pStartDate.Date;
                }
                else
                {
                    retDateArr = new DateTime[iCount];
                    for (int irow = 0; irow < iCount; irow++)
                    {
                        retDateArr[irow] = pStartDate.AddDays(irow).Date;
                    }
                }
            }

            return retDateArr;
        }
        /// <summary>
        /// Calls the per-type procedure when pProdTypeID is positive, otherwise the per-product
        /// one, and turns each result row into one daily value. Available mode subtracts the first
        /// column from pCount; otherwise the first column is used directly. No tables means an
        /// empty list.
        /// </summary>
        private List<availStruct> getResersByDateArray(int pProdID, int pProdTypeID, int pCount, bool pIsAvailableResers, DateTime pHighlightDate, bool pHighlightDiff)
        {
            List<availStruct> retArrCount = new List<availStruct>();
            availStruct countOut;
            countOut.newVal = 0; countOut.oldVal = 0;

            try
            {
                DBParam dbParam; DataSet dsStoreProc = null;
                List<DBParam> dbParams = new List<DBParam>();

                dbParam = new DBParam();
                dbParam.Name = "@StartDate";
                dbParam.DBType = DbType.DateTime;
                dbParam.Value = mStartDate.Date;
                dbParams.Add(dbParam);

                dbParam = new DBParam();
                dbParam.Name = "@EndDate";
                dbParam.DBType = DbType.DateTime;
                // Sent at midnight; the 23:59:59 end time is dropped for the procedure.
                dbParam.Value = mEndDate.Date;
                dbParams.Add(dbParam);

                dbParam = new DBParam();
                dbParam.Name = "@Avail";
                dbParam.DBType = DbType.Boolean;
                // @Avail carries the highlight flag, not the available-mode flag.
                dbParam.Value = pHighlightDiff;
                dbParams.Add(dbParam);

                dbParam = new DBParam();
                dbParam.Name = "@ExcludeBlocked";
                dbParam.DBType = DbType.Boolean;
                // True only outside available mode, which also sets mOutOfServiceCheckbox to true.
                dbParam.Value = (!pIsAvailableResers) ? mOutOfServiceCheckbox = true : false;
                dbParams.Add(dbParam);

                dbParam = new DBParam();
                dbParam.Name = "@CompareDate";
                dbParam.DBType = DbType.DateTime;
                dbParam.Value = pHighlightDate;
                dbParams.Add(dbParam);

                if (pProdTypeID > 0)
                {
                    dbParam = new DBParam();
                    dbParam.Name = "@ProdTypeID";
                    dbParam.DBType = DbType.Int32;
                    dbParam.Value = pProdTypeID;
                    dbParams.Add(dbParam);

                    dsStoreProc = HelperClass.GetDataSetStoredProcedure2("AvailProductTypesReport", dbParams);
                }
                else
                {
                    dbParam = new DBParam();
                    dbParam.Name = "@ProdID";
                    dbParam.DBType = DbType.Int32;
                    dbParam.Value = pProdID;
                    dbParams.Add(dbParam);

                    dsStoreProc = HelperClass.GetDataSetStoredProcedure2("AvailProductsReport", dbParams);
                }

                if (dsStoreProc != null && dsStoreProc.Tables.Count > 0)
                {
                    if (pIsAvailableResers)
                    {
                        // Rows from all returned tables are appended in order and taken as
                        // consecutive days.
                        foreach (var table in dsStoreProc.Tables)
                        {
                            foreach (DataRow dr in (table as DataTable).Rows)
                            {
                                countOut.newVal = pCount - Convert.ToInt32(dr[0]);
                                if (pHighlightDiff)
                                {
                                    // Example: pCount 4 and a first column of 2 give newVal 2;
                                    // second and third columns of 1 and 0 give oldVal 3, so the
                                    // cell differs.
                                    countOut.oldVal = pCount - (Convert.ToInt32(dr[1]) + Convert.ToInt32(dr[2]));
                                }
                                else
                                {
                                    countOut.oldVal = countOut.newVal;
                                }

                                retArrCount.Add(countOut);
                            }
                        }
                    }
                    else
                    {
                        foreach (var table in dsStoreProc.Tables)
                        {
                            foreach (DataRow dr in (table as DataTable).Rows)
                            {
                                // Unboxing cast, so the value must be an int exactly, unlike the
                                // Convert calls above.
                                countOut.newVal = (int)dr[0];
                                countOut.oldVal = countOut.newVal;
                                retArrCount.Add(countOut);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the same message, wrapping the original as the inner exception.
                throw new Exception(ex.Message, ex);
            }

            return retArrCount;
        }
        #endregion Helper Functions
    }
}
