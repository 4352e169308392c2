namespace TorteBex
{
    /// <summary>
    /// A debtor with the balance that a report adds up for it: an account, a guest's reservation, or neither (casual sales).
    /// </summary>
    public struct Debtor
    {
        public decimal Balance;
        public string Name;
        public int ReservationID;
        public int AccountID;
    }
}
