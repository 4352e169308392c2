namespace GarletorUtils
{
    /// <summary>
    /// Which transactions of a cash-up: the live ones, the reversals of cashed-up ones, or both.
    /// </summary>
    public enum TranType
    {
        Active,
        Reversals,
        All
    }
}
