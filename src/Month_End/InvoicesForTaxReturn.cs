/*
 * Builds an invoice tax report as a spreadsheet and converts it into a Report.
 * GenerateInvoicesForTaxReturnReport creates a fresh sheet and resets the cursor.
 * getDetailedSumInvoices then writes the bold header row and picks the date filter. Next,
 * getTaxReturn runs one grouped query, writes a row per taxed result through addTaxRow and ends
 * with a totals row. All three share the sheet and the mRow/mCol cursor, so they must run in that
 * order, because the totals row finds its columns by counting back from where the last written row
 * left mCol.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;

namespace TorteBex.Month_End
{
    /// <summary>
    /// Keeps the sheet and write cursor in fields, so one instance builds one report at a time;
    /// each generate call replaces both.
    /// </summary>
    public class InvoicesForTaxReturn
    {
        /// <summary>
        /// Target sheet; created anew by each report call and filled by every other method.
        /// </summary>
        ClosedXML mExcelView;
        /// <summary>
        /// Next 1-based column to write; reset to 1 at the start of each row.
        /// </summary>
        int mCol;
        /// <summary>
        /// Next 1-based row to write; advanced after the header, after each data row and after the
        /// totals or empty message.
        /// </summary>
        int mRow;

        /// <summary>
        /// When both flags are set, pEffective wins and the issue date is filtered; pCreated is
        /// used only when pEffective is false. The description lines and date range travel with the
        /// sheet into the converter.
        /// </summary>
        public Report GenerateInvoicesForTaxReturnReport(DateTime pStartDate, DateTime pEndDate, bool pEffective, bool pCreated)
        {
            string lReportTitle = "Invoices";

            List<string> lDescription = new List<string>();
            String lReportType = "Invoices";
            lDescription.Add(lReportType);
            lDescription.Add("This report generates a list of all the invoices created, where either the effective or the created date of the invoices falls between the user specified time period.");
            lDescription.Add("Items are sorted according to invoice number.");
            lDescription.Add("The report displays invoice details such as the dates, the guest, all the amounts present on the invoices and the total.");

            // A new sheet per call, so repeated calls on the same instance never append to an
            // earlier report.
            mExcelView = new ClosedXML("TaxReturn");

            // Resetting the cursor here puts the header in row 1, column 1.
            mCol = 1;
            mRow = 1;

            getDetailedSumInvoices(pStartDate, pEndDate, pEffective, pCreated);

            return Converter.ConvertFromExcel(mExcelView, lReportTitle, lDescription, pStartDate, pEndDate);
        }

        void getDetailedSumInvoices(DateTime pStartDate, DateTime pEndDate, bool pEffective, bool pCreated)
        {
            // Chooses which invoice date the query's WHERE clause compares with @StartDate and
            // @EndDate; the string is spliced into the SQL in getTaxReturn.
            string lDateStr = "";
            if (pEffective)
            {
                lDateStr = " SdInvoices.IssueDate >=@StartDate AND SdInvoices.IssueDate <=@EndDate ";
            }
            else if (pCreated)
            {
                lDateStr = " SdInvoices.DateCreated >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            }

            //start table
            mCol = 1;

            mExcelView.setRowFontBold(mRow);
            mExcelView.setPageOrientation(true);
            // Each column is formatted first, then its header is written with mCol++, so the
            // format and caption land on the same column before the cursor moves on.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Inv. No.");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created By");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrival");

            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Departure");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 6);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Nights");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Guest");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Account");

            // Adds two room columns for selected venues, making 17 header columns instead of 15;
            // addTaxRow checks the same condition so data cells stay under the right captions.
            if (isCustomReport())
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Room Name");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "Room Description");
            }

            // Charges, Expenses, Payments and Tax use the sheet's currency format and right
            // alignment; Tax % stays a text column.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 11);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Charges");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 11);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Expenses");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 11);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Payments");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Tax %");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 11);
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Tax");

            // After the header, mRow is 2 and mCol is one past the Tax column: 16 normally, 18
            // with room columns. The totals row later relies on this position.
            mRow++;

            getTaxReturn(pStartDate, pEndDate, lDateStr);
        }

        /// <summary>
        /// True when the active venue's ID is in the fixed list. Header, data rows and each product
        /// row all ask again, so the layout stays consistent only while the active venue does not
        /// change during a report.
        /// </summary>
        bool isCustomReport()
        {
            var venues = new List<int>() { 5, 18237, 18506, 18524, 18516, 18495, 18507, 18509, 18508, 18525, 18494, 18514, 18537 };
            return venues.Contains(GarletorCache.ActiveVenue.VenueID);
        }

        /// <summary>
        /// Runs the query, turns each result row into a classified amount plus tax, writes the rows
        /// whose tax is non-zero and then a totals row or a no-data message.
        /// </summary>
        void getTaxReturn(DateTime pStartDate, DateTime pEndDate, string pDateStr)
        {
            // The three per-row amounts are reset on every iteration; the four totals only grow,
            // and only from rows that get written.
            Decimal lCharges = 0;
            Decimal lExpenses = 0;
            Decimal lPayments = 0;
            Decimal lTotalCharges = 0;
            Decimal lTotalExpenses = 0;
            Decimal lTotalPayments = 0;
            Decimal lTotalTax = 0;

            // Set by any returned row, even one with zero tax; if every row has zero tax, the
            // totals row is still written, showing zeros.
            bool lDataExists = false;


            try
            {
                // One result row per invoice and transaction group, with user first name,
                // reservation dates, guest as "Lastname - Firstname" and account name fetched by
                // subqueries. Cancelled transactions, cancelled invoice links and cancelled
                // invoices are excluded, and rows come out ordered by invoice ID. Contact and
                // account tables are named through GetSharedTableName.
                string lQuery = " SELECT " +
                                "SdInvoices.InvoiceID,SdInvoices.IssueDate,SdInvoices.DateCreated, " +
                                "(SELECT SdUsers.Firstname " +
                                "FROM SdUsers (NOLOCK) " +
                                "WHERE SdUsers.UserID=SdInvoices.UserID), " +

                                "SdInvoices.ReservationID," +
                                "(SELECT SdReservations.DateArrival " +
                                "FROM SdReservations (NOLOCK) " +
                                "WHERE SdReservations.ReservationID = SdInvoices.ReservationID), " +
                                "(SELECT SdReservations.DateDepart " +
                                "FROM SdReservations (NOLOCK) " +
                                "WHERE SdReservations.ReservationID = SdInvoices.ReservationID), " +
                                "( " +
                                "   SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname + ' - '  + " + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname) " +
                                "   FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) " +
                                "   WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".Contactid= (" +
                                "           SELECT SdReservations.ContactID " +
                                "           FROM SdReservations (NOLOCK) " +
                                "           WHERE SdReservations.ReservationID = SdInvoices.ReservationID) " +
                                "),( " +
                                "SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) " +
                                "WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdInvoices.AccountID" +
                                ") AS Account, " +

                                "SdTransactions.ProductID, SdTransactions.LevyID, " +
                                "SdTransactions.ExpenseTypeID, SdTransactions.PaymentTypeID, " +
                                "SUM(SxInvoiceTransaction.Amount), SUM(SdTransactions.Amount), " +
                                "SUM(SdTransactions.Tax1),SUM(SdTransactions.Tax2),SUM(SdTransactions.Tax3),SUM(SdTransactions.Tax4),SUM(SdTransactions.Tax5)," +
                                "SdTransactions.Tax1Perc,SdTransactions.Tax2Perc,SdTransactions.Tax3Perc,SdTransactions.Tax4Perc,SdTransactions.Tax5Perc" +
                                " FROM SdTransactions " +
                                " (NOLOCK) INNER JOIN " + "SxInvoiceTransaction (NOLOCK) ON SdTransactions.TransactionID = SxInvoiceTransaction.TransactionID " +
                                "INNER JOIN " + "SdInvoices (NOLOCK) ON SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
                                "WHERE " +
                                pDateStr +
                                " AND SdTransactions.Cancel_TransactionID IS NULL AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " AND SdInvoices.IsCancelled = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
                                "GROUP BY SdInvoices.InvoiceID, SdInvoices.IssueDate," +
                                "SdInvoices.DateCreated, SdInvoices.UserID, SdInvoices.ReservationID, SdInvoices.AccountID," +
                                "SdTransactions.ProductID, SdTransactions.LevyID," +
                                "SdTransactions.ExpenseTypeID, SdTransactions.PaymentTypeID,SxInvoiceTransaction.Amount," +
                                "SdTransactions.Amount," +
                                "SdTransactions.Tax1Perc,SdTransactions.Tax2Perc,SdTransactions.Tax3Perc,SdTransactions.Tax4Perc,SdTransactions.Tax5Perc,"+
                                "SdTransactions.Tax1,SdTransactions.Tax2,SdTransactions.Tax3,SdTransactions.Tax4,SdTransactions.Tax5 "+
                                "ORDER BY " +
                                "SdInvoices.InvoiceID";

                List<DBParam> l_params = new List<DBParam>();
                DBParam dbp = new DBParam();

                // Start is midnight of the start day.
                dbp.Name = "@StartDate";
                dbp.DBType = DbType.DateTime;
                dbp.Value = pStartDate.Date;
                l_params.Add(dbp);
                dbp = new DBParam();

                dbp.Name = "@EndDate";
                dbp.DBType = DbType.DateTime;
                // Extends the end to the last second of the end day so the whole day is included,
                // e.g. an end of 31 March becomes 31 March 23:59:59.
                dbp.Value = pEndDate.Date.AddDays(1).AddSeconds(-1);
                l_params.Add(dbp);


                DataTable lDataTable = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lQuery, l_params));

                foreach (DataRow lData in lDataTable.Rows)
                {
                    lDataExists = true;

                    // The indexes follow the SELECT order: 0–8 invoice, user, reservation, guest
                    // and account; 9–12 the four type IDs; 13 the invoice-link amount; 14 the
                    // transaction amount; 15–19 the five tax sums; 20–24 the five tax percentages.
                    int lInvoiceID = SBase.Utils.SQLObjectGetId(lData[0]);
                    DateTime lEffective = SBase.Utils.SQLObjectGetDateTime(lData[1]);
                    DateTime lCreated = SBase.Utils.SQLObjectGetDateTime(lData[2]);
                    string lCreatedBy = SBase.Utils.SQLObjectGetString(lData[3]);

                    int lReservationID = SBase.Utils.SQLObjectGetId(lData[4]);
                    DateTime lArrival = SBase.Utils.SQLObjectGetDateTime(lData[5]);
                    DateTime lDeparture = SBase.Utils.SQLObjectGetDateTime(lData[6]);

                    // An empty guest name is shown as "POS", and an empty account name is shown as
                    // "Guest".
                    string lGuest = SBase.Utils.SQLObjectGetString(lData[7]) == "" ? "POS" : SBase.Utils.SQLObjectGetString(lData[7]);
                    string lAccount = SBase.Utils.SQLObjectGetString(lData[8]) == "" ? "Guest" : SBase.Utils.SQLObjectGetString(lData[8]);

                    int lProductID = SBase.Utils.SQLObjectGetId(lData[9]);
                    int lLevyID = SBase.Utils.SQLObjectGetId(lData[10]);

                    int lExpenseID = SBase.Utils.SQLObjectGetId(lData[11]);
                    int lPaymentID = SBase.Utils.SQLObjectGetId(lData[12]);

                    // Only the invoice-link amount (13), the first tax sum (15) and the first tax
                    // percentage (20) are kept; the other reads have no effect on the output.
                    Decimal lInvoiceTotal = SBase.Utils.SQLObjectGetDecimal(lData[13]);
                    SBase.Utils.SQLObjectGetDecimal(lData[14]);
                    Decimal lTransactionTotalTax = SBase.Utils.SQLObjectGetDecimal(lData[15]);
                    SBase.Utils.SQLObjectGetDecimal(lData[16]);
                    SBase.Utils.SQLObjectGetDecimal(lData[17]);
                    SBase.Utils.SQLObjectGetDecimal(lData[18]);
                    SBase.Utils.SQLObjectGetDecimal(lData[19]);
                    double lTaxPerc = SBase.Utils.SQLGetDouble(lData[20]);
                    SBase.Utils.SQLGetDouble(lData[21]);
                    SBase.Utils.SQLGetDouble(lData[22]);
                    SBase.Utils.SQLGetDouble(lData[23]);
                    SBase.Utils.SQLGetDouble(lData[24]);

                    string roomName = "", roomDescription = "";

                    // Each row's amount goes into exactly one column, so the other two must be
                    // zeroed first.
                    lCharges = 0;
                    lExpenses = 0;
                    lPayments = 0;

                    // The first positive ID wins, checked in order: product, levy, expense,
                    // payment. Products and levies both count as charges. A row with none of these
                    // IDs keeps all three amounts at zero.
                    if (lProductID > 0)
                    {
                        lCharges = lInvoiceTotal;

                        // Room name and description are filled only for selected venues and only
                        // when the product is accommodation; otherwise they stay empty.
                        if (isCustomReport() && GarletorCache.IsAccommodation(lProductID))
                        {
                            var product = SdhProducts.GetProduct(lProductID);
                            roomName = product.Name;
                            roomDescription = product.Description;
                        }
                    }
                    else if (lLevyID > 0)
                    {
                        lCharges = lInvoiceTotal;
                    }
                    else if (lExpenseID > 0)
                    {
                        lExpenses = lInvoiceTotal;
                    }
                    else if (lPaymentID > 0)
                    {
                        lPayments = lInvoiceTotal;
                    }

                    // Rows with zero first-tax sum are neither written nor added to the totals, so
                    // the totals always match the listed rows.
                    if (lTransactionTotalTax != 0)
                    {
                        addTaxRow(lInvoiceID, lEffective, lCreated, lCreatedBy, lReservationID, lArrival, lDeparture, lGuest, lAccount, roomName, roomDescription, lCharges, lExpenses, lPayments, lTaxPerc, lTransactionTotalTax);

                        lTotalTax = lTotalTax + lTransactionTotalTax;
                        lTotalCharges = lTotalCharges + lCharges;
                        lTotalExpenses = lTotalExpenses + lExpenses;
                        lTotalPayments = lTotalPayments + lPayments;
                    }
                }

                // The totals row reuses the cursor left by the last written row, or by the header
                // when no row had tax.
                if (lDataExists)
                {
                    mExcelView.setRowFontBold(mRow);

                    mExcelView.setCellValue(mRow, 1, "Total");
                    // With mCol at 16, the totals go to columns 11 (Charges), 12 (Expenses), 13
                    // (Payments) and 15 (Tax); Tax % at 14 is left blank. With room columns, mCol
                    // is 18 and each shifts by two.
                    mExcelView.setCellValue(mRow, mCol - 5, lTotalCharges.ToString());
                    mExcelView.setCellValue(mRow, mCol - 4, lTotalExpenses.ToString());
                    mExcelView.setCellValue(mRow, mCol - 3, lTotalPayments.ToString());
                    mExcelView.setCellValue(mRow, mCol - 1, lTotalTax.ToString());
                    mRow++;
                }
                else
                {
                    // Written in column 1 of the row after the header when the query returned
                    // nothing.
                    mExcelView.setCellValue(mRow++, 1, "No Values were returned.");
                }
            }
            catch (Exception e)
            {
                // Rewraps any failure with the same message and keeps the original as the inner
                // exception.
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Writes one data row at mRow in header order, then moves mRow down one. mCol ends one
        /// past the Tax column, which the totals row in getTaxReturn depends on.
        /// </summary>
        void addTaxRow(int invoiceID, DateTime issueDate, DateTime dateCreated, string user, int reservationID, DateTime dateArrival, DateTime dateDepart, string guest, string account, string rmName, string rmDesc, decimal charges, decimal expenses, decimal payments, double taxPerc, decimal taxAmount)
        {
            mCol = 1;

            mExcelView.setCellValue(mRow, mCol++, invoiceID);
            // Dates are written as ToString text, so their display follows the current culture's
            // format.
            mExcelView.setCellValue(mRow, mCol++, issueDate.ToString());
            mExcelView.setCellValue(mRow, mCol++, dateCreated.ToString());
            mExcelView.setCellValue(mRow, mCol++, user);
            // The Folio cell shows the reservation ID, left blank when it is zero or negative.
            mExcelView.setCellValue(mRow, mCol++, reservationID <= 0 ? "" : reservationID.ToString());

            // If either date equals SqlDateTime.MinValue, it is treated as missing, and all three
            // stay columns (Arrival, Departure, Nights) are blanked so the later cells keep their
            // positions.
            if (dateArrival != System.Data.SqlTypes.SqlDateTime.MinValue.Value && dateDepart != System.Data.SqlTypes.SqlDateTime.MinValue.Value)
            {
                mExcelView.setCellValue(mRow, mCol++, dateArrival.ToString());
                mExcelView.setCellValue(mRow, mCol++, dateDepart.ToString());
                // Nights counts whole days only, e.g. arrival 1 March and departure 4 March gives
                // 3; any part-day remainder is dropped.
                mExcelView.setCellValue(mRow, mCol++, (dateDepart - dateArrival).Days.ToString());
            }
            else
            {
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
                mExcelView.setCellValue(mRow, mCol++, "");
            }

            mExcelView.setCellValue(mRow, mCol++, guest);
            mExcelView.setCellValue(mRow, mCol++, account);

            // Must match the header's room columns, or every amount after this point would shift
            // by two columns.
            if (isCustomReport())
            {
                mExcelView.setCellValue(mRow, mCol++, rmName);
                mExcelView.setCellValue(mRow, mCol++, rmDesc);
            }

            mExcelView.setCellValue(mRow, mCol++, charges.ToString());
            mExcelView.setCellValue(mRow, mCol++, expenses.ToString());
            mExcelView.setCellValue(mRow, mCol++, payments.ToString());
            mExcelView.setCellValue(mRow, mCol++, taxPerc.ToString());
            // Post-increments move to the next row and leave mCol past the last column in one
            // step.
            mExcelView.setCellValue(mRow++, mCol++, taxAmount.ToString());
        }
    }
}
