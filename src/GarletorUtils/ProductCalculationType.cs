namespace GarletorUtils
{
    /// <summary>
    /// The amounts of a sale worked out from its price.
    /// </summary>
    public static class ProductCalculationType
    {
        /// <summary>
        /// A selling price excl. tax with the gross profit on pCostPrice; the price is already without tax, taxable or not.
        /// </summary>
        public static GarletorCache.CalculationType CalculateAmountsFromPriceExcl(decimal pPriceExcl, decimal pCostPrice, decimal pTaxPercentage, bool pIsTaxable)
        {
            return GarletorCache.CalculateAmountsFromPriceIncl(pPriceExcl, pCostPrice, pTaxPercentage, false);
        }
    }
}
