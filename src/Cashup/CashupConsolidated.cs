/*
 * Builds a consolidated cash-up report as a spreadsheet and converts it to a Report.
 * GetCashupConsolidatedReport finds the cash-up numbers that belong to the consolidated one and
 * turns them into an SQL filter. It then writes a header row, followed by sections for sales,
 * postings, levies, expenses and payments, each ending in a coloured total. Each section method
 * builds its own select column, filter, grouping and ordering and hands them to
 * printCashupDetails, which runs the query, writes one row per result and returns the sum of
 * amounts. All writers share the mExcel workbook and the mRow/mCol cursor, so sections land one
 * below another in call order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using GarletorUtils;
using TorteBex.ReportConverter;

namespace TorteBex.Cashup
{
    public class CashupConsolidated
    {
        /// <summary>
        /// Next spreadsheet row to write. It starts at 1 and every writer advances it; nothing in
        /// this class sets it back, so each call's output continues below what was written before.
        /// </summary>
        private int mRow = 1;
        /// <summary>
        /// Column cursor within the current row. Writers reset it to 1 at the start of each row and
        /// step it once per cell, so the order of cells must match the header columns.
        /// </summary>
        private int mCol = 1;
        /// <summary>
        /// Workbook shared by every writer. It is created by GetCashupConsolidatedReport, so the
        /// other methods depend on that having run first.
        /// </summary>
        private ClosedXML mExcel;
        /// <summary>
        /// Filter fragment added only to the expenses query, leaving out the three listed expense
        /// type ids. It starts with AND so it can follow another condition.
        /// </summary>
        private string mExcludeEmployeeCommissionStr = " AND SdTransactions.ExpenseTypeID NOT IN (27,28,29)";

        /// <summary>
        /// Returns the report for consolidated cash-up pCashUpID; pUserID is used only for the
        /// display name in the workbook title. When pExcludeChecked is true, the sales, postings,
        /// levies and expense sections are skipped and only payments are written.
        /// </summary>
        public Report GetCashupConsolidatedReport(int pUserID, int pCashUpID, bool pExcludeChecked)
        {
            string mWhereStr = "";
            string mUserStr = "";
            List<int> mConsCashupIDs = getConsCashUpIDs(pCashUpID);

            // The title date is read from SxConsCashup; if no row exists there, getCashUpDate
            // falls back to the current time.
            mExcel = new ClosedXML("Consolidated Cash Up " + pCashUpID.ToString() + " - " + getCashUpDate(pCashUpID, true).ToShortDateString() + " - " + GarletorCache.UserDisplayName(pUserID) + "");

            // With member cash-ups, the filter keeps only their cash-up numbers; with none, it
            // falls back to transactions not yet cashed up by any user.
            if (mConsCashupIDs.Count > 0)
            {
                for (int i = 0; i < mConsCashupIDs.Count; i++)
                {
                    mUserStr += mConsCashupIDs[i].ToString() + " ,";
                }
                // Example: member ids 14 and 15 build "14 ,15 ,"; dropping the last character
                // leaves "14 ,15 ", giving " AND SdTransactions.CashUpNumber IN ( 14 ,15  ) ".
                mUserStr = mUserStr.Remove(mUserStr.Length - 1, 1);
                mWhereStr = " AND SdTransactions.CashUpNumber IN ( " + mUserStr + " ) ";
            }
            else
            {
             // -1 selects the every-user branch of getNewCashupString with the default active
             // type, giving transactions that are not cashed up, not reversed and not cancelled.
             mWhereStr = getNewCashupString("AND", "SdTransactions", -1);
            }

            string mSheetTitle = "Consolidated Cash Up";

            // The title goes in row 1, column 1; the post-increment leaves the header for the next
            // row.
            mExcel.setCellValue(mRow++, 1, mSheetTitle);
            printCashupHeader();

            if (pExcludeChecked == false)
            {
                // Sales are product rows missing a reservation or a tab, and postings below are
                // the complement, rows having both, so each product row falls into exactly one of
                // the two sections.
                decimal mSales = printCashupCharges(mWhereStr + " AND (SdTransactions.ReservationID IS NULL OR SdTransactions.PosTabID IS NULL)");
                printCashupTotals("Total Sales", mSales, Color.Green);
                decimal mPostings = printCashupCharges(mWhereStr + " AND SdTransactions.ReservationID IS NOT NULL AND SdTransactions.PosTabID IS NOT NULL");
                printCashupTotals("Total Postings", mPostings, Color.Green);
                decimal mLevies = printCashupLevies(mWhereStr);
                printCashupTotals("Total Levies", mLevies, Color.Green);
                // The combined figure is added up here from the three returned sums, not read from
                // the sheet.
                printCashupTotals("Sales + Postings + Levies", mSales + mPostings + mLevies, Color.Green);

                // The expense filter takes expense types outside the GetExpensePayments list,
                // while the payment filter takes those inside it.
                printCashupTotals("Total Expenses", printCashupExpenses(mWhereStr), Color.Orange);
            }

            printCashupTotals("Total Payments", printCashupPayments(mWhereStr), Color.Blue);

            // The sheet title must match the one written above; both date arguments are the
            // current time.
            return Converter.ConvertFromExcel(mExcel, mSheetTitle, new List<String>(), DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Writes the column headings on the current row, then sets format, alignment and width for
        /// the thirteen columns, and moves to the next row. Column order here must match the order
        /// in which printCashupDetails writes cells, and totals rely on Description and Amount
        /// being columns 8 and 9.
        /// </summary>
        private void printCashupHeader()
        {
            mCol = 1;
            mExcel.setColFormat(mCol, "dd/MM/yyyy HH:mm");
            mExcel.setCellValue(mRow, mCol++, "Capt Date");
            mExcel.setColFormat(mCol, "dd/MM/yyyy");
            mExcel.setCellValue(mRow, mCol++, "Eff Date");
            mExcel.setColFormat(mCol, "dd/MM/yyyy");
            mExcel.setCellValue(mRow, mCol++, "Bank Date");
            mExcel.setCellValue(mRow, mCol++, "Folio");
            mExcel.setCellValue(mRow, mCol++, "Table");
            mExcel.setCellValue(mRow, mCol++, "Invoice");
            mExcel.setCellValue(mRow, mCol++, "Name");
            mExcel.setCellValue(mRow, mCol++, "Description");
            // Column 9 gets the currency format used for every amount, section total and subtotal
            // formula.
            mExcel.setColFormat(mCol, mExcel.getCurrencyFormat());
            mExcel.setCellValue(mRow, mCol++, "Amount");
            mExcel.setCellValue(mRow, mCol++, "Forex Amount");
            mExcel.setCellValue(mRow, mCol++, "Guest");
            mExcel.setCellValue(mRow, mCol++, "User Name");
            mExcel.setCellValue(mRow, mCol++, "Original User");
            mExcel.setRowFontBold(mRow);

            mCol = 1;
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            // Only the Amount and Forex Amount columns are right-aligned.
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Right);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Right);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);
            mExcel.setColAlignment(mCol++, HorizontalAlignment.Left);

            mCol = 1;
            mExcel.setColWidth(mCol++, 10);
            mExcel.setColWidth(mCol++, 20);
            mExcel.setColWidth(mCol++, 20);

            mExcel.setColWidth(mCol++, 5);
            mExcel.setColWidth(mCol++, 8);
            mExcel.setColWidth(mCol++, 6);

            mExcel.setColWidth(mCol++, 12);
            mExcel.setColWidth(mCol++, 12);
            mExcel.setColWidth(mCol++, 10.25);

            mExcel.setColWidth(mCol++, 10);
            mExcel.setColWidth(mCol++, 10);
            mExcel.setColWidth(mCol++, 10);
            mExcel.setColWidth(mCol++, 10);

            mRow++;
        }

        /// <summary>
        /// Writes a coloured label and amount in the Description and Amount columns, then skips two
        /// rows so a blank row separates it from the next section.
        /// </summary>
        private void printCashupTotals(string pHeader, decimal pAmount, Color pColor)
        {
            mExcel.setCellValue(mRow, 8, pHeader);
            mExcel.setCellValue(mRow, 9, pAmount);
            mExcel.setRowFontBold(mRow);
            mExcel.setCellColor(mRow, 8, pColor);
            mExcel.setCellColor(mRow, 9, pColor);
            mExcel.setCellFontColor(mRow, 8, Color.FloralWhite);
            mExcel.setCellFontColor(mRow, 9, Color.FloralWhite);
            mRow++;
            mRow++;
        }

        /// <summary>
        /// Overload for the non-payment sections: no subtotals, no sign flip, and by default no
        /// bank date column.
        /// </summary>
        private decimal printCashupDetails(string pSelectStr, string pWhereStr, string pBankDateStr = "")
        {
            return printCashupDetails(pSelectStr, pWhereStr, false, pBankDateStr);
        }

        /// <summary>
        /// Runs one grouped query, writes one row per result starting at mRow, and returns the sum
        /// of amounts written. pSelectStr must be a single select item ending in a comma, because
        /// it sits between AccountID and Comments and sets the later indexes read below. pWhereStr
        /// holds the filter plus any GROUP BY and ORDER BY. A non-empty pBankDateStr must add
        /// exactly one column, read as index 15.
        /// </summary>
        private decimal printCashupDetails(string pSelectStr, string pWhereStr, bool pIsPayment, string pBankDateStr, bool pReversals = false)
        {
            string mTableName = "";
            int mAccountResID = -1;
            int mAccountID = -1;
            int mPosTabResID = -1;
            string mAcctStr = "";
            string mBankDate = "";
            decimal mTotal = 0M;
            decimal mAmt = 0M;
            string mTotalTypeStr = "";
            int mTotalRow = 0;
            string mGuestName = string.Empty;
            string mAcctTitleStr = "";
            string mAcctName = "";
            int mChargedByUserID = -1;
            string mChargedByUserName = string.Empty;
            int mInvoiceNo = -1;

            try
            {
                // The final text is "... FROM SdTransactions WHERE " followed by pWhereStr, so
                // callers put conditions first and clauses after them.
                DataTable mTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT SdTransactions.DateCreated,SdTransactions.DateEffective,SdTransactions.ReservationID,SdTransactions.AccountID," + pSelectStr + "SdTransactions.Comments,SUM(SdTransactions.Amount),SdTransactions.UserID,SdTransactions.Cancel_TransactionID,SdTransactions.ForexCurrencyID,SUM(SdTransactions.ForexAmount),(SELECT Name FROM SdPosTabs WHERE SdPosTabs.PosTabID=SdTransactions.PosTabID),(SELECT TOP 1 InvoiceID FROM SxInvoiceTransaction WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + "), SdTransactions.ChargedByUserID,(SELECT SdPosTabs.ExternalReservationID FROM SdPosTabs WHERE SdPosTabs.PosTabID = SdTransactions.PosTabID)" + pBankDateStr + " FROM SdTransactions WHERE " + pWhereStr, ""));
                List<SdhCurrency> mCurrencies = GarletorCache.Currencies;

                foreach (DataRow mDataRow in mTable.Rows)
                {
                    mCol = 1;
                    mChargedByUserName = string.Empty;
                    mAccountResID = Utils.SQLObjectGetId(mDataRow[2]); //ReservationID
                    mAccountID = Utils.SQLObjectGetId(mDataRow[3]); //AccountID
                    mAcctTitleStr = Utils.SQLObjectGetString(mDataRow[4]); //Title
                    mAcctName = Utils.SQLObjectGetString(mDataRow[5]); //Comments
                    // With pReversals, the amount is negated before it is written and added to the
                    // total.
                    mAmt = pReversals ? Utils.SQLObjectGetDecimal(mDataRow[6]) * -1 : Utils.SQLObjectGetDecimal(mDataRow[6]); //Amount
                    mAcctStr = GarletorCache.UserDisplayName(Utils.SQLObjectGetId(mDataRow[7])); //UserID
                    mTableName = Utils.SQLObjectGetString(mDataRow[11]); //Table
                    mInvoiceNo = Utils.SQLObjectGetId(mDataRow[12]); //InvoiceNo
                    mChargedByUserID = Utils.SQLObjectGetId(mDataRow[13]); //ChargedByUserID
                    mPosTabResID = Utils.SQLObjectGetId(mDataRow[14]); //ExternalReservationID

                    // mBankDate is declared outside the loop and set only here, so without a bank
                    // date column it stays empty for every row.
                    if (!string.IsNullOrEmpty(pBankDateStr))
                    {
                        DateTime mBankDateTime = Utils.SQLObjectGetDateTime(mDataRow[15]);
                        mBankDate = mBankDateTime.ToString("yyyy/MM/dd");
                    }

                    if (mChargedByUserID > 0) { mChargedByUserName = GarletorCache.UserDisplayName(mChargedByUserID); }

                    // Subtotal break: it fires on the first row and whenever the name differs from
                    // the previous row. Payments are ordered by user before type, so the same name
                    // can come back for another user and open a new block.
                    if (pIsPayment && mAcctTitleStr != mTotalTypeStr)//subtotals
                    {
                        if (mTotalTypeStr != "")
                        {
                            mExcel.setRowFontBold(mRow);
                            mExcel.setCellValue(mRow, 8, "Total " + mTotalTypeStr + "");
                            // Example: a block that started at row 5, with the break found at row
                            // 8, gets a formula summing column 9 over rows 5 to 7 on row 8. Row 9
                            // stays blank and the new block begins at row 10.
                            mExcel.setCellFormula1(mRow, 9, "=Sum(" + mExcel.getCellName(mTotalRow, 9) + ":" + mExcel.getCellName(mRow - 1, 9) + ")");
                            mRow++;
                            mRow++;
                            mTotalRow = mRow;
                        }
                        else //first time round
                        {
                            // First block: only remember where it starts, without writing a
                            // subtotal.
                            mTotalRow = mRow;
                        }
                        mTotalTypeStr = mAcctTitleStr;
                    }

                    mExcel.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(mDataRow[0]).ToString("dd/MM/yyyy HH:mm:ss")); //DateCreated
                    mExcel.setCellValue(mRow, mCol++, Utils.SQLObjectGetDateTime(mDataRow[1]).ToString("dd/MM/yyyy")); //DateEffective
                    mExcel.setCellValue(mRow, mCol++, mBankDate); //Bank Date

                    // A reservation id of zero or below leaves Folio blank.
                    if (mAccountResID <= 0)
                    { mExcel.setCellValue(mRow, mCol++, ""); }
                    else
                    { mExcel.setCellValue(mRow, mCol++, mAccountResID.ToString()); }

                    mExcel.setCellValue(mRow, mCol++, mTableName.Trim());

                    mExcel.setCellValue(mRow, mCol++, mInvoiceNo > 0 ? mInvoiceNo.ToString() : "");
                    mExcel.setCellValue(mRow, mCol++, mAcctTitleStr.Trim());
                    mExcel.setCellValue(mRow, mCol++, mAcctName);
                    mExcel.setCellValue(mRow, mCol++, mAmt); //Amount

                    // The forex cell is formatted with the symbol of the matching cached currency,
                    // or an empty symbol if none matches. A zero forex sum leaves the cell empty.
                    if (Utils.SQLObjectGetDecimal(mDataRow[10]) != 0) //Forex Amount
                    {
                        SdhCurrency mCurrency = mCurrencies.Find(delegate(SdhCurrency C) { return C.CurrencyID == Utils.SQLObjectGetId(mDataRow[9]); }); //Forex Currency Symbol
                        string pCurrencyString = mCurrency != null ? mCurrency.Symbol : "";
                        mExcel.setCellFormat(mRow, mCol, mExcel.getCurrencyFormat(pCurrencyString));
                        mExcel.setCellValue(mRow, mCol++, Utils.SQLObjectGetDecimal(mDataRow[10]));
                    }
                    else
                    {
                        mExcel.setCellValue(mRow, mCol++, string.Empty);
                    }

                    mGuestName = string.Empty;
                    // Branches are checked in order and cover every case. No ids means a casual
                    // sale; a reservation without a tab reservation uses the reservation's
                    // contact; any tab reservation uses the table name; otherwise the account name
                    // is shown. Example: reservation 0, account 12 and tab reservation 0 fail the
                    // first three tests and show account 12's name.
                    if (mAccountResID <= 0 && mAccountID <= 0 && mPosTabResID <= 0) //CASUAL SALE
                    {
                        mGuestName = "Casual Sale";
                    }
                    else if (mAccountResID > 0 && mPosTabResID <= 0)//OUTLET SALE
                    {
                        mGuestName = GarletorContact.GetTitleSurname(SdhReservation.GetContactID(mAccountResID));
                    }
                    else if (mPosTabResID > 0) //SALE TO ROOM
                    {
                        mGuestName = mTableName.Trim();
                    }
                    else if (mAccountID > 0) //CASH ACCOUNT SALE
                    {
                        mGuestName = GarletorAccount.GetName(mAccountID);
                    }

                    mExcel.setCellValue(mRow, mCol++, mGuestName); //Guest
                    mExcel.setCellValue(mRow, mCol++, mAcctStr); //UserStr
                    mExcel.setCellValue(mRow, mCol++, mChargedByUserName); //ChargedByUser

                    // The red colour depends on the currency id, not the forex amount, so a row
                    // with a currency but a zero forex sum is still red.
                    if (Utils.SQLObjectGetId(mDataRow[9]) > 0)//Red text for outlet forex sales
                    {
                        mExcel.setRowFontColor(mRow, Color.Red);
                    }

                    // The returned total sums the amounts as written and does not depend on the
                    // subtotal formulas.
                    mTotal += mAmt;//Total
                    mRow++;
                }

                // Closes the last open block, which the loop never closes because no following row
                // differs from it.
                if (pIsPayment)
                {
                    if (mTotalTypeStr != "")
                    {
                        mExcel.setRowFontBold(mRow);
                        mExcel.setCellValue(mRow, 8, "Total " + mTotalTypeStr + "");
                        mExcel.setCellFormula1(mRow, 9, "=Sum(" + mExcel.getCellName(mTotalRow, 9) + ":" + mExcel.getCellName(mRow - 1, 9) + ")");
                        mRow++;
                        mRow++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in the query or while writing, is rethrown with this
                // message and the original as the inner exception; rows already written stay in
                // the sheet.
                throw new Exception("Could not load cashup transactions", ex);
            }

            return mTotal;
        }

        /// <summary>
        /// Payments section: rows with a payment type, or with an expense type from the
        /// GetExpensePayments list. The name column shows the payment type name, falling back to
        /// the expense type name. Bank date is added as an extra column and is also in GROUP BY so
        /// it can be selected.
        /// </summary>
        private decimal printCashupPayments(string pCashupWhereStr)
        {
            string mSelectStr = "";
            string mWhereStr = "";
            //true for bank date
            mSelectStr = "isnull((SELECT GarletorPaymentTypes.Name FROM GarletorPaymentTypes WHERE GarletorPaymentTypes.PaymentTypeID = SdTransactions.PaymentTypeID), (SELECT GarletorExpenseTypes.Name FROM GarletorExpenseTypes WHERE GarletorExpenseTypes.ExpenseTypeID = SdTransactions.ExpenseTypeID)) AS Payment, ";
            string mBankStr = ",SdTransactions.BankDate";

            mWhereStr = " (SdTransactions.PaymentTypeID IS NOT NULL OR (SdTransactions.ExpenseTypeID IS NOT NULL AND SdTransactions.ExpenseTypeID IN " + GarletorCache.GetExpensePayments() + "))" + pCashupWhereStr;
            mWhereStr += " GROUP BY SdTransactions.DateCreated, SdTransactions.ReservationID, SdTransactions.DateEffective, SdTransactions.AccountID, SdTransactions.Comments, SdTransactions.UserID, SdTransactions.PaymentTypeID, SdTransactions.ExpenseTypeID, SdTransactions.Cancel_TransactionID, SdTransactions.ForexCurrencyID,SdTransactions.PosTabID,SdTransactions.TransactionID,SdTransactions.BankDate,SdTransactions.ChargedByUserID";
            // Ordering by user, then payment type, then expense type keeps equal names next to
            // each other within a user, which the subtotal breaks in printCashupDetails rely on.
            mWhereStr += " ORDER BY SdTransactions.UserID,SdTransactions.PaymentTypeID,SdTransactions.ExpenseTypeID";

            return printCashupDetails(mSelectStr, mWhereStr, true, mBankStr);
        }

        /// <summary>
        /// Expenses section: expense rows whose type is neither in the expense-payment list nor
        /// among the ids in mExcludeEmployeeCommissionStr. No subtotals and no bank date.
        /// </summary>
        private decimal printCashupExpenses(string pCashupWhereStr)
        {
            string mSelectStr = "";
            string mWhereStr = "";

            mSelectStr = "(SELECT GarletorExpenseTypes.Name FROM GarletorExpenseTypes WHERE GarletorExpenseTypes.ExpenseTypeID = SdTransactions.ExpenseTypeID) As Expense, ";

            mWhereStr = " SdTransactions.ExpenseTypeID IS NOT NULL AND SdTransactions.ExpenseTypeID NOT IN " + GarletorCache.GetExpensePayments() + mExcludeEmployeeCommissionStr + pCashupWhereStr;
            // Grouping includes TransactionID, so the sums in printCashupDetails only combine rows
            // that agree on every listed column.
            mWhereStr += " GROUP BY SdTransactions.DateCreated, SdTransactions.ReservationID, SdTransactions.DateEffective, SdTransactions.AccountID, SdTransactions.Comments, SdTransactions.UserID, SdTransactions.ExpenseTypeID, SdTransactions.Cancel_TransactionID, SdTransactions.ForexCurrencyID,SdTransactions.PosTabID,SdTransactions.TransactionID,SdTransactions.ChargedByUserID";
            mWhereStr += " ORDER BY SdTransactions.UserID,SdTransactions.ExpenseTypeID";

            return printCashupDetails(mSelectStr, mWhereStr);
        }

        /// <summary>
        /// Charges section: rows with a product, labelled with the product name and description
        /// joined by " - ". Callers narrow it further through pCashupWhereStr to split sales from
        /// postings.
        /// </summary>
        private decimal printCashupCharges(string pCashupWhereStr)
        {
            string mSelectStr = "";
            string mWhereStr = "";

            mSelectStr = " (SELECT (GarletorProducts.Name + ' - ' + GarletorProducts.Description) FROM GarletorProducts WHERE GarletorProducts.ProductID = SdTransactions.ProductID) AS AccProduct , ";

            mWhereStr = " SdTransactions.ProductID IS NOT NULL " + pCashupWhereStr;
            mWhereStr += " GROUP BY SdTransactions.DateCreated, SdTransactions.ReservationID, SdTransactions.DateEffective, SdTransactions.AccountID, SdTransactions.Comments, SdTransactions.UserID, SdTransactions.ProductID, SdTransactions.Cancel_TransactionID, SdTransactions.ForexCurrencyID,SdTransactions.PosTabID,SdTransactions.TransactionID,SdTransactions.ChargedByUserID";
            mWhereStr += " ORDER BY SdTransactions.UserID,SdTransactions.ProductID";

            return printCashupDetails(mSelectStr, mWhereStr);
        }

        /// <summary>
        /// Levies section: rows with a levy id, labelled with the levy name.
        /// </summary>
        private decimal printCashupLevies(string pCashupWhereStr)
        {
            string mSelectStr = "";
            string mWhereStr = "";

            mSelectStr = " (SELECT GarletorLevies.Name FROM GarletorLevies WHERE GarletorLevies.LevyID = SdTransactions.LevyID AND SdTransactions.LevyID IS NOT NULL ) AS Levy, ";

            mWhereStr = " SdTransactions.LevyID IS NOT NULL " + pCashupWhereStr;
            mWhereStr += " GROUP BY SdTransactions.DateCreated, SdTransactions.ReservationID, SdTransactions.DateEffective, SdTransactions.AccountID, SdTransactions.Comments, SdTransactions.UserID, SdTransactions.LevyID, SdTransactions.Cancel_TransactionID, SdTransactions.ForexCurrencyID,SdTransactions.PosTabID,SdTransactions.TransactionID,SdTransactions.ChargedByUserID";
            mWhereStr += " ORDER BY SdTransactions.UserID,SdTransactions.LevyID";

            return printCashupDetails(mSelectStr, mWhereStr);
        }

        /// <summary>
        /// Reads the cash-up numbers recorded under the consolidated number in SxConsCashup; an
        /// empty list means none are recorded. Query errors are wrapped and rethrown.
        /// </summary>
        private List<int> getConsCashUpIDs(int pCashUpID)
        {
            List<int> mConsChasupIDs = new List<int>();
            try
            {
                string mSqlStr = "SELECT CashUpNumber FROM SxConsCashup WHERE ConsCashUpNumber=" + pCashUpID.ToString();
                DataTable mTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(mSqlStr, ""));

                foreach (DataRow mRow in mTable.Rows)
                {
                    mConsChasupIDs.Add(Convert.ToInt32(mRow[0]));
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Could not get IDs", ex);
            }
            return mConsChasupIDs;
        }

        /// <summary>
        /// Builds a bracketed condition starting with pWhere. Active selects transactions not
        /// cashed up, not reversed and not cancelled; Reversals selects cancelled transactions
        /// already cashed up and not reversed, matched on Change_UserID; All joins both with OR. A
        /// pUserID above zero matches that user, otherwise any user in SdUsers. A non-empty
        /// pTableName qualifies the column names, but Reversed_CashUpNumber is always written with
        /// SdTransactions.
        /// </summary>
        private static string getNewCashupString(string pWhere, string pTableName, int pUserID, TranType pTranType = TranType.Active)
        {
            string mWhereStr = " " + pWhere + " (";

            if (pUserID > 0)
            {
                if (pTranType == TranType.All || pTranType == TranType.Active)
                {
                    mWhereStr += "(" + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "UserID = " + pUserID.ToString() + " AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "CashUpNumber IS NULL AND SdTransactions.Reversed_CashUpNumber IS NULL AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "Cancel_TransactionID IS NULL)";
                }
                if (pTranType == TranType.All)
                {
                    mWhereStr += " OR ";
                }
                if (pTranType == TranType.All || pTranType == TranType.Reversals)
                {
                    mWhereStr += "(" + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "Change_UserID = " + pUserID.ToString() + " AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "CashUpNumber IS NOT NULL AND SdTransactions.Reversed_CashUpNumber IS NULL AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "Cancel_TransactionID IS NOT NULL)";
                }
            }
            else
            {
                if (pTranType == TranType.All || pTranType == TranType.Active)
                {
                    mWhereStr += "(" + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "UserID IN (SELECT U2.UserID FROM SdUsers U2 WITH (NOLOCK)) AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "CashUpNumber IS NULL AND SdTransactions.Reversed_CashUpNumber IS NULL AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "Cancel_TransactionID IS NULL)";
                }
                if (pTranType == TranType.All)
                {
                    mWhereStr += " OR ";
                }
                if (pTranType == TranType.All || pTranType == TranType.Reversals)
                {
                    mWhereStr += "(" + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "Change_UserID IN (SELECT U2.UserID FROM SdUsers U2 WITH (NOLOCK)) AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "CashUpNumber IS NOT NULL AND SdTransactions.Reversed_CashUpNumber IS NULL AND " + (string.IsNullOrEmpty(pTableName) ? "" : pTableName + ".") + "Cancel_TransactionID IS NOT NULL)";
                }
            }

            // The outer bracket keeps the OR from All from binding to conditions outside this
            // fragment.
            mWhereStr += ")";

            return mWhereStr;
        }

        /// <summary>
        /// Returns the cash-up date: from SxConsCashup when consolidated, otherwise the first
        /// distinct DateCashedUp among transactions with that cash-up number. If no row is found,
        /// it returns the current time.
        /// </summary>
        private DateTime getCashUpDate(int pCashUpID, bool consolidated)
        {
            DateTime mDateTime = DateTime.Now;
            string mSqlStr = "";

            try
            {
                if (consolidated)
                {
                    mSqlStr = "SELECT DateCashedUp FROM SxConsCashup WHERE ConsCashUpNumber=" + pCashUpID.ToString();
                }
                else
                {
                    mSqlStr = "SELECT DISTINCT(DateCashedUp) FROM SdTransactions WHERE CashUpNumber=" + pCashUpID.ToString();
                }


                DataTable mTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(mSqlStr, ""));

                if (mTable.Rows.Count > 0)
                {
                    mDateTime = Utils.SQLObjectGetDateTime(mTable.Rows[0].ItemArray[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get date", ex);
            }

            return mDateTime;
        }

    }
}
