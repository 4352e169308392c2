using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    public static class SubCategory
    {
        /// <summary>
        /// The product sub-category with this id (GarletorSubCategories); an empty name when there is none.
        /// </summary>
        public static SubCategoryInfo GetSubCategory(int pSubCategoryID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT Name FROM GarletorSubCategories WHERE SubCategoryID = " + pSubCategoryID.ToString()));
            return new SubCategoryInfo { Name = lTable.Rows.Count == 0 ? "" : Utils.SQLObjectGetString(lTable.Rows[0][0]) };
        }
    }
}
