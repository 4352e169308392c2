using System.Collections.Generic;
using System.Data;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// A product of the venue (GarletorProducts). Stock of a product measured in millilitres or milligrams is kept
    /// in those base units; SalesQuantity is the size of one unit of it in base units.
    /// </summary>
    public class SdhProduct
    {
        public int ProductID;
        public string Name;
        public string Description;
        public bool IsActive;
        public bool IsHidden;
        public int VenueID;
        public int ProductTypeID;
        public bool IsBulkProduct;
        public bool IsSmallProduct;
        public bool IsRecipe;
        public bool IsStockItem;
        public int MasterProductID;
        public int MeasurementTypeID;
        public decimal SalesQuantity;
        public int SmallUnitsProductID;
        public decimal CostPrice;
        public decimal CostPerc;
        public int? CategoryID2;
        public int? CategoryID3;
        public int? CategoryID4;
        public int? CategoryID5;
        public int SubCategoryID;
        public int SubCategoryID2;
        public int SubCategoryID3;
        public int SubCategoryID4;
        public int SubCategoryID5;

        /// <summary>
        /// How many base units (ml, mg or units) one unit of the product holds: a bulk product is counted by the litre
        /// or the kilogram, a measured product by its SalesQuantity.
        /// </summary>
        internal decimal baseUnitsPerUnit()
        {
            if (this.IsBulkProduct && this.MeasurementTypeID == (int)Enums.MeasurementTypes.Millilitres)
            {
                return 1000;
            }
            if (this.IsBulkProduct && this.MeasurementTypeID == (int)Enums.MeasurementTypes.Milligrams)
            {
                return 1000000;
            }
            return this.MeasurementTypeID > 0 && this.SalesQuantity > 0 ? this.SalesQuantity : 1;
        }

        /// <summary>
        /// The unit price of the product's latest delivery into stock (transfers between storage areas left out); 0 if it never came in.
        /// </summary>
        public static decimal GetProductLastPrice(int pProductID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ProductID", DBType = DbType.Int32, Value = pProductID } };
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(
                "SELECT TOP 1 UnitPrice FROM GarletorGoodsOnHand WHERE ProductID = @ProductID AND StockTransferID IS NULL ORDER BY DateTimeReceived DESC", lParams));
            return lTable.Rows.Count == 0 ? 0 : Utils.SQLObjectGetDecimal(lTable.Rows[0][0]);
        }

        /// <summary>
        /// The average unit price (excl.) the product was received at on goods-received notes; 0 if it never came in.
        /// </summary>
        public static decimal GetProductAveragePrice(int pProductID)
        {
            List<DBParam> lParams = new List<DBParam> { new DBParam { Name = "@ProductID", DBType = DbType.Int32, Value = pProductID } };
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT AVG(UnitPrice) FROM GarletorGoodsReceivedDetail WHERE ProductID = @ProductID", lParams));
            return Utils.SQLObjectGetDecimal(lTable.Rows[0][0]);
        }
    }
}
