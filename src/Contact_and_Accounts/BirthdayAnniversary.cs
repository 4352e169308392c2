/*
 * Builds a spreadsheet report of contacts whose birthday or anniversary falls, by day and month,
 * inside a chosen period, then converts it to a Report. The public method writes a bold header row
 * for each requested section and calls the matching loader. That loader queries the contacts table
 * named by GarletorCache.GetSharedTableName and appends one row per contact beneath the header.
 * All writing goes through one ClosedXML instance and the shared row counter mRow, so each loader
 * must run straight after its own header, and the sections stack in birthday-then-anniversary
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;

using GarletorUtils;
using GarletorUtils.Structs;
using SBase;

namespace TorteBex.Contact_And_Accounts
{
    public class BirthdayAnniversary
    {
        private List<string> description = new List<string>();
        /// <summary>
        /// Current sheet row, shared with both loaders; it starts at 0, so the first header lands
        /// on row 1 after the increment.
        /// </summary>
        private int mRow;
        private int mCol;
        private DateTime mStartDate;
        private DateTime mEndDate;
        private ClosedXML mExcelView;

        public Report BirthdayAnniversaryReport(DateTime pStartDate, DateTime pEndDate, bool pBirthday, bool pAnniversary, int pSelectedViewOption)
        {
            mExcelView = new ClosedXML("Birthdays & Anniversaries Report");
            description.Add("Birthdays & Anniversaries Report from " + pStartDate.ToString("dd/MM/yyyy") + " to " + pEndDate.ToString("dd/MM/yyyy"));
            description.Add("This report generates a list of guests Birthdays & Anniversaries that fall between a user specified time period.");
            description.Add("Only those Birthdays & Anniversaries that have been entered into the system will appear on the list.");
            description.Add("The option is given for the report to only show Birthdays, only show Anniversaries or to show both.");

            // Both sections write into the same columns 1 to 4, with column 2 formatted as
            // dd/MM/yyyy.
            if (pBirthday)
            {
                mRow++;
                mCol = 1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColWidth(1, 14);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "First Name");
                mCol++;
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColWidth(2, 10);
                mExcelView.setColFormat(2, "dd/MM/yyyy");
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "Birth date");
                mCol++;
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "Age");
                mCol++;
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColWidth(4, 20);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "Email Address");
                mCol++;
                // Appends data rows below the header by advancing mRow; with no matches, mRow
                // stays on the header row.
                loadBirthdays(pStartDate,pEndDate);
                // Two increments leave a gap: a header on row 1 and three birthdays on rows 2 to 4
                // end with mRow at 6, so the anniversary header goes on row 7 and rows 5 and 6
                // stay empty.
                mRow++;
                mRow++;
            }

            // When birthdays are off, this header goes on row 1 because mRow is still 0.
            if (pAnniversary)
            {
                mRow ++;
                mCol =1;
                mExcelView.setRowFontBold(mRow);
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColWidth(1, 14);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "First Name");
                mCol++;
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColWidth(2, 17);
                mExcelView.setColFormat(2, "dd/MM/yyyy");
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "Anniversary Date");
                mCol++;
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "Years");
                mCol++;
                mExcelView.setRowFontSize(mRow, 10);
                mExcelView.setColWidth(4, 20);
                mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol, "Email Address");
                mCol++;
                loadAnniversaries(pStartDate,pEndDate);
            }

            // A view option of 1 passes false to setPageOrientation; every other value passes
            // true.
            if(pSelectedViewOption==1)
            {
                mExcelView.setPageOrientation(false);
            }
            else
            {
                mExcelView.setPageOrientation(true);
            }
           
           // Both date arguments are the current time; the requested period reaches the report
           // only through the first description line.
           return ReportConverter.Converter.ConvertFromExcel(this.mExcelView, "Birthdays & Anniversaries", description, DateTime.Now, DateTime.Now);
        }
        
        /// <summary>
        /// This functionality loads the Birthdays
        /// </summary>
        private void loadBirthdays(DateTime pStartDate, DateTime pEndDate)
        {
            try
            {
                // The filter compares day and month only, encoded as month*100+day (15 March
                // becomes 315), and accepts a contact in three cases. First, the period spans a
                // whole year or more. Second, the start key is not after the end key and the
                // birthday key lies between them. Third, the period wraps past the year end and
                // the birthday key is at or after the start or at or before the end. For 20
                // December to 10 January, 1220 exceeds 110, so a 5 January birthday (105) matches.
                string sql = @"SELECT Firstname,Lastname,Birthdate,EmailAddress FROM " + GarletorCache.GetSharedTableName("SdContacts") + " WHERE Birthdate IS NOT NULL AND (DATEADD(year, 1, @Start) <= DATEADD(day, 1, @End) OR (MONTH(@Start)*100+DAY(@Start) <= MONTH(@End)*100+DAY(@End) AND MONTH(Birthdate)*100+DAY(Birthdate) between MONTH(@Start)*100+DAY(@Start) and MONTH(@End)*100+DAY(@End)) OR (MONTH(@Start)*100+DAY(@Start) > MONTH(@End)*100+DAY(@End) AND (MONTH(Birthdate)*100+DAY(Birthdate) >= MONTH(@Start)*100+DAY(@Start) OR MONTH(Birthdate)*100+DAY(Birthdate) <= MONTH(@End)*100+DAY(@End))))";
                // Times are dropped with .Date, so the whole-year test compares calendar days: 1
                // January to 31 December of one year puts start plus a year and end plus a day on
                // the same day, and every dated contact is listed.
                List<DBParam> parameters = new List<DBParam>() 
                {
                    new DBParam(){Name="@Start",DBType=DbType.DateTime,Value=pStartDate.Date }, 
                    new DBParam(){Name="@End",DBType=DbType.DateTime,Value=pEndDate.Date }
                };

                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, parameters));
                mExcelView.setColFormat(2, "dd/MM/yyyy");
                foreach (DataRow row in dt.Rows)
                {
                    mRow++;
                    mExcelView.setCellValue(mRow, 1, Utils.SQLObjectGetString(row[0]) + " " + Utils.SQLObjectGetString(row[1]));
                    // The date is written as text from DateTime.ToString(), so its layout follows
                    // the current culture's default format, time part included.
                    mExcelView.setCellValue(mRow, 2, Utils.SQLObjectGetDateTime(row[2]).ToString());
                    // Age is this year minus the birth year, taken against today rather than the
                    // report period, so in January a contact born in November already shows the
                    // age reached that November.
                    mExcelView.setCellValue(mRow, 3, DateTime.Now.Year - Utils.SQLObjectGetDateTime(row[2]).Year);
                    mExcelView.setCellValue(mRow, 4, Utils.SQLObjectGetString(row[3]));
                }
            }
            catch (Exception ex)
            {
                // Any failure in the query or the row writing is rethrown with this message and
                // the original as inner exception.
                throw new Exception("Could not load the Birthdays", ex);
            }
        }
        
        /// <summary>
        /// This functionality loads the Anniversaries
        /// </summary>
        private void loadAnniversaries(DateTime pStartDate, DateTime pEndDate)
        {
            try
            {
                // Same three-case day-and-month filter as the birthday query, applied to
                // AnniversaryDate.
                string sql = @"SELECT Firstname,Lastname,AnniversaryDate,EmailAddress FROM " + GarletorCache.GetSharedTableName("SdContacts") + " WHERE AnniversaryDate IS NOT NULL AND (DATEADD(year, 1, @Start) <= DATEADD(day, 1, @End) OR (MONTH(@Start)*100+DAY(@Start) <= MONTH(@End)*100+DAY(@End) AND MONTH(AnniversaryDate)*100+DAY(AnniversaryDate) between MONTH(@Start)*100+DAY(@Start) and MONTH(@End)*100+DAY(@End)) OR (MONTH(@Start)*100+DAY(@Start) > MONTH(@End)*100+DAY(@End) AND (MONTH(AnniversaryDate)*100+DAY(AnniversaryDate) >= MONTH(@Start)*100+DAY(@Start) OR MONTH(AnniversaryDate)*100+DAY(AnniversaryDate) <= MONTH(@End)*100+DAY(@End))))";
                List<DBParam> parameters = new List<DBParam>() 
                {
                    new DBParam(){Name="@Start",DBType=DbType.DateTime,Value=pStartDate.Date }, 
                    new DBParam(){Name="@End",DBType=DbType.DateTime,Value=pEndDate.Date }
                };

                DataTable dt = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(sql, parameters));
                foreach (DataRow row in dt.Rows)
                {
                    mRow++;
                    mExcelView.setCellValue(mRow, 1, Utils.SQLObjectGetString(row[0]) + " " + Utils.SQLObjectGetString(row[1]));
                    mExcelView.setCellValue(mRow, 2, Utils.SQLObjectGetDateTime(row[2]).ToString("dd/MM/yyyy"));
                    // Years is likewise this year minus the anniversary's year, independent of the
                    // report period.
                    mExcelView.setCellValue(mRow, 3, DateTime.Now.Year - Utils.SQLObjectGetDateTime(row[2]).Year);
                    mExcelView.setCellValue(mRow, 4, Utils.SQLObjectGetString(row[3]));
                }
            }
            catch (Exception ex)
            {
                // Same wrapping as the birthday loader, with its own message.
                throw new Exception("Could not load the Anniversaries", ex);
            }
        }
    }
}
