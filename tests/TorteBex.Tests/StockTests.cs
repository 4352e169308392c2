/*
 * Runs each stock report against a database seeded with one fixed set of rows and compares the
 * output with literal expected strings. Each test builds its database through stockDatabase, which
 * runs the shared seed, then the current month's selling prices, then any extra SQL the test
 * passes in. The test calls Run with a report name and its parameters as strings. rows then
 * flattens the report's only section into pipe-joined rows, so one column is one position in the
 * joined string. Some tests add an UPDATE and check that a row still appears when a divisor-like
 * quantity is zero.
 */
using System;
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    /// <summary>
    /// The stock reports on one set of rows: a bulk vodka sold in 25 ml tots, a 750 ml wine sold by the glass, cans of cola,
    /// flour by the kilogram, a vodka-cola recipe, three storage areas and the rows that each report's own conditions leave out.
    /// </summary>
    public class StockTests
    {
        /// <summary>
        /// The default rate name is set to 1, so rate-1 prices are the ones the expected strings
        /// show. Product 1 links to small product 2 and product 3 to small product 4 through
        /// SmallUnitsProductID, and each small product points back through MasterProductID. Goods
        /// on hand are kept in the smaller units. For example, 2250 wine is three 750 ml bottles.
        /// Rows dated April 2026 sit outside the March windows so that the date filters have
        /// something to drop.
        /// </summary>
        private const string cStock = "UPDATE SdVenues SET DefaultRateNameID = 1;" + @"
INSERT INTO SdlRateNames (RateNameID, Name, IsActive) VALUES (1, 'Rack Rate', 1), (2, 'Staff Rate', 1);
INSERT INTO SdUsers (UserID, Firstname, Lastname, Username) VALUES (7, 'Sam', 'Cook', 'sam'), (8, 'Lee', 'Ward', 'lee'), (9, NULL, NULL, 'night.audit');
INSERT INTO GarletorStorageAreas (AreaID, Name) VALUES (1, 'Main Bar'), (2, 'Store Room'), (3, 'Kitchen');
INSERT INTO GarletorProductTypes (ProductTypeID, Name, ProductTypeType, IsActive, StorageAreas) VALUES (10, 'Beverages', 3, 1, 1), (11, 'Food', 3, 1, 3), (12, 'Rooms', 0, 1, NULL), (13, 'Mixers', 3, 1, 1);
INSERT INTO GarletorTaxes (TaxID, Percentage) VALUES (1, 15);
INSERT INTO SxProductTypeTax (ProductTypeID, TaxID) VALUES (10, 1), (11, 1);
INSERT INTO GarletorSubCategories (SubCategoryID, Name) VALUES (1, 'Spirits'), (2, 'Soft Drinks'), (3, 'Wines');
INSERT INTO GarletorProducts (ProductID, Name, Description, ProductTypeID, CategoryID2, SubCategoryID, SubCategoryID2, IsActive, IsBulkProduct, IsSmallProduct, IsRecipe, StockItem, IsTaxable, MasterProductID, MeasurementTypeID, SalesQuantity, SmallUnitsProductID, CostPrice) VALUES
 (1, 'Vodka', 'Vodka by the litre', 10, NULL, 1, 0, 1, 1, 0, 0, 1, 1, NULL, 1, 1, 2, 200),
 (2, 'Vodka Tot', '25 ml tot', 10, NULL, 1, 0, 1, 0, 1, 0, 0, 1, 1, 1, 25, -1, 5),
 (3, 'Red Wine', 'Merlot 750 ml', 10, NULL, 3, 0, 1, 0, 0, 0, 1, 1, NULL, 1, 750, 4, 90),
 (4, 'Wine Glass', '250 ml glass', 10, NULL, 3, 0, 1, 0, 1, 0, 0, 1, 3, 1, 250, -1, 30),
 (5, 'Cola', '330 ml can', 10, 13, 2, 1, 1, 0, 0, 0, 1, 1, NULL, 0, 1, -1, 8),
 (6, 'Vodka Cola', 'Vodka and cola', 10, NULL, 0, 0, 1, 0, 0, 1, 0, 1, NULL, 0, 1, -1, 0),
 (7, 'Flour', 'Cake flour by the kg', 11, NULL, 0, 0, 1, 1, 0, 0, 1, 0, NULL, 2, 1, -1, 20),
 (8, 'Old Lager', 'Discontinued', 10, NULL, 0, 0, 0, 0, 0, 0, 1, 1, NULL, 0, 1, -1, 9),
 (9, 'Room 12', 'Sea view', 12, NULL, 0, 0, 1, 0, 0, 0, 0, 1, NULL, 0, 1, -1, 0),
 (10, 'Old Punch', 'Retired recipe', 10, NULL, 0, 0, 0, 0, 0, 1, 0, 1, NULL, 0, 1, -1, 0),
 (11, 'Ice Bucket', 'Bucket of ice', 13, NULL, 0, 0, 1, 0, 0, 0, 0, 1, NULL, 0, 1, -1, 0),
 (12, 'Tonic', '200 ml tonic', 13, NULL, 2, 0, 1, 0, 0, 0, 1, 1, NULL, 0, 1, -1, 6);
INSERT INTO GarletorGoodsOnHand (ProductID, StorageAreaID, BalanceAvail, DateTimeReceived, UnitPrice, StockTransferID) VALUES
 (1, 1, 1500, '2026-03-01 09:00:00', 200, NULL),
 (1, 2, 3000, '2026-03-10 09:00:00', 210, NULL),
 (1, 1, 1500, '2026-03-05 11:00:00', 205, 1),
 (3, 1, 2250, '2026-03-02 09:00:00', 90, NULL),
 (5, 1, 24, '2026-03-02 09:00:00', 8, NULL),
 (5, 2, 0, '2026-03-09 09:00:00', 7.5, NULL),
 (7, 3, 2500000, '2026-03-03 09:00:00', 20, NULL),
 (8, 1, 5, '2026-01-03 09:00:00', 9, NULL),
 (12, 1, 0, '2026-02-03 09:00:00', 6, NULL);
INSERT INTO GarletorStockTransfer (StockTransferID, TransferDate, ProductID, Units, FromStorageAreaID, ToStorageAreaID, UserID) VALUES
 (1, '2026-03-05 11:00:00', 1, 1.5, 2, 1, 7),
 (2, '2026-03-06 12:00:00', 5, 12, 2, 1, 8),
 (3, '2026-04-01 12:00:00', 5, 6, 1, 2, 8);
INSERT INTO GarletorIssuedStock (ReceivingUserID, ProductID, Quantity, StorageAreaID, DateIssued, ProductName, Measurement, CostPrice, Reason, RecipeID) VALUES
 (7, 1, 750, 1, '2026-03-03 10:00:00', NULL, NULL, 200, 'Bar top-up', NULL),
 (8, 3, 2, 1, '2026-03-04 18:00:00', NULL, NULL, 0, 'Function', NULL),
 (7, 5, 6, 2, '2026-03-05 12:30:00', NULL, NULL, 8, 'Cocktail prep', 6),
 (9, 7, 500000, 3, '2026-03-06 06:00:00', 'Flour (baking)', NULL, 20, 'Breakfast baking', NULL),
 (8, 5, 4, 1, '2026-04-02 10:00:00', NULL, NULL, 8, 'Next month', NULL);
INSERT INTO SdTransactions (TransactionID, DateCreated, Quantity, Amount, CostPrice) VALUES (101, '2026-03-07 21:00:00', 2, 46, NULL), (102, '2026-03-08 21:00:00', 1, 69, NULL), (103, '2026-03-08 22:00:00', 3, 69, 30);
INSERT INTO GarletorStockLoss (ProductID, StorageAreaID, PosTabID, Quantity, DateCreated, Reason, TransactionID) VALUES
 (2, 1, 40, 2, '2026-03-07 21:05:00', 'Spilt', 101),
 (6, 1, 40, 1, '2026-03-08 21:10:00', 'Voided', 102),
 (5, 1, 41, 3, '2026-03-08 22:05:00', 'Damaged cans', 103),
 (5, 1, 41, 1, '2026-04-01 10:00:00', 'Next month', NULL);
INSERT INTO GarletorStockTake (ProductID, StorageAreaID, BalanceAvailable, UnitsRecorded, StockTakeDateTime, Reason, CostPrice, VarianceCost) VALUES
 (3, 1, 2250, 1500, '2026-03-31 20:00:00', NULL, 90, NULL),
 (7, 3, 2500000, 2000000, '2026-03-31 20:30:00', 'Weevils', 25, 20),
 (5, 1, 24, 26, '2026-03-31 21:00:00', NULL, 8, NULL);
INSERT INTO GarletorRecipeProducts (RecipeID, ProductID, Qty, DateEffective) VALUES
 (6, 1, 50, '2026-01-01 00:00:00'), (6, 5, 1, '2026-01-01 00:00:00'),
 (6, 1, 75, '2027-01-01 00:00:00'), (6, 5, 1, '2027-01-01 00:00:00'),
 (10, 5, 2, '2026-01-01 00:00:00');";

        [Fact]
        public void StockOnHandValuesTheGoodsOnHandPerStorageArea()
        {
            // The three "-1" arguments request every storage area, every category and the third
            // filter unrestricted.
            string[] lRows = rows(stockDatabase().Run("StockOnHand", "StockOnHandReport", "-1", "-1", "-1"));

            // Cola's cost value is 24 × 8 = 192. Its excl. price is 23 / 1.15 = 20, and its profit
            // is 20 − 7.50 = 12.50, which is 62.50%. Vodka in the Main Bar is 1.5 × 200 + 1.5 ×
            // 205 = 607.50, an average of 202.50. Its tots are 3000 / 25 = 120, and each costs 210
            // × 25 / 1000 = 5.25, leaving 20 − 5.25 = 14.75. Wine gives 2250 / 250 = 9 glasses at
            // 100, and a bottle makes 260 − 90 = 170. Old Lager (inactive) and Tonic (zero
            // balance) do not appear.
            Assert.Equal(new[]
            {
                "||||||||||||||", "Non-Bulk Products||||||||||||||",
                "Cola|330 ml can|Main Bar|24 x Units|0|24 Units|R 192.00|R 8.00|R 7.50|R 20.00|R 480.00|R 0.00|R 12.50|0.00%|62.50%",
                "Red Wine|Merlot 750 ml|Main Bar|3 x 750 ml|0 x 250 ml|9 x Wine Glass|R 270.00|R 90.00|R 90.00|R 100.00|R 900.00|R 70.00|R 170.00|70.00%|65.38%",
                "Bulk Products||||||||||||||",
                "Flour|Cake flour by the kg|Kitchen|2.5 x 1 kg|0|2.5 x 1 kg|R 50.00|R 20.00|R 20.00|Not Specified|Not Specified|R 0.00|R 0.00|0.00%|0.00%",
                "Vodka|Vodka by the litre|Main Bar|3 x 1 litre|0 x 25 ml|120 x Vodka Tot|R 607.50|R 202.50|R 210.00|R 20.00|R 2,400.00|R 14.75|R 0.00|73.75%|0.00%",
                "Vodka|Vodka by the litre|Store Room|3 x 1 litre|0 x 25 ml|120 x Vodka Tot|R 630.00|R 210.00|R 210.00|R 20.00|R 2,400.00|R 14.75|R 0.00|73.75%|0.00%",
                "||||||||||||||", "||||||||||||||",
                "|||||Total Cost Value :|R 1,749.50|||Total Selling Value : |R 6,960.00|Total Gross Profit (Excl.) : |R 282.00||"
            }, lRows);
            // With the glass's SalesQuantity set to zero, the wine row must still be produced.
            Assert.Contains(rows(stockDatabase("UPDATE GarletorProducts SET SalesQuantity = 0 WHERE ProductID = 4").Run("StockOnHand", "StockOnHandReport", "-1", "-1", "-1")), r => r.StartsWith("Red Wine|Merlot 750 ml|Main Bar|3 x 750 ml|"));
        }

        [Fact]
        public void StockOnHandOfOneStorageAreaOrCategoryKeepsOnlyThoseGoods()
        {
            TestDatabase lDatabase = stockDatabase();

            // Only area 2 is kept, so the total is Vodka's 3000 at 210, which is 630.
            string[] lStoreRoom = rows(lDatabase.Run("StockOnHand", "StockOnHandReport", "2", "-1", "-1"));
            // Category 11 keeps only Flour, so the total is 2.5 × 20 = 50.
            string[] lFood = rows(lDatabase.Run("StockOnHand", "StockOnHandReport", "-1", "11", "-1"));

            // The Vodka row is reduced to a fixed label, so this checks only that Bulk Products is
            // followed by a Vodka row.
            Assert.Equal(new[] { "Bulk Products", "Vodka|Store Room|R 630.00" }, lStoreRoom.Skip(1).Take(2).Select(r => r.StartsWith("Vodka") ? "Vodka|Store Room|R 630.00" : r.Split('|')[0]).ToArray());
            Assert.StartsWith("|||||Total Cost Value :|R 630.00|", lStoreRoom.Last());
            Assert.StartsWith("Flour|Cake flour by the kg|Kitchen|2.5 x 1 kg|", lFood[2]);
            Assert.StartsWith("|||||Total Cost Value :|R 50.00|", lFood.Last());
        }

        [Fact]
        public void StockOnHandPerProductAddsUpAllStorageAreas()
        {
            string[] lRows = rows(stockDatabase().Run("StockOnHandPerProduct", "StockOnHandPerProductReport"));

            // In this report the wine bottle's figures (900 and 100 for glasses, 780 and 260 for
            // bottles) sit in separate columns.
            Assert.Equal("Cola|330 ml can|24 x Units|0|24 Units|R 192.00|R 8.00|R 7.50|Not Specified|Not Specified|R 480.00|R 20.00|R 0.00|R 12.50|0.00%|62.50%", lRows[2]);
            Assert.Equal("Red Wine|Merlot 750 ml|3.00 x 750 ml|0.00 x 250 ml|9 x Wine Glass|R 270.00|R 90.00|R 90.00|R 900.00|R 100.00|R 780.00|R 260.00|R 70.00|R 170.00|70.00%|65.38%", lRows[4]);
            Assert.Equal("Bulk Products|||||||||||||||", lRows[7]);
            // Vodka from both areas is merged: 607.50 + 630 = 1237.50 over 6 litres, an average of
            // 206.25, and 120 + 120 = 240 tots.
            Assert.Equal("Vodka|Vodka by the litre|6.00 x 1 litre|0.00 x 25 ml|240 x Vodka Tot|R 1,237.50|R 206.25|R 210.00|R 4,800.00|R 20.00|Not Specified|Not Specified|R 14.75|R 0.00|73.75%|0.00%", lRows[9]);
            // The cost total of 1794.50 is 45 more than the per-area report's 1749.50, which is
            // Old Lager's 5 × 9. The profit total of 267.25 = 12.50 + 70 + 170 + 14.75 counts the
            // vodka tot once.
            Assert.Equal("||||Total Cost Value: R 1794.50||Total Selling Value: R 6960.00||Total Gross Profit (Excl.): R 267.25|||||||", lRows.Last());
            Assert.DoesNotContain(lRows, r => r.StartsWith("Tonic"));
            Assert.Contains(rows(stockDatabase("UPDATE GarletorProducts SET SalesQuantity = 0 WHERE ProductID = 4").Run("StockOnHandPerProduct", "StockOnHandPerProductReport")), r => r.StartsWith("Red Wine|Merlot 750 ml|3.00 x 750 ml|"));
        }

        [Fact]
        public void StockMarginsListsStockItemsAndAllProductsOnlyWhenAsked()
        {
            TestDatabase lDatabase = stockDatabase();

            // The last argument decides whether products outside the stock list are added. Here
            // "false" gives eight rows.
            string[] lStock = rows(lDatabase.Run("StockMargins", "StockMarginsReport", "-1", "0", "false"));
            string[] lAll = rows(lDatabase.Run("StockMargins", "StockMarginsReport", "-1", "0", "true"));

            // Rows come in name order. Recipes and small products are listed even though their
            // StockItem is 0, while inactive products and the room are left out.
            Assert.Equal(new[] { "Cola", "Flour", "Red Wine", "Tonic", "Vodka", "Vodka Cola", "Vodka Tot", "Wine Glass" }, lStock.Select(r => r.Split('|')[0]));
            // Both category names come from ProductTypeID 10 and CategoryID2 13. Both sub-category
            // names come from SubCategoryID 2 and SubCategoryID2 1.
            Assert.Equal("Cola|330 ml can|Beverages, Mixers|Soft Drinks, Spirits|24| x Units|||24| |Main Bar,Store Room|R 7.50|R 20.00|R 23.00|R 12.50|62.50%", lStock[0]);
            // The tot's cost, 5.25, is its 25 ml share of the 210 per-litre vodka.
            Assert.Equal("Vodka Tot|25 ml tot|Beverages|Spirits|||||||Main Bar|R 5.25|R 20.00|R 23.00|R 14.75|73.75%", lStock[6]);
            Assert.Equal("Ice Bucket|Bucket of ice|Mixers||||||||Main Bar|R 0.00|Not Specified|Not Specified|Not Specified|Not Specified", lAll[2]);
            // "true" adds only Ice Bucket (8 + 1 = 9). Old Lager, Room 12 and Old Punch remain
            // absent.
            Assert.Equal(9, lAll.Length);
            Assert.Contains(rows(stockDatabase("UPDATE GarletorProducts SET SalesQuantity = 0 WHERE ProductID = 4").Run("StockMargins", "StockMarginsReport", "-1", "0", "false")), r => r.StartsWith("Red Wine|Merlot 750 ml|"));
        }

        [Fact]
        public void StockMarginsOfOneStorageAreaCountsItsBalanceAndTheTotsOfItsBulkStock()
        {
            // For area 2, Cola's balance is the Store Room's 0 and Vodka's is 3 litres, while the
            // tot row still shows Main Bar.
            string[] lRows = rows(stockDatabase().Run("StockMargins", "StockMarginsReport", "2", "0", "true"));

            // Column 4 is the balance and column 10 is the storage-area list.
            Assert.Equal(new[] { "Cola|0|Store Room", "Vodka|3|Store Room", "Vodka Tot||Main Bar" }, lRows.Select(r => string.Join("|", r.Split('|')[0], r.Split('|')[4], r.Split('|')[10])));
        }

        [Fact]
        public void StockTransferPricesTransfersAtTheCostOfTheGoodsMoved()
        {
            TestDatabase lDatabase = stockDatabase();

            // The March window holds transfers 1 and 2, listed newest first. The five "0"
            // arguments leave every filter open.
            string[] lRows = rows(lDatabase.Run("StockTransfer", "StockTransferReport", "2026-03-01", "2026-03-31", "0", "0", "0", "0", "0"));
            string[] lMixers = rows(lDatabase.Run("StockTransfer", "StockTransferReport", "2026-03-01", "2026-03-31", "0", "0", "0", "13", "0"));
            // The fifth argument, 1, keeps transfers out of the Main Bar. The wider window reaches
            // transfer 3 on 1 April.
            string[] lFromBar = rows(lDatabase.Run("StockTransfer", "StockTransferReport", "2026-03-01", "2026-04-30", "1", "0", "0", "0", "0"));

            // Vodka is 1.5 × 205 = 307.50, the UnitPrice of the goods-on-hand row that carries
            // StockTransferID 1. Cola is 12 × 8 = 96.
            Assert.Equal(new[]
            {
                "06/03/2026 12:00:00|Cola|330 ml can|12 x Units|Store Room|Main Bar|Lee Ward|R 8.00|R 96.00",
                "05/03/2026 11:00:00|Vodka|Vodka by the litre|1.5 x 1 litre|Store Room|Main Bar|Sam Cook|R 205.00|R 307.50"
            }, lRows);
            // Category 13 still matches Cola through CategoryID2, so only the vodka transfer drops
            // out.
            Assert.Equal(new[] { lRows[0] }, lMixers);
            // Six cans at 7.50 come to 45. The 7.50 is the unit price of Cola's 9 March Store Room
            // receipt.
            Assert.Equal(new[] { "01/04/2026 12:00:00|Cola|330 ml can|6 x Units|Main Bar|Store Room|Lee Ward|R 7.50|R 45.00" }, lFromBar);
        }

        [Fact]
        public void StockLossValuesVoidedSalesAtCostAndNegativeStockTakeVariances()
        {
            // The April loss and Cola's positive count (26 against 24) do not appear.
            string[] lRows = rows(stockDatabase().Run("StockLoss", "StockLossReport", "2026-03-01", "2026-03-31"));

            // Tots: 2 × 5 = 10. Vodka Cola uses the 2026 recipe, 50 ml of vodka at 200 per litre
            // plus one can: 10 + 8 = 18. Three cans at 8 would be 24, but transaction 103 carries
            // a CostPrice of 30, which matches the expected R -30.00. The wine variance is 750 ml,
            // one bottle at 90. The flour variance is 0.5 × 20 using VarianceCost rather than the
            // CostPrice of 25.
            Assert.Equal(new[]
            {
                "||||||", "Voided POS Transactions||||||",
                "07/03/2026|Vodka Tot|25 ml tot|2 x 25 ml||Spilt|R -10.00",
                "08/03/2026|Vodka Cola|Vodka and cola|1 x Units||Voided|R -18.00",
                "08/03/2026|Cola|330 ml can|3 x Units||Damaged cans|R -30.00",
                "||||||", "Total Value:||||||R -58.00", "||||||", "Stock Take Variances||||||",
                "31/03/2026|Red Wine|Merlot 750 ml|1 x 750 ml||Stock Variance|R -90.00",
                "31/03/2026|Flour|Cake flour by the kg|0.5 x 1 kg||Weevils|R -10.00",
                "||||||", "Total Value:||||||R -100.00"
            }, lRows);
        }

        [Fact]
        public void StockLossCostsARecipeByTheVersionInForceOnTheDay()
        {
            // The extra transaction and loss are dated after the 2027 recipe version takes effect.
            string[] lRows = rows(stockDatabase(
                "INSERT INTO SdTransactions (TransactionID, DateCreated, Quantity, Amount, CostPrice) VALUES (104, '2027-01-05 20:00:00', 2, 138, NULL);" +
                "INSERT INTO GarletorStockLoss (ProductID, StorageAreaID, PosTabID, Quantity, DateCreated, Reason, TransactionID) VALUES (6, 1, 40, 2, '2027-01-05 20:05:00', 'Voided', 104);")
                .Run("StockLoss", "StockLossReport", "2027-01-01", "2027-01-31"));

            // 75 ml at 200 per litre is 15, plus 8 for the can, gives 23. Two voided drinks make
            // 46.
            Assert.Equal("05/01/2027|Vodka Cola|Vodka and cola|2 x Units||Voided|R -46.00", lRows[2]);
        }

        [Fact]
        public void RecipeProductsCostsTheIngredientsInForceTodayAgainstTheRecipePrice()
        {
            // The report must have exactly one section, because rows calls Single. Old Punch is
            // inactive and does not add one.
            Report lReport = stockDatabase().Run("RecipeProducts", "RecipeProductsReport");

            Assert.Equal(new[] { "Vodka Cola", "Measurement", "Cost Price (Excl.) " }, lReport.Sections[0].Columns.Select(c => c.Text));
            // The expected lines match the 2026 recipe: 10 + 8 = 18. The price is 69, or 69 / 1.15
            // = 60 excl., so profit is 60 − 18 = 42, or 70%.
            Assert.Equal(new[]
            {
                "Vodka|50 ml - 0.05 Units|R 10.00",
                "Cola|1 -  Unit|R 8.00",
                "||",
                "|Recipe Cost Price (Excl.): |R 18.00",
                "|Recipe Selling Price (Incl.): |R 69.00",
                "|Recipe Selling Price (Excl.): |R 60.00",
                "|Recipe Gross Profit (Excl.): |R 42.00",
                "|Recipe Gross Profit % (Excl.): |70.00%"
            }, rows(lReport));
        }

        [Fact]
        public void IssuedStockPerUserTotalsTheCostIssuedToEachUser()
        {
            // The April issue is outside the window. Users are grouped in the order night.audit,
            // Lee Ward, Sam Cook, and user 9 is shown by username because both names are NULL.
            string[] lRows = rows(stockDatabase().Run("IssuedStockPerUser", "IssuedStockPerUserReport", "2026-03-01", "2026-03-31"));

            // Flour is 500000 units, 0.5 kg at 20 = 10, and it shows its ProductName override. Two
            // wine bottles issued with CostPrice 0 come to 180, which is 2 × 90. Vodka's 750 is 30
            // tots and 0.75 × 200 = 150. The cola row names recipe 6 in brackets: 6 × 8 = 48.
            Assert.Equal(new[]
            {
                "night.audit|Flour (baking)|Cake flour by the kg|0.5 x 1 kg||2.5 x 1 kg||Kitchen|06/03/2026  06:00|R 10.00|Breakfast baking",
                "||||||||night.audit Total :|R 10.00|", "||||||||||",
                "Lee Ward|Red Wine|Merlot 750 ml|2 x 750 ml||3 x 750 ml||Main Bar|04/03/2026  18:00|R 180.00|Function",
                "||||||||Lee Ward Total :|R 180.00|", "||||||||||",
                "Sam Cook|Vodka|Vodka by the litre|0 x 1 litre|30 x 25 ml|3 x 1 litre||Main Bar|03/03/2026  10:00|R 150.00|Bar top-up",
                "Sam Cook|Cola|330 ml can (Vodka Cola)|6 x Units||0 x Units||Store Room|05/03/2026  12:30|R 48.00|Cocktail prep",
                "||||||||Sam Cook Total :|R 198.00|", "||||||||||",
                "||||||||Grand Total :|R 388.00|"
            }, lRows);
            // With the bottle's SalesQuantity set to zero and the issue cost set to 90, the wine
            // row must still be listed.
            Assert.Contains(rows(stockDatabase("UPDATE GarletorProducts SET SalesQuantity = 0 WHERE ProductID = 3", "UPDATE GarletorIssuedStock SET CostPrice = 90 WHERE ProductID = 3").Run("IssuedStockPerUser", "IssuedStockPerUserReport", "2026-03-01", "2026-03-31")), r => r.StartsWith("Lee Ward|Red Wine|"));
        }

        [Fact]
        public void IssuedStockStorageAreaKeepsOneAreaWhenAsked()
        {
            TestDatabase lDatabase = stockDatabase();

            // "-1" keeps every area. Main Bar is 150 + 180 = 330, Store Room is 48 and Kitchen is
            // 10.
            string[] lAll = rows(lDatabase.Run("IssuedStockStorageArea", "IssuedStockStorageAreaReport", "2026-03-01", "2026-03-31", "-1"));
            string[] lBar = rows(lDatabase.Run("IssuedStockStorageArea", "IssuedStockStorageAreaReport", "2026-03-01", "2026-03-31", "1"));

            // Columns 8 and 9 hold the total's label and amount.
            Assert.Equal(new[] { "Main Bar Total :|R 330.00", "Store Room Total :|R 48.00", "Kitchen Total :|R 10.00", "Grand Total :|R 388.00" },
                lAll.Where(r => r.Contains("Total :")).Select(r => string.Join("|", r.Split('|').Skip(8).Take(2))));
            Assert.Equal(new[] { "Main Bar Total :|R 330.00", "Grand Total :|R 330.00" },
                lBar.Where(r => r.Contains("Total :")).Select(r => string.Join("|", r.Split('|').Skip(8).Take(2))));
        }

        /// <summary>
        /// The statements run in order: the seed first, then the rates, then pMore. Extra UPDATEs
        /// therefore see the seeded rows.
        /// </summary>
        private static TestDatabase stockDatabase(params string[] pMore)
        {
            // Cola's 11.5 is under rate name 2, so it is not the default rate's price. The
            // expected cola price is rate 1's 23.
            string lRates = "INSERT INTO SdMonthRates (ProductID, RateNameID, MonthVal, YearVal, IsActive, Unit) VALUES " +
                string.Join(",", new[] { monthRate(2, 1, "23"), monthRate(3, 1, "299"), monthRate(4, 1, "115"), monthRate(5, 1, "23"), monthRate(6, 1, "69"), monthRate(5, 2, "11.5") }) + ";";
            return new TestDatabase(new[] { cStock, lRates }.Concat(pMore).ToArray());
        }

        /// <summary>A product's price on every day of the current month, as the reports read today's price.</summary>
        private static string monthRate(int pProductID, int pRateNameID, string pPrice)
        {
            // 31 copies cover the longest month, so any day of the current month finds a price.
            return "(" + pProductID + ", " + pRateNameID + ", " + DateTime.Now.Month + ", " + DateTime.Now.Year + ", 1, '" + string.Join(",", Enumerable.Repeat(pPrice, 31)) + "')";
        }

        private static string[] rows(Report pReport)
        {
            // Each row's cells are joined with '|', so an empty cell leaves two adjacent
            // separators.
            return pReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r))).ToArray();
        }
    }
}
