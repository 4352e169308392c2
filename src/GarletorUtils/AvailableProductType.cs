using System.Collections.Generic;

namespace GarletorUtils
{
    /// <summary>
    /// The rooms of one product type that are free for a whole period.
    /// </summary>
    public class AvailableProductType
    {
        public int ProductTypeID;
        public int Count;
        public List<string> Rooms;
    }
}
