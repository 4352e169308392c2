/*
 * Builds the "Commissions Outstanding" spreadsheet report and converts it into a Report. It lists
 * commission expense transactions that are unpaid, uncancelled and not on any uncancelled invoice,
 * for reservations whose other account differs from their agent account.
 * GetCommissionsOutstandingReport creates the sheet, then writes the header, then the detail rows,
 * then either a totals row or a "No Values Returned" note, and finally hands the sheet to the
 * converter. All the private methods share the sheet, the row and column cursors and the running
 * totals held in fields, so they must run in that order.
 */
namespace TorteBex.Companies
{
  #region Using Directives
  using System;
  using System.Windows.Forms;
  using System.Collections.Generic;

  using System.Data;
  using System.Data.SqlTypes;

  using SBase;
  using DatabaseHandlers;

  using GarletorUtils;
  using TorteBex.ReportConverter;
  using GarletorUtils.Structs;

  #endregion

  public class CommissionsOutstanding
  {
    /// <summary>
    /// The caller gets back only the converted Report. Both date arguments passed to the converter
    /// are the current time.
    /// </summary>
    public Report GetCommissionsOutstandingReport()
    {
      // A new sheet is made on every call. The row cursor is not reset here, so writing begins
      // wherever mRow already stands.
      mExcelView = new ClosedXML("Commissions Outstanding");
      var info = new List<string>();

	    // Today's date is fixed into the description text as dd/MM/yyyy when the report is built.
	    info.Add("This report displays a list of all the outstanding commission amounts that are payable to the companies who made bookings on the current date, the " + DateTime.Today.Date.ToString("dd/MM/yyyy") + " and have/will invoice you for their commisions.");
      info.Add("This occurs when a company makes a booking (and is entitled to a commission) and the guest pays the account.");
      info.Add("Else, when one company makes the booking (and is entitled to the commission) and another company pays the account, this will also show on the report.");

      mCol = 1;

      // Each clause begins with " AND" because getCommDetails appends this text after its own
      // WHERE conditions. The isnull(..., -1) pair treats a missing account as -1. If both
      // accounts are null, both sides are -1 and the row is dropped. If only the agent is null, an
      // other account of 7 against -1 keeps the row.
      string query = 
          " AND SdTransactions.IsIncome=" + DatabaseHandler.SQLBoolean(false)
        + " AND SdTransactions.ExpenseTypeID=" + 2
        + " AND SdTransactions.CommissionPaid=" + DatabaseHandler.SQLBoolean(false)
        + " AND (SELECT isnull(Other_AccountID, -1) FROM SdReservations (NOLOCK) WHERE ReservationID = SdTransactions.ReservationID)"   // in case an agent is making payments on the account
        + "<>(SELECT isnull(Agent_AccountID, -1) FROM SdReservations (NOLOCK) WHERE ReservationID = SdTransactions.ReservationID)"
        + " AND SdTransactions.Cancel_TransactionID IS NULL"
        + " AND SdTransactions.TransactionID NOT IN (SELECT SxInvoiceTransaction.TransactionID FROM SxInvoiceTransaction (NOLOCK) WHERE SxInvoiceTransaction.IsCancelled=" + DatabaseHandler.SQLBoolean(false) + ")"
        ;

      // The header has to be written first, because it moves mRow past the header row before the
      // detail rows are written.
      printCommHeader();
      // The end date is one day short of DateTime.MaxValue because getCommDetails adds a day to
      // it. 9999-12-30 becomes 9999-12-31 23:59:59, whereas starting from MaxValue itself would
      // overflow.
      if (getCommDetails(SqlDateTime.MinValue.Value, DateTime.MaxValue.AddDays(-1), query, false))
        printCommTotals();
      else
        mExcelView.setCellValue(mRow, 1, "No Values Returned");
      return Converter.ConvertFromExcel(mExcelView, "Commissions Outstanding", info, DateTime.Now, DateTime.Now);
    }

