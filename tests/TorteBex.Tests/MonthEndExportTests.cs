/*
 * Checks the month-end export for month end 2, April, on one set of sales, an expense, two
 * payments and two supplier orders. March rows are present and stay out, except a March sale
 * reversed in month end 2. Each GL group gives a summary row followed by one indented row per
 * transaction, and supplier rows come last.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class MonthEndExportTests
    {
        [Fact]
        public void ExportSelectedOpensEachGlGroupOfTheMonthEndOnItsTransactions()
        {
            // Transaction 9 belongs to month end 1 but has Reversed_MonthEndID 2, so it returns as
            // a negative Breakfast line. Transaction 8 and order PO-0 are March-only and absent.
            TestDatabase lDatabase = new TestDatabase(
                "UPDATE SdVenues SET PastelDepositCode = 'DEP01';" +
                "INSERT INTO GarletorMonthEnds (MonthEndID, MonthEndDate) VALUES (1, '2026-03-31 23:59:59'), (2, '2026-04-30 23:59:59');" +
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (4, 'Fresh Foods', 3, 1);" +
                "INSERT INTO GarletorProducts (ProductID, Name, GLCode, StockItem) VALUES (100, 'Accommodation', '1000', 0), (101, 'Breakfast', '1100', 1), (102, 'Cleaning', '6100', 0);" +
                "INSERT INTO GarletorPaymentTypes (PaymentTypeID, Name, Description, GLCode) VALUES (1, 'Cash', 'Cash', '8400'), (2, 'EFT', 'Bank transfer', '8410');" +
                "INSERT INTO GarletorExpenseTypes (ExpenseTypeID, Name, IsActive, ShowRefund, GLCode) VALUES (6, 'Commission', 1, 0, '7100');" +
                "INSERT INTO SdInvoices (InvoiceID, ReservationID, IssueDate, IsCancelled) VALUES (501, 10, '2026-04-20 10:00:00', 0);" +
                "INSERT INTO SdTransactions (TransactionID, ReservationID, ProductID, PaymentTypeID, ExpenseTypeID, Amount, Tax1, Tax1Perc, DateCreated, DateEffective, BankDate, MonthEndID, Reversed_MonthEndID, Cancel_TransactionID) VALUES " +
                "(1, 10, 100, NULL, NULL, 1150, 150, 15, '2026-04-18 10:00:00', '2026-04-18 00:00:00', NULL, 2, NULL, NULL)," +
                "(2, 11, 100, NULL, NULL, 575, 75, 15, '2026-04-24 10:00:00', '2026-04-24 00:00:00', NULL, 2, NULL, NULL)," +
                "(3, 10, 101, NULL, NULL, 115, 15, 15, '2026-04-19 08:00:00', '2026-04-19 00:00:00', NULL, 2, NULL, NULL)," +
                "(5, 10, NULL, NULL, 6, 100, 0, 0, '2026-04-27 09:00:00', '2026-04-27 00:00:00', NULL, 2, NULL, NULL)," +
                "(6, 10, NULL, 2, NULL, -1265, 0, 0, '2026-04-21 09:00:00', '2026-04-21 00:00:00', '2026-04-22 00:00:00', 2, NULL, NULL)," +
                "(7, 11, NULL, 1, NULL, -300, 0, 0, '2026-04-10 09:00:00', '2026-05-15 00:00:00', '2026-04-10 00:00:00', 2, NULL, NULL)," +
                "(8, 10, 100, NULL, NULL, 1000, 130, 15, '2026-03-14 10:00:00', '2026-03-14 00:00:00', NULL, 1, NULL, NULL)," +
                "(9, 10, 101, NULL, NULL, 115, 15, 15, '2026-03-20 08:00:00', '2026-03-20 00:00:00', NULL, 1, 2, 99);" +
                "INSERT INTO SxInvoiceTransaction (InvoiceID, TransactionID, Amount, IsCancelled) VALUES (501, 6, -1265, 0);" +
                "INSERT INTO GarletorGoodsReceivedHeader (OrderNumber, DateTimeReceived, SupplierID, DeliveryCost, DiscountAmount, InvoiceAmount) VALUES ('PO-1', '2026-04-12 10:00:00', 4, 30, 0, 110.5), ('PO-0', '2026-03-12 10:00:00', 4, 0, 0, 11.5);" +
                "INSERT INTO GarletorGoodsReceivedDetail (OrderNumber, ProductID, UnitPrice, NumUnitsReceived, NumUnitsReturned, TaxPerc) VALUES ('PO-1', 101, 10, 5, 0, 15), ('PO-1', 102, 20, 1, 0, 15), ('PO-0', 101, 10, 1, 0, 15);");

            // Accommodation excluding tax is 1,150 - 150 = 1,000 plus 575 - 75 = 500, giving 1,500
            // with 225 tax. Breakfast nets to zero as the reversal offsets the April line. Expense
            // rows fill only the including-tax and total cells, and payment rows fill only the
            // total. PO-1 puts stock item Breakfast (5 × 10 plus 7.5 tax) under C.O.S., non-stock
            // Cleaning (20 plus 3 tax) under General Expenses, and the untaxed 30 under Delivery
            // Fee. The cash payment, on no invoice, appears under DEP01, the code the UPDATE sets.
            Report lReport = lDatabase.Run("ExportSelected", "doExportMonthEnd", "2");

            // Debtor, GL code, GL description, folio | excl., tax, incl., tax %, total credit (the dates left out)
            Assert.Equal(new[]
            {
                "Lakeside Lodge|1000|Accommodation||1500|225|1725|15|1725",
                "  Lakeside Lodge|1000|Accommodation|10|1000|150|1150|15|",
                "  Lakeside Lodge|1000|Accommodation|11|500|75|575|15|",
                "Lakeside Lodge|1100|Breakfast||0|0|0|15|0",
                "  Lakeside Lodge|1100|Breakfast|10|100|15|115|15|",
                "  Lakeside Lodge|1100|Breakfast|10|-100|-15|-115|15|",
                "Lakeside Lodge|7100|Commission||||100||100",
                "  Lakeside Lodge|7100|Commission|10|||100||",
                "Lakeside Lodge|8410|Bank transfer||||||-1265",
                "  Lakeside Lodge|8410|Bank transfer|10|||||-1265",
                "DEP01|8400|Cash||||||-300",
                "  DEP01|8400|Cash|11|||||-300",
                "General Expenses|Suppliers||||3|||23",
                "||Fresh Foods|||3|23||",
                "C.O.S. (Incl Tax)|Suppliers||||7.5|||57.5",
                "||Fresh Foods|||7.5|57.5||",
                "Delivery Fee|Suppliers||||0|||30",
                "||Fresh Foods|||0|30||"
            }, lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r).Take(4).Concat(Cells(r).Skip(7)))));
        }
    }
}
