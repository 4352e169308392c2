/*
 * Builds a spreadsheet of active reservations whose whole stay falls between two dates, with each
 * one's accommodation charges, optional conference charges, payments and the share of charges
 * those payments cover, then turns it into a Report. The one public method writes a bold header
 * row, runs one parameterised SQL query, writes one sheet row per result row, adds a bold totals
 * row, and hands the ClosedXML sheet to Converter.ConvertFromExcel. The charge and payment column
 * numbers are recorded while the header is written, because the per-row and total percentage
 * formulas are built from those cells' names. Turning on the conference option adds one column,
 * which moves every later column right by one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DatabaseHandlers;
using System.Windows.Forms;
using System.Data;
using GarletorUtils.Structs;
using TorteBex.ReportConverter;

namespace TorteBex.Reservations
{
    /// <summary>
    /// The sheet and a row/column cursor are fields, so every write goes through mRow and mCol and
    /// each step moves the cursor on for the next.
    /// </summary>
    public class ReservationByPayPercentage
    {
        private ClosedXML mExcelView;
        /// <summary>
        /// Counts columns from 1 and is set back to 1 at the start of the header and of each data
        /// row.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Not set before the header; on a new instance it starts at 0, so the first increment puts
        /// the header on row 1.
        /// </summary>
        private int mRow;

        /// <summary>
        /// Lists only reservations arriving on or after pStartDate and departing on or before
        /// pEndDate. mInclConfRes adds the Conference Charge column and lets conference
        /// reservations into the query. A failure is rethrown wrapped. A null result table leaves a
        /// sheet with just the header.
        /// </summary>
        public Report ReservationByPayPercentageReport(DateTime pStartDate, DateTime pEndDate, bool mInclConfRes)
        {
            string lReportName;
            List<string> lDescription = new List<string>();

            lReportName = "Payment Percentage";

            lDescription.Add("Payment Percentage");
            lDescription.Add("This report lists all reservations with payment percentage dates specified by the user.");

            // A new sheet is made on every call, replacing any sheet from an earlier call on the
            // same instance.
            mExcelView = new ClosedXML("Payment Percentage");

            int lFirstRowItems = 0;
            int lLastRowItems = 0;
            int lAccomColNo = 0;
            int lConfColNo = 0;
            int lPaymentColNo = 0;
            string lCalcString = "";
            string lDiviString = "";

            try
            {
                mExcelView.setPageOrientation(false);
                mCol = 1;
                mRow++;
                mExcelView.setRowFontBold(mRow);

                mExcelView.setColWidth(mCol, 8);
                mExcelView.setCellValue(mRow, mCol, "Folio");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 8);
                mExcelView.setCellValue(mRow, mCol, "Room");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol, "Room Type");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColFormatText(mCol);
                mExcelView.setCellValue(mRow, mCol, "Booked By");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Pay Responsebility");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 20);
                mExcelView.setCellValue(mRow, mCol, "Guest");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Group");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 12);
                mExcelView.setCellValue(mRow, mCol, "Number of rooms");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol, "Created");
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 13);
                mExcelView.setCellValue(mRow, mCol, "Arrival");
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 13);
                mExcelView.setCellValue(mRow, mCol, "Departure");
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 8);
                mExcelView.setCellValue(mRow, mCol, "Pax");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                // Twelve columns come before it, so Accom Charge is always column 13. Its number
                // is kept because the formulas refer to it by cell name.
                lAccomColNo = mCol;
                mExcelView.setColWidth(mCol, 13);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setCellValue(mRow, mCol, "Accom Charge");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                if (mInclConfRes)
                {
                    // Column 14 when present. Every later column moves right by one.
                    lConfColNo = mCol;
                    mExcelView.setColWidth(mCol, 13);
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol, "Conference Charge");
                    mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);
                }

                // Payment is column 14 without the conference column and 15 with it.
                lPaymentColNo = mCol;
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 13);
                mExcelView.setCellValue(mRow, mCol, "Payment");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 10);
                // This column holds a formula rather than a value. The percent format shows a
                // result of 0.5 as 50.00%.
                mExcelView.setColFormat(mCol, "0.00%");
                mExcelView.setCellValue(mRow, mCol, "Payment %");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mExcelView.setColWidth(mCol, 30);
                mExcelView.setCellValue(mRow, mCol, "Remarks");
                mExcelView.setColAlignment(mCol++, HorizontalAlignment.Left);

                mCol = 1;
                mRow++;

                #region Main query

                StringBuilder lSql = new StringBuilder();

                // The data loop reads these fields by position (0 to 15), so adding, removing or
                // reordering fields means changing the indexes used below.
                lSql.Append(" SELECT SdReservations.ReservationID");
                lSql.Append(",SdlProducts.Name");
                // A conference reservation shows its group name in the Room Type column instead of
                // the product type description.
                lSql.Append(",case when SdReservations.IsConference = 1 then SdReservations.GroupName else SdlProductTypes.Description end");
                // Becomes Booked By. It is '< Guest >' when there is no Other_AccountID or no
                // matching account.
                lSql.Append(",ISNULL((SELECT " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdReservations.Other_AccountID), '< Guest >')");
                // Becomes Pay Responsebility. It uses the agent account and falls back to '< Guest
                // >' in the same way.
                lSql.Append(",ISNULL((SELECT " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorUtils.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdReservations.Agent_AccountID),  '< Guest >')");
                lSql.Append(",C1.FirstName + ' ' + C1.LastName");
                lSql.Append(",SdReservations.GroupName");
                // A group master with ChargeMaster set counts every reservation whose
                // Group_ReservationID points to it, itself included. For example, a master and two
                // members all carrying the master's ID give 3. Any other row gives 1.
                lSql.Append(",case when (SdReservations.Group_ReservationID = SdReservations.ReservationID AND SdReservations.ChargeMaster = " + DatabaseHandler.SQLBoolean(true) + ") then (SELECT COUNT (*) FROM SdReservations R (NOLOCK) WHERE R.Group_ReservationID = SdReservations.ReservationID) else 1 end ");
                lSql.Append(",SdReservations.DateCreated");
                lSql.Append(",SdReservations.DateArrival");
                lSql.Append(",SdReservations.DateDepart");
                // For a charge master in a group, pax is the sum of adults and all three child
                // counts over every reservation sharing its Group_ReservationID. Any other row
                // uses only its own counts.
                lSql.Append(",(CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(X.Adults + X.Child1 + X.Child2 + X.Child3) FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdReservations") + " X WHERE X.Group_ReservationID = SdReservations.Group_ReservationID ) ELSE   (SdReservations.Adults + SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3) END)");
                // For Accom charges
                lSql.Append(",isnull((SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID = SdReservations.ReservationID AND SdTransactions.PaymentTypeID IS NULL AND SdTransactions.ExpenseTypeID IS NULL AND SdTransactions.Cancel_TransactionID IS NULL AND (((SELECT SdlProducts.ProductTypeID FROM SdlProducts(NOLOCK) WHERE SdlProducts.ProductID = SdTransactions.ProductID) IN (SELECT SdlProductTypes.ProductTypeID FROM SdlProductTypes(NOLOCK) WHERE SdlProductTypes.ProductTypeType = 0)) OR SdTransactions.LevyID IS NOT NULL)),0)");
                // For Conf charges
                lSql.Append(",isnull((SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID = SdReservations.ReservationID AND SdTransactions.PaymentTypeID IS NULL AND SdTransactions.ExpenseTypeID IS NULL AND SdTransactions.Cancel_TransactionID IS NULL AND((SELECT SdlProducts.ProductTypeID FROM SdlProducts(NOLOCK) WHERE SdlProducts.ProductID = SdTransactions.ProductID) IN (SELECT SdlProductTypes.ProductTypeID FROM SdlProductTypes(NOLOCK) WHERE SdlProductTypes.ProductTypeType = 2))),0)");
                // Payments are uncancelled transactions with a payment type, summed with no
                // product filter. The result is 0 when there are none.
                lSql.Append(", isnull((SELECT SUM(SdTransactions.Amount) FROM SdTransactions (NOLOCK) WHERE SdTransactions.ReservationID = SdReservations.ReservationID AND SdTransactions.PaymentTypeID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL),0)");
                lSql.Append(",SdReservations.Remarks");

                lSql.Append(" FROM SdReservations (NOLOCK)");
                lSql.Append(" INNER JOIN " + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") + " C1 (NOLOCK) ON C1.ContactID = SdReservations.ContactID");
                lSql.Append(" LEFT JOIN SdlProducts (NOLOCK) ON SdReservations.ProductID = SdlProducts.ProductID");
                lSql.Append(" LEFT JOIN SdlProductTypes (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID");
                // The stay has to lie wholly inside the range. Inactive reservations,
                // conference-room bookings and contacts with the last name 'Out of Service' are
                // left out.
                lSql.Append(" WHERE SdReservations.DateArrival >= @StartDate AND SdReservations.DateDepart <= @EndDate AND SdReservations.IsActive = " + DatabaseHandler.SQLBoolean(true) + " AND SdReservations.IsConfRoom = " + DatabaseHandler.SQLBoolean(false) + " AND C1.Lastname != 'Out of Service' ");
                lSql.Append(" AND ((SdReservations.Group_ReservationID IS NULL OR (SdReservations.ReservationID = SdReservations.Group_ReservationID AND SdReservations.ChargeMaster = " + DatabaseHandler.SQLBoolean(true) + ")) OR (SdReservations.Group_ReservationID IS NULL OR (SdReservations.Group_ReservationID IS NOT NULL AND SdReservations.ChargeMaster = " + DatabaseHandler.SQLBoolean(false) + ")))");

                // A reservation linked to a conference is kept only if it is not in a group or is
                // its group's master.
                lSql.Append(" AND (SdReservations.Conf_ReservationID IS NULL OR SdReservations.Group_ReservationID IS NULL OR SdReservations.ReservationID = SdReservations.Group_ReservationID)");
                if (!mInclConfRes)
                {
                            // With the conference option off, conference reservations are dropped
                            // as well as the column.
                            lSql.Append(" AND SdReservations.IsConference = " + DatabaseHandler.SQLBoolean(false));                   
                }
                lSql.Append(" ORDER BY SdReservations.ReservationID");

                // Set parameters
                List<DBParam> lParamList = new List<DBParam>();
                // The dates are passed as typed DateTime parameters, not written into the SQL
                // text.
                DBParam lStartDateParam = new DBParam();
                lStartDateParam.Name = "@StartDate";
                lStartDateParam.DBType = System.Data.DbType.DateTime;
                lStartDateParam.Value = pStartDate;
                lParamList.Add(lStartDateParam);

                // Set parameters
                DBParam lEndDateParam = new DBParam();
                lEndDateParam.Name = "@EndDate";
                lEndDateParam.DBType = System.Data.DbType.DateTime;
                lEndDateParam.Value = pEndDate;
                lParamList.Add(lEndDateParam);

                #endregion


                // When the helper returns no table, the data rows and the totals row are both
                // skipped.
                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSql.ToString(), lParamList));
                if (dt != null)
                {
                    // The first data row is kept as the top of the SUM ranges in the totals row.
                    lFirstRowItems = mRow;
                    foreach (DataRow lRow in dt.Rows)
                    {
                        mCol = 1;
                        // Fields 0 to 11 go in order into columns 1 to 12 (Folio through Pax), and
                        // field 12 goes into Accom Charge.
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(lRow[0]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[1]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[2]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[3]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[4]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[5]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[6]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[7]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[8]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[9]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[10]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[11]));
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[12])); // Accom Charge

                        // Field 13 is always in the query but is written only when its column
                        // exists. This keeps the later field indexes fixed.
                        if (mInclConfRes)
                        {
                            mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[13]));
                        }
                        decimal decPayment = SBase.Utils.SQLObjectGetDecimal(lRow[14]);
                        // A zero payment is written as the text "0.00". Any other amount is
                        // written as the decimal's string.
                        mExcelView.setCellValue(mRow, mCol++, (decPayment == 0 ? "0.00" : decPayment.ToString()));


                        // This row's Payment and Accom Charge cells are named for the formula.
                        // With conference charges, the divisor becomes the sum of the Conference
                        // and Accom cells in brackets.
                        lDiviString = mExcelView.getCellName(mRow, lPaymentColNo);
                        lCalcString = mExcelView.getCellName(mRow, lAccomColNo);

                        if (mInclConfRes)
                        {
                            lCalcString = "(" + mExcelView.getCellName(mRow, lConfColNo) + "+" + mExcelView.getCellName(mRow, lAccomColNo) + ")";
                        }

                        // The formula gives 0 when payment or charges are zero, which avoids
                        // dividing by zero. Otherwise it gives payment divided by charges,
                        // negated. For example, Payment -500 against Accom 1000 gives
                        // (-500/1000)*-1 = 0.5, shown as 50.00%.
                        String lCalcult = ("=IF(SUM(" + lDiviString + " = 0),0, IF(SUM(" + lCalcString + " = 0),0,SUM((" + lDiviString + " / " + lCalcString + ") * -1)))").ToString();
                        mExcelView.setCellSumFormula1(mRow, mCol++, lCalcult);

                        // Remarks (field 15) follows the Payment % column. The two empty strings
                        // after it fill the next two cells.
                        mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lRow[15]));
                        mExcelView.setCellValue(mRow, mCol++, "");
                        mExcelView.setCellValue(mRow, mCol++, "");

                        mRow++;

                    }
                    // mRow has already moved past the last data row, so the row before it closes
                    // the SUM ranges. The totals go on the current mRow.
                    lLastRowItems = mRow - 1;

                    mExcelView.setCellAlignment(mRow, mCol, HorizontalAlignment.Left);
                    mExcelView.setRowFontBold(mRow);

                    // The label goes in column 12 (Pax) so that the sums start at Accom Charge in
                    // column 13.
                    mCol = 12;
                    mExcelView.setCellValue(mRow, mCol++, "Total");
                    // Totals the Accom Charge column from the first to the last data row.
                    mExcelView.setCellSumFormula1(mRow, mCol, "=SUM(" + mExcelView.getCellName(lFirstRowItems, mCol) + ":" + mExcelView.getCellName(lLastRowItems, mCol) + ")");
                    mCol++;
                    if (mInclConfRes)
                    {
                        // Conference total, only when that column exists.
                        mExcelView.setCellSumFormula1(mRow, mCol, "=SUM(" + mExcelView.getCellName(lFirstRowItems, mCol) + ":" + mExcelView.getCellName(lLastRowItems, mCol) + ")");
                        mCol++;
                    }
                    // Payment total, in whichever column Payment landed.
                    mExcelView.setCellSumFormula1(mRow, mCol, "=SUM(" + mExcelView.getCellName(lFirstRowItems, mCol) + ":" + mExcelView.getCellName(lLastRowItems, mCol) + ")");
                    mCol++;

                    lDiviString = mExcelView.getCellName(mRow, lPaymentColNo);
                    lCalcString = mExcelView.getCellName(mRow, lAccomColNo);
                    if (mInclConfRes)
                    {
                        lCalcString = "(" + mExcelView.getCellName(mRow, lConfColNo) + "+" + mExcelView.getCellName(mRow, lAccomColNo) + ")";
                    }

                    // The total percentage uses the same sign rule, applied to the totals row's
                    // cells. For example, total payments of -3000 against charges of 4000 give
                    // 0.75. It gives 0 when charges total zero.
                    String lPaymentPerc = "=IF(" + lCalcString + "=0, 0, SUM(" + lDiviString + "/" + lCalcString + ") * -1)";
                    mExcelView.setCellSumFormula1(mRow, mCol, lPaymentPerc);
                }
            }
            catch (Exception ex)
            {
                // The original exception stays as the inner exception under the same message.
                throw new Exception(ex.Message, ex);
            }

            // The sheet is converted together with the report name, the description lines and the
            // requested date range.
            return Converter.ConvertFromExcel(mExcelView, lReportName, lDescription, pStartDate, pEndDate);
        }
    }
}
