using GarletorUtils.Structs;

namespace GarletorUtils
{
    public static class SubCategory
    {
        /// <summary>
        /// The product sub-category with this id (GarletorSubCategories); an empty name when there is none.
        /// </summary>
        public static SubCategoryInfo GetSubCategory(int pSubCategoryID)
        {
            return new SubCategoryInfo { Name = GarletorCache.firstString("SELECT Name FROM GarletorSubCategories WHERE SubCategoryID = " + pSubCategoryID.ToString()) };
        }
    }
}
