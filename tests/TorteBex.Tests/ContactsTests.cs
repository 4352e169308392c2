/*
 * Checks two contact reports run on seeded data. The first is the CRM report, which groups stays
 * by email address and sums their nights, reservations and payments. The second is the birthday
 * and anniversary report, which lists contacts whose day and month fall in a date range. Each test
 * builds a fresh TestDatabase from cContacts plus any extra SQL statements, calls Run with a
 * report name, a method name and string arguments, and compares the returned cells as text.
 */
using System;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ContactsTests
    {
        /// <summary>
        /// Holds four contacts with different email, birthday and anniversary data, plus their
        /// reservations and payments. Reservation 13 is inactive and transaction 4 carries a
        /// Cancel_TransactionID. Transaction 5 reaches reservation 12 only through invoice 900 and
        /// its SxInvoiceTransaction row.
        /// </summary>
        private const string cContacts =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
            "INSERT INTO SdContacts (ContactID, Firstname, Lastname, EmailAddress, Birthdate, AnniversaryDate) VALUES " +
            "(1, 'Anna', 'Smith', 'anna@example.com', '1980-03-05 00:00:00', '2010-03-20 00:00:00'), (2, 'Ben', 'Jones', 'ben@example.com', '1975-03-28 00:00:00', NULL)," +
            "(3, 'Carla', 'Brown', 'carla@example.com', '1990-07-14 00:00:00', '2015-03-10 00:00:00'), (4, 'Dan', 'White', NULL, NULL, '2001-09-01 00:00:00');" +
            "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, Other_AccountID, DateArrival, DateDepart, IsActive, NoShow) VALUES " +
            "(10, 1, 101, 1, 1, '2026-03-02 14:00:00', '2026-03-05 10:00:00', 1, 0), (11, 1, 102, 1, NULL, '2026-03-10 14:00:00', '2026-03-12 10:00:00', 1, 0)," +
            "(12, 1, 101, 2, NULL, '2026-03-15 14:00:00', '2026-03-16 10:00:00', 1, 0), (13, 1, 102, 3, NULL, '2026-03-15 14:00:00', '2026-03-18 10:00:00', 0, 0)," +
            "(14, 1, 101, 4, NULL, '2026-04-01 14:00:00', '2026-04-03 10:00:00', 1, 0);" +
            "INSERT INTO SdTransactions (TransactionID, ReservationID, AccountID, VenueID, PaymentTypeID, Amount, Cancel_TransactionID) VALUES " +
            "(1, 10, NULL, 1, 1, -1500, NULL), (2, 11, NULL, 1, 1, -800, NULL), (3, 12, NULL, 1, 1, -450, NULL), (4, 12, NULL, 1, 1, -999, 6), (5, NULL, 1, 1, 1, -200, NULL);" +
            "INSERT INTO SdInvoices (InvoiceID, ReservationID, AccountID, IsCancelled) VALUES (900, 12, 1, 0);" +
            "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled, IsPayment, IsAllocated) VALUES (900, 5, -200, 0, 1, 1);";

        [Fact]
        public void CRMMergesTheDeparturesOfOneEmailAddress()
        {
            Report lReport = new TestDatabase(cContacts).Run("CRM", "CRMReport", "2026-03-01", "2026-03-31");

            Report.Section lSection = lReport.Sections.Single();
            // Anna's 5 and 2 are 3 nights (reservation 10) plus 2 nights (reservation 11) over two
            // reservations, and R -2,300.00 is -1500 + -800. Acme Tours comes from reservation
            // 10's Other_AccountID.
            Assert.Equal(new[] { "Anna", "Smith", "anna@example.com", "Acme Tours", "5", "2", "R -2,300.00" }, Cells(lSection.Rows[0]));
            // Ben's R -650.00 is -450 from transaction 3 plus the -200 of transaction 5 allocated
            // through invoice 900. The -999 of transaction 4, which has a Cancel_TransactionID, is
            // not counted, and his account cell is empty.
            Assert.Equal(new[] { "Ben", "Jones", "ben@example.com", "", "1", "1", "R -650.00" }, Cells(lSection.Rows[1]));
            // Carla is absent because her only reservation is inactive, and Dan because his stay
            // is in April and he has no email address.
            Assert.Equal(2, lSection.Rows.Count);

            // Two reservations for one contact on the same night count separately: each is one
            // night, giving 2 and 2, and the two -300 payments add to -600.
            Report lTwoRooms = new TestDatabase(cContacts,
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname, EmailAddress) VALUES (6, 'Zoe', 'Adams', 'zoe@example.com')",
                "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, DateArrival, DateDepart, IsActive, NoShow) VALUES (17, 1, 101, 6, '2026-03-20 14:00:00', '2026-03-21 10:00:00', 1, 0), (18, 1, 102, 6, '2026-03-20 14:00:00', '2026-03-21 10:00:00', 1, 0)",
                "INSERT INTO SdTransactions (TransactionID, ReservationID, VenueID, PaymentTypeID, Amount) VALUES (7, 17, 1, 1, -300), (8, 18, 1, 1, -300)")
                .Run("CRM", "CRMReport", "2026-03-01", "2026-03-31");
            Assert.Equal(new[] { "Zoe", "Adams", "zoe@example.com", "", "2", "2", "R -600.00" }, Cells(lTwoRooms.Sections.Single().Rows.Last()));
        }

        [Fact]
        public void CRMMergesOneEmailAddressWrittenInTwoCases()
        {
            // Ben's address is rewritten in another case, and a second Anna record is added with a
            // differently cased address and one more night.
            Report lReport = new TestDatabase(cContacts, "UPDATE SdContacts SET EmailAddress = 'Ben@example.com' WHERE ContactID = 2",
                "INSERT INTO SdContacts (ContactID, Firstname, Lastname, EmailAddress) VALUES (5, 'Anna', 'Smith', 'Anna@Example.com')",
                "INSERT INTO SdReservations (ReservationID, VenueID, ProductID, ContactID, DateArrival, DateDepart, IsActive, NoShow) VALUES (15, 1, 101, 5, '2026-03-20 14:00:00', '2026-03-21 10:00:00', 1, 0)")
                .Run("CRM", "CRMReport", "2026-03-01", "2026-03-31");

            // Anna's records merge into one row despite the case difference: 3 + 2 + 1 nights
            // gives 6 over 3 reservations. Ben's recased address still yields his own 1|1 row.
            Assert.Equal(new[] { "6|3", "1|1" }, lReport.Sections.Single().Rows.Select(r => r.Cells[4].Text + "|" + r.Cells[5].Text));
        }

        [Fact]
        public void BirthdaysAndAnniversariesFallOnTheDaysOfTheYearInTheRange()
        {
            // Both birthdays and anniversaries are requested for March 2026, and the trailing "1"
            // is passed through as given.
            Report lReport = new TestDatabase(cContacts).Run("BirthdayAnniversary", "BirthdayAnniversaryReport", "2026-03-01", "2026-03-31", "true", "true", "1");

            // Each section contributes its column headers as one row, followed by its data rows.
            // Rows whose cells are all empty are dropped, so the indexes below count only headers
            // and people.
            var lRows = lReport.Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text).ToArray() }.Concat(s.Rows.Select(Cells))).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal(new[] { "First Name", "Birth date", "Age", "Email Address" }, lRows[0]);
            // Anna's 5 March and Ben's 28 March fall in the range, while Carla's July birthday and
            // Dan's missing one do not. Ages are expected as the current year minus the birth
            // year, so they follow the clock rather than the 2026 range. The second cell is left
            // out of the comparison.
            Assert.Equal(new[] { "Anna Smith", (DateTime.Now.Year - 1980).ToString(), "anna@example.com" }, lRows[1].Where((c, i) => i != 1));
            Assert.Equal(new[] { "Ben Jones", (DateTime.Now.Year - 1975).ToString(), "ben@example.com" }, lRows[2].Where((c, i) => i != 1));
            Assert.Equal(new[] { "First Name", "Anniversary Date", "Years", "Email Address" }, lRows[3]);
            // Anniversaries on 20 and 10 March qualify and Dan's in September does not; Anna's row
            // comes before Carla's.
            Assert.Equal(new[] { "Anna Smith", "20/03/2010", (DateTime.Now.Year - 2010).ToString(), "anna@example.com" }, lRows[4]);
            Assert.Equal(new[] { "Carla Brown", "10/03/2015", (DateTime.Now.Year - 2015).ToString(), "carla@example.com" }, lRows[5]);
            Assert.Equal(6, lRows.Count);

            // A range running from December into January must still match Eva's 3 January
            // birthday.
            Report lNewYear = new TestDatabase(cContacts, "INSERT INTO SdContacts (ContactID, Firstname, Lastname, EmailAddress, Birthdate) VALUES (6, 'Eva', 'Green', 'eva@example.com', '1985-01-03 00:00:00')")
                .Run("BirthdayAnniversary", "BirthdayAnniversaryReport", "2026-12-20", "2027-01-10", "true", "false", "1");
            // Only Eva's name is expected, since every other birthday is in March or July.
            Assert.Equal(new[] { "Eva Green" }, lNewYear.Sections.SelectMany(s => s.Rows).Select(r => r.Cells[0].Text).Where(t => t != ""));
        }

        [Fact]
        public void AnniversariesOnlyLeaveTheBirthdaysOut()
        {
            // Only anniversaries are requested, for 1 to 15 March. Anna's 20 March falls outside,
            // which leaves Carla's 10 March.
            Report lReport = new TestDatabase(cContacts).Run("BirthdayAnniversary", "BirthdayAnniversaryReport", "2026-03-01", "2026-03-15", "false", "true", "2");

            var lRows = lReport.Sections.SelectMany(s => new[] { s.Columns.Select(c => c.Text).ToArray() }.Concat(s.Rows.Select(Cells))).Where(r => r.Any(c => c != "")).ToList();
            Assert.Equal("Anniversary Date", lRows[0][1]);
            Assert.Equal("Carla Brown", lRows[1][0]);
            // Only the anniversary header row and Carla's row remain, so no birthday section adds
            // a non-empty row.
            Assert.Equal(2, lRows.Count);
        }
    }
}
