namespace GarletorUtils.Enums
{
    /// <summary>
    /// Kinds of account (SdAccounts.AccountTypeID) that the reports tell apart.
    /// </summary>
    public enum AccountTypes
    {
        Company = 2,
        Agent = 7
    }
}
