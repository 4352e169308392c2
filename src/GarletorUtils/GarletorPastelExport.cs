using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The export of a month end (or a day end) to Pastel: its transactions as Pastel import files, one line per entry
    /// with the GL code, date, reference, description and amount. The Get…SQLWhere clauses select the transactions of
    /// each kind from SdTransactions; each starts with WHERE and names the table's columns as SdTransactions.Column.
    /// A month end holds the transactions with its MonthEndID and reverses those with its Reversed_MonthEndID; a day end
    /// holds the active venue's transactions effective on its day and reverses those cancelled on it. A sale takes the GL
    /// code of its product's type; a levy, expense or payment the GL code of its levy, expense type or payment type.
    /// </summary>
    public class GarletorPastelExport
    {
        private const string cChargesSQL = "SdTransactions.ProductID IS NOT NULL";
        private const string cLeviesSQL = "SdTransactions.LevyID IS NOT NULL";
        private const string cExpensesSQL = "SdTransactions.ExpenseTypeID IS NOT NULL";
        private const string cPaymentsSQL = "SdTransactions.PaymentTypeID IS NOT NULL";

        private readonly int mExportID;
        private readonly DateTime mDate;
        private readonly bool mIsDayEnd;

        /// <summary>
        /// pExportID is the MonthEndID of a month end, or with pIsDayEnd the SalesReconID of a day end; pDate is its date.
        /// </summary>
        public GarletorPastelExport(int pExportID, DateTime pDate, bool pIsDayEnd = false)
        {
            mExportID = pExportID;
            mDate = pDate;
            mIsDayEnd = pIsDayEnd;
        }

        public static string GetChargesSQLWhere(int pFromMonthEndID, int pToMonthEndID)
        {
            return "WHERE " + monthEndRange("SdTransactions.MonthEndID", pFromMonthEndID, pToMonthEndID) + " AND " + cChargesSQL;
        }

        public static string GetLeviesSQLWhere(int pFromMonthEndID, int pToMonthEndID)
        {
            return "WHERE " + monthEndRange("SdTransactions.MonthEndID", pFromMonthEndID, pToMonthEndID) + " AND " + cLeviesSQL;
        }

        public static string GetExpensesSQLWhere(int pFromMonthEndID, int pToMonthEndID)
        {
            return "WHERE " + monthEndRange("SdTransactions.MonthEndID", pFromMonthEndID, pToMonthEndID) + " AND " + cExpensesSQL;
        }

        public static string GetPaymentsSQLWhere(int pFromMonthEndID, int pToMonthEndID)
        {
            return "WHERE " + monthEndRange("SdTransactions.MonthEndID", pFromMonthEndID, pToMonthEndID) + " AND " + cPaymentsSQL;
        }

        public static string GetReversalsSQLWhere(int pFromMonthEndID, int pToMonthEndID)
        {
            return "WHERE " + monthEndRange("SdTransactions.Reversed_MonthEndID", pFromMonthEndID, pToMonthEndID);
        }

        /// <summary>
        /// The clauses of this export. Those of a day end compare dates with the parameter @DateChanged, the day's date.
        /// </summary>
        public string GetChargesSQLWhere()
        {
            return "WHERE " + period() + " AND " + cChargesSQL;
        }

        public string GetLeviesSQLWhere()
        {
            return "WHERE " + period() + " AND " + cLeviesSQL;
        }

        public string GetExpensesSQLWhere()
        {
            return "WHERE " + period() + " AND " + cExpensesSQL;
        }

        public string GetPaymentsSQLWhere()
        {
            return "WHERE " + period() + " AND " + cPaymentsSQL;
        }

        public string GetReversalsSQLWhere()
        {
            if (mIsDayEnd)
            {
                return "WHERE SdTransactions.Cancel_TransactionID IS NOT NULL AND " + onDay("SdTransactions.DateChanged");
            }
            return "WHERE SdTransactions.Reversed_MonthEndID=" + mExportID.ToString();
        }

        /// <summary>
        /// Writes the export's transactions into the venue's export folder, one file per kind (sales, levies, expenses,
        /// payments, reversals) named after the export. The reference of an entry is its folio, or its account for
        /// transactions on an account; with pGroupAccounts every transaction on an account, of a reservation or not, takes
        /// the account and the lines are ordered by reference. With pSummarise the entries of one GL code and reference
        /// become one line on the export's date. pCreateFolder makes the export folder when it does not exist.
        /// Returns false with the reason in pErrMsg when nothing could be written.
        /// </summary>
        public bool Export(bool pSummarise, bool pGroupAccounts, ref string pErrMsg, bool pCreateFolder)
        {
            string lFolder = GarletorCache.ActiveVenue.ExportPath;
            if (string.IsNullOrEmpty(lFolder))
            {
                pErrMsg = "The venue has no export path.";
                return false;
            }
            if (!Directory.Exists(lFolder))
            {
                if (!pCreateFolder)
                {
                    pErrMsg = "The export path " + lFolder + " does not exist.";
                    return false;
                }
                Directory.CreateDirectory(lFolder);
            }

            string[] lKinds = { "Sales", "Levies", "Expenses", "Payments", "Reversals" };
            string[] lClauses = { GetChargesSQLWhere(), GetLeviesSQLWhere(), GetExpensesSQLWhere(), GetPaymentsSQLWhere(), GetReversalsSQLWhere() };
            int lWritten = 0;
            for (int i = 0; i < lKinds.Length; i++)
            {
                List<PastelLine> lLines = getLines(lClauses[i], lKinds[i] == "Reversals" ? -1 : 1, pGroupAccounts);
                if (pSummarise)
                {
                    lLines = lLines.GroupBy(l => new { l.GLCode, l.Reference })
                                   .Select(g => new PastelLine { GLCode = g.Key.GLCode, Date = mDate.Date, Reference = g.Key.Reference, Description = g.First().Description, Amount = g.Sum(l => l.Amount) })
                                   .ToList();
                }
                if (pGroupAccounts)
                {
                    lLines = lLines.OrderBy(l => l.Reference, StringComparer.OrdinalIgnoreCase).ToList();
                }
                if (lLines.Count == 0)
                {
                    continue;
                }
                string lFile = Path.Combine(lFolder, (mIsDayEnd ? "DE" : "ME") + mExportID.ToString() + "_" + mDate.ToString("yyyyMMdd") + "_" + lKinds[i] + ".csv");
                File.WriteAllLines(lFile, lLines.Select(l => l.ToString()).ToArray());
                lWritten++;
            }
            if (lWritten == 0)
            {
                pErrMsg = "There are no transactions to export.";
                return false;
            }
            return true;
        }

        private static string monthEndRange(string pColumn, int pFromMonthEndID, int pToMonthEndID)
        {
            return pColumn + ">=" + pFromMonthEndID.ToString() + " AND " + pColumn + "<=" + pToMonthEndID.ToString();
        }

        private string period()
        {
            return mIsDayEnd ? onDay("SdTransactions.DateEffective") : "SdTransactions.MonthEndID=" + mExportID.ToString();
        }

        private static string onDay(string pColumn)
        {
            return pColumn + ">=@DateChanged AND " + pColumn + "<DATEADD(dd, 1, @DateChanged) AND SdTransactions.VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString();
        }

        private List<PastelLine> getLines(string pWhere, int pSign, bool pGroupAccounts)
        {
            string lSQL = "SELECT SdTransactions.ReservationID, SdTransactions.AccountID, a.Name, SdTransactions.DateEffective, SdTransactions.Amount, " +
                          "COALESCE(pt.GLCode, l.GLCode, e.GLCode, y.GLCode), COALESCE(p.Name, l.Name, e.Name, y.Description) " +
                          "FROM SdTransactions (NOLOCK) " +
                          "LEFT JOIN GarletorProducts p (NOLOCK) ON p.ProductID = SdTransactions.ProductID " +
                          "LEFT JOIN GarletorProductTypes pt (NOLOCK) ON pt.ProductTypeID = p.ProductTypeID " +
                          "LEFT JOIN GarletorLevies l (NOLOCK) ON l.LevyID = SdTransactions.LevyID " +
                          "LEFT JOIN GarletorExpenseTypes e (NOLOCK) ON e.ExpenseTypeID = SdTransactions.ExpenseTypeID " +
                          "LEFT JOIN GarletorPaymentTypes y (NOLOCK) ON y.PaymentTypeID = SdTransactions.PaymentTypeID " +
                          "LEFT JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " a (NOLOCK) ON a.AccountID = SdTransactions.AccountID " +
                          pWhere + " ORDER BY SdTransactions.TransactionID";
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@DateChanged", DBType = DbType.DateTime, Value = mDate.Date } };

            List<PastelLine> lLines = new List<PastelLine>();
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lParams)).Rows)
            {
                int lReservationID = Utils.SQLObjectGetId(lRow[0]);
                string lAccount = Utils.SQLObjectGetString(lRow[2]);
                string lReference = lReservationID > 0 ? lReservationID.ToString() : "Casual Sales";
                if (Utils.SQLObjectGetId(lRow[1]) > 0 && (pGroupAccounts || lReservationID <= 0))
                {
                    lReference = lAccount;
                }
                lLines.Add(new PastelLine
                {
                    GLCode = Utils.SQLObjectGetString(lRow[5]),
                    Date = Utils.SQLObjectGetDateTime(lRow[3]),
                    Reference = lReference,
                    Description = Utils.SQLObjectGetString(lRow[6]),
                    Amount = pSign * Utils.SQLObjectGetDecimal(lRow[4])
                });
            }
            return lLines;
        }

        /// <summary>
        /// One line of a Pastel import file: GL code, date, reference, description, amount.
        /// </summary>
        private class PastelLine
        {
            public string GLCode;
            public DateTime Date;
            public string Reference;
            public string Description;
            public decimal Amount;

            public override string ToString()
            {
                return string.Join(",", quote(GLCode), Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), quote(Reference), quote(Description), Amount.ToString("0.00", CultureInfo.InvariantCulture));
            }

            private static string quote(string pText)
            {
                return "\"" + pText.Replace("\"", "\"\"") + "\"";
            }
        }
    }
}
