using System.Data;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    public static class SdhRateNames
    {
        /// <summary>
        /// The name of a rate, "" when there is none.
        /// </summary>
        public static string getRateDescription(int pRateNameID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT Name FROM SdlRateNames WHERE RateNameID = " + pRateNameID.ToString()));
            return lTable.Rows.Count == 0 ? "" : Utils.SQLObjectGetString(lTable.Rows[0][0]);
        }
    }
}
