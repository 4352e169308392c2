/*
 * Tests the month-end accounting reports and the Pastel export by seeding a test database with
 * SQL, running a named report or export, and checking chosen cells of its single section or the
 * CSV lines it writes. cMonthEnds sets up three month ends, a day end, two folios, two debtor
 * accounts and transactions that cross month boundaries. cTaxInvoices and cOtherVenue are extra
 * SQL added on top of it. Cells are picked by position with Where/Skip/Take, so moving a column in
 * a report breaks these assertions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    /// <summary>
    /// Each fact builds its own database from the SQL constants, so no state is shared between
    /// tests.
    /// </summary>
    public class MonthEndTests
    {
        // Month end 2 is March 2026. Transaction 10 belongs to month end 1 and 12 to month end 3; 11 was accrued in
        // month end 1 and reversed in month end 2; 20 cancels 21, a February payment; 22 and 23 were paid in February.
        private const string cMonthEnds =
            "INSERT INTO GarletorMonthEnds (MonthEndID, MonthEndDate, OpenBalance) VALUES (1, '2026-02-28 23:59:59', 1000), (2, '2026-03-31 23:59:59', 1500), (3, '2026-04-30 23:59:59', 2000);" +
            "INSERT INTO SdSalesRecon (SalesReconID, SalesReconDate) VALUES (70, '2026-03-10 23:00:00');" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1), (2, 'Blue Travel', 2, 1);" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, GroupName, DateArrival, DateDepart) VALUES " +
            "(10, 1, 100, 5, 'Smith party', '2026-03-10 14:00:00', '2026-03-14 10:00:00'), (11, 1, 100, 6, NULL, '2026-05-02 14:00:00', '2026-05-05 10:00:00');" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType, GLCode) VALUES (1, 'Rooms', 0, '1000'), (2, 'Food', 3, '1010');" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description, ProductTypeID) VALUES (100, 'Room 12', 'Sea view', 1), (200, 'Breakfast', 'Buffet', 2);" +
            "INSERT INTO GarletorLevies (LevyID, Name, GLCode) VALUES (1, 'Tourism levy', '2200');" +
            "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name, IsActive, ShowRefund, GLCode) VALUES (6, 'Commission paid', 1, 0, '5010'), (14, 'Commission written off', 1, 0, '5020'), (30, 'Refund', 1, 1, '8450'), (31, 'Old refund', 0, 1, '8460');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description, GLCode) VALUES (1, 'CASH', 'Cash', '8400'), (2, 'EFT', 'Bank transfer', '8410');" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, ContactID, ProductID, LevyID, ExpenseTypeID, PaymentTypeID, Amount, DateCreated, DateEffective, BankDate, DateChanged, MonthEndID, Reversed_MonthEndID, Cancel_TransactionID, CommissionPaid, Comments) VALUES " +
            "(1, 10, NULL, NULL, 100, NULL, NULL, NULL, 2000, '2026-03-10 15:00:00', '2026-03-10 00:00:00', NULL, NULL, 2, NULL, NULL, 0, NULL)," +
            "(2, 10, NULL, NULL, NULL, 1, NULL, NULL, 20, '2026-03-10 15:00:00', '2026-03-10 00:00:00', NULL, NULL, 2, NULL, NULL, 0, NULL)," +
            "(3, 10, NULL, NULL, NULL, NULL, NULL, 1, -1500, '2026-03-14 09:00:00', '2026-03-14 00:00:00', '2026-03-14 00:00:00', NULL, 2, NULL, NULL, 0, NULL)," +
            "(4, 11, NULL, NULL, NULL, NULL, NULL, 2, -500, '2026-03-20 11:00:00', '2026-05-02 00:00:00', '2026-03-21 00:00:00', NULL, 2, NULL, NULL, 0, NULL)," +
            "(5, NULL, 1, NULL, NULL, NULL, NULL, 2, -800, '2026-03-25 08:30:00', '2026-03-25 00:00:00', '2026-03-26 00:00:00', NULL, 2, NULL, NULL, 0, 'Acme remittance')," +
            "(6, 10, NULL, NULL, NULL, NULL, 30, NULL, 100, '2026-03-15 10:00:00', '2026-03-15 00:00:00', NULL, NULL, 2, NULL, NULL, 0, NULL)," +
            "(7, NULL, NULL, NULL, 200, NULL, NULL, NULL, 150, '2026-03-10 08:00:00', '2026-03-10 00:00:00', NULL, NULL, 2, NULL, NULL, 0, NULL)," +
            "(8, NULL, NULL, NULL, NULL, NULL, NULL, 1, -150, '2026-03-10 08:05:00', '2026-03-10 00:00:00', '2026-03-10 00:00:00', NULL, 2, NULL, NULL, 0, NULL)," +
            "(9, 10, 1, NULL, 100, NULL, NULL, NULL, 900, '2026-03-12 12:00:00', '2026-03-12 00:00:00', NULL, NULL, 2, NULL, NULL, 0, NULL)," +
            "(10, 10, NULL, NULL, 100, NULL, NULL, NULL, 700, '2026-02-20 12:00:00', '2026-02-20 00:00:00', NULL, NULL, 1, NULL, NULL, 0, NULL)," +
            "(11, 10, NULL, NULL, 100, NULL, NULL, NULL, 300, '2026-02-21 12:00:00', '2026-02-21 00:00:00', NULL, '2026-03-05 09:00:00', 1, 2, 99, 0, NULL)," +
            "(12, 10, NULL, NULL, 100, NULL, NULL, NULL, 400, '2026-04-02 12:00:00', '2026-04-02 00:00:00', NULL, NULL, 3, NULL, NULL, 0, NULL)," +
            "(13, 10, 1, NULL, NULL, NULL, 6, NULL, 50, '2026-03-28 12:00:00', '2026-03-28 00:00:00', NULL, NULL, 2, NULL, NULL, 1, NULL)," +
            "(14, NULL, 2, NULL, NULL, NULL, 14, NULL, 30, '2026-03-29 12:00:00', '2026-03-29 00:00:00', NULL, NULL, 2, NULL, NULL, 1, NULL)," +
            "(15, NULL, 2, NULL, NULL, NULL, NULL, 2, -250, '2026-03-26 12:00:00', '2026-03-26 00:00:00', '2026-03-26 00:00:00', NULL, 2, NULL, NULL, 0, NULL)," +
            "(20, 10, NULL, 5, NULL, NULL, NULL, 1, 200, '2026-03-06 09:00:00', '2026-02-25 00:00:00', '2026-02-25 00:00:00', '2026-03-06 09:00:00', 2, NULL, 21, 0, NULL)," +
            "(21, 10, NULL, 5, NULL, NULL, NULL, 1, -200, '2026-02-25 09:00:00', '2026-02-25 00:00:00', '2026-02-25 00:00:00', '2026-03-06 09:00:00', 1, 2, 20, 0, NULL)," +
            "(22, 11, NULL, 6, NULL, NULL, NULL, 2, -300, '2026-02-10 09:00:00', '2026-05-02 00:00:00', '2026-02-11 00:00:00', NULL, 1, NULL, NULL, 0, NULL)," +
            "(23, 10, NULL, 5, NULL, NULL, NULL, 1, -400, '2026-02-15 09:00:00', '2026-03-10 00:00:00', '2026-02-15 00:00:00', NULL, 1, NULL, NULL, 0, 'Deposit for March');" +
            "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, UserID, ReservationID, AccountID, IsCancelled) VALUES (900, '2026-03-31 00:00:00', '2026-03-31 00:00:00', 7, NULL, 1, 0), (901, '2026-03-31 00:00:00', '2026-03-31 00:00:00', 7, NULL, 2, 0), (902, '2026-03-31 00:00:00', '2026-03-31 00:00:00', 7, NULL, 1, 1);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (900, 5, -300, 0), (901, 15, -250, 0), (902, 5, -200, 0);" +
            "UPDATE SdTransactions SET VenueID = 1;";

        // Venue 2's receipt on Acme Tours and its breakfast sale on the day of day end 70.
        private const string cOtherVenue =
            "INSERT INTO SdVenues (VenueID, Name, CurrencySymbol) VALUES (2, 'Hilltop Inn', 'R');" +
            "INSERT INTO SdTransactions (TransactionID, VenueID, AccountID, ProductID, PaymentTypeID, Amount, DateCreated, DateEffective, MonthEndID) VALUES " +
            "(40, 2, 1, NULL, 2, -600, '2026-03-10 09:00:00', '2026-03-10 00:00:00', NULL), (41, 2, NULL, 200, NULL, 90, '2026-03-10 09:00:00', '2026-03-10 00:00:00', NULL);";

        // Invoice 950 was issued in March and created in April, 953 the other way round; 952 is cancelled.
        private const string cTaxInvoices =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "UPDATE SdTransactions SET Tax1 = 260.87, Tax1Perc = 15 WHERE TransactionID = 1; UPDATE SdTransactions SET Tax1 = 19.57, Tax1Perc = 15 WHERE TransactionID = 7;" +
            "UPDATE SdTransactions SET Tax1 = 117.39, Tax1Perc = 15 WHERE TransactionID = 9; UPDATE SdTransactions SET Tax1 = 6.52, Tax1Perc = 15 WHERE TransactionID = 13;" +
            "UPDATE SdTransactions SET Tax1 = 39.13, Tax1Perc = 15 WHERE TransactionID = 11;" +
            "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, UserID, ReservationID, AccountID, IsCancelled) VALUES (950, '2026-03-14 00:00:00', '2026-04-02 09:00:00', 7, 10, NULL, 0)," +
            "(951, '2026-03-10 00:00:00', '2026-03-10 08:05:00', 8, NULL, NULL, 0), (952, '2026-03-12 00:00:00', '2026-03-12 12:00:00', 7, 10, 1, 1), (953, '2026-04-01 00:00:00', '2026-03-31 17:00:00', 7, 10, 1, 0);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (950, 1, 2000, 0), (950, 2, 20, 0), (950, 3, -1500, 0), (951, 7, 150, 0), (952, 9, 900, 0), (953, 9, 900, 0), (953, 13, 50, 0);";

        [Fact]
        public void DebtorMonthlyMovementGivesEachFolioAndAccountItsMovementAndCarriesTheBalanceForward()
        {
            // The trailing "2" is the MonthEndID. cTaxInvoices supplies the Tax1 values that fill
            // the tax column.
            Report lReport = new TestDatabase(cMonthEnds, cTaxInvoices).Run("DebtorMonthlyMovement", "GetMonthEndMovementReport", "2");

            Report.Section lSection = lReport.Sections.Single();
            // The open balance is the OpenBalance of month end 2 (1500), not of month end 1.
            Assert.Equal(new[] { "Open Balance", "1500" }, lSection.Columns.Take(2).Select(c => c.Text));
            // Transaction 7 (150 breakfast) and transaction 8 (-150 cash) have no reservation or
            // account, so they fall into Casual Sales. They net to 0, with tax 19.57.
            Assert.Equal(new[] { "", "Casual Sales", "", "R 150.00", "R -150.00", "R 19.57", "R 0.00" }, Cells(lSection.Rows[1]).Where((c, i) => i <= 2 || i == 8 || i >= 11 && i != 12));
            Assert.Equal(new[] { "10", "Smith", "", "Smith party", "10/03/2026", "14/03/2026", "Room 12", "Sea view", "R 2,000.00", "R 20.00", "R 100.00", "R -1,300.00", "R -100.00", "R 300.00", "R 920.00" }, Cells(lSection.Rows[4]));
            // Transaction 9 has both reservation 10 and account 1, and it shows on an Acme Tours
            // row with folio 10. Its 900 plus the 50 commission of transaction 13 gives 950.
            Assert.Equal(new[] { "10", "Acme Tours", "R 900.00", "R 50.00", "R 950.00" }, Cells(lSection.Rows[5]).Where((c, i) => i == 0 || i == 2 || i == 8 || i == 10 || i == 14));
            // Sales total 3,050 = 150 + 2,000 + 900. Payments total -3,000 = -150 - 1,300 - 500 -
            // 800 - 250. The -1,300 is -1,500 from transaction 3 plus 200 from transaction 20.
            Assert.Equal(new[] { "Totals for the month", "R 3,050.00", "R -3,000.00", "R -100.00", "R 350.00" }, Cells(lSection.Rows[8]).Where((c, i) => i == 0 || i == 8 || i == 11 || i == 12 || i == 14));
            Assert.Equal(new[] { "Grand total for the month", "R 150.00" }, new[] { lSection.Rows[9].Cells[0].Text, lSection.Rows[9].Cells[14].Text });
            // The carried-forward figure is the opening 1,500 plus the month's 150.
            Assert.Equal(new[] { "Debtors total carried forward", "R 1,650.00" }, new[] { lSection.Rows[10].Cells[0].Text, lSection.Rows[10].Cells[14].Text });
        }

        [Fact]
        public void InvoicesForTaxReturnByIssueDateListsTheTaxedLinesOfLiveInvoices()
        {
            // The two flags after the period pick filtering by IssueDate ("true") rather than by
            // DateCreated.
            Report lReport = new TestDatabase(cMonthEnds, cTaxInvoices).Run("InvoicesForTaxReturn", "GenerateInvoicesForTaxReturnReport", "2026-03-01", "2026-03-31", "true", "false");

            Report.Section lSection = lReport.Sections.Single();
            // Invoice 950 is listed only for transaction 1, the only one of its three lines with
            // Tax1. Invoices 900 and 901 fall in the period but carry no tax, and 952 is
            // cancelled.
            Assert.Equal(new[] { "950", "Sam", "10", "3", "Smith - Jane", "Guest", "R 2,000.00", "R 0.00", "R 0.00", "15", "R 260.87" }, Cells(lSection.Rows[0]).Where((c, i) => i == 0 || i == 3 || i == 4 || i >= 7));
            Assert.Equal(new[] { "951", "Lee", "", "", "POS", "Guest", "R 150.00", "R 0.00", "R 0.00", "15", "R 19.57" }, Cells(lSection.Rows[1]).Where((c, i) => i == 0 || i == 3 || i == 4 || i >= 7));
            // 2,150 = 2,000 + 150 and 280.44 = 260.87 + 19.57. Invoice 953 is left out because it
            // was issued on 1 April.
            Assert.Equal(new[] { "Total", "R 2,150.00", "R 0.00", "R 0.00", "", "R 280.44" }, Cells(lSection.Rows[2]).Where((c, i) => i == 0 || i >= 10));
            // Two invoice lines plus the total row.
            Assert.Equal(3, lSection.Rows.Count);
        }

        [Fact]
        public void InvoicesForTaxReturnByDateCreatedTakesTheInvoicesCreatedInThePeriod()
        {
            // Now DateCreated decides. 951 (10 March) and 953 (31 March) qualify. 950, created on
            // 2 April, drops out even though it was issued in March.
            Report lReport = new TestDatabase(cMonthEnds, cTaxInvoices).Run("InvoicesForTaxReturn", "GenerateInvoicesForTaxReturnReport", "2026-03-01", "2026-03-31", "false", "true");

            Report.Section lSection = lReport.Sections.Single();
            // Invoice 953 gives one row for each taxed transaction, 9 and 13.
            Assert.Equal(new[] { "951", "953", "953", "Total" }, lSection.Rows.Select(r => r.Cells[0].Text));
            Assert.Equal(new[] { "Acme Tours", "R 0.00", "R 50.00", "R 6.52" }, Cells(lSection.Rows[1]).Where((c, i) => i == 9 || i == 10 || i == 11 || i == 14));
            // 1,050 = 150 + 900 in charges, 50 of commission in its own column, and tax 143.48 =
            // 19.57 + 117.39 + 6.52.
            Assert.Equal(new[] { "R 1,050.00", "R 50.00", "R 143.48" }, Cells(lSection.Rows[3]).Where((c, i) => i == 10 || i == 11 || i == 14));
        }

        [Fact]
        public void InvoicesForTaxReturnOfACustomVenueNamesTheRoomAndKeepsTheTotalsUnderTheirColumns()
        {
            // Moving the venue to ID 5 switches the report to its variant with room columns.
            Report lReport = new TestDatabase(cMonthEnds, cTaxInvoices, "UPDATE SdVenues SET VenueID = 5").Run("InvoicesForTaxReturn", "GenerateInvoicesForTaxReturnReport", "2026-03-01", "2026-03-31", "true", "false");

            Report.Section lSection = lReport.Sections.Single();
            // The room name and description come in after column 9, which pushes Charges to index
            // 12.
            Assert.Equal(new[] { "Room Name", "Room Description", "Charges" }, lSection.Columns.Skip(10).Take(3).Select(c => c.Text));
            Assert.Equal(new[] { "Room 12", "Sea view", "R 2,000.00" }, Cells(lSection.Rows[0]).Skip(10).Take(3));
            // The total row gets two extra blank cells, so 2,150 stays under Charges instead of
            // shifting left.
            Assert.Equal(new[] { "Total", "", "", "R 2,150.00", "R 0.00", "R 0.00", "", "R 280.44" }, Cells(lSection.Rows[2]).Where((c, i) => i == 0 || i >= 10));
        }

        [Fact]
        public void CashflowSummaryTotalsPaymentsFutureDepositsAndRefundsOfTheMonthEnd()
        {
            // Only cMonthEnds is needed; tax plays no part in the cashflow summary.
            Report lReport = new TestDatabase(cMonthEnds).Run("MonthEndCashflowSummary", "GetMonthEndCashflowSummaryReport", "2");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "Total payments received", "R -3,000.00" }, Cells(lSection.Rows[1]).Take(2));
            // Transaction 4 was paid in March, but its DateEffective is in May, so it counts as a
            // future deposit. It is also part of the -3,000 above.
            Assert.Equal(new[] { "Future dated deposits received", "R -500.00" }, Cells(lSection.Rows[3]).Take(2));
            // Transaction 6 uses expense type 30, which has ShowRefund set.
            Assert.Equal(new[] { "Refunds paid", "R 100.00" }, Cells(lSection.Rows[5]).Take(2));
            // Net cash -2,900 = -3,000 + 100. The future deposit is not subtracted a second time.
            Assert.Equal("R -2,900.00", lSection.Rows[7].Cells[1].Text);
        }

        [Fact]
        public void OutstandingAllocationsListsWhatLiveInvoicesDoNotTakeUpOfDebtorPaymentsAndExpenses()
        {
            // This report takes no month-end argument.
            Report lReport = new TestDatabase(cMonthEnds).Run("MonthEndOutstandingAllocations", "GetMonthOutstandingAllocationsReport");

            Report.Section lSection = lReport.Sections.Single();
            // Transaction 5 (-800) is taken up by live invoice 900 for -300. The -200 on cancelled
            // invoice 902 does not count, so -500 is left outstanding.
            Assert.Equal(new[] { "Acme Tours", "Acme remittance", "R -500.00", "R -800.00" }, Cells(lSection.Rows[0]).Where((c, i) => i == 0 || i >= 4));
            // Transaction 14 (30, written off) is on no invoice, so all of it is outstanding. Blue
            // Travel's -250 is fully taken by invoice 901 and does not appear.
            Assert.Equal(new[] { "Blue Travel", "", "R 30.00", "R 30.00" }, Cells(lSection.Rows[1]).Where((c, i) => i == 0 || i >= 4));
            // -470 = -500 + 30 outstanding, and -770 = -800 + 30 in original amounts.
            Assert.Equal(new[] { "Totals :", "R -470.00", "R -770.00" }, Cells(lSection.Rows[2]).Skip(4));
            Assert.Equal(3, lSection.Rows.Count);
        }

        [Fact]
        public void MonthEndBalancesSumsEachKindPerCasualSalesFolioAndAccount()
        {
            // A date range is given here instead of a month-end ID; it covers only month end 2.
            Report lReport = new TestDatabase(cMonthEnds).Run("MonthEndBalances", "GetMonthEndBalanceReport", "2026-03-01", "2026-03-31");

            Report.Section lSection = lReport.Sections.Single();
            // The header and first two rows carry the balances as fixed-width text, not as
            // currency cells. Closing 1650 = 1500 + 150.
            Assert.Equal(new[] { "Opening Balance     1500.00", "Closing Balance     1650.00", "Debtors Position     150.00" }, new[] { lSection.Columns[0].Text, lSection.Rows[0].Cells[0].Text, lSection.Rows[1].Cells[0].Text });
            Assert.Equal(new[] { "R 150.00", "R 0.00", "R 0.00", "R -150.00", "R 0.00", "R 0.00" }, Cells(lSection.Rows[4]).Skip(6));
            Assert.Equal(new[] { "10", "Jane Smith", "R 2,000.00", "R 20.00", "R 100.00", "R -1,300.00", "R -100.00", "R 820.00" }, Cells(lSection.Rows[5]).Where((c, i) => i == 1 || i == 2 || i >= 6));
            // Acme Tours: 900 sales + 50 commission - 800 remittance = 150.
            Assert.Equal(new[] { "Acme Tours", "R 900.00", "R 0.00", "R 50.00", "R -800.00", "R 0.00", "R 150.00" }, Cells(lSection.Rows[7]).Where((c, i) => i == 0 || i >= 6));
            // The expense column is 180 = 100 + 50 + 30. The balance is 3,050 + 20 + 180 - 3,000 -
            // 100 = 150.
            Assert.Equal(new[] { "Total", "R 3,050.00", "R 20.00", "R 180.00", "R -3,000.00", "R -100.00", "R 150.00" }, Cells(lSection.Rows[9]).Skip(5));
        }

        [Fact]
        public void MonthEndBalancesOverTwoMonthsOpensAtTheFirstAndTakesBothMonthEnds()
        {
            // The range starts in February, so month ends 1 and 2 are both included.
            Report lReport = new TestDatabase(cMonthEnds).Run("MonthEndBalances", "GetMonthEndBalanceReport", "2026-02-01", "2026-03-31");

            Report.Section lSection = lReport.Sections.Single();
            // The opening balance comes from the first month end in the range (1000).
            Assert.Equal("Opening Balance     1000.00", lSection.Columns[0].Text);
            // Folio 10 sales 3,000 = 2,000 + 700 + 300 from transactions 1, 10 and 11. Payments
            // -1,900 = -1,300 - 200 - 400, taking in February's transactions 21 and 23.
            Assert.Equal(new[] { "10", "R 3,000.00", "R -1,900.00", "R -100.00" }, Cells(lSection.Rows[5]).Where((c, i) => i == 1 || i == 6 || i == 9 || i == 10));
        }

        [Fact]
        public void CashflowDetailedSplitsPaymentsAndListsAdjustmentsAndPaymentsOfEarlierMonths()
        {
            Report lReport = new TestDatabase(cMonthEnds).Run("MonthEndCashflowDetailed", "GetMonthEndCashflowDetailedReport", "2");

            Report.Section lSection = lReport.Sections.Single();
            // Column 9 is headed with the active expense type that has ShowRefund set. Type 31
            // also has ShowRefund but is inactive.
            Assert.Equal("Refund", lSection.Columns[9].Text);
            // Transaction 4's future deposit is listed under reservation 11 with its stay dates
            // and guest surname.
            Assert.Equal(new[] { "11", "02/05/2026", "05/05/2026", "Reed", "", "R -500.00" }, Cells(lSection.Rows[0]).Take(6));
            // Payments on an account with no reservation appear as a Debtor row named after the
            // account.
            Assert.Equal(new[] { "", "", "", "Debtor", "Acme Tours", "", "R -800.00" }, Cells(lSection.Rows[2]).Take(7));
            Assert.Equal(new[] { "10", "Smith", "R -1,300.00", "R 50.00", "", "R 100.00" }, Cells(lSection.Rows[4]).Where((c, i) => i == 0 || i == 3 || i >= 6 && i <= 9));
            // Transaction 20 cancels February's payment 21, so it is listed as a +200 adjustment
            // made in March. The cell shows -200.
            Assert.Equal(new[] { "10", "R -200.00" }, Cells(lSection.Rows[7]).Where((c, i) => i == 0 || i == 6));
            // Transaction 22 was paid in month end 1 for a stay in May and is listed among
            // payments of earlier months.
            Assert.Contains(lSection.Rows, r => r.Cells[0].Text == "11" && r.Cells.Any(c => c.Text == "R -300.00"));
            // Transaction 23 was paid in February, but its DateEffective of 10 March brings it
            // into this month end.
            Assert.Contains(lSection.Rows, r => r.Cells[0].Text == "10" && r.Cells[3].Text == "CASH" && r.Cells.Any(c => c.Text == "R -400.00"));
        }

        [Fact]
        public void ExportToPastelWritesTheMonthEndsTransactionsPerKindAndZipsTheFolder()
        {
            // Each export test gets a fresh folder, and its path is written into
            // SdVenues.ExportPath.
            string lFolder = newFolder();
            TestDatabase lDatabase = new TestDatabase(cMonthEnds, "UPDATE SdVenues SET ExportPath = '" + lFolder + "'");

            // In the arguments after the month-end ID, the first two booleans are off (no
            // summarising), and the last "false" chooses a month end rather than a day end.
            // "DownloadZipFile" makes Run return the zipped folder as a byte array.
            byte[] lZip = (byte[])ReportRunner.Program.Run(new[] { lDatabase.mFile, "ExportToPastel", "2", "false", "false", "0", "false", "DownloadZipFile" });

            using (ZipArchive lArchive = new ZipArchive(new MemoryStream(lZip)))
            {
                // Files are named ME, the month-end ID, the month-end date and a kind. No file
                // appears for a kind with no transactions.
                Assert.Equal(new[] { "ME2_20260331_Expenses.csv", "ME2_20260331_Levies.csv", "ME2_20260331_Payments.csv", "ME2_20260331_Reversals.csv", "ME2_20260331_Sales.csv" }, lArchive.Entries.Select(e => e.Name).OrderBy(n => n));
                // Each line holds the GL code of the product type, the effective date, the folio
                // number or "Casual Sales", the product name and the amount.
                Assert.Equal(new[] { "\"1000\",10/03/2026,\"10\",\"Room 12\",2000.00", "\"1010\",10/03/2026,\"Casual Sales\",\"Breakfast\",150.00", "\"1000\",12/03/2026,\"10\",\"Room 12\",900.00" }, readLines(lArchive, "ME2_20260331_Sales.csv"));
                // Reversals carry the original effective date and the negated amount. Transaction
                // 11 gives -300. Cancelled payment 21 gives +200 under the payment type's GL code.
                Assert.Equal(new[] { "\"1000\",21/02/2026,\"10\",\"Room 12\",-300.00", "\"8400\",25/02/2026,\"10\",\"Cash\",200.00" }, readLines(lArchive, "ME2_20260331_Reversals.csv"));
            }
        }

        [Fact]
        public void ExportToPastelSummarisedByAccountMakesOneLinePerGLCodeAndReference()
        {
            string lFolder = newFolder();
            TestDatabase lDatabase = new TestDatabase(cMonthEnds, "UPDATE SdVenues SET ExportPath = '" + lFolder + "'");

            // The two "true" flags summarise the lines. The files are read from the folder instead
            // of the returned zip.
            ReportRunner.Program.Run(new[] { lDatabase.mFile, "ExportToPastel", "2", "true", "true", "0", "false", "DownloadZipFile" });

            // Summarised lines are dated at the month end. Transaction 9 is now referenced by its
            // account name rather than by folio 10.
            Assert.Equal(new[] { "\"1000\",31/03/2026,\"10\",\"Room 12\",2000.00", "\"1000\",31/03/2026,\"Acme Tours\",\"Room 12\",900.00", "\"1010\",31/03/2026,\"Casual Sales\",\"Breakfast\",150.00" }, File.ReadAllLines(Path.Combine(lFolder, "ME2_20260331_Sales.csv")));
            // 8400 for folio 10 is -1,500 + 200 from transactions 3 and 20.
            Assert.Equal("\"8400\",31/03/2026,\"10\",\"Cash\",-1300.00", File.ReadAllLines(Path.Combine(lFolder, "ME2_20260331_Payments.csv"))[0]);
        }

        [Fact]
        public void ExportToPastelForADayEndTakesTheTransactionsEffectiveOnItsDayAndReversesThoseCancelledOnIt()
        {
            string lFolder = newFolder();
            TestDatabase lDatabase = new TestDatabase(cMonthEnds, "UPDATE SdVenues SET ExportPath = '" + lFolder + "'",
                "INSERT INTO SdTransactions (TransactionID, VenueID, ReservationID, ProductID, Amount, DateCreated, DateEffective, DateChanged, Cancel_TransactionID, MonthEndID) VALUES (30, 1, 10, 200, 80, '2026-03-09 08:00:00', '2026-03-09 00:00:00', '2026-03-10 16:00:00', 31, 2)");

            // Here "70" is a SalesReconID, and the final "true" selects a day end, dated from
            // SalesReconDate (10 March).
            ReportRunner.Program.Run(new[] { lDatabase.mFile, "ExportToPastel", "70", "false", "false", "0", "true", "DownloadZipFile" });

            // No Expenses file is written because no expense is effective on 10 March.
            Assert.Equal(new[] { "DE70_20260310_Levies.csv", "DE70_20260310_Payments.csv", "DE70_20260310_Reversals.csv", "DE70_20260310_Sales.csv" }, Directory.GetFiles(lFolder).Select(Path.GetFileName).OrderBy(n => n));
            // Transaction 23 was created in February but is effective on 10 March, so it is
            // exported. Transaction 3 (effective 14 March) is not.
            Assert.Equal(new[] { "\"8400\",10/03/2026,\"Casual Sales\",\"Cash\",-150.00", "\"8400\",10/03/2026,\"10\",\"Cash\",-400.00" }, File.ReadAllLines(Path.Combine(lFolder, "DE70_20260310_Payments.csv")));
            // Transaction 30 was changed on 10 March while effective on 9 March. It is reversed at
            // -80 under its own effective date.
            Assert.Equal(new[] { "\"1010\",09/03/2026,\"10\",\"Breakfast\",-80.00" }, File.ReadAllLines(Path.Combine(lFolder, "DE70_20260310_Reversals.csv")));
        }

        [Fact]
        public void OutstandingAllocationsAndTheDayEndExportLeaveAnotherVenuesTransactionsOut()
        {
            string lFolder = newFolder();
            // cOtherVenue adds venue 2's -600 receipt on Acme Tours and a 90 breakfast sale dated
            // 10 March.
            TestDatabase lDatabase = new TestDatabase(cMonthEnds, "UPDATE SdVenues SET ExportPath = '" + lFolder + "'", cOtherVenue);

            // Still three rows, so venue 2's -600 does not join Acme's outstanding amount.
            Assert.Equal(3, lDatabase.Run("MonthEndOutstandingAllocations", "GetMonthOutstandingAllocationsReport").Sections.Single().Rows.Count);
            ReportRunner.Program.Run(new[] { lDatabase.mFile, "ExportToPastel", "70", "false", "false", "0", "true", "DownloadZipFile" });
            // Only venue 1's sales effective on 10 March are written; venue 2's 90 is missing.
            Assert.Equal(new[] { "\"1000\",10/03/2026,\"10\",\"Room 12\",2000.00", "\"1010\",10/03/2026,\"Casual Sales\",\"Breakfast\",150.00" }, File.ReadAllLines(Path.Combine(lFolder, "DE70_20260310_Sales.csv")));
        }

        /// <summary>
        /// A GUID keeps the folders of separate runs apart. The export goes into the nested
        /// "export" subfolder.
        /// </summary>
        private static string newFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tortebex-pastel-" + Guid.NewGuid().ToString("N"), "export")).FullName;
        }

        private static string[] readLines(ZipArchive pArchive, string pName)
        {
            using (StreamReader lReader = new StreamReader(pArchive.GetEntry(pName).Open()))
            {
                // Splitting on Environment.NewLine with RemoveEmptyEntries drops the empty string
                // after the final line break. A missing entry makes GetEntry return null and fails
                // the test.
                return lReader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
