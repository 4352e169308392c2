/*
 * Loads every SxAccountRates row of one account into AgentRates when constructed, each row pairing
 * a RateNameID with its commission.
 */
using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The rates linked to one company, agent or tour-operator account, with their commission.
    /// </summary>
    public class SdhAccountRates
    {
        public List<AccountRatesInfo> AgentRates;

        public SdhAccountRates(int pAccountID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@AccountID", DBType = DbType.Int32, Value = pAccountID } };
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT RateNameID, Commission FROM SxAccountRates WHERE AccountID = @AccountID", lParams));

            this.AgentRates = new List<AccountRatesInfo>();
            // The list is built fresh and stays empty when the account has no rows; the query has
            // no ORDER BY, so the rows come in no set order.
            foreach (DataRow lRow in lTable.Rows)
            {
                this.AgentRates.Add(new AccountRatesInfo { mRateNameID = Utils.SQLObjectGetId(lRow[0]), mCommission = Utils.SQLObjectGetDecimal(lRow[1]) });
            }
        }
    }
}
