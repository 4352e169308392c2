/*
 * Builds the aged debtor report, listing unpaid invoices grouped by debtor, as a spreadsheet and
 * converts it into a Report. AgedAnalysisInvoicesReport creates the sheet and starts the row and
 * column cursors at 1. AgedAnalInvoices then writes one block per debtor: a header, one row per
 * invoice with a non-zero balance, and a totals row. Each of these rows also gets a sort key in a
 * spare column after the data. When all blocks are written, PrintGrandAgedInvoiceTotals sorts the
 * sheet on that key, deletes the key column, and appends grand totals. The helpers share the
 * mRow/mCol cursors and the m* running totals, so they must run in this order on one instance.
 */
using ClosedXML;
using TorteBex.ReportConverter;
using GarletorUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GarletorUtils.Structs;
namespace TorteBex.Debtors
{
    public class AgedAnalysisInvoices
    {
        /// <summary>
        /// Sheet that receives every cell; it is created once per report run.
        /// </summary>
        ClosedXML mExcelView;
        /// <summary>
        /// Write cursors shared by every helper. Each helper writes at mRow and leaves mRow
        /// pointing at the next free row, or expects its caller to advance it.
        /// </summary>
        int mCol;
        int mRow;
        /// <summary>
        /// Account object created once with -1 and reloaded by PrintAgedInvoicesHeader for each
        /// company debtor, so it holds only the most recently loaded account.
        /// </summary>
        GarletorAccount mAccount;
        /// <summary>
        /// Grand totals across all debtors. AgedAnalInvoices zeroes them, PrintAgedInvoicesTotals
        /// adds each debtor's figures, and PrintGrandAgedInvoiceTotals writes them.
        /// </summary>
        decimal mTotal;
        decimal mAllocated;
        decimal mBalance;
        decimal mCurrentTotal;
        decimal mDays30Total;
        decimal mDays60Total;
        decimal mDays90Total;
        decimal mDays120Total;
        /// <summary>
        /// Booked-by contact of the reservation being written; it is replaced for each invoice row
        /// that looks one up.
        /// </summary>
        GarletorContact mContact;

