/*
 * Exercises four cash-up reports: the consolidated cash-up listing, the cash-up date lookup, the
 * management summary built from a JSON list, and the cash flow forecast. Tests seed a TestDatabase
 * from SQL and run a named method through it or directly through ReportRunner.Program.Run with the
 * database file. They then compare cell text, and in one case font colour, with expected values.
 * cCashups ties cash-ups 31 and 32 to consolidated number 900. It also adds transactions outside
 * that number, either on another cash-up or not cashed up, so each test can check which of them a
 * given number picks up.
 */
using System;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    /// <summary>
    /// Each test constructs its own TestDatabase, so no seeded data passes between tests.
    /// </summary>
    public class CashupTests
    {
        /// <summary>
        /// Transactions 11 and 14 are on cash-up 31 and 12 and 13 on cash-up 32, both inside
        /// consolidated 900. Transaction 15 is on cash-up 55, 16 is not cashed up, and 17 is not
        /// cashed up and refers to transaction 99 through Cancel_TransactionID. Expense type 11 has
        /// IsPayment set and type 12 does not, and the tests expect 11 among payments and 12 among
        /// expenses.
        /// </summary>
        private const string cCashups =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description) VALUES (200, 'Burger', 'Beef');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description) VALUES (1, 'Cash', 'Cash');" +
            "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name, IsActive, ShowRefund, IsPayment) VALUES (11, 'Payout', 1, 0, 1), (12, 'Breakage', 1, 0, 0);" +
            "INSERT INTO SxConsCashup (ConsCashUpNumber, CashUpNumber, DateCashedUp) VALUES (900, 31, '2026-03-05 18:30:00'), (900, 32, '2026-03-05 18:30:00');" +
            "INSERT INTO SdTransactions (TransactionID, CashUpNumber, DateCashedUp, DateCreated, DateEffective, AccountID, ProductID, ExpenseTypeID, PaymentTypeID, Comments, Amount, UserID, Cancel_TransactionID) VALUES " +
            "(11, 31, '2026-03-05 17:00:00', '2026-03-05 12:00:00', '2026-03-05 00:00:00', NULL, 200, NULL, NULL, 'Burger', 120, 7, NULL)," +
            "(12, 32, '2026-03-05 17:10:00', '2026-03-05 14:00:00', '2026-03-05 00:00:00', NULL, NULL, 12, NULL, 'Glass', 15, 8, NULL)," +
            "(13, 32, '2026-03-05 17:10:00', '2026-03-05 15:00:00', '2026-03-05 00:00:00', 1, NULL, NULL, 1, 'Cash paid', -120, 8, NULL)," +
            "(14, 31, '2026-03-05 17:00:00', '2026-03-05 16:00:00', '2026-03-05 00:00:00', NULL, NULL, 11, NULL, 'Float out', 30, 7, NULL)," +
            "(15, 55, '2026-03-05 17:00:00', '2026-03-05 16:30:00', '2026-03-05 00:00:00', NULL, 200, NULL, NULL, 'Other cash-up', 60, 7, NULL)," +
            "(16, NULL, NULL, '2026-03-06 10:00:00', '2026-03-06 00:00:00', NULL, 200, NULL, NULL, 'Open sale', 45, 8, NULL)," +
            "(17, NULL, NULL, '2026-03-06 10:05:00', '2026-03-06 00:00:00', NULL, 200, NULL, NULL, 'Cancelled', 45, 8, 99);";

        /// <summary>
        /// Skips the first row and keeps rows whose zero-based cell 8 holds an amount, pairing that
        /// amount with the label in cell 7. Blank and header rows drop out, while item lines and
        /// totals stay in report order.
        /// </summary>
        private static string[] amounts(Report pReport)
        {
            return pReport.Sections.Single().Rows.Skip(1).Where(r => r.Cells[8].Text != "").Select(r => r.Cells[7].Text + " " + r.Cells[8].Text).ToArray();
        }

        [Fact]
        public void CashupConsolidatedTotalsTheCashUpsOfAConsolidatedNumberBySection()
        {
            Report lReport = new TestDatabase(cCashups).Run("CashupConsolidated", "GetCashupConsolidatedReport", "7", "900", "false");

            // Sales come from transaction 11 only, since 15 on cash-up 55 is left out. Breakage 12
            // is an expense. Payout 14 and cash payment 13 fall under payments, giving -90 as 30 −
            // 120. Postings and levies have no rows and total 0.00.
            Assert.Equal(new[]
            {
                "Burger R 120.00", "Total Sales R 120.00", "Total Postings R 0.00", "Total Levies R 0.00", "Sales + Postings + Levies R 120.00",
                "Glass R 15.00", "Total Expenses R 15.00",
                "Float out R 30.00", "Total Payout R 30.00", "Cash paid R -120.00", "Total Cash R -120.00", "Total Payments R -90.00"
            }, amounts(lReport));
            // The cash payment row shows its account's name in cell 10.
            Assert.Equal("Acme Tours", lReport.Sections[0].Rows.Single(r => r.Cells[7].Text == "Cash paid").Cells[10].Text);
        }

        [Fact]
        public void CashupConsolidatedShowsAForexSaleInRedAndAVoidNot()
        {
            // TestDatabase takes further SQL strings after cCashups. Transaction 18 is a sale on
            // cash-up 31 with a forex currency, and 19 refers to transaction 11 through
            // Cancel_TransactionID.
            Report lReport = new TestDatabase(cCashups, "INSERT INTO GarletorCurrencies (CurrencyID, Symbol) VALUES (1, '$')",
                "INSERT INTO SdTransactions (TransactionID, CashUpNumber, DateCreated, DateEffective, ProductID, Comments, Amount, UserID, Cancel_TransactionID, ForexCurrencyID, ForexAmount) VALUES " +
                "(18, 31, '2026-03-05 13:00:00', '2026-03-05 00:00:00', 200, 'Dollar burger', 120, 7, NULL, 1, 8), (19, 31, '2026-03-05 13:05:00', '2026-03-05 00:00:00', 200, 'Voided burger', -120, 7, 11, NULL, NULL)")
                .Run("CashupConsolidated", "GetCashupConsolidatedReport", "7", "900", "false");

            // The forex row's label colour is expected to differ from Black, while the void row's
            // is expected to be Black.
            Assert.Equal(new[] { false, true }, new[] { "Dollar burger", "Voided burger" }.Select(c => lReport.Sections[0].Rows.Single(r => r.Cells[7].Text == c).Cells[7].Style.FontColor == "Black"));
        }

        [Fact]
        public void CashupConsolidatedOfAnUnknownNumberTakesWhatIsNotCashedUpAndCanShowPaymentsOnly()
        {
            // The same database serves both runs below.
            TestDatabase lDatabase = new TestDatabase(cCashups);

            // Number 901 has no SxConsCashup rows, and only open sale 16 is listed. Transaction 15
            // carries a cash-up number, and 17 carries a Cancel_TransactionID. The expense and
            // payment totals still print, at 0.00.
            Assert.Equal(new[] { "Open sale R 45.00", "Total Sales R 45.00", "Total Postings R 0.00", "Total Levies R 0.00", "Sales + Postings + Levies R 45.00", "Total Expenses R 0.00", "Total Payments R 0.00" },
                amounts(lDatabase.Run("CashupConsolidated", "GetCashupConsolidatedReport", "7", "901", "false")));
            // With the last argument true, only the payment lines remain: the payout, the cash
            // payment and their -90 total.
            Assert.Equal(new[] { "Float out R 30.00", "Total Payout R 30.00", "Cash paid R -120.00", "Total Cash R -120.00", "Total Payments R -90.00" },
                amounts(lDatabase.Run("CashupConsolidated", "GetCashupConsolidatedReport", "7", "900", "true")));
        }

        [Fact]
        public void CashUpDateIsTheDateOfAConsolidatedOrASingleCashUp()
        {
            TestDatabase lDatabase = new TestDatabase(cCashups);

            // Consolidated number 900 with true yields the 18:30 DateCashedUp stored in its
            // SxConsCashup rows.
            Assert.Equal(new DateTime(2026, 3, 5, 18, 30, 0), ReportRunner.Program.Run(new[] { lDatabase.mFile, "CashUpNewReport", "getCashUpDate", "900", "true" }));
            // Cash-up 32 with false yields 17:10, the DateCashedUp on that cash-up's transactions.
            Assert.Equal(new DateTime(2026, 3, 5, 17, 10, 0), ReportRunner.Program.Run(new[] { lDatabase.mFile, "CashUpNewReport", "getCashUpDate", "32", "false" }));
        }

        [Fact]
        public void CashupManagementSummaryShowsEachCashUpAndTheGrandTotals()
        {
            // Cash-up 31 has sales, revenue, cash and an Over of -4. Cash-up 32 has a posting paid
            // by credit card. Fields a cash-up lacks are simply left out of its JSON object.
            string lCashups = "[{\"CashupNumberID\":31,\"User\":\"Sam Cook\",\"CashupDate\":\"2026-03-05T18:30:00\",\"Sales\":120,\"Revenue\":105,\"Cash\":126,\"TotalPayments\":126,\"Over\":-4}," +
                "{\"CashupNumberID\":32,\"User\":\"Lee Ward\",\"CashupDate\":\"2026-03-05T18:40:00\",\"Posting\":90,\"CreditCard\":90,\"TotalPayments\":90}]";

            // No SQL is seeded, because the cash-up list and the dates are passed in directly.
            Report lReport = new TestDatabase().Run("CashupManagementSummaryReport", "GetCashupManagementSummaryReport", lCashups, "2026-03-05", "false", "2026-03-05", "2026-03-05");

            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).ToArray();
            // The Over of -4 is printed under the Short label, and the Posting line keeps the
            // positive 90 as supplied.
            Assert.Equal(new[] { "Nr:|31", "Sales|120", "Short:|-4", "Nr:|32", "Posting|90" }, lRows.Where(r => r.StartsWith("Nr:") || r == "Sales|120" || r.StartsWith("Short") || r == "Posting|90"));
            // Total Posting shows -90 against the +90 line. Total Payments 216 is 126 + 90, and
            // Grand Total 321 equals Total Revenue 105 plus that 216.
            Assert.Equal(new[] { "Total Sales|R 120.00", "Total Posting|R -90.00", "Total Revenue|R 105.00", "Total Cash|R 126.00", "Total Credit Card|R 90.00", "Total Payments|R 216.00", "Grand Total|R 321.00" },
                lRows.Where(r => r.Contains("|R ")));
        }

        [Fact]
        public void CashFlowForecastGivesDepositsBillsOldDebtAndCompanyBalances()
        {
            // Reservations 20 and 23 ask for a 50% deposit, and 21 and 22 ask for none.
            // Reservation 22 is a January stay with status 4 that is invoiced as 601, and 23 has
            // status 5. Account 1 has sales on invoices 602 and 603 and a payment of -90. The link
            // of invoice 604 to transaction 38 is cancelled.
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
                "INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType) VALUES (1, 'Rooms', 0), (2, 'Food', 1);" +
                "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID) VALUES (100, 'Room 12', 1), (200, 'Burger', 2);" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, DateCreated, DateArrival, DateDepart, ReservationStatusID, IsConference, IsActive, NoShow, DepositAmount, DepositPercentage) VALUES " +
                "(20, 1, 5, '2026-02-01 10:00:00', '2026-03-10 14:00:00', '2026-03-12 10:00:00', 1, 0, 1, 0, 0, 50)," +
                "(21, 1, 6, '2026-02-02 10:00:00', '2026-03-11 14:00:00', '2026-03-13 10:00:00', 1, 0, 1, 0, 0, 0)," +
                "(22, 1, 6, '2026-01-05 10:00:00', '2026-01-10 14:00:00', '2026-01-12 10:00:00', 4, 0, 1, 0, 0, 0)," +
                "(23, 1, 5, '2026-02-03 10:00:00', '2026-03-15 14:00:00', '2026-03-16 10:00:00', 5, 0, 1, 0, 0, 50);" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, ContactID, AccountID, ProductID, PaymentTypeID, Amount, DateCreated, DateEffective, UserID) VALUES " +
                "(30, 20, 5, NULL, 100, NULL, 2000, '2026-02-01 10:00:00', '2026-03-10 00:00:00', 7)," +
                "(31, 21, 6, NULL, 100, NULL, 1500, '2026-02-02 10:00:00', '2026-03-11 00:00:00', 7)," +
                "(32, 21, 6, NULL, 200, NULL, 300, '2026-03-11 20:00:00', '2026-03-11 00:00:00', 7)," +
                "(33, 21, 6, NULL, NULL, 1, -500, '2026-03-01 10:00:00', '2026-03-01 00:00:00', 7)," +
                "(34, 22, 6, NULL, 100, NULL, 800, '2026-01-10 10:00:00', '2026-01-10 00:00:00', 7)," +
                "(35, 22, 6, NULL, NULL, 1, -300, '2026-01-12 10:00:00', '2026-01-12 00:00:00', 7)," +
                "(36, 23, 5, NULL, 100, NULL, 1000, '2026-02-03 10:00:00', '2026-03-15 00:00:00', 7)," +
                "(37, NULL, NULL, 1, 200, NULL, 700, '2026-02-20 10:00:00', '2026-02-20 00:00:00', 7)," +
                "(38, NULL, NULL, 1, 200, NULL, 50, '2026-02-21 10:00:00', '2026-02-21 00:00:00', 7)," +
                "(39, NULL, NULL, 1, NULL, 1, -90, '2026-02-22 10:00:00', '2026-02-22 00:00:00', 7);" +
                "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled, IsPayment, IsAllocated) VALUES (601, 34, 800, 0, 0, 0), (602, 37, 700, 0, 0, 0), (603, 38, 50, 0, 0, 0), (604, 38, 50, 1, 0, 0);");

            Report lReport = lDatabase.Run("CashFlowForecast", "CashFlowForecastReport", "2026-03-01", "2026-03-31");

            // Only rows whose last cell ends in .00 are compared. Reservation 20 has a bill of
            // 2,000 with nothing paid, so 1,000 is due as its 50% deposit. Reservation 21 is
            // billed 1,500 + 300 less 500 paid, giving 1,300. Invoiced stay 22 gives 800 − 300 =
            // 500. Account 1 gives 700 + 50 − 90 = 660 across invoices 602 and 603. Each block
            // repeats its amount on a subtotal row, and 3,460 is 1,000 + 1,300 + 500 + 660.
            // Reservation 23 gets no row.
            Assert.Equal(new[]
            {
                "20||01.02.2026|10.03.2026|12.03.2026||Jane Smith|No|R 2,000.00|R 0.00|R 1,000.00", "||||||||||R 1,000.00",
                "21||02.02.2026|11.03.2026|13.03.2026||Tom Reed|No|R 1,800.00|R -500.00|R 1,300.00", "||||||||||R 1,300.00",
                "22|601|05.01.2026|10.01.2026|12.01.2026||Tom Reed|No|R 800.00|R -300.00|R 500.00", "||||||||||R 500.00",
                "|602 , 603||||Acme Tours|||||R 660.00", "||||||||||R 660.00",
                "||||||||||R 3,460.00"
            }, lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).Where(r => r.EndsWith(".00")));
            // A window ending 12 March still includes reservation 20, which arrives on 10 March.
            Assert.Contains(lDatabase.Run("CashFlowForecast", "CashFlowForecastReport", "2026-03-01", "2026-03-12").Sections.Single().Rows, r => r.Cells[0].Text == "20");
        }

        [Fact]
        public void CashFlowForecastTotalsASectionWithNoRowsAsNought()
        {
            // Only reservation 20 and its 2,000 bill are seeded, so every other part of the
            // forecast has nothing to list.
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType) VALUES (1, 'Rooms', 0);" +
                "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID) VALUES (100, 'Room 12', 1);" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, DateCreated, DateArrival, DateDepart, ReservationStatusID, IsConference, IsActive, NoShow, DepositAmount, DepositPercentage) VALUES " +
                "(20, 1, 5, '2026-02-01 10:00:00', '2026-03-10 14:00:00', '2026-03-12 10:00:00', 1, 0, 1, 0, 0, 50);" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, ContactID, ProductID, Amount, DateCreated, DateEffective) VALUES (30, 20, 5, 100, 2000, '2026-02-01 10:00:00', '2026-03-10 00:00:00');");

            Report lReport = lDatabase.Run("CashFlowForecast", "CashFlowForecastReport", "2026-03-01", "2026-03-31");

            // Cell 10 holds the 1,000 deposit and its subtotal, then three R 0.00 totals for the
            // parts without rows, then the grand total of 1,000.
            Assert.Equal(new[] { "R 1,000.00", "R 1,000.00", "R 0.00", "R 0.00", "R 0.00", "R 1,000.00" }, lReport.Sections.Single().Rows.Select(r => r.Cells[10].Text).Where(c => c.StartsWith("R ")));
        }
    }
}
