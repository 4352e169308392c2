namespace GarletorUtils
{
    /// <summary>
    /// A country of the shared countries table.
    /// </summary>
    public class Country
    {
        public int CountryID;
        public string Name;
    }
}
