using System;
using System.Collections.Generic;
using System.Linq;
using GarletorUtils.Enums;
using GarletorUtils.Structs;

namespace GarletorUtils
{
    /// <summary>
    /// The accounting summary export of a day end or month end: the rows the host shows and prints.
    /// </summary>
    public class DayEndAnalysisClass
    {
        /// <summary>
        /// One row of the export. A Debtor starting with "+" heads a collapsed group, one starting with "-" an expanded one.
        /// </summary>
        [Serializable]
        public class AccountingSummaryExportRow
        {
            public string Debtor;
            public string GLCode;
            public string GLDescription;
            public string Folio;
            public string EffectiveDate;
            public string BankDate;
            public string CaptureDate;
            public string ExclTax;
            public string Tax;
            public string InclTax;
            public string TaxPercentage;
            public string TotalCredit;
            public string SubRowDropDownName;
            public bool FontBold;
            public TagStruct Tag;
        }

        public class AccountingSummaryExportModel
        {
            public List<AccountingSummaryExportRow> Rows = new List<AccountingSummaryExportRow>();
        }

        /// <summary>
        /// What the host prints: the export's rows, and the detail rows of each row, found by the row's Tag.Description
        /// in their SubRowDropDownName.
        /// </summary>
        public class AccountingSummaryExportPrintingData
        {
            public AccountingSummaryExportModel itemData = new AccountingSummaryExportModel();
            public List<List<AccountingSummaryExportRow>> SubItemData = new List<List<AccountingSummaryExportRow>>();
        }

