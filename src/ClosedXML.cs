/*
 * Wraps a ClosedXML workbook around one "active sheet" pointer, and every value, formula, style,
 * range and page-setup call writes to that sheet, so addSheet and setActiveSheet must come before
 * the calls meant for the new sheet. setCellValue picks the stored cell type from the value's
 * TypeCode and sends strings through setCellText, which reads them as numbers, current-culture
 * dates or text. ClosedXML writes no charts, so CreateChart only queues a ChartRequest.
 * GetAsStreamBytes saves the workbook and then has addCharts open the saved package with the Open
 * XML SDK and add drawing and chart parts. Every sheet name passes cleanSheetName, which keeps
 * Excel's naming rules and keeps names unique.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using DocumentFormat.OpenXml.Packaging;

namespace TorteBex
{
    /// <summary>
    /// The reports' Excel sheet: writes values, styles, formulas, page setup and charts into a ClosedXML workbook.
    /// Rows and columns are 1-based; a write or style call for row 0 or column 0 is skipped.
    /// </summary>
    public class ClosedXML
    {
        /// <summary>
        /// Top, Bottom and Right each draw one edge of a range (its first row, last row or last
        /// column); All draws the outside and inside lines, and so does any value the switch in
        /// setRangeBorders has no case for.
        /// </summary>
        public enum BorderSide
        {
            Top,
            Bottom,
            Right,
            All
        }

        /// <summary>
        /// The only value; getChartXml turns it into a "percentStacked" line grouping and would
        /// give any other value the "standard" grouping.
        /// </summary>
        public enum ChartTypes
        {
            xlLineStacked100
        }

        /// <summary>
        /// A queued CreateChart call, kept until GetAsStreamBytes. Sheet is the worksheet object,
        /// and its Name is only read at save time, so a rename after CreateChart still finds the
        /// sheet. Position and size are in pixels; FirstRow and LastRow are row numbers as text,
        /// and the column fields are column letters.
        /// </summary>
        private class ChartRequest
        {
            public global::ClosedXML.Excel.IXLWorksheet Sheet;
            public int Left;
            public int Top;
            public int Width;
            public int Height;
            public string FirstRow;
            public string LastRow;
            public string XCol;
            public string Series1Col;
            public string Series2Col;
            public string Title;
            public ChartTypes Type;
        }

        /// <summary>
        /// English Metric Units per screen pixel: 914400 per inch divided by 96 pixels per inch
        /// gives 9525, so a chart 400 pixels wide is 3,810,000 EMU.
        /// </summary>
        private const int EmuPerPixel = 9525;
        /// <summary>
        /// Excel's limit on the length of a sheet name.
        /// </summary>
        private const int MaxSheetNameLength = 31;

        private global::ClosedXML.Excel.XLWorkbook mWorkBook;
        private global::ClosedXML.Excel.IXLWorksheet mActiveSheet;
        /// <summary>
        /// Queued charts in call order. They are only read, never cleared, so each GetAsStreamBytes
        /// adds all of them again to a freshly saved copy.
        /// </summary>
        private List<ChartRequest> mCharts = new List<ChartRequest>();

        /// <summary>
        /// The first sheet is created and made active at once, so the write calls have a target
        /// before any addSheet.
        /// </summary>
        public ClosedXML(string pFirstSheetName)
        {
            mWorkBook = new global::ClosedXML.Excel.XLWorkbook();
            mActiveSheet = mWorkBook.Worksheets.Add(cleanSheetName(pFirstSheetName, null));
        }

        public global::ClosedXML.Excel.XLWorkbook WorkBook
        {
            get { return mWorkBook; }
        }

        #region Sheets

        public string getActiveSheetName()
        {
            return mActiveSheet.Name;
        }

        /// <summary>
        /// pSheetIndex is ClosedXML's 1-based position of the sheet in the workbook.
        /// </summary>
        public void setActiveSheet(int pSheetIndex)
        {
            mActiveSheet = mWorkBook.Worksheet(pSheetIndex);
        }

        public void setActiveSheetName(string pName)
        {
            // Passing the active sheet leaves it out of the uniqueness check, so renaming a sheet
            // to its own name, or to that name in other letter case, adds no " (2)" suffix.
            mActiveSheet.Name = cleanSheetName(pName, mActiveSheet);
        }

        public void addSheet(string pName)
        {
            // The new sheet also becomes the active one, and all later writes go to it until
            // setActiveSheet is called.
            mActiveSheet = mWorkBook.Worksheets.Add(cleanSheetName(pName, null));
        }

        /// <summary>
        /// Returns the whole .xlsx package as bytes. Without queued charts these are the saved
        /// bytes as they are; with charts the saved package is copied and then edited by addCharts.
        /// </summary>
        public byte[] GetAsStreamBytes()
        {
            // ClosedXML reads the stream it saved to last on its next save, so that stream is left open,
            // and the charts go into a copy of it.
            var lSaved = new MemoryStream();
            mWorkBook.SaveAs(lSaved);
            if (mCharts.Count == 0)
            {
                return lSaved.ToArray();
            }

            using (var lStream = new MemoryStream())
            {
                // SaveAs leaves the position at the end of the stream; without this rewind CopyTo
                // would copy nothing.
                lSaved.Position = 0;
                lSaved.CopyTo(lStream);
                // addCharts disposes its SpreadsheetDocument before it returns, which writes the
                // edited parts back into lStream, so ToArray sees the charts.
                addCharts(lStream);
                return lStream.ToArray();
            }
        }

        #endregion Sheets

        #region Values and formulas

        /// <summary>
        /// A row or column below 1 is ignored. A null value has TypeCode Empty and becomes an empty
        /// string. Enums are sent to the default branch instead of the integer branch their
        /// underlying type code would pick, so they go in through ToString and setCellText.
        /// </summary>
        public void setCellValue(int pRow, int pCol, object pValue)
        {
            if (pRow < 1 || pCol < 1)
            {
                return;
            }

            var lCell = mActiveSheet.Cell(pRow, pCol);
            switch (pValue is Enum ? TypeCode.Object : Convert.GetTypeCode(pValue))
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    lCell.SetValue(string.Empty);
                    break;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // As in Excel, a number entered into a text-formatted cell is kept as its text.
                    if (isTextFormat(lCell))
                    {
                        // Invariant culture keeps the text culture-neutral: 1234.5m becomes
                        // "1234.5", never "1234,5".
                        lCell.SetValue(Convert.ToString(pValue, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        lCell.SetValue(Convert.ToDouble(pValue, CultureInfo.InvariantCulture));
                    }
                    break;
                case TypeCode.DateTime:
                    lCell.SetValue((DateTime)pValue);
                    break;
                case TypeCode.Boolean:
                    lCell.SetValue((bool)pValue);
                    break;
                // Strings, chars, enums and any other object land here as their ToString text,
                // which setCellText may still store as a number or a date.
                default:
                    setCellText(lCell, pValue.ToString());
                    break;
            }
        }

        public void setCellValue(int pRow, string pColLetter, object pValue)
        {
            if (!string.IsNullOrEmpty(pColLetter))
            {
                // The letter is turned into a column number ("C" is 3, "AA" is 27); a null or
                // empty letter writes nothing.
                setCellValue(pRow, global::ClosedXML.Excel.XLHelper.GetColumnNumberFromLetter(pColLetter), pValue);
            }
        }

        public void setCellFormula(int pRow, int pCol, int pRow1, int pCol1, string pOperator, int pRow2, int pCol2)
        {
            // The operator is put in as given: row 5, columns 2 and 3 with "+" give "B5+C5".
            setFormula(pRow, pCol, getCellName(pRow1, pCol1) + pOperator + getCellName(pRow2, pCol2));
        }

        public void setCellFormula1(int pRow, int pCol, string pFormula)
        {
            setFormula(pRow, pCol, pFormula);
        }

        public void setCellFormulaR1C1(int pRow, int pCol, string pFormula)
        {
            // Every caller builds this text from getCellName, i.e. with A1 references.
            setFormula(pRow, pCol, pFormula);
        }

        /// <summary>
        /// pUnused is not read. Traced: from row 9, column 11 to row 8, column 11 gives Min and Max
        /// rows 8 and 9 and column K both times, so "SUM(K8:K9)".
        /// </summary>
        public void setCellSumFormula(int pRow, int pCol, int pFromRow, int pFromCol, int pToRow, int pToCol, int pUnused = 0)
        {
            // Excel reads a range from its corners in either order (K9:K8 is K8:K9); ClosedXML takes them top-left first.
            setFormula(pRow, pCol, "SUM(" + getCellName(Math.Min(pFromRow, pToRow), Math.Min(pFromCol, pToCol)) + ":" + getCellName(Math.Max(pFromRow, pToRow), Math.Max(pFromCol, pToCol)) + ")");
        }

        public void setCellSumFormula1(int pRow, int pCol, string pFormula)
        {
            setFormula(pRow, pCol, pFormula);
        }

        public string getCellName(int pRow, int pCol)
        {
            // Does no range check: row 12, column 28 gives "AB12".
            return global::ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(pCol) + pRow.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The comment is only added when both row and column are 1 or more.
        /// </summary>
        public void addComments(int pRow, int pCol, string pText)
        {
            if (pRow > 0 && pCol > 0)
            {
                mActiveSheet.Cell(pRow, pCol).CreateComment().AddText(pText);
            }
        }

        #endregion Values and formulas

        #region Number formats

        /// <summary>
        /// The result has a positive and a negative section: with symbol "R" it is "R "#,##0.00;"R
        /// "-#,##0.00 (each symbol quoted), so a negative amount shows the minus between the symbol
        /// and the digits. A null symbol takes the active venue's symbol.
        /// </summary>
        public string getCurrencyFormat(string pCurrencySymbol = null)
        {
            return buildCurrencyFormat(pCurrencySymbol, "#,##0.00");
        }

        public string getCurrencyFormatCommaNoDecimals()
        {
            return buildCurrencyFormat(null, "#,##0");
        }

        public void setCellFormat(int pRow, int pCol, string pNumberFormat)
        {
            // Each format passes cleanNumberFormat before it is set, so a bare leading currency
            // symbol is quoted.
            styleCell(pRow, pCol, s => s.NumberFormat.Format = cleanNumberFormat(pNumberFormat));
        }

        public void setCellFormatText(int pRow, int pCol)
        {
            // "@" is Excel's text format. Once it is set, setCellValue stores numbers and numeric
            // strings in this cell as text, so the format has to be set before the value.
            setCellFormat(pRow, pCol, "@");
        }

        public void setRowFormat(int pRow, string pNumberFormat)
        {
            styleRow(pRow, s => s.NumberFormat.Format = cleanNumberFormat(pNumberFormat));
        }

        public void setRowFormatText(int pRow)
        {
            setRowFormat(pRow, "@");
        }

        public void setColFormat(int pCol, string pNumberFormat)
        {
            styleCol(pCol, s => s.NumberFormat.Format = cleanNumberFormat(pNumberFormat));
        }

        public void setColFormatText(int pCol)
        {
            setColFormat(pCol, "@");
        }

        #endregion Number formats

        #region Cell styles

        public void setCellWrapText(int pRow, int pCol)
        {
            styleCell(pRow, pCol, s => s.Alignment.WrapText = true);
        }

        public void setCellFontBold(int pRow, int pCol)
        {
            styleCell(pRow, pCol, s => s.Font.Bold = true);
        }

        public void setCellFontSize(int pRow, int pCol, int pSize)
        {
            styleCell(pRow, pCol, s => s.Font.FontSize = pSize);
        }

        public void setCellFontColor(int pRow, int pCol, Color pColor)
        {
            styleCell(pRow, pCol, s => s.Font.FontColor = global::ClosedXML.Excel.XLColor.FromColor(pColor));
        }

        public void setCellColor(int pRow, int pCol, Color pFill)
        {
            styleCell(pRow, pCol, s => s.Fill.BackgroundColor = global::ClosedXML.Excel.XLColor.FromColor(pFill));
        }

        public void setCellAlignment(int pRow, int pCol, HorizontalAlignment pAlignment)
        {
            styleCell(pRow, pCol, s => s.Alignment.Horizontal = toExcel(pAlignment));
        }

        public void setCellBorders(int pRow, int pCol, Color pColor)
        {
            // On a single cell the All side gives a medium line on all four edges; there are no
            // inside lines to draw.
            setRangeBorders(pRow, pCol, pRow, pCol, pColor, BorderSide.All, global::ClosedXML.Excel.XLBorderStyleValues.Medium);
        }

        public void setCellBordersThin(int pRow, int pCol, Color pColor)
        {
            setRangeBorders(pRow, pCol, pRow, pCol, pColor, BorderSide.All, global::ClosedXML.Excel.XLBorderStyleValues.Thin);
        }

        #endregion Cell styles

        #region Row styles

        public void setRowFontBold(int pRow)
        {
            styleRow(pRow, s => s.Font.Bold = true);
        }

        public void setRowFontSize(int pRow, int pSize)
        {
            styleRow(pRow, s => s.Font.FontSize = pSize);
        }

        public void setRowFontUnderline(int pRow)
        {
            styleRow(pRow, s => s.Font.Underline = global::ClosedXML.Excel.XLFontUnderlineValues.Single);
        }

        public void setRowFontColor(int pRow, Color pColor)
        {
            styleRow(pRow, s => s.Font.FontColor = global::ClosedXML.Excel.XLColor.FromColor(pColor));
        }

        public void setRowColor(int pRow, Color pFill)
        {
            styleRow(pRow, s => s.Fill.BackgroundColor = global::ClosedXML.Excel.XLColor.FromColor(pFill));
        }

        public void setRowHeight(int pRow, double pHeight)
        {
            if (pRow > 0)
            {
                mActiveSheet.Row(pRow).Height = pHeight;
            }
        }

        public void setRowWrapText(int pRow)
        {
            styleRow(pRow, s => s.Alignment.WrapText = true);
        }

        public void setRowAlignment(int pRow, HorizontalAlignment pAlignment)
        {
            styleRow(pRow, s => s.Alignment.Horizontal = toExcel(pAlignment));
        }

        public void adjustRowsToContents()
        {
            // Only rows that already hold content are measured, so this needs to run after the
            // values are written; text written later does not re-adjust the heights.
            mActiveSheet.RowsUsed().AdjustToContents();
        }

        public void group(int pFromRow, int pToRow)
        {
            if (pFromRow > 0 && pToRow >= pFromRow)
            {
                // The rows become one outline group; a row below 1, or an end row before the start
                // row, leaves the sheet as it is.
                mActiveSheet.Rows(pFromRow, pToRow).Group();
            }
        }

        public void collapseRows()
        {
            // Collapses the outline groups on the active sheet, so it is called after group.
            mActiveSheet.CollapseRows();
        }

        #endregion Row styles

        #region Column styles

        public void setColWidth(int pCol, double pWidth)
        {
            if (pCol > 0)
            {
                mActiveSheet.Column(pCol).Width = pWidth;
            }
        }

        public void setColWidthHidden(int pCol)
        {
            if (pCol > 0)
            {
                // A hidden column is still drawn by a chart that uses it, because getChartXml sets
                // plotVisOnly to 0.
                mActiveSheet.Column(pCol).Hide();
            }
        }

        public void setColFontSize(int pCol, int pSize)
        {
            styleCol(pCol, s => s.Font.FontSize = pSize);
        }

        public void setColFontBold(int pCol)
        {
            styleCol(pCol, s => s.Font.Bold = true);
        }

        public void setColFontUnderline(int pCol)
        {
            styleCol(pCol, s => s.Font.Underline = global::ClosedXML.Excel.XLFontUnderlineValues.Single);
        }

        public void setColAlignment(int pCol, HorizontalAlignment pAlignment)
        {
            styleCol(pCol, s => s.Alignment.Horizontal = toExcel(pAlignment));
        }

        public void setColColor(int pCol, Color pFill)
        {
            styleCol(pCol, s => s.Fill.BackgroundColor = global::ClosedXML.Excel.XLColor.FromColor(pFill));
        }

        public void DeleteCol(int pCol)
        {
            if (pCol > 0)
            {
                // Deleting the column shifts the columns to its right one place left, so column
                // numbers used afterwards point one column further along.
                mActiveSheet.Column(pCol).Delete();
            }
        }

        #endregion Column styles

        #region Ranges

        /// <summary>
        /// Nothing is merged when any corner is below 1. Vertical Top and Bottom map to themselves,
        /// and any other value centres.
        /// </summary>
        public void mergeAndAlign(int pRow1, int pCol1, int pRow2, int pCol2, HorizontalAlignment pHorizontal, VerticalAlignment pVertical)
        {
            var lRange = getRange(pRow1, pCol1, pRow2, pCol2);
            if (lRange == null)
            {
                return;
            }

            lRange.Merge();
            lRange.Style.Alignment.Horizontal = toExcel(pHorizontal);
            lRange.Style.Alignment.Vertical = pVertical == VerticalAlignment.Top ? global::ClosedXML.Excel.XLAlignmentVerticalValues.Top
                : pVertical == VerticalAlignment.Bottom ? global::ClosedXML.Excel.XLAlignmentVerticalValues.Bottom
                : global::ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        }

        public void setBorders(int pRow1, int pCol1, int pRow2, int pCol2, Color pColor, BorderSide pSide)
        {
            setRangeBorders(pRow1, pCol1, pRow2, pCol2, pColor, pSide, global::ClosedXML.Excel.XLBorderStyleValues.Medium);
        }

        public void setBordersThin(int pRow1, int pCol1, int pRow2, int pCol2, Color pColor, BorderSide pSide)
        {
            setRangeBorders(pRow1, pCol1, pRow2, pCol2, pColor, pSide, global::ClosedXML.Excel.XLBorderStyleValues.Thin);
        }

        public void setBorderOutside(int pRow1, int pCol1, int pRow2, int pCol2, Color pColor)
        {
            var lRange = getRange(pRow1, pCol1, pRow2, pCol2);
            if (lRange != null)
            {
                // Always a thin line, on the outer edges of the range only, with no inside lines.
                lRange.Style.Border.SetOutsideBorder(global::ClosedXML.Excel.XLBorderStyleValues.Thin)
                    .Border.SetOutsideBorderColor(global::ClosedXML.Excel.XLColor.FromColor(pColor));
            }
        }

        public void setRangeRowColor(int pRow, int pFromCol, int pToCol, Color pFill)
        {
            var lRange = getRange(pRow, pFromCol, pRow, pToCol);
            if (lRange != null)
            {
                lRange.Style.Fill.BackgroundColor = global::ClosedXML.Excel.XLColor.FromColor(pFill);
            }
        }

        public void setRangeColColor(int pCol, int pFromRow, int pToRow, Color pFill)
        {
            var lRange = getRange(pFromRow, pCol, pToRow, pCol);
            if (lRange != null)
            {
                lRange.Style.Fill.BackgroundColor = global::ClosedXML.Excel.XLColor.FromColor(pFill);
            }
        }

        public void Sort(int pFirstRow, int pFirstCol, int pLastRow, int pLastCol, int pSortCol, bool pAscending)
        {
            // pSortCol is a sheet column inside the range; ClosedXML counts it from the range's first column.
            // A range of empty rows stays as it is, as in Excel (ClosedXML throws on it).
            var lRange = getRange(pFirstRow, pFirstCol, pLastRow, pLastCol);
            if (lRange != null && !lRange.IsEmpty() && pSortCol >= pFirstCol && pSortCol <= pLastCol)
            {
                // Traced: range C5:F20 sorted on column E (5) gives 5 - 3 + 1, so ClosedXML sorts
                // by the range's third column.
                lRange.Sort(pSortCol - pFirstCol + 1, pAscending ? global::ClosedXML.Excel.XLSortOrder.Ascending : global::ClosedXML.Excel.XLSortOrder.Descending);
            }
        }

        #endregion Ranges

        #region Page setup

        public void setPageOrientation(bool pLandscape)
        {
            mActiveSheet.PageSetup.PageOrientation = pLandscape ? global::ClosedXML.Excel.XLPageOrientation.Landscape : global::ClosedXML.Excel.XLPageOrientation.Portrait;
        }

        public void SetMargins(double pLeft, double pRight, double pTop, double pBottom)
        {
            // In inches, as ClosedXML (and the one caller's 0.3) has them.
            mActiveSheet.PageSetup.Margins.Left = pLeft;
            mActiveSheet.PageSetup.Margins.Right = pRight;
            mActiveSheet.PageSetup.Margins.Top = pTop;
            mActiveSheet.PageSetup.Margins.Bottom = pBottom;
        }

        public void FitToPage()
        {
            // Scales the print to one page wide and one page tall.
            mActiveSheet.PageSetup.FitToPages(1, 1);
        }

        #endregion Page setup

        #region Charts

        /// <summary>
        /// Only records the request against the current active sheet; nothing is written until
        /// GetAsStreamBytes. pFirstRow and pLastRow are row numbers as text (such as "2" and "10"),
        /// and the column arguments are letters.
        /// </summary>
        public void CreateChart(int pLeft, int pTop, int pWidth, int pHeight, string pFirstRow, string pLastRow, string pXCol, string pSeries1Col, string pSeries2Col, string pTitle, ClosedXML.ChartTypes pType)
        {
            mCharts.Add(new ChartRequest
            {
                Sheet = mActiveSheet,
                Left = pLeft,
                Top = pTop,
                Width = pWidth,
                Height = pHeight,
                FirstRow = pFirstRow,
                LastRow = pLastRow,
                XCol = pXCol,
                Series1Col = pSeries1Col,
                Series2Col = pSeries2Col,
                Title = pTitle,
                Type = pType
            });
        }

        // ClosedXML writes no charts: each sheet that has some gets a drawing part with one chart part per chart.
        private void addCharts(MemoryStream pStream)
        {
            // The copy is opened for editing; disposing the document at the end of the using block
            // writes the changed parts back into pStream.
            using (var lDocument = SpreadsheetDocument.Open(pStream, true))
            {
                var lWorkbookPart = lDocument.WorkbookPart;
                // Grouping by sheet name gives each sheet one drawing part that holds all of its
                // charts.
                foreach (var lSheetCharts in mCharts.GroupBy(c => c.Sheet.Name))
                {
                    // The workbook's sheet entry gives the relationship id that leads to that
                    // sheet's worksheet part.
                    var lSheet = lWorkbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().First(s => s.Name == lSheetCharts.Key);
                    var lWorksheetPart = (WorksheetPart)lWorkbookPart.GetPartById(lSheet.Id);
                    // A new drawing part related to the worksheet part; each chart part is related
                    // to this drawing part, not to the worksheet.
                    var lDrawingsPart = lWorksheetPart.AddNewPart<DrawingsPart>();
                    var lAnchors = new StringBuilder();
                    foreach (var lChart in lSheetCharts)
                    {
                        var lChartPart = lDrawingsPart.AddNewPart<ChartPart>();
                        writePart(lChartPart, getChartXml(lChart));
                        // Each chart gets an absolute anchor, so it sits at a pixel offset from
                        // the sheet's top-left corner and does not move with cells: Left 10 and
                        // Width 400 become x 95250 and cx 3810000. The chart part has already been
                        // added when ChartParts is counted, so the first chart gets cNvPr id 2 and
                        // the second id 3. The r:id is the relationship from the drawing part to
                        // this chart part.
                        lAnchors.AppendFormat(CultureInfo.InvariantCulture,
                            "<xdr:absoluteAnchor><xdr:pos x=\"{0}\" y=\"{1}\"/><xdr:ext cx=\"{2}\" cy=\"{3}\"/>"
                            + "<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"{4}\" name=\"Chart {4}\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>"
                            + "<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm>"
                            + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart r:id=\"{5}\"/></a:graphicData></a:graphic>"
                            + "</xdr:graphicFrame><xdr:clientData/></xdr:absoluteAnchor>",
                            (long)lChart.Left * EmuPerPixel, (long)lChart.Top * EmuPerPixel, (long)lChart.Width * EmuPerPixel, (long)lChart.Height * EmuPerPixel,
                            lDrawingsPart.ChartParts.Count() + 1, lDrawingsPart.GetIdOfPart(lChartPart));
                    }

                    // The drawing part is written once, after all of the sheet's anchors are
                    // collected, with the namespace prefixes that the anchors use.
                    writePart(lDrawingsPart, "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\""
                        + " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\""
                        + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" + lAnchors + "</xdr:wsDr>");

                    // The worksheet's <drawing> goes before the elements the schema puts after it.
                    var lWorksheet = lWorksheetPart.Worksheet;
                    // The worksheet's drawing element points to the drawing part through its
                    // relationship id; without it the charts would not be shown.
                    var lDrawing = new DocumentFormat.OpenXml.Spreadsheet.Drawing { Id = lWorksheetPart.GetIdOfPart(lDrawingsPart) };
                    var lNext = lWorksheet.ChildElements.FirstOrDefault(e => e is DocumentFormat.OpenXml.Spreadsheet.LegacyDrawing
                        || e is DocumentFormat.OpenXml.Spreadsheet.LegacyDrawingHeaderFooter
                        || e is DocumentFormat.OpenXml.Spreadsheet.TableParts
                        || e is DocumentFormat.OpenXml.Spreadsheet.WorksheetExtensionList);
                    // With none of those elements present, the drawing goes at the end of the
                    // worksheet.
                    if (lNext == null)
                    {
                        lWorksheet.AppendChild(lDrawing);
                    }
                    else
                    {
                        lWorksheet.InsertBefore(lDrawing, lNext);
                    }
                }
            }
        }

        private string getChartXml(ChartRequest pChart)
        {
            // Sheet names are quoted with apostrophes doubled, as Excel requires in references:
            // sheet "Bob's" gives 'Bob''s'!.
            var lSheet = "'" + pChart.Sheet.Name.Replace("'", "''") + "'!";
            // Builds an absolute column reference such as 'Sales'!$B$2:$B$10, escaped for XML by
            // SecurityElement.Escape.
            Func<string, string> lColumn = c => SecurityElement.Escape(lSheet + "$" + c + "$" + pChart.FirstRow + ":$" + c + "$" + pChart.LastRow);
            var lSeries = new StringBuilder();
            var lIndex = 0;
            // There are two series, index 0 and 1, and both use XCol as their categories.
            foreach (var lCol in new[] { pChart.Series1Col, pChart.Series2Col })
            {
                // idx and order share the value, so the series are drawn in the order given;
                // markers are off and smooth 0 gives straight line segments.
                lSeries.AppendFormat("<c:ser><c:idx val=\"{0}\"/><c:order val=\"{0}\"/><c:marker><c:symbol val=\"none\"/></c:marker>"
                    + "<c:cat><c:strRef><c:f>{1}</c:f></c:strRef></c:cat><c:val><c:numRef><c:f>{2}</c:f></c:numRef></c:val>"
                    + "<c:smooth val=\"0\"/></c:ser>", lIndex++, lColumn(pChart.XCol), lColumn(lCol));
            }

            // plotVisOnly 0: the series columns may be hidden (setColWidthHidden) and are still drawn.
            return "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                + "<c:chart><c:title><c:tx><c:rich><a:bodyPr/><a:p><a:r><a:t>" + SecurityElement.Escape(pChart.Title) + "</a:t></a:r></a:p></c:rich></c:tx>"
                + "<c:overlay val=\"0\"/></c:title><c:autoTitleDeleted val=\"0\"/><c:plotArea><c:layout/>"
                + "<c:lineChart><c:grouping val=\"" + (pChart.Type == ChartTypes.xlLineStacked100 ? "percentStacked" : "standard") + "\"/>"
                + "<c:varyColors val=\"0\"/>" + lSeries + "<c:axId val=\"1\"/><c:axId val=\"2\"/></c:lineChart>"
                + "<c:catAx><c:axId val=\"1\"/><c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/><c:axPos val=\"b\"/><c:crossAx val=\"2\"/></c:catAx>"
                + "<c:valAx><c:axId val=\"2\"/><c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/><c:axPos val=\"l\"/><c:majorGridlines/><c:crossAx val=\"1\"/></c:valAx>"
                + "</c:plotArea><c:plotVisOnly val=\"0\"/></c:chart></c:chartSpace>";
        }

        /// <summary>
        /// FileMode.Create replaces whatever the part held. UTF8Encoding(false) writes no byte
        /// order mark, so the bytes start with the declaration that names UTF-8.
        /// </summary>
        private static void writePart(OpenXmlPart pPart, string pXml)
        {
            using (var lWriter = new StreamWriter(pPart.GetStream(FileMode.Create), new UTF8Encoding(false)))
            {
                lWriter.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + pXml);
            }
        }

        #endregion Charts

        #region Helpers

        // A number format that starts with a bare currency symbol ("R 0.00") gets the symbol quoted: Excel takes letters in a
        // format only quoted, and the reports write the venue's symbol bare.
        private static string cleanNumberFormat(string pNumberFormat)
        {
            // Group 1 is a run with at least one letter and none of whitespace, quote, backslash,
            // bracket, 0 # ? . , ; : / @ %, plus trailing spaces, followed by a 0, # or ?
            // placeholder. "R 0.00" matches with "R ". Already quoted text, a "[$…]" code or
            // "General" does not match and is left as it is. A null format fails to match and is
            // returned as null.
            var lMatch = Regex.Match(pNumberFormat ?? "", @"^([^\s""\\\[0#?.,;:/@%]*[A-Za-z][^\s""\\\[0#?.,;:/@%]*\s*)(?=[0#?])");
            // The lookahead takes up no width, so the rest starts at the placeholder: "R 0.00"
            // becomes "R "0.00 with the symbol quoted.
            return lMatch.Success ? "\"" + lMatch.Groups[1].Value + "\"" + pNumberFormat.Substring(lMatch.Length) : pNumberFormat;
        }

        private string buildCurrencyFormat(string pCurrencySymbol, string pAmountFormat)
        {
            // The symbol and a trailing space sit inside one quoted literal.
            var lSymbol = "\"" + (pCurrencySymbol ?? GarletorUtils.GarletorCache.ActiveVenue.CurrencySymbol) + " \"";
            return lSymbol + pAmountFormat + ";" + lSymbol + "-" + pAmountFormat;
        }

        // A string goes in as text when the cell is formatted "@" or it has a leading zero (a telephone number, a code),
        // as a number when it reads as one (invariant culture), as a date or a time of day when it is a DateTime's text in
        // the current culture (ToString, ToShortDateString, ToShortTimeString …), else as text. A date's leading zero is its
        // pattern's (dd, MM, HH). A date before 1900, which Excel has no serial number for, stays text. A date in a cell of
        // no number format takes the pattern it was written in, as Excel gives a date typed into a General cell a date format.
        private static void setCellText(global::ClosedXML.Excel.IXLCell pCell, string pText)
        {
            double lNumber;
            DateTime lDate = DateTime.MinValue;
            var lIsTextFormat = isTextFormat(pCell);
            // A text format, or a leading zero after optional blanks ("0821234567"), keeps the
            // string as text and skips the number test.
            var lIsText = lIsTextFormat || Regex.IsMatch(pText, @"^\s*0\d");
            var lFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            string lPattern;
            // Only leading and trailing blanks, a sign and a decimal point are allowed, with no
            // thousands separator: " -12.5 " is a number, but "1,234" and "12,5" are not. NaN and
            // infinity are turned away and go on to the date test.
            if (!lIsText && double.TryParse(pText, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out lNumber)
                && !double.IsNaN(lNumber) && !double.IsInfinity(lNumber))
            {
                pCell.SetValue(lNumber);
            }
            else if (!lIsTextFormat && (lPattern = "GgdtT".SelectMany(f => lFormat.GetAllDateTimePatterns(f)).FirstOrDefault(p => DateTime.TryParseExact(pText, p, lFormat, DateTimeStyles.NoCurrentDateDefault, out lDate) && (lDate.Year == 1 || lDate.Year >= 1900))) != null)
            {
                // This is read before SetValue, so it describes the cell's format as it was before
                // the date went in.
                var lIsGeneral = pCell.Style.NumberFormat.NumberFormatId == 0 && string.IsNullOrEmpty(pCell.Style.NumberFormat.Format);
                // A time-only text is stored as its TimeSpan rather than as a date in year 1.
                pCell.SetValue(lDate.Year == 1 ? (global::ClosedXML.Excel.XLCellValue)lDate.TimeOfDay : (global::ClosedXML.Excel.XLCellValue)lDate);
                if (lIsGeneral)
                {
                    // The .NET pattern that matched becomes the cell's number format, so the cell
                    // shows the date in the shape it was written.
                    pCell.Style.NumberFormat.Format = lPattern;
                }
            }
            else
            {
                pCell.SetValue(pText);
            }
        }

        private static bool isTextFormat(global::ClosedXML.Excel.IXLCell pCell)
        {
            // Built-in number format 49 is Excel's text format "@", so a cell counts as text
            // either by its format string or by that id.
            return pCell.Style.NumberFormat.Format == "@" || pCell.Style.NumberFormat.NumberFormatId == 49;
        }

        private void setFormula(int pRow, int pCol, string pFormula)
        {
            // A row or column below 1 writes no formula.
            if (pRow > 0 && pCol > 0)
            {
                // ClosedXML takes the formula with or without its leading "=".
                mActiveSheet.Cell(pRow, pCol).FormulaA1 = pFormula;
            }
        }

        private void setRangeBorders(int pRow1, int pCol1, int pRow2, int pCol2, Color pColor, BorderSide pSide, global::ClosedXML.Excel.XLBorderStyleValues pLine)
        {
            var lRange = getRange(pRow1, pCol1, pRow2, pCol2);
            if (lRange == null)
            {
                return;
            }

            var lColor = global::ClosedXML.Excel.XLColor.FromColor(pColor);
            switch (pSide)
            {
                case BorderSide.Top:
                    // Only the top edge of the range's first row; the other edges keep their
                    // borders.
                    lRange.FirstRow().Style.Border.SetTopBorder(pLine).Border.SetTopBorderColor(lColor);
                    break;
                case BorderSide.Bottom:
                    lRange.LastRow().Style.Border.SetBottomBorder(pLine).Border.SetBottomBorderColor(lColor);
                    break;
                case BorderSide.Right:
                    lRange.LastColumn().Style.Border.SetRightBorder(pLine).Border.SetRightBorderColor(lColor);
                    break;
                default:
                    // All, and any value without its own case, draws the outer frame and the lines
                    // between all cells in one colour and line style.
                    lRange.Style.Border.SetOutsideBorder(pLine).Border.SetOutsideBorderColor(lColor)
                        .Border.SetInsideBorder(pLine).Border.SetInsideBorderColor(lColor);
                    break;
            }
        }

        private global::ClosedXML.Excel.IXLRange getRange(int pRow1, int pCol1, int pRow2, int pCol2)
        {
            // Any coordinate below 1 gives null, and every caller returns without doing anything
            // on null.
            return pRow1 > 0 && pCol1 > 0 && pRow2 > 0 && pCol2 > 0 ? mActiveSheet.Range(pRow1, pCol1, pRow2, pCol2) : null;
        }

        private void styleCell(int pRow, int pCol, Action<global::ClosedXML.Excel.IXLStyle> pApply)
        {
            if (pRow > 0 && pCol > 0)
            {
                pApply(mActiveSheet.Cell(pRow, pCol).Style);
            }
        }

        private void styleRow(int pRow, Action<global::ClosedXML.Excel.IXLStyle> pApply)
        {
            if (pRow > 0)
            {
                pApply(mActiveSheet.Row(pRow).Style);
            }
        }

        private void styleCol(int pCol, Action<global::ClosedXML.Excel.IXLStyle> pApply)
        {
            if (pCol > 0)
            {
                pApply(mActiveSheet.Column(pCol).Style);
            }
        }

        private static global::ClosedXML.Excel.XLAlignmentHorizontalValues toExcel(HorizontalAlignment pAlignment)
        {
            return pAlignment == HorizontalAlignment.Center ? global::ClosedXML.Excel.XLAlignmentHorizontalValues.Center
                : pAlignment == HorizontalAlignment.Right ? global::ClosedXML.Excel.XLAlignmentHorizontalValues.Right
                : global::ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
        }

        // Excel's rules: each of the characters : \ / ? * [ ] is replaced by a space (runs of spaces become one),
        // no leading or trailing blank or apostrophe, at most 31 characters, never empty, and unique in the
        // workbook (a " (2)", " (3)" ... suffix).
        private string cleanSheetName(string pName, global::ClosedXML.Excel.IXLWorksheet pRenamedSheet)
        {
            // Traced: "Q1: Sales/Costs" becomes "Q1  Sales Costs", then "Q1 Sales Costs" once the
            // double space is collapsed; blanks and apostrophes are then trimmed from both ends.
            var lName = Regex.Replace(Regex.Replace(pName ?? string.Empty, @"[:\\/?*\[\]]", " "), " {2,}", " ").Trim(' ', '\'');
            if (lName.Length > MaxSheetNameLength)
            {
                // Trimming again after the cut keeps a space or apostrophe from being left at the
                // new end.
                lName = lName.Substring(0, MaxSheetNameLength).TrimEnd(' ', '\'');
            }

            if (lName.Length == 0)
            {
                // A name left empty (such as a null one) becomes "Sheet1", which the loop below
                // may still turn into "Sheet1 (2)".
                lName = "Sheet1";
            }

            var lResult = lName;
            // Letter case is ignored in the match, as Excel does: with "Sales" and "Sales (2)"
            // already present, a new "sales" is tried as "sales (2)" and ends as "sales (3)".
            for (int i = 2; mWorkBook.Worksheets.Any(s => s != pRenamedSheet && string.Equals(s.Name, lResult, StringComparison.OrdinalIgnoreCase)); i++)
            {
                var lSuffix = " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
                // The suffix is added to the cleaned base each time, not to the last try, and the
                // base is cut so the total stays within 31 characters: a 31-character name with "
                // (2)" keeps its first 27.
                lResult = lName.Substring(0, Math.Min(lName.Length, MaxSheetNameLength - lSuffix.Length)).TrimEnd(' ', '\'') + lSuffix;
            }

            return lResult;
        }

        #endregion Helpers
    }
}
