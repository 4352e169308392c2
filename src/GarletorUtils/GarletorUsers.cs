namespace GarletorUtils
{
    /// <summary>
    /// The users of the PMS.
    /// </summary>
    public static class GarletorUsers
    {
        public static string getUserFirstLastName(int pUserID)
        {
            return GarletorCache.GetUserFirstLastName(pUserID);
        }
    }
}
