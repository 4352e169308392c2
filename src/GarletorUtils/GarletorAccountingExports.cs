using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using DatabaseHandlers;
using GarletorUtils.Structs;
using Newtonsoft.Json.Linq;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The accounting closes (GarletorAccountingExports): each close exports the transactions up to its close date to the
    /// accounting system; a transaction carries the number of the close that exported it in Pastel_ExportID.
    /// The documents of the closes pUpToExport to pExportID come back as JSON objects, one per document, with the amounts
    /// as the document states them (a payment or a credit note of 100 has Total 100) and AccID the account it is on (0 for none).
    /// pAccountID > 0 keeps the documents of that account only. pPosting is true when the documents are being posted to the
    /// accounting system and false when they are only read for a report; reading them is the same.
    /// </summary>
    public static class GarletorAccountingExports
    {
        /// <summary>
        /// The date and time up to which close pExportID took the transactions; SqlDateTime.MinValue when there is no such close.
        /// </summary>
        public static DateTime GetClosedAccountingDate(int pExportID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ExportID", DBType = DbType.Int32, Value = pExportID } };
            DataTable lRows = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT CloseDate FROM GarletorAccountingExports WHERE ExportID = @ExportID", lParams));
            return lRows.Rows.Count == 0 ? SqlDateTime.MinValue.Value : Utils.SQLObjectGetDateTime(lRows.Rows[0][0]);
        }

        /// <summary>
        /// The live invoices whose charges and levies the closes exported: ResID, InvoiceID, DueDate (issue date), Debtor,
        /// Reference (the invoice's comments), AccID and Lines. Detailed lines are the invoice's transactions (Created, Effective,
        /// Code, Description, Comments, Quantity, Tax, Exclusive, Total); otherwise one line per GL code without dates.
        /// </summary>
        public static void TaxInvoices(bool pPosting, ref List<JObject> pList, bool pDetailed, int pUpToExport, int pExportID, out string pFailReason, int pAccountID)
        {
            pFailReason = "";
            string lSQL = "SELECT i.InvoiceID, i.ReservationID, i.AccountID, i.IssueDate, i.Comments, " + debtorSQL("i") + ", " +
                          "t.DateCreated, t.DateEffective, " + cGLCodeSQL + ", " + cGLDescriptionSQL + ", t.Comments, t.Quantity, t.Tax1, t.Amount " +
                          "FROM SdInvoices i (NOLOCK) INNER JOIN SxInvoiceTransaction x (NOLOCK) ON x.InvoiceID = i.InvoiceID AND x.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " " +
                          "INNER JOIN SdTransactions t (NOLOCK) ON t.TransactionID = x.TransactionID " + cGLJoinSQL +
                          " WHERE i.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND t.PaymentTypeID IS NULL AND t.ExpenseTypeID IS NULL " +
                          "AND (t.ProductID IS NOT NULL OR t.LevyID IS NOT NULL) AND " + exportedSQL("t", "i", pAccountID) +
                          " ORDER BY i.InvoiceID, t.TransactionID";
            foreach (IGrouping<int, DataRow> lInvoice in getRows(lSQL, pUpToExport, pExportID, pAccountID).GroupBy(r => Utils.SQLObjectGetId(r[0])))
            {
                DataRow lFirst = lInvoice.First();
                JObject lObject = document(lFirst[1], lFirst[2], lFirst[5]);
                lObject["InvoiceID"] = lInvoice.Key;
                lObject["DueDate"] = Utils.SQLObjectGetDateTime(lFirst[3]);
                lObject["Reference"] = Utils.SQLObjectGetString(lFirst[4]);
                lObject["Lines"] = lines(lInvoice, pDetailed, 1);
                pList.Add(lObject);
            }
        }

        /// <summary>
        /// The live payments, then the live expenses (refunds, gratuities, commission paid …), that the closes exported:
        /// PaymentTypeID (-1 for an expense), ExpenseTypeID (-1 for a payment), DateCreated, DateEffective, Date (the bank date),
        /// InvoiceID and IssueDateString of the live invoice that takes the transaction up (0 and "" when none), ResID, AccID,
        /// Debtor, GLCode, GLDesc, Reference (the comments), Qty and Total.
        /// </summary>
        public static void Payments(bool pPosting, ref List<JObject> pList, int pUpToExport, int pExportID, out string pFailReason, int pAccountID)
        {
            pFailReason = "";
            string lSQL = "SELECT t.PaymentTypeID, t.ExpenseTypeID, t.DateCreated, t.DateEffective, t.BankDate, " +
                          liveInvoiceSQL("i.InvoiceID") + ", " + liveInvoiceSQL("i.IssueDate") + ", " +
                          "t.ReservationID, t.AccountID, " + debtorSQL("t") + ", " + cGLCodeSQL + ", " + cGLDescriptionSQL + ", t.Comments, t.Quantity, t.Amount " +
                          "FROM SdTransactions t (NOLOCK) " + cGLJoinSQL +
                          " WHERE (t.PaymentTypeID IS NOT NULL OR t.ExpenseTypeID IS NOT NULL) AND t.CreditNote_InvoiceID IS NULL AND " + exportedSQL("t", "t", pAccountID) +
                          " ORDER BY CASE WHEN t.PaymentTypeID IS NULL THEN 1 ELSE 0 END, t.DateCreated, t.TransactionID";
            foreach (DataRow lRow in getRows(lSQL, pUpToExport, pExportID, pAccountID))
            {
                JObject lObject = document(lRow[7], lRow[8], lRow[9]);
                DateTime lIssueDate = Utils.SQLObjectGetDateTime(lRow[6]);
                lObject["PaymentTypeID"] = Utils.SQLObjectGetId(lRow[0]);
                lObject["ExpenseTypeID"] = Utils.SQLObjectGetId(lRow[1]);
                lObject["DateCreated"] = Utils.SQLObjectGetDateTime(lRow[2]);
                lObject["DateEffective"] = Utils.SQLObjectGetDateTime(lRow[3]);
                lObject["Date"] = Utils.SQLObjectGetDateTime(lRow[4]);
                lObject["InvoiceID"] = Math.Max(Utils.SQLObjectGetId(lRow[5]), 0);
                lObject["IssueDateString"] = lRow[6] == DBNull.Value ? "" : lIssueDate.ToString("dd/MM/yyyy");
                lObject["GLCode"] = Utils.SQLObjectGetString(lRow[10]);
                lObject["GLDesc"] = Utils.SQLObjectGetString(lRow[11]);
                lObject["Reference"] = Utils.SQLObjectGetString(lRow[12]);
                lObject["Qty"] = (int)Utils.SQLObjectGetDecimal(lRow[13]);
                lObject["Total"] = -Utils.SQLObjectGetDecimal(lRow[14]);
                pList.Add(lObject);
            }
        }

        /// <summary>
        /// The live expenses that an earlier close exported and that an invoice issued in the period of the closes now takes up:
        /// ResID, Date (created), InvoiceID, Debtor, AccID, GLCode, GLDesc and Total.
        /// </summary>
        public static void ExpenseAllocations(bool pPosting, ref List<JObject> pList, int pUpToExport, int pExportID, out string pFailReason, int pAccountID)
        {
            pFailReason = "";
            string lSQL = "SELECT t.ReservationID, t.AccountID, " + debtorSQL("t") + ", t.DateCreated, i.InvoiceID, " + cGLCodeSQL + ", " + cGLDescriptionSQL + ", t.Amount " +
                          "FROM SdTransactions t (NOLOCK) INNER JOIN SxInvoiceTransaction x (NOLOCK) ON x.TransactionID = t.TransactionID AND x.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " " +
                          "INNER JOIN SdInvoices i (NOLOCK) ON i.InvoiceID = x.InvoiceID AND i.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " " + cGLJoinSQL +
                          " WHERE t.ExpenseTypeID IS NOT NULL AND t.PaymentTypeID IS NULL AND t.CreditNote_InvoiceID IS NULL AND t.Cancel_TransactionID IS NULL " +
                          "AND t.Pastel_ExportID < @FromExportID AND i.IssueDate > @FromDate AND i.IssueDate <= @ToDate" +
                          (pAccountID > 0 ? " AND t.AccountID = @AccountID" : "") + " ORDER BY i.InvoiceID, t.TransactionID";
            foreach (DataRow lRow in getRows(lSQL, pUpToExport, pExportID, pAccountID))
            {
                JObject lObject = document(lRow[0], lRow[1], lRow[2]);
                lObject["Date"] = Utils.SQLObjectGetDateTime(lRow[3]);
                lObject["InvoiceID"] = Utils.SQLObjectGetId(lRow[4]);
                lObject["GLCode"] = Utils.SQLObjectGetString(lRow[5]);
                lObject["GLDesc"] = Utils.SQLObjectGetString(lRow[6]);
                lObject["Total"] = Utils.SQLObjectGetDecimal(lRow[7]);
                pList.Add(lObject);
            }
        }

        /// <summary>
        /// The live credit notes that the closes exported: ResID, Date (created), InvoiceID (the credit note's number), Debtor,
        /// AccID and Lines as TaxInvoices gives them; pOneLineList gets each credit note again with its lines added into one.
        /// </summary>
        public static void CreditNotes(bool pPosting, ref List<JObject> pList, ref List<JObject> pOneLineList, bool pDetailed, int pUpToExport, int pExportID, out string pFailReason, int pAccountID)
        {
            pFailReason = "";
            string lSQL = "SELECT t.CreditNote_InvoiceID, t.ReservationID, t.AccountID, " + debtorSQL("t") + ", t.DateCreated, " +
                          "t.DateCreated, t.DateEffective, " + cGLCodeSQL + ", " + cGLDescriptionSQL + ", t.Comments, t.Quantity, t.Tax1, t.Amount " +
                          "FROM SdTransactions t (NOLOCK) " + cGLJoinSQL +
                          " WHERE t.CreditNote_InvoiceID IS NOT NULL AND " + exportedSQL("t", "t", pAccountID) +
                          " ORDER BY t.CreditNote_InvoiceID, t.TransactionID";
            foreach (IGrouping<int, DataRow> lCreditNote in getRows(lSQL, pUpToExport, pExportID, pAccountID).GroupBy(r => Utils.SQLObjectGetId(r[0])))
            {
                DataRow lFirst = lCreditNote.First();
                JObject lObject = document(lFirst[1], lFirst[2], lFirst[3]);
                lObject["InvoiceID"] = lCreditNote.Key;
                lObject["Date"] = Utils.SQLObjectGetDateTime(lFirst[4]);
                JObject lOneLine = (JObject)lObject.DeepClone();
                lObject["Lines"] = lines(lCreditNote, pDetailed, -1);
                JArray lLines = lines(lCreditNote, false, -1);
                lOneLine["Lines"] = new JArray(new JObject
                {
                    ["Code"] = "",
                    ["Description"] = "",
                    ["Comments"] = "",
                    ["Quantity"] = lLines.Sum(l => (int)l["Quantity"]),
                    ["Tax"] = lLines.Sum(l => (decimal)l["Tax"]),
                    ["Exclusive"] = lLines.Sum(l => (decimal)l["Exclusive"]),
                    ["Total"] = lLines.Sum(l => (decimal)l["Total"])
                });
                pList.Add(lObject);
                pOneLineList.Add(lOneLine);
            }
        }

        /// <summary>
        /// The supplier invoices (goods received notes) that the closes exported: Date (received), OrderNumber, SupplierName,
        /// AccID (the supplier's account) and Lines, one per product received, with Exclusive, Tax and Total.
        /// </summary>
        public static void SupplierInvoices(bool pPosting, ref List<JObject> pList, int pUpToExport, int pExportID, out string pFailReason, int pAccountID)
        {
            pFailReason = "";
            string lAccounts = GarletorCache.GetSharedTableName("SdAccounts");
            string lSQL = "SELECT h.OrderNumber, h.DateTimeReceived, h.SupplierID, " + lAccounts + ".Name, d.UnitPrice * (d.NumUnitsReceived - d.NumUnitsReturned), d.TaxPerc " +
                          "FROM GarletorGoodsReceivedHeader h (NOLOCK) INNER JOIN GarletorGoodsReceivedDetail d (NOLOCK) ON d.OrderNumber = h.OrderNumber " +
                          "LEFT JOIN " + lAccounts + " (NOLOCK) ON " + lAccounts + ".AccountID = h.SupplierID " +
                          "WHERE h.Pastel_ExportID >= @FromExportID AND h.Pastel_ExportID <= @ToExportID" + (pAccountID > 0 ? " AND h.SupplierID = @AccountID" : "") +
                          " ORDER BY h.DateTimeReceived, h.OrderNumber";
            foreach (IGrouping<string, DataRow> lOrder in getRows(lSQL, pUpToExport, pExportID, pAccountID).GroupBy(r => Utils.SQLObjectGetString(r[0])))
            {
                DataRow lFirst = lOrder.First();
                JArray lLines = new JArray();
                foreach (DataRow lRow in lOrder)
                {
                    decimal lExclusive = Utils.SQLObjectGetDecimal(lRow[4]);
                    decimal lTax = Math.Round(lExclusive * Utils.SQLObjectGetDecimal(lRow[5]) / 100, 2);
                    lLines.Add(new JObject { ["Exclusive"] = lExclusive, ["Tax"] = lTax, ["Total"] = lExclusive + lTax });
                }
                pList.Add(new JObject
                {
                    ["Date"] = Utils.SQLObjectGetDateTime(lFirst[1]),
                    ["OrderNumber"] = lOrder.Key,
                    ["SupplierName"] = Utils.SQLObjectGetString(lFirst[3]),
                    ["AccID"] = Math.Max(Utils.SQLObjectGetId(lFirst[2]), 0),
                    ["Lines"] = lLines
                });
            }
        }

        /// <summary>
        /// Joins, to the transactions as t, what they post to: product p, levy l, expense type e or payment type y.
        /// </summary>
        internal const string cGLJoinSQL =
            "LEFT JOIN GarletorProducts p (NOLOCK) ON p.ProductID = t.ProductID " +
            "LEFT JOIN GarletorLevies l (NOLOCK) ON l.LevyID = t.LevyID " +
            "LEFT JOIN GarletorExpenseTypes e (NOLOCK) ON e.ExpenseTypeID = t.ExpenseTypeID " +
            "LEFT JOIN GarletorPaymentTypes y (NOLOCK) ON y.PaymentTypeID = t.PaymentTypeID";

        internal const string cGLCodeSQL = "COALESCE(p.GLCode, l.GLCode, e.GLCode, y.GLCode)";

        internal const string cGLDescriptionSQL = "COALESCE(p.Name, l.Name, e.Name, y.Description)";

        /// <summary>
        /// A column of the live invoice that takes up transaction t; NULL when none does.
        /// </summary>
        internal static string liveInvoiceSQL(string pColumn)
        {
            return "(SELECT TOP 1 " + pColumn + " FROM SxInvoiceTransaction x (NOLOCK) INNER JOIN SdInvoices i (NOLOCK) ON i.InvoiceID = x.InvoiceID " +
                   "WHERE x.TransactionID = t.TransactionID AND x.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + " AND i.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + ")";
        }

        /// <summary>
        /// The debtor of a document: its account, else the guest of its reservation, else "".
        /// </summary>
        private static string debtorSQL(string pAlias)
        {
            string lAccounts = GarletorCache.GetSharedTableName("SdAccounts");
            string lContacts = GarletorCache.GetSharedTableName("SdContacts");
            return "COALESCE((SELECT " + lAccounts + ".Name FROM " + lAccounts + " (NOLOCK) WHERE " + lAccounts + ".AccountID = " + pAlias + ".AccountID), " +
                   "(SELECT " + lContacts + ".Firstname + ' ' + " + lContacts + ".Lastname FROM " + lContacts + " (NOLOCK) INNER JOIN SdReservations r (NOLOCK) ON r.ContactID = " + lContacts + ".ContactID " +
                   "WHERE r.ReservationID = " + pAlias + ".ReservationID), '')";
        }

        /// <summary>
        /// Live transactions of pTransactionAlias that the closes exported, on the account of pAccountAlias when one is asked for.
        /// </summary>
        private static string exportedSQL(string pTransactionAlias, string pAccountAlias, int pAccountID)
        {
            return pTransactionAlias + ".Cancel_TransactionID IS NULL AND " + pTransactionAlias + ".Pastel_ExportID >= @FromExportID AND " +
                   pTransactionAlias + ".Pastel_ExportID <= @ToExportID" + (pAccountID > 0 ? " AND " + pAccountAlias + ".AccountID = @AccountID" : "");
        }

        private static IEnumerable<DataRow> getRows(string pSQL, int pUpToExport, int pExportID, int pAccountID)
        {
            List<DBParam> lParams = new List<DBParam>
            {
                new DBParam { Name = "@FromExportID", DBType = DbType.Int32, Value = pUpToExport },
                new DBParam { Name = "@ToExportID", DBType = DbType.Int32, Value = pExportID },
                new DBParam { Name = "@AccountID", DBType = DbType.Int32, Value = pAccountID },
                new DBParam { Name = "@FromDate", DBType = DbType.DateTime, Value = GetClosedAccountingDate(pUpToExport - 1) },
                new DBParam { Name = "@ToDate", DBType = DbType.DateTime, Value = GetClosedAccountingDate(pExportID) }
            };
            return HelperClass.GetDataSetTable(HelperClass.GetDataSet2(pSQL, lParams)).Rows.Cast<DataRow>();
        }

        private static JObject document(object pReservationID, object pAccountID, object pDebtor)
        {
            return new JObject
            {
                ["ResID"] = Math.Max(Utils.SQLObjectGetId(pReservationID), 0),
                ["AccID"] = Math.Max(Utils.SQLObjectGetId(pAccountID), 0),
                ["Debtor"] = Utils.SQLObjectGetString(pDebtor)
            };
        }

        /// <summary>
        /// The lines of a document from its rows (… created, effective, GL code, GL description, comments, quantity, tax, amount as
        /// the last eight columns): one per row when detailed, else one per GL code; pSign turns the amounts to the document's sign.
        /// </summary>
        private static JArray lines(IEnumerable<DataRow> pRows, bool pDetailed, int pSign)
        {
            JArray lLines = new JArray();
            foreach (IGrouping<object, DataRow> lGroup in pRows.GroupBy(r => pDetailed ? r : (object)Utils.SQLObjectGetString(r[r.Table.Columns.Count - 6])))
            {
                DataRow lFirst = lGroup.First();
                int lColumn = lFirst.Table.Columns.Count - 8;
                decimal lTax = pSign * lGroup.Sum(r => Utils.SQLObjectGetDecimal(r[lColumn + 6]));
                decimal lTotal = pSign * lGroup.Sum(r => Utils.SQLObjectGetDecimal(r[lColumn + 7]));
                JObject lLine = new JObject();
                if (pDetailed)
                {
                    lLine["Created"] = Utils.SQLObjectGetDateTime(lFirst[lColumn]);
                    lLine["Effective"] = Utils.SQLObjectGetDateTime(lFirst[lColumn + 1]);
                }
                lLine["Code"] = Utils.SQLObjectGetString(lFirst[lColumn + 2]);
                lLine["Description"] = Utils.SQLObjectGetString(lFirst[lColumn + 3]);
                lLine["Comments"] = pDetailed ? Utils.SQLObjectGetString(lFirst[lColumn + 4]) : "";
                lLine["Quantity"] = (int)lGroup.Sum(r => Utils.SQLObjectGetDecimal(r[lColumn + 5]));
                lLine["Tax"] = lTax;
                lLine["Exclusive"] = lTotal - lTax;
                lLine["Total"] = lTotal;
                lLines.Add(lLine);
            }
            return lLines;
        }
    }
}
