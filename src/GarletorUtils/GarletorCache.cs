using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using GarletorUtils.Enums;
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

        /// <summary>
        /// A selling price split into its amount excluding tax and the gross profit on a cost price.
        /// </summary>
        public struct CalculationType
        {
            public decimal mGpAmount;
            public decimal mGpPercentage;
            public decimal mPriceExcl;
        }

        private static GarletorVenue mActiveVenue;
        private static List<AccountsStruct> mAccounts;
        private static List<SdhRateName> mRateNames;
        private static List<GarletorPaymentType> mPaymentTypes;
        private static List<SdhProduct> mProducts;
        private static List<SdhProductType> mProductTypes;
        private static List<GarletorUser> mUsers;
        private static List<GarletorExpenseType> mExpenseTypes;
        private static List<SdlReservationType> mResTypes;
        private static List<SdlReferal> mReferals;
        private static List<SdhCurrency> mCurrencies;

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

        public static List<GarletorExpenseType> ExpenseTypes
        {
            get
            {
                if (mExpenseTypes == null)
                {
                    mExpenseTypes = new List<GarletorExpenseType>();
                    foreach (DataRow lRow in getRows("SELECT ExpenseTypeID, Name, IsActive, ShowRefund FROM GarletorExpenseTypes ORDER BY ExpenseTypeID"))
                    {
                        mExpenseTypes.Add(new GarletorExpenseType { ExpenseTypeID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]), IsActive = Utils.SQLGetObjectBoolean(lRow[2]), ShowAsRefund = Utils.SQLGetObjectBoolean(lRow[3]) });
                    }
                }
                return mExpenseTypes;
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
        /// The products of the active venue and those of no venue, in their display order.
        /// </summary>
        public static List<SdhProduct> Products
        {
            get
            {
                if (mProducts == null)
                {
                    mProducts = new List<SdhProduct>();
                    foreach (DataRow lRow in getRows("SELECT ProductID, Name, Description, IsActive, ProductTypeID, CostPerc, IsHidden, VenueID FROM GarletorProducts WHERE VenueID IS NULL OR VenueID = " + ActiveVenue.VenueID.ToString() + " ORDER BY DispSequence, ProductID"))
                    {
                        mProducts.Add(new SdhProduct { ProductID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]), Description = Utils.SQLObjectGetString(lRow[2]), IsActive = Utils.SQLGetObjectBoolean(lRow[3]), ProductTypeID = Utils.SQLObjectGetId(lRow[4]), CostPerc = Utils.SQLObjectGetDecimal(lRow[5]), IsHidden = Utils.SQLGetObjectBoolean(lRow[6]), VenueID = Utils.SQLObjectGetId(lRow[7]) });
                    }
                }
                return mProducts;
            }
        }

        public static List<SdhProductType> ProductTypes
        {
            get
            {
                if (mProductTypes == null)
                {
                    mProductTypes = new List<SdhProductType>();
                    foreach (DataRow lRow in getRows("SELECT ProductTypeID, Name, IsActive, Is24Hours, ProductTypeType, MaxPax FROM GarletorProductTypes ORDER BY Name"))
                    {
                        ProductTypeTypes lProductTypeType = (ProductTypeTypes)Utils.SQLObjectGetId(lRow[4]);
                        mProductTypes.Add(new SdhProductType { ProductTypeID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]), IsActive = Utils.SQLGetObjectBoolean(lRow[2]), Is24Hours = Utils.SQLGetObjectBoolean(lRow[3]), ProductTypeType = lProductTypeType, IsAccommodation = lProductTypeType == ProductTypeTypes.Accommodation, MaxPax = Math.Max(Utils.SQLObjectGetId(lRow[5]), 0) });
                    }
                }
                return mProductTypes;
            }
        }

        public static List<GarletorUser> Users
        {
            get
            {
                if (mUsers == null)
                {
                    mUsers = new List<GarletorUser>();
                    foreach (DataRow lRow in getRows("SELECT UserID FROM SdUsers ORDER BY UserID"))
                    {
                        mUsers.Add(new GarletorUser { UserID = Utils.SQLObjectGetId(lRow[0]) });
                    }
                }
                return mUsers;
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
        /// The reservation types (complimentary, full board …), by code.
        /// </summary>
        public static List<SdlReservationType> ResTypes
        {
            get
            {
                if (mResTypes == null)
                {
                    mResTypes = new List<SdlReservationType>();
                    foreach (DataRow lRow in getRows("SELECT ReservationTypeID, Code FROM SdlReservationTypes ORDER BY Code"))
                    {
                        mResTypes.Add(new SdlReservationType { ReservationTypeID = Utils.SQLObjectGetId(lRow[0]), Code = Utils.SQLObjectGetString(lRow[1]) });
                    }
                }
                return mResTypes;
            }
        }

        /// <summary>
        /// The sources of business (referrals) that a reservation can name, by name.
        /// </summary>
        public static List<SdlReferal> Referals
        {
            get
            {
                if (mReferals == null)
                {
                    mReferals = new List<SdlReferal>();
                    foreach (DataRow lRow in getRows("SELECT ReferalID, Name FROM SdlReferals ORDER BY Name"))
                    {
                        mReferals.Add(new SdlReferal { ReferalID = Utils.SQLObjectGetId(lRow[0]), Name = Utils.SQLObjectGetString(lRow[1]) });
                    }
                }
                return mReferals;
            }
        }

        /// <summary>
        /// Whether a product is a conference venue: its product type is of the conference kind.
        /// </summary>
        public static bool IsConference(int pProductID)
        {
            return isProductOfKind(pProductID, ProductTypeTypes.Conference);
        }

        public static string GetExpenseTypeName(int pExpenseTypeID)
        {
            return firstString("SELECT Name FROM GarletorExpenseTypes WHERE ExpenseTypeID = " + pExpenseTypeID.ToString());
        }

        public static string GetPaymentTypeName(int pPaymentTypeID)
        {
            return firstString("SELECT Name FROM GarletorPaymentTypes WHERE PaymentTypeID = " + pPaymentTypeID.ToString());
        }

        public static string GetPaymentTypeDescription(int pPaymentTypeID)
        {
            return firstString("SELECT Description FROM GarletorPaymentTypes WHERE PaymentTypeID = " + pPaymentTypeID.ToString());
        }

        public static string GetLevyName(int pLevyID)
        {
            return firstString("SELECT Name FROM GarletorLevies WHERE LevyID = " + pLevyID.ToString());
        }

        /// <summary>
        /// The country with the id written as text; a country with no name when there is none.
        /// </summary>
        public static Country CountryGet(string pCountryID)
        {
            int lCountryID;
            int.TryParse(pCountryID, out lCountryID);
            return new Country { CountryID = lCountryID, Name = firstString("SELECT Name FROM " + GetSharedTableName("SlCountries") + " WHERE CountryID = " + lCountryID.ToString()) };
        }

        /// <summary>
        /// Whether a product is a room: its product type is of the accommodation kind.
        /// </summary>
        public static bool IsAccommodation(int pProductID)
        {
            return isProductOfKind(pProductID, ProductTypeTypes.Accommodation);
        }

        /// <summary>
        /// Whether a product type holds rooms (is of the accommodation kind).
        /// </summary>
        public static bool IsTypeAccommodation(int pProductTypeID)
        {
            SdhProductType lProductType = ProductTypes.Find(t => t.ProductTypeID == pProductTypeID);
            return lProductType != null && lProductType.IsAccommodation;
        }

        /// <summary>
        /// The most guests one product (room) of the product type sleeps; 0 for an unknown type.
        /// </summary>
        public static int GetMaxPax(int pProductTypeID)
        {
            SdhProductType lProductType = ProductTypes.Find(t => t.ProductTypeID == pProductTypeID);
            return lProductType == null ? 0 : lProductType.MaxPax;
        }

        /// <summary>
        /// True when an amount rounds to zero cents.
        /// </summary>
        public static bool IsZero(decimal pAmount)
        {
            return decimal.Round(pAmount, 2) == 0;
        }

        /// <summary>
        /// The name a contact is shown by: first name and surname.
        /// </summary>
        public static string DisplayName(GarletorContact pContact)
        {
            return (pContact.Firstname + " " + pContact.Lastname).Trim();
        }

        /// <summary>
        /// The foreign currencies the venue takes.
        /// </summary>
        public static List<SdhCurrency> Currencies
        {
            get
            {
                if (mCurrencies == null)
                {
                    mCurrencies = new List<SdhCurrency>();
                    foreach (DataRow lRow in getRows("SELECT CurrencyID, Symbol FROM GarletorCurrencies ORDER BY CurrencyID"))
                    {
                        int lCurrencyID = Utils.SQLObjectGetId(lRow[0]);
                        mCurrencies.Add(new SdhCurrency { CurrencyID = lCurrencyID, CurrencyNumber = lCurrencyID, Symbol = Utils.SQLObjectGetString(lRow[1]) });
                    }
                }
                return mCurrencies;
            }
        }

        /// <summary>
        /// The expense types that are paid out of the till, as a list for SQL's IN: "(6,14)"; "(-1)" when there are none.
        /// </summary>
        public static string GetExpensePayments()
        {
            List<string> lIDs = new List<string>();
            foreach (DataRow lRow in getRows("SELECT ExpenseTypeID FROM GarletorExpenseTypes WHERE IsPayment = 1 ORDER BY ExpenseTypeID"))
            {
                lIDs.Add(Utils.SQLObjectGetId(lRow[0]).ToString());
            }
            return "(" + (lIDs.Count > 0 ? string.Join(",", lIDs) : "-1") + ")";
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
            mProducts = null;
            mProductTypes = null;
            mUsers = null;
            mExpenseTypes = null;
            mResTypes = null;
            mReferals = null;
            mCurrencies = null;
            foreach (DataRow lRow in getRows("SELECT VenueID, Name, CurrencySymbol, DefaultRateNameID, ContactText1, ContactText2, ReservationText1, ReservationText2, ReservationText3, ReservationText4, ExportPath, PastelDepositCode, Child1Text, Child2Text, Child3Text FROM SdVenues WHERE VenueID = " + pVenueID.ToString()))
            {
                mActiveVenue = new GarletorVenue
                {
                    VenueID = Utils.SQLObjectGetId(lRow[0]),
                    Name = Utils.SQLObjectGetString(lRow[1]),
                    CurrencySymbol = Utils.SQLObjectGetString(lRow[2]),
                    DefaultRateNameID = Utils.SQLObjectGetId(lRow[3]),
                    ContactText1 = Utils.SQLObjectGetString(lRow[4]),
                    ContactText2 = Utils.SQLObjectGetString(lRow[5]),
                    ReservationText1 = Utils.SQLObjectGetString(lRow[6]),
                    ReservationText2 = Utils.SQLObjectGetString(lRow[7]),
                    ReservationText3 = Utils.SQLObjectGetString(lRow[8]),
                    ReservationText4 = Utils.SQLObjectGetString(lRow[9]),
                    ExportPath = Utils.SQLObjectGetString(lRow[10]),
                    PastelDepositCode = Utils.SQLObjectGetString(lRow[11]),
                    Child1Text = Utils.SQLObjectGetString(lRow[12]),
                    Child2Text = Utils.SQLObjectGetString(lRow[13]),
                    Child3Text = Utils.SQLObjectGetString(lRow[14])
                };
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
        /// A copy of pObject that shares nothing with it.
        /// </summary>
        public static T DeepCopy<T>(T pObject)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(pObject));
        }

        /// <summary>
        /// True when the product is bought as a general expense: received goods that do not go into stock.
        /// </summary>
        public static bool IsGeneralExpense(int pProductID)
        {
            SdhProduct lProduct = GetProduct(pProductID);
            return lProduct != null && !lProduct.IsStockItem;
        }

        /// <summary>
        /// True when the expense type is one that pays money back (shown as a refund).
        /// </summary>
        public static bool IsRefund(int pExpenseTypeID)
        {
            return ExpenseTypes.Exists(e => e.ExpenseTypeID == pExpenseTypeID && e.ShowAsRefund);
        }

        /// <summary>
        /// SQL predicate that holds for the deposits among the transactions of pTableName (a table name or alias):
        /// payments taken before the day they take effect on.
        /// </summary>
        public static string GetIsDepositString(string pTableName)
        {
            return "(" + pTableName + ".PaymentTypeID IS NOT NULL AND " + pTableName + ".Amount < 0 AND " +
                Utils.SQLSetDateNoTimeStr(pTableName + ".DateEffective") + " > " + Utils.SQLSetDateNoTimeStr(pTableName + ".DateCreated") + ")";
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

        /// <summary>
        /// The product with this id, or null when there is none.
        /// </summary>
        public static SdhProduct GetProduct(int pProductID)
        {
            DataRowCollection lRows = getRows("SELECT ProductID, Name, Description, IsActive, ProductTypeID, IsBulkProduct, IsSmallProduct, IsRecipe, StockItem, MasterProductID, MeasurementTypeID, SalesQuantity, SmallUnitsProductID, CostPrice," +
                " CategoryID2, CategoryID3, CategoryID4, CategoryID5, SubCategoryID, SubCategoryID2, SubCategoryID3, SubCategoryID4, SubCategoryID5 FROM GarletorProducts WHERE ProductID = " + pProductID.ToString());
            if (lRows.Count == 0)
            {
                return null;
            }
            DataRow lRow = lRows[0];
            return new SdhProduct
            {
                ProductID = Utils.SQLObjectGetId(lRow[0]),
                Name = Utils.SQLObjectGetString(lRow[1]),
                Description = Utils.SQLObjectGetString(lRow[2]),
                IsActive = Utils.SQLGetObjectBoolean(lRow[3]),
                ProductTypeID = Utils.SQLObjectGetId(lRow[4]),
                IsBulkProduct = Utils.SQLGetObjectBoolean(lRow[5]),
                IsSmallProduct = Utils.SQLGetObjectBoolean(lRow[6]),
                IsRecipe = Utils.SQLGetObjectBoolean(lRow[7]),
                IsStockItem = Utils.SQLGetObjectBoolean(lRow[8]),
                MasterProductID = Utils.SQLObjectGetId(lRow[9]),
                MeasurementTypeID = Utils.SQLObjectGetId(lRow[10]),
                SalesQuantity = Utils.SQLObjectGetDecimal(lRow[11]),
                SmallUnitsProductID = Utils.SQLObjectGetId(lRow[12]),
                CostPrice = Utils.SQLObjectGetDecimal(lRow[13]),
                CategoryID2 = nullableId(lRow[14]),
                CategoryID3 = nullableId(lRow[15]),
                CategoryID4 = nullableId(lRow[16]),
                CategoryID5 = nullableId(lRow[17]),
                SubCategoryID = Utils.SQLObjectGetId(lRow[18]),
                SubCategoryID2 = Utils.SQLObjectGetId(lRow[19]),
                SubCategoryID3 = Utils.SQLObjectGetId(lRow[20]),
                SubCategoryID4 = Utils.SQLObjectGetId(lRow[21]),
                SubCategoryID5 = Utils.SQLObjectGetId(lRow[22])
            };
        }

        /// <summary>
        /// Splits pUnits (whole and part units of pProduct) into the whole units, left in pUnits, and the part unit counted
        /// in its smaller-unit product (a tot of a bottle, a slice of a cake), put in pFractionUnits. pSmallerUnitProduct is
        /// loaded when the caller has not. Without a smaller-unit product nothing is split.
        /// </summary>
        public static void doStockProductFractionUnits(SdhProduct pProduct, ref decimal pUnits, ref decimal pFractionUnits, ref SdhProduct pSmallerUnitProduct)
        {
            pFractionUnits = 0;
            if (pSmallerUnitProduct == null && pProduct.SmallUnitsProductID > 0)
            {
                pSmallerUnitProduct = GetProduct(pProduct.SmallUnitsProductID);
            }
            if (pSmallerUnitProduct == null)
            {
                return;
            }
            decimal lWholeUnits = Math.Truncate(pUnits);
            decimal lSmallerSize = pSmallerUnitProduct.SalesQuantity > 0 ? pSmallerUnitProduct.SalesQuantity : 1;
            pFractionUnits = (pUnits - lWholeUnits) * pProduct.baseUnitsPerUnit() / lSmallerSize;
            pUnits = lWholeUnits;
        }

        /// <summary>
        /// What one unit of the product is, as shown after "x": "Units", "750 ml", "1 litre", "500 g", "1 kg".
        /// </summary>
        public static string GetProductMeasurementString(SdhProduct pProduct)
        {
            decimal lSize = pProduct.baseUnitsPerUnit();
            switch ((MeasurementTypes)pProduct.MeasurementTypeID)
            {
                case MeasurementTypes.Millilitres:
                    return lSize >= 1000 ? (lSize / 1000).ToString("0.####") + " litre" : lSize.ToString("0.####") + " ml";
                case MeasurementTypes.Milligrams:
                    if (lSize >= 1000000)
                    {
                        return (lSize / 1000000).ToString("0.####") + " kg";
                    }
                    return lSize >= 1000 ? (lSize / 1000).ToString("0.####") + " g" : lSize.ToString("0.####") + " mg";
                default:
                    return "Units";
            }
        }

        public static MeasurementTypes GetProductMeasurementType(int pProductID)
        {
            SdhProduct lProduct = GetProduct(pProductID);
            return lProduct == null ? MeasurementTypes.Units : (MeasurementTypes)lProduct.MeasurementTypeID;
        }

        /// <summary>
        /// The average cost per unit of the product's goods on hand in all storage areas, over a balance of pBalance base units.
        /// </summary>
        public static decimal GetAvgPrice(SdhProduct pProduct, decimal pBalance)
        {
            if (pBalance == 0)
            {
                return 0;
            }
            DataRowCollection lRows = getRows("SELECT SUM(BalanceAvail * UnitPrice) FROM GarletorGoodsOnHand WHERE BalanceAvail > 0 AND ProductID = " + pProduct.ProductID.ToString());
            return Utils.SQLObjectGetDecimal(lRows[0][0]) / pBalance;
        }

        /// <summary>
        /// The name of an account (company, agent or supplier); "" when there is none with that id.
        /// </summary>
        public static string GetAccountName(int pAccountID)
        {
            return firstString("SELECT Name FROM " + GetSharedTableName("SdAccounts") + " WHERE AccountID = " + pAccountID.ToString());
        }

        public static string GetStorageAreaName(int pStorageAreaID)
        {
            return firstString("SELECT Name FROM GarletorStorageAreas WHERE AreaID = " + pStorageAreaID.ToString());
        }

        public static string GetProductTypeNameFromProductTypeID(int pProductTypeID)
        {
            return firstString("SELECT Name FROM GarletorProductTypes WHERE ProductTypeID = " + pProductTypeID.ToString());
        }

        public static string GetProductTypeNameFromProductID(int pProductID)
        {
            SdhProduct lProduct = GetProduct(pProductID);
            return lProduct == null ? "" : GetProductTypeNameFromProductTypeID(lProduct.ProductTypeID);
        }

        /// <summary>
        /// A selling price split by the tax percentage when it includes tax, with the gross profit on pCostPrice.
        /// </summary>
        public static CalculationType CalculateAmountsFromPriceIncl(decimal pPriceIncl, decimal pCostPrice, decimal pTaxPercentage, bool pIsPriceIncl)
        {
            CalculationType lCalc = new CalculationType();
            lCalc.mPriceExcl = pIsPriceIncl ? pPriceIncl / (1 + pTaxPercentage / 100) : pPriceIncl;
            lCalc.mGpAmount = lCalc.mPriceExcl - pCostPrice;
            lCalc.mGpPercentage = lCalc.mPriceExcl == 0 ? 0 : lCalc.mGpAmount / lCalc.mPriceExcl * 100;
            return lCalc;
        }

        public static string GetUserFirstLastName(int pUserID)
        {
            return firstString("SELECT ISNULL(Firstname, '') + ' ' + ISNULL(Lastname, '') FROM SdUsers WHERE UserID = " + pUserID.ToString()).Trim();
        }

        /// <summary>
        /// The name a user is shown by: first and last name, or the user name when those are empty.
        /// </summary>
        public static string UserDisplayName(int pUserID)
        {
            string lName = GetUserFirstLastName(pUserID);
            return lName.Length > 0 ? lName : firstString("SELECT Username FROM SdUsers WHERE UserID = " + pUserID.ToString());
        }

        private static bool isProductOfKind(int pProductID, ProductTypeTypes pKind)
        {
            SdhProduct lProduct = Products.Find(p => p.ProductID == pProductID);
            return lProduct != null && ProductTypes.Exists(t => t.ProductTypeID == lProduct.ProductTypeID && t.ProductTypeType == pKind);
        }

        private static int? nullableId(object pValue)
        {
            return pValue == DBNull.Value ? (int?)null : Convert.ToInt32(pValue);
        }

        /// <summary>
        /// The first value that pSQL gives, as text; "" when it gives no row.
        /// </summary>
        internal static string firstString(string pSQL)
        {
            DataRowCollection lRows = getRows(pSQL);
            return lRows.Count == 0 ? "" : Utils.SQLObjectGetString(lRows[0][0]);
        }

        private static DataRowCollection getRows(string pSQL)
        {
            return HelperClass.GetDataSetTable(HelperClass.GetDataSet1(pSQL)).Rows;
        }
    }
}