    /// <summary>
    /// Method for printing all the transactions which are either invoiced or not.
    /// </summary>
    /// <param name="pStartDate">The start date for the period queried upon.</param>
    /// <param name="pEndDate">The end date for the period queried upon.</param>
    /// <param name="pWhereStr">Additional conditions appended to the query.</param>
    /// <param name="pIsCancelled">Boolean, indicates wether cancelled transactions should be returned or uncancelled transactions.</param>
    /// <returns>A boolean value indicating wether or not any transactions occurred within the period selected, expressed as follow: true if one or more transactions occurred, otherwise false if none occurred.</returns>
    private bool getCommDetails( DateTime pStartDate, DateTime pEndDate, string pWhereStr, bool pIsCancelled )
    {
      // Holds each row's tax value and then its amount, in turn, before both are added to the
      // totals.
      decimal lAmount = 0;

      // Remembers where writing began, so the method can tell afterwards whether any row was
      // written.
      int lstartRow = mRow;
      // Moves the end to the last second of its day, so a whole-day end date takes in that day's
      // transactions.
      pEndDate = pEndDate.Date.AddDays(1).AddSeconds(-1);
      // The result columns are read by position below: 0 company, 1 invoice number, 2 reservation,
      // 3 invoice date, 4 effective date, 5 capture date, 6 arrival, 7 departure, 8 guest, 9 tax,
      // 10 amount, 11 user. Reordering the SELECT breaks the sheet.
      string query = "SELECT "+
          "(SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + 
              GarletorCache.GetSharedTableName("SdAccounts") + @" (NOLOCK)" +
              " WHERE " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID), "+
          "(SELECT TOP 1 SdInvoices.InvoiceID FROM SdInvoices INNER JOIN SxInvoiceTransaction (NOLOCK) ON SdInvoices.InvoiceID=SxInvoiceTransaction.InvoiceID WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled="+ DatabaseHandler.SQLBoolean(false)+"), " +
          "SdTransactions.ReservationID, " + 
          "(SELECT TOP 1 SdInvoices.IssueDate FROM SdInvoices INNER JOIN SxInvoiceTransaction (NOLOCK) ON SdInvoices.InvoiceID=SxInvoiceTransaction.InvoiceID WHERE SxInvoiceTransaction.TransactionID=SdTransactions.TransactionID AND SxInvoiceTransaction.IsCancelled="+ DatabaseHandler.SQLBoolean(false)+"), "+
          "SdTransactions.DateEffective, "+
          "SdTransactions.DateCreated, " +
          "(SELECT DateArrival FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID AND SdTransactions.ReservationID IS NOT NULL), " +
          "(SELECT DateDepart  FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdTransactions.ReservationID AND SdTransactions.ReservationID IS NOT NULL), " +
          "(SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Firstname + ' ' + " + 
                GarletorCache.GetSharedTableName("SdContacts")  + ".Lastname) " +
              "FROM " + GarletorCache.GetSharedTableName("SdContacts") + @" (NOLOCK) " +
              "WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = " +
              "(SELECT SdReservations.ContactID FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = " +
              "SdTransactions.ReservationID)), " +
          "(SdTransactions.Tax1), " +
          "SdTransactions.Amount, " +
          "(SELECT (SdUsers.Firstname + ' ' + SdUsers.Lastname) FROM SdUsers (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID ) AS UserName, " +
          "(SELECT T.ExpenseTypeID from SdTransactions T (NOLOCK) where T.Comm_TransactionID=SdTransactions.TransactionID AND T.Cancel_TransactionID is null) AS ExpenseTypeID " +
          "FROM SdTransactions (NOLOCK) LEFT OUTER JOIN SdReservations (NOLOCK) ON SdTransactions.ReservationID = SdReservations.ReservationID WHERE " + 
         " SdTransactions.VenueID = " + GarletorCache.ActiveVenue.VenueID.ToString() + @" AND SdReservations.Conf_ReservationID IS NULL"; // exclude conf. bookings - trans moved to other bookings
      // Chooses either cancelled or uncancelled transactions. Every row must match one of the two.
      if (pIsCancelled)
         query += @" AND SdTransactions.Cancel_TransactionID IS NOT NULL";
      else
         query += @" AND SdTransactions.Cancel_TransactionID IS NULL";

