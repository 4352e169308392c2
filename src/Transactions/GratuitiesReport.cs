/*
 * Builds a spreadsheet of gratuity transactions and converts it into a report: either the tips
 * paid within a date range or all tips still outstanding. A single method does the work. It
 * fetches the tips, writes a header, then walks the tips while tracking the current staff member,
 * a per-staff subtotal and a grand total. Whenever the name changes it closes the staff block and
 * groups it in the outline. When there are no tips it writes a single message cell instead.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DatabaseHandlers;
using TorteBex.ReportConverter;
using GarletorUtils;

namespace TorteBex.Transactions
{
    /// <summary>
    /// Gratuities Report
    /// </summary>
    public class GratuitiesReport
    {
        /// <summary>
        /// Excel object used to create the report
        /// </summary>
        private ClosedXML mExcelView;

        /// <summary>
        /// Gets the Gratuities Report
        /// </summary>
        /// <param name="pStartDate">Starting Date</param>
        /// <param name="pEndDate">Ending Date</param>
        /// <param name="pPaidGratuities">If Gratuities Have been Paid</param>
        /// <returns>Report Info</returns>
        public Report GetGratuityReport(DateTime pStartDate, DateTime pEndDate, bool pPaidGratuities)
        {
            // Init
            mExcelView = new ClosedXML("Gratuities Report");
            // The cursor fields live on the instance, so they are reset here to start a fresh
            // sheet.
            mCol = 1;
            mRow = 1;
            decimal staffTotTips = 0;
            decimal tipTot = 0;
            int startRow = 0;
            string staffMember = "";
            bool firstTime = true;
            string reportTopMessage = "";

            List<string> repDescription = new List<string>
            {
                "This report generates either a list of all outstanding gratuities to be paid, or a " +
                "list of gratuities that were paid between a user specified date, depending on the user's choice.",
                "The report lists the names of the staff members the gratuity is assigned to, the amounts, and " +
                "a total amount for all gratuities between that period or outstanding."
            };

            //get all gratuity transactions....
            List<GarletorUtils.Structs.TipInfo> tipTransactions = SdhTransaction.GetTipTransactions(pPaidGratuities, pPaidGratuities, pStartDate, pEndDate);
            // An empty list takes the else branch, which leaves reportTopMessage empty.
            if (tipTransactions.Count > 0)
            {
                //settings strings...
                if (pPaidGratuities)
                {
                    // Only the paid report names the date range in its title.
                    reportTopMessage = "Gratuities Report for gratuities paid from " + pStartDate.ToString("dd/MM/yyyy") + " to " +
                                       pEndDate.ToString("dd/MM/yyyy");
                }
                else
                {
                    reportTopMessage = "Gratuities Report for all outstanding gratuities to be paid";
                }

                // Where there is Gratuity Report Data then pass it to the Excel Creation
                mExcelView.setRowFontBold(mRow);
                // Header columns in order: Staff Member, Folio, Transaction ID, Date Effective,
                // Terminal, Amount. The post-increment on each title moves mCol to the next
                // column, which is why the subtotal and total code below can address Amount as
                // column 6.
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 22);
                mExcelView.setCellValue(mRow, mCol++, "Staff Member");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol++, "Folio");

                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 12);
                mExcelView.setCellValue(mRow, mCol++, "Transaction ID");

                mExcelView.setColFormat(mCol, "dd/MM/yyyy  HH:mm:ss");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 17);
                mExcelView.setCellValue(mRow, mCol++, "Date Effective");


                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 20);
                mExcelView.setCellValue(mRow, mCol++, "Terminal");

                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColWidth(mCol, 17);
                mExcelView.setCellValue(mRow, mCol++, "Amount");


                foreach (var tipInfo in tipTransactions)
                {
                    // Tips whose paid state differs from the requested one are skipped and count
                    // toward no total.
                    if (tipInfo.TipPaid == pPaidGratuities)
                    {
                        // A block ends whenever the name differs from the previous tip's name, so
                        // one person's tips must be adjacent to form a single block. The first tip
                        // only records the name, because there is no earlier block to close.
                        if (staffMember != tipInfo.StaffMember)
                        {
                            if (!firstTime)
                            {
                                // Example: with the header on row 1 and two tips for one person on
                                // rows 2 and 3, the subtotal goes on row 4 and rows 2 to 3 are
                                // grouped. Row 5 stays blank, and the next person's first tip
                                // lands on row 6.
                                mRow++;
                                mExcelView.setRowFontBold(mRow);
                                mExcelView.setCellValue(mRow, 1, staffMember);
                                mExcelView.setCellValue(mRow, 6, staffTotTips);

                                //group gratituies by staff member
                                mExcelView.group(startRow, mRow - 1);

                                staffTotTips = 0;
                                mRow++;
                            }
                            else
                            {
                                firstTime = false;
                            }
                            // startRow is mRow + 1 because mRow is incremented before each detail
                            // row is written.
                            startRow = mRow + 1;
                            staffMember = tipInfo.StaffMember;
                        }
                        //tally running total
                        tipTot += tipInfo.Amount;
                        staffTotTips += tipInfo.Amount;

                        mRow++;
                        mCol = 1;

                        // Where there are record details then fill in the details
                        mExcelView.setCellValue(mRow, mCol++, tipInfo.StaffMember);
                        // Folio shows the reservation ID when it is positive, otherwise the
                        // literal text n\a.
                        mExcelView.setCellValue(mRow, mCol++, tipInfo.ReservationID > 0 ? $"{tipInfo.ReservationID}" : @"n\a");
                        mExcelView.setCellValue(mRow, mCol++, tipInfo.TransactionID);

                        // Reapplies a date-only format to column 4 on every row, replacing the
                        // date-and-time format set by the header.
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                        mExcelView.setCellValue(mRow, mCol++, $"{tipInfo.DateEffective}");

                        mExcelView.setCellValue(mRow, mCol++, tipInfo.POSTerminal);
                        mExcelView.setCellValue(mRow, mCol++, tipInfo.Amount);
                    }
                }

                //no need to tally for last record as already tallying
                // Add final Staff Total
                mRow++;
                // Closes the last block the same way the loop does, since no name change follows
                // it.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow, 1, staffMember);
                mExcelView.setCellValue(mRow, 6, staffTotTips);

                //group final gratuities
                mExcelView.group(startRow, mRow - 1);
                // move to next row and add Excel final
                mRow++;
                // The second step leaves a blank row before the grand total.
                mRow++;
                mExcelView.setRowFontBold(mRow);
                // The label goes in column 5 and the grand total in column 6, under Amount.
                mExcelView.setCellValue(mRow, 5, pPaidGratuities ? "Total Paid" : "Total Outstanding");
                mExcelView.setCellValue(mRow, 6, tipTot);
                mExcelView.setColFormat(6, mExcelView.getCurrencyFormat());
            }
            else
            {
                //if no records found
                mExcelView.setColWidth(mCol, 50);
                // Puts the message in cell A1; mCol is still 1 here, so the widened column is the
                // one holding it.
                mExcelView.setCellValue(1, 1, "There are no " + (pPaidGratuities ? "gratuities paid for selected period." : "outstanding gratuities to be paid."));
            }

            // The converter receives the title built above, which is empty when there were no
            // tips.
            return Converter.ConvertFromExcel(mExcelView, reportTopMessage, repDescription, pStartDate, pEndDate);
        }

        #region Database Functions
        /// <summary>
        /// Int for Column
        /// </summary>
        private int mCol = 1;
        /// <summary>
        /// Int for Row
        /// </summary>
        private int mRow = 1;
        #endregion
    }
}
