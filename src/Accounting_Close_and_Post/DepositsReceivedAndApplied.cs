/*
 * Builds a spreadsheet report of reservation deposits for one accounting close, then converts it
 * into a Report for viewing. DepositsReceivedAndAppliedReport works out a date range from the
 * export number and writes a header row. It calls getDeposits for the received block and writes
 * one row per deposit, followed by company, guest and grand totals. When the export number is
 * above 1, it repeats the same steps for an applied block. The sheet and the row and column
 * cursors live in fields and are reset at the start of each call. getDeposits builds one SQL query
 * whose extra filter depends on the export number and the applied flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json;

using SBase;
using GarletorUtils;
using DatabaseHandlers;
using ClosedXML;

namespace TorteBex.Accounting_Close_and_Post
{
    public class DepositsReceivedAndApplied
    {
        /// <summary>
        /// Write cursors into excelView, 1-based. Each section resets mCol to 1 for every data row
        /// and only ever moves mRow down, so sections stack vertically.
        /// </summary>
        int mCol, mRow;
        /// <summary>
        /// Rebuilt on every call to DepositsReceivedAndAppliedReport, so no cells carry over from
        /// an earlier report.
        /// </summary>
        ClosedXML excelView;

        #region Methods

        /// <summary>
        /// Lays out nine columns: three dates, invoice, company name, company amount, folio, guest
        /// name and guest amount. Each deposit fills either the company pair or the guest pair, and
        /// the folio column is filled in both cases. Example: pExportId 7, pCloseDate 31/03 and
        /// pPrevCloseDate 28/02 give a range of 28/02 to 31/03. Both blocks are written to the same
        /// sheet, which is passed to ReportConverter with pCloseDate as both of its dates.
        /// </summary>
        public Report DepositsReceivedAndAppliedReport(int pExportId, DateTime pCloseDate, decimal pOpenBal, DateTime pPrevCloseDate)
        {
            var mReportTitle = "Deposits Received";
            var descList = new List<string>();

            var echo = pExportId;
            DateTime mStartDate, mEndDate;
            int mPaymentTypeColumn=0;
            decimal mCompanyTotal = 0, mGuestTotal = 0;

            // Export 1 collapses the range to the close date alone. No applied block is written in
            // that case, because that block needs echo > 1.
            if(echo==1)
            {
                mStartDate = mEndDate = pCloseDate; 
            }
            else
            {
                // Every other export number, including zero or negative ones, spans from the
                // previous close date to the current close date.
                mStartDate = Convert.ToDateTime(pPrevCloseDate);
                mEndDate = Convert.ToDateTime(pCloseDate);
            }

            mReportTitle = "Deposits Received";
            descList.Add("Deposits Received & Applied on Close no : " + echo.ToString() + " - " + mEndDate.ToString("dd/MM/yyyy"));
            descList.Add("This report details all deposits received that fall within the close.");
            descList.Add("The report also details all deposits that appear on a prior close where the effective date of the deposit falls within the close selected. (Applied Deposits)");

            excelView = new ClosedXML("Deposits Received");
            mCol = 1;
            mRow = 1;

            // The title row is bolded and written with mRow++, so the header labels land on row 2.
            excelView.setRowFontBold(mRow);
            excelView.setCellValue(mRow++, mCol, "Deposits Received");

            excelView.setRowFontBold(mRow);
            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            // Columns 1 to 3 get a date format, but the data loop writes them as preformatted
            // dd/MM/yyyy strings rather than dates.
            excelView.setColFormat(mCol, "dd/MM/yyyy");
            excelView.setCellValue(mRow, mCol++, "Created Date");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setColFormat(mCol, "dd/MM/yyyy");
            excelView.setCellValue(mRow, mCol++, "Bank Date");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setColFormat(mCol, "dd/MM/yyyy");
            excelView.setCellValue(mRow, mCol++, "Effective Date");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellValue(mRow, mCol++, "Invoice #");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellValue(mRow, mCol++, "Company Allocation");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            // Columns 6 and 9 hold the amounts and get the currency format. The applied block
            // reuses the same column numbers.
            excelView.setColFormat(mCol, excelView.getCurrencyFormat());
            excelView.setCellValue(mRow, mCol++, "Amount");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setColAlignment(mCol, HorizontalAlignment.Left);
            excelView.setCellValue(mRow, mCol++, "Folio");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setCellValue(mRow, mCol++, "Guest Allocation");

            excelView.setColWidth(mCol, 15);
            excelView.setColFontSize(mCol, 8);
            excelView.setColAlignment(mCol, HorizontalAlignment.Right);
            excelView.setColFormat(mCol, excelView.getCurrencyFormat());
            excelView.setCellValue(mRow, mCol++, "Amount");

            // Both totals start from zero here. The applied block resets them again, so each
            // block's totals cover only its own rows.
            mCompanyTotal = mGuestTotal = 0;
            mRow++;
            // Both dates passed are mEndDate. With the applied flag false, getDeposits compares
            // only against @EndDate, or against @StartDate when the export number is zero or
            // below. Either way, the close date is the single cut-off.
            foreach (DataRow row in getDeposits(echo,mEndDate,mEndDate,false).Rows)
            {
                mCol = 1;
                excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[0]).ToString("dd/MM/yyyy"));
                excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[1]).ToString("dd/MM/yyyy"));
                excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[2]).ToString("dd/MM/yyyy"));
                // Column 3 of the query is the first non-cancelled invoice linked to the
                // transaction. An id of 0 or less is written as a blank cell.
                excelView.setCellValue(mRow, mCol++, (SBase.Utils.SQLObjectGetId(row[3])>0 ? SBase.Utils.SQLObjectGetId(row[3]).ToString() : ""));

                var resId = SBase.Utils.SQLObjectGetId(row[7]);
                // Records column 5, where the allocation columns begin. The totals rows are
                // positioned from it. It is assigned only inside the loop, so without rows it
                // keeps its starting value of 0.
                mPaymentTypeColumn = mCol;
                // A non-empty account name from query column 4 makes this a company deposit. Its
                // name goes to column 5, its amount to column 6 and its reservation id to column
                // 7.
                if(!string.IsNullOrEmpty(SBase.Utils.SQLObjectGetString(row[4])))
                {
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[4]));
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(row[6]));
                    excelView.setCellValue(mRow, mCol++, (resId>0 ? resId.ToString() : ""));
                    mCompanyTotal += SBase.Utils.SQLObjectGetDecimal(row[6]);
                }
                else
                {
                    // For a guest deposit, the company name and amount columns (5 and 6) are left
                    // empty. The reservation id goes to column 7, the contact name to column 8 and
                    // the amount to column 9.
                    mCol++;
                    mCol++;
                    excelView.setCellValue(mRow, mCol++, (resId > 0 ? resId.ToString() : ""));
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[5]));
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(row[6]));
                    mGuestTotal += SBase.Utils.SQLObjectGetDecimal(row[6]);
                }

                mRow++;
            }

            // The totals row mirrors the data layout. "Company Total" and its sum go in columns 5
            // and 6. Column 7 is skipped, and "Guest Total" and its sum go in columns 8 and 9.
            int lCol = mPaymentTypeColumn;
            excelView.setRowFontBold(mRow);
            excelView.setCellAlignment(mRow, lCol, HorizontalAlignment.Right);
            excelView.setCellValue(mRow, lCol++, "Company Total");
            excelView.setCellValue(mRow, lCol++, mCompanyTotal);
            lCol++;
            excelView.setCellAlignment(mRow, lCol, HorizontalAlignment.Right);
            // tCol remembers the guest label column, so that "Grand Total" sits one row below
            // "Guest Total" in column 8, with the sum in column 9.
            int tCol = lCol;
            excelView.setCellValue(mRow, lCol++, "Guest Total");
            excelView.setCellValue(mRow, lCol++, mGuestTotal);

            mRow++;
            excelView.setRowFontBold(mRow);
            excelView.setCellAlignment(mRow, tCol, HorizontalAlignment.Right);
            excelView.setCellValue(mRow, tCol++, "Grand Total");
            excelView.setCellValue(mRow, tCol++, (mCompanyTotal + mGuestTotal));
            

            // Applied deposits are listed only when echo > 1. They start two rows below the grand
            // total, leaving one blank row between the blocks.
            if (echo > 1)
            {
                mCol=1;
                mRow++;
                mRow++;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Deposits Applied");

                excelView.setRowFontBold(mRow);
                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Bank Date");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setCellValue(mRow, mCol++, "Invoice #");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setCellValue(mRow, mCol++, "Company Allocation");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setCellValue(mRow, mCol++, "Amount");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, HorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "Folio");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setCellValue(mRow, mCol++, "Guest Allocation");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setCellValue(mRow, mCol++, "Amount");

                mCompanyTotal = mGuestTotal = 0;
                mRow++;
                // The applied query uses the full range. With the example values, it takes
                // deposits from exports below 7 whose effective date is after 28/02 and on or
                // before 31/03.
                foreach (DataRow row in getDeposits(echo,mStartDate,mEndDate,true).Rows)
                {
                    mCol = 1;
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[0]).ToString("dd/MM/yyyy"));
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[1]).ToString("dd/MM/yyyy"));
                    excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(row[2]).ToString("dd/MM/yyyy"));
                    excelView.setCellValue(mRow, mCol++, (SBase.Utils.SQLObjectGetId(row[3]) > 0 ? SBase.Utils.SQLObjectGetId(row[3]).ToString() : ""));

                    var resId = SBase.Utils.SQLObjectGetId(row[7]);
                    mPaymentTypeColumn = mCol;
                    if (!string.IsNullOrEmpty(SBase.Utils.SQLObjectGetString(row[4])))
                    {
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[4]));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(row[6]));
                        excelView.setCellValue(mRow, mCol++, (resId > 0 ? resId.ToString() : ""));
                        mCompanyTotal += SBase.Utils.SQLObjectGetDecimal(row[6]);
                    }
                    else
                    {
                        mCol++;
                        mCol++;
                        excelView.setCellValue(mRow, mCol++, (resId > 0 ? resId.ToString() : ""));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(row[5]));
                        excelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDecimal(row[6]));
                        mGuestTotal += SBase.Utils.SQLObjectGetDecimal(row[6]);
                    }

                    mRow++;
                }

                lCol = mPaymentTypeColumn;
                // Only this block rounds its totals to two decimals. The grand total is rounded
                // again after the two rounded parts are added.
                mGuestTotal = Math.Round(mGuestTotal, 2);
                mCompanyTotal = Math.Round(mCompanyTotal, 2);
                decimal mGrandTotal=Math.Round((mCompanyTotal+mGuestTotal),2);

                excelView.setRowFontBold(mRow);
                excelView.setCellAlignment(mRow, lCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, lCol++, "Company Total");
                excelView.setCellValue(mRow, lCol++, mCompanyTotal);
                lCol++;
                excelView.setCellAlignment(mRow, lCol, HorizontalAlignment.Right);
                tCol = lCol;
                excelView.setCellValue(mRow, lCol++, "Guest Total");
                excelView.setCellValue(mRow, lCol++, mGuestTotal);

                mRow++;
                excelView.setRowFontBold(mRow);
                excelView.setCellAlignment(mRow, tCol, HorizontalAlignment.Right);
                excelView.setCellValue(mRow, tCol++, "Grand Total");
                excelView.setCellValue(mRow, tCol++, (mGrandTotal));
            }

            // The empty list is passed in the third argument's position, and descList supplies the
            // three description lines built above.
            ReportConverter.FromExcelReport Exceltoreport = new ReportConverter.FromExcelReport(excelView,
                                                                      mReportTitle,
                                                                      new List<string>(),
                                                                      descList, pCloseDate, pCloseDate, false);
            return Exceltoreport.GetReportViewer();
        }

        /// <summary>
        /// Returns eight columns in a fixed order that both loops read by index: created, bank and
        /// effective dates, invoice id, account name, contact name, amount and reservation id. Only
        /// transactions that have a payment type and a reservation, with an export id above 0, are
        /// selected.
        /// </summary>
        DataTable getDeposits(int pExportID, DateTime pStartDate, DateTime pEndDate,bool pApplied)
        {
            var mStr = "";
            
            var mParams = new List<GarletorUtils.Structs.DBParam>();
            var mParam = new GarletorUtils.Structs.DBParam();
            mParam.Name = "@StartDate";
            mParam.DBType = DbType.DateTime;
            // .Date strips the time, so both parameters are bound as midnight of their day.
            mParam.Value = pStartDate.Date;
            mParams.Add(mParam);

            mParam = new GarletorUtils.Structs.DBParam();
            mParam.Name = "@EndDate";
            mParam.DBType = DbType.DateTime;
            mParam.Value = pEndDate.Date;
            mParams.Add(mParam);

            // The shared account and contact table names come from GarletorCache. The contact name
            // joins first and last name with a space, with a missing part treated as an empty
            // string.
            mStr = "SELECT DateCreated,BankDate,DateEffective,(SELECT TOP 1 InvoiceID FROM SxInvoiceTransaction (NOLOCK) WHERE SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + "),(SELECT Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID=SdTransactions.AccountID),(SELECT (ISNULL(FirstName,'') + ' ' + ISNULL(LastName, '')) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID=SdTransactions.ContactID),Amount,ReservationID FROM SdTransactions (NOLOCK) WHERE PaymentTypeID IS NOT NULL AND Pastel_ExportID>0 AND ReservationID IS NOT NULL";

            // A zero or negative export number ignores export ids beyond the base filter. It
            // selects deposits banked on or before @StartDate whose effective date is after it.
            if(pExportID<=0)
            {
                mStr += " AND " + Utils.SQLSetDateNoTimeStr("BankDate") + "<=" + Utils.SQLSetDateNoTimeStr("@StartDate") + " AND " + Utils.SQLSetDateNoTimeStr("DateEffective") + ">" + Utils.SQLSetDateNoTimeStr("@StartDate");
            }
            else if(pApplied)
            {
                // The applied filter takes deposits exported on an earlier close, meaning a
                // strictly lower export id, whose effective date falls after @StartDate and on or
                // before @EndDate.
                mStr += " AND Pastel_ExportID<" + pExportID.ToString() + " AND " + Utils.SQLSetDateNoTimeStr("DateEffective") + ">" + Utils.SQLSetDateNoTimeStr("@StartDate") + " AND " + Utils.SQLSetDateNoTimeStr("DateEffective") + "<=" + Utils.SQLSetDateNoTimeStr("@EndDate");
            }
            else
            {
                // The received filter takes deposits exported on this close or an earlier one
                // whose effective date is after @EndDate. @StartDate is bound but not referenced
                // in this branch.
                mStr += " AND Pastel_ExportID<=" + pExportID.ToString() + " AND " + Utils.SQLSetDateNoTimeStr("DateEffective") + ">" + Utils.SQLSetDateNoTimeStr("@EndDate");
            }

            // The query text and the date parameters go to HelperClass together, and the table it
            // extracts from the returned data set is passed back to the caller.
            return HelperClass.GetDataSetTable(HelperClass.GetDataSet2(mStr,mParams));
        }

        #endregion
    }
}
