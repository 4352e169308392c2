-- The PMS database: every table and column the reports name, in SQL Server types.
-- A new database: sqlite3 hotel.db < db/schema.sql

CREATE TABLE SdVenues (
    VenueID INT PRIMARY KEY,
    Name NVARCHAR(100),
    CurrencySymbol NVARCHAR(10),
    DefaultRateNameID INT,
    ContactText1 NVARCHAR(50),
    ContactText2 NVARCHAR(50),
    ReservationText1 NVARCHAR(50),
    ReservationText2 NVARCHAR(50),
    ReservationText3 NVARCHAR(50),
    ReservationText4 NVARCHAR(50),
    ExportPath NVARCHAR(255),
    PastelDepositCode NVARCHAR(20),
    Child1Text NVARCHAR(50),
    Child2Text NVARCHAR(50),
    Child3Text NVARCHAR(50)
);

CREATE TABLE SdUsers (
    UserID INT PRIMARY KEY,
    Firstname NVARCHAR(50),
    Lastname NVARCHAR(50),
    Username NVARCHAR(50)
);

CREATE TABLE SdAccounts (
    AccountID INT PRIMARY KEY,
    Name NVARCHAR(100),
    AccountTypeID INT,
    IsActive BIT,
    ContactID INT,
    TelNumberWork NVARCHAR(50),
    FaxNumberWork NVARCHAR(50),
    Email NVARCHAR(255)
);

CREATE TABLE SdContacts (
    ContactID INT PRIMARY KEY,
    Firstname NVARCHAR(50),
    Lastname NVARCHAR(50),
    EmailAddress NVARCHAR(255),
    TelNumberWork NVARCHAR(50),
    FaxNumberWork NVARCHAR(50),
    Title NVARCHAR(20),
    TelNumberCell NVARCHAR(50),
    ContactText1ID INT,
    ContactText2ID INT,
    AddressPostalCity NVARCHAR(100),
    AddressHomeCity NVARCHAR(100),
    Birthdate DATETIME,
    AnniversaryDate DATETIME,
    CountryID INT,
    MarketCategoryID INT
);

CREATE TABLE SdlRateNames (
    RateNameID INT PRIMARY KEY,
    Name NVARCHAR(100),
    IsActive BIT
);

CREATE TABLE SxAccountRates (
    AccountID INT,
    RateNameID INT,
    Commission DECIMAL(18,4)
);

CREATE TABLE GarletorProducts (
    ProductID INT PRIMARY KEY,
    Name NVARCHAR(100),
    Description NVARCHAR(255),
    ProductTypeID INT,
    CategoryID2 INT,
    CategoryID3 INT,
    CategoryID4 INT,
    CategoryID5 INT,
    SubCategoryID INT NOT NULL DEFAULT 0,
    SubCategoryID2 INT NOT NULL DEFAULT 0,
    SubCategoryID3 INT NOT NULL DEFAULT 0,
    SubCategoryID4 INT NOT NULL DEFAULT 0,
    SubCategoryID5 INT NOT NULL DEFAULT 0,
    IsActive BIT NOT NULL DEFAULT 1,
    IsHidden BIT NOT NULL DEFAULT 0,
    VenueID INT,
    IsBulkProduct BIT NOT NULL DEFAULT 0,
    IsSmallProduct BIT NOT NULL DEFAULT 0,
    IsRecipe BIT NOT NULL DEFAULT 0,
    StockItem BIT NOT NULL DEFAULT 0,
    IsTaxable BIT NOT NULL DEFAULT 0,
    MasterProductID INT,
    MeasurementTypeID INT NOT NULL DEFAULT 0,
    SalesQuantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    SmallUnitsProductID INT NOT NULL DEFAULT -1,
    CostPrice MONEY NOT NULL DEFAULT 0,
    Responsible_UserID INT,
    DispSequence INT,
    ProfitMargin DECIMAL(18,4),
    GLCode NVARCHAR(20),
    CostPerc DECIMAL(18,4)
);

CREATE TABLE GarletorProductTypes (
    ProductTypeID INT PRIMARY KEY,
    Name NVARCHAR(100),
    ProductTypeType INT,
    IsActive BIT NOT NULL DEFAULT 1,
    StorageAreas INT,
    Is24Hours BIT,
    Description NVARCHAR(255),
    GLCode NVARCHAR(50),
    MaxPax INT
);

