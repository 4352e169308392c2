/*
 * Tests the uninvoiced-transactions report and the aged analysis of invoices against seeded data.
 * The aged tests share agedDebtors, which dates invoices and transactions a set number of days
 * before now, so each lands in the same ageing bucket whenever the test runs. The string arguments
 * passed to Run choose which debtors are included and whether contact details are added. Expected
 * figures are traced from the inserted amounts, and rows are compared as filtered or joined cell
 * texts.
 */
using System;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class DebtorsTests
    {
        [Fact]
        public void UninvoicedTransactionSumsTheLiveUninvoicedTransactionsOfActiveOutReservations()
        {
            // Reservations 10 and 11 have ReservationStatusID 4 and reservation 12 has 3.
            // Transaction 7 carries a Cancel_TransactionID, and transaction 6 is allocated to
            // invoice 900.
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed'), (7, 'Ann', 'Lee');" +
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
                "INSERT INTO GarletorProducts (ProductID, Name, Description) VALUES (100, 'Room 12', 'Sea view'), (101, 'Room 14', 'Garden');" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, Agent_AccountID, ProductID, ReservationStatusID, IsActive, DateArrival, DateDepart) VALUES " +
                "(10, 1, 5, NULL, 100, 4, 1, '2026-03-01 00:00:00', '2026-03-04 00:00:00')," +
                "(11, 1, 6, 1, 101, 4, 1, '2026-03-02 00:00:00', '2026-03-05 00:00:00')," +
                "(12, 1, 7, NULL, 100, 3, 1, '2026-03-02 00:00:00', '2026-03-05 00:00:00');" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, VenueID, ProductID, LevyID, PaymentTypeID, ExpenseTypeID, Amount, Cancel_TransactionID) VALUES " +
                "(1, 10, 1, 100, NULL, NULL, NULL, 900, NULL), (2, 10, 1, NULL, 3, NULL, NULL, 30, NULL), (3, 10, 1, NULL, NULL, 1, NULL, -500, NULL)," +
                "(4, 11, 1, 101, NULL, NULL, NULL, 1200, NULL), (5, 11, 1, NULL, NULL, NULL, 6, 80, NULL), (6, 11, 1, 101, NULL, NULL, NULL, 400, NULL)," +
                "(7, 10, 1, 100, NULL, NULL, NULL, 250, 9), (8, 12, 1, 100, NULL, NULL, NULL, 700, NULL);" +
                "INSERT INTO SdInvoices (InvoiceID, ReservationID, IsCancelled) VALUES (900, 11, 0);" +
                "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (900, 6, 400, 0);");

            Report lReport = lDatabase.Run("UninvoicedTransaction", "UninvoicedTransactionReport");

            Report.Section lSection = lReport.Sections.Single();
            // For reservation 10, R 930.00 is the 900 charge for Room 12 plus the 30 levy, R
            // -500.00 is the payment, and the last amount is 0 since it has no expense. The 250
            // with a Cancel_TransactionID is left out, and Guest fills the account cell because
            // there is no agent. Cells 3 and 4 are not compared.
            Assert.Equal(new[] { "10", "Room 12", "Sea view", "Jane Smith", "Guest", "R 930.00", "R -500.00", "R 0.00" }, Cells(lSection.Rows[0]).Where((c, i) => i != 3 && i != 4));
            // Reservation 11 shows only 1200 because its 400 charge is on invoice 900; the 80 with
            // an ExpenseTypeID goes to the last column.
            Assert.Equal(new[] { "11", "Room 14", "Garden", "Tom Reed", "Acme Tours", "R 1,200.00", "R 0.00", "R 80.00" }, Cells(lSection.Rows[1]).Where((c, i) => i != 3 && i != 4));
            // Totals are 930 + 1200 = 2130, -500 and 80. Reservation 12, with status 3, has no row
            // and adds nothing.
            Assert.Equal(new[] { "Totals", "R 2,130.00", "R -500.00", "R 80.00" }, Cells(lSection.Rows[2]).Where(c => c != ""));
            Assert.Equal(3, lSection.Rows.Count);
        }

        /// <summary>
        /// Debtors whose items are dated back from now, as the report ages them as at now: Acme Tours (an open invoice of 10 days,
        /// one of 45 days, a paid one of 200 days, an unallocated payment, a cancelled invoice), Big Corp (100 days),
        /// guest Tom Reed (70 days) and guest Ann Lee (paid).
        /// </summary>
        private static TestDatabase agedDebtors()
        {
            // Builds a quoted SQL datetime literal that many days before now; each call reads the
            // clock again, so lAgo(10) gives a date ten days back.
            Func<int, string> lAgo = pDays => "'" + DateTime.Now.AddDays(-pDays).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            // Transactions 5 and 10 settle invoices 912 and 915, and invoice 916's only allocation
            // row is marked cancelled too. Transaction 6 is the only payment on no invoice.
            return new TestDatabase(
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname, TelNumberWork, FaxNumberWork, EmailAddress) VALUES (5, 'Jane', 'Smith', NULL, NULL, NULL), (6, 'Tom', 'Reed', NULL, NULL, NULL)," +
                "(7, 'Ann', 'Lee', NULL, NULL, NULL), (8, 'Bob', 'Booker', '011 555 0101', '011 555 0102', 'bob@acme.example');" +
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive, TelNumberWork, FaxNumberWork, Email) VALUES (1, 'Acme Tours', 2, 1, '021 555 0100', '021 555 0199', 'desk@acme.example'), (2, 'Big Corp', 3, 1, NULL, NULL, NULL);" +
                "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name) VALUES (1, 'Cash'), (2, 'EFT');" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, Account_ContactID, Agent_AccountID, VoucherNo, DateArrival, DateDepart) VALUES " +
                "(20, 1, 5, 8, 1, 'V-778', '2026-01-10 00:00:00', '2026-01-12 00:00:00'), (21, 1, 6, NULL, NULL, NULL, '2026-01-10 00:00:00', '2026-01-12 00:00:00'), (22, 1, 7, NULL, NULL, NULL, NULL, NULL);" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, VenueID, ProductID, PaymentTypeID, Amount, Cancel_TransactionID, DateCreated) VALUES " +
                "(1, 20, 1, 1, 100, NULL, 1000, NULL, " + lAgo(11) + "), (2, 20, 1, 1, NULL, 1, -400, NULL, " + lAgo(10) + "), (3, NULL, 1, 1, 100, NULL, 500, NULL, " + lAgo(46) + ")," +
                "(4, NULL, 1, 1, 100, NULL, 300, NULL, " + lAgo(201) + "), (5, NULL, 1, 1, NULL, 2, -300, NULL, " + lAgo(190) + "), (6, NULL, 1, 1, NULL, 2, -100, NULL, " + lAgo(5) + ")," +
                "(7, NULL, 2, 1, 100, NULL, 800, NULL, " + lAgo(101) + "), (8, 21, NULL, 1, 100, NULL, 250, NULL, " + lAgo(71) + "), (9, 22, NULL, 1, 100, NULL, 180, NULL, " + lAgo(39) + ")," +
                "(10, 22, NULL, 1, NULL, 1, -180, NULL, " + lAgo(38) + "), (11, NULL, 1, 1, 100, NULL, 90, NULL, " + lAgo(20) + ");" +
                "INSERT INTO SdInvoices (InvoiceID, DateCreated, ReservationID, AccountID, Comments, IsCancelled) VALUES " +
                "(910, " + lAgo(10) + ", 20, 1, 'Stay of Jane Smith', 0), (911, " + lAgo(45) + ", NULL, 1, 'Conference lunch', 0), (912, " + lAgo(200) + ", NULL, 1, 'Old dinner', 0)," +
                "(913, " + lAgo(100) + ", NULL, 2, 'Year-end function', 0), (914, " + lAgo(70) + ", 21, NULL, 'Room', 0), (915, " + lAgo(38) + ", 22, NULL, 'Room', 0), (916, " + lAgo(20) + ", NULL, 1, 'Wrong lunch', 1);" +
                "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (910, 1, 1000, 0), (910, 2, -400, 0), (911, 3, 500, 0), (912, 4, 300, 0), (912, 5, -300, 0)," +
                "(913, 7, 800, 0), (914, 8, 250, 0), (915, 9, 180, 0), (915, 10, -180, 0), (916, 11, 90, 1);");
        }

        [Fact]
        public void AgedAnalysisAgesTheOpenInvoicesOfEachDebtorWithBlockAndGrandTotals()
        {
            // All debtors appear in one section. The first column header is the first debtor's
            // name, and each later debtor starts with a row naming it.
            Report lReport = agedDebtors().Run("AgedAnalysisInvoices", "AgedAnalysisInvoicesReport", "0", "true", "false", "false", "false");

            // Each row is cut down to cells 1 to 12, dropping the first cell, which holds the
            // debtor names, and every later cell.
            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r).Where((c, i) => i != 0 && i < 13))).ToArray();
            // Invoice 911 (45 days) falls in 30 Days, and 910 (10 days) in Current with 1000 - 400
            // = 600 open. The unallocated EFT of -100 shows as invoice 0 in Current, and paid 912
            // and cancelled 916 have no rows. Acme's totals are 1500, -500 and 1000, with Current
            // at 600 - 100 = 500.
            Assert.Equal(new[]
            {
                "Folio No.|Invoice No.|Voucher No.|Invoice Description|Invoice Total|Payments Allocated|Invoice Balance|Current|30 Days|60 Days|90 Days|120+ Days",
                "|911||Conference lunch|500|0|500|0|500|0|0|0",
                "20|910|V-778|Stay of Jane Smith|1000|-400|600|600|0|0|0|0",
                "|0||Unallocated EFT|0|-100|-100|-100|0|0|0|0",
                "|||Totals|1500|-500|1000|500|500|0|0|0"
            }, lRows.Take(5));
            Assert.Equal("Acme Tours", lReport.Sections[0].Columns[0].Text);
            // Guests are labelled with their reservation number, as in Tom Reed (21). Ann Lee,
            // whose invoice 915 is settled, is not listed.
            Assert.Equal(new[] { "Big Corp", "Tom Reed (21)" }, lReport.Sections[0].Rows.Select(r => r.Cells[0].Text).Where(t => t.StartsWith("Big") || t.StartsWith("Tom") || t.StartsWith("Ann")));
            // Grand totals add Big Corp's 800 (100 days, 90 Days) and Tom Reed's 250 (70 days, 60
            // Days) to Acme's figures. That gives 1500 + 800 + 250 = 2550 invoiced and 1000 + 800
            // + 250 = 2050 open.
            Assert.Equal("|||Grand Totals|2550|-500|2050|500|500|250|800|0", lRows.Last());
        }

        [Fact]
        public void AgedAnalysisOfGuestsOnlyLeavesOutTheAccounts()
        {
            // This call differs from the previous one only in the third argument, which restricts
            // the report to guests and leaves Tom Reed.
            Report lReport = agedDebtors().Run("AgedAnalysisInvoices", "AgedAnalysisInvoicesReport", "0", "true", "true", "false", "false");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal("Tom Reed (21)", lSection.Columns[0].Text);
            // Row 1 is his invoice 914, in 60 Days. The first cell and the two cells after the
            // buckets are skipped, and the last two cells are the <Guest> marker and his name.
            Assert.Equal(new[] { "21", "914", "", "Room", "250", "0", "250", "0", "0", "250", "0", "0", "<Guest>", "Tom Reed" }, Cells(lSection.Rows[1]).Skip(1).Where((c, i) => i < 12 || i > 13));
            // His 250 is the whole grand total, all of it in 60 Days.
            Assert.Equal(new[] { "Grand Totals", "250", "0", "250", "0", "0", "250", "0", "0" }, Cells(lSection.Rows.Last()).Skip(4).Take(9));
        }

        [Fact]
        public void AgedAnalysisOfCompaniesWithContactsGivesTheAccountAndBookerDetails()
        {
            // With the last two flags set, Tom Reed is dropped and Acme Tours' block opens with
            // the account's telephone, fax and email rows.
            Report lReport = agedDebtors().Run("AgedAnalysisInvoices", "AgedAnalysisInvoicesReport", "0", "true", "false", "true", "true");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal("Acme Tours", lSection.Columns[0].Text);
            Assert.Equal(new[] { "Tel No. : |021 555 0100", "Fax No. : |021 555 0199", "Email : |desk@acme.example" }, lSection.Rows.Take(3).Select(r => string.Join("|", Cells(r).Where(c => c != ""))));
            // From cell 17 on, a header row names the booker columns, and row 5 holds Bob Booker,
            // the Account_ContactID of reservation 20.
            Assert.Equal(new[] { "Contact Person", "Work Tel No.", "Work Fax No.", "Email" }, Cells(lSection.Rows[3]).Skip(17));
            Assert.Equal(new[] { "Bob Booker", "011 555 0101", "011 555 0102", "bob@acme.example" }, Cells(lSection.Rows[5]).Skip(17));
            Assert.DoesNotContain(lSection.Rows, r => r.Cells[0].Text.StartsWith("Tom Reed"));
            // Without Tom Reed's 250, the grand totals are 1500 + 800 = 2300 invoiced and 1000 +
            // 800 = 1800 open.
            Assert.Equal(new[] { "Grand Totals", "2300", "-500", "1800" }, Cells(lSection.Rows.Last()).Skip(4).Take(4));
        }
    }
}
