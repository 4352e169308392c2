/*
 * Checks the front-desk reports by building a TestDatabase from the cRooms inserts, sometimes
 * followed by cTransactions or extra insert scripts, running a named report method with string
 * parameters, and comparing the returned columns, cell texts and cell back colours with values
 * traced by hand from the inserted rows. Most assertions flatten a row with Cells and string.Join,
 * or pick cells by fixed index, so any change in column order breaks them. Each test picks a
 * period that lets particular February and March 2026 reservations fall in or out.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class FrontDeskTests
    {
        // Three rooms and a suite (24-hour accommodation types), a closed room, a boardroom and extras; two housekeepers.
        private const string cRooms =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward'), (9, 'Ann', 'Idle');" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdlReferals (ReferalID, Name) VALUES (1, 'Website'), (2, 'Walk-in');" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType, Is24Hours, IsActive) VALUES " +
            "(1, 'Standard Room', 0, 1, 1), (2, 'Suite', 0, 1, 1), (3, 'Boardroom', 2, 0, 1), (5, 'Extras', 1, 0, 1);" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description, ProductTypeID, IsActive, Responsible_UserID, DispSequence) VALUES " +
            "(101, 'Room 1', 'Garden view', 1, 1, 7, 1), (102, 'Room 2', 'Sea view', 1, 1, 7, 2), (103, 'Room 3', 'Sea view', 1, 1, 8, 3)," +
            "(201, 'Suite 1', 'Honeymoon', 2, 1, 8, 4), (301, 'Boardroom', 'Main hall', 3, 1, NULL, 5), (104, 'Room 4', 'Closed', 1, 0, 7, 6)," +
            "(501, 'Breakfast', 'Full English', 5, 1, NULL, 7);" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, Other_AccountID, ReferalID, Adults, Child1, Child2, Child3, DateArrival, DateDepart, " +
            "IsActive, IsConference, IsConfRoom, NoShow, ReservationStatusID, DateCreated, CancelDate, CancelReason, Cancel_UserID) VALUES " +
            "(10, 1, 101, 5, NULL, 1, 2, 0, 0, 0, '2026-03-01 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 0, 3, '2026-02-10 09:00:00', NULL, NULL, NULL)," +
            "(11, 1, 201, 6, 1, 2, 2, 1, 0, 0, '2026-03-03 00:00:00', '2026-03-05 00:00:00', 1, 0, 0, 0, 1, '2026-02-12 10:00:00', NULL, NULL, NULL)," +
            "(12, 1, 102, 6, NULL, 1, 1, 0, 0, 0, '2026-03-03 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 0, 0, '2026-02-20 11:00:00', NULL, NULL, NULL)," +
            "(13, 1, 103, 5, NULL, 1, 2, 0, 0, 0, '2026-03-02 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 0, 3, '2026-02-01 11:00:00', NULL, NULL, NULL)," +
            "(14, 1, 103, 6, 1, 2, 2, 0, 0, 0, '2026-03-05 00:00:00', '2026-03-06 00:00:00', 0, 0, 0, 0, 5, '2026-02-01 12:00:00', '2026-02-15 08:00:00', 'Guest changed plans', 8)," +
            "(15, 1, 102, 6, NULL, 1, 2, 0, 0, 0, '2026-03-05 00:00:00', '2026-03-06 00:00:00', 1, 0, 0, 1, 1, '2026-02-01 12:00:00', NULL, NULL, NULL)," +
            "(16, 1, 301, 5, NULL, 1, 10, 0, 0, 0, '2026-03-04 00:00:00', '2026-03-05 00:00:00', 1, 1, 1, 0, 0, '2026-02-01 12:00:00', NULL, NULL, NULL);";

        /// <summary>
        /// Reservation 10 nets 1500 + 200 - 1000 = 700. Reservation 11 has 2400 on the suite plus
        /// 500 on the boardroom, both on account 1. Both lines of cancelled reservation 14 carry a
        /// Cancel_TransactionID.
        /// </summary>
        private const string cTransactions =
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, ProductID, Amount, DateCreated, Cancel_TransactionID, ChangeReason) VALUES " +
            "(1, 10, NULL, 101, 1500, '2026-02-10 09:00:00', NULL, NULL), (2, 10, NULL, 501, 200, '2026-03-02 08:00:00', NULL, NULL)," +
            "(3, 10, NULL, NULL, -1000, '2026-03-01 12:00:00', NULL, NULL), (4, 11, 1, 201, 2400, '2026-02-12 10:00:00', NULL, NULL)," +
            "(5, 14, NULL, 103, 800, '2026-02-01 12:00:00', 20, 'Guest changed plans'), (6, 14, NULL, 501, 100, '2026-02-01 12:00:00', 21, 'Guest changed plans')," +
            "(7, 16, NULL, 301, 3000, '2026-02-01 12:00:00', NULL, NULL), (8, 11, 1, 301, 500, '2026-02-12 10:00:00', NULL, NULL);";

        /// <summary>Folio, guest, booked by, balances, business source, accommodation value, bed nights, conference and extras values.</summary>
        private static string bookingLine(Report.Row pRow)
        {
            string[] lCells = Cells(pRow);
            // These indices fit the booking rows only; the cancellation rows have another layout,
            // so the test reads row 9 with its own index list.
            return string.Join("|", new[] { 0, 4, 7, 8, 9, 11, 13, 14, 15, 16 }.Select(i => lCells[i]));
        }

        [Fact]
        public void BookingsAndCancellationsListsBookingsMadeAndCancellationsInThePeriod()
        {
            // The last parameter "false" takes bookings made in the period, so all seven
            // reservations created in February are candidates. Of these, 15 has NoShow set and 16
            // is a conference booking, and neither appears in the expected rows.
            Report lReport = new TestDatabase(cRooms + cTransactions).Run("BookingsAndCancellations", "BookingsAndCancellationsReport", "2026-02-01", "2026-02-28", "false");

            Report.Section lSection = lReport.Sections.Single();
            // Rows 1 to 5 follow DateCreated order: 13 and 14 on 1 February, then 10, 11 and 12.
            // Bed nights are nights times guests; reservation 11 stays 3 to 5 March with 2 adults
            // and 1 child, giving 2 × 3 = 6. Reservation 14 is still listed with its 800
            // accommodation and 100 extras, but both balances are zero, as its transactions carry
            // a Cancel_TransactionID.
            Assert.Equal(new[]
            {
                "13|Smith|Guest|R 0.00|R 0.00|Website|R 0.00|4|R 0.00|R 0.00",
                "14|Reed|Acme Tours|R 0.00|R 0.00|Walk-in|R 800.00|2|R 0.00|R 100.00",
                "10|Smith|Guest|R 700.00|R 0.00|Website|R 1,500.00|6|R 0.00|R 200.00",
                "11|Reed|Acme Tours|R 0.00|R 2,900.00|Walk-in|R 2,400.00|6|R 500.00|R 0.00",
                "12|Reed|Guest|R 0.00|R 0.00|Website|R 0.00|1|R 0.00|R 0.00"
            }, lSection.Rows.Skip(1).Take(5).Select(bookingLine));
            // Accommodation total 4,700 = 1,500 + 800 + 2,400, so it includes cancelled
            // reservation 14. Extras are 200 + 100 = 300. The balance totals come only from
            // reservations 10 and 11.
            Assert.Equal(new[] { "Totals", "R 700.00", "R 2,900.00", "R 4,700.00", "R 500.00", "R 300.00" }, new[] { 0, 8, 9, 13, 15, 16 }.Select(i => lSection.Rows[6].Cells[i].Text));
            // Rows 7 and 8 hold the Cancellations caption and the Folio heading, so row 9 is
            // reservation 14. The user who cancelled it, user 8, is shown surname first.
            Assert.Equal(new[] { "14", "Reed", "Ward Lee", "Guest changed plans", "R 800.00", "2", "R 100.00" }, new[] { 0, 4, 10, 12, 15, 17, 18 }.Select(i => lSection.Rows[9].Cells[i].Text));
            Assert.Equal("Totals", lSection.Rows[10].Cells[0].Text);
            // Row 0, five bookings, totals, the two caption rows, one cancellation and its totals.
            Assert.Equal(11, lSection.Rows.Count);
        }

        [Fact]
        public void BookingsAndCancellationsByArrivalDateTakesTheArrivalsOfThePeriod()
        {
            // With "true" the period applies to DateArrival. Reservations 10, 13, 11 and 12 arrive
            // from 1 to 3 March; 14, 15 and 16 arrive later.
            Report lReport = new TestDatabase(cRooms + cTransactions).Run("BookingsAndCancellations", "BookingsAndCancellationsReport", "2026-03-01", "2026-03-03", "true");

            Report.Section lSection = lReport.Sections.Single();
            // The cancellation block, with its captions and totals, is still produced when no
            // cancelled reservation falls in the period.
            Assert.Equal(new[] { "10", "13", "11", "12", "Totals", "Cancellations", "Folio", "Totals" }, lSection.Rows.Skip(1).Select(r => r.Cells[0].Text));
        }

        [Fact]
        public void GuestOnlineCommentsListsTheCommentsOfThePeriodNewestFirst()
        {
            // The April comment lies outside the March period and must not appear.
            TestDatabase lDatabase = new TestDatabase(cRooms +
                "INSERT INTO GuestOnlineComments (DateCreated, ContactID, ReservationID, Comments) VALUES ('2026-03-02 08:30:00', 5, 10, 'Please bring extra towels')," +
                "('2026-03-03 19:05:00', 6, 11, 'Late check-in around 22:00'), ('2026-04-01 10:00:00', 5, 10, 'Outside the period');");

            Report lReport = lDatabase.Run("GuestOnlineComments", "GuestOnlineCommentsReport", "2026-03-01", "2026-03-31");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "Created Date", "Guest Name", "Folio #", "Room", "Comments" }, lSection.Columns.Select(c => c.Text));
            // Rows run newest first, so the 3 March comment comes before the 2 March one. Skip(1)
            // leaves out the created-date cell, whose format is not checked. The room cell joins
            // product name and description with " - ".
            Assert.Equal(new[] { "Tom Reed", "11", "Suite 1 - Honeymoon", "Late check-in around 22:00" }, Cells(lSection.Rows[0]).Skip(1));
            Assert.Equal(new[] { "Jane Smith", "10", "Room 1 - Garden view", "Please bring extra towels" }, Cells(lSection.Rows[1]).Skip(1));
            Assert.Equal(2, lSection.Rows.Count);
        }

        [Fact]
        public void HouseKeepingSummarisedPutsEachRoomUnderItsHousekeeper()
        {
            Report lReport = new TestDatabase(cRooms).Run("HouseKeepingSummarised", "HouseKeepingSummarisedReport", "2026-03-04", "true", "true", "true", "true", "false");

            Report.Section lSection = lReport.Sections.Single();
            // Sam Cook and Lee Ward, users 7 and 8, are the Responsible_UserID values of the
            // rooms. Ann Idle, user 9, is responsible for no product and gets no column. The blank
            // last column takes the boardroom, whose Responsible_UserID is NULL.
            Assert.Equal(new[] { "Stay Overs", "Sam Cook", "Lee Ward", "" }, lSection.Columns.Select(c => c.Text));
            // On 4 March the only arrival is boardroom booking 16. Departures are 10 (Room 1) and
            // 12 (Room 2) under Sam Cook and 13 (Room 3) under Lee Ward, so Sam's second room goes
            // on a second row. Rooms 1 to 3 are available. The suite is held by reservation 11
            // until 5 March, Room 4 is inactive, and the boardroom and breakfast types are not
            // 24-hour.
            Assert.Equal(new[]
            {
                "|||", "|||", "Arrivals|||", "|||Boardroom - Main hall", "|||",
                "Departures|||", "|Room 1 - Garden view|Room 3 - Sea view|", "|Room 2 - Sea view||", "|||",
                "Available Products|||", "Room 1|Garden view||", "Room 2|Sea view||", "Room 3|Sea view||"
            }, lSection.Rows.Select(r => string.Join("|", Cells(r))));

            // Three more departures of the suite on 4 March are added, two of them with identical
            // dates. The count shows that each gets its own row under Lee Ward in cell 2, rather
            // than being merged.
            Report lSuiteGroup = new TestDatabase(cRooms, "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, DateArrival, DateDepart, IsActive, NoShow, ReservationStatusID) VALUES " +
                "(20, 1, 201, 5, '2026-03-03 00:00:00', '2026-03-04 00:00:00', 1, 0, 3), (21, 1, 201, 6, '2026-03-03 00:00:00', '2026-03-04 00:00:00', 1, 0, 3), (22, 1, 201, 6, '2026-03-02 00:00:00', '2026-03-04 00:00:00', 1, 0, 3)")
                .Run("HouseKeepingSummarised", "HouseKeepingSummarisedReport", "2026-03-04", "true", "true", "true", "true", "false");
            Assert.Equal(3, lSuiteGroup.Sections.Single().Rows.Count(r => r.Cells[2].Text == "Suite 1 - Honeymoon"));
        }

        [Fact]
        public void HouseKeepingSummarisedWithStatusCheckTakesOnlyInHouseDepartures()
        {
            // With these flags, reservation 12 (Room 2, ReservationStatusID 0) drops out.
            // Departures 10 and 13, both with status 3, stay.
            Report lReport = new TestDatabase(cRooms).Run("HouseKeepingSummarised", "HouseKeepingSummarisedReport", "2026-03-04", "false", "false", "true", "false", "true");

            // The filter would also match Available Products rows, so a single match shows that
            // none are produced with these flags. The row has three cells, where the previous
            // test's rows have four.
            Assert.Equal(new[] { "|Room 1 - Garden view|Room 3 - Sea view" }, lReport.Sections[0].Rows.Select(r => string.Join("|", Cells(r))).Where(r => r.Contains("Room")));
        }

        [Fact]
        public void AvailabilityByProductShowsTheFreeDaysOfEachRoomAndAFullDayInRed()
        {
            // Each day cell counts free products. A departure day counts as free: Room 1 is free
            // on 4 March after reservation 10 leaves. No-show 15 and inactive 14 do not block 5
            // March. Closed Room 4 and the non-24-hour boardroom are not listed.
            Report lReport = new TestDatabase(cRooms).Run("AvailabilityByProduct", "AvailabilityByProductReport", "2026-03-01", "2026-03-05", "2026-02-11", "false");

            Report.Section lSection = lReport.Sections.Single();
            // Two label columns come first, then one column per day of the period with both ends
            // included.
            Assert.Equal(new[] { "Product / Product Type", "Products", "01/03/2026", "02/03/2026", "03/03/2026", "04/03/2026", "05/03/2026" }, lSection.Columns.Select(c => c.Text));
            Assert.Equal(new[]
            {
                "Room 1 - Standard Room|1|0|0|0|1|1", "Room 2 - Standard Room|1|1|1|0|1|1", "Room 3 - Standard Room|1|1|0|0|1|1",
                "Suite 1 - Suite|1|1|1|0|0|1", "Totals|4|3|2|0|3|4"
            }, lSection.Rows.Take(5).Select(r => string.Join("|", Cells(r))));
            // Skip(1) starts at the Products cell, so the red cell is 3 March, the day whose total
            // is 0. Room 1 is also full on 1 and 2 March, but those cells stay transparent, so red
            // marks a day with nothing free across the report.
            Assert.Equal(new[] { "Transparent", "Transparent", "Transparent", "#FF0000", "Transparent", "Transparent" }, lSection.Rows[0].Cells.Skip(1).Select(c => c.Style.BackColor));
        }

        [Fact]
        public void AvailabilityByProductLeavesAnotherVenuesRoomsOut()
        {
            // The added room has VenueID 2, while the reservations use venue 1. The totals equal
            // those of the previous test, so it is not counted.
            Report lReport = new TestDatabase(cRooms, "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID, IsActive, VenueID, DispSequence) VALUES (109, 'Hill Room', 1, 1, 2, 8)")
                .Run("AvailabilityByProduct", "AvailabilityByProductReport", "2026-03-01", "2026-03-05", "2026-02-11", "false");

            Assert.Equal("Totals|4|3|2|0|3|4", string.Join("|", Cells(lReport.Sections.Single().Rows[4])));
        }

        [Fact]
        public void AvailabilityByProductTypeHighlightsTheDaysChangedSinceTheCompareDate()
        {
            TestDatabase lDatabase = new TestDatabase(cRooms);

            // Both runs use one database and differ only in the highlight flag.
            Report lPlain = lDatabase.Run("AvailabilityByProductType", "AvailabilityByProductTypeReport", "2026-03-01", "2026-03-05", "2026-02-11", "false", "false");
            Report lHighlighted = lDatabase.Run("AvailabilityByProductType", "AvailabilityByProductTypeReport", "2026-03-01", "2026-03-05", "2026-02-11", "true", "false");

            // Each type row adds up its rooms: Standard Room on 1 March is 0 + 1 + 1 = 2, with
            // Rooms 2 and 3 free.
            Assert.Equal(new[] { "Standard Room|3|2|1|0|3|3", "Suite|1|1|1|0|0|1", "Totals|4|3|2|0|3|4" }, lPlain.Sections[0].Rows.Take(3).Select(r => string.Join("|", Cells(r))));
            // Without the flag no cell turns green, although some days changed since the compare
            // date.
            Assert.DoesNotContain(lPlain.Sections[0].Rows.Take(3).SelectMany(r => r.Cells), c => c.Style.BackColor == "#00FF00");
            // Room 3 was still booked on the 5th and the suite was free on the 4th as the bookings stood on 11 February.
            Assert.Equal(new[] { "Transparent", "Transparent", "Transparent", "#FF0000", "Transparent", "#00FF00" }, lHighlighted.Sections[0].Rows[0].Cells.Skip(1).Select(c => c.Style.BackColor));
            // Reservation 11 was created on 12 February, after the compare date, so the suite was
            // free on 3 and 4 March as bookings stood then. Only 4 March turns green; 3 March, the
            // full day, keeps its red. Reservation 14 was cancelled on 15 February, which is why
            // Standard Room's 5 March turns green.
            Assert.Equal(new[] { "Transparent", "Transparent", "Transparent", "#FF0000", "#00FF00", "Transparent" }, lHighlighted.Sections[0].Rows[1].Cells.Skip(1).Select(c => c.Style.BackColor));
        }

        [Fact]
        public void AvailabilityByProductTypeListsTheRoomsFreeForTheWholeStay()
        {
            // The stay runs 4 to 5 March with the last flag set. The suite is left out because
            // reservation 11 holds it on 4 March; Rooms 1 to 3 are free on both days.
            Report lReport = new TestDatabase(cRooms).Run("AvailabilityByProductType", "AvailabilityByProductTypeReport", "2026-03-04", "2026-03-05", "2026-02-11", "false", "true");

            // Empty cells are filtered out, leaving the count caption and the comma-joined room
            // names.
            Assert.Equal(new[] { "3 X Standard Room", "Room 1,Room 2,Room 3" }, lReport.Sections[0].Rows.Select(r => r.Cells[0].Text).Where(t => t.Length > 0));
        }
    }
}
