using System;
using System.Collections.Generic;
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

    /// <summary>
    /// The cost of the goods on hand of one product in one storage area, per master unit.
    /// </summary>
    public struct ProductCostPrices
    {
        public decimal TotalCostPrice;
        public decimal AverageCostPrice;
    }

    /// <summary>
    /// A recipe product with the ingredients it holds at a date.
    /// </summary>
    public struct RecipeStruct
    {
        public string Name;
        public int RecipeID;
        public int ProductTypeID;
        public List<RecipeProductDetails> Products;
    }

    /// <summary>
    /// One ingredient of a recipe: Qty in the ingredient's base units, Units in its master units, CostPrice per master unit.
    /// </summary>
    public struct RecipeProductDetails
    {
        public int ProductId;
        public decimal Qty;
        public decimal Units;
        public decimal CostPrice;
    }

    public struct SubCategoryInfo
    {
        public string Name;
    }

    /// <summary>
    /// One type the user picked in a report's selection (a product type: TypeID = ProductTypeID).
    /// </summary>
    public struct TypeStruct
    {
        public int TypeID;
    }

    /// <summary>
    /// What a row of the accounting summary export stands for: its GL code and section, the transaction, reservation
    /// and account behind a detail row, and the flags that tell the payment, deposit and expense sections apart.
    /// </summary>
    public struct TagStruct
    {
        public string GLCode;
        public int TransactionID;
        public int ReservationID;
        public int AccountID;
        public bool IsPayment;
        public bool isPayment;
        public bool IsDeposit;
        public bool IsPaymentMade;
        public bool IsInvoiced;
        public bool ExcludeOthers;
        public bool IsExpense;
        public bool IsSalesSection;
        public bool IsExpenseSection;
        public double TaxPercentage;
        public string SupplierName;
        public string Parent;
        public string Description;
    }

    /// <summary>
    /// One debtor of the ageing analysis: an account, or a guest's reservation without an account, with its balance.
    /// </summary>
    public struct DebtorAgeing
    {
        public int accountID;
        public int reservationID;
        public decimal balance;
        public string debtorName;
    }

    /// <summary>
    /// One open item of a debtor: an invoice with what was charged and allocated to it, or a payment or expense not yet allocated.
    /// </summary>
    public struct DebtorInvoice
    {
        public decimal balance;
        public DateTime mDate;
        public int mReservationID;
        public int mInvoiceID;
        public string mVoucher;
        public string mDescription;
        public decimal mCharges;
        public decimal mPayments;
        public decimal mExpenses;
        public DateTime mArrivalDate;
        public DateTime mDateDeparture;
        public string mPayResp;
        public string mGuestName;
    }

    public struct ForecastingGroupStruct
    {
        public int GroupID;
        public int Folio;
        public string GroupName;
        public string BookedBy;
        public string Paymentresposibility;
        public DateTime DateArrival;
        public DateTime DateDeparture;
        public int Adults;
        public int children;
        public string Remarks;
        public decimal BalanceGuest;
        public decimal BalanceCompany;
        public decimal TotOutstanding;
    }

    /// <summary>
    /// One row of the month-end cash-flow analysis: a reservation or account with what it received and paid out.
    /// </summary>
    public struct cashFlowReportRow
    {
        public int reservationID;
        public int accountID;
        public DateTime arrive;
        public DateTime depart;
        public string guest;
        public string account;
        public string description;
        public decimal DepRec;
        public decimal PayRec;
        public decimal CommPaid;
        public decimal CommWriteOff;
        public List<expenseType> Refunds;
    }

    /// <summary>
    /// An amount of one expense type.
    /// </summary>
    public struct expenseType
    {
        public int expTypeID;
        public decimal amount;
    }

    /// <summary>
    /// A payment or expense on a debtor account with the part of it that no invoice takes up yet.
    /// </summary>
    public struct DebtorsUnallocatedStruct
    {
        public string CompanyName;
        public DateTime BankDate;
        public DateTime DateEffective;
        public DateTime DateCreated;
        public string Comments;
        public decimal UnallocatedAmount;
        public decimal TotalAmountReceived;
    }

    /// <summary>
    /// A gratuity (tip) posted for a staff member, and whether it has been paid out to them.
    /// </summary>
    public struct TipInfo
    {
        public bool TipPaid;
        public string StaffMember;
        public decimal Amount;
        public int ReservationID;
        public int TransactionID;
        public DateTime DateEffective;
        public string POSTerminal;
    }

    /// <summary>
    /// What an accounting export holds: its close date and debtor, its transactions and its goods received notes.
    /// </summary>
    public class AccountingExportStruct
    {
        public AccountingBalances Balances;
        public List<AccountingTransStruct> Transactions = new List<AccountingTransStruct>();
        public List<GRVInvoice> GRVInvoices = new List<GRVInvoice>();
    }

    public struct AccountingBalances
    {
        public DateTime CloseDate;
        public string Debtor;
    }

    /// <summary>
    /// One transaction of an accounting export, with the GL code and description it posts to. ReconID is the export
    /// (month end) that holds it; IsReversal marks a cancelled transaction that the export reverses, with its amounts negated.
    /// </summary>
    public struct AccountingTransStruct
    {
        public int ReconID;
        public bool IsReversal;
        public string GLCode;
        public string Description;
        public int TransactionID;
        public int ReservationID;
        public int AccountID;
        public int InvoiceID;
        public int PaymentTypeID;
        public int ExpenseTypeID;
        public int LevyID;
        public DateTime EffectiveDate;
        public DateTime BankDate;
        public DateTime CreatedDate;
        public decimal Amount;
        public decimal TaxAmount;
        public double TaxPercentage;
        public bool AdjustNegativeAmount;
        public bool ExcludeFromOthers;
        public bool IsReFund;
    }

    /// <summary>
    /// A goods received note as a supplier invoice: amounts including tax, and its lines.
    /// </summary>
    public class GRVInvoice
    {
        public string SupplierName;
        public decimal DeliveryFee;
        public decimal Discount;
        public decimal Amount;
        public List<GRVDetail> Details = new List<GRVDetail>();
    }

    public class GRVDetail
    {
        public int ProductID;
        public decimal UnitPrice;
        public decimal UnitsReceived;
        public decimal UnitsReturned;
        public decimal Discount;
        public double TaxPercentage;
    }
}
