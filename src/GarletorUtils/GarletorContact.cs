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
        public string Firstname;
        public string Lastname;
        public string TelNumberWork;
        public string FaxNumberWork;
        public string EmailAddress;
        public int CountryID;

        /// <summary>
        /// Reads the contact; no such contact (a conference booking has none) gives an empty one: no names, no country.
        /// </summary>
        public GarletorContact(int pContactID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ContactID", DBType = DbType.Int32, Value = pContactID } };
            DataTable lRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT Firstname, Lastname, TelNumberWork, FaxNumberWork, EmailAddress, CountryID FROM " + GarletorCache.GetSharedTableName("SdContacts") + " WHERE ContactID = @ContactID", lParams));
            if (lRows.Rows.Count == 0)
            {
                this.Firstname = this.Lastname = this.TelNumberWork = this.FaxNumberWork = this.EmailAddress = "";
                this.CountryID = -1;
                return;
            }
            this.Firstname = Utils.SQLObjectGetString(lRows.Rows[0][0]).Trim();
            this.Lastname = Utils.SQLObjectGetString(lRows.Rows[0][1]).Trim();
            this.TelNumberWork = Utils.SQLObjectGetString(lRows.Rows[0][2]);
            this.FaxNumberWork = Utils.SQLObjectGetString(lRows.Rows[0][3]);
            this.EmailAddress = Utils.SQLObjectGetString(lRows.Rows[0][4]);
            this.CountryID = Utils.SQLObjectGetId(lRows.Rows[0][5]);
        }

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