        /// <summary>
        /// Entry point. pBookedBy &gt; 0 limits the report to that single account. pGuest or
        /// pCompany filters debtors by account id, and pInclContact adds contact columns, moving
        /// the sort key from column 18 to 22.
        /// </summary>
        public Report AgedAnalysisInvoicesReport(int pBookedBy, bool pAll, bool pGuest, bool pCompany, bool pInclContact)
        {
            string reportName = "Aged Analysis with Invoices";

            // Placeholder account that the header code reloads for each company debtor.
            mAccount =new GarletorAccount(-1);            
            List<string> subtitle = new List<string>();
            subtitle.Add("The age analysis report consists of all invoices where an outstanding balance exist after allocation of any payment and/or expense has been processed.");
            subtitle.Add("It also reports on any payments and expenses that have been recorded and not allocated.");
            subtitle.Add("The ageing is done using the invoice creation date as the measure of how old the debt is and includes ageing " +
                "for current, 30 Days, 60 Days, 90 Days and 120+ Days.");
            subtitle.Add(" Items are sorted in alphabetical order of the entity name. User is given the option to " +
                "display all entities, guests only or a specific company's outstanding balances on the report.");
            // A fresh sheet and cursors at 1,1 are needed because every helper writes relative to
            // mRow/mCol and the grand totals depend on where mRow ends.
            mExcelView = new ClosedXML(reportName);
            mCol = 1;
            mRow = 1;
            AgedAnalInvoices(pBookedBy,pAll, pGuest, pCompany, pInclContact);
            // The current time is passed for both date arguments of the conversion.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, reportName, subtitle, DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Walks the debtor list and writes each debtor's block. The totals for one debtor are kept
        /// in locals and only added to the m* grand totals through PrintAgedInvoicesTotals.
        /// </summary>
        void AgedAnalInvoices(int pBookedBy, bool pAll, bool pGuest, bool pCompany, bool pInclContact)
        {
            bool lWrite = true;            
            // The grand totals are zeroed here so that repeated calls on the same instance don't
            // add onto an earlier run.
            mTotal = mAllocated= mBalance=mCurrentTotal= mDays30Total= mDays60Total= mDays90Total= mDays120Total=  decimal.Zero;
            List<DebtorAgeing> lListAgeing = new List<DebtorAgeing>();
            DebtorAgeing lDebtorAgeing = new DebtorAgeing();
            List<DebtorInvoice> lStatements = null;            
            bool lFirst = true;
            bool lWritten = false;
            decimal lCharges=0;
            decimal lPayments=0;
            decimal lBalance = 0;
            decimal lCurrentTotal = 0;
            decimal lDays30Total = 0;
            decimal lDays60Total = 0;
            decimal lDays90Total = 0;
            decimal lDays120Total = 0;
            // A single account is requested. A one-entry list is built by hand with balance 1, so
            // the zero-balance filter below doesn't drop it. Its reservationID keeps the default
            // value of DebtorAgeing.
            if (pBookedBy > 0)
            {
                lDebtorAgeing.accountID = pBookedBy;
                lDebtorAgeing.balance = 1;
                lListAgeing.Add(lDebtorAgeing);
            }
            else
            {
                // Passes true as the first argument unless pCompany is set. Each entry supplies
                // the account, reservation and balance used below.
                lListAgeing = SdhDebtor.GetDebtorAgeingAnalysis(pCompany ? false : true, DateTime.Now, true, false, true);
            }
            SdhReservation lRes;
            for (int lInt1 = 0; lInt1 < lListAgeing.Count; lInt1++)
            {
                lDebtorAgeing = lListAgeing[lInt1];
                lWrite = true;
                // Guest debtors have accountID <= 0 and company debtors have a positive one. With
                // neither flag set, every entry passes this filter.
                if (pGuest) lWrite = lDebtorAgeing.accountID <= 0;
                else if (pCompany) lWrite = lDebtorAgeing.accountID > 0;
                // A debtor whose ageing balance is zero gets no block, whatever the filters above
                // decided.
                if (GarletorCache.IsZero(lDebtorAgeing.balance)) lWrite = false;
                if (lWrite)
                {
                    lStatements = SdhDebtor.LoadInvoices(lDebtorAgeing.accountID, lDebtorAgeing.reservationID, DateTime.Now);
                    if (lStatements != null)
                    {
                        // The debtor's totals and flags are reset for each debtor, so that figures
                        // from the previous block don't carry into this one.
                        lWritten = false;
                        lFirst = true;
                        lCharges = 0;
                        lPayments = 0;
                        lBalance = 0;
                        lCurrentTotal = 0;
                        lDays30Total = 0;
                        lDays60Total = 0;
                        lDays90Total = 0;
                        lDays120Total = 0;

                        for (int lInt2 = 0; lInt2 < lStatements.Count; lInt2++)
                        {

                            // Invoices that are fully settled are skipped. This is why the header
                            // is printed lazily: a debtor whose invoices all have zero balances
                            // produces no rows at all.
                            if(GarletorCache.IsZero(lStatements[lInt2].balance)) continue;
                            if (lFirst)
                            {
                                lWritten = true;
                                lFirst = false;
                                // The header is written just before the first invoice that will
                                // actually be shown. lWritten remembers that something was
                                // written, so the totals row is printed only for blocks that
                                // exist.
                                PrintAgedInvoicesHeader(lDebtorAgeing, pInclContact);
                            }
                            mCol = 1;
                            // Column 1 holds the issue date; the header sets a dd/MM/yyyy format
                            // on this column.
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mDate.ToString());
                            // Folio (column 2) is left blank for invoices with no reservation, but
                            // the column is still skipped, so later values stay aligned under
                            // their headings.
                            if (lStatements[lInt2].mReservationID > 0)
                            {
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mReservationID.ToString());
                            }
                            else mCol++;
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mInvoiceID.ToString());
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mVoucher);
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mDescription);
                            lCharges += lStatements[lInt2].mCharges;
                            // "Payments Allocated" combines payments and expenses, in both the row
                            // cell and the debtor total.
                            lPayments += (lStatements[lInt2].mPayments + lStatements[lInt2].mExpenses);
                            lBalance += lStatements[lInt2].balance;
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mCharges);
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mPayments + lStatements[lInt2].mExpenses);
                            mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].balance);
                            // Ages the invoice by its issue date measured in calendar months back
                            // from now, and puts its balance into exactly one of columns 9–13
                            // while the others get "0.00". For example, an invoice issued 45 days
                            // ago fails the one-month test, passes the two-month test, and lands
                            // in "30 Days".
                            if (lStatements[lInt2].mDate >= DateTime.Now.AddMonths(-1))
                            {
                                lCurrentTotal += lStatements[lInt2].balance;
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].balance);
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                            }
                            else if (lStatements[lInt2].mDate >= DateTime.Now.AddMonths(-2))
                            {
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].balance);
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                lDays30Total += lStatements[lInt2].balance;
                            }
                            else if (lStatements[lInt2].mDate >= DateTime.Now.AddMonths(-3))
                            {
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].balance);
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                lDays60Total += lStatements[lInt2].balance;
                            }
                            else if (lStatements[lInt2].mDate >= DateTime.Now.AddMonths(-4))
                            {
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].balance);
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                lDays90Total += lStatements[lInt2].balance;
                            }
                            else if (lStatements[lInt2].mDate < DateTime.Now.AddMonths(-4))
                            {
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, "0.00");
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].balance);
                                lDays120Total += lStatements[lInt2].balance;
                            }
                            // Reservation details go in columns 14–17. Without a reservation those
                            // four columns are skipped so that the contact and key columns keep
                            // their positions.
                            if (lStatements[lInt2].mReservationID > 0)
                            {
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mArrivalDate.ToString());
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mDateDeparture.ToString());
                                // An empty pay-responsible value is shown as "<Guest>".
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mPayResp == "" ? "<Guest>" : lStatements[lInt2].mPayResp);
                                mExcelView.setCellValue(mRow, mCol++, lStatements[lInt2].mGuestName);
                            }
                            else
                            {
                                mCol++;
                                mCol++;
                                mCol++;
                                mCol++;
                            }
                            // Contact columns 18–21 are filled only for reservation invoices. When
                            // the reservation has no booked-by contact, one message cell is
                            // written instead.
                            if (pInclContact && lStatements[lInt2].mReservationID>0)
                            {
                                // Loads the reservation again for each of its invoice rows, just
                                // to read the booked-by contact id.
                                lRes = new SdhReservation(lStatements[lInt2].mReservationID);
                                if (lRes.BookedByContactID > 0)
                                {
                                    mContact = new GarletorContact(lRes.BookedByContactID);
                                    mExcelView.setCellValue(mRow, mCol++, GarletorCache.DisplayName(mContact));
                                    mExcelView.setCellValue(mRow, mCol++, mContact.TelNumberWork);
                                    mExcelView.setCellValue(mRow, mCol++, mContact.FaxNumberWork);
                                    mExcelView.setCellValue(mRow, mCol++, mContact.EmailAddress);
                                }
                                else mExcelView.setCellValue(mRow, mCol++, "No contact selected!");
                            }
                            // Order 3 marks an invoice row, so after sorting it follows its
                            // debtor's header rows (orders 1 and 2).
                            AddAgedAnalInvoicesSortCol(lDebtorAgeing, 3, pInclContact);
                            mRow++;
                        }
                        if (lWritten)
                        {
                            PrintAgedInvoicesTotals(lCharges, lPayments, lBalance, lCurrentTotal, lDays30Total, lDays60Total, lDays90Total, lDays120Total);
                            // The totals row gets key order 4. The next row is left empty except
                            // for its order-5 key, so after sorting a blank row separates this
                            // debtor from the next.
                            AddAgedAnalInvoicesSortCol(lDebtorAgeing, 4, pInclContact);
                            mRow++;
                            AddAgedAnalInvoicesSortCol(lDebtorAgeing, 5, pInclContact);
                            mRow++;
                        }
                    }
                }
            }
            // Runs once after every debtor is written. The sort and the removal of the key column
            // happen inside it.
            PrintGrandAgedInvoiceTotals(pInclContact);
        }

        /// <summary>
        /// Writes the debtor's name row in bold and underlined. For company debtors with
        /// pInclContact set, it adds tel, fax and email rows. It then writes the column-heading
        /// row, tagging every row it writes with its sort key.
        /// </summary>
        void PrintAgedInvoicesHeader(DebtorAgeing pDebtor, bool pInclContact)
        {
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowFontUnderline(mRow);
            AddAgedAnalInvoicesSortCol(pDebtor, 1, pInclContact);
            // Guests are shown with their reservation id in brackets, e.g. "Smith (45)". Company
            // debtors show the name alone. mRow++ takes effect after the cell is written.
            mExcelView.setCellValue(mRow++, mCol, pDebtor.accountID>0 ? pDebtor.debtorName: pDebtor.debtorName+" ("+pDebtor.reservationID.ToString()+")");
            if (pInclContact && pDebtor.accountID > 0)
            {
                mAccount.Load(pDebtor.accountID, false);
                AddAgedAnalInvoicesSortCol(pDebtor, 1, pInclContact);
                // Each contact line puts its label in column 1 and its value in column 2. The
                // mCol-- returns the cursor to column 1 for the next line.
                mExcelView.setCellValue(mRow, mCol++, "Tel No. : ");
                mExcelView.setCellValue(mRow++, mCol--, mAccount.telNo);
                AddAgedAnalInvoicesSortCol(pDebtor, 1, pInclContact);
                mExcelView.setCellValue(mRow, mCol++, "Fax No. : ");
                mExcelView.setCellValue(mRow++, mCol--, mAccount.faxNo);
                AddAgedAnalInvoicesSortCol(pDebtor, 1, pInclContact);
                mExcelView.setCellValue(mRow, mCol++, "Email : ");
                mExcelView.setCellValue(mRow++, mCol--, mAccount.emailAddress);
            }                        
            // The heading row is bold and wrapped, with a fixed height of 23, so that two-word
            // headings fit.
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowWrapText(mRow);
            mExcelView.setRowHeight(mRow, 23);
            // Sets the date formats for columns 1 (Issued) and 14 (Arrival). The headings that
            // follow fix the meaning of columns 1–17, and of columns 18–21 when contacts are
            // included.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Issued");
            mExcelView.setCellValue(mRow, mCol++, "Folio No.");
            mExcelView.setCellValue(mRow, mCol++, "Invoice No.");
            mExcelView.setCellValue(mRow, mCol++, "Voucher No.");
            mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Invoice Description");
            mExcelView.setCellValue(mRow, mCol++, "Invoice Total");
            mExcelView.setCellValue(mRow, mCol++, "Payments Allocated");
            mExcelView.setCellValue(mRow, mCol++, "Invoice Balance");
            mExcelView.setCellValue(mRow, mCol++, "Current");
            mExcelView.setCellValue(mRow, mCol++, "30 Days");
            mExcelView.setCellValue(mRow, mCol++, "60 Days");
            mExcelView.setCellValue(mRow, mCol++, "90 Days");
            mExcelView.setCellValue(mRow, mCol++, "120+ Days");
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setCellValue(mRow, mCol++, "Arrival");
            mExcelView.setCellValue(mRow, mCol++, "Departure");
            mExcelView.setCellValue(mRow, mCol++, "Pay Resp.");
            mExcelView.setCellValue(mRow, mCol++, "Client");
            if (pInclContact)
            {
                mExcelView.setCellValue(mRow, mCol++, "Contact Person");
                mExcelView.setCellValue(mRow, mCol++, "Work Tel No.");
                mExcelView.setCellValue(mRow, mCol++, "Work Fax No.");
                mExcelView.setCellValue(mRow, mCol++, "Email");                
            }
            // Order 2 keeps the heading row directly under the name and contact rows after
            // sorting.
            AddAgedAnalInvoicesSortCol(pDebtor, 2, pInclContact);
            mRow++;
        }

        /// <summary>
        /// Writes the hidden sort key in the first column past the data: 18 without contacts (17
        /// data columns) and 22 with them (21). The key is the debtor name plus the row's order:
        /// account 7 "Acme" with order 3 gives "Acme.3", and guest "Smith" on reservation 45 gives
        /// "Smith (45.3)". Sorting on this text groups each debtor's rows together by name. Within
        /// a group, the header rows come first and the totals and spacer rows come last.
        /// </summary>
        void AddAgedAnalInvoicesSortCol(DebtorAgeing pDebtor, int pOrder, bool pInclContact)
        {            
            mExcelView.setCellValue(mRow, pInclContact ? 22 : 18, pDebtor.accountID>0 ? 
                pDebtor.debtorName + "." + pOrder.ToString(): pDebtor.debtorName + " (" + pDebtor.reservationID.ToString() + "."+pOrder.ToString()+")");
        }

        /// <summary>
        /// Writes "Totals" right-aligned in column 5 and the eight amounts in columns 6–13, then
        /// adds them to the grand totals. The caller advances mRow afterwards.
        /// </summary>
        void PrintAgedInvoicesTotals(decimal pTotal, decimal pAllocated, decimal pBalance, decimal pCurrentTotal, decimal pDays30Total, decimal pDays60Total, decimal pDays90Total, decimal pDays120Total)
        {
            mCol = 1;            
            mExcelView.setRowFontBold(mRow);
            mCol++;
            mCol++;
            mCol++;
            mCol++;
            mExcelView.setCellAlignment(mRow, mCol, System.Windows.Forms.HorizontalAlignment.Right);            
            mExcelView.setCellValue(mRow, mCol++, "Totals");
            mExcelView.setCellValue(mRow, mCol++, pTotal);
            mExcelView.setCellValue(mRow, mCol++, pAllocated);
            mExcelView.setCellValue(mRow, mCol++, pBalance);
            mExcelView.setCellValue(mRow, mCol++, pCurrentTotal);            
            mExcelView.setCellValue(mRow, mCol++, pDays30Total);
            mExcelView.setCellValue(mRow, mCol++, pDays60Total);
            mExcelView.setCellValue(mRow, mCol++, pDays90Total);
            mExcelView.setCellValue(mRow, mCol++, pDays120Total);
            mTotal += pTotal;
            mAllocated += pAllocated;
            mBalance += pBalance;
            mCurrentTotal += pCurrentTotal;
            mDays30Total += pDays30Total;
            mDays60Total += pDays60Total;
            mDays90Total += pDays90Total;
            mDays120Total += pDays120Total;
        }

        /// <summary>
        /// Sorts the sheet before writing, so the grand-total row, which has no sort key, is added
        /// after the sort and stays at the bottom. The mRow++ leaves one empty row above it.
        /// </summary>
        void PrintGrandAgedInvoiceTotals(bool pInclContact)
        {
            SortAgedAnalInvoices(pInclContact);
            mRow++;
            mCol = 1;            
            mExcelView.setRowFontBold(mRow);
            mCol++;
            mCol++;
            mCol++;
            mCol++;
            mExcelView.setCellAlignment(mRow, mCol, System.Windows.Forms.HorizontalAlignment.Right);            
            mExcelView.setCellValue(mRow, mCol++, "Grand Totals");
            // Each amount cell in columns 6–13 gets a black border before its value is written.
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mTotal);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mAllocated);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mBalance);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mCurrentTotal);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mDays30Total);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mDays60Total);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mDays90Total);
            mExcelView.setCellBorders(mRow, mCol, Color.Black);
            mExcelView.setCellValue(mRow, mCol++, mDays120Total);
        }

        /// <summary>
        /// Sorts the written rows on the key column (22 or 18, matching
        /// AddAgedAnalInvoicesSortCol), then deletes that column so the keys don't appear in the
        /// report. The column numbers here and in AddAgedAnalInvoicesSortCol must change together.
        /// </summary>
        void SortAgedAnalInvoices(bool pInclContact)
        {
            if (pInclContact)
            {
                mExcelView.Sort(10, 1, mRow, 22, 22, true);
                mExcelView.DeleteCol(22);
            }
            else
            {
                mExcelView.Sort(10, 1, mRow, 18, 18, true);
                mExcelView.DeleteCol(18);
            }

        }

    }
}
