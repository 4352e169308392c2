/*
 * Checks the occupancy and key-statistics reports against a small venue with two standard rooms of
 * 2 beds, one 4-bed suite and a boardroom, plus optional contacts, income and earlier-year stays.
 * Capacity figures trace back to 3 rooms and 8 beds, so March offers 93 room nights and 248 bed
 * nights. Most tests run a report through TestDatabase and read cell texts. The occupancy graph
 * tests call ReportRunner.Program.Run directly and inspect either the returned workbook bytes,
 * through ClosedXML and the Open XML SDK, or the returned totals struct.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class StatisticsTests
    {
        /// <summary>
        /// Reservation 13 is inactive, 14 falls in April on the inactive rate, 15 books the
        /// boardroom, 16 runs over the month end, 17 is complimentary and 18 has status 0.
        /// Reservations 10 and 16 are booked by account 1.
        /// </summary>
        private const string cStays =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType, IsActive, MaxPax) VALUES (1, 'Standard Room', 0, 1, 2), (2, 'Luxury Suite', 0, 1, 4), (3, 'Boardroom', 2, 1, 20);" +
            "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID, IsActive, VenueID, DispSequence) VALUES (101, 'Room 1', 1, 1, 1, 1), (102, 'Room 2', 1, 1, 1, 2), (103, 'Suite 1', 2, 1, 1, 3), (201, 'Boardroom A', 3, 1, 1, 4);" +
            "INSERT INTO SdlRateNames (RateNameID, Name, IsActive) VALUES (1, 'Rack Rate', 1), (2, 'Corporate', 1), (3, 'Old Special', 0);" +
            "INSERT INTO SdlReservationTypes (ReservationTypeID, Code, Description, IsComplimentary, IsActive) VALUES (1, 'STD', 'Standard', 0, 1), (2, 'COMP', 'Complimentary', 1, 1);" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, RateNameID, Other_AccountID, DateArrival, DateDepart, IsActive, NoShow, Adults, Child1, Child2, Child3, ReservationStatusID, ReservationTypeID, IsConference, IsConfRoom) VALUES " +
            "(10, 1, 101, 1, 1, '2026-03-02 00:00:00', '2026-03-05 00:00:00', 1, 0, 2, 0, 0, 0, 1, 1, 0, 0)," +
            "(11, 1, 102, 2, NULL, '2026-03-10 00:00:00', '2026-03-12 00:00:00', 1, 0, 1, 0, 0, 0, 1, 1, 0, 0)," +
            "(12, 1, 101, 2, NULL, '2026-03-15 00:00:00', '2026-03-16 00:00:00', 1, 0, 2, 1, 0, 0, 1, 1, 0, 0)," +
            "(13, 1, 102, 1, NULL, '2026-03-15 00:00:00', '2026-03-18 00:00:00', 0, 0, 2, 0, 0, 0, 5, 1, 0, 0)," +
            "(14, 1, 101, 3, NULL, '2026-04-01 00:00:00', '2026-04-03 00:00:00', 1, 0, 2, 0, 0, 0, 1, 1, 0, 0)," +
            "(15, 1, 201, 1, NULL, '2026-03-20 00:00:00', '2026-03-22 00:00:00', 1, 0, 10, 0, 0, 0, 1, 1, 1, 0)," +
            "(16, 1, 103, 1, 1, '2026-03-30 00:00:00', '2026-04-02 00:00:00', 1, 0, 2, 0, 0, 0, 1, 1, 0, 0)," +
            "(17, 1, 102, 1, NULL, '2026-03-20 00:00:00', '2026-03-22 00:00:00', 1, 0, 2, 0, 0, 0, 1, 2, 0, 0)," +
            "(18, 1, 103, 1, NULL, '2026-03-25 00:00:00', '2026-03-27 00:00:00', 1, 0, 3, 1, 0, 0, 0, 1, 0, 0);";

        /// <summary>
        /// Contacts 1 and 3 get country 1, contact 2 gets country 2 and contact 4 none.
        /// Reservations get one room charge per night. Reservation 16 has one March and one April
        /// charge, and the inactive 13 and the complimentary 17 also carry income.
        /// </summary>
        private const string cIncome =
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname, CountryID) VALUES (1, 'Anna', 'Smith', 1), (2, 'Ben', 'Jones', 2), (3, 'Carla', 'Brown', 1), (4, 'Dan', 'White', NULL);" +
            "INSERT INTO SlCountries (CountryID, Name) VALUES (1, 'South Africa'), (2, 'Germany');" +
            "UPDATE SdReservations SET ContactID = 1 WHERE ReservationID IN (10, 11); UPDATE SdReservations SET ContactID = 2 WHERE ReservationID IN (12, 15, 18);" +
            "UPDATE SdReservations SET ContactID = 3 WHERE ReservationID IN (13, 16); UPDATE SdReservations SET ContactID = 4 WHERE ReservationID IN (14, 17);" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, TransferedFrom_ReservationID, ProductID, VenueID, Amount, DateEffective) VALUES " +
            "(20, 10, 10, 101, 1, 1000, '2026-03-02 00:00:00'), (21, 10, 10, 101, 1, 1000, '2026-03-03 00:00:00'), (22, 12, 12, 101, 1, 600, '2026-03-15 00:00:00')," +
            "(23, 16, 16, 103, 1, 1500, '2026-03-30 00:00:00'), (24, 16, 16, 103, 1, 1500, '2026-04-01 00:00:00'), (25, 17, 17, 102, 1, 700, '2026-03-20 00:00:00')," +
            "(26, 11, 11, 102, 1, 400, '2026-03-10 00:00:00'), (27, 13, 13, 102, 1, 900, '2026-03-15 00:00:00');";

        /// <summary>
        /// From a March start the columns run over twelve months. Country 1's March income is 2000
        /// + 400 from 10 and 11 plus 1500 from 16, which is 3,900 of 4,500, about 87%; inactive
        /// 13's 900 stays out. Its year total adds April's 1500 for 5,400, 90% of 6,000. Contact
        /// 4's only income is on the complimentary 17, so no Unspecified row appears.
        /// </summary>
        [Fact]
        public void KeyStatsYearlyGivesTheAccommodationIncomeOfEachNationalityPerMonth()
        {
            Report lReport = new TestDatabase(cStays + cIncome).Run("KeyStatsYearly", "KeyStatsYearlyReport", "2026-03-10", "false", "false", "false", "false", "false", "false", "false", "true", "[{\"TypeID\":1},{\"TypeID\":2}]");

            Assert.Equal("Nationality from March 2026 to February 2027", lReport.SubHeaders.Single());
            var lRows = lReport.Sections.Single().Rows.Select(Cells).ToList();
            Assert.Equal(new[] { "", "Amount", "% C.", "Amount", "% C." }, lRows[0].Take(5));
            Assert.Equal(new[] { "South Africa", "R 3,900", "87", "R 1,500", "100" }, lRows[1].Take(5));
            Assert.Equal(new[] { "R 5,400", "90" }, lRows[1].Skip(25));
            Assert.Equal(new[] { "Germany", "R 600", "13", "", "" }, lRows[2].Take(5));
            Assert.Equal(new[] { "Total", "R 4,500", "100", "R 1,500", "100" }, lRows[3].Take(5));
            Assert.Equal(new[] { "R 6,000", "100" }, lRows[3].Skip(25));
            Assert.Equal(4, lRows.Count);
        }

        /// <summary>
        /// With the first flag true, 17's 700 counts and shows as Unspecified, since contact 4 has
        /// no country: 700 / 5200 rounds to 13.
        /// </summary>
        [Fact]
        public void KeyStatsYearlyWithComplimentaryTypesCountsTheirIncomeToo()
        {
            Report lReport = new TestDatabase(cStays + cIncome).Run("KeyStatsYearly", "KeyStatsYearlyReport", "2026-03-01", "true", "false", "false", "false", "false", "false", "false", "true", "[{\"TypeID\":1},{\"TypeID\":2}]");

            var lRows = lReport.Sections.Single().Rows.Select(Cells).ToList();
            Assert.Equal(new[] { "Unspecified", "R 700", "13" }, lRows[2].Take(3));
            Assert.Equal(new[] { "Total", "R 5,200", "100" }, lRows[4].Take(3));
        }

        /// <summary>
        /// Earlier-year stays for the comparison columns. Reservation 30 is account 1 two years
        /// back (3 nights, 2 adults), 31 is account 1 one year back (2 nights, 2 adults), and 32 is
        /// a guest booking one year back.
        /// </summary>
        private const string cEarlierYears =
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, Other_AccountID, DateArrival, DateDepart, IsActive, NoShow, Adults, Child1, Child2, Child3, ReservationStatusID, ReservationTypeID, IsConference, IsConfRoom) VALUES " +
            "(30, 1, 101, 1, 1, '2024-03-05 00:00:00', '2024-03-08 00:00:00', 1, 0, 2, 0, 0, 0, 4, 1, 0, 0), (31, 1, 102, 3, 1, '2025-03-10 00:00:00', '2025-03-12 00:00:00', 1, 0, 2, 0, 0, 0, 4, 1, 0, 0)," +
            "(32, 1, 101, 2, NULL, '2025-03-01 00:00:00', '2025-03-03 00:00:00', 1, 0, 1, 0, 0, 0, 4, 1, 0, 0);";

        /// <summary>
        /// Bed-night shares are out of 248, so 11's 2 bed nights give 0.81% and the guest subtotal
        /// of 2 + 3 + 8 = 13 gives 5.24%. Account 1 has 10's 3 nights and 16's 2 March nights, 6 +
        /// 4 bed nights, and 2000 + 1500 income, 77.78% of 4,500. Its earlier columns hold the bed
        /// nights of 30 and 31, 6 and 4. So -33.33% is (4 - 6) / 6 and 150.00% is (10 - 4) / 4.
        /// </summary>
        [Fact]
        public void ReservationAnalysisComparesTheBedNightsOfEachBookerWithTwoEarlierYears()
        {
            Report lReport = new TestDatabase(cStays + cIncome + cEarlierYears).Run("ReservationAnalysis", "ReservationAnalysisReport", "2026-03-01", "2026-03-31", "false", "[{\"TypeID\":1},{\"TypeID\":2}]");

            Assert.Equal(new[] { "Booked By", "BusinessSource", "Nationality" }, lReport.Pages.Select(p => p.Name));
            var lRows = lReport.Pages[0].Sections.Single().Rows.Select(Cells).ToList();
            Assert.Equal(new[] { "Guest", "2", "2", "0.81%", "R 400.00", "8.89%", "", "", "", "", "", "11", "Room 2" }, lRows[1]);
            Assert.Equal(new[] { "Guest", "2", "8", "3.23%", "R 0.00", "0.00%" }, lRows[3].Take(6));
            Assert.Equal(new[] { "Guest", "5", "13", "5.24%", "R 1,000.00", "22.22%", "0", "2", "100.00%", "550.00%", "650.00%" }, lRows[4].Take(11));
            Assert.Equal(new[] { "Acme Tours", "5", "10", "4.03%", "R 3,500.00", "77.78%", "6", "4", "-33.33%", "150.00%", "116.67%" }, lRows[7].Take(11));
            Assert.Equal(new[] { "Grand Total", "10", "23", "9.27%", "R 4,500.00", "100.00%", "6", "6", "0.00%", "283.33%", "283.33%" }, lRows[8].Take(11));
            Assert.Equal(9, lRows.Count);
            // Rows with an empty cell 11 are the totals. The Nationality page has them only for
            // the two countries and the grand total, because contact 4's stays are complimentary
            // or in April.
            Assert.Equal(new[] { "Germany", "South Africa", "Grand Total" }, lReport.Pages[2].Sections.Single().Rows.Select(Cells).Where(r => r[11] == "").Select(r => r[0]));
        }

        /// <summary>
        /// Counting complimentary stays adds 17 as a guest booking of 2 nights, 4 bed nights and
        /// 700. The guest subtotal rises to 7 nights, 17 bed nights and 1,700.
        /// </summary>
        [Fact]
        public void ReservationAnalysisWithComplimentaryTypesCountsTheirStays()
        {
            Report lReport = new TestDatabase(cStays + cIncome + cEarlierYears).Run("ReservationAnalysis", "ReservationAnalysisReport", "2026-03-01", "2026-03-31", "true", "[{\"TypeID\":1},{\"TypeID\":2}]");

            var lRows = lReport.Pages[0].Sections.Single().Rows.Select(Cells).ToList();
            Assert.Equal(new[] { "Guest", "2", "4", "1.61%", "R 700.00" }, lRows[3].Take(5));
            Assert.Equal(new[] { "Guest", "7", "17", "6.85%", "R 1,700.00" }, lRows[5].Take(5));
        }

        /// <summary>
        /// Complimentary false keeps 17 out, and product types 1 and 2 keep the boardroom out.
        /// </summary>
        private const string cGraphFilter = "{\"Product\":false,\"Complimentary\":false,\"Type\":-1,\"BusSource\":-1,\"Nationality\":-1,\"ReservationStatus\":-1," +
            "\"BookedBy\":-1,\"PayResp\":-1,\"ResText1\":-1,\"Room\":-1,\"ProductTypes\":[{\"TypeID\":1},{\"TypeID\":2}]}";

        /// <summary>
        /// GetBytes returns the workbook as bytes. The first day sits on row 48, so the 31 days
        /// fill rows 48 to 78, the range the charts read. The hidden columns C and E hold 2 and 6
        /// on the second day, equal to 3 rooms less 1 and 8 beds less 2. The bed chart reads column
        /// E. Totals give room occupancy 10 / 93 = 10.75 and bed occupancy 23 / 248 = 9.27. The
        /// 6100 equals 2000 + 600 + 1500 + 700 + 400 + 900, every March charge of venue 1.
        /// </summary>
        [Fact]
        public void OccupancyGraphWritesTheDaysAndTwoOccupancyChartsIntoItsWorkbook()
        {
            TestDatabase lDatabase = new TestDatabase(cStays + cIncome + "UPDATE SdVenues SET Child1Text = 'Children 2-12';");
            Directory.SetCurrentDirectory(RepositoryRoot);
            byte[] lBytes = (byte[])ReportRunner.Program.Run(new[] { lDatabase.mFile, "OccupancyGraph", "2026-03-01", "2026-03-31", cGraphFilter, "GetBytes" });

            using (XLWorkbook lWorkbook = new XLWorkbook(new MemoryStream(lBytes)))
            {
                IXLWorksheet lSheet = lWorkbook.Worksheet(1);
                Assert.Equal("Lakeside Lodge", lSheet.Cell(1, 1).GetString());
                Assert.Equal(new[] { "Date", "Room Nights", "", "Bed Nights", "", "Adults Per Night", "Children 2-12" }, Enumerable.Range(1, 7).Select(c => lSheet.Cell(47, c).GetString()));
                Assert.Equal(new[] { "02/03/2026", "1", "2", "2", "6", "2", "0" }, Enumerable.Range(1, 7).Select(c => lSheet.Cell(49, c).GetFormattedString()));
                Assert.Equal(new[] { "Grand Totals", "10", "", "23", "", "20", "3", "0", "0", "10.75", "9.27", "6100" }, Enumerable.Range(1, 12).Select(c => lSheet.Cell(79, c).GetString()));
                Assert.True(lSheet.Column(3).IsHidden);
                Assert.True(lSheet.Column(5).IsHidden);
            }
            using (SpreadsheetDocument lDocument = SpreadsheetDocument.Open(new MemoryStream(lBytes), false))
            {
                var lCharts = lDocument.WorkbookPart.WorksheetParts.Single().DrawingsPart.ChartParts.Select(p => new StreamReader(p.GetStream()).ReadToEnd()).ToList();
                Assert.Equal(2, lCharts.Count);
                Assert.Contains(lCharts, c => c.Contains("Room Occupancy for 01 March 2026 - 31 March 2026") && c.Contains("$B$48:$B$78") && c.Contains("percentStacked"));
                Assert.Contains(lCharts, c => c.Contains("Bed Occupancy for 01 March 2026 - 31 March 2026") && c.Contains("$E$48:$E$78"));
            }
        }

        /// <summary>
        /// With the complimentary filter, 17 adds 2 room nights, 4 bed nights and 4 adult nights to
        /// the 10, 23 and 20 of the default totals, so room occupancy is 12 / 93 = 12.90.
        /// </summary>
        [Fact]
        public void OccupancyGraphTotalsCountComplimentaryStaysWhenAskedTo()
        {
            // Another venue's room and its revenue count in neither the capacity nor the accommodation value.
            TestDatabase lDatabase = new TestDatabase(cStays + cIncome + "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID, IsActive, VenueID) VALUES (901, 'Hill Room', 1, 1, 2);" +
                "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, DateArrival, DateDepart, IsActive, NoShow, Adults, ReservationStatusID, ReservationTypeID) VALUES (90, 2, 901, '2026-03-09 00:00:00', '2026-03-11 00:00:00', 1, 0, 2, 1, 1);" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, ProductID, VenueID, Amount, DateEffective) VALUES (90, 90, 901, 2, 800, '2026-03-10 00:00:00');");
            Directory.SetCurrentDirectory(RepositoryRoot);
            string lWithComplimentary = cGraphFilter.Replace("\"Complimentary\":false", "\"Complimentary\":true");
            var lTotals = (TorteBex.Key_Statistics.OccupancyGraph.OccGraphStruct)ReportRunner.Program.Run(new[] { lDatabase.mFile, "OccupancyGraph", "2026-03-01", "2026-03-31", cGraphFilter, "CalcOccupancyGraph", "2026-03-01", "2026-03-31", lWithComplimentary });

            Assert.Equal(new[] { 3, 8, 12, 27, 24, 3 }, new[] { lTotals.TotalRooms, lTotals.TotalBeds, lTotals.RoomNights, lTotals.BedNights, lTotals.AdultNight, lTotals.ChildrenNight });
            Assert.Equal(6100m, lTotals.AccValue);
            Assert.Equal(12.90m, decimal.Round(lTotals.RoomOcc, 2));
        }

        /// <summary>
        /// Shares are room nights per rate over the month's room nights, with complimentary stays
        /// counted and the boardroom not. In March the Rack Rate has 10, 16, 17 and 18, 3 + 2 + 2 +
        /// 2 = 9 of 12, and Corporate has 11 and 12 with 3. In April 16's one night is Rack Rate,
        /// and 14's two nights on the inactive rate fall under Inactive, giving 33.3% and 66.7%.
        /// </summary>
        [Fact]
        public void OccupancyRateGivesEachRateItsShareOfTheRoomNightsPerMonth()
        {
            Report lReport = new TestDatabase(cStays).Run("OccupancyRate", "OccupancyRateReport", "2026-03-01", "0");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "", "Mar 2026", "Apr 2026", "May 2026" }, lSection.Columns.Take(4).Select(c => c.Text));
            Assert.Equal(new[] { "Corporate", "25.0%", "0.0%" }, Cells(lSection.Rows[0]).Take(3));
            Assert.Equal(new[] { "Rack Rate", "75.0%", "33.3%" }, Cells(lSection.Rows[1]).Take(3));
            Assert.Equal(new[] { "Inactive", "0.0%", "66.7%" }, Cells(lSection.Rows[2]).Take(3));
            Assert.Equal("9.0%", Cells(lSection.Rows[1]).Last());
        }

        /// <summary>
        /// Account 1 keeps only reservations 10 and 16, both on Rack Rate, so March and April read
        /// 100% and May, with no stay, reads 0.0%.
        /// </summary>
        [Fact]
        public void OccupancyRateForOneAccountCountsOnlyItsReservations()
        {
            Report lReport = new TestDatabase(cStays).Run("OccupancyRate", "OccupancyRateReport", "2026-03-01", "1");

            Assert.Equal("Occupancy by Rate for Acme Tours", lReport.Header);
            Assert.Equal(new[] { "Rack Rate", "100.0%", "100.0%", "0.0%" }, Cells(lReport.Sections.Single().Rows[1]).Take(4));
        }

        /// <summary>
        /// Day 2 has reservation 10 (1 room, 2 beds). Day 20 has only complimentary 17 and the
        /// boardroom's 15, so it shows zero. Day 25 has 18 with 3 adults and a child. The totals
        /// are 10 and 23 for March, then 3 and 6 for April from 14 and 16. Occupancy is 10 / 91 =
        /// 11.0 and 23 / 244 = 9.4.
        /// </summary>
        [Fact]
        public void OccupancyYearlyCountsRoomAndBedNightsPerDayLessComplimentaryStays()
        {
            Report lReport = new TestDatabase(cStays).Run("OccupancyYearly", "OccupancyYearlyReport", "2026-03-01", "-1", "false", "false", "[{\"TypeID\":1},{\"TypeID\":2}]");

            var lRows = lReport.Sections.Single().Rows.Select(Cells).ToList();
            Assert.Equal(new[] { "2", "1", "2" }, lRows.Single(r => r[0] == "2").Take(3));
            Assert.Equal(new[] { "20", "0", "0" }, lRows.Single(r => r[0] == "20").Take(3));
            Assert.Equal(new[] { "25", "1", "4" }, lRows.Single(r => r[0] == "25").Take(3));
            Assert.Equal(new[] { "Totals", "10", "23", "3", "6" }, lRows.Single(r => r[0] == "Totals").Take(5));
            Assert.Equal(new[] { "Total RN/BN", "91", "244" }, lRows.Single(r => r[0] == "Total RN/BN").Take(3));
            Assert.Equal(new[] { "Occupancy %", "11.0", "9.4" }, lRows.Single(r => r[0] == "Occupancy %").Take(3));
        }

        /// <summary>
        /// Reservation 18 is the only March stay with ReservationStatusID 0. Leaving it out clears
        /// day 25 and takes 2 room nights and 8 bed nights off the totals.
        /// </summary>
        [Fact]
        public void OccupancyYearlyWithoutProvisionalBookingsLeavesThemOut()
        {
            Report lReport = new TestDatabase(cStays).Run("OccupancyYearly", "OccupancyYearlyReport", "2026-03-01", "-1", "false", "true", "[{\"TypeID\":1},{\"TypeID\":2}]");

            var lRows = lReport.Sections.Single().Rows.Select(Cells).ToList();
            Assert.Equal(new[] { "25", "0", "0" }, lRows.Single(r => r[0] == "25").Take(3));
            Assert.Equal(new[] { "Totals", "8", "15" }, lRows.Single(r => r[0] == "Totals").Take(3));
        }
    }
}
