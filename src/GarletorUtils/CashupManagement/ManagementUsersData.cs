using System;

namespace GarletorUtils.CashupManagement
{
    /// <summary>
    /// One user's cash-up figures as the cash-up management screen gathers them; SubRow marks a cash-up
    /// that a summarised row already holds.
    /// </summary>
    public class ManagementUsersData
    {
        public bool SubRow;
        public int CashupNumberID;
        public int UserID;
        public string User;
        public string CashupNumberIDs;
        public DateTime CashupDate;
        public decimal Sales;
        public decimal Posting;
        public decimal Expenses;
        public decimal Revenue;
        public decimal Cash;
        public decimal CreditCard;
        public decimal Transfer;
        public decimal OtherTotalPayment;
        public decimal Payout;
        public decimal Grautities;
        public decimal Balance;
        public decimal EmployeeComissions;
        public decimal CashOnHand;
        public decimal PostedExpenses;
        public decimal GratuitiesPosted;
        public decimal PostedPayments;
        public decimal TotalPayments;
        public decimal floatReceived;
        public decimal cashupTotal;
        public decimal Over;
    }
}
