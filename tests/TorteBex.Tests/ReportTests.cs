/*
 * Tests reports outside the month end: agent rates, credit notes, POS sales posted to accounts or
 * reservations, and group pax counts. Each test seeds a database with SQL, runs the report by
 * class and method name with string arguments, and compares cell texts by position.
 * cAccountsAndRates and cPosPostings are shared seeds; the other tests inline their own SQL.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ReportTests
    {
        private const string cAccountsAndRates =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1), (2, 'Closed Travel', 2, 0), (3, 'Walk-in Desk', 1, 1);" +
            "INSERT INTO SdlRateNames (RateNameID, Name, IsActive) VALUES (1, 'Bed and Breakfast', 1), (2, 'Dinner B&B', 1);" +
            "INSERT INTO SxAccountRates (AccountID, RateNameID, Commission) VALUES (1, 1, 10), (1, 2, 12.5), (2, 1, 5), (3, 2, 7);";

        /// <summary>
        /// Transactions 5 and 6 are there to be excluded: 5 has a Cancel_TransactionID and 6 falls
        /// in April.
        /// </summary>
        private const string cPosPostings =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith'), (6, 'Tom', 'Reed');" +
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO GarletorProducts (ProductID, Name, Description) VALUES (100, 'Room 12', 'Sea view');" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID) VALUES (10, 1, 100), (11, 1, 100);" +
            "INSERT INTO SdPosTabs (PosTabID, Name, Closed_Date, ExternalReservationID, ExternalAccountID) VALUES (40, 'Table 4', '2026-03-06 22:00:00', NULL, 1), (41, 'Table 9', '2026-03-07 21:00:00', 11, NULL);" +
            "INSERT INTO SdTransactions (TransactionID, DateCreated, AccountID, ReservationID, ContactID, POSReceipt, PosTabID, POSTerminalIDs, Comments, Quantity, Amount, UserID, Originator_UserID, Cancel_TransactionID) VALUES " +
            "(1, '2026-03-05 12:00:00', 1, NULL, NULL, 'R1001', NULL, 3, 'Club sandwich', 2, 150, 7, NULL, NULL)," +
            "(2, '2026-03-06 20:30:00', NULL, NULL, NULL, NULL, 40, 3, 'Wine', 1, 90, 7, 8, NULL)," +
            "(3, '2026-03-05 13:00:00', NULL, 10, 5, 'R1002', NULL, 4, 'Burger', 1, 120, 7, NULL, NULL)," +
            "(4, '2026-03-07 19:00:00', NULL, NULL, 6, NULL, 41, 4, 'Steak', 1, 210, 8, NULL, NULL)," +
            "(5, '2026-03-05 14:00:00', 1, NULL, NULL, 'R1003', NULL, 3, 'Cancelled soup', 1, 40, 7, NULL, 6)," +
            "(6, '2026-04-02 10:00:00', 1, NULL, NULL, 'R1004', NULL, 3, 'Next month', 1, 60, 7, NULL, NULL);";

        [Fact]
        public void AgentRatesListsTheRatesOfActiveCompanyAndAgentAccounts()
        {
            // Only Acme Tours appears, because Closed Travel has IsActive 0 and Walk-in Desk has
            // AccountTypeID 1.
            Report lReport = new TestDatabase(cAccountsAndRates).Run("AgentRates", "GetAgentRatesReport");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "Account", "Ratename", "Commission" }, lSection.Columns.Select(c => c.Text));
            Assert.Equal(new[] { "Acme Tours", "Bed and Breakfast", "10" }, Cells(lSection.Rows[0]));
            // The commission is shown as stored, so 12.5 keeps no trailing zero.
            Assert.Equal(new[] { "Acme Tours", "Dinner B&B", "12.5" }, Cells(lSection.Rows[1]));
            Assert.Equal(2, lSection.Rows.Count);
        }

        [Fact]
        public void CreditNoteDetailsListsLiveCreditNotesOfThePeriodWithTheSignFlipped()
        {
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname) VALUES (5, 'Jane', 'Smith');" +
                "INSERT INTO SdTransactions (TransactionID, CreditNote_InvoiceID, ReservationID, AccountID, ContactID, ExpenseTypeID, DateCreated, Amount, Cancel_TransactionID) VALUES " +
                "(1, 501, 10, 1, NULL, 26, '2026-03-02 09:15:00', -100, NULL)," +
                "(2, 501, 10, 1, NULL, 26, '2026-03-02 09:15:00', -50.5, NULL)," +
                "(3, 502, NULL, NULL, 5, 26, '2026-03-03 14:00:00', -80, NULL)," +
                "(4, 503, 12, 1, NULL, 26, '2026-03-04 10:00:00', -70, 9)," +
                "(5, 504, 12, 1, NULL, 2, '2026-03-04 10:00:00', -60, NULL)," +
                "(6, 505, 12, 1, NULL, 26, '2026-04-01 10:00:00', -30, NULL);");

            // Transaction 4 has a Cancel_TransactionID, 5 uses ExpenseTypeID 2 rather than 26, and
            // 6 is in April. None of them appear.
            Report lReport = lDatabase.Run("CreditNoteDetails", "GetCreditNotesDetailsReport", "2026-03-01", "2026-03-31");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal("List of Credit Notes", lReport.Header);
            // Transactions 1 and 2 share credit note 501: -100 and -50.5 give 150.50 once the sign
            // is flipped.
            Assert.Equal(new[] { "501", "10", "02/03/2026 09:15:00", "Acme Tours", "R 150.50" }, Cells(lSection.Rows[0]));
            // With no account, the contact's full name is shown.
            Assert.Equal(new[] { "502", "", "03/03/2026 14:00:00", "Jane Smith", "R 80.00" }, Cells(lSection.Rows[1]));
            // 230.50 = 150.50 + 80.
            Assert.Equal(new[] { "", "", "", "Totals", "R 230.50" }, Cells(lSection.Rows[3]));
            Assert.Equal(4, lSection.Rows.Count);
        }

        [Fact]
        public void PostedToAccountsListsPosSalesOnAccountsAndTabsOfAccounts()
        {
            // The final "0" asks for all users.
            Report lReport = new TestDatabase(cPosPostings).Run("PostedToAccounts", "GetPostedToAccountsReport", "2026-03-01", "2026-03-31", "0");

            Report.Section lSection = lReport.Sections.Single();
            Assert.Equal(new[] { "05/03/2026 12:00:00", "05/03/2026 12:00:00", "3", "Acme Tours", "Club sandwich", "2", "R 150.00", "Sam Cook", "R1001" }, Cells(lSection.Rows[0]));
            // For a tab sale, the second date is the tab's Closed_Date and the last cell is the
            // tab name. The account cell is blank even though tab 40 points at account 1.
            Assert.Equal(new[] { "06/03/2026 20:30:00", "06/03/2026 22:00:00", "3", "", "Wine", "1", "R 90.00", "Lee Ward", "Table 4" }, Cells(lSection.Rows[1]));
            Assert.Equal(new[] { "Total :", "R 240.00" }, Cells(lSection.Rows[2]).Skip(5).Take(2));
            Assert.Equal(3, lSection.Rows.Count);
        }

        [Fact]
        public void PostedToAccountsForOneUserTakesTheOriginatorBeforeTheUser()
        {
            TestDatabase lDatabase = new TestDatabase(cPosPostings);

            Report lSam = lDatabase.Run("PostedToAccounts", "GetPostedToAccountsReport", "2026-03-01", "2026-03-31", "7");
            Report lLee = lDatabase.Run("PostedToAccounts", "GetPostedToAccountsReport", "2026-03-01", "2026-03-31", "8");

            // Transaction 2 has UserID 7 but Originator_UserID 8, so it is counted for Lee (8),
            // not Sam (7).
            Assert.Equal(new[] { "Club sandwich", "R 150.00" }, new[] { lSam.Sections[0].Rows[0].Cells[4].Text, lSam.Sections[0].Rows.Last().Cells[6].Text });
            Assert.Equal(new[] { "Wine", "R 90.00" }, new[] { lLee.Sections[0].Rows[0].Cells[4].Text, lLee.Sections[0].Rows.Last().Cells[6].Text });
            Assert.Equal(2, lSam.Sections[0].Rows.Count);
            // Each report holds one sale plus its total row.
            Assert.Equal(2, lLee.Sections[0].Rows.Count);
        }

        [Fact]
        public void PostedToReservationsListsPosSalesOnReservationsAndTheirTabs()
        {
            Report lReport = new TestDatabase(cPosPostings).Run("PostedToReservations", "GetPostedToReservationReport", "2026-03-01", "2026-03-31", "0");

            Report.Section lSection = lReport.Sections.Single();
            // The room column joins the reservation product's Name and Description with " - ".
            Assert.Equal(new[] { "05/03/2026 13:00:00", "05/03/2026 13:00:00", "4", "10", "Room 12 - Sea view", "Jane Smith", "Burger", "1", "R 120.00", "Sam Cook", "R1002" }, Cells(lSection.Rows[0]));
            // Tab 41 links through ExternalReservationID 11. Its sale shows the tab's close time
            // and name, with the room cell blank.
            Assert.Equal(new[] { "07/03/2026 19:00:00", "07/03/2026 21:00:00", "4", "11", "", "Tom Reed", "Steak", "1", "R 210.00", "Lee Ward", "Table 9" }, Cells(lSection.Rows[1]));
            Assert.Equal(new[] { "Total :", "R 330.00" }, Cells(lSection.Rows[2]).Skip(7).Take(2));
            Assert.Equal(3, lSection.Rows.Count);
        }

        [Fact]
        public void GroupPaxListCountsPaxAndRoomNightsPerGroupAndDay()
        {
            TestDatabase lDatabase = new TestDatabase(
                "INSERT INTO SdReservations (ReservationID, VenueID, Group_ReservationID, GroupName, Adults, Child1, Child2, Child3, DateArrival, DateDepart, IsActive, IsConference, IsConfRoom, NoShow) VALUES " +
                "(1, 1, 50, 'Smith Wedding', 2, 1, 0, 0, '2026-03-01 00:00:00', '2026-03-03 00:00:00', 1, 0, 0, 0)," +
                "(2, 1, 50, 'Smith Wedding', 2, 0, 0, 0, '2026-03-01 00:00:00', '2026-03-02 00:00:00', 1, 0, 0, 0)," +
                "(3, 1, 60, 'Choir Tour', 1, 0, 0, 0, '2026-03-02 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 0)," +
                "(4, 1, 60, 'Choir Tour', 2, 0, 0, 0, '2026-03-02 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 1)," +
                "(5, 1, NULL, NULL, 2, 0, 0, 0, '2026-03-01 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 0)," +
                "(6, 2, 70, 'Other Venue', 2, 0, 0, 0, '2026-03-01 00:00:00', '2026-03-04 00:00:00', 1, 0, 0, 0);");

            // The class is named with its namespace here, unlike the other reports. The range
            // covers nights from 1 to 2 March.
            Report lReport = lDatabase.Run("TorteBex.FrontDesk.GroupPaxList", "GroupPaxListReport", "2026-03-01", "2026-03-02");

            Assert.Equal(new[] { "Date", "Group Name", "Pax", "RN" }, lReport.Sections[0].Columns.Select(c => c.Text));
            // Day one: reservations 1 (2+1) and 2 (2) give 5 pax over 2 rooms. Day two: 1 gives 3;
            // reservation 2 departs that day, and no-show 4 is dropped, leaving 3 (1 pax).
            // Ungrouped 5 and venue 2's 6 are never counted. The blank-named rows are daily
            // subtotals, and "|||" separates days. Totals 9|4 = 5+4 and 2+2.
            Assert.Equal(new[]
            {
                "01/03/2026|Smith Wedding|5|2", "01/03/2026||5|2", "|||",
                "02/03/2026|Smith Wedding|3|1", "02/03/2026|Choir Tour|1|1", "02/03/2026||4|2", "|||",
                "|Totals :|9|4"
            }, lReport.Sections[0].Rows.Select(r => string.Join("|", Cells(r))));
        }
    }
}
