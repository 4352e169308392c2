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

    /// <summary>
    /// How a product is measured (GarletorProducts.MeasurementTypeID): in units, in millilitres (sold by the litre)
    /// or in milligrams (sold by the kilogram).
    /// </summary>
    public enum MeasurementTypes
    {
        Units = 0,
        Millilitres = 1,
        Liquid = 1,
        Litres = 1,
        Milligrams = 2,
        Grams = 2,
        Solid = 2,
        Kilograms = 2
    }

    /// <summary>
    /// The kind of a product type (GarletorProductTypes.ProductTypeType).
    /// </summary>
    public enum ProductTypeTypes
    {
        Accommodation = 0,
        ACCOMMODATION = 0,
        RoomBased = 0,
        Residential = 0,
        Extra = 1,
        Conference = 2,
        ConferenceVenue = 2,
        EventSpace = 2,
        Product = 3,
        enmProduct = 3
    }

    /// <summary>
    /// The status of a reservation (SdReservations.ReservationStatusID); the statuses before arrival lie below Inhouse.
    /// </summary>
    public enum ReservationStatusEnum
    {
        Provisional = 0,
        Confirmed = 1,
        Waiting = 2,
        Inhouse = 3,
        CheckedOut = 4,
        Cancelled = 5,
        Canceled = 5,
        Unavailable = 5,
        Forgotten = 6
    }

    /// <summary>
    /// Fixed expense types of the PMS, as SdTransactions.ExpenseTypeID: commission owed to the booking company (2),
    /// commission paid out (6) and commission written off (14).
    /// </summary>
    public enum ExpenseTypes
    {
        kCommissionReceivable = 2,
        Commission = 6,
        kCommissionReceivablePaid = 6,
        CommissionWriteOff = 14,
        kCommissionReceivableWriteOff = 14
    }

    /// <summary>
    /// The columns of the month-end cash-flow analysis.
    /// </summary>
    public enum cashFlowTypes
    {
        DepositRecieved,
        PaymentRecieved,
        CommissionPaid,
        CommissionWriteOff,
        Refunds
    }

    /// <summary>
    /// What a block of the casual-sales report lists: products, payment types or expense types.
    /// </summary>
    public enum TypeSelectionConsts
    {
        LtProduct,
        LtPaymentType,
        LtExpenseType
    }

    /// <summary>
    /// Which accounting summary an export shows: the transactions of one month end, or the best guess of what is open.
    /// </summary>
    public enum ReportAccountingType
    {
        MonthEnd,
        BestGuess
    }

    /// <summary>
    /// The reservation type the PMS itself defines (SdReservations.ReservationTypeID): the complimentary stay.
    /// </summary>
    public enum ReservationTypes
    {
        Complimentary = 2
    }

    /// <summary>
    /// What the reservation analysis groups reservations by: the booking account, the business source or the guest's nationality.
    /// </summary>
    public enum SuReservationAnalysisReportType
    {
        BookedBy,
        BusinessSource,
        Nationality
    }
}
