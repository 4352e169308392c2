using System.Collections.Generic;
using System.Data;
using DatabaseHandlers;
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
        /// The live payments and expenses recorded on a debtor account (an account, no reservation) that invoices do not
        /// take up in full: each with its amount and the part of it no live invoice line allocates.
        /// </summary>
        public static List<DebtorsUnallocatedStruct> GetUnallocatedPaymentsOrExpenses()
        {
            string lSQL = "SELECT a.Name, t.BankDate, t.DateEffective, t.DateCreated, t.Comments, t.Amount, " +
                          "(SELECT SUM(x.Amount) FROM SxInvoiceTransaction x (NOLOCK) INNER JOIN SdInvoices i (NOLOCK) ON i.InvoiceID = x.InvoiceID " +
                          "WHERE x.TransactionID = t.TransactionID AND x.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND i.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + ") " +
                          "FROM SdTransactions t (NOLOCK) INNER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " a (NOLOCK) ON a.AccountID = t.AccountID " +
                          "WHERE t.ReservationID IS NULL AND t.Cancel_TransactionID IS NULL AND (t.PaymentTypeID IS NOT NULL OR t.ExpenseTypeID IS NOT NULL) " +
                          "ORDER BY a.Name, t.DateEffective, t.TransactionID";

            List<DebtorsUnallocatedStruct> lList = new List<DebtorsUnallocatedStruct>();
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(lSQL)).Rows)
            {
                decimal lAmount = Utils.SQLObjectGetDecimal(lRow[5]);
                decimal lUnallocated = lAmount - Utils.SQLObjectGetDecimal(lRow[6]);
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
    }
}
