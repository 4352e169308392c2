using GarletorUtils.Enums;

namespace GarletorUtils
{
    /// <summary>
    /// A product type (GarletorProductTypes), with the kind of products it holds.
    /// </summary>
    public class SdhProductType
    {
        public int ProductTypeID;
        public string Name;
        public bool IsActive;
        public bool Is24Hours;
        public bool IsAccommodation;
        public int MaxPax;
        /// <summary>
        /// getHouseKeepingDetails counts products only for active EventSpace or Accommodation
        /// types.
        /// </summary>
        public ProductTypeTypes ProductTypeType;
    }
}
