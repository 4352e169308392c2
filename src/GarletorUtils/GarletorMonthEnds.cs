/*
 * Builds two month-end views for the active venue from SQL rows. GetUnallocatedPaymentsOrExpenses
 * lists debtor payments and expenses that live invoices have not fully taken up.
 * GetAcountingSummaryData gathers what a month end exports: its close date, the transactions it
 * closed or reversed, and the goods received notes between the previous month end and this one.
 * Both read the venue from GarletorCache, so SetActiveVenue must have run first, and both only
 * read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DatabaseHandlers;
using GarletorUtils.Enums;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The month ends of the venue (GarletorMonthEnds) and what is left open at them.
    /// </summary>
    public static class GarletorMonthEnds
    {
        /// <summary>
        /// The active venue's live payments and expenses recorded on a debtor account (an account, no reservation) that invoices do not
        /// take up in full: each with its amount and the part of it no live invoice line allocates.
        /// </summary>
        public static List<DebtorsUnallocatedStruct> GetUnallocatedPaymentsOrExpenses()
        {
            // The subquery sums only allocations where neither the invoice link nor the invoice is
            // cancelled. Rows whose Cancel_TransactionID is set, and rows tied to a reservation,
            // are left out.
            string lSQL = "SELECT a.Name, t.BankDate, t.DateEffective, t.DateCreated, t.Comments, t.Amount, " +
                          "(SELECT SUM(x.Amount) FROM SxInvoiceTransaction x (NOLOCK) INNER JOIN SdInvoices i (NOLOCK) ON i.InvoiceID = x.InvoiceID " +
                          "WHERE x.TransactionID = t.TransactionID AND x.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND i.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + ") " +
                          "FROM SdTransactions t (NOLOCK) INNER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " a (NOLOCK) ON a.AccountID = t.AccountID " +
                          "WHERE t.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() + " AND t.ReservationID IS NULL AND t.Cancel_TransactionID IS NULL AND (t.PaymentTypeID IS NOT NULL OR t.ExpenseTypeID IS NOT NULL) " +
                          "ORDER BY a.Name, t.DateEffective, t.TransactionID";

            List<DebtorsUnallocatedStruct> lList = new List<DebtorsUnallocatedStruct>();
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(lSQL)).Rows)
            {
                decimal lAmount = Utils.SQLObjectGetDecimal(lRow[5]);
                // For example, a payment of 500 with 300 allocated leaves 200 unallocated.
                // Over-allocation gives a negative figure.
                decimal lUnallocated = lAmount - Utils.SQLObjectGetDecimal(lRow[6]);
                // Only an exact zero is skipped, so a leftover of one cent is still listed.
                if (lUnallocated == 0)
                {
                    continue;
                }
                lList.Add(new DebtorsUnallocatedStruct
                {
                    CompanyName = Utils.SQLObjectGetString(lRow[0]),
                    BankDate = Utils.SQLObjectGetDateTime(lRow[1]),
                    DateEffective = Utils.SQLObjectGetDateTime(lRow[2]),
                    DateCreated = Utils.SQLObjectGetDateTime(lRow[3]),
                    Comments = Utils.SQLObjectGetString(lRow[4]),
                    UnallocatedAmount = lUnallocated,
                    TotalAmountReceived = lAmount
                });
            }
            return lList;
        }

        /// <summary>
        /// What month end pMonthEndID exports: its date as CloseDate, the venue as Debtor, the transactions it holds and the
        /// cancelled ones it reverses (negated), each with its GL code, and the goods received notes of its month.
        /// </summary>
        public static AccountingExportStruct GetAcountingSummaryData(ReportAccountingType pAccountingType, int pMonthEndID)
        {
            AccountingExportStruct lData = new AccountingExportStruct();
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@MonthEndID", DBType = DbType.Int32, Value = pMonthEndID } };
            // The second column is the date of the latest month end before this one. It becomes
            // the start of the goods-received window further down.
            DataTable lMonthEnd = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT MonthEndDate, " +
                "(SELECT MAX(p.MonthEndDate) FROM GarletorMonthEnds p (NOLOCK) WHERE p.MonthEndDate < GarletorMonthEnds.MonthEndDate) " +
                "FROM GarletorMonthEnds (NOLOCK) WHERE MonthEndID = @MonthEndID", lParams));
            // Debtor is set before the existence check, so even an unknown month end id returns
            // the venue name.
            lData.Balances.Debtor = GarletorCache.ActiveVenue.Name;
            if (lMonthEnd.Rows.Count == 0)
            {
                // An unknown month end id returns only the Debtor: no close date, transactions or
                // notes.
                return lData;
            }
            lData.Balances.CloseDate = Utils.SQLObjectGetDateTime(lMonthEnd.Rows[0][0]);

            // The query picks up rows closed in this month end and rows it reverses. The GL code
            // and description come through the joins that GarletorAccountingExports supplies.
            string lSQL = "SELECT t.TransactionID, t.MonthEndID, t.Reversed_MonthEndID, t.ReservationID, t.AccountID, t.PaymentTypeID, t.ExpenseTypeID, t.LevyID, " +
                          "t.DateEffective, t.BankDate, t.DateCreated, t.Amount, t.Tax1, t.Tax1Perc, " + GarletorAccountingExports.cGLCodeSQL + ", " + GarletorAccountingExports.cGLDescriptionSQL + ", " +
                          GarletorAccountingExports.liveInvoiceSQL("i.InvoiceID") + " " +
                          "FROM SdTransactions t (NOLOCK) " + GarletorAccountingExports.cGLJoinSQL +
                          " WHERE t.MonthEndID = @MonthEndID OR t.Reversed_MonthEndID = @MonthEndID ORDER BY t.TransactionID";
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams)).Rows)
            {
                AccountingTransStruct lTransaction = new AccountingTransStruct
                {
                    TransactionID = Utils.SQLObjectGetId(lRow[0]),
                    ReconID = Utils.SQLObjectGetId(lRow[1]),
                    ReservationID = Utils.SQLObjectGetId(lRow[3]),
                    AccountID = Utils.SQLObjectGetId(lRow[4]),
                    PaymentTypeID = Utils.SQLObjectGetId(lRow[5]),
                    ExpenseTypeID = Utils.SQLObjectGetId(lRow[6]),
                    LevyID = Utils.SQLObjectGetId(lRow[7]),
                    EffectiveDate = Utils.SQLObjectGetDateTime(lRow[8]),
                    BankDate = Utils.SQLObjectGetDateTime(lRow[9]),
                    CreatedDate = Utils.SQLObjectGetDateTime(lRow[10]),
                    Amount = Utils.SQLObjectGetDecimal(lRow[11]),
                    TaxAmount = Utils.SQLObjectGetDecimal(lRow[12]),
                    TaxPercentage = (double)Utils.SQLObjectGetDecimal(lRow[13]),
                    GLCode = Utils.SQLObjectGetString(lRow[14]),
                    Description = Utils.SQLObjectGetString(lRow[15]),
                    InvoiceID = Utils.SQLObjectGetId(lRow[16])
                };
                // The refund flag comes from the cached expense types (ShowAsRefund). A row with
                // no expense type matches none and stays false.
                lTransaction.IsReFund = GarletorCache.IsRefund(lTransaction.ExpenseTypeID);
                if (lTransaction.ReconID == pMonthEndID)
                {
                    lData.Transactions.Add(lTransaction);
                }
                // This check is independent of the one above, so a row both closed and reversed in
                // the same month end is added for each case.
                if (Utils.SQLObjectGetId(lRow[2]) == pMonthEndID)
                {
                    lTransaction.IsReversal = true;
                    // The reversal's amount and tax are negated so that it cancels the original in
                    // the export.
                    lTransaction.Amount = -lTransaction.Amount;
                    lTransaction.TaxAmount = -lTransaction.TaxAmount;
                    lData.Transactions.Add(lTransaction);
                }
            }

            // The parameter list still holds @MonthEndID and gains the two dates. The window runs
            // from after the previous month end up to and including this one, so a note received
            // exactly at a month end falls in one month only.
            lParams.Add(new DBParam { Name = "@FromDate", DBType = DbType.DateTime, Value = Utils.SQLObjectGetDateTime(lMonthEnd.Rows[0][1]) });
            lParams.Add(new DBParam { Name = "@ToDate", DBType = DbType.DateTime, Value = lData.Balances.CloseDate });
            string lAccounts = GarletorCache.GetSharedTableName("SdAccounts");
            // The inner join drops notes that have no detail lines. The left join keeps notes
            // whose supplier has no account, which gives an empty supplier name.
            lSQL = "SELECT h.OrderNumber, " + lAccounts + ".Name, h.DeliveryCost, h.DiscountAmount, h.InvoiceAmount, d.ProductID, d.UnitPrice, d.NumUnitsReceived, d.NumUnitsReturned, d.TaxPerc " +
                   "FROM GarletorGoodsReceivedHeader h (NOLOCK) INNER JOIN GarletorGoodsReceivedDetail d (NOLOCK) ON d.OrderNumber = h.OrderNumber " +
                   "LEFT JOIN " + lAccounts + " (NOLOCK) ON " + lAccounts + ".AccountID = h.SupplierID " +
                   "WHERE h.DateTimeReceived > @FromDate AND h.DateTimeReceived <= @ToDate ORDER BY h.DateTimeReceived, h.OrderNumber";
            // Starts as null so that the first row always opens a new note.
            string lOrderNumber = null;
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams)).Rows)
            {
                // The rows are sorted by receive time and then order number, so the lines of one
                // note come together. A change of order number starts the next note.
                if (Utils.SQLObjectGetString(lRow[0]) != lOrderNumber)
                {
                    lOrderNumber = Utils.SQLObjectGetString(lRow[0]);
                    lData.GRVInvoices.Add(new GRVInvoice
                    {
                        SupplierName = Utils.SQLObjectGetString(lRow[1]),
                        DeliveryFee = Utils.SQLObjectGetDecimal(lRow[2]),
                        Discount = Utils.SQLObjectGetDecimal(lRow[3]),
                        Amount = Utils.SQLObjectGetDecimal(lRow[4])
                    });
                }
                // Each detail line goes on the note opened most recently, which is the one whose
                // order number matches this row.
                lData.GRVInvoices[lData.GRVInvoices.Count - 1].Details.Add(new GRVDetail
                {
                    ProductID = Utils.SQLObjectGetId(lRow[5]),
                    UnitPrice = Utils.SQLObjectGetDecimal(lRow[6]),
                    UnitsReceived = Utils.SQLObjectGetDecimal(lRow[7]),
                    UnitsReturned = Utils.SQLObjectGetDecimal(lRow[8]),
                    TaxPercentage = (double)Utils.SQLObjectGetDecimal(lRow[9])
                });
            }
            return lData;
        }
    }
}
