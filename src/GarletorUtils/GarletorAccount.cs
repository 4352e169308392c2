using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// A company, agent or cash account with its contact details.
    /// </summary>
    public class GarletorAccount
    {
        public string telNo;
        public string faxNo;
        public string emailAddress;

        /// <summary>
        /// Reads the account; an id of 0 or less gives an empty account to Load later.
        /// </summary>
        public GarletorAccount(int pAccountID)
        {
            this.Load(pAccountID, false);
        }

        /// <summary>
        /// Reads the account into this one; with pActiveOnly an inactive account reads as empty.
        /// </summary>
        public void Load(int pAccountID, bool pActiveOnly)
        {
            this.telNo = this.faxNo = this.emailAddress = "";
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@AccountID", DBType = DbType.Int32, Value = pAccountID } };
            DataTable lRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT TelNumberWork, FaxNumberWork, Email FROM " + GarletorCache.GetSharedTableName("SdAccounts") +
                " WHERE AccountID = @AccountID" + (pActiveOnly ? " AND IsActive = 1" : ""), lParams));
            foreach (DataRow lRow in lRows.Rows)
            {
                this.telNo = Utils.SQLObjectGetString(lRow[0]);
                this.faxNo = Utils.SQLObjectGetString(lRow[1]);
                this.emailAddress = Utils.SQLObjectGetString(lRow[2]);
            }
        }

        /// <summary>
        /// The account's name; "" for no account.
        /// </summary>
        public static string GetName(int pAccountID)
        {
            return GarletorCache.GetAccountName(pAccountID);
        }
    }
}
