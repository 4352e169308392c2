/*
 * Reads stock balances and product details. Both balance methods hand getBalance a filter built
 * from integer ids, which sums BalanceAvail over the matching goods-on-hand rows, optionally
 * limited to one storage area. Name, description and type lookups go to GarletorCache rather than
 * the database.
 */
using System.Data;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// Stock balances of products, in the products' base units (ml, mg or units), from the goods on hand.
    /// </summary>
    public static class SdhProducts
    {
        public static decimal GetCurrentBalanceInStorageArea(int pProductID, int pStorageAreaID)
        {
            return getBalance("ProductID = " + pProductID.ToString() + " AND StorageAreaID = " + pStorageAreaID.ToString());
        }

        public static decimal GetCurrentBalanceInAllStorageAreas(int pProductID)
        {
            return getBalance("ProductID = " + pProductID.ToString());
        }

        public static string GetProductTypeName(int pProductTypeID)
        {
            return GarletorCache.GetProductTypeNameFromProductTypeID(pProductTypeID);
        }

        public static string GetProductName(int pProductID)
        {
            SdhProduct lProduct = GarletorCache.GetProduct(pProductID);
            // A product the cache does not return gives an empty name, not null; the description
            // lookup below does the same.
            return lProduct == null ? "" : lProduct.Name;
        }

        public static string GetProductDescription(int pProductID)
        {
            SdhProduct lProduct = GarletorCache.GetProduct(pProductID);
            return lProduct == null ? "" : lProduct.Description;
        }

        public static SdhProduct GetProduct(int pProductID)
        {
            return GarletorCache.GetProduct(pProductID);
        }

        private static decimal getBalance(string pWhere)
        {
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT SUM(BalanceAvail) FROM GarletorGoodsOnHand WHERE " + pWhere));
            // SUM without GROUP BY yields one row even when no goods on hand match, so Rows[0]
            // exists; its value is then NULL.
            return Utils.SQLObjectGetDecimal(lTable.Rows[0][0]);
        }
    }
}
