/*
 * Builds a three-column sheet of account name, rate name and commission, then hands it to the
 * report converter. It walks the cached account list and loads each qualifying account's agent
 * rates through SdhAccountRates. Each rate's name is found by scanning the cached rate names. Rows
 * are written top-down with a local row counter that starts below the header row.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GarletorUtils;
using TorteBex.ReportConverter;
using DatabaseHandlers;
using SBase;

namespace TorteBex.Companies
{
    /// <summary>
    /// This report lists Agent rates vs Agents
    /// </summary>
    public class AgentRates
    {
        private ClosedXML mExcelView;
        /// <summary>
        /// Holds only the rates of the account being processed; it is replaced for each qualifying
        /// account inside the loop.
        /// </summary>
        private GarletorUtils.SdhAccountRates mAccountRates;

        /// <summary>
        /// This method creates an excel sheet that summarises Agent rates
        /// </summary>
        /// <returns></returns>
        public Report GetAgentRatesReport()
        {
            int lRow = 1;
            mExcelView = new ClosedXML("Agent Rates");

            // The second line stamps the moment the report is built, to the second.
            List<string> lExtraInfo = new List<string>() {
                "This report generates a list of all rates linked to the existing company/ travel agent / tour operator accounts, ",
                "as well as the commission basis associated with each rate per account that was set up until the: " + System.DateTime.Now.ToString("dd/MM/yyyy  HH:mm:ss")};

            //Set up the headers
            mExcelView.setRowFontBold(lRow);
            mExcelView.setColFontSize(1, 8);
            mExcelView.setCellValue(lRow, 1, "Account");
            mExcelView.setColFontSize(2, 8);
            mExcelView.setCellValue(lRow, 2, "Ratename");
            mExcelView.setColAlignment(3, System.Windows.Forms.HorizontalAlignment.Right);
            mExcelView.setColFontSize(3, 8);
            mExcelView.setCellValue(lRow, 3, "Commission");

            //Column widths
            mExcelView.setColWidth(1, 40);
            mExcelView.setColWidth(2, 20);
            mExcelView.setColWidth(3, 12);

            lRow++;
            //output all accounts and their ratenames
            if (GarletorUtils.GarletorCache.Accounts != null)
            {
                foreach (GarletorUtils.Structs.AccountsStruct lAccount in GarletorUtils.GarletorCache.Accounts)
                {
                    // Only active accounts whose type ID is 2 or higher are listed; inactive
                    // accounts and lower type IDs produce no rows.
                    if (lAccount.mIsActive && lAccount.mAccountTypeID >= 2)
                    {
                        mAccountRates = new GarletorUtils.SdhAccountRates(lAccount.mAccountID);

                        if (mAccountRates != null)
                        {
                            if (mAccountRates.AgentRates != null)
                            {
                                foreach (GarletorUtils.Structs.AccountRatesInfo lAccountRate in mAccountRates.AgentRates)
                                {
                                    if (GarletorUtils.GarletorCache.RateNames != null)
                                    {
                                        // A linear scan of the cached rate names. The break after
                                        // the first match writes at most one row per rate, and a
                                        // rate whose ID matches no cached name is skipped without
                                        // a row.
                                        foreach (GarletorUtils.SdhRateName lRatename in GarletorUtils.GarletorCache.RateNames)
                                        {
                                            if (lAccountRate.mRateNameID == lRatename.RateNameID)
                                            {
                                                mExcelView.setCellValue(lRow, 1, lAccount.mName);
                                                mExcelView.setCellValue(lRow, 2, lRatename.Name);
                                                mExcelView.setCellValue(lRow, 3, lAccountRate.mCommission);
                                                lRow++;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The current time is passed as both start and end date, since this listing is not
            // filtered by any date range.
            return Converter.ConvertFromExcel(mExcelView, "Agent Rates", lExtraInfo, System.DateTime.Now, System.DateTime.Now);
        }
    }
}
