/*
 * Checks the reservation reports against one shared seed. Most tests build a fresh TestDatabase
 * from the cReservations SQL, run a named report method with string arguments, and compare the
 * cell texts of the Report that comes back. The expected figures are sums traced by hand from the
 * seeded reservations and transactions, so changing one seed row usually shifts several tests at
 * once. Many assertions pick cells by position, which makes column order part of what is checked.
 * Cells yields the display strings, so the R currency form and dd/MM/yyyy dates are checked as
 * well.
 */
using System;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ReservationsTests
    {
        /// <summary>
        /// Seed for every test here except the empty-database one. Reservation 13 is inactive with
        /// status 5 and 15 falls in April. Reservation 20 is a conference header with no product,
        /// and its venue booking 21 points back at it through Conf_ReservationID. Reservation 30
        /// uses the inactive room 104. Transaction 8 repeats 7 but carries a Cancel_TransactionID,
        /// transaction 5 is the only one with a Package_RateNameID, and invoice 502 is cancelled.
        /// </summary>
        private const string cReservations =
            "UPDATE SdVenues SET ContactText1 = 'Dietary', ContactText2 = 'Loyalty Tier', ReservationText1 = 'Market Segment', ReservationText2 = 'Booking Ref', ReservationText3 = 'Occasion', ReservationText4 = 'Special Date';" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive, TelNumberWork) VALUES (1, 'Acme Tours', 2, 1, '021 555 0101'), (2, 'Blue Travel', 7, 1, NULL);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname, EmailAddress, TelNumberCell, ContactText1ID, ContactText2ID, AddressPostalCity, AddressHomeCity) VALUES " +
            "(1, 'Jane', 'Smith', 'jane@example.com', '082 111 2222', 1, 2, NULL, 'Durban'), (2, 'Tom', 'Brown', NULL, '083 333 4444', NULL, NULL, 'Cape Town', 'Paarl'), (3, '', 'Out of Service', NULL, NULL, NULL, NULL, NULL, NULL);" +
            "INSERT INTO SdlContactText1s (ContactText1ID, Name) VALUES (1, 'Vegetarian');" +
            "INSERT INTO SdlContactText2s (ContactText2ID, Name) VALUES (2, 'Gold');" +
            "INSERT INTO SdlMarketCategories (MarketCategoryID, Name) VALUES (1, 'Leisure');" +
            "INSERT INTO SdlReservationText3s (ReservationText3ID, Name) VALUES (1, 'Honeymoon');" +
            "INSERT INTO SdUsers (UserID, Firstname, Lastname, Username) VALUES (1, 'Sam', 'Cook', 'scook'), (2, 'Lee', 'Ward', 'lward');" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name, Description, ProductTypeType) VALUES (1, 'Rooms', 'Standard Room', 0), (2, 'Venues', 'Conference Venue', 2), (3, 'Bar', 'Bar items', 3);" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description, ProductTypeID, IsActive) VALUES (101, 'Room 1', '', 1, 1), (102, 'Room 2', '', 1, 1), (103, 'Room 3', '', 1, 1), (104, 'Room 4', '', 1, 0), (201, 'Hall A', '', 2, 1), (301, 'Beer', '', 3, 1);" +
            "INSERT INTO SdlConferenceTypes (ConferenceTypeID, Name) VALUES (1, 'Seminar');" +
            "INSERT INTO SdlReservationTypes (ReservationTypeID, Code, Description, IsComplimentary, IsActive) VALUES (1, 'FIT', 'Individual', 0, 1), (2, 'COMP', 'Complimentary', 1, 1);" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, Group_ReservationID, GroupName, Adults, Child1, Child2, Child3, DateArrival, DateDepart, DateCreated, IsActive, IsConference, IsConfRoom, NoShow, " +
            "ContactID, Other_AccountID, Agent_AccountID, ReservationStatusID, ReservationTypeID, MarketCategoryID, ReservationText3ID, UserField1, UserField3, Responsible_UserID, Conf_ReservationID, ConferenceTypeID, ETA, StartTime, ChargeMaster, Remarks, BalanceGuest, BalanceCompany) VALUES " +
            "(10, 1, 101, 10, 'Smith Wedding', 2, 1, 0, 0, '2026-03-01 00:00:00', '2026-03-04 00:00:00', '2026-02-01 09:00:00', 1, 0, 0, 0, 1, 1, 2, 1, 1, 1, 1, 'BK-10', 'June 12', 1, NULL, NULL, '2026-03-01 15:30:00', NULL, 1, 'Late arrival', 150, 800)," +
            "(11, 1, 102, 10, 'Smith Wedding', 2, 0, 0, 0, '2026-03-02 00:00:00', '2026-03-04 00:00:00', '2026-02-01 09:00:00', 1, 0, 0, 0, 2, NULL, NULL, 1, 2, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, 0, NULL, 0, 400)," +
            "(12, 1, 103, 20, 'Golf Club', 4, 0, 0, 0, '2026-03-03 00:00:00', '2026-03-06 00:00:00', '2026-02-01 09:00:00', 1, 0, 0, 0, 2, 2, 2, 0, 1, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, 0, 'Needs carts', 200, 0)," +
            "(13, 1, 101, 20, 'Golf Club', 1, 0, 0, 0, '2026-03-03 00:00:00', '2026-03-06 00:00:00', '2026-02-01 09:00:00', 0, 0, 0, 0, 2, 2, 2, 5, 1, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, 0, 'Cancelled', 999, 999)," +
            "(14, 1, 102, NULL, NULL, 2, 0, 0, 0, '2026-03-10 00:00:00', '2026-03-12 00:00:00', '2026-02-01 09:00:00', 1, 0, 0, 0, 1, NULL, NULL, 4, 1, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, 0, NULL, 50, 0)," +
            "(15, 1, 103, 30, 'Late Group', 2, 0, 0, 0, '2026-04-10 00:00:00', '2026-04-12 00:00:00', '2026-02-01 09:00:00', 1, 0, 0, 0, 1, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, 0, NULL, 50, 0)," +
            "(20, 1, NULL, NULL, 'Sales Summit', 20, 0, 0, 0, '2026-03-02 00:00:00', '2026-03-02 00:00:00', '2026-02-15 11:00:00', 1, 1, 0, 0, 1, 1, NULL, 1, 1, NULL, NULL, NULL, NULL, 2, 20, 1, NULL, NULL, 0, 'Projector needed', 0, 0)," +
            "(21, 1, 201, NULL, 'Sales Summit', 20, 0, 0, 0, '2026-03-02 00:00:00', '2026-03-02 00:00:00', '2026-02-15 11:00:00', 1, 0, 1, 0, 1, 1, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 20, NULL, NULL, '2026-03-02 09:00:00', 0, NULL, 0, 0)," +
            "(30, 1, 104, NULL, NULL, 0, 0, 0, 0, '2026-03-04 00:00:00', '2026-03-08 00:00:00', '2026-02-01 09:00:00', 1, 0, 0, 0, 3, NULL, NULL, 0, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 0, NULL, 0, 0);" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, ProductID, PaymentTypeID, ExpenseTypeID, Amount, Tax1, DateCreated, DateEffective, VenueID, TransferedFrom_ReservationID, Cancel_TransactionID, Package_RateNameID) VALUES " +
            "(1, 10, 101, NULL, NULL, 1000, 130, '2026-03-01 15:00:00', '2026-03-01 00:00:00', 1, 10, NULL, NULL)," +
            "(2, 10, 101, NULL, NULL, 1000, 130, '2026-03-02 15:00:00', '2026-03-02 00:00:00', 1, 10, NULL, NULL)," +
            "(3, 10, NULL, 1, NULL, -500, 0, '2026-03-01 15:00:00', '2026-03-01 00:00:00', 1, NULL, NULL, NULL)," +
            "(4, 10, NULL, NULL, 3, 100, 13, '2026-03-02 15:00:00', '2026-03-02 00:00:00', 1, NULL, NULL, NULL)," +
            "(5, 12, 103, NULL, NULL, 800, 104, '2026-03-03 15:00:00', '2026-03-03 00:00:00', 1, 12, NULL, 1)," +
            "(6, 12, NULL, 1, NULL, -800, 0, '2026-03-03 15:00:00', '2026-03-03 00:00:00', 1, NULL, NULL, NULL)," +
            "(7, 14, 102, NULL, NULL, 600, 78, '2026-03-10 15:00:00', '2026-03-10 00:00:00', 1, 14, NULL, NULL)," +
            "(8, 14, 102, NULL, NULL, 600, 78, '2026-03-10 15:00:00', '2026-03-10 00:00:00', 1, 14, 9, NULL)," +
            "(9, 11, 301, NULL, NULL, 40, 5, '2026-03-02 20:00:00', '2026-03-02 00:00:00', 1, 11, NULL, NULL)," +
            "(10, 13, 101, NULL, NULL, 900, 117, '2026-03-03 15:00:00', '2026-03-03 00:00:00', 1, 13, NULL, NULL)," +
            "(11, 20, 201, NULL, NULL, 3000, 390, '2026-03-02 09:00:00', '2026-03-02 00:00:00', 1, NULL, NULL, NULL)," +
            "(12, 20, NULL, 2, NULL, -1500, 0, '2026-03-02 09:00:00', '2026-03-02 00:00:00', 1, NULL, NULL, NULL);" +
            "INSERT INTO SdInvoices (InvoiceID, ReservationID, AccountID, IsCancelled, IsProforma) VALUES (501, 10, 1, 0, 0), (502, 14, NULL, 1, 0);";

        /// <summary>
        /// Status -1 keeps 10, 11, 14 and 20 plus a total row. Reservation 12 is paid up (800 less
        /// 800), 13 is inactive, and 15, 21 and 30 have no transactions. Row 10 works out as room
        /// charges 1000 + 1000 and an extra 100. Taking the taxes 130 + 130 + 13 off 2100 gives
        /// 1,827, and 2100 less the 500 payment leaves 1,600. Reservation 14 shows 600 rather than
        /// 1,200 because only one of its two charges counts. Its only invoice is cancelled, so it
        /// reads n/a.
        /// </summary>
        [Fact]
        public void AllOutstandingBalancesListsActiveReservationsThatOweSomething()
        {
            Report lReport = new TestDatabase(cReservations).Run("AllOutstandingBalances", "AllOutstandingBalancesReport", "-1");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "10", "501", "01/03/2026", "04/03/2026", "Blue Travel", "Jane Smith", "2", "1", "R 2,000.00", "R 100.00", "R 1,827.00", "R 2,100.00", "R -500.00", "R 1,600.00", "Late arrival" }, Cells(lSection.Rows[0]));
            // The index lists pick the cells worth checking. Cell 4 is the agent account, so 11,
            // which has no Agent_AccountID, shows <Guest>.
            Assert.Equal(new[] { "11", "n/a", "<Guest>", "Tom Brown", "R 40.00", "R 40.00" }, Cells(lSection.Rows[1]).Where((c, i) => new[] { 0, 1, 4, 5, 8, 13 }.Contains(i)));
            Assert.Equal(new[] { "14", "n/a", "R 600.00", "R 600.00" }, Cells(lSection.Rows[2]).Where((c, i) => new[] { 0, 1, 8, 13 }.Contains(i)));
            Assert.Equal(new[] { "20", "n/a", "R 3,000.00", "R -1,500.00", "R 1,500.00", "Projector needed" }, Cells(lSection.Rows[3]).Where((c, i) => new[] { 0, 1, 8, 12, 13, 14 }.Contains(i)));
            // Totals: charges 2000 + 40 + 600 + 3000 = 5,640. Before tax 1827 + 35 + 522 + 2610 =
            // 4,994. Payments -500 - 1500 = -2,000, which against 5,740 leaves 3,740.
            Assert.Equal(new[] { "R 5,640.00", "R 100.00", "R 4,994.00", "R 5,740.00", "R -2,000.00", "R 3,740.00" }, Cells(lSection.Rows[4]).Skip(8).Take(6));
            Assert.Equal(5, lSection.Rows.Count);
        }

        /// <summary>
        /// Status 4 matches only reservation 14, so the section holds its row and a total row whose
        /// balance equals that row's 600.
        /// </summary>
        [Fact]
        public void AllOutstandingBalancesForOneStatusLeavesTheOthersOut()
        {
            Report lReport = new TestDatabase(cReservations).Run("AllOutstandingBalances", "AllOutstandingBalancesReport", "4");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal("14", lSection.Rows[0].Cells[0].Text);
            Assert.Equal("R 600.00", lSection.Rows[1].Cells[13].Text);
            Assert.Equal(2, lSection.Rows.Count);
        }

        /// <summary>
        /// Eight reservations overlap March: 10 through 14, 20, 21 and 30, counting the conference
        /// rows and the inactive room 104. Only 13 is cancelled, so 1 of 8 gives 12.5.
        /// </summary>
        [Fact]
        public void CancelledPercentageReservationsCountsStaysOverlappingThePeriod()
        {
            Report lReport = new TestDatabase(cReservations).Run("CancelledPercentageReservations", "CancelledPercentageReservationsReport", "2026-03-01", "2026-03-31");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "Active", "Cancelled", "Total Reservations", "% Cancelled" }, lSection.Columns.Select(c => c.Text));
            Assert.Equal(new[] { "7", "1", "8", "12.5" }, Cells(lSection.Rows.Single()));
        }

        /// <summary>
        /// Reservations 10 and 11 share Group_ReservationID 10, and 12 has group 20, so each group
        /// gets a section with its own totals. Inactive 13 and April's 15 are left out. The guest
        /// and company amounts come straight from BalanceGuest and BalanceCompany rather than from
        /// transactions. Group 10 therefore totals 150 and 800 + 400 = 1,200, and the overall line
        /// adds group 20's 200 and 0.
        /// </summary>
        [Fact]
        public void GroupForecastGivesASectionAndSubtotalPerGroup()
        {
            Report lReport = new TestDatabase(cReservations).Run("GroupForecast", "GroupForecastReport", "2026-03-01", "2026-03-31");

            // Turns each section into its column captions followed by its rows and drops all-blank
            // lines, so the indexes below count only lines with text.
            var lRows = lReport.Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text).ToArray() }.Concat(s.Rows.Select(Cells))).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal("Group name: Smith Wedding", lRows[0][0]);
            // Cell 3 is the Other_AccountID account and cell 4 the agent account. Both are null on
            // 11, which gives <Guest> twice.
            Assert.Equal(new[] { "10", "10", "Smith Wedding", "Acme Tours", "Blue Travel" }, lRows[2].Take(5));
            Assert.Equal(new[] { "11", "10", "Smith Wedding", "<Guest>", "<Guest>" }, lRows[3].Take(5));
            Assert.Equal(new[] { "Totals:", "4", "1", "R 150.00", "R 1,200.00", "R 1,350.00" }, lRows[4].Where(c => c != ""));
            Assert.Equal("Group name: Golf Club", lRows[5][0]);
            Assert.Equal(new[] { "12", "20", "Golf Club", "Blue Travel", "Blue Travel" }, lRows[7].Take(5));
            Assert.Equal(new[] { "Totals:", "4", "0", "R 200.00", "R 0.00", "R 200.00" }, lRows[8].Where(c => c != ""));
            Assert.Equal(new[] { "Overall Totals:", "8", "1", "R 350.00", "R 1,200.00", "R 1,550.00" }, lRows[9].Where(c => c != ""));
            Assert.Equal(10, lRows.Count);
        }

        /// <summary>
        /// On the one day asked for, reservations 10 and 11 hold rooms and venue booking 21 uses
        /// the hall. Reservation 20 has no product and gives no row. Room 1 shows 3 guests (2
        /// adults and 1 child). Its contact cell joins account 1's name with its work number, while
        /// 11, having no account, shows the contact's name and cell number.
        /// </summary>
        [Fact]
        public void HospitalityListsRoomsAndConferenceVenuesInUseEachDay()
        {
            Report lReport = new TestDatabase(cReservations).Run("Hospitality", "HospitalityReport", "2026-03-02", "2026-03-02");

            var lRows = lReport.Sections.SelectMany(s => s.Rows.Select(Cells)).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal("Monday", lRows[0][0]);
            Assert.Equal(new[] { "Room 1", "Rooms", "Smith", "3" }, lRows[1].Skip(2).Take(4));
            Assert.Equal(new[] { "scook", "Late arrival", "Acme Tours 021 555 0101" }, lRows[1].Skip(7).Select(c => c.Trim()));
            Assert.Equal(new[] { "Room 2", "Rooms", "Brown", "2" }, lRows[2].Skip(2).Take(4));
            Assert.Equal("Tom Brown 083 333 4444", lRows[2][9]);
            // The conference type, responsible user and remarks are all null on 21 and come from
            // the linked conference reservation 20. The 9:00 is 21's own StartTime.
            Assert.Equal(new[] { "Hall A", "Seminar", "Sales Summit", "20", "9:00", "lward", "Projector needed" }, lRows[3].Skip(2).Take(7));
            Assert.Equal(4, lRows.Count);
        }

        /// <summary>
        /// Runs on an empty database, so a day heading still appears for each date in the range,
        /// given as the weekday followed by the dd/MM/yyyy date.
        /// </summary>
        [Fact]
        public void HospitalityHeadsEachDayWithItsWeekdayAndDate()
        {
            Report lReport = new TestDatabase().Run("Hospitality", "HospitalityReport", "2026-03-02", "2026-03-03");

            // Only the heading rows have a first cell here, and their first two cells are joined.
            var lDays = lReport.Sections.SelectMany(s => s.Rows.Select(Cells)).Where(r => r[0] != "").Select(r => r[0] + " " + r[1]);
            Assert.Equal(new[] { "Monday 02/03/2026", "Tuesday 03/03/2026" }, lDays);
        }

        /// <summary>
        /// Charges count only room products: 10's extra 100 and 11's bar 40 are left out, and 14
        /// counts 600 once. The paid share is payments over charges: 500 / 2000 = 25.00% for 10,
        /// 800 / 800 = 100.00% for 12, and 1300 / 3400 = 38.24% in total. The fourth data row must
        /// be 14 for the total to reach 3,400. Conference reservation 20 stays out while the flag
        /// is false.
        /// </summary>
        [Fact]
        public void ReservationByPayPercentageGivesThePaidShareOfTheCharges()
        {
            Report lReport = new TestDatabase(cReservations).Run("ReservationByPayPercentage", "ReservationByPayPercentageReport", "2026-03-01", "2026-03-31", "false");

            Report.Section lSection = lReport.Sections.Single();
            Assert.DoesNotContain("Conference Charge", lSection.Columns.Select(c => c.Text));
            Assert.Equal(new[] { "10", "Room 1", "Standard Room", "Acme Tours", "Blue Travel", "Jane Smith", "Smith Wedding", "2" }, Cells(lSection.Rows[0]).Take(8));
            Assert.Equal(new[] { "5", "R 2,000.00", "R -500.00", "25.00%", "Late arrival" }, Cells(lSection.Rows[0]).Skip(11).Take(5));
            Assert.Equal(new[] { "11", "< Guest >", "R 0.00", "0.00%" }, Cells(lSection.Rows[1]).Where((c, i) => new[] { 0, 3, 12, 14 }.Contains(i)));
            Assert.Equal(new[] { "12", "R 800.00", "R -800.00", "100.00%" }, Cells(lSection.Rows[2]).Where((c, i) => new[] { 0, 12, 13, 14 }.Contains(i)));
            Assert.Equal(new[] { "Total", "R 3,400.00", "R -1,300.00", "38.24%" }, Cells(lSection.Rows[4]).Skip(11).Take(4));
            Assert.Equal(5, lSection.Rows.Count);
        }

        /// <summary>
        /// The true flag adds a Conference Charge column at index 13 and brings in reservation 20:
        /// a 3,000 venue charge with 1,500 paid gives 50.00%. The total share becomes (1300 + 1500)
        /// / (3400 + 3000) = 43.75%.
        /// </summary>
        [Fact]
        public void ReservationByPayPercentageWithConferencesAddsTheirChargeColumnAndReservations()
        {
            Report lReport = new TestDatabase(cReservations).Run("ReservationByPayPercentage", "ReservationByPayPercentageReport", "2026-03-01", "2026-03-31", "true");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal("Conference Charge", lSection.Columns[13].Text);
            Assert.Equal(new[] { "20", "Sales Summit", "R 0.00", "R 3,000.00", "R -1,500.00", "50.00%" }, Cells(lSection.Rows[4]).Where((c, i) => new[] { 0, 2, 12, 13, 14, 15 }.Contains(i)));
            Assert.Equal(new[] { "Total", "R 3,400.00", "R 3,000.00", "R -2,800.00", "43.75%" }, Cells(lSection.Rows[5]).Skip(11).Take(5));
            Assert.Equal(6, lSection.Rows.Count);
        }

        /// <summary>
        /// From index 8 the captions come from the venue's ContactText and ReservationText
        /// settings. The values come from the matching lookups and fields: Market Segment from
        /// MarketCategoryID, Booking Ref from UserField1 and Special Date from UserField3. The city
        /// cell (index 7) shows the postal city when set, otherwise the home city: contact 1 has no
        /// postal city and gets Durban, and contact 2 gets Cape Town. Only 10, 11, 12 and 14 are
        /// listed; 13 and 30 also overlap the range but do not appear.
        /// </summary>
        [Fact]
        public void ReservationContactHeadsTheTextFieldsWithTheVenueCaptions()
        {
            Report lReport = new TestDatabase(cReservations).Run("ReservationContact", "ReservationContactReport", "2026-03-03", "2026-03-12");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "Dietary", "Loyalty Tier", "Market Segment", "Booking Ref", "Occasion", "Special Date" }, lSection.Columns.Skip(8).Select(c => c.Text));
            Assert.Equal(new[] { "10", "Jane", "Smith", "082 111 2222", "jane@example.com", "Durban", "Vegetarian", "Gold", "Leisure", "BK-10", "Honeymoon", "June 12" }, Cells(lSection.Rows[0]).Where((c, i) => i != 1 && i != 2));
            Assert.Equal(new[] { "11", "12", "14" }, lSection.Rows.Skip(1).Select(r => r.Cells[0].Text));
            Assert.Equal("Cape Town", lSection.Rows[1].Cells[7].Text);
        }

        /// <summary>
        /// Argument 2 gives the months March, April and May plus a Year column, each holding two
        /// values and a blank spacer. Individual room nights in March are 3 + 3 + 2 + 4 from 10,
        /// 12, 14 and 30: the inactive room still counts, the inactive reservation does not.
        /// April's 2 come from 15, and complimentary 11 gives 2 nights under its own type. REV is
        /// 2000 + 800 + 600 = 3,400, so ADR is 3400 / 12 = 283.33. Occupancy uses the three active
        /// rooms: 14 / (3 × 31) = 15.05, 2 / 90 = 2.22 and 16 / 1095 = 1.46.
        /// </summary>
        [Fact]
        public void ThreeMonthForecastCountsRoomNightsRevenueAndOccupancyPerMonth()
        {
            Report lReport = new TestDatabase(cReservations).Run("ThreeMonthForecast", "ThreeMonthForecastReport", "2", "false", "2026");

            var lRows = lReport.Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text).ToArray() }.Concat(s.Rows.Select(Cells))).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal(new[] { "March", "April", "May", "Year" }, lRows[0].Where(c => c != ""));
            Assert.Equal(new[] { "Complimentary", "RN", "2", "0", "", "0", "0", "", "0", "0", "", "2", "0" }, lRows[3]);
            Assert.Equal(new[] { "Individual", "RN", "12", "0", "", "2", "0", "", "0", "0", "", "14", "0" }, lRows[6]);
            Assert.Equal(new[] { "REV", "3400.00", "0.00" }, lRows[7].Skip(1).Take(3));
            Assert.Equal(new[] { "ADR", "283.33" }, lRows[8].Skip(1).Take(2));
            Assert.Equal(new[] { "Total Occ. Rooms", "14", "2", "16" }, lRows[10].Where((c, i) => new[] { 0, 2, 5, 11 }.Contains(i)));
            Assert.Equal(new[] { "Occupancy %", "15.05", "2.22", "1.46" }, lRows[13].Where((c, i) => new[] { 0, 2, 5, 11 }.Contains(i)));
            // Guest nights: 3 × 3 for 10, 2 × 2 for 11, 3 × 4 for 12, 2 × 2 for 14 and none for 30
            // make 29.
            Assert.Equal(new[] { "No. of Guests", "29" }, lRows[14].Where((c, i) => i == 0 || i == 2));
            Assert.Equal(new[] { "Dbl. Occupancy %", "10.75" }, lRows[15].Where((c, i) => i == 0 || i == 2));
            // The 7 matches the 3 + 4 nights of 12 and 30, the two March stays with
            // ReservationStatusID 0.
            Assert.Equal(new[] { "Non-Deduct Rooms", "7" }, lRows[17].Where((c, i) => i == 0 || i == 2));
        }

        /// <summary>
        /// At package rates only transaction 5 has a Package_RateNameID. REV is therefore 800 and
        /// ADR 800 / 12 = 66.67, while room nights stay at 12.
        /// </summary>
        [Fact]
        public void ThreeMonthForecastAtPackageRatesTakesOnlyPackageRevenue()
        {
            Report lReport = new TestDatabase(cReservations).Run("ThreeMonthForecast", "ThreeMonthForecastReport", "2", "true", "2026");

            var lRows = lReport.Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text).ToArray() }.Concat(s.Rows.Select(Cells))).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal(new[] { "Individual", "RN", "12" }, lRows[6].Take(3));
            Assert.Equal(new[] { "REV", "800.00" }, lRows[7].Skip(1).Take(2));
            Assert.Equal(new[] { "ADR", "66.67" }, lRows[8].Skip(1).Take(2));
        }

        /// <summary>
        /// Adds reservation 16, which arrives on the month's second-to-last day and departs in
        /// April, so only its two March nights count. This raises March room nights to 14 and
        /// guests by 2 × 2 to 33. Because its status is 0, non-deduct rooms rise to 9.
        /// </summary>
        [Fact]
        public void ThreeMonthForecastCountsTheGuestsOfAStayOverTheMonthEndForEachNightInTheMonth()
        {
            Report lReport = new TestDatabase(cReservations, "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, Adults, Child1, Child2, Child3, DateArrival, DateDepart, IsActive, IsConference, IsConfRoom, NoShow, ReservationStatusID, ReservationTypeID) " +
                "VALUES (16, 1, 103, 2, 0, 0, 0, '2026-03-30 00:00:00', '2026-04-02 00:00:00', 1, 0, 0, 0, 0, 1)").Run("ThreeMonthForecast", "ThreeMonthForecastReport", "2", "false", "2026");

            var lRows = lReport.Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text).ToArray() }.Concat(s.Rows.Select(Cells))).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal(new[] { "Individual", "RN", "14" }, lRows[6].Take(3));
            Assert.Equal(new[] { "No. of Guests", "33" }, lRows[14].Where((c, i) => i == 0 || i == 2));
            Assert.Equal(new[] { "Non-Deduct Rooms", "9" }, lRows[17].Where((c, i) => i == 0 || i == 2));
        }
    }
}
