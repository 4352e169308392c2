/*
 * Builds a turnover spreadsheet of active reservations at the active venue whose arrival, or
 * departure, date falls in a chosen range, with one row per reservation. SummarisedByResDateReport
 * stores the range, creates the sheet and calls TurnOver. TurnOver gets reservation IDs from
 * getFoliosFromResTurnOver and the product, levy, payment type and expense type IDs on their
 * transactions from selectDistinctIDs. It writes one header column per ID plus a total column per
 * group, then fills one table row per reservation, using getAmount for each money cell. The rows
 * are copied to the sheet under a totals row, and the sheet is converted to a Report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using GarletorUtils;
using GarletorUtils.Structs;
using GarletorUtils.Enums;

namespace TorteBex.Transactions
{
    /// <summary>
    /// The fields carry the sheet, the write cursor and the working table between method calls, so
    /// an instance builds one report at a time and each report call resets them.
    /// </summary>
    public class SummarisedByResDate
    {
        #region Variables
        /// <summary>
        /// Sheet being built; each SummarisedByResDateReport call creates a new one and passes it
        /// to the report converter at the end.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Column cursor. It is 1-based while headers are written to the sheet, and is reused as a
        /// 0-based index into mDataRow while each data row is filled.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Row cursor on the sheet: 1 for the headers, then one step per reservation row, ending on
        /// the totals row.
        /// </summary>
        private int mRow;
        /// <summary>
        /// Report range, copied from the report arguments; getFoliosFromResTurnOver is called with
        /// these fields.
        /// </summary>
        private DateTime mStartDate;
        private DateTime mEndDate;
        /// <summary>
        /// Count of distinct non-accommodation product IDs. selectDistinctIDs sets it as a side
        /// effect when asked for "ProductID", and TurnOver uses it to size the compacted product
        /// list.
        /// </summary>
        private int mNonAccomProductArraySize = 0;
        /// <summary>
        /// Holds one table named "DataTable" with one row per reservation. Its columns are added
        /// without a type, so they default to string and values are stored as text until the totals
        /// parse them back.
        /// </summary>
        private DataSet mDataSet;
        /// <summary>
        /// Reused buffer for one reservation row, sized to the 18 fixed columns plus numColumns;
        /// DataRowCollection.Add copies the values into a new row, so the next reservation can
        /// overwrite the buffer.
        /// </summary>
        private object[] mDataRow;
        #endregion Variables
        #region Methods
        /// <summary>
        /// pDeparture chooses whether the range is matched against departure dates (true) or
        /// arrival dates (false). Returns the Report built from the sheet, with the title, two
        /// subtitle lines and the range.
        /// </summary>
        public Report SummarisedByResDateReport(DateTime pStartDate, DateTime pEndDate, bool pDeparture)
        {
            mStartDate = pStartDate;
            mEndDate = pEndDate;
            string rString;
            List<string> subTitle = new List<string>();
            rString = "Turn Over by Reservation Date";
            subTitle.Add("This enables the establishment to view the turnover for all guests within the user defined period, either where the Arrival date or the departure date falls in between the user specified period.");
            subTitle.Add("All other reservations and transactions will be ignored.");
            mExcelView = new ClosedXML("Turn Over by Reservation Date");
            // The cursor starts at the top-left cell, where TurnOver writes the header row.
            mCol = 1;
            mRow = 1;
            // If no reservation matches, the sheet stays empty and is still converted into a
            // report.
            TurnOver(pStartDate, pEndDate, pDeparture);                       
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, rString, subTitle, pStartDate, pEndDate);
        }
        /// <summary>
        /// Writes the header row, one row per reservation and then a totals row; nothing is written
        /// unless at least one reservation matches.
        /// </summary>
        private void TurnOver(DateTime pStartDate, DateTime pEndDate, bool pDeparture)
        {
            string[] reservations = null;
            // Write index into tmpProdIDs while the product IDs are compacted.
            int t = 0;
            int[] tmpProdIDs = null;
            int[] mProductIDs = null;
            int[] mLevyIDs = null;
            int[] mPaymentTypeIDs = null;
            int[] mExpenseTypeIDs = null;
            // Count of variable columns: for each non-null ID group, one column per ID plus one
            // total column.
            int numColumns = 0;
            decimal Product;
            Product = 0;
            decimal Levy;
            Levy = 0;
            decimal Payment;
            Payment = 0;
            decimal Expense;
            Expense = 0;
            decimal Accommodation;
            Accommodation = 0;
            // Reset before selectDistinctIDs runs, so a count from an earlier report cannot be
            // reused.
            mNonAccomProductArraySize = 0;
            // Null when no reservation matches, which skips all the code below.
            reservations = getFoliosFromResTurnOver(mStartDate, mEndDate, true, pDeparture);
            if (reservations != null)
            {
                // For ProductID this also sets mNonAccomProductArraySize. The returned array has
                // one slot per distinct product, but accommodation products are skipped, so the
                // trailing slots stay 0.
                mProductIDs = selectDistinctIDs("ProductID", reservations);
                string sSql;
                // Compaction example: distinct products 5 (accommodation), 7 and 9 give
                // mProductIDs [7, 9, 0] and a size of 2, so tmpProdIDs becomes [7, 9]. The > 0
                // test drops the zero slots, since the query only returns IDs above 0.
                if (mNonAccomProductArraySize > 0)
                {
                    tmpProdIDs = new int[mNonAccomProductArraySize];
                    int i;
                    for (i = 0; i < mProductIDs.Length; i++)
                    {
                        if (mProductIDs[i] > 0)
                        {
                            tmpProdIDs[t] = mProductIDs[i];
                            t++;
                        }
                    }
                }
                // When there are no non-accommodation products, tmpProdIDs is still null here, so
                // the product columns and Total Charges are left out; accommodation keeps its own
                // Acc column.
                mProductIDs = tmpProdIDs;
                mLevyIDs = selectDistinctIDs("LevyID", reservations);
                mPaymentTypeIDs = selectDistinctIDs("PaymentTypeID", reservations);
                // Each of these is null when no transaction on the folios has that field above 0,
                // and its whole column group is then left out.
                mExpenseTypeIDs = selectDistinctIDs("ExpenseTypeID", reservations);
                
                int col;
                // Example: 2 products, 1 levy, 3 payment types and no expenses give
                // (2+1)+(1+1)+(3+1) = 9.
                if (mProductIDs != null)
                {
                    numColumns = numColumns + mProductIDs.Length + 1;
                }
                if (mLevyIDs != null)
                {
                    numColumns = numColumns + mLevyIDs.Length + 1;
                }
                if (mPaymentTypeIDs != null)
                {
                    numColumns = numColumns + mPaymentTypeIDs.Length + 1;
                }
                if (mExpenseTypeIDs != null)
                {
                    numColumns = numColumns + mExpenseTypeIDs.Length + 1;
                }

                // The 18 fixed headers follow in the same order the data loop fills mDataRow.
                // Adding, removing or reordering one needs the same change in that loop, in the 18
                // used to size mDataRow and in the column thresholds of the totals.
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Arrival");
                
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Departure");
                
                // "@" is the text number format, used for the descriptive columns.
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 6);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Folio");
                
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Product");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Product Desc");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 25);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Guest");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Nationality");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Booked By");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Rate");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Reservation Type");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Bus. Source");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Res Status");

                // The count columns use the whole-number format "0".
                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColWidth(mCol, 6);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, mCol++, "Adults");

                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColWidth(mCol, 6);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, mCol++, "Child1");

                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColWidth(mCol, 6);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, mCol++, "Child2");

                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColWidth(mCol, 6);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                mExcelView.setCellValue(mRow, mCol++, "Child3");

                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColWidth(mCol, 6);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Nights");                
                   
                // Acc is the 18th fixed column and the first money column; the totals later apply
                // the currency format from column 18 onwards.
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Acc");

                // Each group writes one header per ID in array order, then a bold total. The data
                // loop walks the same arrays in the same order, which keeps each value under its
                // header.
                if (mProductIDs != null) // we have some Products
                {
                    for (int i = 0; i < mProductIDs.Length; i++)
                    {
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setColWidth(mCol, 10);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mRow, mCol++, SdhProducts.GetProductName(mProductIDs[i]));
                    }
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColWidth(mCol, 10);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFontBold(mCol);
                    // This column is filled with accommodation plus all product amounts, not with
                    // products alone.
                    mExcelView.setCellValue(mRow, mCol++, "Total Charges");
                }
                if (mLevyIDs != null) // we have some Levy
                {
                    for (int i = 0; i < mLevyIDs.Length; i++)
                    {
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setColWidth(mCol, 10);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mRow, mCol++, GarletorCache.GetLevyName(mLevyIDs[i]));
                    }
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColWidth(mCol, 10);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFontBold(mCol);
                    mExcelView.setCellValue(mRow, mCol++, "Total Levies");
                }
                if (mPaymentTypeIDs != null) // we have some PaymentType
                {
                    for (int i = 0; i < mPaymentTypeIDs.Length; i++)
                    {
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setColWidth(mCol, 10);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mRow, mCol++, GarletorCache.GetPaymentTypeName(mPaymentTypeIDs[i]));
                    }
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColWidth(mCol, 10);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFontBold(mCol);
                    mExcelView.setCellValue(mRow, mCol++, "Total Payments");
                }
                if (mExpenseTypeIDs != null) // we have some ExpenseType
                {
                    for (int i = 0; i < mExpenseTypeIDs.Length; i++)
                    {
                        mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                        mExcelView.setColWidth(mCol, 10);
                        mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                        mExcelView.setCellValue(mRow, mCol++, GarletorCache.GetExpenseTypeName(mExpenseTypeIDs[i]));
                    }
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColWidth(mCol, 10);
                    mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                    mExcelView.setColFontBold(mCol);
                    mExcelView.setCellValue(mRow, mCol++, "Total Expenses");
                }

                //setup title Format
                mExcelView.setRowFontBold(mRow);
                // Header row is bold at font size 8, the same size as the data rows below.
                mExcelView.setRowFontSize(mRow, 8);


                //Increment the row for further data population
                mRow++;
                mCol = 1;
                mDataSet = new DataSet();
                mDataSet.Clear();
                // The table is always referred to by the name "DataTable" after this.
                mDataSet.Tables.Add("DataTable");

                // Example: with numColumns 9 the buffer has 27 slots, matching the 27 header
                // columns.
                mDataRow = new object[numColumns + 18];

                // Columns.Add() with no arguments adds auto-named string columns, one per buffer
                // slot.
                for (int i = 0; i < mDataRow.Length; i++)
                {
                    mDataSet.Tables["DataTable"].Columns.Add();
                }
                // Runs one query per reservation plus one getAmount query per money cell, so the
                // query count grows with reservations times columns.
                for (int index = 0; index < reservations.Length; index++) // each folio
                {
                    // The running group totals are cleared for each reservation so they never
                    // carry over.
                    Payment = Expense = Accommodation = Product = Levy = 0;
                    // The reservation ID, a numeric string from getFoliosFromResTurnOver, is
                    // concatenated into the SQL. The order of this SELECT list is what fu[0] to
                    // fu[12] refer to below.
                    sSql =
                        "SELECT DateDepart" +
                             ",ProductID" +
                             ",ContactID" +
                             ",Other_AccountID" +
                             ",RateNameID" +
                             ",ReservationTypeID" +
                             ",ReferalID" +
                             ",ReservationStatusID" +
                             ",Adults" +
                             ",Child1" +
                             ",Child2" +
                             ",Child3" +
                             ",DateArrival" +
                        " FROM SdReservations WITH (NOLOCK) " +
                        " WHERE ReservationID = " + reservations[index].ToString();
                    try
                    {
                        foreach (DataRow fu in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sSql, "")).Rows)
                        {
                            //populate the row;
                            //date arrival
                            mCol = 0;
                            // fu[12] is DateArrival, last in the SELECT list, and fu[0] is
                            // DateDepart. Dates are stored as DateTime.ToString() text, which
                            // follows the current culture.
                            mDataRow[mCol] = SBase.Utils.SQLObjectGetDateTime(fu[12]).ToString();
                            mCol++;
                            //date depart
                            mDataRow[mCol] = SBase.Utils.SQLObjectGetDateTime(fu[0]).ToString();
                            mCol++;
                            //Res Folio
                            mDataRow[mCol] = reservations[index];
                            mCol++;
                            //product
                            mDataRow[mCol] = SdhProducts.GetProductName(SBase.Utils.SQLObjectGetId(fu[1]));
                            mCol++;
                            //product description
                            mDataRow[mCol] = SdhProducts.GetProductDescription(SBase.Utils.SQLObjectGetId(fu[1]));
                            mCol++;
                            //Guest
                            mDataRow[mCol] = GarletorContact.GetNameSurname(SBase.Utils.SQLObjectGetId(fu[2]));
                            mCol++;
                            // Nationality loads the guest's full contact record to get its country
                            // ID, then looks up the country name in the cache.
                            mDataRow[mCol] = GarletorCache.CountryGet(LoadContact(SBase.Utils.SQLObjectGetId(fu[2])).CountryID.ToString()).Name;
                            mCol++;
                            // Booked By shows "Guest" when the other account ID is -1 or less, and
                            // the account name otherwise.
                            if (SBase.Utils.SQLObjectGetId(fu[3]) <= -1)
                            {
                                mDataRow[mCol] = "Guest";
                                mCol++;
                            }
                            else
                            {
                                //Account
                                mDataRow[mCol] = GarletorAccount.GetName(SBase.Utils.SQLObjectGetId(fu[3]));
                                mCol++;
                            }
                            //Rate
                            if (SBase.Utils.SQLObjectGetId(fu[4]) <= 0)
                            {
                                //Rate
                                mDataRow[mCol] = "Unspecified";
                                mCol++;
                            }
                            else
                            {
                                //Rate
                                mDataRow[mCol] = "Unspecified";
                                foreach (SdhRateName rn in GarletorCache.RateNames)
                                {
                                    if (rn.RateNameID == SBase.Utils.SQLObjectGetId(fu[4]))
                                    {                                        
                                        mDataRow[mCol] = rn.Name;
                                        break;
                                    }
                                }
                                mCol++;
                            }
                            // The reservation type threshold is -1, unlike rate and referral,
                            // which use 0. An ID of 0 is therefore looked up in the cache. A match
                            // shows the type's code, not its name.
                            if (SBase.Utils.SQLObjectGetId(fu[5]) <= -1)
                            {
                                //Booking Type
                                mDataRow[mCol] = "Unspecified";
                                mCol++;
                            }
                            else
                            {
                                //Booking Type
                                mDataRow[mCol] = "Unspecified";
                                foreach (SdlReservationType rT in GarletorCache.ResTypes)
                                {
                                    if (rT.ReservationTypeID == SBase.Utils.SQLObjectGetId(fu[5]))
                                    {
                                        mDataRow[mCol] = rT.Code;
                                        break;
                                    }
                                }
                                mCol++;
                            }
                            // Business source shows the referral name, with the same handling as
                            // rate for IDs of 0 or less and for IDs that are not found.
                            if (SBase.Utils.SQLObjectGetId(fu[6]) <= 0)
                            {
                                //Booking Business Source
                                mDataRow[mCol] = "Unspecified";
                                mCol++;
                            }
                            else
                            {
                                mDataRow[mCol] = "Unspecified";
                                foreach (SdlReferal sR in GarletorCache.Referals)
                                {
                                    if (sR.ReferalID == SBase.Utils.SQLObjectGetId(fu[6]))
                                    {
                                        mDataRow[mCol] = sR.Name;
                                        break;
                                    }
                                }
                                mCol++;
                            }
                            //Reservation Status
                            mDataRow[mCol] = SBase.Utils.SQLObjectGetId(fu[7]);
                            mCol++;
                            //Adults
                            mDataRow[mCol] = SBase.Utils.SQLGetObjectZeroId(fu[8]);
                            mCol++;
                            //Child1                            
                            mDataRow[mCol] = Convert.ToInt16(fu[9]);
                            mCol++;
                            //Child2                            
                            mDataRow[mCol] = Convert.ToInt16(fu[10]);
                            mCol++;
                            //Child3                            
                            mDataRow[mCol] = Convert.ToInt16(fu[11]);
                            mCol++;
                            //nights                            
                            mDataRow[mCol] = (SBase.Utils.SQLObjectGetDateTime(fu[0]).Date - SBase.Utils.SQLObjectGetDateTime(fu[12]).Date).Days;
                            mCol++;

                            // do accommodation
                            Accommodation = getAmount(reservations[index], "ProductID IN (SELECT ProductID FROM SdlProducts WITH (NOLOCK) INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID WHERE SdlProductTypes.ProductTypeType = " + ((int)ProductTypeTypes.ACCOMMODATION).ToString() + " )");
                            mDataRow[mCol] = Accommodation;
                            mCol++;
                            
                            //do products
                            
                            if (mProductIDs != null) // if products, produce sum for folio
                            {
                                // One cell per product, in mProductIDs order; getAmount gives 0
                                // when the folio has none of that product. Product accumulates
                                // them for the total.
                                foreach (int pID in mProductIDs)
                                {
                                    mDataRow[mCol] = getAmount(reservations[index], "ProductID = " + pID);
                                    Product = Product + Convert.ToDecimal(mDataRow[mCol]);//foreach prod
                                    mCol++;
                                }
                                // Example: Acc 300 with product cells 20 and 15 gives Total
                                // Charges 335.
                                mDataRow[mCol] = Accommodation + Product;
                                mCol++;
                            }
                            //do levies
                            if (mLevyIDs != null) // if levys, produce sum for folio
                            {
                                foreach (int lID in mLevyIDs)
                                {
                                    mDataRow[mCol] = getAmount(reservations[index], "levyID = " + lID);
                                    Levy = Levy + Convert.ToDecimal(mDataRow[mCol]);
                                    mCol++;
                                }
                                // Levy, payment and expense totals are the sums of their own cells
                                // only.
                                mDataRow[mCol] = Levy;
                                mCol++;

                            }
                            //do payment
                            if (mPaymentTypeIDs != null) // if payment, produce sum for folio
                            {
                                foreach (int ptID in mPaymentTypeIDs)
                                {
                                    mDataRow[mCol] = getAmount(reservations[index], "PaymentTypeID = " + ptID);
                                    Payment = Payment + Convert.ToDecimal(mDataRow[mCol]);
                                    mCol++;
                                }
                                mDataRow[mCol] = Payment;
                                mCol++;
                            }
                            //do expenses
                            if (mExpenseTypeIDs != null) // if expense, produce sum for folio
                            {
                                foreach (int eID in mExpenseTypeIDs)
                                {
                                    mDataRow[mCol] = getAmount(reservations[index], "ExpenseTypeID = " + eID);
                                    Expense = Expense + Convert.ToDecimal(mDataRow[mCol]);
                                    mCol++;
                                }
                                mDataRow[mCol] = Expense;
                                mCol++;

                            }
                            mDataSet.Tables["DataTable"].NewRow();
                            // Rows.Add copies the buffer's values into a new row of the table.
                            mDataSet.Tables["DataTable"].Rows.Add(mDataRow);
                        }
                    }
                    catch (Exception xc)
                    {
                        // Any failure is rethrown as a plain Exception with the same message and
                        // the original as InnerException, so callers see only the base exception
                        // type.
                        throw new Exception(xc.Message, xc);
                    }
                }
                // Column sums, indexed from 0, one per table column.
                Decimal[] sCol = new Decimal[mDataSet.Tables["DataTable"].Columns.Count];
                for (int i = 0; i < mDataSet.Tables["DataTable"].Rows.Count; i++)
                {
                    for (col = 1; col <= mDataSet.Tables["DataTable"].Columns.Count; col++)
                    {
                        // col is 1-based for the sheet, so the matching table index is col - 1.
                        mExcelView.setCellValue(mRow, col, mDataSet.Tables["DataTable"].Rows[i].ItemArray[col-1]);
                        // Only columns after 12 are summed: Adults, the three child counts,
                        // Nights, Acc and all money columns. The text columns before them get no
                        // total.
                        if ((col >12) && (mDataSet.Tables["DataTable"].Rows[i].ItemArray[col-1]!=null))
                        {
                            sCol[col-1] = sCol[col-1] + Convert.ToDecimal(mDataSet.Tables["DataTable"].Rows[i].ItemArray[col-1]);
                        }
                    }
                    mExcelView.setRowFontSize(mRow, 8);
                    mRow++;
                }
                //totals
                for (col = 1; col <= mDataSet.Tables["DataTable"].Columns.Count; col++)
                {
                    // The totals row goes directly under the last data row.
                    if ((col>12))
                    {
                        mExcelView.setCellValue(mRow, col, sCol[col-1]);
                        // Columns from 18 (Acc) onwards get the currency format; the count columns
                        // 13 to 17 keep "0".
                        if (col >17)
                        {
                            mExcelView.setColFormat(col, mExcelView.getCurrencyFormat());
                        }                        
                    }
                }
                mExcelView.setRowFontSize(mRow, 8);
                // The totals row is bold to set it apart from the data above.
                mExcelView.setRowFontBold(mRow);
            }
        }
        /// <summary>
        /// Returns reservation IDs as strings ordered by departure date, or null when none match.
        /// Only reservations at the active venue whose IsActive equals pIsActive count.
        /// </summary>
        private string[] getFoliosFromResTurnOver(DateTime pStartDate, DateTime pEndDate, bool pIsActive, bool pDeparture)
        {
            int total = 0;
            string[] reservations;
            int count = 0;
            string sSql = "";
            string sWhere = "";
            //Take pEndDate's date, add a day and then take one second to bring it to the last second of the selected day.
            pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);
            total = 0;
            reservations = null;
            count = 0;
            sSql = "";
            sWhere = "";
            sWhere = " WITH (NOLOCK) WHERE ";

            // Both placeholders bind the range bounds whatever their names: with pDeparture the
            // range is tested against DateDepart, otherwise against DateArrival.
            if (!pDeparture)
            {
                sWhere += " (DateArrival >= @DateArrival AND DateArrival <= @DateDepart) ";
            }
            else
            {
                sWhere += " (DateDepart >= @DateArrival AND DateDepart <= @DateDepart) ";
            }
            sWhere += " AND IsActive=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(pIsActive) + " AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString();

            // The first query only counts matches, so the result array can be sized before the IDs
            // are read.
            sSql = "SELECT COUNT(*) From SdReservations" + sWhere;

            try
            {
                DBParam param;
                List<DBParam> lst_prams = new List<DBParam>();
                param = new DBParam();
                param.Name = "@DateArrival";
                param.DBType = DbType.DateTime;
                param.Value = pStartDate.Date;
                lst_prams.Add(param);
                param = new DBParam();
                param.Name = "@DateDepart";
                param.DBType = DbType.DateTime;
                param.Value = pEndDate;
                lst_prams.Add(param);
                foreach (DataRow Tot in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sSql, lst_prams)).Rows)
                {
                    // total stays 0 unless COUNT comes back as an int, and the method then returns
                    // null.
                    if (Tot[0].GetType() == typeof(int))
                    {
                        total = (int)Tot[0];
                    }
                }
            }
            catch (Exception x)
            {
                throw new Exception(x.Message, x);
            }

            if (total > 0)
            {
                reservations = new string[total];
                // Uses the same WHERE text and the same parameter values as the count, and fills
                // slots in the order the rows arrive.
                sSql = "SELECT ReservationID From SdReservations " + sWhere + " ORDER BY DateDepart";
                try
                {
                    DBParam param;
                    List<DBParam> lst_prams = new List<DBParam>();
                    param = new DBParam();
                    param.Name = "@DateArrival";
                    param.DBType = DbType.DateTime;
                    param.Value = pStartDate.Date;
                    lst_prams.Add(param);
                    param = new DBParam();
                    param.Name = "@DateDepart";
                    param.DBType = DbType.DateTime;
                    param.Value = pEndDate;
                    lst_prams.Add(param);
                    foreach (DataRow rS in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sSql, lst_prams)).Rows)
                    {
                        // Each ID goes through SQLObjectGetId and then to a string, so callers can
                        // concatenate the IDs into IN lists.
                        reservations[count] = Convert.ToString(SBase.Utils.SQLObjectGetId(rS[0]));
                        count++;

                    }
                }
                catch (Exception xc)
                {
                    throw new Exception(xc.Message, xc);
                }

            }
            return reservations;
        }
        /// <summary>
        /// Returns the distinct values of pFieldName above 0 from non-cancelled transactions of the
        /// given folios at the active venue, or null when there are none. pFolios must not be
        /// empty, since the comma trim below needs at least one entry.
        /// </summary>
        private int[] selectDistinctIDs(string pFieldName, string[] pFolios)
        {
            string whereClause = "";
            int count = 0;
            int folioCount = 0;
            int[] tempReturn=null;
            
            string sSql = "";
            // Example: ["101", "102"] builds "101 ,102 ," and the trim leaves "101 ,102 ".
            for (int i = 0; i < pFolios.Length; i++){
                whereClause = whereClause + pFolios[i]+" ,";
            }
            whereClause = whereClause.Remove(whereClause.Length - 1, 1);//I do this in order to remove the last comma
            // AND binds tighter than OR, so a transaction matches when it is on a listed
            // reservation and was not transferred, or was transferred from a listed reservation.
            // pFieldName is concatenated in as a column name.
            sSql =
                "SELECT COUNT( DISTINCT " + pFieldName + ") " +
                "FROM SdTransactions WITH (NOLOCK) " +
                "WHERE (ReservationID IN (" + whereClause + ") AND TransferedFrom_ReservationID IS NULL OR TransferedFrom_ReservationID IN (" + whereClause + ") " +
                "AND TransferedFrom_ReservationID IS NOT NULL) " +
                "AND Cancel_TransactionID IS NULL AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() +
                " AND " + pFieldName + " > 0 AND " + pFieldName + " IS NOT NULL"; 

            try
            {
                foreach (DataRow CT in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sSql, "")).Rows)
                {
                    if (CT[0].GetType() == typeof(int))
                    {
                        folioCount = (int)CT[0];

                    }
                }
            }
            catch (Exception x)
            {
                throw new Exception(x.Message, x);
            }

            // The count sizes the array before the distinct values are read.
            if (folioCount > 0)
            {
                 sSql =
                    "SELECT DISTINCT " + pFieldName + " " +
                    "FROM SdTransactions WITH (NOLOCK) " +
                    "WHERE (ReservationID IN (" + whereClause + ") AND TransferedFrom_ReservationID IS NULL OR TransferedFrom_ReservationID IN (" + whereClause + ") " +
                    "AND TransferedFrom_ReservationID IS NOT NULL) " +
                    "AND Cancel_TransactionID IS NULL AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() +
                    " AND " + pFieldName + " > 0 AND " + pFieldName + " IS NOT NULL";
                try
                {
                    tempReturn = new int[folioCount];
                    foreach (DataRow fu in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(sSql, "")).Rows)
                    {
                        // For ProductID, accommodation products are skipped, which leaves 0 slots
                        // at the end. The kept count goes to mNonAccomProductArraySize so TurnOver
                        // can compact the array. Other fields fill every slot.
                        if (pFieldName == "ProductID")
                        {
                            if (!GarletorCache.IsAccommodation(SBase.Utils.SQLObjectGetId(fu[0])))
                            {
                                tempReturn[count] = SBase.Utils.SQLObjectGetId(fu[0]);
                                count++;
                            }
                        }
                        else
                        {
                            tempReturn[count] = SBase.Utils.SQLObjectGetId(fu[0]);
                            count++;
                        }
                    }
                    if (pFieldName == "ProductID")
                    {
                        mNonAccomProductArraySize = count;
                    }
                }
                catch (Exception x)
                {
                    throw new Exception(x.Message, x);
                }
            }
            return tempReturn;
        }
        /// <summary>
        /// An ApplicationException from the contact constructor is rewrapped as a plain Exception
        /// with the same message; other exceptions pass through unchanged.
        /// </summary>
        public GarletorUtils.GarletorContact LoadContact(int pContactID)
        {
            try
            {
                return new GarletorUtils.GarletorContact(pContactID);
            }
            catch (ApplicationException e)
            {
                throw new Exception( e.Message, e);
            }

        }
        /// <summary>
        /// Sums Amount over the folio's transactions that match pWhere, using the same reservation,
        /// transfer, cancellation and venue filter as selectDistinctIDs. pWhere is spliced in as
        /// raw SQL text.
        /// </summary>
        private decimal getAmount(string pResID, string pWhere)
        {
            decimal mySum;
            mySum = 0;

            //Take the folio info amount For that product
            try
            {
                foreach (DataRow Sm in HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK) " + "WHERE " + pWhere + " " +
                                                                    "AND (ReservationID IN (" + pResID + ") AND TransferedFrom_ReservationID IS NULL " +
                                                                    "OR TransferedFrom_ReservationID IN (" + pResID + ") AND TransferedFrom_ReservationID IS NOT NULL) " +
                                                                    "AND Cancel_TransactionID IS NULL AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString(), "")).Rows)
                {
                    // SUM returns NULL when no transaction matches, which leaves the result at 0;
                    // the cast expects a non-null SUM to come back as decimal.
                    if (Sm[0] != System.DBNull.Value)
                    {
                        mySum = (decimal)Sm[0];
                    }
                }
            }
            catch (Exception x)
            {
                throw new Exception(x.Message, x);
            }

            return mySum;
        }
        #endregion Methods
    }
}
