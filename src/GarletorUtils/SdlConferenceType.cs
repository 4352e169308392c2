namespace GarletorUtils
{
    /// <summary>
    /// The kinds of conference (meeting, wedding, banquet …).
    /// </summary>
    public static class SdlConferenceType
    {
        public static string GetName(int pConferenceTypeID)
        {
            return GarletorCache.firstString("SELECT Name FROM SdlConferenceTypes WHERE ConferenceTypeID = " + pConferenceTypeID.ToString());
        }
    }
}
