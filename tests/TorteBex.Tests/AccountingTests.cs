using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class AccountingTests
    {
        private const string cExportedDeposits =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (2, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, ContactID, PaymentTypeID, Amount, DateCreated, BankDate, DateEffective, Pastel_ExportID, VenueID) VALUES " +
            "(1, 10, 2, NULL, 1, -500, '2026-03-10 09:00:00', '2026-03-11 00:00:00', '2026-04-15 00:00:00', 1, 1)," +
            "(2, 11, NULL, 6, 1, -300, '2026-04-05 09:00:00', '2026-04-06 00:00:00', '2026-05-20 00:00:00', 2, 1)," +
            "(3, 12, 2, 5, 1, -200, '2026-03-20 09:00:00', '2026-03-21 00:00:00', '2026-06-01 00:00:00', 1, 1)," +
            "(4, 13, NULL, 5, 1, -700, '2026-04-20 09:00:00', '2026-04-20 00:00:00', '2026-06-10 00:00:00', NULL, 1);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (9000, 1, -500, 1), (9001, 1, -500, 0);";

        private const string cCloses = "INSERT INTO GarletorAccountingExports (ExportID, CloseDate) VALUES (1, '2026-03-31 23:59:59'), (2, '2026-04-30 23:59:59');";

        private const string cPrintingData =
            "{\"itemData\":{\"Rows\":[" +
            "{\"Debtor\":\"Sales\",\"GLCode\":\"1000\",\"GLDescription\":\"Accommodation\",\"ExclTax\":\"1000.00\",\"Tax\":\"150.00\",\"InclTax\":\"1150.00\",\"TaxPercentage\":\"15.00\",\"TotalCredit\":\"1150.00\",\"FontBold\":true,\"Tag\":{\"Description\":\"Accommodation\"}}," +
            "{\"Debtor\":\"Payments\",\"GLCode\":\"8400\",\"GLDescription\":\"Cash\",\"TotalCredit\":\"-500.00\",\"Tag\":{\"Description\":\"Cash\"}}]}," +
            "\"SubItemData\":[[" +
            "{\"Debtor\":\"Jane Smith\",\"GLCode\":\"1000\",\"Folio\":\"10\",\"ExclTax\":\"600.00\",\"Tax\":\"90.00\",\"InclTax\":\"690.00\",\"TaxPercentage\":\"15.00\",\"TotalCredit\":\"690.00\",\"SubRowDropDownName\":\"Accommodation\"}]," +
            "[{\"Debtor\":\"Acme Tours\",\"GLCode\":\"8400\",\"TotalCredit\":\"-500.00\",\"SubRowDropDownName\":\"Cash\"}," +
            "{\"Debtor\":\"Elsewhere\",\"GLCode\":\"9999\",\"TotalCredit\":\"-1.00\",\"SubRowDropDownName\":\"Not printed\"}]]}";

        [Fact]
        public void ExportDetailPrintsEachRowWithTheDetailRowsItsTagNames()
        {
            Report lReport = new TestDatabase(cCloses).Run("ExportDetail", "doExportDetailPrint", "2", cPrintingData);

            Assert.Equal("Sales", lReport.Header);
            Assert.StartsWith("Period Closed Off : ", lReport.SubHeaders[0]);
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

            Assert.StartsWith("Period Closed Off : Up until ", lReport.SubHeaders[0]);
            Assert.Equal(new[] { "R600.00", "R90.00", "R690.00", "R15.00", "R690.00" }, Cells(lReport.Sections[0].Rows[1]).Skip(7));
            Assert.Equal(new[] { "R", "R", "R", "R", "R-500.00" }, Cells(lReport.Sections[0].Rows[3]).Skip(7));
        }

        [Fact]
        public void DepositsReceivedAndAppliedOnALaterCloseShowsTheDepositsAppliedInItsPeriod()
        {
            Report lReport = new TestDatabase(cExportedDeposits).Run("DepositsReceivedAndApplied", "DepositsReceivedAndAppliedReport", "2", "2026-04-30", "0", "2026-03-31");

            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).ToArray();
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
