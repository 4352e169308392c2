using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using DatabaseHandlers;
using TorteBex;

namespace GarletorUtils
{
    /// <summary>
    /// The daily selling prices (tax included) of one rate for one month, per product (SdMonthRates).
    /// </summary>
    public class SdhMonthRates
    {
        /// <summary>
        /// The prices of one product: mUnit[day - 1] is the price on that day of the month.
        /// </summary>
        public class RateVal
        {
            public int mProductID;
            public decimal[] mUnit;
        }

        public IEnumerable<RateVal> mRateVals;

        /// <summary>
        /// Reads the active prices of rate pRateNameID for the month; false when there are none.
        /// </summary>
        public bool Load(int pRateNameID, int pMonth, int pYear)
        {
            DataTable lTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT ProductID, Unit FROM SdMonthRates WHERE IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND RateNameID = " + pRateNameID.ToString() +
                " AND MonthVal = " + pMonth.ToString() + " AND YearVal = " + pYear.ToString()));
            List<RateVal> lRateVals = new List<RateVal>();
            foreach (DataRow lRow in lTable.Rows)
            {
                decimal[] lUnit = new decimal[31];
                string[] lPrices = SBase.Utils.SQLObjectGetString(lRow[1]).Split(',');
                for (int i = 0; i < lUnit.Length && i < lPrices.Length; i++)
                {
                    decimal.TryParse(lPrices[i].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out lUnit[i]);
                }
                lRateVals.Add(new RateVal { mProductID = SBase.Utils.SQLObjectGetId(lRow[0]), mUnit = lUnit });
            }
            this.mRateVals = lRateVals;
            return lRateVals.Count > 0;
        }
    }
}
