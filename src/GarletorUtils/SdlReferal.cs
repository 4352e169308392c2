namespace GarletorUtils
{
    /// <summary>
    /// A source of business (referral) that a reservation names.
    /// </summary>
    public class SdlReferal
    {
        /// <summary>
        /// Public and unchecked; a default object has ReferalID 0 and Name null.
        /// </summary>
        public int ReferalID;
        public string Name;
    }
}
