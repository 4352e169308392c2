using System.Data;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The kinds of conference (meeting, wedding, banquet …).
    /// </summary>
    public static class SdlConferenceType
    {
        public static string GetName(int pConferenceTypeID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT Name FROM SdlConferenceTypes WHERE ConferenceTypeID = " + pConferenceTypeID.ToString()));
            return lTable.Rows.Count == 0 ? "" : Utils.SQLObjectGetString(lTable.Rows[0][0]);
        }
    }
}
