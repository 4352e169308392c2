/*
 * Checks the point-of-sale sales, profit, promotion and revenue-centre reports against the cSales
 * seed. Each test runs a report through TestDatabase and compares the rows joined with pipes.
 * Expected money values are mostly net of tax, traced from the seeded transactions. Rows made only
 * of separators are filtered out before comparing.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class SalesAndRevenueTests
    {
        /// <summary>
        /// Terminals 3 and 4 map to revenue centres 1 and 2, while terminal 9 has RevGroup 0.
        /// Transaction 3 reaches terminal 9 through TerminalID because its POSTerminalIDs is null,
        /// and it was created in February but is effective in March. Product 202 is the 250 ml
        /// small unit of the 750 ml product 201, whose two receipts cost 90 and 110. Transaction 5
        /// carries a Cancel_TransactionID, 9 falls in April and 10 in February. Transaction 8 has
        /// no product and a zero amount, only a promotional value.
        /// </summary>
        private const string cSales =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name, GLCode) VALUES (5, 'Food', '4100'), (6, 'Beverages', '4200');" +
            "INSERT INTO GarletorSubCategories (SubCategoryID, Name) VALUES (1, 'Mains'), (2, 'Wines');" +
            "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID, SubCategoryID, IsBulkProduct, IsSmallProduct, IsRecipe, StockItem, IsTaxable, MasterProductID, MeasurementTypeID, SalesQuantity, SmallUnitsProductID) VALUES " +
            "(200, 'Burger', 5, 1, 0, 0, 1, 0, 1, NULL, 0, 1, 0), (201, 'Red Wine', 6, 2, 0, 0, 0, 1, 1, NULL, 1, 750, 202)," +
            "(202, 'Red Wine Glass', 6, 2, 0, 1, 0, 0, 1, 201, 1, 250, 0), (203, 'Draught Beer', 6, 2, 1, 0, 0, 1, 1, NULL, 1, 1, 0)," +
            "(204, 'Room Service Fee', 5, 1, 0, 0, 0, 0, 1, NULL, 0, 1, 0);" +
            "INSERT INTO GarletorGoodsReceivedDetail (OrderNumber, ProductID, UnitPrice, NumUnitsReceived, NumUnitsReturned, TaxPerc) VALUES ('GRV001', 201, 90, 6, 0, 15), ('GRV002', 201, 110, 6, 0, 15);" +
            "INSERT INTO GarletorPOSRevenueCentres (POSRevenueID, Name) VALUES (1, 'Restaurant'), (2, 'Pool Bar');" +
            "INSERT INTO SdPOSTerminals (TerminalNo, RevGroup) VALUES (3, 1), (4, 2), (9, 0);" +
            "INSERT INTO SxPOSRateRules (LinkID, ReplaceValue2) VALUES (1, 0.5);" +
            "INSERT INTO GarletorBudgets (POSRevenueID, YearVal, MonthVal, Amount) VALUES (1, 2026, 2, 1000), (1, 2026, 3, 800), (2, 2026, 3, 600), (2, 2025, 3, 999);" +
            "INSERT INTO SdTransactions (TransactionID, ProductID, CategoryID, DateCreated, DateEffective, Quantity, UnitPrice, Amount, Tax1, CostPrice, StorageAreaID, AccountID, UserID, POSTerminalIDs, TerminalID, Comments, Cancel_TransactionID, POSRateRuleID, POSRateRuleLinkID, PosRuleCategoryID, PromotionalValue) VALUES " +
            "(1, 200, 5, '2026-03-05 12:00:00', '2026-03-05 12:00:00', 3, 115, 345, 45, 40, 1, NULL, 7, 3, NULL, 'Burger', NULL, NULL, NULL, NULL, 0)," +
            "(2, 201, 6, '2026-03-05 20:00:00', '2026-03-06 20:00:00', 2, 230, 460, 60, 100, 2, NULL, 8, 4, NULL, 'Red Wine', NULL, 10, 1, NULL, 20)," +
            "(3, 202, 6, '2026-02-28 21:00:00', '2026-03-06 21:00:00', 4, 57.5, 230, 30, NULL, 2, NULL, 8, NULL, 9, 'Red Wine Glass', NULL, NULL, NULL, NULL, 0)," +
            "(4, 203, 6, '2026-03-07 18:00:00', '2026-03-07 18:00:00', 5000, 0.046, 230, 30, NULL, 2, 5, 8, 4, NULL, 'Draught Beer', NULL, NULL, NULL, NULL, 0)," +
            "(5, 200, 5, '2026-03-08 12:00:00', '2026-03-08 12:00:00', 1, 115, 115, 15, 40, 1, NULL, 7, 3, NULL, 'Burger', 99, 10, 1, NULL, 5)," +
            "(6, 200, 5, '2026-03-09 12:00:00', '2026-03-09 12:00:00', 1, 115, 115, 15, 40, 1, 1, 7, 3, NULL, 'Burger house', NULL, NULL, NULL, NULL, 0)," +
            "(7, 204, 5, '2026-03-09 13:00:00', '2026-03-09 13:00:00', 1, 23, 23, 3, NULL, NULL, NULL, 7, 3, NULL, 'Room Service Fee', NULL, NULL, NULL, NULL, 0)," +
            "(8, NULL, NULL, '2026-03-10 19:00:00', '2026-03-10 19:00:00', 1, 0, 0, 0, NULL, NULL, NULL, 8, 4, NULL, 'Happy hour', NULL, 11, 1, 6, 12)," +
            "(9, 200, 5, '2026-04-02 12:00:00', '2026-04-02 12:00:00', 2, 115, 230, 30, 40, 1, NULL, 7, 3, NULL, 'Burger', NULL, 10, 1, NULL, 5)," +
            "(10, 200, 5, '2026-02-14 12:00:00', '2026-02-14 12:00:00', 1, 115, 115, 15, 40, 1, NULL, 7, 3, NULL, 'Burger', NULL, NULL, NULL, NULL, 0)," +
            "(11, 200, 5, '2026-03-12 12:00:00', '2026-03-12 12:00:00', 2, 103.5, 207, 27, 40, 1, NULL, 7, 3, NULL, 'Burger special', NULL, 10, 1, NULL, 5);";

        /// <summary>
        /// Flattens the rows of every section into one array and joins each row's cell texts with
        /// '|', so a row of n empty cells becomes n - 1 pipes.
        /// </summary>
        private static string[] rows(Report pReport)
        {
            return pReport.Sections.SelectMany(s => s.Rows).Select(r => string.Join("|", Cells(r))).ToArray();
        }

        /// <summary>
        /// Net March sales are 460 - 60 = 400 for the two bottles of wine and 300 + 180 = 480 for
        /// the burgers of transactions 1 and 11. Burger transactions 5 and 6 are not counted, and
        /// the fee product 204 never appears. The wine glass counts in March through its effective
        /// date. Rows run by quantity ascending: 2, 4, 5, then the 5000 ml of draught beer, shown
        /// as 5 x 1 litre. With true and a limit of 2 the glass product drops out, so Burger comes
        /// second.
        /// </summary>
        [Fact]
        public void BottomMoversListsTheLeastSoldStockProductsFirst()
        {
            TestDatabase lDatabase = new TestDatabase(cSales);

            Assert.Equal(new[] { "Red Wine|2 x 750 ml|R 400.00", "Burger|5 x Units|R 480.00", "|Total :|R 880.00" },
                rows(lDatabase.Run("BottomMovers", "BottomMoversReport", "2026-03-01", "2026-03-31", "true", "2")).Where(r => r != "||"));
            Assert.Equal(new[] { "Red Wine|2 x 750 ml|R 400.00", "Red Wine Glass|4 x 250 ml|R 200.00", "Burger|5 x Units|R 480.00", "Draught Beer|5 x 1 litre|R 200.00", "|Total :|R 1,280.00" },
                rows(lDatabase.Run("BottomMovers", "BottomMoversReport", "2026-03-01", "2026-03-31", "false", "10")).Where(r => r != "||"));
        }

        /// <summary>
        /// Burger profit is 480 - 5 × 40 = 280 and wine 400 - 2 × 100 = 200. The glass follows a
        /// Smaller Unit Product heading at R 96.67, which matches 230 less 4 × 100 / 3, a third of
        /// the bottle's 100 for each glass.
        /// </summary>
        [Fact]
        public void HighestProfitItemsPutsSmallerUnitProductsLastAndCostsThemFromTheirMaster()
        {
            Report lReport = new TestDatabase(cSales).Run("HighestProfitItems", "HighestProfitItemsReport", "2026-03-01", "2026-03-31", "false", "5");

            Assert.Equal(new[] { "Burger|5 x Units|R 280.00", "Red Wine|2 x 750 ml|R 200.00", "Smaller Unit Product||", "Red Wine Glass|4 x 250 ml|R 96.67" }, rows(lReport).Where(r => r != "||"));

            Report lTwoCosts = new TestDatabase(cSales, "INSERT INTO SdTransactions (TransactionID, ProductID, DateCreated, DateEffective, Quantity, Amount, Tax1, CostPrice, StorageAreaID) VALUES (20, 200, '2026-03-13 12:00:00', '2026-03-13 12:00:00', 1, 115, 15, 50, 1)")
                .Run("HighestProfitItems", "HighestProfitItemsReport", "2026-03-01", "2026-03-31", "false", "5");
            // A further burger sale at CostPrice 50 still merges into a single Burger line of 6
            // units.
            Assert.Equal(new[] { "Burger|6 x Units" }, rows(lTwoCosts).Where(r => r.StartsWith("Burger|")).Select(r => string.Join("|", r.Split('|').Take(2))));
        }

        /// <summary>
        /// The Chips sale has a null Tax1 and its receipt a 0% tax rate; two units sold for R 30.00
        /// report a profit of R 26.00.
        /// </summary>
        [Fact]
        public void HighestProfitItemsWithoutTaxOnTheSaleTakesTheProfitOnTheReceivedPrice()
        {
            TestDatabase lDatabase = new TestDatabase(cSales,
                "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID, IsBulkProduct, IsSmallProduct, IsRecipe, StockItem, MeasurementTypeID) VALUES (205, 'Chips', 5, 0, 0, 0, 1, 0);" +
                "INSERT INTO GarletorGoodsReceivedDetail (OrderNumber, ProductID, UnitPrice, NumUnitsReceived, NumUnitsReturned, TaxPerc) VALUES ('GRV003', 205, 4, 10, 0, 0);" +
                "INSERT INTO SdTransactions (TransactionID, ProductID, DateCreated, DateEffective, Quantity, Amount, Tax1, CostPrice, StorageAreaID) VALUES (20, 205, '2026-03-11 12:00:00', '2026-03-11 12:00:00', 2, 30, NULL, 5, 1);");

            Report lReport = lDatabase.Run("HighestProfitItems", "HighestProfitItemsReport", "2026-03-01", "2026-03-31", "true", "5");

            Assert.Contains("Chips|2 x Units|R 26.00", rows(lReport));
        }

        /// <summary>
        /// Product losses are PromotionalValue times quantity: 5 × 2 = 10 for transaction 11 and 20
        /// × 2 = 40 for the wine, dated by DateEffective. The burger with a Cancel_TransactionID
        /// and April's transaction 9 do not appear. Transaction 8 has no product, so its 12 goes
        /// under General Discount, typed Beverages from PosRuleCategoryID 6. The cells 3 and 4 are
        /// the terminals. A first filter of 5, the Food product type, leaves only the burger loss.
        /// </summary>
        [Fact]
        public void PromotionalLossListsRateRuleLossesByProductAndByGeneralDiscount()
        {
            TestDatabase lDatabase = new TestDatabase(cSales);

            Assert.Equal(new[]
            {
                "Promotional Loss By Product||||||", "12/03/2026 12:00:00|Burger||Food|3|2|R 10.00", "06/03/2026 20:00:00|Red Wine||Beverages|4|2|R 40.00", "|||||Total:|R 50.00",
                "Promotional Loss By General Discount||||||", "10/03/2026 19:00:00|||Beverages|4||R 12.00", "|||||Total:|R 12.00", "|||||Grand Totals:|R 62.00"
            }, rows(lDatabase.Run("PromotionalLoss", "PromotionalLossReport", "2026-03-01", "2026-03-31", "0", "0")).Where(r => r != "||||||"));
            Assert.Equal(new[] { "12/03/2026 12:00:00|Burger||Food|3|2|R 10.00", "|||||Total:|R 10.00", "|||||Grand Totals:|R 10.00" },
                rows(lDatabase.Run("PromotionalLoss", "PromotionalLossReport", "2026-03-01", "2026-03-31", "5", "0")).Where(r => r.Contains("R 10.00")));
        }

        /// <summary>
        /// Lines are grouped by the centre of each sale's terminal, and terminal 9's RevGroup 0
        /// shows as &lt; None &gt;. A line with no CostPrice earns R 0.00 profit. Pool Bar's profit
        /// is therefore the wine's 400 - 2 × 100 = 200 alone, its margin 200 / 600 = 33.33 %, and
        /// its quantity 5002 adds the 5000 ml of beer to two bottles. The transaction 11 line earns
        /// 180 - 2 × 40 = 100, a margin of 55.56. The grand margin is 540 / 1400 = 38.57 %.
        /// </summary>
        [Fact]
        public void IncomeByRevenueCentreGroupsSalesPerCentreWithTotals()
        {
            Report lReport = new TestDatabase(cSales).Run("IncomeByRevenueCentre", "IncomeByRevenueCentreReport", "2026-03-01", "2026-03-31", "0", "0", "0");

            string[] lRows = rows(lReport);
            Assert.StartsWith("< None >||Lee Ward|", lRows[0]);
            Assert.Contains("Pool Bar|4|Lee Ward|06/03/2026||Beverages|Wines|Red Wine|2|R 100.00|R 230.00|R 200.00|R 400.00|460.00|R 200.00|50.00", lRows);
            Assert.Contains("|||||||Total: |5002|R 100.00|R 230.05|R 200.04|R 600.00|R 690.00|R 200.00| 33.33 % ", lRows);
            Assert.Contains("Restaurant|3|Sam Cook|12/03/2026||Food|Mains|Burger special|2|R 40.00|R 103.50|R 90.00|R 180.00|207.00|R 100.00|55.56", lRows);
            Assert.Equal("|||||||Grand Total :|5013|R 220.00|R 644.05|R 560.04|R 1,400.00|R 1,610.00|R 540.00|38.57 % ", lRows.Last());
        }

        /// <summary>
        /// With -2 only terminals without a centre remain, here the glass sale on terminal 9: 4
        /// units, 230 with tax, 200 net, no cost and so no profit.
        /// </summary>
        [Fact]
        public void IncomeByRevenueCentreMinusTwoTakesTheTerminalsWithoutACentre()
        {
            Report lReport = new TestDatabase(cSales).Run("IncomeByRevenueCentre", "IncomeByRevenueCentreReport", "2026-03-01", "2026-03-31", "-2", "0", "0");

            string[] lRows = rows(lReport);
            Assert.Equal(new[] { "< None >||Lee Ward", "|||||||Grand Total :|4|R 0.00|R 57.50|R 50.00|R 200.00|R 230.00|R 0.00|0.00 % " }, new[] { string.Join("|", lRows[0].Split('|').Take(3)), lRows.Last() });
            Assert.DoesNotContain(lRows, r => r.StartsWith("Restaurant") || r.StartsWith("Pool Bar"));
        }

        /// <summary>
        /// Centre 0 takes every centre. The three figures on each line are the given day, the month
        /// to that day and the year to that day, all net of tax. Restaurant's 180 is transaction
        /// 11, its month is 300 + 20 + 100 + 180 = 600, and its year adds February's 100 to make
        /// 700. Year Budget sums the centre's 2026 budgets (1000 + 800) and ignores the 2025 row.
        /// Year Variance is that budget less the year actual: 1800 - 700 = 1100.
        /// </summary>
        [Fact]
        public void RevenueCompareSetsTheActualsOfEachCentreAgainstItsBudgets()
        {
            TestDatabase lDatabase = new TestDatabase(cSales);

            string[] lAll = rows(lDatabase.Run("RevenueCompare", "GetRevenueCompareReport", "0", "2026-03-12")).Where(r => r != "||||||").ToArray();
            Assert.Equal(new[]
            {
                "Pool Bar|4200|Beverages|4|0.00|600.00|600.00", "Pool Bar|||Total|0.00|600.00|600.00",
                "|||||Month to Date Budget|600.00", "|||||Year Budget|600.00", "|||||Year Variance|0.00",
                "Restaurant|4100|Food|3|180.00|600.00|700.00", "Restaurant|||Total|180.00|600.00|700.00",
                "|||||Month to Date Budget|800.00", "|||||Year Budget|1800.00", "|||||Year Variance|1100.00",
                "|||Grand Total|180.00|1200.00|1300.00", "|||||Month to Date Budget|1400.00", "|||||Year Budget|2400.00", "|||||Year Variance|1100.00"
            }, lAll);
            // Centre 1 keeps only the Restaurant, so no Pool Bar line remains.
            Assert.DoesNotContain(rows(lDatabase.Run("RevenueCompare", "GetRevenueCompareReport", "1", "2026-03-12")), r => r.StartsWith("Pool Bar"));
        }
    }
}
