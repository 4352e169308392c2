using System;
using System.Collections.Generic;
using System.Data;
using GarletorUtils.Enums;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The venue (hotel) that the user works in, chosen at login.
    /// </summary>
    public class GarletorVenue
    {
        public int VenueID;
        public string Name;
        public string CurrencySymbol;
        public int DefaultRateNameID;

        /// <summary>
        /// For each product of GarletorCache.Products, in that order: how many live reservations of this venue hold it
        /// for some time between pFrom and pTo. pWhere adds a condition on SdReservations ("" for none);
        /// pJoin adds a join to it ("" for none); pExcludeReservationID leaves one reservation out (-1 for none).
        /// </summary>
        public List<int> CountReservationsOnAllProducts(DateTime pFrom, DateTime pTo, string pWhere, string pJoin, int pExcludeReservationID)
        {
            string lSQL = "SELECT SdReservations.ProductID, COUNT(*) FROM SdReservations " + pJoin +
                " WHERE SdReservations.VenueID = " + VenueID.ToString() +
                " AND SdReservations.IsActive = 1 AND SdReservations.NoShow = 0" +
                " AND SdReservations.DateArrival < @To AND SdReservations.DateDepart > @From" +
                " AND SdReservations.ReservationID <> " + pExcludeReservationID.ToString() +
                (string.IsNullOrEmpty(pWhere) ? "" : " AND " + pWhere) +
                " GROUP BY SdReservations.ProductID";
            List<DBParam> lParams = new List<DBParam>
            {
                new DBParam { Name = "@From", DBType = DbType.DateTime, Value = pFrom },
                new DBParam { Name = "@To", DBType = DbType.DateTime, Value = pTo }
            };
            Dictionary<int, int> lCounts = new Dictionary<int, int>();
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams)).Rows)
            {
                lCounts[Utils.SQLObjectGetId(lRow[0])] = Utils.SQLObjectGetId(lRow[1]);
            }

            List<int> lReturnValue = new List<int>();
            foreach (SdhProduct lProduct in GarletorCache.Products)
            {
                int lCount;
                lReturnValue.Add(lCounts.TryGetValue(lProduct.ProductID, out lCount) ? lCount : 0);
            }
            return lReturnValue;
        }

        /// <summary>
        /// The active rooms that no reservation holds between pFrom and pTo, per active accommodation product type;
        /// types without a free room are left out.
        /// </summary>
        public List<AvailableProductType> GetAvailProductTypes(DateTime pFrom, DateTime pTo)
        {
            List<int> lCounts = CountReservationsOnAllProducts(pFrom, pTo, "", "", -1);
            List<AvailableProductType> lReturnValue = new List<AvailableProductType>();
            foreach (SdhProductType lProductType in GarletorCache.ProductTypes)
            {
                if (!lProductType.IsActive || lProductType.ProductTypeType != ProductTypeTypes.Accommodation)
                {
                    continue;
                }
                AvailableProductType lAvailable = new AvailableProductType { ProductTypeID = lProductType.ProductTypeID, Rooms = new List<string>() };
                for (int n = 0; n < GarletorCache.Products.Count; n++)
                {
                    SdhProduct lProduct = GarletorCache.Products[n];
                    if (lProduct.IsActive && lProduct.ProductTypeID == lProductType.ProductTypeID && lCounts[n] == 0)
                    {
                        lAvailable.Rooms.Add(lProduct.Name);
                    }
                }
                lAvailable.Count = lAvailable.Rooms.Count;
                if (lAvailable.Count > 0)
                {
                    lReturnValue.Add(lAvailable);
                }
            }
            return lReturnValue;
        }
        public string ContactText1;
        public string ContactText2;
        public string ReservationText1;
        public string ReservationText2;
        public string ReservationText3;
        public string ReservationText4;
        /// <summary>The folder that the Pastel export writes its files into.</summary>
        public string ExportPath;
        /// <summary>The GL code that deposits are posted to in the accounting export.</summary>
        public string PastelDepositCode;
        public string Child1Text;
        public string Child2Text;
        public string Child3Text;
    }
}
