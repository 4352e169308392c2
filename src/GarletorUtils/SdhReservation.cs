using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// One reservation, read from the database.
    /// </summary>
    public class SdhReservation
    {
        public int ReservationID;
        public int ContactID;
        public int BookedByContactID;

        public SdhReservation(int pReservationID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ReservationID", DBType = DbType.Int32, Value = pReservationID } };
            DataTable lRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT ReservationID, ContactID, Account_ContactID FROM SdReservations WHERE ReservationID = @ReservationID", lParams));
            this.ReservationID = -1;
            this.ContactID = -1;
            this.BookedByContactID = -1;
            foreach (DataRow lRow in lRows.Rows)
            {
                this.ReservationID = Utils.SQLObjectGetId(lRow[0]);
                this.ContactID = Utils.SQLObjectGetId(lRow[1]);
                this.BookedByContactID = Utils.SQLObjectGetId(lRow[2]);
            }
        }

        /// <summary>
        /// The guest contact of a reservation; -1 when there is none.
        /// </summary>
        public static int GetContactID(int pReservationID)
        {
            return new SdhReservation(pReservationID).ContactID;
        }

        /// <summary>
        /// The name of a conference: the group name of its master reservation.
        /// </summary>
        public static string GetConferenceName(int pConfReservationID)
        {
            return GarletorCache.firstString("SELECT GroupName FROM SdReservations WHERE ReservationID = " + pConfReservationID.ToString()).Trim();
        }
    }
}
