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
            Assert.Equal(new[] { "10", "Room 12", "Sea view", "Jane Smith", "Guest", "R 930.00", "R -500.00", "R 0.00" }, Cells(lSection.Rows[0]).Where((c, i) => i != 3 && i != 4));
            Assert.Equal(new[] { "11", "Room 14", "Garden", "Tom Reed", "Acme Tours", "R 1,200.00", "R 0.00", "R 80.00" }, Cells(lSection.Rows[1]).Where((c, i) => i != 3 && i != 4));
            Assert.Equal(new[] { "Totals", "R 2,130.00", "R -500.00", "R 80.00" }, Cells(lSection.Rows[2]).Where(c => c != ""));
            Assert.Equal(3, lSection.Rows.Count);
        }
    }
}
