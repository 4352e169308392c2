/*
 * Tests the deposit reports: the month-end on-hand reconciliation, its variant that separates
 * refunds, and the list of deposits still owed for a month. cDeposits seeds March 2026 data with
 * cases the reports must tell apart: another venue, an inactive reservation, a transaction with a
 * Cancel_TransactionID and a deposit booked to the Lodge Refunds account. It is internal so
 * ConverterTests can reuse it. The reconciliation is read from page 0 through summary, and detail
 * pages are checked at fixed cell positions.
 */
using System;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class DepositsTests
    {
        /// <summary>
        /// Transactions 1 and 3 are paid in February for stays from March on, and 2 and 7 are paid
        /// in March. Transaction 4 is a desk payment whose DateEffective equals its DateCreated, 5
        /// is at venue 2, 6 has a Cancel_TransactionID, and 8 is a positive charge with a product
        /// rather than a payment type.
        /// </summary>
        internal const string cDeposits =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Lodge Refunds', 2, 1), (2, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook');" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname, Title) VALUES (5, 'Jane', 'Smith', 'Mrs'), (6, 'Tom', 'Reed', 'Mr'), (7, 'Ann', 'Lee', 'Ms');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description) VALUES (1, 'Cash', 'Cash');" +
            "INSERT INTO SdlReservationStatuses (ReservationStatusID, Description) VALUES (1, 'Confirmed');" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, DateArrival, DateDepart, IsActive, ReservationStatusID) VALUES " +
            "(10, 1, 5, '2026-03-15 00:00:00', '2026-03-17 00:00:00', 1, 1), (11, 1, 6, '2026-04-10 00:00:00', '2026-04-12 00:00:00', 1, 1)," +
            "(12, 1, 7, '2026-04-20 00:00:00', '2026-04-22 00:00:00', 0, 1), (13, 1, 7, '2026-04-01 00:00:00', '2026-04-02 00:00:00', 1, 1);" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, PaymentTypeID, ProductID, Amount, Comments, UserID, DateCreated, DateEffective, VenueID, Cancel_TransactionID) VALUES " +
            "(1, 10, 2, 1, NULL, -500, 'Deposit Smith', 7, '2026-02-10 09:00:00', '2026-03-15 00:00:00', 1, NULL)," +
            "(2, 11, NULL, 1, NULL, -300, 'Deposit Reed', 7, '2026-03-05 09:00:00', '2026-04-10 00:00:00', 1, NULL)," +
            "(3, 12, NULL, 1, NULL, -200, 'Deposit Lee', 7, '2026-02-20 09:00:00', '2026-04-20 00:00:00', 1, NULL)," +
            "(4, 10, NULL, 1, NULL, -100, 'Payment at desk', 7, '2026-03-15 10:00:00', '2026-03-15 10:00:00', 1, NULL)," +
            "(5, 10, NULL, 1, NULL, -999, 'Other venue', 7, '2026-03-01 09:00:00', '2026-03-20 00:00:00', 2, NULL)," +
            "(6, 11, NULL, 1, NULL, -50, 'Cancelled deposit', 7, '2026-03-02 09:00:00', '2026-04-10 00:00:00', 1, 99)," +
            "(7, 13, 1, 1, NULL, -150, 'Deposit refunded', 7, '2026-03-08 09:00:00', '2026-04-01 00:00:00', 1, NULL)," +
            "(8, 12, NULL, NULL, 1, 100, 'Accommodation', 7, '2026-02-21 09:00:00', '2026-02-21 09:00:00', 1, NULL);";

        /// <summary>
        /// Flattens the first page's sections into rows of text joined with '|', each section's
        /// column headers first, so summary lines compare as single strings.
        /// </summary>
        private static string[] summary(Report pReport)
        {
            return pReport.Pages[0].Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text) }.Concat(s.Rows.Select(r => Cells(r).AsEnumerable())))
                .Select(r => string.Join("|", r)).ToArray();
        }

        [Fact]
        public void OnHandAtMonthEndBringsDepositsForwardReceivesAppliesAndCarriesThem()
        {
            Report lReport = new TestDatabase(cDeposits).Run("OnHandAtMonthEnd", "OnHandAtMonthEndReport", "2026-03-10");

            // Page names longer than 31 characters are cut to 31, as in "Deposits Received
            // (Applied befo".
            Assert.Equal(new[] { "MonthlyDeposits", "Deposits BF", "Deposits Received", "Deposits Received (Applied befo", "Deposits Applied (Received afte", "Deposits Applied", "Deposits CF" }, lReport.Pages.Select(p => p.Name));
            // Brought forward -700 is February payments 1 (-500) and 3 (-200) for stays from
            // March. Received -450 is March payments 2 (-300) and 7 (-150), leaving out 4, 5 and
            // 6. Applied -500 is payment 1, whose stay is in March. Carried forward is -700 - 450
            // + 500 = -650.
            Assert.Equal(new[]
            {
                "Deposits Brought Forward||R -700.00", "Deposits Received|Plus|R -450.00", "Deposits Received (Applied before 01/03/2026)|Minus|R 0.00",
                "Deposits Applied (Received after 31/03/2026)|Plus|R 0.00", "Deposits Applied|Minus|R -500.00", "Deposits Carried Forward|Equals|R -650.00"
            }, summary(lReport));
            // Row 2 is reservation 10, with Acme Tours from transaction 1's AccountID, Mrs Smith
            // from title and surname, and Sam Cook from UserID 7.
            Report.Section lBroughtForward = lReport.Pages[1].Sections[0];
            // A date before 1900, Excel's first, stays the text it was written as.
            Assert.Equal(new[] { "10", "10/02/2026", "01/01/1753 00:00:00", "Acme Tours", "Mrs Smith", "R -500.00", "Sam Cook", "Confirmed" }, Cells(lBroughtForward.Rows[2]).Where((c, i) => new[] { 0, 1, 2, 4, 5, 9, 10, 11 }.Contains(i)));
            // Row 3 is reservation 12: with no account it shows Guest, and being inactive it shows
            // Cancelled even though its status is Confirmed. Its R 100.00 matches charge 8 on that
            // reservation.
            Assert.Equal(new[] { "12", "Guest", "Ms Lee", "R -200.00", "Cancelled", "R 100.00", "R 0.00" }, Cells(lBroughtForward.Rows[3]).Where((c, i) => new[] { 0, 4, 5, 9, 11, 12, 13 }.Contains(i)));
        }

        [Fact]
        public void OnHandAtMonthEndExcludingRefundsListsTheRefundedDepositsOnTheirOwnPage()
        {
            // Uses the same data as the test above, through the method that takes refunds out of
            // the received figure.
            Report lReport = new TestDatabase(cDeposits).Run("OnHandAtMonthEnd", "OnHandAtMonthEndExcludingRefundsReport", "2026-03-10");

            // Received drops to -300 because transaction 7's -150, booked to Lodge Refunds, is
            // reported as refunded instead.
            Assert.Contains("Deposits Received|Plus|R -300.00", summary(lReport));
            Assert.Contains("Deposits Refunded|Minus|R -150.00", summary(lReport));
            Report.Page lRefunded = lReport.Pages.Single(p => p.Name == "Deposits Refunded");
            // On this page Ann Lee appears by first name and surname rather than by title.
            Assert.Equal(new[] { "13", "Lodge Refunds", "Ann Lee", "Deposit refunded", "R -150.00" }, Cells(lRefunded.Sections[0].Rows[2]).Where((c, i) => new[] { 0, 4, 5, 8, 9 }.Contains(i)));
        }

        [Fact]
        public void OutstandingListsReservationsArrivingInTheMonthWithDepositStillOwed()
        {
            // Reservations 10, 11 and 12 arrive in March 2027 and 13 in April. Unlike transactions
            // 1 and 2, transaction 3 has a DateEffective that is not its reservation's arrival
            // date.
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed'), (7, 'Ann', 'Lee');" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, Agent_AccountID, GroupName, DateArrival, DateDepart, IsActive, IsConference, IsConfRoom, ReservationStatusID, ChargeMaster, DepositAmount, DepositDate) VALUES " +
                "(10, 1, 5, 1, NULL, '2027-03-10 00:00:00', '2027-03-12 00:00:00', 1, 0, 0, 0, 0, 1000, '2026-12-01 00:00:00')," +
                "(11, 1, 6, NULL, 'Reed Party', '2027-03-20 00:00:00', '2027-03-22 00:00:00', 1, 0, 0, 0, 0, 500, '2027-01-15 00:00:00')," +
                "(12, 1, 7, NULL, NULL, '2027-03-25 00:00:00', '2027-03-26 00:00:00', 1, 0, 0, 0, 0, 300, '2027-01-15 00:00:00')," +
                "(13, 1, 7, NULL, NULL, '2027-04-05 00:00:00', '2027-04-06 00:00:00', 1, 0, 0, 0, 0, 800, '2027-02-01 00:00:00');" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, PaymentTypeID, Amount, DateCreated, DateEffective, VenueID) VALUES " +
                "(1, 10, 1, -400, '2026-11-20 10:00:00', '2027-03-10 00:00:00', 1), (2, 12, 1, -300, '2026-11-21 10:00:00', '2027-03-25 00:00:00', 1)," +
                "(3, 11, 1, -100, '2026-11-22 10:00:00', '2026-11-22 18:00:00', 1);");

            // Runs for the month of 2027-03-01 with only the last of the three flags set.
            Report lReport = lDatabase.Run("Outstanding", "OutstandingReport", "2027-03-01", "false", "false", "true");

            Report.Section lSection = lReport.Sections.Single();
            // Reservation 10 owes 1000 - 400 = 600 and shows Acme Tours; cells 5 to 7 are not
            // compared.
            Assert.Equal(new[] { "10", "0", "Acme Tours", "Jane Smith", "", "R 1,000.00", "R -400.00", "R 600.00" }, Cells(lSection.Rows[0]).Where((c, i) => i < 5 || i > 7));
            // Reservation 11's -100 is not counted, so it still owes all 500 and shows its group
            // name. Reservation 12, paid in full, has no row.
            Assert.Equal(new[] { "11", "0", "Guest", "Tom Reed", "Reed Party", "R 500.00", "R 0.00", "R 500.00" }, Cells(lSection.Rows[1]).Where((c, i) => i < 5 || i > 7));
            // Totals are 1000 + 500 = 1500, -400, and 1500 - 400 = 1100.
            Assert.Equal(new[] { "Totals", "R 1,500.00", "R -400.00", "R 1,100.00" }, Cells(lSection.Rows[2]).Where((c, i) => i == 0 || i > 7));
            Assert.Equal(3, lSection.Rows.Count);
        }

        [Fact]
        public void OutstandingTakesTheDepositsDueByTodayOrWithAllEveryFutureArrival()
        {
            // Dates are built relative to today, without quotes, so the expected rows hold on any
            // run day.
            Func<int, string> lDay = d => DateTime.Today.AddDays(d).ToString("yyyy-MM-dd HH:mm:ss");
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed'), (7, 'Ann', 'Lee');" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ContactID, DateArrival, DateDepart, IsActive, IsConference, IsConfRoom, ReservationStatusID, ChargeMaster, DepositAmount, DepositDate) VALUES " +
                "(10, 1, 5, '" + lDay(30) + "', '" + lDay(32) + "', 1, 0, 0, 0, 0, 500, '" + lDay(-5) + "')," +
                "(11, 1, 6, '" + lDay(40) + "', '" + lDay(42) + "', 1, 0, 0, 0, 0, 300, '" + lDay(10) + "')," +
                "(12, 1, 7, '" + lDay(-3) + "', '" + lDay(2) + "', 1, 0, 0, 0, 0, 200, '" + lDay(-10) + "');");

            // The second flag asks for deposits due by today. Only reservation 10 qualifies, due
            // five days ago and arriving in 30 days; 11 is not due for ten days and 12 arrived
            // three days ago.
            Report lOutstanding = lDatabase.Run("Outstanding", "OutstandingReport", "2027-03-01", "false", "true", "false");
            Report lAll = lDatabase.Run("Outstanding", "OutstandingReport", "2027-03-01", "true", "false", "false");

            Assert.Equal(new[] { "10", "Totals" }, lOutstanding.Sections[0].Rows.Select(r => r.Cells[0].Text));
            Assert.Equal(new[] { "10", "11", "Totals" }, lAll.Sections[0].Rows.Select(r => r.Cells[0].Text));
            // With every future arrival, reservations 10 and 11 are listed and cell 10 of the
            // totals row is 500 + 300 = 800. Reservation 12 stays out because it has already
            // arrived.
            Assert.Equal("R 800.00", lAll.Sections[0].Rows[2].Cells[10].Text);
        }
    }
}
