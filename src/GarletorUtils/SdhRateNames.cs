namespace GarletorUtils
{
    public static class SdhRateNames
    {
        /// <summary>
        /// The name of a rate, "" when there is none.
        /// </summary>
        public static string getRateDescription(int pRateNameID)
        {
            // The id is an int, so appending it adds only digits and a sign.
            return GarletorCache.firstString("SELECT Name FROM SdlRateNames WHERE RateNameID = " + pRateNameID.ToString());
        }
    }
}
