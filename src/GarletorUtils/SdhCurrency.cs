namespace GarletorUtils
{
    /// <summary>
    /// A foreign currency that the venue takes; CurrencyNumber is the same id as CurrencyID.
    /// </summary>
    public class SdhCurrency
    {
        public int CurrencyID;
        /// <summary>
        /// Nothing here keeps this equal to CurrencyID; whoever fills it must.
        /// </summary>
        public int CurrencyNumber;
        public string Symbol;
    }
}
