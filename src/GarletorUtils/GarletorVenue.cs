namespace GarletorUtils
{
    /// <summary>
    /// The venue (hotel) that the user works in, chosen at login.
    /// </summary>
    public class GarletorVenue
    {
        public int VenueID;
        public string Name;
        public string CurrencySymbol;
        public int DefaultRateNameID;
    }
}
