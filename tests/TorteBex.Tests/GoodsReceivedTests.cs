/*
 * Runs the goods-received, per-category and per-supplier reports against a seeded test database
 * and checks the formatted text of their rows. Each test builds a TestDatabase from the fixture
 * SQL, sometimes with a second-currency script added, then calls Run with the report names, a
 * March 2026 date range and filter arguments. The single section's rows are then flattened into
 * cell text for the checks. The fixture includes an April note and two variance notes, so the
 * tests can see the date range and the filters keep or drop them.
 */
using System.Linq;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class GoodsReceivedTests
    {
        /// <summary>
        /// Five notes: GRV003 falls in April, outside every March range used below. GRV002 is the
        /// only one with a currency: rate 0.05 and currency 1 ('$'). Red Wine (750 ml) names
        /// product 202 (250 ml) as its small-unit product.
        /// </summary>
        private const string cGoodsReceived =
            "INSERT INTO SdUsers (UserID, Firstname, Lastname) VALUES (7, 'Sam', 'Cook'), (8, 'Lee', 'Ward');" +
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (20, 'Fresh Farms', 5, 1), (21, 'Bev Co', 5, 1);" +
            "INSERT INTO GarletorStorageAreas (AreaID, Name) VALUES (1, 'Main Store'), (2, 'Bar');" +
            "INSERT INTO GarletorCurrencies (CurrencyID, Symbol) VALUES (1, '$');" +
            "INSERT INTO GarletorProductTypes (ProductTypeID, Name) VALUES (5, 'Food'), (6, 'Beverages');" +
            "INSERT INTO GarletorProducts (ProductID, Name, ProductTypeID, IsBulkProduct, MeasurementTypeID, SalesQuantity, SmallUnitsProductID) VALUES " +
            "(200, 'Tomatoes', 5, 0, 0, 1, 0), (201, 'Red Wine', 6, 0, 1, 750, 202), (202, 'Red Wine Glass', 6, 0, 1, 250, 0);" +
            "INSERT INTO GarletorGoodsReceivedHeader (OrderNumber, DateTimeReceived, InvoiceNumber, SupplierID, StorageAreaID, ReceivingUserID, DiscountAmount, DiscountIncTax, DeliveryCost, DeliveryCostInclTax, InvoiceAmount, InvTaxTotal, CurrencyNumber, ForeignRate) VALUES " +
            "('GRV001', '2026-03-03 10:00:00', 'INV-11', 20, 1, 7, 5, 1, 10, 0, 115, 15, NULL, 0)," +
            "('GRV002', '2026-03-05 14:30:00', 'INV-12', 21, 2, 8, 0, 0, 0, 0, 287.5, 37.5, 1, 0.05)," +
            "('SEMPER VARIANCE 1', '2026-03-06 08:00:00', '?', 20, 1, 7, 0, 0, 0, 0, 40, 0, NULL, 0)," +
            "('LORDALIA VARIANCE 2', '2026-03-07 08:00:00', '?', 21, 2, 8, 0, 0, 0, 0, 100, 0, NULL, 0)," +
            "('GRV003', '2026-04-02 09:00:00', 'INV-13', 20, 1, 7, 0, 0, 0, 0, 20, 0, NULL, 0);" +
            "INSERT INTO GarletorGoodsReceivedDetail (OrderNumber, ProductID, UnitPrice, NumUnitsReceived, NumUnitsReturned, TaxPerc) VALUES " +
            "('GRV001', 200, 10, 10, 0, 15), ('GRV002', 201, 100, 2.5, 1, 15), ('SEMPER VARIANCE 1', 200, 10, 4, 0, 0)," +
            "('LORDALIA VARIANCE 2', 201, 100, 1, 0, 0), ('GRV003', 200, 10, 2, 0, 0);";

        /// <summary>
        /// Adds a note in a second currency, so that each note shows its own symbol and rate rather
        /// than a single shared one.
        /// </summary>
        private const string cSecondCurrency =
            "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (22, 'Wine Imports', 5, 1);" +
            "INSERT INTO GarletorCurrencies (CurrencyID, Symbol) VALUES (2, 'EUR');" +
            "INSERT INTO GarletorGoodsReceivedHeader (OrderNumber, DateTimeReceived, InvoiceNumber, SupplierID, StorageAreaID, ReceivingUserID, DiscountAmount, DiscountIncTax, DeliveryCost, DeliveryCostInclTax, InvoiceAmount, InvTaxTotal, CurrencyNumber, ForeignRate) VALUES " +
            "('GRV004', '2026-03-08 11:00:00', 'INV-14', 22, 2, 8, 0, 0, 0, 0, 230, 30, 2, 0.06);" +
            "INSERT INTO GarletorGoodsReceivedDetail (OrderNumber, ProductID, UnitPrice, NumUnitsReceived, NumUnitsReturned, TaxPerc) VALUES ('GRV004', 201, 100, 2, 0, 15);";

        [Fact]
        public void GoodsReceivedShowsEachNoteWithItsProductLinesUnderItsOwnHeader()
        {
            Report lReport = new TestDatabase(cGoodsReceived).Run("GoodsReceived", "GoodsReceivedReport", "2026-03-01", "2026-03-31", "true", "false", "0");

            // The report is expected to produce exactly one section; Single throws otherwise.
            string[][] lRows = lReport.Sections.Single().Rows.Select(Cells).ToArray();
            // Row 0 is the first note's data row. Discount 5 renders as R -5.00, and the
            // DiscountIncTax and DeliveryCostInclTax flags 1 and 0 render as Inclusive and
            // Exclusive.
            Assert.Equal(new[] { "GRV001", "INV-11", "R -5.00", "Inclusive", "R 10.00", "Exclusive", "Fresh Farms", "Main Store", "Sam Cook", "R 115.00" }, lRows[0].Skip(1).Take(10));
            // Tomatoes has no small-unit product, so that column is empty. Tax: 10 units x R 10 x
            // 15% = R 15.00, and the line total is R 100.00.
            Assert.Equal(new[] { "Tomatoes", "10 x Units", "", "R 10.00", "15%", "R 15.00", "R 100.00", "0 x Units" }, lRows[3].Take(8));
            // Row 6 is a header row repeated for the second note. The foreign-total column carries
            // the currency symbol.
            Assert.Equal(new[] { "Order Number", "Supplier", "Invoice Total (Incl.)($)" }, new[] { lRows[6][1], lRows[6][7], lRows[6][11] });
            // The foreign total is 287.50 x 0.05 = 14.375, shown rounded as $ 14.38.
            Assert.Equal(new[] { "GRV002", "Bev Co", "R 287.50", "$ 14.38" }, new[] { lRows[7][1], lRows[7][7], lRows[7][10], lRows[7][11] });
            // 2.5 bottles received split into 2 x 750 ml plus 0.5 x 750 = 375 ml, which is 1.5 x
            // 250 ml of the small-unit product. Tax and total use all 2.5 units: 250 x 15% = R
            // 37.50.
            Assert.Equal(new[] { "Red Wine", "2 x 750 ml", "1.5 x 250 ml", "R 37.50", "R 250.00", "1 x 750 ml" }, lRows[10].Take(3).Concat(lRows[10].Skip(5).Take(3)));
            // With the sixth argument false, variance notes stay out. The April note GRV003 stays
            // out because of the date range.
            Assert.DoesNotContain(lRows, r => r[1] == "SEMPER VARIANCE 1" || r[1] == "GRV003");

            lRows = new TestDatabase(cGoodsReceived, cSecondCurrency).Run("GoodsReceived", "GoodsReceivedReport", "2026-03-01", "2026-03-31", "true", "false", "0").Sections.Single().Rows.Select(Cells).ToArray();
            // GRV004 shows 230 x 0.06 = EUR 13.80, using its own symbol beside GRV002's $.
            Assert.Equal(new[] { "$ 14.38", "EUR 13.80" }, lRows.Where(r => r[1] == "GRV002" || r[1] == "GRV004").Select(r => r[11]));
        }

        [Fact]
        public void GoodsReceivedForOneUserWithVariancesTakesTheVarianceNoteOfThatUser()
        {
            // Compared with the first test, the sixth argument is true and the last argument is 7,
            // the UserID of Sam Cook.
            Report lReport = new TestDatabase(cGoodsReceived).Run("GoodsReceived", "GoodsReceivedReport", "2026-03-01", "2026-03-31", "true", "true", "7");

            // Column 9 holds the receiving user and column 1 the order number.
            Assert.Equal(new[] { "GRV001", "SEMPER VARIANCE 1" }, lReport.Sections.Single().Rows.Where(r => r.Cells[9].Text == "Sam Cook").Select(r => r.Cells[1].Text));
            Assert.DoesNotContain(lReport.Sections.Single().Rows, r => r.Cells[9].Text == "Lee Ward");
        }

        [Fact]
        public void GoodsReceivedPerCategoryTotalsExclTaxAndInclPerCategory()
        {
            Report lReport = new TestDatabase(cGoodsReceived).Run("GoodsReceivedPerCat", "GoodsReceivedPerCatReport", "2026-03-01", "2026-03-31", "false", "0");

            // TrimEnd drops the separators left by empty trailing cells, so rows without a foreign
            // total end at the incl. amount.
            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r)).TrimEnd('|')).ToArray();
            // Per category, returned units are netted: (2.5 - 1) x 100 = 150.00, tax 22.50 and
            // incl. 172.50. The foreign total is 172.50 x 0.05 = 8.625, shown as $ 8.63.
            Assert.Contains("05/03/2026 14:30:00|GRV002|INV-12|Bev Co|Bar|Lee Ward|R 150.00|R 22.50|R 172.50|$ 8.63", lRows);
            Assert.Contains("03/03/2026 10:00:00|GRV001|INV-11|Fresh Farms|Main Store|Sam Cook|R 100.00|R 15.00|R 115.00", lRows);
            Assert.Contains("Date Received|Order Number|Invoice Number|Supplier|Storage Area|Receiving User|Category Total (Excl.)|Tax Total|Category Total (Incl.)|Category Total (Incl.)($)", lRows);
            // Food totals: GRV001's 100.00 plus SEMPER VARIANCE 1's 4 x 10 = 40.00 gives 140.00,
            // with incl. 115 + 40 = 155.00.
            Assert.Contains("|||||Totals :|R 140.00|R 15.00|R 155.00", lRows);
            Assert.Contains("Total Delivery Charges|R 10.00", lRows);
            Assert.Contains("Total Discount|R -5.00", lRows);
            Assert.DoesNotContain(lRows, r => r.Contains("LORDALIA") || r.Contains("GRV003"));
        }

        [Fact]
        public void GoodsReceivedPerCategoryForOneCategoryLeavesTheOthersOut()
        {
            // The last argument 6 is the Beverages product type ID.
            Report lReport = new TestDatabase(cGoodsReceived).Run("GoodsReceivedPerCat", "GoodsReceivedPerCatReport", "2026-03-01", "2026-03-31", "true", "6");

            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r)).TrimEnd('|')).ToArray();
            Assert.Contains("05/03/2026 14:30:00|GRV002|INV-12|Bev Co|Bar|Lee Ward|R 150.00|R 22.50|R 172.50|$ 8.63", lRows);
            Assert.Contains("07/03/2026 08:00:00|LORDALIA VARIANCE 2|?|Bev Co|Bar|Lee Ward|R 100.00|R 0.00|R 100.00", lRows);
            Assert.DoesNotContain(lRows, r => r.Contains("Food") || r.Contains("Tomatoes") || r.Contains("GRV001"));
        }

        [Fact]
        public void GoodsReceivedPerSupplierTotalsTheNotesOfEachSupplier()
        {
            // The last argument 20 is the SupplierID of Fresh Farms.
            Report lReport = new TestDatabase(cGoodsReceived).Run("GoodsReceivedPerSupplier", "GoodsReceivedPerSupplierReport", "2026-03-01", "2026-03-31", "false", "20");

            // Skip(1) drops the first cell of each row. The last two rows are Fresh Farms' only
            // note and its totals.
            string[] lRows = lReport.Sections.Single().Rows.Select(r => string.Join("|", Cells(r).Skip(1))).ToArray();
            Assert.Equal(new[]
            {
                "GRV001|INV-11|R -5.00|Inclusive|R 10.00|Exclusive|Fresh Farms|Main Store|Sam Cook|R 100.00|R 15.00|R 115.00",
                "||||||||Totals :|R 100.00|R 15.00|R 115.00"
            }, lRows.Skip(lRows.Length - 2));
            Assert.DoesNotContain(lRows, r => r.Contains("Bev Co") || r.Contains("SEMPER"));

            // Supplier 0 is used here with both fixtures. Skip(10) keeps only the four amount
            // columns.
            lRows = new TestDatabase(cGoodsReceived, cSecondCurrency).Run("GoodsReceivedPerSupplier", "GoodsReceivedPerSupplierReport", "2026-03-01", "2026-03-31", "false", "0").Sections.Single().Rows.Select(r => string.Join("|", Cells(r).Skip(10))).ToArray();
            // Unlike the per-category report, the excl. total here is not netted for returns: 2.5
            // x 100 = 250.00.
            Assert.Equal(new[] { "Invoice Total (Excl.)|Tax Amount|Invoice Total (Incl.)|Invoice Total (Incl.)($)", "R 250.00|R 37.50|R 287.50|$ 14.38" }, lRows.Skip(1).Take(2));
            // Bev Co totals: 250.00 from GRV002 plus 100.00 from LORDALIA VARIANCE 2. The foreign
            // total stays $ 14.38 because that variance note has no currency.
            Assert.Contains("R 350.00|R 37.50|R 387.50|$ 14.38", lRows);
            Assert.Contains("R 200.00|R 30.00|R 230.00|EUR 13.80", lRows);
        }
    }
}
