using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class CompaniesTests
    {
        // Commissions (expense type 2) on bookings, settled by a payment (6) or a write-off (14) that points back through Comm_TransactionID.
        private const string cCommissions =
            "INSERT INTO SdVenues (VenueID, Name, CurrencySymbol) VALUES (2, 'Hilltop Inn', 'R');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1), (2, 'Blue Safaris', 7, 1);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, Other_AccountID, Agent_AccountID, Conf_ReservationID, DateArrival, DateDepart) VALUES " +
            "(10, 1, 5, 1, NULL, NULL, '2026-03-01 14:00:00', '2026-03-04 10:00:00'), (11, 1, 6, 2, 2, NULL, '2026-03-05 14:00:00', '2026-03-07 10:00:00')," +
            "(12, 1, 5, 1, NULL, 12, '2026-03-09 14:00:00', '2026-03-10 10:00:00'), (13, 1, 6, 1, NULL, NULL, '2026-03-08 14:00:00', '2026-03-10 10:00:00');" +
            "INSERT INTO SdTransactions (TransactionID, VenueID, ReservationID, AccountID, ExpenseTypeID, Amount, Tax1, DateEffective, DateCreated, UserID, IsIncome, CommissionPaid, Comm_TransactionID, Cancel_TransactionID) VALUES " +
            "(1, 1, 10, 1, 2, 150, 19.57, '2026-04-04 10:00:00', '2026-03-01 10:00:00', 7, 0, 0, NULL, NULL)," +
            "(2, 1, 13, 1, 2, 200, 26.09, '2026-03-10 10:00:00', '2026-03-08 09:00:00', 8, 0, 1, NULL, NULL)," +
            "(3, 1, 11, 2, 2, 80, 10.43, '2026-03-07 10:00:00', '2026-03-05 15:00:00', 7, 0, 1, NULL, NULL)," +
            "(4, 1, 12, 1, 2, 99, 12.91, '2026-03-10 10:00:00', '2026-03-09 15:00:00', 7, 0, 0, NULL, NULL)," +
            "(5, 1, 13, 1, 6, 200, 26.09, '2026-03-20 11:00:00', '2026-03-20 11:00:00', 8, 0, 1, 2, NULL)," +
            "(6, 1, 11, 2, 14, 80, 10.43, '2026-03-21 12:00:00', '2026-03-21 12:00:00', 7, 0, 1, 3, NULL)," +
            "(7, 1, 10, 1, 2, 55, 7.17, '2026-03-04 10:00:00', '2026-03-02 10:00:00', 7, 0, 0, NULL, 70)," +
            "(8, 1, 10, 1, 2, 60, 7.83, '2026-03-04 10:00:00', '2026-03-03 10:00:00', 7, 0, 0, NULL, NULL)," +
            "(9, 2, 10, 1, 2, 70, 9.13, '2026-03-04 10:00:00', '2026-03-03 10:00:00', 7, 0, 0, NULL, NULL)," +
            "(10, 1, 13, 1, 2, 40, 5.22, '2026-03-25 10:00:00', '2026-04-02 10:00:00', 8, 0, 0, NULL, NULL)," +
            "(11, 1, 13, 1, 14, 25, 3.26, '2026-03-23 10:00:00', '2026-03-23 10:00:00', 7, 0, 1, NULL, 71);" +
            "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, UserID, AccountID, IsCancelled) VALUES (301, '2026-03-06 09:00:00', '2026-03-06 09:00:00', 7, 1, 0);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (301, 8, 60, 0);";

        /// <summary>Company, invoice, folio, guest, tax, amount, user and, where the report has them, written off and paid.</summary>
        private static string commissionLine(Report.Row pRow)
        {
            string[] lCells = Cells(pRow);
            return string.Join("|", new[] { 0, 1, 2, 8, 9, 10, 11, 12, 13 }.Where(i => i < lCells.Length).Select(i => lCells[i]));
        }

        [Fact]
        public void CommissionsOutstandingListsUninvoicedUnpaidCommissions()
        {
            Report lReport = new TestDatabase(cCommissions).Run("CommissionsOutstanding", "GetCommissionsOutstandingReport");

            Assert.Equal(new[]
            {
                "Acme Tours||10|Jane Smith|R 19.57|R 150.00|Sam Cook",
                "Acme Tours||13|Tom Reed|R 5.22|R 40.00|Lee Ward",
                "Totals||||R 24.79|R 190.00|"
            }, lReport.Sections.Single().Rows.Select(commissionLine));
        }

        [Fact]
        public void CommissionsPaidListsPaidAndWrittenOffCommissions()
        {
            Report lReport = new TestDatabase(cCommissions).Run("CommissionsPaid", "GetCommissionsPaidReport");

            Assert.Equal(new[]
            {
                "Acme Tours||13|Tom Reed|R 26.09|R 200.00|Lee Ward",
                "Blue Safaris||11|Tom Reed|R 10.43|R 80.00|Sam Cook",
                "Totals||||R 36.52|R 280.00|"
            }, lReport.Sections.Single().Rows.Select(commissionLine));
        }

        [Fact]
        public void CommissionTransactionsByCaptureDateShowHowEachCommissionWasSettled()
        {
            Report lReport = new TestDatabase(cCommissions).Run("CommissionTransactions", "CommissionTransactionsReport", "2026-03-01", "2026-03-31", "false");

            Assert.Equal(new[]
            {
                "Acme Tours||10|Jane Smith|R 19.57|R 150.00|Sam Cook|R 0.00|R 0.00",
                "Acme Tours|301|10|Jane Smith|R 7.83|R 60.00|Sam Cook|R 0.00|R 0.00",
                "Acme Tours||13|Tom Reed|R 26.09|R 200.00|Lee Ward|R 0.00|R 200.00",
                "Blue Safaris||11|Tom Reed|R 10.43|R 80.00|Sam Cook|R 80.00|R 0.00",
                "Totals||||R 63.92|R 490.00||R 80.00|R 200.00"
            }, lReport.Sections.Single().Rows.Select(commissionLine));
        }

        [Fact]
        public void CommissionTransactionsByEffectiveDateTakeTheEffectiveDateInstead()
        {
            Report lReport = new TestDatabase(cCommissions).Run("CommissionTransactions", "CommissionTransactionsReport", "2026-03-01", "2026-03-31", "true");

            Assert.Equal(new[] { "R 60.00", "R 200.00", "R 40.00", "R 80.00", "R 380.00" }, lReport.Sections.Single().Rows.Select(r => r.Cells[10].Text));
        }
    }
}