CREATE TABLE GarletorSubCategories (
    SubCategoryID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE GarletorTaxes (
    TaxID INT PRIMARY KEY,
    Percentage DECIMAL(18,4)
);

CREATE TABLE SxProductTypeTax (
    ProductTypeID INT,
    TaxID INT
);

CREATE TABLE SdMonthRates (
    ProductID INT,
    RateNameID INT,
    MonthVal INT,
    YearVal INT,
    IsActive BIT NOT NULL DEFAULT 1,
    Unit NVARCHAR(4000)
);

CREATE TABLE GarletorStorageAreas (
    AreaID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

-- What is left of each delivery (or transfer, StockTransferID) into a storage area. BalanceAvail is in the product's
-- base units (ml, mg or units); UnitPrice is per unit of the product (per litre or kg for a bulk product, per bottle
-- of SalesQuantity ml for a measured one).
CREATE TABLE GarletorGoodsOnHand (
    ProductID INT,
    StorageAreaID INT,
    BalanceAvail DECIMAL(18,4),
    DateTimeReceived DATETIME,
    UnitPrice MONEY,
    StockTransferID INT
);

CREATE TABLE GarletorStockTransfer (
    StockTransferID INT PRIMARY KEY,
    TransferDate DATETIME,
    ProductID INT,
    Units DECIMAL(18,4),
    FromStorageAreaID INT,
    ToStorageAreaID INT,
    UserID INT
);

CREATE TABLE GarletorIssuedStock (
    ReceivingUserID INT,
    ProductID INT,
    Quantity DECIMAL(18,4) NOT NULL,
    StorageAreaID INT,
    DateIssued DATETIME,
    ProductName NVARCHAR(100),
    Measurement NVARCHAR(50),
    CostPrice MONEY NOT NULL DEFAULT 0,
    Reason NVARCHAR(255),
    RecipeID INT
);

CREATE TABLE GarletorStockLoss (
    ProductID INT,
    StorageAreaID INT,
    PosTabID INT,
    Quantity DECIMAL(18,4),
    DateCreated DATETIME,
    Reason NVARCHAR(255),
    TransactionID INT
);

CREATE TABLE GarletorStockTake (
    ProductID INT,
    StorageAreaID INT,
    BalanceAvailable DECIMAL(18,4) NOT NULL,
    UnitsRecorded DECIMAL(18,4) NOT NULL,
    StockTakeDateTime DATETIME,
    Reason NVARCHAR(255),
    CostPrice MONEY,
    VarianceCost MONEY
);

-- The ingredients of a recipe product, in the base units of each ingredient (ml, mg or units),
-- valid from DateEffective until a later version of the same recipe.
CREATE TABLE GarletorRecipeProducts (
    RecipeID INT,
    ProductID INT,
    Qty DECIMAL(18,4),
    DateEffective DATETIME
);

CREATE TABLE SdReservations (
    ReservationID INT PRIMARY KEY,
    VenueID INT,
    ProductID INT,
    Group_ReservationID INT,
    GroupName NVARCHAR(100),
    Adults INT,
    Child1 INT,
    Child2 INT,
    Child3 INT,
    DateArrival DATETIME,
    DateDepart DATETIME,
    IsActive BIT,
    IsConference BIT,
    IsConfRoom BIT,
    NoShow BIT,
    ContactID INT,
    Other_AccountID INT,
    Agent_AccountID INT,
    ReservationTypeID INT,
    Conf_ReservationID INT,
    Account_ContactID INT,
    ReservationStatusID INT,
    VoucherNo NVARCHAR(50),
    Cancel_UserID INT,
    DateCreated DATETIME,
    DepositAmount MONEY,
    DepositDate DATETIME,
    ChargeMaster BIT,
    ReferalID INT,
    CancelDate DATETIME,
    CancelReason NVARCHAR(255),
    MarketCategoryID INT,
    ReservationText3ID INT,
    ConferenceTypeID INT,
    Responsible_UserID INT,
    StartTime DATETIME,
    ETA DATETIME,
    Remarks NVARCHAR(1000),
    UserField1 NVARCHAR(255),
    UserField3 NVARCHAR(255),
    BalanceGuest MONEY,
    BalanceCompany MONEY,
    DepositPercentage DECIMAL(18,4),
    EndTime DATETIME,
    RateNameID INT,
    UserID INT,
    TempStorage BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdlReferals (
    ReferalID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE VIEW GarletorReferals AS SELECT * FROM SdlReferals;

CREATE TABLE GuestOnlineComments (
    DateCreated DATETIME,
    ContactID INT,
    ReservationID INT,
    Comments NVARCHAR(4000)
);

CREATE TABLE SdPosTabs (
    PosTabID INT PRIMARY KEY,
    Name NVARCHAR(100),
    Closed_Date DATETIME,
    ExternalReservationID INT,
    ExternalAccountID INT
);

CREATE TABLE SdTransactions (
    TransactionID INT PRIMARY KEY,
    ReservationID INT,
    AccountID INT,
    ContactID INT,
    ExpenseTypeID INT,
    Amount MONEY,
    Quantity DECIMAL(18,4),
    CostPrice MONEY,
    Comments NVARCHAR(500),
    DateCreated DATETIME,
    UserID INT,
    Originator_UserID INT,
    Cancel_TransactionID INT,
    CreditNote_InvoiceID INT,
    PosTabID INT,
    POSReceipt NVARCHAR(50),
    POSTerminalIDs INT,
    ProductID INT,
    LevyID INT,
    PaymentTypeID INT,
    Tax1 MONEY,
    DateEffective DATETIME,
    BankDate DATETIME,
    VenueID INT,
    Comm_TransactionID INT,
    IsIncome BIT,
    CommissionPaid BIT,
    Original_AccountID INT,
    Pastel_ExportID INT,
    ChangeReason NVARCHAR(255),
    Conf_ReservationID INT,
    TransferedFrom_ReservationID INT,
    Package_RateNameID INT,
    ChargedByUserID INT,
    Change_UserID INT,
    CashUpNumber INT,
    Reversed_CashUpNumber INT,
    DateCashedUp DATETIME,
    ForexCurrencyID INT,
    ForexAmount MONEY,
    UnitPrice MONEY,
    StorageAreaID INT,
    TerminalID INT,
    CategoryID INT,
    PosRuleCategoryID INT,
    POSRateRuleID INT,
    POSRateRuleLinkID INT,
    PromotionalValue MONEY,
    Tax2 MONEY,
    Tax3 MONEY,
    Tax4 MONEY,
    Tax5 MONEY,
    Tax1Perc DECIMAL(18,4),
    Tax2Perc DECIMAL(18,4),
    Tax3Perc DECIMAL(18,4),
    Tax4Perc DECIMAL(18,4),
    Tax5Perc DECIMAL(18,4),
    DateChanged DATETIME,
    MonthEndID INT,
    Reversed_MonthEndID INT,
    TipPaid BIT,
    TipPaidDate DATETIME,
    IsCashSale BIT NOT NULL DEFAULT 0,
    IsTransferred BIT NOT NULL DEFAULT 0
);

CREATE TABLE SdInvoices (
    InvoiceID INT PRIMARY KEY,
    IssueDate DATETIME,
    DateCreated DATETIME,
    UserID INT,
    ReservationID INT,
    AccountID INT,
    Comments NVARCHAR(500),
    IsCancelled BIT,
    CancelDate DATETIME,
    Cancel_UserID INT,
    CancelReason NVARCHAR(255),
    Conf_ReservationID INT,
    IsProforma BIT
);

CREATE TABLE SxInvoiceTransaction (
    InvoiceID INT,
    TransactionID INT,
    Amount MONEY,
    IsCancelled BIT,
    IsPayment BIT,
    IsAllocated BIT
);

CREATE TABLE SdlAccountTypes (
    AccountTypeID INT PRIMARY KEY
);

CREATE TABLE GarletorPaymentTypes (
    PaymentTypeID INT PRIMARY KEY,
    Name NVARCHAR(50),
    Description NVARCHAR(100),
    GLCode NVARCHAR(50)
);

CREATE VIEW SdlPaymentTypes AS SELECT * FROM GarletorPaymentTypes;

CREATE VIEW SdlProducts AS SELECT * FROM GarletorProducts;

CREATE VIEW SdlProductTypes AS SELECT * FROM GarletorProductTypes;

CREATE TABLE GarletorExpenseTypes (
    ExpenseTypeID INT PRIMARY KEY,
    Name NVARCHAR(100),
    IsActive BIT,
    ShowRefund BIT,
    IsPayment BIT,
    GLCode NVARCHAR(50)
);

CREATE VIEW SdlExpenseTypes AS SELECT * FROM GarletorExpenseTypes;

CREATE TABLE GarletorLevies (
    LevyID INT PRIMARY KEY,
    Name NVARCHAR(100),
    GLCode NVARCHAR(50)
);

CREATE VIEW SdlLevies AS SELECT * FROM GarletorLevies;

CREATE TABLE SxReservationContacts (
    ReservationID INT,
    ContactID INT
);

CREATE TABLE SdlReservationStatuses (
    ReservationStatusID INT PRIMARY KEY,
    Description NVARCHAR(100)
);

-- An accounting close: it exports the transactions up to CloseDate; they carry its ExportID in SdTransactions.Pastel_ExportID.
CREATE TABLE GarletorAccountingExports (
    ExportID INT PRIMARY KEY,
    CloseDate DATETIME
);

CREATE TABLE SdlReservationTypes (
    ReservationTypeID INT PRIMARY KEY,
    Code NVARCHAR(20),
    Description NVARCHAR(100),
    IsComplimentary BIT,
    IsActive BIT
);

CREATE VIEW GarletorReservationTypes AS SELECT * FROM SdlReservationTypes;

CREATE TABLE SdlConferenceTypes (
    ConferenceTypeID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE VIEW GarletorConferenceTypes AS SELECT * FROM SdlConferenceTypes;

CREATE TABLE SdlMarketCategories (
    MarketCategoryID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE SdlContactText1s (
    ContactText1ID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE SdlContactText2s (
    ContactText2ID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE SdlReservationText3s (
    ReservationText3ID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE SxConsCashup (
    ConsCashUpNumber INT,
    CashUpNumber INT,
    DateCashedUp DATETIME
);

CREATE TABLE GarletorCurrencies (
    CurrencyID INT PRIMARY KEY,
    Symbol NVARCHAR(10)
);

CREATE TABLE GarletorGoodsReceivedHeader (
    OrderNumber NVARCHAR(50) PRIMARY KEY,
    DateTimeReceived DATETIME,
    InvoiceNumber NVARCHAR(50),
    SupplierID INT,
    StorageAreaID INT,
    ReceivingUserID INT,
    DiscountAmount MONEY,
    DiscountIncTax BIT,
    DeliveryCost MONEY,
    DeliveryCostInclTax BIT,
    InvoiceAmount MONEY,
    InvTaxTotal MONEY,
    CurrencyNumber INT,
    ForeignRate DECIMAL(18,4),
    Pastel_ExportID INT
);

CREATE VIEW SdlGoodsReceivedHeader AS SELECT * FROM GarletorGoodsReceivedHeader;

CREATE TABLE GarletorGoodsReceivedDetail (
    OrderNumber NVARCHAR(50),
    ProductID INT,
    UnitPrice MONEY,
    NumUnitsReceived DECIMAL(18,4),
    NumUnitsReturned DECIMAL(18,4) NOT NULL DEFAULT 0,
    TaxPerc DECIMAL(18,4)
);

CREATE VIEW SdlGoodsReceivedDetail AS SELECT * FROM GarletorGoodsReceivedDetail;

CREATE TABLE GarletorPOSRevenueCentres (
    POSRevenueID INT PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE SdPOSTerminals (
    TerminalNo INT PRIMARY KEY,
    RevGroup INT
);

-- A revenue centre's income budget for one month (CalcBudgets).
CREATE TABLE GarletorBudgets (
    POSRevenueID INT,
    YearVal INT,
    MonthVal INT,
    Amount MONEY
);

CREATE TABLE SxPOSRateRules (
    LinkID INT,
    ReplaceValue2 DECIMAL(18,4)
);

-- A month end: MonthEndDate is the last second of the month (yyyy-MM-dd 23:59:59).
CREATE TABLE GarletorMonthEnds (
    MonthEndID INT PRIMARY KEY,
    MonthEndDate DATETIME,
    OpenBalance MONEY
);

-- A day end (sales reconciliation).
CREATE TABLE SdSalesRecon (
    SalesReconID INT PRIMARY KEY,
    SalesReconDate DATETIME
);

CREATE TABLE SlCountries (
    CountryID INT PRIMARY KEY,
    Name NVARCHAR(100)
);
