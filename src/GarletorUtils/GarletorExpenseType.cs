namespace GarletorUtils
{
    /// <summary>
    /// An expense type of the venue (refund, commission, gratuity …) as the cache holds it.
    /// </summary>
    public class GarletorExpenseType
    {
        /// <summary>
        /// Plain data with no checks; the cache's values are kept as loaded.
        /// </summary>
        public int ExpenseTypeID;
        public string Name;
        public bool IsActive;
        public bool ShowAsRefund;
    }
}
