/*
 * Lists guest service requests posted online between two dates as a spreadsheet, then converts
 * that sheet into a Report. GuestOnlineCommentsReport creates the sheet, resets the cell cursor
 * and calls guestOnlineComments. That method writes a bold header row and then one row per
 * comment, newest first. The mRow and mCol fields are the shared write position, so the sheet must
 * be created and mRow set before guestOnlineComments runs.
 */
using GarletorUtils;
namespace TorteBex.FrontDesk
{
   public class GuestOnlineComments
   {
      /// <summary>
      /// A fresh sheet is created on each GuestOnlineCommentsReport call, and ReportConverter turns
      /// it into the returned Report.
      /// </summary>
      ClosedXML mExcelView;

      /// <summary>
      /// Current cell's column number subject to increment
      /// </summary>
      private int mCol;

      /// <summary>
      /// Current cell's row number subject to increment
      /// </summary>
      private int mRow;

      /// <summary>
      /// The end date is made inclusive of its whole day inside guestOnlineComments; the start date
      /// is used exactly as passed.
      /// </summary>
      public Report GuestOnlineCommentsReport(System.DateTime pStartDate, System.DateTime pEndDate)
      {
         //Report
         string lReportTitle = "GOS - Service Requests";
         System.Collections.Generic.List<string> lRepInfo = new System.Collections.Generic.List<string>();
         lRepInfo.Add("This report lists all service requests by guests from the 'Guest Online' Website, between a user specified time period.");

         //Excel
         mExcelView = new ClosedXML("GOS - Service Requests");
         // The cursor is set to the top-left cell before any writing. guestOnlineComments resets
         // only the column, so the header's row position depends on this line.
         mCol = 1;
         mRow = 1;
         guestOnlineComments(pStartDate, pEndDate);

         //Converter
         return ReportConverter.Converter.ConvertFromExcel(mExcelView, lReportTitle, lRepInfo, pStartDate, pEndDate);
      }

      private void guestOnlineComments(System.DateTime pStartDate, System.DateTime pEndDate)
      {
         // The header starts in column 1. Each header block sets the column's text format,
         // alignment and width, so later data cells in that column share these settings.
         mCol = 1;

         //Header
         mExcelView.setRowWrapText(mRow);
         // Row 1 holds the five column titles, bold and wrapped; widths run 20, 20, 10, 20 and
         // 100, with the widest for the free-text comments.
         mExcelView.setRowFontBold(mRow);
         mExcelView.setCellValue(mRow, mCol, "Created Date");
         mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
         mExcelView.setColFormatText(mCol);
         mExcelView.setColWidth(mCol, 20);
         mCol++;
         mExcelView.setCellValue(mRow, mCol, "Guest Name");
         mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
         mExcelView.setColFormatText(mCol);
         mExcelView.setColWidth(mCol, 20);
         mCol++;
         mExcelView.setCellValue(mRow, mCol, "Folio #");
         mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
         mExcelView.setColFormatText(mCol);
         mExcelView.setColWidth(mCol, 10);
         mCol++;
         mExcelView.setCellValue(mRow, mCol, "Room");
         mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
         mExcelView.setColFormatText(mCol);
         mExcelView.setColWidth(mCol, 20);
         mCol++;
         mExcelView.setCellValue(mRow, mCol, "Comments");
         mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
         mExcelView.setColFormatText(mCol);
         mExcelView.setColWidth(mCol, 100);
         mCol++;
         // Data rows start directly below the header.
         mRow++;
         //======= eof Header ==========

         string lSQL = "SELECT " +
                              " G.DateCreated," +
                              " (SELECT ISNULL(Firstname, '') + ' ' + ISNULL(Lastname, '') FROM " + GarletorUtils.GarletorCache.GetSharedTableName("SdContacts") + " AS C (NOLOCK) WHERE G.ContactID=C.ContactID) AS GuestName, " +
                              " G.ReservationID, " +
                              " (SELECT P.Name + ' - ' + P.Description FROM GarletorProducts AS P (NOLOCK) WHERE Res.ProductID=P.ProductID) AS Room," +
                              "G.Comments " +
                         " FROM GuestOnlineComments AS G WITH (NOLOCK) " +
                         " INNER JOIN SdReservations AS Res WITH (NOLOCK) ON G.ReservationID=Res.ReservationID " +
                         " WHERE G.DateCreated>=@StartDate AND G.DateCreated<=@EndDate" +
                         " ORDER BY G.DateCreated DESC, G.ReservationID DESC";



        // Adding one day and then taking away one second moves an end date at midnight to 23:59:59
        // of that same day, so comments created at any time on the end date match the <= @EndDate
        // filter.
        System.DateTime lDT = pEndDate.AddDays(1);
        pEndDate = lDT.AddSeconds(-1);
        System.Collections.Generic.List<GarletorUtils.Structs.DBParam> lPrntParams = new System.Collections.Generic.List<GarletorUtils.Structs.DBParam>();
        GarletorUtils.Structs.DBParam lPrntParam = new GarletorUtils.Structs.DBParam() { Name = "@StartDate", DBType = System.Data.DbType.DateTime, Value = pStartDate };
        lPrntParams.Add(lPrntParam);
        lPrntParam = new GarletorUtils.Structs.DBParam() { Name = "@EndDate", DBType = System.Data.DbType.DateTime, Value = pEndDate };
        lPrntParams.Add(lPrntParam);

        // When the helper returns null, no data rows are written and the sheet keeps only its
        // header.
        System.Data.DataTable lDT1 = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(lSQL, lPrntParams));
         if (lDT1 != null)
         {
            foreach (System.Data.DataRow lGO in lDT1.Rows)
            {
               // Each row restarts at column 1; the post-increments step through the five columns
               // in the same order as the SELECT list.
               mCol = 1;
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetDateTime(lGO[0]).ToString());
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lGO[1]));
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetId(lGO[2]));
                mExcelView.setCellValue(mRow, mCol++, SBase.Utils.SQLObjectGetString(lGO[3]));
                mExcelView.setCellValue(mRow, mCol, SBase.Utils.SQLObjectGetString(lGO[4]));
                // The post-increment moves the cursor to the next row only after wrap text is set
                // on the row just written.
                mExcelView.setRowWrapText(mRow++);
            }
         }
      }
   }
}
