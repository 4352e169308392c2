/*
 * Works out debtor balances and their open items with SQL over SdInvoices, SdTransactions and
 * SxInvoiceTransaction. GetDebtorAgeingAnalysis finds each distinct debtor, which is an account or
 * a reservation without an account. It then calls LoadInvoices for that debtor and adds up the
 * item balances, so the ageing total and the per-debtor listing come from the same queries. The
 * private helpers build the shared reservation joins and the debtor filter, and run each query
 * through getRows, which binds the same four parameters every time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// What the debtors owe: the accounts, and the guests whose reservation has no account, from their live invoices
    /// and the payments and expenses not yet allocated to one.
    /// </summary>
    public static class SdhDebtor
    {
        /// <summary>
        /// readReservation reads these five columns back in this order; they rely on the aliases
        /// PayResp and Guest from reservationJoins, so both must change together.
        /// </summary>
        private const string cReservationColumns = "SdReservations.DateArrival, SdReservations.DateDepart, SdReservations.VoucherNo, PayResp.Name, Guest.Firstname + ' ' + Guest.Lastname";

        /// <summary>
        /// The debtors of the active venue with their balance as at pAsAt: the guests when pGuests, the accounts when pAccounts;
        /// a debtor with a nil balance only when pZeroBalances; by name when pSortByName.
        /// </summary>
        public static List<DebtorAgeing> GetDebtorAgeingAnalysis(bool pGuests, DateTime pAsAt, bool pAccounts, bool pZeroBalances, bool pSortByName)
        {
            // UNION drops repeated pairs, so each debtor appears once. An account row carries
            // ReservationID -1 and a row without an account carries its reservation, so an invoice
            // and a payment of the same account collapse into one debtor. A row with neither
            // account nor reservation is dropped by the outer WHERE. The name is the account's, or
            // else the first and last name of the reservation's contact.
            string lSQL = "SELECT Debtors.AccountID, Debtors.ReservationID, " +
                "ISNULL((SELECT Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " WHERE AccountID = Debtors.AccountID), " +
                "(SELECT Firstname + ' ' + Lastname FROM " + GarletorCache.GetSharedTableName("SdContacts") +
                " WHERE ContactID = (SELECT ContactID FROM SdReservations WHERE ReservationID = Debtors.ReservationID))) " +
                "FROM (SELECT ISNULL(AccountID, -1) AS AccountID, CASE WHEN AccountID IS NULL THEN ReservationID ELSE -1 END AS ReservationID " +
                "FROM SdInvoices WHERE IsCancelled = 0 AND DateCreated <= @AsAt " +
                "UNION SELECT ISNULL(AccountID, -1), CASE WHEN AccountID IS NULL THEN ReservationID ELSE -1 END " +
                "FROM SdTransactions WHERE (PaymentTypeID IS NOT NULL OR ExpenseTypeID IS NOT NULL) AND Cancel_TransactionID IS NULL " +
                "AND DateCreated <= @AsAt AND VenueID = @VenueID) AS Debtors " +
                "WHERE Debtors.AccountID > 0 OR Debtors.ReservationID IS NOT NULL";

            List<DebtorAgeing> lDebtors = new List<DebtorAgeing>();
            // This query uses no ID parameters; -1 just fills the ones that getRows always binds.
            foreach (DataRow lRow in getRows(lSQL, -1, -1, pAsAt))
            {
                DebtorAgeing lDebtor = new DebtorAgeing { accountID = Utils.SQLObjectGetId(lRow[0]), reservationID = Utils.SQLObjectGetId(lRow[1]), debtorName = Utils.SQLObjectGetString(lRow[2]).Trim() };
                // An account debtor is kept only when pAccounts is set, and a reservation debtor
                // only when pGuests is set.
                if (lDebtor.accountID > 0 ? !pAccounts : !pGuests)
                {
                    continue;
                }
                // The balance is the sum of the item balances as stored, with their signs, as at
                // pAsAt.
                foreach (DebtorInvoice lInvoice in LoadInvoices(lDebtor.accountID, lDebtor.reservationID, pAsAt))
                {
                    lDebtor.balance += lInvoice.balance;
                }
                if (pZeroBalances || !GarletorCache.IsZero(lDebtor.balance))
                {
                    lDebtors.Add(lDebtor);
                }
            }
            if (pSortByName)
            {
                // Without pSortByName the list stays in the order the query returned, and that
                // query has no ORDER BY.
                lDebtors.Sort((a, b) => string.Compare(a.debtorName, b.debtorName, StringComparison.CurrentCultureIgnoreCase));
            }
            return lDebtors;
        }

        /// <summary>
        /// The open items of one debtor as at pAsAt, oldest first: each live invoice with its charges, payments and expenses,
        /// and each payment or expense not allocated to an invoice. A debtor is an account (pAccountID &gt; 0) or else a reservation.
        /// </summary>
        public static List<DebtorInvoice> LoadInvoices(int pAccountID, int pReservationID, DateTime pAsAt)
        {
            // Common tail of the three sums, correlated on SdInvoices.InvoiceID. Only live links
            // to transactions that are uncancelled, created by pAsAt and in the active venue
            // count. It ends in AND so that each sum appends its own kind.
            string lInvoiceSums = " FROM SxInvoiceTransaction INNER JOIN SdTransactions ON SdTransactions.TransactionID = SxInvoiceTransaction.TransactionID " +
                "WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID AND SxInvoiceTransaction.IsCancelled = 0 AND SdTransactions.Cancel_TransactionID IS NULL " +
                "AND SdTransactions.DateCreated <= @AsAt AND SdTransactions.VenueID = @VenueID AND ";
            // Columns 4, 5 and 6 are the invoice's charges (products and levies), payments and
            // expenses; the reservation columns follow from index 7. A sum with no matching row is
            // NULL.
            string lInvoicesSQL = "SELECT SdInvoices.InvoiceID, SdInvoices.DateCreated, SdInvoices.ReservationID, SdInvoices.Comments, " +
                "(SELECT SUM(SxInvoiceTransaction.Amount)" + lInvoiceSums + "(SdTransactions.ProductID IS NOT NULL OR SdTransactions.LevyID IS NOT NULL)), " +
                "(SELECT SUM(SxInvoiceTransaction.Amount)" + lInvoiceSums + "SdTransactions.PaymentTypeID IS NOT NULL), " +
                "(SELECT SUM(SxInvoiceTransaction.Amount)" + lInvoiceSums + "SdTransactions.ExpenseTypeID IS NOT NULL), " +
                cReservationColumns + " FROM SdInvoices" + reservationJoins("SdInvoices") +
                " WHERE SdInvoices.IsCancelled = 0 AND SdInvoices.DateCreated <= @AsAt AND " + debtorFilter("SdInvoices", pAccountID);

            // Selects the debtor's payments and expenses that no live link ties to a live invoice
            // created by pAsAt. Columns: date, reservation, type name (payment type first),
            // PaymentTypeID, amount, then the reservation columns from index 5.
            string lUnallocatedSQL = "SELECT SdTransactions.DateCreated, SdTransactions.ReservationID, " +
                "ISNULL(GarletorPaymentTypes.Name, GarletorExpenseTypes.Name), SdTransactions.PaymentTypeID, SdTransactions.Amount, " +
                cReservationColumns + " FROM SdTransactions" + reservationJoins("SdTransactions") +
                " LEFT OUTER JOIN GarletorPaymentTypes ON GarletorPaymentTypes.PaymentTypeID = SdTransactions.PaymentTypeID" +
                " LEFT OUTER JOIN GarletorExpenseTypes ON GarletorExpenseTypes.ExpenseTypeID = SdTransactions.ExpenseTypeID" +
                " WHERE (SdTransactions.PaymentTypeID IS NOT NULL OR SdTransactions.ExpenseTypeID IS NOT NULL) AND SdTransactions.Cancel_TransactionID IS NULL" +
                " AND SdTransactions.DateCreated <= @AsAt AND SdTransactions.VenueID = @VenueID AND " + debtorFilter("SdTransactions", pAccountID) +
                " AND SdTransactions.TransactionID NOT IN (SELECT SxInvoiceTransaction.TransactionID FROM SxInvoiceTransaction" +
                " INNER JOIN SdInvoices ON SdInvoices.InvoiceID = SxInvoiceTransaction.InvoiceID" +
                " WHERE SxInvoiceTransaction.IsCancelled = 0 AND SdInvoices.IsCancelled = 0 AND SdInvoices.DateCreated <= @AsAt)";

            List<DebtorInvoice> lInvoices = new List<DebtorInvoice>();
            foreach (DataRow lRow in getRows(lInvoicesSQL, pAccountID, pReservationID, pAsAt))
            {
                DebtorInvoice lInvoice = readReservation(lRow, 7);
                lInvoice.mInvoiceID = Utils.SQLObjectGetId(lRow[0]);
                lInvoice.mDate = Utils.SQLObjectGetDateTime(lRow[1]);
                lInvoice.mReservationID = Utils.SQLObjectGetId(lRow[2]);
                lInvoice.mDescription = Utils.SQLObjectGetString(lRow[3]);
                lInvoice.mCharges = Utils.SQLObjectGetDecimal(lRow[4]);
                lInvoice.mPayments = Utils.SQLObjectGetDecimal(lRow[5]);
                lInvoice.mExpenses = Utils.SQLObjectGetDecimal(lRow[6]);
                // Charges, payments and expenses are added as stored, so their signs decide the
                // balance.
                lInvoice.balance = lInvoice.mCharges + lInvoice.mPayments + lInvoice.mExpenses;
                lInvoices.Add(lInvoice);
            }
            foreach (DataRow lRow in getRows(lUnallocatedSQL, pAccountID, pReservationID, pAsAt))
            {
                DebtorInvoice lItem = readReservation(lRow, 5);
                lItem.mDate = Utils.SQLObjectGetDateTime(lRow[0]);
                lItem.mReservationID = Utils.SQLObjectGetId(lRow[1]);
                lItem.mDescription = "Unallocated " + Utils.SQLObjectGetString(lRow[2]);
                // A PaymentTypeID read as -1 marks the row as an expense; any other value marks it
                // as a payment.
                if (Utils.SQLObjectGetId(lRow[3]) == -1)
                {
                    lItem.mExpenses = Utils.SQLObjectGetDecimal(lRow[4]);
                }
                else
                {
                    lItem.mPayments = Utils.SQLObjectGetDecimal(lRow[4]);
                }
                lItem.balance = lItem.mPayments + lItem.mExpenses;
                lInvoices.Add(lItem);
            }
            // Invoices and unallocated items are merged oldest first by date; List.Sort is not
            // stable, so items with the same date may come in any order.
            lInvoices.Sort((a, b) => a.mDate.CompareTo(b.mDate));
            return lInvoices;
        }

        /// <summary>
        /// The reservation's part of an item, from the columns of cReservationColumns starting at pFirst.
        /// </summary>
        private static DebtorInvoice readReservation(DataRow pRow, int pFirst)
        {
            // The indexes follow cReservationColumns; for an item without a reservation the left
            // joins give NULLs here.
            return new DebtorInvoice
            {
                mArrivalDate = Utils.SQLObjectGetDateTime(pRow[pFirst]),
                mDateDeparture = Utils.SQLObjectGetDateTime(pRow[pFirst + 1]),
                mVoucher = Utils.SQLObjectGetString(pRow[pFirst + 2]),
                mPayResp = Utils.SQLObjectGetString(pRow[pFirst + 3]),
                mGuestName = Utils.SQLObjectGetString(pRow[pFirst + 4]).Trim()
            };
        }

        /// <summary>
        /// The joins that give cReservationColumns for the reservation of pTableName's rows.
        /// </summary>
        private static string reservationJoins(string pTableName)
        {
            // Left joins keep items that have no reservation; PayResp is the reservation's agent
            // account and Guest is its contact.
            return " LEFT OUTER JOIN SdReservations ON SdReservations.ReservationID = " + pTableName + ".ReservationID" +
                " LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " AS PayResp ON PayResp.AccountID = SdReservations.Agent_AccountID" +
                " LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdContacts") + " AS Guest ON Guest.ContactID = SdReservations.ContactID";
        }

        private static string debtorFilter(string pTableName, int pAccountID)
        {
            // An account debtor matches on the account alone, whatever the reservation. Otherwise
            // only rows without an account and with that reservation match; for example,
            // pAccountID -1 and pReservationID 42 select AccountID IS NULL AND ReservationID = 42.
            return pAccountID > 0 ? pTableName + ".AccountID = @AccountID" : "(" + pTableName + ".AccountID IS NULL AND " + pTableName + ".ReservationID = @ReservationID)";
        }

        private static DataRowCollection getRows(string pSQL, int pAccountID, int pReservationID, DateTime pAsAt)
        {
            // All four parameters are bound on every call, whether the SQL uses them or not; the
            // venue comes from GarletorCache.ActiveVenue.
            List<DBParam> lParams = new List<DBParam>
            {
                new DBParam { Name = "@AccountID", DBType = DbType.Int32, Value = pAccountID },
                new DBParam { Name = "@ReservationID", DBType = DbType.Int32, Value = pReservationID },
                new DBParam { Name = "@AsAt", DBType = DbType.DateTime, Value = pAsAt },
                new DBParam { Name = "@VenueID", DBType = DbType.Int32, Value = GarletorCache.ActiveVenue.VenueID }
            };
            return HelperClass.GetDataSetTable(HelperClass.GetDataSet2(pSQL, lParams)).Rows;
        }
    }
}
