/*
 * Tests conversions between Report objects and Excel workbooks or PDF documents. Workbooks are
 * built through the TorteBex.ClosedXML wrapper, whose setCellValue takes a row, a column and a
 * value and writes to the sheet added last; Converter.ConvertFromExcel reads them back. Reports
 * from TestDatabase.Run are turned into Excel bytes and reopened with ClosedXML's XLWorkbook, or
 * into PDF bytes that are searched as text. The database-backed cases reuse the fixtures of
 * DepositsTests and InvoicesTests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using TorteBex.ReportConverter;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void ConvertFromExcelTurnsSeveralSheetsIntoPages()
        {
            TorteBex.ClosedXML lExcel = new TorteBex.ClosedXML("Rooms");
            lExcel.setCellValue(1, 1, "Room");
            lExcel.setCellValue(2, 1, "Room 12");
            lExcel.addSheet("Rates");
            lExcel.setCellValue(1, 1, "Rate");
            lExcel.setCellValue(1, 2, "Price");
            lExcel.setCellValue(2, 1, "Bed and Breakfast");
            lExcel.setCellValue(2, 2, 950m);

            // With more than one sheet, the result hides its default page and keeps no top-level
            // sections. It gets one page per sheet, named after that sheet, whose first row
            // becomes the columns and whose other rows become the data rows.
            Report lReport = Converter.ConvertFromExcel(lExcel, "Summary", new List<string>(), DateTime.Today, DateTime.Today);

            Assert.True(lReport.HideDefaultPage);
            Assert.Empty(lReport.Sections);
            Assert.Equal(new[] { "Rooms", "Rates" }, lReport.Pages.Select(p => p.Name));
            Assert.Equal(new[] { "Room 12" }, Cells(lReport.Pages[0].Sections[0].Rows.Single()));
            Assert.Equal(new[] { "Rate", "Price" }, lReport.Pages[1].Sections[0].Columns.Select(c => c.Text));
            // The decimal 950m is read back as the text "950".
            Assert.Equal(new[] { "Bed and Breakfast", "950" }, Cells(lReport.Pages[1].Sections[0].Rows.Single()));
        }

        [Fact]
        public void ConvertToExcelWritesTheVenueTheHeaderAndAmountsAsNumbers()
        {
            // A single credit-note transaction of -1250 for Acme Tours is enough to produce a data
            // row.
            Report lReport = new TestDatabase(
                "INSERT INTO SdAccounts (AccountID, Name, AccountTypeID, IsActive) VALUES (1, 'Acme Tours', 2, 1);" +
                "INSERT INTO SdTransactions (TransactionID, CreditNote_InvoiceID, ReservationID, AccountID, ExpenseTypeID, DateCreated, Amount) VALUES (1, 501, 10, 1, 26, '2026-03-02 09:15:00', -1250);")
                .Run("CreditNoteDetails", "GetCreditNotesDetailsReport", "2026-03-01", "2026-03-31");

            // The bytes are reopened from memory so the sheet name, header cells and cell types
            // can be inspected.
            using (XLWorkbook lWorkbook = new XLWorkbook(new MemoryStream(Converter.ConvertToExcel(lReport))))
            {
                IXLWorksheet lSheet = lWorkbook.Worksheets.Single();
                Assert.Equal("List of Credit Notes", lSheet.Name);
                Assert.Equal("Lakeside Lodge", lSheet.Cell(1, 1).GetString());
                Assert.Equal("List of Credit Notes", lSheet.Cell(3, 1).GetString());
                // The amount is found as the cell to the right of the account name rather than at
                // a fixed address. It must be a number cell, and its expected 1250 is the stored
                // -1250 with the sign reversed.
                IXLCell lAmount = lSheet.CellsUsed().Single(c => c.GetString() == "Acme Tours").CellRight();
                Assert.Equal(XLDataType.Number, lAmount.DataType);
                Assert.Equal(1250m, lAmount.GetValue<decimal>());
            }
        }

        [Fact]
        public void ConvertToPDFWritesTheHeaderAndEachPagesColumnsAndRows()
        {
            Report lReport = new TestDatabase(DepositsTests.cDeposits).Run("OnHandAtMonthEnd", "OnHandAtMonthEndReport", "2026-03-10");

            // The bytes are decoded to a string so the %PDF- header, the %%EOF trailer and the
            // parenthesised text strings can be matched.
            string lPdf = Encoding.GetEncoding(28591).GetString(Converter.ConvertToPDF(lReport));
            Assert.StartsWith("%PDF-", lPdf);
            Assert.EndsWith("%%EOF", lPdf.TrimEnd());
            // Page names, a section header, a summary label and a row value (title plus surname
            // from cDeposits) must each appear as a literal text string.
            Assert.Contains("(MonthlyDeposits)", lPdf);
            Assert.Contains("(Deposits BF)", lPdf);
            Assert.Contains("(Deposits Brought Forward)", lPdf);
            Assert.Contains("(Mrs Smith)", lPdf);
        }

        [Fact]
        public void ConvertToPDFSetsASectionWiderThanThePageInTypeThatKeepsItsLastColumnOnThePage()
        {
            // A long product description makes the invoice section wider than fits at the normal
            // text size.
            Report lReport = new TestDatabase(InvoicesTests.cInvoices, "UPDATE GarletorProducts SET Description = 'Sea view, double bed, balcony and a lounge' WHERE ProductID = 100;")
                .Run("AlInvoices", "GetAllInvoicesReport", "2026-03-01", "2026-03-31", "{\"ByDate\":0,\"Entity\":0,\"SummarisedBy\":0}");

            string lPdf = Encoding.GetEncoding(28591).GetString(Converter.ConvertToPDF(lReport));
            // Each text's end, at Helvetica's average character width of 0.6 text sizes.
            double lRightmost = Regex.Matches(lPdf, @"([\d.]+) Tf ([\d.]+) [\d.]+ Td \((.*?)\) Tj").Cast<Match>()
                .Max(m => double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) + m.Groups[3].Value.Length * 0.6 * double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            // Group 1 is the font size, group 2 the x position and group 3 the text. An A4 page is
            // 595 points wide, so every estimated text end must stay within it, and the "(Card)"
            // string must still be written.
            Assert.Contains("(Card)", lPdf);
            Assert.InRange(lRightmost, 0, 595);
        }

        [Fact]
        public void NumericTextIsWrittenAsANumberUnlessItHasALeadingZero()
        {
            TorteBex.ClosedXML lExcel = new TorteBex.ClosedXML("Contacts");
            lExcel.setCellValue(1, 1, "Telephone");
            lExcel.setCellValue(1, 2, "Rooms");
            // A string with a leading zero, such as a telephone number, must stay text so the zero
            // is kept, while "12" becomes a number.
            lExcel.setCellValue(2, 1, "0821234567");
            lExcel.setCellValue(2, 2, "12");

            Assert.Equal(XLDataType.Text, lExcel.WorkBook.Worksheet(1).Cell(2, 1).DataType);
            Assert.Equal(XLDataType.Number, lExcel.WorkBook.Worksheet(1).Cell(2, 2).DataType);
            // With one sheet, the rows land in the report's own first section, and with an empty
            // title the header takes the sheet name.
            Report lReport = Converter.ConvertFromExcel(lExcel, "", new List<string>(), DateTime.Today, DateTime.Today);
            Assert.Equal(new[] { "0821234567", "12" }, Cells(lReport.Sections[0].Rows.Single()));
            Assert.Equal("Contacts", lReport.Header);
        }

        [Fact]
        public void SheetNamesAreCleanedToExcelsRules()
        {
            // The name is over 31 characters and contains ':' and '/', which are not allowed in
            // Excel sheet names.
            TorteBex.ClosedXML lExcel = new TorteBex.ClosedXML("Posted to Accounts: 01/03/2026 - 31/03/2026");
            // Adding a sheet with the same name must still give a second worksheet, since Excel
            // needs distinct sheet names.
            lExcel.addSheet("Posted to Accounts: 01/03/2026 - 31/03/2026");

            string lName = lExcel.getActiveSheetName();
            Assert.True(lName.Length <= 31);
            // None of the characters Excel disallows in sheet names may survive.
            Assert.Equal(-1, lName.IndexOfAny(new[] { ':', '/', '\\', '?', '*', '[', ']' }));
            Assert.StartsWith("Posted to Accounts", lName);
            Assert.Equal(2, lExcel.WorkBook.Worksheets.Count);
        }
    }
}
