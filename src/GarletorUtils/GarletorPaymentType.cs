namespace GarletorUtils
{
    /// <summary>
    /// A way of paying (cash, card, transfer …), from GarletorPaymentTypes.
    /// </summary>
    public class GarletorPaymentType
    {
        /// <summary>
        /// Plain data; Name is neither trimmed nor defaulted here.
        /// </summary>
        public int PaymentTypeID;
        public string Name;
    }
}
