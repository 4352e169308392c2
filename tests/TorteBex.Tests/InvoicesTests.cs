/*
 * Checks the invoice reports against six invoices: 900 on a guest reservation, 901 issued in March
 * but created in February on an account reservation, and 902 on a company account with no
 * reservation. There are also two cancelled ones, 903 issued in March and 904 issued in February
 * and cancelled in March, plus 905 issued in April. Each test runs a report with a period and date
 * or entity modes, then compares cell texts, mostly after Cells and a filter on cell index or on
 * empty cells.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class InvoicesTests
    {
        /// <summary>
        /// Transaction 7 carries a Cancel_TransactionID; the details reports leave it out while the
        /// departmental and all-invoices reports count it. Cancelled invoices 903 and 904 link
        /// transactions 1, 2, 5 and 6 a second time.
        /// </summary>
        internal const string cInvoices =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1), (2, 'Big Corp', 3, 1);" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name) VALUES (1, 'Rooms'), (2, 'Food');" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description, ProductTypeID) VALUES (100, 'Room 12', 'Sea view', 1), (200, 'Burger', 'Kitchen', 2);" +
            "INSERT INTO GarletorLevies (LevyID, Name) VALUES (3, 'Tourism levy');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name) VALUES (1, 'Cash'), (2, 'Card');" +
            "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name) VALUES (6, 'Commission');" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, ProductID, IsActive, DateArrival, DateDepart) VALUES " +
            "(10, 1, 5, 100, 1, '2026-03-01 00:00:00', '2026-03-04 00:00:00'), (11, 1, 6, 100, 1, '2026-02-20 00:00:00', '2026-02-22 00:00:00');" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, VenueID, ProductID, LevyID, PaymentTypeID, ExpenseTypeID, Amount, Tax1, Quantity, Cancel_TransactionID, DateCreated) VALUES " +
            "(1, 10, NULL, 1, 100, NULL, NULL, NULL, 900, 117.39, 3, NULL, '2026-03-01 15:00:00')," +
            "(2, 10, NULL, 1, NULL, 3, NULL, NULL, 30, 0, 3, NULL, '2026-03-01 15:00:00')," +
            "(3, 10, NULL, 1, NULL, NULL, 1, NULL, -500, 0, 1, NULL, '2026-03-02 15:00:00')," +
            "(4, 10, NULL, 1, 200, NULL, NULL, NULL, 115, 15, 1, NULL, '2026-03-02 19:00:00')," +
            "(5, 11, 1, 1, 100, NULL, NULL, NULL, 1200, 156.52, 2, NULL, '2026-02-21 15:00:00')," +
            "(6, 11, 1, 1, NULL, NULL, NULL, 6, -120, 0, 1, NULL, '2026-02-21 15:00:00')," +
            "(7, 11, 1, 1, 200, NULL, NULL, NULL, 50, 0, 1, 9, '2026-02-21 15:00:00')," +
            "(8, NULL, 2, 1, 200, NULL, NULL, NULL, 230, 30, 2, NULL, '2026-03-05 12:00:00')," +
            "(9, NULL, 2, 1, NULL, NULL, 2, NULL, -230, 0, 1, NULL, '2026-03-06 12:00:00');" +
            "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, UserID, ReservationID, AccountID, IsCancelled, CancelDate, Cancel_UserID, CancelReason) VALUES " +
            "(900, '2026-03-04 10:00:00', '2026-03-04 10:00:00', 7, 10, NULL, 0, NULL, NULL, NULL)," +
            "(901, '2026-03-02 09:00:00', '2026-02-22 10:00:00', 8, 11, 1, 0, NULL, NULL, NULL)," +
            "(902, '2026-03-06 12:00:00', '2026-03-06 12:00:00', 7, NULL, 2, 0, NULL, NULL, NULL)," +
            "(903, '2026-03-03 09:00:00', '2026-03-03 09:00:00', 7, 10, NULL, 1, '2026-03-04 09:30:00', 8, 'Wrong guest')," +
            "(904, '2026-02-10 09:00:00', '2026-02-10 09:00:00', 7, 11, 1, 1, '2026-03-10 09:30:00', 7, 'Duplicate')," +
            "(905, '2026-04-10 09:00:00', '2026-04-10 09:00:00', 7, 11, 1, 0, NULL, NULL, NULL);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES " +
            "(900, 1, 900, 0), (900, 2, 30, 0), (900, 3, -500, 0), (900, 4, 115, 0), (901, 5, 1200, 0), (901, 6, -120, 0), (901, 7, 50, 0)," +
            "(902, 8, 230, 0), (902, 9, -230, 0), (903, 1, 900, 1), (903, 2, 30, 1), (904, 5, 1200, 1), (904, 6, -120, 1);";

        [Fact]
        public void InvoiceDetailsListsLiveInvoicesOfThePeriodWithTheirLiveTransactions()
        {
            // Mode "0" takes IssueDate, so 901 is in and 903, 904 and 905 are out.
            Report lReport = new TestDatabase(cInvoices).Run("InvoiceDetails", "GetInvoiceDetailsReport", "2026-03-01", "2026-03-31", "0");

            Report.Section lSection = lReport.Sections.Single();
            // Charges are 900 + 30 + 115 = 1,045, payments -500 and balance 545. The stay is 3
            // nights, from 1 to 4 March. Only the user's first name shows.
            Assert.Equal(new[] { "900", "04/03/2026", "04/03/2026", "Sam", "10", "01/03/2026", "04/03/2026", "3", "Smith - Jane", "Guest", "R 1,045.00", "R 0.00", "R -500.00", "R 545.00" }, Cells(lSection.Rows[0]));
            // Transaction 7 is left out, so charges are 1,200, not 1,250. The account name fills
            // the booked-by cell.
            Assert.Equal(new[] { "901", "Lee", "11", "Reed - Tom", "Acme Tours", "R 1,200.00", "R -120.00", "R 0.00", "R 1,080.00" }, Cells(lSection.Rows[1]).Where((c, i) => i == 0 || i == 3 || i == 4 || i >= 8));
            // With no reservation, folio and nights are empty and the guest cell reads POS. 230 -
            // 230 leaves a zero balance.
            Assert.Equal(new[] { "902", "", "", "POS", "Big Corp", "R 0.00" }, Cells(lSection.Rows[2]).Where((c, i) => i == 0 || i == 4 || i == 7 || i == 8 || i == 9 || i == 13));
            // Charges 1,045 + 1,200 + 230 = 2,475 and balance 545 + 1,080 + 0 = 1,625.
            Assert.Equal(new[] { "Total", "R 2,475.00", "R -120.00", "R -730.00", "R 1,625.00" }, Cells(lSection.Rows[3]).Where(c => c != ""));
            Assert.Equal(4, lSection.Rows.Count);
        }

        [Fact]
        public void InvoiceDetailsByCreationDateLeavesOutAnInvoiceCreatedBeforeThePeriod()
        {
            // Mode "1" takes DateCreated, which drops 901, created on 22 February.
            Report lReport = new TestDatabase(cInvoices).Run("InvoiceDetails", "GetInvoiceDetailsReport", "2026-03-01", "2026-03-31", "1");

            Assert.Equal(new[] { "900", "902", "Total" }, lReport.Sections[0].Rows.Select(r => r.Cells[0].Text));
        }

        [Fact]
        public void CancelledInvoiceDetailsListsCancelledInvoicesWithTheirCancellation()
        {
            Report lReport = new TestDatabase(cInvoices).Run("CancelledInvoiceDetails", "GetCancelledInvoiceDetailsReport", "2026-03-01", "2026-03-31", "0");

            Report.Section lSection = lReport.Sections.Single();
            // Cells 1, 2 and 11 are not compared. 903 totals 900 + 30 = 930, and both the issuing
            // and the cancelling user are named in full.
            Assert.Equal(new[] { "903", "Sam Cook", "10", "Smith - Jane", "Guest", "R 930.00", "R 0.00", "R 0.00", "R 930.00", "Lee Ward", "Wrong guest" }, Cells(lSection.Rows[0]).Where((c, i) => i != 1 && i != 2 && i != 11));
            Assert.Equal(new[] { "Total", "R 930.00", "R 0.00", "R 0.00", "R 930.00" }, Cells(lSection.Rows[1]).Where(c => c != ""));
            Assert.Equal(2, lSection.Rows.Count);
        }

        [Fact]
        public void CancelledInvoiceDetailsByCancelDateTakesAnInvoiceIssuedEarlierButCancelledInThePeriod()
        {
            // Mode "2" takes CancelDate, so 904, cancelled on 10 March, joins 903.
            Report lReport = new TestDatabase(cInvoices).Run("CancelledInvoiceDetails", "GetCancelledInvoiceDetailsReport", "2026-03-01", "2026-03-31", "2");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "903", "904", "Total" }, lSection.Rows.Select(r => r.Cells[0].Text));
            // Charges 930 + 1,200 = 2,130, expenses -120 from 904, and a balance of 2,010.
            Assert.Equal(new[] { "R 2,130.00", "R -120.00", "R 0.00", "R 2,010.00" }, Cells(lSection.Rows[2]).Skip(7).Take(4));
        }

        [Fact]
        public void DepartmentalIncomeTotalsInvoicedTransactionsPerProductLevyExpenseAndPaymentType()
        {
            // Cancelled 903 and 904 add nothing: Room 12's quantity is 3 + 2 = 5 from 900 and 901
            // alone.
            Report lReport = new TestDatabase(cInvoices).Run("DepartmentalInvoices", "GetDepartmentalIncomeForAllReport", "2026-03-01", "2026-03-31", "0", "0");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal("Departmental Income Report - Including Guests, Accounts and Companies", lReport.Header);
            // Excluding tax is the amount less Tax1: (900 - 117.39) + (1,200 - 156.52) = 1,826.09.
            // Burger counts 1 + 1 + 2 = 4 from transactions 4, 7 and 8. Each later group gets a
            // blank row, a caption row and its own totals.
            Assert.Equal(new[]
            {
                "Room 12 - Sea view|5|R 1,826.09|R 273.91|R 2,100.00", "Burger - Kitchen|4|R 350.00|R 45.00|R 395.00", "Totals|9|R 2,176.09|R 318.91|R 2,495.00", "||||",
                "Levies||||", "Tourism levy|3|R 30.00|R 0.00|R 30.00", "Totals|3|R 30.00|R 0.00|R 30.00", "||||",
                "Expenses||||", "Commission|1|R -120.00|R 0.00|R -120.00", "Totals|1|R -120.00|R 0.00|R -120.00", "||||",
                "Payments||||", "Cash|1|R -500.00|R 0.00|R -500.00", "Card|1|R -230.00|R 0.00|R -230.00", "Totals|2|R -730.00|R 0.00|R -730.00"
            }, lSection.Rows.Select(r => string.Join("|", Cells(r))));
        }

        [Fact]
        public void DepartmentalIncomeForCompaniesByCreationDateTakesOnlyCompanyInvoices()
        {
            // Only 902, the invoice on account 2, remains. The Levies and Expenses groups have no
            // rows and are left out whole.
            Report lReport = new TestDatabase(cInvoices).Run("DepartmentalInvoices", "GetDepartmentalIncomeForAllReport", "2026-03-01", "2026-03-31", "3", "1");

            Assert.Equal(new[] { "Burger - Kitchen|2|R 200.00|R 30.00|R 230.00", "Totals|2|R 200.00|R 30.00|R 230.00", "||||", "Payments||||", "Card|1|R -230.00|R 0.00|R -230.00", "Totals|1|R -230.00|R 0.00|R -230.00" },
                lReport.Sections[0].Rows.Select(r => string.Join("|", Cells(r))));
        }

        [Fact]
        public void AllInvoicesGivesAColumnPerProductLevyExpenseAndPaymentWithTotals()
        {
            // The options arrive as one JSON string parameter.
            Report lReport = new TestDatabase(cInvoices).Run("AlInvoices", "GetAllInvoicesReport", "2026-03-01", "2026-03-31", "{\"ByDate\":0,\"Entity\":0,\"SummarisedBy\":0}");

            Report.Section lSection = lReport.Sections.Single();
            // Six fixed columns come first, then one column per product, levy, expense type and
            // payment type used, each group closed by a Total column.
            Assert.Equal(new[] { "Room 12 - Sea view", "Burger - Kitchen", "Total", "Tourism levy", "Total", "Commission", "Total", "Cash", "Card", "Total" }, lSection.Columns.Skip(6).Select(c => c.Text));
            Assert.Equal(new[] { "900", "10", "Jane Smith", "R 900.00", "R 115.00", "R 1,015.00", "R 30.00", "R 30.00", "R 0.00", "R 0.00", "R -500.00", "R 0.00", "R -500.00" }, Cells(lSection.Rows[0]).Where((c, i) => i == 0 || i >= 4));
            // Here the account name fills the name cell, and transaction 7's 50 appears under
            // Burger.
            Assert.Equal(new[] { "901", "11", "Acme Tours", "R 1,200.00", "R 50.00", "R 1,250.00", "R 0.00", "R 0.00", "R -120.00", "R -120.00", "R 0.00", "R 0.00", "R 0.00" }, Cells(lSection.Rows[1]).Where((c, i) => i == 0 || i >= 4));
            Assert.Equal(new[] { "902", "", "Big Corp", "R 0.00", "R 230.00", "R 230.00", "R 0.00", "R 0.00", "R 0.00", "R 0.00", "R 0.00", "R -230.00", "R -230.00" }, Cells(lSection.Rows[2]).Where((c, i) => i == 0 || i >= 4));
            // Room 12 is 900 + 1,200 = 2,100, and Burger is 115 + 50 + 230 = 395.
            Assert.Equal(new[] { "R 2,100.00", "R 395.00", "R 2,495.00", "R 30.00", "R 30.00", "R -120.00", "R -120.00", "R -500.00", "R -230.00", "R -730.00" }, Cells(lSection.Rows[3]).Skip(6));
            Assert.Equal(4, lSection.Rows.Count);
        }

        [Fact]
        public void AllInvoicesSummarisedByProductTypeGivesAColumnPerProductType()
        {
            // Entity "1" keeps only 900, so no Commission or Card column appears. Food comes
            // before Rooms although Rooms has the lower ProductTypeID.
            Report lReport = new TestDatabase(cInvoices).Run("AlInvoices", "GetAllInvoicesReport", "2026-03-01", "2026-03-31", "{\"ByDate\":0,\"Entity\":1,\"SummarisedBy\":1}");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "Food", "Rooms", "Total", "Tourism levy", "Total", "Cash", "Total" }, lSection.Columns.Skip(6).Select(c => c.Text));
            // Food 115 + Rooms 900 = 1,015.
            Assert.Equal(new[] { "900", "R 115.00", "R 900.00", "R 1,015.00" }, Cells(lSection.Rows[0]).Where((c, i) => i == 0 || (i >= 6 && i <= 8)));
            Assert.Equal(2, lSection.Rows.Count);
        }

        [Fact]
        public void AllInvoicesByArrivalKeepsOutCancelledInvoicesOfReservationsArrivingInThePeriod()
        {
            // ByDate 2 goes by reservation arrival. 901's reservation arrives in February,
            // cancelled 903 is kept out, and 902, with no reservation, still appears. The totals
            // row starts with an empty cell.
            Report lReport = new TestDatabase(cInvoices).Run("AlInvoices", "GetAllInvoicesReport", "2026-03-01", "2026-03-31", "{\"ByDate\":2,\"Entity\":0,\"SummarisedBy\":0}");

            Assert.Equal(new[] { "900", "902", "" }, lReport.Sections[0].Rows.Select(r => r.Cells[0].Text));
        }

        [Fact]
        public void AllInvoicesGiveAnInvoiceOfTheLastDayOrFoundByArrivalItsAmountColumns()
        {
            // 906 is issued on 2 April on reservation 10 and links transaction 6 a second time.
            TestDatabase lDatabase = new TestDatabase(cInvoices, "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, UserID, ReservationID, IsCancelled) VALUES (906, '2026-04-02 09:00:00', '2026-04-02 09:00:00', 7, 10, 0)",
                "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (906, 6, -120, 0)");

            // 902, issued at 12:00 on the last day, still counts, so the end date covers the whole
            // day.
            Assert.Equal("R -230.00", amount(lDatabase.Run("AlInvoices", "GetAllInvoicesReport", "2026-03-01", "2026-03-06", "{\"ByDate\":0,\"Entity\":0,\"SummarisedBy\":0}"), "902", "Card"));
            // 906 is issued in April but is found through reservation 10's 1 March arrival.
            Assert.Equal("R -120.00", amount(lDatabase.Run("AlInvoices", "GetAllInvoicesReport", "2026-03-01", "2026-03-31", "{\"ByDate\":2,\"Entity\":0,\"SummarisedBy\":0}"), "906", "Commission"));
        }

        /// <summary>
        /// Single throws unless exactly one row has the invoice number. FindIndex returns the first
        /// header match, so this helper suits only headers that occur once, not Total.
        /// </summary>
        private static string amount(Report pReport, string pInvoiceID, string pColumn)
        {
            Report.Section lSection = pReport.Sections.Single();
            return lSection.Rows.Single(r => r.Cells[0].Text == pInvoiceID).Cells[lSection.Columns.FindIndex(c => c.Text == pColumn)].Text;
        }
    }
}
