/*
 * Runs company reports against small seeded databases and checks the rows they render. The reports
 * covered are commissions outstanding, commissions paid, commission transactions, active and
 * cancelled company invoices, payments received from companies and the top tour operator ranking.
 * Each test builds a fresh TestDatabase from one of the SQL strings below and calls Run with a
 * report name, a method name and string parameters. It then compares the rendered section with
 * expected lines. commissionLine and sheetLines flatten rows into pipe-joined strings, so a whole
 * section can be checked in one assertion.
 */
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

        // Invoices to accounts of every type: Company (2) and Agent (7) accounts and guests stay out of the company invoice reports.
        private const string cInvoices =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1), (2, 'Blue Safaris', 7, 1), (3, 'Cape Corp', 3, 1), (4, 'Delta Ltd', 4, 1);" +
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, UserID, AccountID, Comments, IsCancelled, CancelDate, Cancel_UserID, CancelReason) VALUES " +
            "(401, '2026-03-05 10:00:00', '2026-03-05 10:00:00', 7, 3, 'March stay', 0, NULL, NULL, NULL)," +
            "(402, '2026-03-31 00:00:00', '2026-04-01 08:00:00', 8, 4, 'Year-end function', 0, NULL, NULL, NULL)," +
            "(403, '2026-03-06 10:00:00', '2026-03-06 10:00:00', 7, 1, 'Tour group', 0, NULL, NULL, NULL)," +
            "(404, '2026-03-07 10:00:00', '2026-03-07 10:00:00', 7, NULL, 'Walk-in guest', 0, NULL, NULL, NULL)," +
            "(405, '2026-03-10 09:00:00', '2026-03-10 09:00:00', 7, 3, 'Spa day', 1, '2026-04-02 11:00:00', 8, 'Wrong account')," +
            "(406, '2026-02-20 09:00:00', '2026-02-20 09:00:00', 8, 4, 'Golf outing', 1, '2026-03-15 16:00:00', 7, 'Duplicate')," +
            "(407, '2026-03-12 09:00:00', '2026-03-12 09:00:00', 7, 2, 'Agent group', 1, '2026-03-13 09:00:00', 7, 'Agent pays');" +
            "INSERT INTO SdTransactions (TransactionID, AccountID, ProductID, LevyID, Comments, Amount) VALUES " +
            "(21, 3, 100, NULL, 'Room 12 - 3 nights', 1500), (22, 3, 200, NULL, 'Dinner', 320), (23, 3, NULL, 1, 'Tourism levy', 15), (24, 4, 300, NULL, 'Conference room', 2000)," +
            "(25, 1, 100, NULL, 'Room 14', 900), (26, 3, 400, NULL, 'Spa', 450), (27, 4, 500, NULL, 'Golf', 300), (28, 4, 600, NULL, 'Lunch', 120), (29, NULL, 200, NULL, 'Breakfast', 95), (30, 2, 100, NULL, 'Room 15', 700);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES " +
            "(401, 21, 1500, 0), (401, 22, 320, 0), (401, 23, 15, 1), (402, 24, 2000, 0), (403, 25, 900, 0), (404, 29, 95, 0), (405, 26, 450, 1), (406, 27, 300, 1), (406, 28, 120, 1), (407, 30, 700, 1);";

        // Payments (negative amounts) by bank date; a payment type without company payments gives no block.
        private const string cPayments =
            "INSERT INTO SdVenues (VenueID, Name, CurrencySymbol) VALUES (2, 'Hilltop Inn', 'R');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1), (3, 'Cape Corp', 3, 1), (4, 'Delta Ltd', 4, 1);" +
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name) VALUES (1, 'Cash'), (2, 'Credit Card'), (3, 'EFT');" +
            "INSERT INTO SdTransactions (TransactionID, VenueID, ReservationID, AccountID, PaymentTypeID, Comments, Amount, DateEffective, DateCreated, BankDate, UserID, Cancel_TransactionID) VALUES " +
            "(41, 1, 10, 3, 3, 'Inv 401', -1500, '2026-03-05 00:00:00', '2026-03-05 10:30:00', '2026-03-05 00:00:00', 7, NULL)," +
            "(42, 1, NULL, 4, 3, 'Deposit function', -2000, '2026-03-19 00:00:00', '2026-03-19 15:00:00', '2026-03-20 00:00:00', 8, NULL)," +
            "(43, 1, 10, 3, 2, 'Spa', -450, '2026-03-10 00:00:00', '2026-03-10 09:30:00', '2026-03-10 00:00:00', 7, NULL)," +
            "(44, 1, NULL, 1, 3, 'Tour group', -900, '2026-03-06 00:00:00', '2026-03-06 10:00:00', '2026-03-06 00:00:00', 7, NULL)," +
            "(45, 1, NULL, NULL, 1, 'Walk-in', -95, '2026-03-07 00:00:00', '2026-03-07 08:00:00', '2026-03-07 00:00:00', 7, NULL)," +
            "(46, 1, NULL, 3, 1, 'Cancelled cash', -100, '2026-03-08 00:00:00', '2026-03-08 08:00:00', '2026-03-08 00:00:00', 7, 90)," +
            "(47, 1, NULL, 4, 2, 'April card', -300, '2026-04-01 00:00:00', '2026-04-01 08:00:00', '2026-04-01 00:00:00', 7, NULL)," +
            "(48, 2, NULL, 4, 3, 'Other venue', -700, '2026-03-11 00:00:00', '2026-03-11 08:00:00', '2026-03-11 00:00:00', 7, NULL);";

        // Bookings by company account over accommodation product types 1 and 2 (type 5 is not picked); reservation type 1 is complimentary.
        private const string cBookings =
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive, ContactID) VALUES (1, 'Acme Tours', 2, 1, 5), (2, 'Blue Safaris', 7, 1, NULL), (3, 'Cape Corp', 3, 1, NULL);" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, ProductTypeType) VALUES (1, 0), (2, 0), (4, 1), (5, 0);" +
            "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID) VALUES (100, 'Room 12', 1), (101, 'Room 14', 1), (102, 'Suite 1', 2), (200, 'Dinner', 4), (300, 'Bungalow', 5);" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, Other_AccountID, ReservationTypeID, Adults, Child1, Child2, Child3, DateArrival, DateDepart, IsActive) VALUES " +
            "(20, 1, 100, 1, 2, 2, 0, 0, 0, '2026-03-01 14:00:00', '2026-03-04 10:00:00', 1), (21, 1, 102, 1, 2, 2, 1, 0, 0, '2026-03-10 14:00:00', '2026-03-12 10:00:00', 1)," +
            "(22, 1, 101, 2, 2, 1, 0, 0, 0, '2026-03-15 14:00:00', '2026-03-20 10:00:00', 1), (23, 1, 100, 3, 1, 2, 0, 0, 0, '2026-03-20 14:00:00', '2026-03-22 10:00:00', 1)," +
            "(24, 1, 101, 2, 2, 2, 0, 0, 0, '2026-03-05 14:00:00', '2026-03-08 10:00:00', 0), (25, 1, 100, 1, 2, 2, 0, 0, 0, '2026-04-05 14:00:00', '2026-04-08 10:00:00', 1)," +
            "(26, 1, 300, 3, 2, 4, 0, 0, 0, '2026-03-05 14:00:00', '2026-03-08 10:00:00', 1);" +
            "INSERT INTO SxReservationContacts (ReservationID, ContactID) VALUES (22, 6);" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, ProductID, Amount, Cancel_TransactionID) VALUES " +
            "(51, 20, 100, 3000, NULL), (52, 20, 200, 400, NULL), (53, 21, 102, 2400, NULL), (54, 22, 101, 2500, NULL), (55, 22, 101, 800, 99), (56, 23, 100, 500, NULL), (57, 24, 101, 900, NULL), (58, 25, 100, 1200, NULL), (59, 26, 300, 1600, NULL);";

        /// <summary>Company, invoice, folio, guest, tax, amount, user and, where the report has them, written off and paid.</summary>
        private static string commissionLine(Report.Row pRow)
        {
            // Cells gives the row's cell texts. The commission reports differ in width, so the
            // fixed index list below has to cope with short rows.
            string[] lCells = Cells(pRow);
            // Indices past the row's end are dropped rather than read. A 12-cell outstanding or
            // paid row yields the seven fields 0, 1, 2 and 8 to 11. A transactions row of at least
            // 14 cells also yields written off (12) and paid (13). Cells 3 to 7 are never
            // compared.
            return string.Join("|", new[] { 0, 1, 2, 8, 9, 10, 11, 12, 13 }.Where(i => i < lCells.Length).Select(i => lCells[i]));
        }

        /// <summary>The section's first sheet row (its columns) and its rows, each as its cells (all, or those at pCells) joined with "|".</summary>
        private static string[] sheetLines(Report.Section pSection, params int[] pCells)
        {
            // The section's Columns become the first line. In the invoice and payment reports the
            // first block's heading, such as "Invoice No. 401|", is therefore compared like any
            // other row.
            var lLines = new[] { pSection.Columns.Select(c => c.Text).ToArray() }.Concat(pSection.Rows.Select(Cells));
            // With no pCells every cell is kept; otherwise only the listed indices, in the given
            // order, so every row must be wider than the largest index asked for.
            return lLines.Select(l => string.Join("|", pCells.Length == 0 ? l : pCells.Select(i => l[i]))).ToArray();
        }

        [Fact]
        public void CommissionsOutstandingListsUninvoicedUnpaidCommissions()
        {
            // Outstanding takes no date range, so transaction 1 (effective in April) and 10
            // (created in April) still appear. Left out are paid 2 and 3, transaction 4, 7 with
            // its Cancel_TransactionID, 8 on invoice 301, 9 at venue 2 and write-off 11.
            Report lReport = new TestDatabase(cCommissions).Run("CommissionsOutstanding", "GetCommissionsOutstandingReport");

            // Totals add up the listed rows: tax 19.57 + 5.22 = 24.79 and amount 150 + 40 = 190.
            // The invoice cell stays empty because neither commission is on an invoice.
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
            // Only commissions marked paid and settled by a later row pointing back at them are
            // expected: 2, settled by payment 5, and 3, written off by 6. Paid write-off 11 has no
            // Comm_TransactionID and is not listed.
            Report lReport = new TestDatabase(cCommissions).Run("CommissionsPaid", "GetCommissionsPaidReport");

            // Tax and amount match commissions 2 and 3: 26.09 + 10.43 = 36.52 and 200 + 80 = 280.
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
            // "false" filters on DateCreated over March. Transactions 1, 8, 2 and 3 fall in; 10
            // (created 2 April) stays out, as do 4, 7 with its Cancel_TransactionID and 9 at venue
            // 2.
            Report lReport = new TestDatabase(cCommissions).Run("CommissionTransactions", "CommissionTransactionsReport", "2026-03-01", "2026-03-31", "false");

            // The last two cells hold what was written off and what was paid against each
            // commission: folio 11's 80 through write-off 6 and folio 13's 200 through payment 5.
            // Transaction 8 carries invoice 301 from SxInvoiceTransaction. Totals: 19.57 + 7.83 +
            // 26.09 + 10.43 = 63.92 and 150 + 60 + 200 + 80 = 490.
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
            // "true" switches to DateEffective: transaction 1, effective 4 April, drops out, and
            // 10, effective 25 March, comes in.
            Report lReport = new TestDatabase(cCommissions).Run("CommissionTransactions", "CommissionTransactionsReport", "2026-03-01", "2026-03-31", "true");

            // Cell 10 is the amount, and the last row is the total: 60 + 200 + 40 + 80 = 380.
            Assert.Equal(new[] { "R 60.00", "R 200.00", "R 40.00", "R 80.00", "R 380.00" }, lReport.Sections.Single().Rows.Select(r => r.Cells[10].Text));
        }
            [Fact]
        public void ActiveCompanyInvoicesListEachInvoiceWithItsLinesAndTotal()
        {
            // "true" filters on IssueDate, so 402, issued 31 March but created 1 April, is
            // included. 403 (account type 2), 404 (no account) and cancelled 405 to 407 are not.
            Report lReport = new TestDatabase(cInvoices).Run("ActiveCompanyInvoices", "ActiveCompanyInvoicesReport", "2026-03-01", "2026-03-31", "true");

            // Link 23 on invoice 401 is cancelled in SxInvoiceTransaction, so 401 totals 1,500 +
            // 320 = 1,820. The heading line shows the creation date and the user, and a "|" line
            // separates the invoices.
            Assert.Equal(new[]
            {
                "Invoice No. 401|", "March stay - Generated on : 05/03/2026 - By: Sam Cook|", "Room 12 - 3 nights|R 1,500.00", "Dinner|R 320.00", "Total|R 1,820.00", "|",
                "Invoice No. 402|", "Year-end function - Generated on : 01/04/2026 - By: Lee Ward|", "Conference room|R 2,000.00", "Total|R 2,000.00"
            }, sheetLines(lReport.Sections.Single()));
        }

        [Fact]
        public void ActiveCompanyInvoicesByCreationDateLeaveOutAnInvoiceCreatedAfterThePeriod()
        {
            // "false" filters on DateCreated, which puts 402, created 1 April, outside March.
            Report lReport = new TestDatabase(cInvoices).Run("ActiveCompanyInvoices", "ActiveCompanyInvoicesReport", "2026-03-01", "2026-03-31", "false");

            // Only column 0 is kept, and just headings and totals are compared, so a single block
            // shows that 402 is gone.
            Assert.Equal(new[] { "Invoice No. 401", "Total" }, sheetLines(lReport.Sections.Single(), 0).Where(t => t.StartsWith("Invoice") || t == "Total"));
        }

        [Fact]
        public void CancelledCompanyInvoicesByIssueDateListTheCancelledInvoicesIssuedInThePeriod()
        {
            // Filter 1 selects by IssueDate: 405 was issued 10 March, 406 in February, and 407 is
            // on an Agent (7) account.
            Report lReport = new TestDatabase(cInvoices).Run("CancelledCompanyInvoices", "GetCancelledCompanyInvoicesReport", "2026-03-01", "2026-03-31", "1");

            Assert.Equal("Detailed Cancelled Company Invoices", lReport.Header);
            // Unlike the active report, the cancelled link 26 is shown and totalled, and with
            // filter 1 no cancellation line follows the heading.
            Assert.Equal(new[] { "Invoice No. 405|", "Spa day - Generated on : 10/03/2026 - By: Sam Cook", "Spa|R 450.00", "Total|R 450.00" },
                sheetLines(lReport.Sections.Single()));
        }

        [Fact]
        public void CancelledCompanyInvoicesByCancelDateAddWhoCancelledAndWhy()
        {
            // Filter 3 selects by CancelDate: 406, issued in February, was cancelled 15 March; 405
            // was cancelled in April and 407 is an Agent invoice.
            Report lReport = new TestDatabase(cInvoices).Run("CancelledCompanyInvoices", "GetCancelledCompanyInvoicesReport", "2026-03-01", "2026-03-31", "3");

            // A line with the cancel date, the user and the reason follows the heading, and both
            // cancelled links count: 300 + 120 = 420.
            Assert.Equal(new[]
            {
                "Invoice No. 406|", "Golf outing - Generated on : 20/02/2026 - By: Lee Ward", "Cancelled on : 15/03/2026 - By: Sam Cook - Reason: Duplicate|",
                "Golf|R 300.00", "Lunch|R 120.00", "Total|R 420.00"
            }, sheetLines(lReport.Sections.Single()));
        }

        [Fact]
        public void CancelledCompanyInvoicesWithAnUnknownDateFilterFailInTheDatabase()
        {
            TestDatabase lDatabase = new TestDatabase(cInvoices);

            // Filters 1 and 3 return reports above; with 4 the Run call is expected to throw, and
            // any exception type passes.
            Assert.ThrowsAny<System.Exception>(() => lDatabase.Run("CancelledCompanyInvoices", "GetCancelledCompanyInvoicesReport", "2026-03-01", "2026-03-31", "4"));
        }

        [Fact]
        public void PaymentsReceivedFromCompaniesGiveABlockAndTotalPerPaymentType()
        {
            // Two parameters give the date range. There is no Cash block: walk-in 45 has no
            // account and 46 has a Cancel_TransactionID. Payment 44 is on a Company (type 2)
            // account, 47 falls in April and 48 is at venue 2.
            Report lReport = new TestDatabase(cPayments).Run("PaymentsReceivedFromCompanies", "GetCompaniesPaymentsReceivedReport", "2026-03-01", "2026-03-31");

            // Columns 0 and 4 to 7 are folio, company, comment, amount and user. Each block is a
            // title, a header line, its payments, a total and a blank line. The grand total adds
            // the blocks: -450 - 1,500 - 2,000 = -3,950. Payment 42 has no reservation, so its
            // folio cell is empty.
            Assert.Equal(new[]
            {
                "Credit Card||||", "Folio|Company|Comment|Amount|User", "10|Cape Corp|Spa|R -450.00|Sam Cook", "Total|||R -450.00|", "||||",
                "EFT||||", "Folio|Company|Comment|Amount|User", "10|Cape Corp|Inv 401|R -1,500.00|Sam Cook", "|Delta Ltd|Deposit function|R -2,000.00|Lee Ward", "Total|||R -3,500.00|", "||||",
                "Grand Total|||R -3,950.00|"
            }, sheetLines(lReport.Sections.Single(), 0, 4, 5, 6, 7));
        }
            [Fact]
        public void TopTourOperatorsRankTheBookingCompaniesByBedNightsRevenueAndYieldOnThreePages()
        {
            // The parameters are whether to take complimentary bookings, the date range and a JSON
            // list of the product types to count.
            Report lReport = new TestDatabase(cBookings).Run("TopTourOperators", "GetTopTourOperatorReport", "false", "2026-03-01", "2026-03-31", "[{\"TypeID\":1},{\"TypeID\":2}]");

            Assert.Equal(new[] { "TOP BEDNIGHT PERFORMING", "TOP REVENUE PERFORMING", "TOP YIELD PERFORMING" }, lReport.Pages.Select(p => p.Name));
            // Acme Tours has booking 20 (2 adults, 3 nights) and 21 (2 adults and a child, 2
            // nights): 5 pax and 2*3 + 3*2 = 12 beds. Its revenue of 3,000 + 2,400 = 5,400 leaves
            // out dinner 52, giving a yield of 5,400 / 12 = 450. Blue Safaris' booking 22 gives 5
            // beds and 2,500 (cancelled 55 aside), a yield of 500. Booking 23 is complimentary, 24
            // inactive, 25 in April and 26 a type 5 product.
            Assert.Equal(new[]
            {
                "BOOKING COMPANY|PAX|BEDS SOLD|ROOMS SOLD|TOTAL REVENUE|YIELD / ACHIEVED RATE PER PERSON",
                "Acme Tours|5|12|2|R 5,400.00|R 450.00", "Blue Safaris|1|5|1|R 2,500.00|R 500.00", "|6|17|3|R 7,900.00|"
            }, sheetLines(lReport.Pages[0].Sections.Single()).Take(4));
            // On the yield page Blue Safaris (500) ranks above Acme Tours (450), and the totals
            // row has an empty name.
            Assert.Equal(new[] { "Blue Safaris", "Acme Tours", "" }, sheetLines(lReport.Pages[2].Sections.Single(), 0).Skip(1).Take(3));
        }

        [Fact]
        public void TopTourOperatorsTakeComplimentaryBookingsOnlyWhenAskedTo()
        {
            // "true" lets in Cape Corp's booking 23, which has reservation type 1.
            Report lReport = new TestDatabase(cBookings).Run("TopTourOperators", "GetTopTourOperatorReport", "true", "2026-03-01", "2026-03-31", "[{\"TypeID\":1},{\"TypeID\":2}]");

            // Booking 23 has 2 adults over 20 to 22 March, adding 2 pax and 4 beds: the totals
            // become 6 + 2 = 8 and 17 + 4 = 21.
            Assert.Equal(new[] { "Acme Tours|5|12", "Blue Safaris|1|5", "Cape Corp|2|4", "|8|21" }, sheetLines(lReport.Pages[0].Sections.Single(), 0, 1, 2).Skip(1).Take(4));
        }
    }
}
