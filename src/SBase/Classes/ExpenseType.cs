namespace SBase.Classes
{
    /// <summary>
    /// Expense types with a fixed meaning, as stored in SdTransactions.ExpenseTypeID.
    /// </summary>
    public static class ExpenseType
    {
        /// <summary>
        /// The commission kinds: the commission on a booking, and the transaction that settles it by paying or writing it off
        /// (linked to the commission through Comm_TransactionID).
        /// </summary>
        public enum ExpenseTypes
        {
            kCommissionReceivable = 2,
            kCommissionReceivablePaid = 6,
            kCommissionReceivableWriteOff = 14
        }
    }
}
