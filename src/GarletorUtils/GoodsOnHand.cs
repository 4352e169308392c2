using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The goods on hand: what is left of each delivery or transfer into a storage area, at its unit price (GarletorGoodsOnHand).
    /// </summary>
    public static class GoodsOnHand
    {
        /// <summary>
        /// Per product, the cost of its goods on hand in the storage area and the average cost per unit. Balances are kept
        /// in base units and priced per unit of the product. Every product asked for is in the result.
        /// </summary>
        public static IDictionary<int, ProductCostPrices> GetCostPricesForProducts(List<int> pProductIDs, int pStorageAreaID)
        {
            Dictionary<int, ProductCostPrices> lPrices = new Dictionary<int, ProductCostPrices>();
            foreach (int lProductID in pProductIDs)
            {
                DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT SUM(BalanceAvail * UnitPrice), SUM(BalanceAvail) FROM GarletorGoodsOnHand WHERE BalanceAvail > 0 AND ProductID = " +
                    lProductID.ToString() + " AND StorageAreaID = " + pStorageAreaID.ToString()));
                decimal lValue = Utils.SQLObjectGetDecimal(lTable.Rows[0][0]);
                decimal lBalance = Utils.SQLObjectGetDecimal(lTable.Rows[0][1]);
                SdhProduct lProduct = GarletorCache.GetProduct(lProductID);
                decimal lBaseUnits = lProduct == null ? 1 : lProduct.baseUnitsPerUnit();
                lPrices[lProductID] = new ProductCostPrices
                {
                    TotalCostPrice = lValue / lBaseUnits,
                    AverageCostPrice = lBalance == 0 ? 0 : lValue / lBalance
                };
            }
            return lPrices;
        }
    }
}
