namespace GarletorUtils
{
    /// <summary>
    /// A reservation type (complimentary, full board …) with its short code.
    /// </summary>
    public class SdlReservationType
    {
        public int ReservationTypeID;
        /// <summary>
        /// Code is kept as loaded; nothing here trims it or checks its length.
        /// </summary>
        public string Code;
    }
}
