using System;
using System.Collections.Generic;
using System.Data;
using DatabaseHandlers;
using GarletorUtils.Structs;
using SBase;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// Recipe products and their ingredients (GarletorRecipeProducts). A recipe is a product; each version of its
    /// ingredients holds from its DateEffective until the next version.
    /// </summary>
    public static class Recipes
    {
        /// <summary>
        /// Every recipe product (only the active ones when pActiveOnly) with the ingredients it holds at pDate, by name.
        /// </summary>
        public static List<RecipeStruct> LoadAll(bool pActiveOnly, DateTime pDate)
        {
            string lSQL = "SELECT ProductID, Name, ProductTypeID FROM GarletorProducts WHERE IsRecipe = " + DatabaseHandler.SQLBoolean(true) + (pActiveOnly ? " AND IsActive = " + DatabaseHandler.SQLBoolean(true) : "") + " ORDER BY Name";
            List<RecipeStruct> lRecipes = new List<RecipeStruct>();
            foreach (DataRow lRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(lSQL)).Rows)
            {
                RecipeStruct lRecipe = new RecipeStruct
                {
                    RecipeID = Utils.SQLObjectGetId(lRow[0]),
                    Name = Utils.SQLObjectGetString(lRow[1]),
                    ProductTypeID = Utils.SQLObjectGetId(lRow[2]),
                    Products = new List<RecipeProductDetails>()
                };
                foreach (DataRow lLine in getLines(lRecipe.RecipeID, pDate).Rows)
                {
                    SdhProduct lProduct = GarletorCache.GetProduct(Utils.SQLObjectGetId(lLine[0]));
                    decimal lQty = Utils.SQLObjectGetDecimal(lLine[1]);
                    lRecipe.Products.Add(new RecipeProductDetails
                    {
                        ProductId = Utils.SQLObjectGetId(lLine[0]),
                        Qty = lQty,
                        Units = lProduct == null ? lQty : lQty / lProduct.baseUnitsPerUnit(),
                        CostPrice = lProduct == null ? 0 : lProduct.CostPrice
                    });
                }
                lRecipes.Add(lRecipe);
            }
            return lRecipes;
        }

        /// <summary>
        /// The ingredients of the recipe at pDate.
        /// </summary>
        public static int[] GetRecipeProductIDs(int pRecipeProductID, DateTime pDate)
        {
            DataTable lLines = getLines(pRecipeProductID, pDate);
            int[] lProductIDs = new int[lLines.Rows.Count];
            for (int i = 0; i < lProductIDs.Length; i++)
            {
                lProductIDs[i] = Utils.SQLObjectGetId(lLines.Rows[i][0]);
            }
            return lProductIDs;
        }

        /// <summary>
        /// How much of the ingredient, in its base units, one of the recipe holds at pDate; 0 when it holds none.
        /// </summary>
        public static decimal GetRecipeProductQty(int pRecipeProductID, int pIngredientProductID, DateTime pDate)
        {
            decimal lQty = 0;
            foreach (DataRow lLine in getLines(pRecipeProductID, pDate).Rows)
            {
                if (Utils.SQLObjectGetId(lLine[0]) == pIngredientProductID)
                {
                    lQty += Utils.SQLObjectGetDecimal(lLine[1]);
                }
            }
            return lQty;
        }

        /// <summary>
        /// ProductID and Qty of the recipe's version in force at pDate.
        /// </summary>
        private static DataTable getLines(int pRecipeProductID, DateTime pDate)
        {
            List<DBParam> lParams = new List<DBParam>
            {
                new DBParam { Name = "@RecipeID", DBType = DbType.Int32, Value = pRecipeProductID },
                new DBParam { Name = "@Date", DBType = DbType.DateTime, Value = pDate }
            };
            return HelperClass.GetDataSetTable(HelperClass.GetDataSet2("SELECT ProductID, Qty FROM GarletorRecipeProducts WHERE RecipeID = @RecipeID" +
                " AND DateEffective = (SELECT MAX(DateEffective) FROM GarletorRecipeProducts WHERE RecipeID = @RecipeID AND DateEffective <= @Date) ORDER BY ProductID", lParams));
        }
    }
}
