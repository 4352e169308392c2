namespace GarletorUtils
{
    /// <summary>
    /// A user of the PMS (SdUsers).
    /// </summary>
    public class GarletorUser
    {
        /// <summary>
        /// HouseKeepingSummarised matches database responsible-user ids against this field.
        /// </summary>
        public int UserID;
    }
}
