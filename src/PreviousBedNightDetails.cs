namespace TorteBex
{
    /// <summary>
    /// The bed nights of the same period in an earlier year.
    /// </summary>
    public class PreviousBedNightDetails
    {
        /// <summary>
        /// Year of the earlier period these bed nights belong to.
        /// </summary>
        public int Year;
        public int BedNights;
    }
}
