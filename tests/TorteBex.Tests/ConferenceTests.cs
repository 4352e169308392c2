/*
 * Checks the conference, sales revenue, casual sales, gratuity and reservation-date reports
 * against two seeded databases. One holds wedding booking 50, its hall booking 51 and room stays
 * linked to it; the other holds cash sales and tips. Each test builds a TestDatabase from one of
 * them, sometimes with an extra UPDATE statement, and calls Run with a report name, a method name
 * and string parameters. It reads the rows as pipe-joined cells through rows or Cells. Several
 * tests run one database twice to compare both settings of a flag.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ConferenceTests
    {
        /// <summary>
        /// Booking 50 is its own Conf_ReservationID. Hall booking 51 and room stay 70 point to it,
        /// 62 is a separate boardroom booking, 73 is an invoiced stay and 74 falls in April with a
        /// cancelled invoice. Transaction 85 has a Cancel_TransactionID, and 84 is the payment on
        /// stay 70.
        /// </summary>
        private const string cVenueData =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO SdContacts (ContactID, Title, Firstname, Lastname, TelNumberWork, EmailAddress, CountryID) VALUES (5, 'Mrs', 'Jane', 'Smith', '011 555', 'jane@example.com', 1), (6, 'Mr', 'Tom', 'Reed', '021 444', 'tom@example.com', 2);" +
            "INSERT INTO SlCountries (CountryID, Name) VALUES (1, 'South Africa'), (2, 'Namibia');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdlRateNames (RateNameID, Name, IsActive) VALUES (1, 'Bed and Breakfast', 1);" +
            "INSERT INTO SdlReservationTypes (ReservationTypeID, Code, Description, IsComplimentary, IsActive) VALUES (1, 'STD', 'Standard', 0, 1);" +
            "INSERT INTO SdlReferals (ReferalID, Name) VALUES (1, 'Website');" +
            "INSERT INTO SdlReservationStatuses (ReservationStatusID, Description) VALUES (1, 'Confirmed'), (3, 'In-house');" +
            "INSERT INTO SdlConferenceTypes (ConferenceTypeID, Name) VALUES (1, 'Wedding'), (2, 'Meeting');" +
            "INSERT INTO GarletorLevies (LevyID, Name) VALUES (3, 'Tourism levy');" +
            "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name, IsActive, ShowRefund) VALUES (12, 'Breakage', 1, 0);" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description) VALUES (1, 'CASH', 'Cash');" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType, IsActive, Is24Hours) VALUES (1, 'Rooms', 0, 1, 1), (2, 'Food', 1, 1, 0), (3, 'Venues', 2, 1, 0);" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description, ProductTypeID, IsActive) VALUES (100, 'Room 12', 'Sea view', 1, 1), (101, 'Room 14', 'Garden', 1, 1), (200, 'Burger', 'Beef', 2, 1), (300, 'Hall', 'Main hall', 3, 1), (301, 'Board', 'Boardroom', 3, 1);" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, Other_AccountID, Account_ContactID, Conf_ReservationID, GroupName, ConferenceTypeID, RateNameID, ReservationTypeID, ReferalID, ReservationStatusID, UserID, Responsible_UserID, Adults, Child1, Child2, Child3, DateArrival, DateDepart, StartTime, EndTime, IsActive, IsConference, IsConfRoom) VALUES " +
            "(50, 1, NULL, 6, 1, 5, 50, 'Smith Wedding', 1, NULL, NULL, NULL, 1, 7, 8, 80, 0, 0, 0, '2026-03-03 00:00:00', '2026-03-04 00:00:00', NULL, NULL, 1, 1, 0)," +
            "(51, 1, 300, 6, NULL, NULL, 50, NULL, NULL, NULL, NULL, NULL, 1, 7, NULL, 80, 0, 0, 0, '2026-03-03 00:00:00', '2026-03-04 00:00:00', '2026-03-03 10:00:00', '2026-03-03 23:00:00', 1, 1, 1)," +
            "(62, 1, 301, 6, NULL, NULL, 62, NULL, NULL, NULL, NULL, NULL, 5, 7, NULL, 0, 0, 0, 0, '2026-03-06 00:00:00', '2026-03-06 00:00:00', '2026-03-06 08:00:00', '2026-03-06 18:00:00', 1, 1, 1)," +
            "(70, 1, 100, 5, 1, 6, 50, NULL, NULL, 1, 1, 1, 3, 7, NULL, 2, 0, 0, 0, '2026-03-03 14:00:00', '2026-03-05 10:00:00', NULL, NULL, 1, 0, 0)," +
            "(73, 1, 101, 5, 1, 6, NULL, NULL, NULL, 1, 1, 1, 1, 7, 7, 2, 1, 0, 0, '2026-03-10 14:00:00', '2026-03-12 10:00:00', NULL, NULL, 1, 0, 0)," +
            "(74, 1, 101, 6, NULL, NULL, NULL, NULL, NULL, 1, 1, 1, 1, 7, 7, 1, 0, 0, 0, '2026-04-10 14:00:00', '2026-04-12 10:00:00', NULL, NULL, 1, 0, 0);" +
            "INSERT INTO SdTransactions (TransactionID, VenueID, ReservationID, ProductID, LevyID, ExpenseTypeID, PaymentTypeID, Amount, Quantity, DateCreated, DateEffective, UserID, Cancel_TransactionID) VALUES " +
            "(80, 1, 70, 100, NULL, NULL, NULL, 1500, 2, '2026-03-03 15:00:00', '2026-03-03 00:00:00', 7, NULL)," +
            "(81, 1, 70, 200, NULL, NULL, NULL, 120, 1, '2026-03-03 20:00:00', '2026-03-03 00:00:00', 7, NULL)," +
            "(82, 1, 70, NULL, 3, NULL, NULL, 30, 1, '2026-03-03 15:00:00', '2026-03-03 00:00:00', 7, NULL)," +
            "(83, 1, 70, NULL, NULL, 12, NULL, 15, 1, '2026-03-04 09:00:00', '2026-03-04 00:00:00', 7, NULL)," +
            "(84, 1, 70, NULL, NULL, NULL, 1, -1665, 1, '2026-03-05 09:00:00', '2026-03-05 00:00:00', 7, NULL)," +
            "(85, 1, 70, 200, NULL, NULL, NULL, 999, 1, '2026-03-03 20:00:00', '2026-03-03 00:00:00', 7, 99)," +
            "(86, 1, 51, 300, NULL, NULL, NULL, 5000, 1, '2026-03-03 10:00:00', '2026-03-03 00:00:00', 7, NULL)," +
            "(88, 1, 73, 101, NULL, NULL, NULL, 1000, 2, '2026-03-10 15:00:00', '2026-03-10 00:00:00', 7, NULL)," +
            "(89, 1, 73, 200, NULL, NULL, NULL, 240, 2, '2026-03-10 20:00:00', '2026-03-10 00:00:00', 7, NULL)," +
            "(90, 1, 73, NULL, 3, NULL, NULL, 20, 1, '2026-03-10 15:00:00', '2026-03-10 00:00:00', 7, NULL);" +
            "INSERT INTO SdInvoices (InvoiceID, IssueDate, DateCreated, ReservationID, IsCancelled) VALUES (900, '2026-03-04 10:00:00', '2026-03-04 10:00:00', 50, 0), (901, '2026-03-12 10:00:00', '2026-03-12 10:00:00', 73, 0), (902, '2026-04-12 10:00:00', '2026-04-12 10:00:00', 74, 1);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (900, 86, 5000, 0), (901, 88, 1000, 0), (901, 89, 240, 0), (901, 90, 20, 0);";

        /// <summary>
        /// Rows 21 to 26 are cash sales plus rows meant to stay out of them: a commission, a sale
        /// on a reservation and a non-cash sale. Rows 31 to 35 are gratuities, paid or unpaid, some
        /// with a ChargedByUserID.
        /// </summary>
        private const string cCashSalesAndTips =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description) VALUES (200, 'Burger', 'Beef');" +
            "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description) VALUES (1, 'CASH', 'Cash');" +
            "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name, IsActive, ShowRefund) VALUES (12, 'Breakage', 1, 0), (17, 'Gratuity', 1, 0), (27, 'Employee commission', 1, 0);" +
            "INSERT INTO SdTransactions (TransactionID, VenueID, IsCashSale, ProductID, PaymentTypeID, ExpenseTypeID, ReservationID, Comments, Amount, DateCreated, DateEffective, UserID, ChargedByUserID, POSTerminalIDs, TipPaid, TipPaidDate, Cancel_TransactionID) VALUES " +
            "(21, 1, 1, 200, NULL, NULL, NULL, 'Burger', 120, '2026-03-05 12:00:00', '2026-03-05 12:00:00', 7, NULL, 3, NULL, NULL, NULL)," +
            "(22, 1, 1, NULL, 1, NULL, NULL, 'Cash paid', -120, '2026-03-05 12:01:00', '2026-03-05 12:01:00', 7, NULL, 3, NULL, NULL, NULL)," +
            "(23, 1, 1, NULL, NULL, 12, NULL, 'Glass', 15, '2026-03-06 19:05:00', '2026-03-06 19:05:00', 8, NULL, 3, NULL, NULL, NULL)," +
            "(24, 1, 1, NULL, NULL, 27, NULL, 'Commission', 5, '2026-03-06 19:05:00', '2026-03-06 19:05:00', 8, NULL, 3, NULL, NULL, NULL)," +
            "(25, 1, 1, 200, NULL, NULL, 10, 'On a room', 120, '2026-03-05 12:00:00', '2026-03-05 12:00:00', 7, NULL, 3, NULL, NULL, NULL)," +
            "(26, 1, 0, 200, NULL, NULL, NULL, 'Not a cash sale', 120, '2026-03-05 12:00:00', '2026-03-05 12:00:00', 7, NULL, 3, NULL, NULL, NULL)," +
            "(31, 1, 0, NULL, NULL, 17, 10, 'Tip', 20, '2026-03-02 20:00:00', '2026-03-02 00:00:00', 7, 8, 3, 1, '2026-03-05 10:00:00', NULL)," +
            "(32, 1, 0, NULL, NULL, 17, NULL, 'Tip', 15, '2026-03-03 20:00:00', '2026-03-03 00:00:00', 7, NULL, 4, 1, '2026-03-06 10:00:00', NULL)," +
            "(33, 1, 0, NULL, NULL, 17, NULL, 'Tip', 30, '2026-03-04 20:00:00', '2026-03-04 00:00:00', 7, 8, 3, 0, NULL, NULL)," +
            "(34, 1, 0, NULL, NULL, 17, NULL, 'Tip', 12, '2026-03-04 21:00:00', '2026-03-04 00:00:00', 7, 8, 3, 0, NULL, 9)," +
            "(35, 1, 0, NULL, NULL, 17, NULL, 'Tip', 40, '2026-02-20 20:00:00', '2026-02-20 00:00:00', 8, NULL, 3, 1, '2026-02-25 10:00:00', NULL);";

        private static string[] rows(Report pReport)
        {
            // Expects exactly one section and joins each row's cells with "|", so the assertions
            // can pick columns again with Split.
            return pReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).ToArray();
        }

        [Fact]
        public void SalesRevByInvoicesCMSTotalsEachInvoicedConferenceWithItsRoomsAndLevies()
        {
            Report lReport = new TestDatabase(cVenueData).Run("SalesRevByInvoicesCMS", "SalesRevByInvoicesCMSReport", "2026-03-01", "2026-03-31", "false");

            string[] lFunction = Cells(lReport.Sections[0].Rows.First());
            // Cells 2 to 10 hold the booking number, the group and the account. Next come the
            // account contact (Jane Smith, 5) with her phone and email, the conference type, the
            // status and only the responsible user's first name.
            Assert.Equal(new[] { "50", "Smith Wedding", "Acme Tours", "Jane Smith", "011 555", "jane@example.com", "Wedding", "Confirmed", "Lee" }, lFunction.Skip(2).Take(9));
            // Cells 16 to 19 gather charges from the linked bookings: hall 5,000 invoiced on 51,
            // and levy 30 and room 1,500 from stay 70, giving 5,000 + 30 + 1,500 = 6,530.
            Assert.Equal(new[] { "R 5,000.00", "R 30.00", "R 1,500.00", "R 6,530.00" }, lFunction.Skip(16).Take(4));
            Report lWithoutAdults = new TestDatabase(cVenueData, "UPDATE SdReservations SET Adults = NULL WHERE ReservationID = 50").Run("SalesRevByInvoicesCMS", "SalesRevByInvoicesCMSReport", "2026-03-01", "2026-03-31", "false");
            // With Adults NULL, cell 13 reads 0 and the row is still booking 50.
            Assert.Equal(new[] { "50", "0" }, Cells(lWithoutAdults.Sections[0].Rows.First()).Where((c, i) => i == 2 || i == 13));
        }

        [Fact]
        public void SalesRevByInvoicesRESGivesEachInvoicedStayWithItsCostOfSale()
        {
            // CostPerc 25 is set on the burger product first. The range reaches April, yet stay
            // 74's only invoice, 902, is cancelled.
            Report lReport = new TestDatabase(cVenueData, "UPDATE GarletorProducts SET CostPerc = 25 WHERE ProductID = 200").Run("SalesRevByInvoicesCMS", "SalesRevByInvoicesRESReport", "2026-03-01", "2026-04-30", "true");

            string[] lStay = Cells(lReport.Sections[0].Rows[1]);
            // Row 1 is stay 73: it has no group name, the account Acme Tours and the account
            // contact Tom Reed (6).
            Assert.Equal(new[] { "73", "", "Acme Tours", "Tom Reed" }, lStay.Skip(2).Take(4));
            // From cell 14: levy 20, room 1,000, 0, food 240 and cost of sale 60 (25 percent of
            // 240). Then comes the total 1,000 + 240 + 20 = 1,260, followed by 80, 1,260 - 80 =
            // 1,180 and 93.65.
            Assert.Equal(new[] { "R 20.00", "R 1,000.00", "R 0.00", "R 240.00", "R 60.00", "R 1,260.00", "R 80.00", "R 1,180.00", "R 93.65" }, lStay.Skip(14));
            // Cancelled invoice 902 keeps stay 74 out.
            Assert.DoesNotContain(lReport.Sections[0].Rows, r => r.Cells[2].Text == "74");
        }

        [Fact]
        public void SalesRevResSpreadsEachResidentialFolioOverItsChargesAndAddsConferencesOnRequest()
        {
            TestDatabase lDatabase = new TestDatabase(cVenueData);

            string[] lWithout = rows(lDatabase.Run("SalesRevRes", "SalesRevResReport", "2026-03-01", "2026-03-31", "false"));
            string[] lWith = rows(lDatabase.Run("SalesRevRes", "SalesRevResReport", "2026-03-01", "2026-03-31", "true"));

            // Folio 70's row has room 1,500, levy 30 and food 120, with 85 left out for its
            // Cancel_TransactionID. The total is 1,500 + 30 + 120 = 1,650, then the 15 breakage
            // appears in two cells.
            Assert.Equal(new[] { "03/03/2026|05/03/2026|70|Room 12|Jane Smith|Acme Tours|Tom Reed|021 444|tom@example.com|Bed and Breakfast|STD|Website|In-house|Sam Cook|2|2|0|R 1,500.00|R 30.00|R 120.00|R 1,650.00|R 15.00|15" }, lWithout.Take(1));
            // With the flag on, hall booking 51 joins stay 70, followed by a totals row with an
            // empty folio; stay 73 is not among them.
            Assert.Equal(new[] { "51", "70", "" }, lWith.Select(r => r.Split('|')[2]));
            // Cell 21 of the totals row is 1,650 from stay 70 plus 5,000 from hall 51, which is
            // 6,650.
            Assert.Equal("R 6,650.00", lWith.Last().Split('|')[21]);
        }

        [Fact]
        public void WeeklyFunctionSummaryShowsEachVenuesBookingsOfTheWeekAndOutOfServiceOnRequest()
        {
            TestDatabase lDatabase = new TestDatabase(cVenueData);

            // The week starts at the given date, Monday 2 March 2026, so after the venue
            // description in cell 0 the cells 1 to 7 run Monday to Sunday.
            string[] lWeek = rows(lDatabase.Run("WeeklyFunctionSummary", "WeeklyFunctionSummaryReport", "2026-03-02", "false"));
            string[] lWithBlocks = rows(lDatabase.Run("WeeklyFunctionSummary", "WeeklyFunctionSummaryReport", "2026-03-02", "true"));

            // Hall booking 51 runs 3 to 4 March and fills Tuesday and Wednesday with three lines:
            // the reference, booking 50's group name, and the adult count with the conference
            // type.
            Assert.Equal(new[] { "Main hall||Ref No - 50|Ref No - 50||||", "||Smith Wedding|Smith Wedding||||", "||80 - Wedding|80 - Wedding||||" }, lWeek.Take(3));
            Assert.DoesNotContain(lWeek, r => r.Contains("Out of Service"));
            // The boardroom row stays empty while the flag is off.
            Assert.Contains("Boardroom|||||||", lWeek);
            // With the flag on, boardroom booking 62 shows as Out of Service in the Friday (6
            // March) cell.
            Assert.Contains("|||||Out of Service||", lWithBlocks);
            // With Adults and StartTime NULL on booking 51, its third line comes out blank.
            Assert.Equal(new[] { "Main hall||Ref No - 50|Ref No - 50||||", "||Smith Wedding|Smith Wedding||||", "|||||||" },
                rows(new TestDatabase(cVenueData, "UPDATE SdReservations SET Adults = NULL, StartTime = NULL WHERE ReservationID = 51").Run("WeeklyFunctionSummary", "WeeklyFunctionSummaryReport", "2026-03-02", "false")).Take(3));
        }

        [Fact]
        public void CasualSalesListsCashSalesOffReservationsPerProductPaymentAndExpenseType()
        {
            Report lReport = new TestDatabase(cCashSalesAndTips).Run("CasualSales", "GetCasualSalesReport", "2026-03-01", "2026-03-31");

            // Takes cells 2 to 5 and drops blank lines. Burger 21, cash payment 22 (shown by
            // payment type description) and breakage 23 each get a line and a total. Commission
            // 24, sale 25 on reservation 10 and non-cash sale 26 are absent.
            Assert.Equal(new[] { "Burger|Burger|R 120.00|Sam Cook", "|Total|R 120.00|", "Cash|Cash paid|R -120.00|Sam Cook", "|Total|R -120.00|", "Breakage|Glass|R 15.00|Lee Ward", "|Total|R 15.00|" },
                lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r).Skip(2).Take(4))).Where(r => r != "|||"));
        }

        [Fact]
        public void GratuitiesReportTotalsPaidTipsOfThePeriodOrAllOutstandingPerStaffMember()
        {
            TestDatabase lDatabase = new TestDatabase(cCashSalesAndTips);

            // "true" lists tips paid in the period; "false" lists unpaid ones.
            string[] lPaid = rows(lDatabase.Run("GratuitiesReport", "GetGratuityReport", "2026-03-01", "2026-03-31", "true"));
            string[] lOutstanding = rows(lDatabase.Run("GratuitiesReport", "GetGratuityReport", "2026-03-01", "2026-03-31", "false"));

            // Keeps columns 0, 1, 2 and 5 of rows that have an amount: staff, folio, transaction
            // and amount. Tip 31 was captured by Sam Cook but is listed under Lee Ward from
            // ChargedByUserID; 32 has no ChargedByUserID and falls back to UserID. Tip 35 was paid
            // in February. The grand total is 20 + 15 = 35.
            Assert.Equal(new[] { "Lee Ward|10|31|R 20.00", "Lee Ward|||R 20.00", "Sam Cook|n\\a|32|R 15.00", "Sam Cook|||R 15.00", "|||R 35.00" },
                lPaid.Select(r => r.Split('|')).Where(c => c[5] != "").Select(c => string.Join("|", c[0], c[1], c[2], c[5])));
            // Only tip 33 is outstanding: 31 and 32 are paid, and 34 has a Cancel_TransactionID.
            Assert.Equal(new[] { "Lee Ward|n\\a|33|R 30.00", "Lee Ward|||R 30.00", "|||R 30.00" },
                lOutstanding.Select(r => r.Split('|')).Where(c => c[5] != "").Select(c => string.Join("|", c[0], c[1], c[2], c[5])));
        }

        [Fact]
        public void SummarisedByResDateGivesEachFolioOfTheDatesWithItsGuestCountryAndAmounts()
        {
            TestDatabase lDatabase = new TestDatabase(cVenueData);

            // "false" filters by arrival date and "true" by departure date, each here over a
            // single day.
            string[] lByArrival = rows(lDatabase.Run("SummarisedByResDate", "SummarisedByResDateReport", "2026-03-03", "2026-03-03", "false"));
            string[] lByDeparture = rows(lDatabase.Run("SummarisedByResDate", "SummarisedByResDateReport", "2026-03-05", "2026-03-05", "true"));

            string[] lFolio70 = lByArrival.Single(r => r.Split('|')[2] == "70").Split('|');
            // Cells 2 to 10 hold the folio, the product name and description, the guest and the
            // guest's country, then the account, rate name, reservation type code and referral.
            Assert.Equal(new[] { "70", "Room 12", "Sea view", "Jane Smith", "South Africa", "Acme Tours", "Bed and Breakfast", "STD", "Website" }, lFolio70.Skip(2).Take(9));
            // From cell 17: room 1,500, food 120, 0 and 1,500 + 120 = 1,620. Then levy 30, payment
            // -1,665 and breakage 15 each appear in two cells.
            Assert.Equal(new[] { "R 1,500.00", "R 120.00", "R 0.00", "R 1,620.00", "R 30.00", "R 30.00", "R -1,665.00", "R -1,665.00", "R 15.00", "R 15.00" }, lFolio70.Skip(17));
            // Bookings 50, 51 and 70 all arrive on 3 March.
            Assert.Equal(new[] { "50", "51", "70" }, lByArrival.Take(3).Select(r => r.Split('|')[2]));
            // Only stay 70 departs on 5 March; rows with an empty folio are skipped.
            Assert.Equal(new[] { "70" }, lByDeparture.Where(r => r.Split('|')[2] != "").Select(r => r.Split('|')[2]));

            string[] lUnknownRate = rows(new TestDatabase(cVenueData, "UPDATE SdReservations SET RateNameID = 9, Adults = NULL WHERE ReservationID = 70").Run("SummarisedByResDate", "SummarisedByResDateReport", "2026-03-03", "2026-03-03", "false"));
            // Rate 9 has no SdlRateNames row and reads Unspecified; the cells after the type code
            // and referral are 3 and 0.
            Assert.Equal(new[] { "Unspecified", "STD", "Website", "3", "0" }, lUnknownRate.Single(r => r.Split('|')[2] == "70").Split('|').Skip(8).Take(5));
        }

        [Fact]
        public void SummarisedByResDateListsAConferenceBookingWithoutAGuestContact()
        {
            TestDatabase lDatabase = new TestDatabase(cVenueData, "UPDATE SdReservations SET ContactID = NULL WHERE ReservationID = 50");

            // Booking 50 with ContactID NULL is still expected among the 3 March rows.
            Assert.Contains(rows(lDatabase.Run("SummarisedByResDate", "SummarisedByResDateReport", "2026-03-03", "2026-03-03", "false")), r => r.Split('|')[2] == "50");
        }
    }
}
