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
}
