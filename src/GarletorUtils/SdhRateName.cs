/*
 * Holds one rate name with its id, its name and whether it is active.
 */
namespace GarletorUtils
{
    public class SdhRateName
    {
        public int RateNameID;
        public string Name;
        public bool IsActive;
    }
}
