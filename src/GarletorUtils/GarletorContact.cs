using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// A contact (guest or booker) of the shared contact table.
    /// </summary>
    public class GarletorContact
    {
        /// <summary>
        /// Title and surname of the contact ("Mrs Smith"); "" when there is no such contact.
        /// </summary>
        public static string GetTitleSurname(int pContactID)
        {
            return getNames(pContactID, "Title");
        }

        /// <summary>
        /// First name and surname of the contact ("Jane Smith"); "" when there is no such contact.
        /// </summary>
        public static string GetNameSurname(int pContactID)
        {
            return getNames(pContactID, "Firstname");
        }

        private static string getNames(int pContactID, string pFirstColumn)
        {
            string lTableName = GarletorCache.GetSharedTableName("SdContacts");
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ContactID", DBType = DbType.Int32, Value = pContactID } };
            DataTable lRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT " + pFirstColumn + ", Lastname FROM " + lTableName + " WHERE ContactID = @ContactID", lParams));
            if (lRows.Rows.Count == 0)
            {
                return "";
            }
            return (Utils.SQLObjectGetString(lRows.Rows[0][0]).Trim() + " " + Utils.SQLObjectGetString(lRows.Rows[0][1]).Trim()).Trim();
        }
    }
}
