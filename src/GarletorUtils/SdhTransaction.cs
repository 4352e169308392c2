using System;
using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// Transactions of the venue that the reports read as a list.
    /// </summary>
    public static class SdhTransaction
    {
        /// <summary>
        /// The live gratuities (expense types 17 to 19), paid out or still to pay as pPaid says, per staff member:
        /// the user who charged them, else the one who captured them. With pInPeriod only those paid out from
        /// pStartDate to the end of pEndDate.
        /// </summary>
        public static List<TipInfo> GetTipTransactions(bool pPaid, bool pInPeriod, DateTime pStartDate, DateTime pEndDate)
        {
            List<DBParam> lParams = new List<DBParam>
            {
                new DBParam { Name = "@StartDate", DBType = DbType.DateTime, Value = pStartDate.Date },
                new DBParam { Name = "@EndDate", DBType = DbType.DateTime, Value = pEndDate.Date.AddDays(1).AddSeconds(-1) }
            };
            string lSQL = "SELECT T.TipPaid, (SELECT U.Firstname + ' ' + U.Lastname FROM SdUsers U WHERE U.UserID = ISNULL(T.ChargedByUserID, T.UserID)) AS StaffMember," +
                " T.Amount, T.ReservationID, T.TransactionID, T.DateEffective, T.POSTerminalIDs FROM SdTransactions T" +
                " WHERE T.ExpenseTypeID IN (17, 18, 19) AND T.Cancel_TransactionID IS NULL AND T.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() +
                " AND ISNULL(T.TipPaid, 0) = " + (pPaid ? "1" : "0") + (pInPeriod ? " AND T.TipPaidDate >= @StartDate AND T.TipPaidDate <= @EndDate" : "") +
                " ORDER BY StaffMember, T.DateEffective, T.TransactionID";

            List<TipInfo> lTips = new List<TipInfo>();
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams)).Rows)
            {
                lTips.Add(new TipInfo
                {
                    TipPaid = Utils.SQLGetObjectBoolean(lRow[0]),
                    StaffMember = Utils.SQLObjectGetString(lRow[1]),
                    Amount = Utils.SQLObjectGetDecimal(lRow[2]),
                    ReservationID = Utils.SQLObjectGetId(lRow[3]),
                    TransactionID = Utils.SQLObjectGetId(lRow[4]),
                    DateEffective = Utils.SQLObjectGetDateTime(lRow[5]),
                    POSTerminal = Utils.SQLObjectGetString(lRow[6])
                });
            }
            return lTips;
        }
    }
}