        /// <summary>
        /// The summary rows of an export, each a collapsed group ("+" before its debtor) that the detail rows of its
        /// transactions open under: sales per GL code and tax percentage, expenses per GL code, payments per GL code (deposits,
        /// those effective after the close date, apart; payments made, type 20 on no invoice, apart), and the goods received
        /// as general expenses, cost of sales with and without tax, delivery fees and discounts.
        /// For a month end only the transactions it holds or reverses count.
        /// </summary>
        public static AccountingSummaryExportModel AccountingSummaryExportPrintReport(AccountingExportStruct pData, int pMonthEndID, ReportAccountingType pAccountingType)
        {
            AccountingSummaryExportModel lModel = new AccountingSummaryExportModel();
            List<AccountingTransStruct> lTransactions = pData.Transactions.Where(t => pAccountingType == ReportAccountingType.BestGuess || t.ReconID == pMonthEndID || t.IsReversal).ToList();
            string lDebtor = pData.Balances.Debtor;

            foreach (var lSales in lTransactions.Where(t => t.PaymentTypeID <= 0 && t.ExpenseTypeID <= 0).GroupBy(t => new { t.GLCode, t.TaxPercentage }))
            {
                decimal lAmount = lSales.Sum(t => t.Amount);
                decimal lTax = lSales.Sum(t => t.TaxAmount);
                lModel.Rows.Add(summaryRow(lDebtor, lSales.Key.GLCode, lSales.First().Description, lAmount - lTax, lTax, lAmount, lSales.Key.TaxPercentage.ToString("0.00"),
                    new TagStruct { GLCode = lSales.Key.GLCode, TaxPercentage = lSales.Key.TaxPercentage, IsSalesSection = true }));
            }
            foreach (var lExpenses in lTransactions.Where(t => t.ExpenseTypeID > 0 && t.PaymentTypeID <= 0 && t.ExpenseTypeID != 24).GroupBy(t => t.GLCode))
            {
                decimal lAmount = lExpenses.Sum(t => t.Amount);
                lModel.Rows.Add(summaryRow(lDebtor, lExpenses.Key, lExpenses.First().Description, null, null, lAmount, null,
                    new TagStruct { GLCode = lExpenses.Key, IsExpense = true, IsExpenseSection = true }));
            }
            foreach (var lPayments in lTransactions.Where(t => t.PaymentTypeID > 0)
                .GroupBy(t => new { t.GLCode, IsDeposit = pData.Balances.CloseDate < t.EffectiveDate.Date, IsPaymentMade = t.PaymentTypeID == 20 && t.InvoiceID <= 0 })
                .OrderBy(g => g.Key.IsDeposit))
            {
                string lPaymentDebtor = lPayments.Key.IsDeposit && !string.IsNullOrEmpty(GarletorCache.ActiveVenue.PastelDepositCode) ? GarletorCache.ActiveVenue.PastelDepositCode : lDebtor;
                lModel.Rows.Add(summaryRow(lPaymentDebtor, lPayments.Key.GLCode, lPayments.First().Description, null, null, null, null,
                    new TagStruct { GLCode = lPayments.Key.GLCode, IsPayment = true, IsDeposit = lPayments.Key.IsDeposit, IsPaymentMade = lPayments.Key.IsPaymentMade }, lPayments.Sum(t => t.Amount)));
            }

            decimal lGeneral = 0, lGeneralTax = 0, lTaxed = 0, lTaxedTax = 0, lUntaxed = 0;
            foreach (GRVDetail lDetail in pData.GRVInvoices.SelectMany(g => g.Details))
            {
                decimal lExcl = lDetail.UnitPrice * (lDetail.UnitsReceived - lDetail.UnitsReturned) + lDetail.Discount;
                decimal lIncl = lExcl * (decimal)((100 + lDetail.TaxPercentage) / 100);
                if (GarletorCache.IsGeneralExpense(lDetail.ProductID))
                {
                    lGeneral += lIncl;
                    lGeneralTax += lIncl - lExcl;
                }
                else if (lDetail.TaxPercentage == 0)
                {
                    lUntaxed += lExcl;
                }
                else
                {
                    lTaxed += lIncl;
                    lTaxedTax += lIncl - lExcl;
                }
            }
            addSupplierRow(lModel, "General Expenses", lGeneral, lGeneralTax);
            addSupplierRow(lModel, "C.O.S. (Incl Tax)", lTaxed, lTaxedTax);
            addSupplierRow(lModel, "C.O.S. (Excl Tax)", lUntaxed, 0);
            addSupplierRow(lModel, "Delivery Fee", pData.GRVInvoices.Sum(g => g.DeliveryFee), 0);
            addSupplierRow(lModel, "Discount", pData.GRVInvoices.Sum(g => g.Discount), 0);
            return lModel;
        }

        private static void addSupplierRow(AccountingSummaryExportModel pModel, string pName, decimal pBalance, decimal pTax)
        {
            if (pBalance != 0)
            {
                pModel.Rows.Add(summaryRow(pName, "Suppliers", "", null, pTax, null, null, new TagStruct { GLCode = "Suppliers" }, pBalance));
            }
        }

        private static AccountingSummaryExportRow summaryRow(string pDebtor, string pGLCode, string pGLDescription, decimal? pExclTax, decimal? pTax, decimal? pInclTax,
            string pTaxPercentage, TagStruct pTag, decimal? pTotalCredit = null)
        {
            pTag.Description = pGLDescription;
            return new AccountingSummaryExportRow
            {
                Debtor = "+" + pDebtor,
                GLCode = pGLCode,
                GLDescription = pGLDescription,
                Folio = string.Empty,
                EffectiveDate = string.Empty,
                BankDate = string.Empty,
                CaptureDate = string.Empty,
                ExclTax = pExclTax.HasValue ? pExclTax.Value.ToString("0.00") : string.Empty,
                Tax = pTax.HasValue ? pTax.Value.ToString("0.00") : string.Empty,
                InclTax = pInclTax.HasValue ? pInclTax.Value.ToString("0.00") : string.Empty,
                TaxPercentage = pTaxPercentage,
                TotalCredit = (pTotalCredit ?? pInclTax ?? 0).ToString("0.00"),
                FontBold = true,
                Tag = pTag
            };
        }
    }
}
