using System;
using System.Collections.Generic;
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
    }
}
