/*
 * Exercises the accounting reports against a TestDatabase seeded from SQL constants: the
 * selected-company close listing, the export detail and summary printouts, and deposits received
 * and applied. Each test builds a database, calls Run with two names and string arguments, and
 * checks the rendered rows. It flattens the rows to pipe-joined cell text and compares them with
 * expected strings. The fixtures share IDs. cCloses defines closes 1 and 2 by close date, and
 * transactions, goods received and deposits carry the export ID of a close. Which rows a report
 * shows therefore depends on the close number passed to it.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class AccountingTests
    {
        /// <summary>
        /// Four deposits with negative amounts. Transactions 1 and 3 carry export ID 1, transaction
        /// 2 carries 2 and transaction 4 carries none. Transaction 1 is linked to invoice 9000
        /// through a cancelled link and to 9001 through a live one, and the tests expect only 9001
        /// as its invoice number. Transaction 3 has both an account and a contact, and the tests
        /// expect it under the company allocation alone.
        /// </summary>
        private const string cExportedDeposits =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (2, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, ContactID, PaymentTypeID, Amount, DateCreated, BankDate, DateEffective, Pastel_ExportID, VenueID) VALUES " +
            "(1, 10, 2, NULL, 1, -500, '2026-03-10 09:00:00', '2026-03-11 00:00:00', '2026-04-15 00:00:00', 1, 1)," +
            "(2, 11, NULL, 6, 1, -300, '2026-04-05 09:00:00', '2026-04-06 00:00:00', '2026-05-20 00:00:00', 2, 1)," +
            "(3, 12, 2, 5, 1, -200, '2026-03-20 09:00:00', '2026-03-21 00:00:00', '2026-06-01 00:00:00', 1, 1)," +
            "(4, 13, NULL, 5, 1, -700, '2026-04-20 09:00:00', '2026-04-20 00:00:00', '2026-06-10 00:00:00', NULL, 1);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (9000, 1, -500, 1), (9001, 1, -500, 0);";

        /// <summary>
        /// Close 1 ends at 2026-03-31 23:59:59 and close 2 at 2026-04-30 23:59:59. The tests pass 1
        /// or 2 as the close number.
        /// </summary>
        private const string cCloses = "INSERT INTO GarletorAccountingExports (ExportID, CloseDate) VALUES (1, '2026-03-31 23:59:59'), (2, '2026-04-30 23:59:59');";

        /// <summary>
        /// itemData.Rows holds the summary rows, and SubItemData holds one array of detail rows per
        /// summary row, in the same order. The tests expect a detail row under its summary row only
        /// where its SubRowDropDownName equals that row's Tag.Description. The 'Not printed' row
        /// sits in the array of the row tagged 'Cash', so it is expected to drop out.
        /// </summary>
        private const string cPrintingData =
            "{\"itemData\":{\"Rows\":[" +
            "{\"Debtor\":\"Sales\",\"GLCode\":\"1000\",\"GLDescription\":\"Accommodation\",\"ExclTax\":\"1000.00\",\"Tax\":\"150.00\",\"InclTax\":\"1150.00\",\"TaxPercentage\":\"15.00\",\"TotalCredit\":\"1150.00\",\"FontBold\":true,\"Tag\":{\"Description\":\"Accommodation\"}}," +
            "{\"Debtor\":\"Payments\",\"GLCode\":\"8400\",\"GLDescription\":\"Cash\",\"TotalCredit\":\"-500.00\",\"Tag\":{\"Description\":\"Cash\"}}]}," +
            "\"SubItemData\":[[" +
            "{\"Debtor\":\"Jane Smith\",\"GLCode\":\"1000\",\"Folio\":\"10\",\"ExclTax\":\"600.00\",\"Tax\":\"90.00\",\"InclTax\":\"690.00\",\"TaxPercentage\":\"15.00\",\"TotalCredit\":\"690.00\",\"SubRowDropDownName\":\"Accommodation\"}]," +
            "[{\"Debtor\":\"Acme Tours\",\"GLCode\":\"8400\",\"TotalCredit\":\"-500.00\",\"SubRowDropDownName\":\"Cash\"}," +
            "{\"Debtor\":\"Elsewhere\",\"GLCode\":\"9999\",\"TotalCredit\":\"-1.00\",\"SubRowDropDownName\":\"Not printed\"}]]}";

        /// <summary>
        /// Close 2 holds invoices 501 and 502 with their product sales, plus an EFT payment, a
        /// deposit, a refund, a commission, a tip, a credit note against invoice 601 and goods
        /// received PO-1. Close 1 holds the March sale on invoice 504, a commission linked to
        /// invoice 502, and PO-0. Invoice 503 is cancelled, and transaction 4 on it is expected in
        /// no listing.
        /// </summary>
        private const string cClosedTransactions =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (2, 'Acme Tours', 2, 1), (4, 'Fresh Foods', 3, 1);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ContactID) VALUES (10, 1, 5), (11, 1, 6);" +
            "INSERT INTO GarletorProducts (ProductID, Name, GLCode) VALUES (100, 'Accommodation', '1000'), (101, 'Breakfast', '1100');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description, GLCode) VALUES (1, 'Cash', 'Cash', '8400'), (2, 'EFT', 'Bank transfer', '8410');" +
            "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name, IsActive, ShowRefund, GLCode) VALUES (3, 'Refund', 1, 1, '7000'), (6, 'Commission', 1, 0, '7100'), (17, 'Gratuity', 1, 0, '7200'), (26, 'Credit Note', 1, 0, '1900');" +
            "INSERT INTO SdInvoices (InvoiceID, ReservationID, AccountID, IssueDate, Comments, IsCancelled) VALUES " +
            "(501, 10, 2, '2026-04-20 10:00:00', 'Smith stay', 0), (502, 11, NULL, '2026-04-25 10:00:00', 'Reed stay', 0), (503, 11, NULL, '2026-04-25 11:00:00', 'Cancelled', 1), (504, 10, 2, '2026-03-15 10:00:00', 'March', 0);" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, ProductID, PaymentTypeID, ExpenseTypeID, CreditNote_InvoiceID, Amount, Tax1, Quantity, Comments, DateCreated, DateEffective, BankDate, Pastel_ExportID) VALUES " +
            "(1, 10, 2, 100, NULL, NULL, NULL, 1150, 150, 2, 'Room 12', '2026-04-18 10:00:00', '2026-04-18 00:00:00', NULL, 2)," +
            "(2, 10, 2, 101, NULL, NULL, NULL, 115, 15, 1, 'Breakfast', '2026-04-19 08:00:00', '2026-04-19 00:00:00', NULL, 2)," +
            "(3, 11, NULL, 100, NULL, NULL, NULL, 575, 75, 1, 'Room 14', '2026-04-24 10:00:00', '2026-04-24 00:00:00', NULL, 2)," +
            "(4, 11, NULL, 101, NULL, NULL, NULL, 100, 13, 1, 'On a cancelled invoice', '2026-04-24 10:00:00', '2026-04-24 00:00:00', NULL, 2)," +
            "(5, 10, 2, 100, NULL, NULL, NULL, 1000, 130, 1, 'March stay', '2026-03-14 10:00:00', '2026-03-14 00:00:00', NULL, 1)," +
            "(6, 10, 2, NULL, 2, NULL, NULL, -1265, 0, 1, 'EFT Acme', '2026-04-21 09:00:00', '2026-04-21 00:00:00', '2026-04-22 00:00:00', 2)," +
            "(7, 11, NULL, NULL, 1, NULL, NULL, -300, 0, 1, 'Deposit Reed', '2026-04-10 09:00:00', '2026-05-15 00:00:00', '2026-04-10 00:00:00', 2)," +
            "(8, 11, NULL, NULL, NULL, 3, NULL, 50, 0, 1, 'Refund Reed', '2026-04-26 09:00:00', '2026-04-26 00:00:00', NULL, 2)," +
            "(9, 10, 2, NULL, NULL, 6, NULL, 100, 0, 1, 'Commission Acme', '2026-04-27 09:00:00', '2026-04-27 00:00:00', NULL, 2)," +
            "(10, 11, NULL, NULL, NULL, 17, NULL, 20, 0, 1, 'Tip', '2026-04-24 20:00:00', '2026-04-24 00:00:00', NULL, 2)," +
            "(11, 10, 2, 101, NULL, 26, 601, -115, -15, 1, 'Breakfast credited', '2026-04-28 09:00:00', '2026-04-28 00:00:00', NULL, 2)," +
            "(12, 11, NULL, NULL, NULL, 6, NULL, 30, 0, 1, 'Commission from March', '2026-03-20 09:00:00', '2026-03-20 00:00:00', NULL, 1);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (501, 1, 1150, 0), (501, 2, 115, 0), (502, 3, 575, 0), (503, 4, 100, 0), (504, 5, 1000, 0), (501, 6, -1265, 0), (502, 12, 30, 0);" +
            "INSERT INTO GarletorGoodsReceivedHeader (OrderNumber, DateTimeReceived, SupplierID, Pastel_ExportID) VALUES ('PO-1', '2026-04-12 10:00:00', 4, 2), ('PO-0', '2026-03-12 10:00:00', 4, 1);" +
            "INSERT INTO GarletorGoodsReceivedDetail (OrderNumber, ProductID, UnitPrice, NumUnitsReceived, NumUnitsReturned, TaxPerc) VALUES ('PO-1', 101, 10, 5, 0, 15), ('PO-1', 100, 20, 2, 1, 0), ('PO-0', 101, 10, 1, 0, 15);";

        /// <summary>
        /// Joins each cell of the single section with '|'. TrimEnd drops trailing empty cells so
        /// expectations can omit them. Rows whose cells were all empty become "" and are removed,
        /// which shifts the positions that Skip and Take count on.
        /// </summary>
        private static string[] rows(Report pReport)
        {
            return pReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r)).TrimEnd('|')).Where(r => r != "").ToArray();
        }

        [Fact]
        public void SelectedCompanyForAllAccountsListsWhatTheCloseExportedAsPosted()
        {
            // The last argument 0, against 2 in the one-account test, asks for all accounts. The
            // 1000 shows up again in the Closing Balance asserted below.
            Report lReport = new TestDatabase(cCloses + cClosedTransactions).Run("SelectedCompany", "SelectedCompanyReport", "2", "false", "2026-04-30", "1000", "0");

            string[] lRows = rows(lReport);
            Assert.Equal("Display Detailed Transactions", lReport.SubHeaders[1]);
            // Each line shows tax, the amount excluding tax and the amount including tax. 1,150
            // with 150 tax gives 1,000, 115 with 15 gives 100, and 575 with 75 gives 500. The
            // total 1,840 is 1,150 + 115 + 575. Transaction 4 on cancelled invoice 503 and March
            // transaction 5 are not among these lines.
            Assert.Equal(new[]
            {
                "20/04/2026|501|10|\"Acme Tours\"|\"1000\"|\"Accommodation\"|\"Smith stay\"|2|150.00|R 1,000.00|R 1,150.00",
                "20/04/2026|501|10|\"Acme Tours\"|\"1100\"|\"Breakfast\"|\"Smith stay\"|1|15.00|R 100.00|R 115.00",
                "25/04/2026|502|11|\"Tom Reed\"|\"1000\"|\"Accommodation\"|\"Reed stay\"|1|75.00|R 500.00|R 575.00",
                "|||||||||Total|R 1,840.00"
            }, lRows.Skip(2).Take(4));
            // The deposit is listed even though its effective date, 15/05/2026, lies after the
            // close date.
            Assert.Contains("10/04/2026|15/05/2026|10/04/2026|||11|\"Tom Reed\"|\"8400\"|\"Cash\"|\"Deposit Reed\"|R 1.00|||-300", lRows);
            // The EFT line also carries the issue date and number of invoice 501, to which it is
            // linked.
            Assert.Contains("21/04/2026|21/04/2026|22/04/2026|20/04/2026|501|10|\"Acme Tours\"|\"8410\"|\"Bank transfer\"|\"EFT Acme\"|R 1.00|||-1265", lRows);
            Assert.Contains("26/04/2026|26/04/2026||11|\"Tom Reed\"|\"7000\"|\"Refund\"|\"Refund Reed\"|1.00|||50", lRows);
            // Transaction 12 has export ID 1 and a March date, yet it is expected in this close-2
            // report under invoice 502.
            Assert.Contains("20/03/2026|502|11|\"Tom Reed\"|\"7100\"|\"Commission\"|30", lRows);
            // The credit note shows its CreditNote_InvoiceID 601 in the invoice column, with
            // negative tax and excluding amounts of -15 and -100.
            Assert.Contains("28/04/2026||601|10|\"Acme Tours\"|\"1100\"|\"Breakfast\"|\"\"|1.00|R -15.00|R -100.00|-115", lRows);
            // 5 units at 10 with 15% tax give 50 plus 7.50. 2 received less 1 returned at 20 with
            // no tax gives 20. Together that is 70.00 excluding tax, 7.50 tax and 77.50 including
            // tax.
            Assert.Contains("12/04/2026|\"PO-1\"||\"Fresh Foods\"|||||7.50|R 70.00|R 77.50", lRows);
            // Grand Total 360 is 1,840 − 1,265 − 300 + 50 + 100 + 20 − 115 + 30, the sum of the
            // listed transactions. Closing Balance adds the 1000 argument to it. Goods received
            // are totalled separately as Suppliers Total, and PO-0 from close 1 does not count
            // toward it.
            Assert.Equal(new[] { "|||||||||Grand Total|R 360.00", "|||||||||Closing Balance|R 1,360.00", "|||||||||Suppliers Total|R 77.50" }, lRows.Skip(lRows.Length - 3));
        }

        [Fact]
        public void SelectedCompanySummarisedPutsEachInvoiceOnOneLine()
        {
            // With the flag true, each invoice collapses to one line. Invoice 501 sums to 165 tax,
            // 1,100 excluding tax and 1,265 including tax, and the total stays at 1,840.
            Report lReport = new TestDatabase(cCloses + cClosedTransactions).Run("SelectedCompany", "SelectedCompanyReport", "2", "true", "2026-04-30", "1000", "0");

            Assert.Equal(new[]
            {
                "20/04/2026|501|10|\"Acme Tours\"|||||165.00|R 1,100.00|R 1,265.00",
                "25/04/2026|502|11|\"Tom Reed\"|||||75.00|R 500.00|R 575.00",
                "|||||||||Total|R 1,840.00"
            }, rows(lReport).Skip(2).Take(3));
        }

        [Fact]
        public void SelectedCompanyForOneAccountTakesItsTransactionsOfAllClosesInDetail()
        {
            // Account 2 in place of 0 restricts the report to that account across all closes.
            // March invoice 504 from close 1 therefore appears beside 501.
            Report lReport = new TestDatabase(cCloses + cClosedTransactions).Run("SelectedCompany", "SelectedCompanyReport", "2", "false", "2026-04-30", "1000", "2");

            string[] lRows = rows(lReport);
            // Single-account lines gain a leading date column, and the total row gains one more
            // empty cell. 1,000 with 130 tax leaves 870, and 2,265 is 1,150 + 115 + 1,000.
            Assert.Equal(new[]
            {
                "18/04/2026|18/04/2026|501|10|\"Acme Tours\"|\"1000\"|\"Accommodation\"|\"Room 12\"|2|150.00|R 1,000.00|R 1,150.00",
                "19/04/2026|19/04/2026|501|10|\"Acme Tours\"|\"1100\"|\"Breakfast\"|\"Breakfast\"|1|15.00|R 100.00|R 115.00",
                "14/03/2026|14/03/2026|504|10|\"Acme Tours\"|\"1000\"|\"Accommodation\"|\"March stay\"|1|130.00|R 870.00|R 1,000.00",
                "||||||||||Total|R 2,265.00"
            }, lRows.Skip(2).Take(4));
            Assert.DoesNotContain(lRows, r => r.Contains("Tom Reed") || r.Contains("PO-1"));
            // 985 is 2,265 − 1,265 + 100 − 115, that is, the account's lines less its EFT, plus
            // its commission, less its credit note. With no goods received for this account,
            // Suppliers Total is 0.00.
            Assert.Equal(new[] { "|||||||||Grand Total|R 985.00", "|||||||||Closing Balance|R 1,985.00", "|||||||||Suppliers Total|R 0.00" }, lRows.Skip(lRows.Length - 3));
        }

        [Fact]
        public void ExportDetailPrintsEachRowWithTheDetailRowsItsTagNames()
        {
            // Only closes are seeded. Every printed row comes from the JSON payload, with close 2
            // named for the subheader.
            Report lReport = new TestDatabase(cCloses).Run("ExportDetail", "doExportDetailPrint", "2", cPrintingData);

            // The header matches the Debtor of the first summary row.
            Assert.Equal("Sales", lReport.Header);
            Assert.StartsWith("Period Closed Off : ", lReport.SubHeaders[0]);
            // Each summary row is followed by its matching detail rows, and the detail Folio lands
            // in the fourth cell. Trailing cells are not trimmed here. The 'Not printed' detail
            // row is absent, which leaves four rows.
            Assert.Equal(new[]
            {
                "Sales|1000|Accommodation|||||1000.00|150.00|1150.00|15.00|1150.00",
                "Jane Smith|1000||10||||600.00|90.00|690.00|15.00|690.00",
                "Payments|8400|Cash|||||||||-500.00",
                "Acme Tours|8400||||||||||-500.00"
            }, lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))));
        }

        [Fact]
        public void ExportSummaryPutsTheCurrencyBeforeTheDetailAmountsAndShowsTheFirstCloseUpToItsDate()
        {
            Report lReport = new TestDatabase(cCloses).Run("ExportSummary", "doExportSummaryPrint", "1", cPrintingData);

            // Close 1 has no earlier close, and its subheader reads as running up until its own
            // date.
            Assert.StartsWith("Period Closed Off : Up until ", lReport.SubHeaders[0]);
            // From the eighth cell on, detail amounts carry the R prefix with no space. Rows[1] is
            // the first detail row.
            Assert.Equal(new[] { "R600.00", "R90.00", "R690.00", "R15.00", "R690.00" }, Cells(lReport.Sections[0].Rows[1]).Skip(7));
            // An empty amount still receives the prefix, which leaves R alone in the cell.
            Assert.Equal(new[] { "R", "R", "R", "R", "R-500.00" }, Cells(lReport.Sections[0].Rows[3]).Skip(7));
        }

        [Fact]
        public void DepositsReceivedAndAppliedOnALaterCloseShowsTheDepositsAppliedInItsPeriod()
        {
            // The arguments are close 2, its close date, 0, and the date of the previous close.
            Report lReport = new TestDatabase(cExportedDeposits).Run("DepositsReceivedAndApplied", "DepositsReceivedAndAppliedReport", "2", "2026-04-30", "0", "2026-03-31");

            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).ToArray();
            // Received lists deposit 2 (export ID 2, guest only) and deposit 3 (export ID 1 but
            // effective 01/06/2026, after this close). Unexported deposit 4 is absent. Company and
            // guest amounts are totalled separately, -200 and -300, for a Grand Total of -500.
            // Deposits Applied holds deposit 1, effective 15/04/2026 inside April, under invoice
            // 9001 rather than its cancelled link to 9000.
            Assert.Equal(new[]
            {
                "Created Date|Bank Date|Effective Date|Invoice #|Company Allocation|Amount|Folio|Guest Allocation|Amount",
                "05/04/2026|06/04/2026|20/05/2026||||11|Tom Reed|R -300.00",
                "20/03/2026|21/03/2026|01/06/2026||Acme Tours|R -200.00|12||",
                "||||Company Total|R -200.00||Guest Total|R -300.00",
                "|||||||Grand Total|R -500.00",
                "||||||||",
                "Deposits Applied||||||||",
                "Created Date|Bank Date|Effective Date|Invoice #|Company Allocation|Amount|Folio|Guest Allocation|Amount",
                "10/03/2026|11/03/2026|15/04/2026|9001|Acme Tours|R -500.00|10||",
                "||||Company Total|R -500.00||Guest Total|R 0.00",
                "|||||||Grand Total|R -500.00"
            }, lRows);
        }

        [Fact]
        public void DepositsReceivedOnTheFirstCloseHasNoAppliedSection()
        {
            // For close 1, deposits 1 and 3 with export ID 1 are listed and deposit 2 is not. The
            // expected list has no Deposits Applied rows at all.
            Report lReport = new TestDatabase(cExportedDeposits).Run("DepositsReceivedAndApplied", "DepositsReceivedAndAppliedReport", "1", "2026-03-31", "0", "2026-03-31");

            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).ToArray();
            Assert.Equal(new[]
            {
                "Created Date|Bank Date|Effective Date|Invoice #|Company Allocation|Amount|Folio|Guest Allocation|Amount",
                "10/03/2026|11/03/2026|15/04/2026|9001|Acme Tours|R -500.00|10||",
                "20/03/2026|21/03/2026|01/06/2026||Acme Tours|R -200.00|12||",
                "||||Company Total|R -700.00||Guest Total|R 0.00",
                "|||||||Grand Total|R -700.00"
            }, lRows);
        }
    }
}
