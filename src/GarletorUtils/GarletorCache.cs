using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// Reference data of the active venue, read from the database once and kept until the venue changes.
    /// </summary>
    public static class GarletorCache
    {
        public static class StaticClass
        {
            public enum ExpenseType
            {
                CreditNote = 26
            }
        }

        private static GarletorVenue mActiveVenue;
        private static List<AccountsStruct> mAccounts;
        private static List<SdhRateName> mRateNames;
        private static List<GarletorPaymentType> mPaymentTypes;

        public static GarletorVenue ActiveVenue
        {
            get { return mActiveVenue; }
        }

        public static List<AccountsStruct> Accounts
        {
            get
            {
                if (mAccounts == null)
                {
                    mAccounts = new List<AccountsStruct>();
                    foreach (DataRow lRow in getRows("SELECT AccountID, Name, AccountTypeID, IsActive FROM " + GetSharedTableName("SdAccounts") + " ORDER BY Name"))
                    {
                        mAccounts.Add(new AccountsStruct { mAccountID = Utils.SQLObjectGetId(lRow[0]), mName = Utils.SQLObjectGetString(lRow[1]), mAccountTypeID = Utils.SQLObjectGetId(lRow[2]), mIsActive = (bool)lRow[3] });
                    }
                }
                return mAccounts;
            }
        }

        public static List<SdhRateName> RateNames
        {
            get
            {
                if (mRateNames == null)
                {
                    mRateNames = new List<SdhRateName>();
                    foreach (DataRow lRow in getRows("SELECT RateNameID, Name, IsActive FROM SdlRateNames ORDER BY Name"))
                    {
                        mRateNames.Add(new SdhRateName { RateNameID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]), IsActive = (bool)lRow[2] });
                    }
                }
                return mRateNames;
            }
        }

        /// <summary>
        /// The payment types (cash, card, transfer …), by name.
        /// </summary>
        public static List<GarletorPaymentType> PaymentTypes
        {
            get
            {
                if (mPaymentTypes == null)
                {
                    mPaymentTypes = new List<GarletorPaymentType>();
                    foreach (DataRow lRow in getRows("SELECT PaymentTypeID, Name FROM GarletorPaymentTypes ORDER BY Name"))
                    {
                        mPaymentTypes.Add(new GarletorPaymentType { PaymentTypeID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]) });
                    }
                }
                return mPaymentTypes;
            }
        }

        /// <summary>
        /// True when the list is null or holds nothing.
        /// </summary>
        public static bool ListIsNullOrEmpty<T>(List<T> pList)
        {
            return pList == null || pList.Count == 0;
        }

        /// <summary>
        /// Makes pVenueID the active venue and drops what was cached for the one before.
        /// </summary>
        public static void SetActiveVenue(int pVenueID)
        {
            mActiveVenue = null;
            mAccounts = null;
            mRateNames = null;
            mPaymentTypes = null;
            foreach (DataRow lRow in getRows("SELECT VenueID, Name, CurrencySymbol FROM SdVenues WHERE VenueID = " + pVenueID.ToString()))
            {
                mActiveVenue = new GarletorVenue { VenueID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]), CurrencySymbol = Utils.SQLObjectGetString(lRow[2]) };
            }
        }

        /// <summary>
        /// Name of a table that all venues share; they share one database.
        /// </summary>
        public static string GetSharedTableName(string pTableName)
        {
            return pTableName;
        }

        /// <summary>
        /// SQL predicate that holds for the deposits among the transactions of pTableName (a table name or alias):
        /// payments taken before the day they take effect on.
        /// </summary>
        public static string GetIsDepositString(string pTableName)
        {
            return "(" + pTableName + ".PaymentTypeID IS NOT NULL AND " + pTableName + ".Amount < 0 AND " +
                "DATEADD(dd, DATEDIFF(dd, 0, " + pTableName + ".DateEffective), 0) > DATEADD(dd, DATEDIFF(dd, 0, " + pTableName + ".DateCreated), 0))";
        }

        /// <summary>
        /// The reservation status with its description; an empty description when the status is not defined.
        /// </summary>
        public static ReservationStatusInfo GetReservationStatus(int pReservationStatusID)
        {
            ReservationStatusInfo lStatus = new ReservationStatusInfo { ReservationStatusID = pReservationStatusID, Description = "" };
            foreach (DataRow lRow in getRows("SELECT Description FROM SdlReservationStatuses WHERE ReservationStatusID = " + pReservationStatusID.ToString()))
            {
                lStatus.Description = Utils.SQLObjectGetString(lRow[0]);
            }
            return lStatus;
        }

        private static DataRowCollection getRows(string pSQL)
        {
            return HelperClass.GetDataSetTable(HelperClass.GetDataSet1(pSQL)).Rows;
        }
    }
}
