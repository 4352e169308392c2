/*
 * Builds a spreadsheet of cash sales within a date range that belong to no reservation and no
 * account, then hands it to the report converter. The public entry point sets the date range and
 * creates the workbook. It then writes the header row once and runs one query per section: one for
 * product and levy sales, one per cached payment type, and one per cached expense type apart from
 * three excluded IDs. Each query writes its rows at the shared row cursor and ends with a bold
 * total row, so the sections stack downward in the order they are called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using TorteBex.ReportConverter;
using GarletorUtils;
using Enums = GarletorUtils.Enums;
using SdlExpenseType = GarletorUtils.GarletorExpenseType;
using SdlPaymentType = GarletorUtils.GarletorPaymentType;

namespace TorteBex.Transactions
{
    /// <summary>
    /// Casual Sales Report
    /// </summary>
    public class CasualSales
    {
        /// <summary>
        /// Starting Date
        /// </summary>
        private DateTime mStartDate;
        /// <summary>
        /// Ending Date
        /// </summary>
        private DateTime mEndDate;
        /// <summary>
        /// Excel object used to create the report
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Running total of all casual sales
        /// </summary>
        private decimal mTotalAmount;

        /// <summary>
        /// Get the Casual Sale Report
        /// </summary>
        /// <param name="pStartDate">Starting Date</param>
        /// <param name="pEndDate">Ending Date</param>
        /// <returns>Report Info</returns>
        public Report GetCasualSalesReport(DateTime pStartDate, DateTime pEndDate)
        {
            mStartDate = pStartDate;
            // Moves the end to the last second of its day so the whole final day is included; for
            // example, midday on day D becomes 23:59:59 on day D. The converter below receives the
            // unchanged pEndDate, not this value.
            mEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);
            // A new workbook is made on every call, but mRow and mCol keep their current values;
            // on a new instance they start at 1.
            mExcelView = new ClosedXML("Casual Sales");
            List<string> repDescription = new List<string>
            {
                "This report generates a list of all recorded Casual Sales (Cash Sales), that do not appear on a reservation or on any accounts.",
                "The effective date of the Casual Sale must fall between the user specified time period.",
                "Included are the dates of the sales, the product sold, the transaction description, amounts and the user."
            };

            // Fills mExcelView as a side effect, so it has to run before the conversion reads the
            // workbook.
            casualSalesRep();

            return Converter.ConvertFromExcel(mExcelView, "Casual Sales Report", repDescription, pStartDate, pEndDate);
        }

        /// <summary>
        /// Create a Casual Sales Report
        /// </summary>
        private void casualSalesRep()
        {
            string whereStr = "";
            string selectStr = "";
            // Writes the header on the current row and leaves mRow on the next row, so the first
            // section starts directly below it.
            printCasualSalesHeader();

            // Where there are products available then use them to get transactions
            if (GarletorCache.Products != null)
            {
                selectStr = " T.ProductID, ";
                // ORDER BY sits at the end of this fragment because getEffCasualSalesDetails
                // appends the fragment as the last text of its query. Any extra condition would
                // have to go in front of it. Levy rows qualify here even when they have no
                // product.
                whereStr = " AND T.IsCashSale = " + DatabaseHandler.SQLBoolean(true) + " AND T.ReservationID IS NULL " +
                           " AND T.AccountID IS NULL " +
                           " AND (T.ProductID IS NOT NULL " +
                           " OR T.LevyID IS NOT NULL) " +
                           " ORDER BY T.ProductID";

                getEffCasualSalesDetails(mStartDate, mEndDate, selectStr, whereStr, Enums.TypeSelectionConsts.LtProduct);
            }

            // Where there are payment types available then use them to get transactions
            if (GarletorCache.PaymentTypes != null)
            {
                // The selected ID column changes per section but always lands at result index 2,
                // which the row loop reads as the product, payment type or expense type ID.
                selectStr = " T.PaymentTypeID, ";

                // Each payment type gets its own query and its own totalled block. ProductID IS
                // NULL leaves out rows with a product, which the product section above already
                // lists.
                foreach (SdlPaymentType ptym in GarletorCache.PaymentTypes)
                {
                    whereStr = " AND T.PaymentTypeID = " + ptym.PaymentTypeID + " AND T.IsCashSale = " + DatabaseHandler.SQLBoolean(true) +
                               " AND T.ReservationID IS NULL " +
                               " AND T.AccountID IS NULL " +
                               " AND T.ProductID IS NULL ";
                    getEffCasualSalesDetails(mStartDate, mEndDate, selectStr, whereStr, Enums.TypeSelectionConsts.LtPaymentType);
                }
            }

            //where there are expense types available then use them to get transactions
            if (GarletorCache.ExpenseTypes != null)
            {
                selectStr = " T.ExpenseTypeID, ";

                foreach (SdlExpenseType exptym in GarletorCache.ExpenseTypes)
                {
                    // Expense types with IDs 27, 28 and 29 get no section.
                    if (exptym.ExpenseTypeID != 27 && exptym.ExpenseTypeID != 28 && exptym.ExpenseTypeID != 29)
                    {
                        whereStr = " AND T.ExpenseTypeID = " + exptym.ExpenseTypeID + " AND T.IsCashSale = " + DatabaseHandler.SQLBoolean(true) +
                                   " AND T.ReservationID IS NULL " +
                                   " AND T.AccountID IS NULL " +
                                   " AND T.ProductID IS NULL ";
                        getEffCasualSalesDetails(mStartDate, mEndDate, selectStr, whereStr, Enums.TypeSelectionConsts.LtExpenseType);
                    }
                }
            }
        }

        #region Database Functions

        /// <summary>
        /// Int for Column
        /// </summary>
        private int mCol = 1;
        /// <summary>
        /// Int for Row
        /// </summary>
        private int mRow = 1;

        /// <summary>
        /// Prints Casual Sales Header
        /// </summary>
        private void printCasualSalesHeader()
        {
            // Sets an 8-point font on columns 1 to 6 before any cells are written.
            for (int i = 1 ; i <= 6 ; i++)
            {
                mExcelView.setColFontSize(i, 8);
            }
            // Set up the titles
            mCol = 1;
            // Each column's width, format and alignment are set while mCol points at it, and the
            // title call then advances mCol. The order of these statements therefore fixes the
            // column order: Effective, Capture, Product, Transaction Desc, Amount, User, Invoice
            // Number.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective");
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy HH:mm:ss");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Capture");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Product");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Transaction Desc");
            mExcelView.setColWidth(mCol, 15);
            // Amount is column 5 and uses the workbook's currency format; each section's total is
            // also written into this column.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Amount");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "User");
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Invoice Number");
            // Leaves the cursor at column 1 of the first data row.
            mRow++;
            mCol = 1;
        }

        /// <summary>
        /// Get Casual Sales Details
        /// </summary>
        /// <param name="pStartDate">Starting Date</param>
        /// <param name="pEndDate">Ending Date</param>
        /// <param name="pSelectStr">Select String</param>
        /// <param name="pWhereStr">Where String</param>
        /// <param name="pTypeSelection">Type Selection</param>
        private void getEffCasualSalesDetails(DateTime pStartDate, DateTime pEndDate, string pSelectStr, string pWhereStr, Enums.TypeSelectionConsts pTypeSelection)
        {
            int recordCount = 0;
            // Applies the same end-of-day rounding as GetCasualSalesReport. Applying it to a value
            // already at 23:59:59 returns that same value, so callers may pass either form.
            pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);

            try
            {
                // Result columns by index: 0 effective date, 1 capture date, 2 the section's ID
                // column from pSelectStr, 3 comments, 4 amount, 5 user ID, 6 the first
                // non-cancelled linked invoice ID, or null when there is none. pSelectStr has to
                // end with a comma because it sits between fixed column names. Transactions with a
                // Cancel_TransactionID are left out. WITH (NOLOCK) reads the invoice links without
                // taking shared locks.
                string sqlStr = "SELECT " +
                                " T.DateEffective," +
                                " T.DateCreated," +
                                pSelectStr +
                                " T.Comments, " +
                                " T.Amount, " +
                                " T.UserID, " +
                                " (SELECT TOP 1 I.InvoiceID " +
                                " FROM SxInvoiceTransaction I WITH (NOLOCK) " +
                                " WHERE I.TransactionID = T.TransactionID " +
                                " AND I.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + ") " +
                                " FROM SdTransactions T " +
                                " WHERE     T.DateEffective >= @StartDate " +
                                " AND T.DateEffective <= @EndDate " +
                                " AND T.Cancel_TransactionID IS NULL " +
                                " AND T.VenueID=" + GarletorCache.ActiveVenue.VenueID + " " + pWhereStr;

                // The dates are bound as typed parameters; the venue ID and the where fragment are
                // concatenated into the text.
                List<GarletorUtils.Structs.DBParam> parameters = new List<GarletorUtils.Structs.DBParam>
                {
                    new GarletorUtils.Structs.DBParam()
                    {
                        Name = "@StartDate",
                        DBType = DbType.DateTime,
                        Value = pStartDate
                    },

                     new GarletorUtils.Structs.DBParam()
                    {
                        Name = "@EndDate",
                        DBType = DbType.DateTime,
                        Value = pEndDate
                    }
                };

                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sqlStr, parameters));

                //Init Fields
                mTotalAmount = 0;
                // The total is reset on each call, so each section's total row covers only that
                // section's rows.
                recordCount = 0;

                mCol = 1;
                // Each row advances the shared mRow, so later sections continue below earlier
                // ones.
                foreach (DataRow r in dt.Rows)
                {
                    mExcelView.setCellValue(mRow, mCol, (Utils.SQLObjectGetDateTime(r[0])).ToString());
                    mCol++;
                    mExcelView.setCellValue(mRow, mCol, (Utils.SQLObjectGetDateTime(r[1])).ToString());
                    mCol++;
                    // Column 3 is filled only for the three known selections. Every call in this
                    // class passes one of them, so amounts stay in column 5 under the Amount
                    // header.
                    if (pTypeSelection == Enums.TypeSelectionConsts.LtProduct)
                    {
                        // The ID in r[2] is turned into a display name through the lookup that
                        // matches the section.
                        mExcelView.setCellValue(mRow, mCol, SdhProducts.GetProductName((Utils.SQLObjectGetId(r[2]))));
                        mCol++;
                    }
                    else if (pTypeSelection == Enums.TypeSelectionConsts.LtPaymentType)
                    {
                        mExcelView.setCellValue(mRow, mCol, GarletorCache.GetPaymentTypeDescription(Utils.SQLObjectGetId(r[2])));
                        mCol++;
                    }
                    else if (pTypeSelection == Enums.TypeSelectionConsts.LtExpenseType)
                    {
                        mExcelView.setCellValue(mRow, mCol, GarletorCache.GetExpenseTypeName(Utils.SQLObjectGetId(r[2])));
                        mCol++;
                    }
                    mExcelView.setCellValue(mRow, mCol, Utils.SQLObjectGetString(r[3]).Trim());
                    mCol++;
                    // The same amount is added to the section total and written to the Amount
                    // column.
                    mTotalAmount += Utils.SQLObjectGetDecimal(r[4]);
                    mExcelView.setCellValue(mRow, mCol, Utils.SQLObjectGetDecimal(r[4]));
                    mCol++;
                    mExcelView.setCellValue(mRow, mCol, GarletorCache.GetUserFirstLastName(Utils.SQLObjectGetId(r[5])));
                    mCol++;
                    // The invoice number goes in column 7; mCol is not advanced here because it is
                    // reset to 1 just below.
                    mExcelView.setCellValue(mRow, mCol, Utils.SQLObjectGetString(r[6]).Trim());

                    mRow++;
                    mCol = 1;
                    recordCount ++;
                }

                // A section with no rows gets no total line and does not move mRow.
                if (recordCount > 0)
                {
                    // The label goes in column 4 so the total lands in column 5 under Amount. The
                    // two row steps leave one blank row: data on rows 2 to 4 puts the total on row
                    // 5, and the next section starts on row 7.
                    mCol = 4;
                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Right);
                    mExcelView.setCellValue(mRow, mCol, "Total");
                    mCol++;
                    mExcelView.setCellValue(mRow, mCol, mTotalAmount);
                    mCol++;
                    mExcelView.setRowFontBold(mRow);
                    mRow++; mRow++;
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the same message and the original exception as the inner one, so
                // the whole report call fails.
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion
    }
}
