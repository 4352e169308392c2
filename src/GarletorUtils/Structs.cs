using System.Data;

namespace GarletorUtils.Structs
{
    public struct DBParam
    {
        public string Name;
        public DbType DBType;
        public object Value;
    }

    public struct AccountsStruct
    {
        public bool mIsActive;
        public int mAccountTypeID;
        public int mAccountID;
        public string mName;
    }

    public struct AccountRatesInfo
    {
        public int mRateNameID;
        public decimal mCommission;
    }

    /// <summary>
    /// Products that the system itself books on: the accommodation charge.
    /// </summary>
    public enum GarletorProducts
    {
        Accommodation = 1
    }

    public struct ReservationStatusInfo
    {
        public int ReservationStatusID;
        public string Description;
    }
}