      // Sorting by account and then by capture date keeps each company's rows together and in time
      // order.
      query = query + " " + pWhereStr + @" ORDER BY SdTransactions.AccountID,SdTransactions.DateCreated";

      try
      {
        // The start date is sent truncated to midnight. The end date is sent with the time set
        // above.
        List<DBParam> ParamList = new List<DBParam>();
        DBParam p;
           
        p = new DBParam();
        p.Name = "@StartDate";
        p.DBType = DbType.DateTime;
        p.Value = pStartDate.Date;
        ParamList.Add(p);
            
        p = new DBParam();
        p.Name = "@EndDate";
        p.DBType = DbType.DateTime;
        p.Value = pEndDate;
        ParamList.Add(p);

        DataSet ds = HelperClass.GetDataSet2(query, ParamList);

        foreach( DataRow RowData in HelperClass.GetDataSetTable(ds).Rows)
        {
          // An empty company name is shown as "n/a".
          mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(Utils.SQLObjectGetString(RowData[0])) ? "n/a":Utils.SQLObjectGetString(RowData[0]).Trim());
          // A missing or non-positive invoice ID leaves the cell blank, which marks the
          // transaction as uninvoiced.
          mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(RowData[1]) <= 0 ? "" : Convert.ToString(Utils.SQLObjectGetId(RowData[1])));
          mExcelView.setCellValue(mRow, mCol++, Utils.SQLObjectGetId(RowData[2]));
          // A date equal to SqlDateTime.MinValue is shown as "n/a". The same rule is used for the
          // next four date columns.
          mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDateTime(RowData[3])==SqlDateTime.MinValue.Value)?"n/a":Utils.SQLObjectGetDateTime(RowData[3]).ToString());
          mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDateTime(RowData[4])==SqlDateTime.MinValue.Value)?"n/a":Utils.SQLObjectGetDateTime(RowData[4]).ToString());
          mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDateTime(RowData[5])==SqlDateTime.MinValue.Value)?"n/a":Utils.SQLObjectGetDateTime(RowData[5]).ToString());
          mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDateTime(RowData[6])==SqlDateTime.MinValue.Value)?"n/a":Utils.SQLObjectGetDateTime(RowData[6]).ToString());
          mExcelView.setCellValue(mRow, mCol++, (Utils.SQLObjectGetDateTime(RowData[7])==SqlDateTime.MinValue.Value)?"n/a":Utils.SQLObjectGetDateTime(RowData[7]).ToString());
          // An empty contact name is shown as "Guest".
          mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(Utils.SQLObjectGetString(RowData[8])) ? "Guest" : Utils.SQLObjectGetString(RowData[8]).Trim());

          // Column 9 is the tax. It is written to the tenth sheet column and also added to the
          // running tax total.
          lAmount = (Utils.SQLObjectGetDecimal(RowData[9]));
          mTotalUnInvTax += lAmount;
          mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
          mExcelView.setCellValue(mRow, mCol++, lAmount);

          // Column 10 is the amount. It is written to the eleventh sheet column and also added to
          // the running amount total.
          lAmount =(Utils.SQLObjectGetDecimal(RowData[10]));
          mTotalUnInvAmount += lAmount;
          mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
          mExcelView.setCellValue(mRow, mCol++, lAmount);

          mExcelView.setCellValue(mRow, mCol++, string.IsNullOrEmpty(Utils.SQLObjectGetString(RowData[11])) ? "n/a":Utils.SQLObjectGetString(RowData[11]).Trim());

          // Moves to the next sheet row and back to the first column for the next record.
          mRow++;
          mCol = 1;
        }
      }
      catch (Exception lException)
      {
        // The exception is wrapped in a new one that keeps the original message and carries the
        // original as its inner exception.
        throw (new Exception(lException.Message,lException));
      }

      // An unchanged row cursor means the query returned no rows.
      if ( lstartRow == mRow )
        return false;

      return true;
    }

    /// <summary>
    /// Method prints Totals section
    /// </summary>
    private void printCommTotals()
    {
      // The "Totals" label goes in column 1 of the current row, and that row is made bold.
      mCol = 1;
      mExcelView.setRowFontBold(mRow);
      mExcelView.setCellValue(mRow, mCol, "Totals");
      // Columns 10 and 11 line up with the Tax and Amount header columns.
      mCol = 10;

      mExcelView.setCellValue(mRow, mCol++, mTotalUnInvTax);
      // mRow is advanced here and again at the end of the method, so a blank row follows the
      // totals.
      mExcelView.setCellValue(mRow++, mCol, mTotalUnInvAmount);
      
      // The totals are cleared so that a later run on the same instance starts from zero.
      mTotalUnInvAmount = 0;
      mTotalUnInvTax = 0;

      mCol = 1;
      mRow++;
    }

    /// <summary>
    /// Writes the bold header row of twelve columns and sets each column's width. It gives the date
    /// columns their format and the Tax and Amount columns a currency format. It then moves the
    /// cursor to the first data row.
    /// </summary>
    private void printCommHeader()
    {
      mCol = 1;
      mExcelView.setPageOrientation(true);
      // The small font and left alignment are applied to columns 1 to 11 only. Tax and Amount are
      // then set to right alignment below.
      for (int i = 1; i <= 11; i++)
      {
        mExcelView.setColFontSize(i, 8);
        mExcelView.setColAlignment(i, HorizontalAlignment.Left);
      }
      mExcelView.setRowFontBold(mRow);
      mExcelView.setColWidth(mCol, 20);
      mExcelView.setCellValue(mRow, mCol++, "Company");
      mExcelView.setColWidth(mCol, 10);
      mExcelView.setCellValue(mRow, mCol++, "Inv. Number");
      mExcelView.setColWidth(mCol, 10);
      mExcelView.setCellValue(mRow, mCol++, "Folio");
      mExcelView.setColWidth(mCol, 12);
      mExcelView.setColFormat(mCol, "dd/MM/yyyy");
      mExcelView.setCellValue(mRow, mCol++, "Inv. Date");
      mExcelView.setColWidth(mCol, 12);
      mExcelView.setColFormat(mCol, "dd/MM/yyyy");
      mExcelView.setCellValue(mRow, mCol++, "Effective Date");
      mExcelView.setColWidth(mCol, 17);
      // The capture date is the only date column that shows a time.
      mExcelView.setColFormat(mCol, "dd/MM/yyyy  HH:mm:ss");
      mExcelView.setCellValue(mRow, mCol++, "Capture Date");
      mExcelView.setColWidth(mCol, 12);
      mExcelView.setColFormat(mCol, "dd/MM/yyyy");
      mExcelView.setCellValue(mRow, mCol++, "Arrival");
      mExcelView.setColWidth(mCol, 12);
      mExcelView.setColFormat(mCol, "dd/MM/yyyy");
      mExcelView.setCellValue(mRow, mCol++, "Departure");
      mExcelView.setColWidth(mCol, 20);
      mExcelView.setCellValue(mRow, mCol++, "Guest");
      mExcelView.setColWidth(mCol, 17);
      mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
      mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
      mExcelView.setCellValue(mRow, mCol++, "Tax");
      mExcelView.setColWidth(mCol, 17);
      mExcelView.setColAlignment(mCol, HorizontalAlignment.Right);
      mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
      mExcelView.setCellValue(mRow, mCol++, "Amount");
      mExcelView.setColWidth(mCol, 22);
      mExcelView.setCellValue(mRow, mCol++, "User");
      mRow++;
      mCol = 1;
    }
    /// <summary>
    /// The sheet being built, created fresh by each call to GetCommissionsOutstandingReport.
    /// </summary>
    private ClosedXML mExcelView;
    /// <summary>
    /// The next sheet row to write, 1-based. It is advanced by the header, the detail rows and the
    /// totals.
    /// </summary>
    private int mRow = 1;
    /// <summary>
    /// The next sheet column to write, 1-based. It is reset to 1 after each row.
    /// </summary>
    private int mCol = 1;
    /// <summary>
    /// Sum of the amounts written so far. It is cleared after the totals row is printed.
    /// </summary>
    private decimal mTotalUnInvAmount;
    /// <summary>
    /// Sum of the tax values written so far. It is cleared after the totals row is printed.
    /// </summary>
    private decimal mTotalUnInvTax;
  }
}
