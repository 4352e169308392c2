/*
 * Converts between a worksheet built through the ClosedXML wrapper and the Report model, and from
 * a Report to Excel or PDF bytes. FromExcelReport reads the used range of each worksheet, turning
 * the first row into section columns and every later row into data rows that keep fonts, colours,
 * alignment, widths and merged spans. A single sheet becomes the default section, while several
 * sheets each become a named page with the default page hidden. ToExcelReport goes the other way,
 * writing a header block and then each section's captions and rows, adding a sheet per page. Its
 * mRow and mCol fields are a cursor shared by every print and style method, so those calls must
 * run in the order convertToExcel makes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SBase;

namespace TorteBex.ReportConverter
{
    /// <summary>
    /// Does all of its work in the constructor; GetReportViewer only hands back the finished
    /// Report.
    /// </summary>
    class FromExcelReport
    {
        private ClosedXML mExcelView;
        private Report mReportViewer;
        private ReportBuilder mBuilder;

        public FromExcelReport(ClosedXML pExcelView, string pHeader, List<string> pSubHeaders, List<string> pDescriptions, DateTime pStartDate, DateTime pEndDate, bool pExcludeGeneratedForText = false)
        {
            // A null or empty header falls back to the active sheet's name, which is read before
            // the first sheet is made active below.
            if (string.IsNullOrEmpty(pHeader)) pHeader = pExcelView.getActiveSheetName();

            this.mExcelView = pExcelView;
            this.mReportViewer = new Report(pHeader, pSubHeaders, pDescriptions, pStartDate, pEndDate, pExcludeGeneratedForText);
            this.mBuilder = new ReportBuilder();

            // Makes the first sheet active before parsing; the parse itself reads sheets by index
            // from WorkBook.Worksheets.
            this.mExcelView.setActiveSheet(1);
            this.parseExcelToViewer();
        }

        private void parseExcelToViewer()
        {
            var worksheets = this.mExcelView.WorkBook.Worksheets;
            // One sheet keeps the default page visible and adds its section to it directly. Two or
            // more sheets hide the default page and turn each sheet into a page named after the
            // worksheet.
            if (worksheets.Count == 1)
            {
                this.mReportViewer.HideDefaultPage = false;
                Report.Section section;
                global::ClosedXML.Excel.IXLWorksheet worksheet;
                section = this.getWorksheetAsSection(1, out worksheet);
                // A section is added only when both its Rows and Columns lists exist.
                if (section.Rows != null && section.Columns != null) this.mReportViewer.AddSection(section);
            }
            else
            {
                this.mReportViewer.HideDefaultPage = true;
                for (int i = 1; i <= worksheets.Count; i++)
                {
                    Report.Section section;
                    global::ClosedXML.Excel.IXLWorksheet worksheet;
                    section = this.getWorksheetAsSection(i, out worksheet);
                    if (section.Rows != null && section.Columns != null) this.mReportViewer.AddPage(worksheet.Name, section);
                }
            }
        }

        /// <summary>
        /// Returns a bare new Section when the sheet is missing or has no name. The worksheet also
        /// goes back through the out parameter so the caller can use its name as the page title.
        /// </summary>
        private Report.Section getWorksheetAsSection(int pWorksheetIndex, out global::ClosedXML.Excel.IXLWorksheet worksheet)
        {
            Report.Section returnValue = new Report.Section();
            var worksheets = this.mExcelView.WorkBook.Worksheets;
            worksheet = worksheets.Worksheet(pWorksheetIndex);

            if (worksheet != null && !string.IsNullOrEmpty(worksheet.Name))
            {
                returnValue = this.convertSheetToSection(worksheet);
            }

            return returnValue;
        }

        /// <summary>
        /// Reads the sheet's used range into one section: the first row of that range gives the
        /// column definitions and each later row one data row. Blank rows or columns before the
        /// first used cell are not carried over.
        /// </summary>
        private Report.Section convertSheetToSection(global::ClosedXML.Excel.IXLWorksheet pWorksheet)
        {
            var returnValue = this.mBuilder.NewSection();

            int colSpan = 0;
            var firstRow = true;
            global::ClosedXML.Excel.IXLRange range;
            try
            {
                // On a sheet with no used cells, one of these lookups throws; the catch then
                // returns the empty section from the builder.
                var firstRowUsed = pWorksheet.FirstRowUsed().RowNumber();
                var firstColUsed = pWorksheet.FirstColumnUsed().ColumnNumber();
                var lastRowUsed = pWorksheet.LastRowUsed().RowNumber();
                var lastColUsed = pWorksheet.LastColumnUsed().ColumnNumber();

                range = pWorksheet.Range(firstRowUsed, firstColUsed, lastRowUsed, lastColUsed);
            }
            catch(Exception)
            {
                return returnValue;
            }            

            foreach (var row in range.Rows().ToList())
            {
                // colSpan restarts at 1 for every row, so merge tracking never leaks from one row
                // into the next.
                colSpan = 1;
                if (firstRow)
                {
                    firstRow = false;
                    foreach (var cell in row.Cells().ToList())
                    {
                        // GetFormattedString takes the text as displayed, so values arrive with
                        // the sheet's number formatting already applied; the font size is passed
                        // as 0.
                        var cellValue = cell.GetFormattedString();
                        var cellBold = cell.Style.Font.Bold;
                        var cellUnderline = cell.Style.Font.Underline != global::ClosedXML.Excel.XLFontUnderlineValues.None;
                        var cellFontSize = 0;
                        // Only header columns carry a width, taken from the worksheet column the
                        // cell sits in.
                        var cellWidth = this.getCellWidthAsPixels(cell);
                        var cellAlignment = this.getCellAlignment(cell);
                        string cellForeColor, cellBackColor;
                        this.getCellColor(cell.Style.Font, cell.Style.Fill, out cellForeColor, out cellBackColor);

                        try
                        {
                            // Trace for a row where cells one to three are merged and cell four is
                            // not: cell one sets colSpan to 3 and is emitted with span 3. Cells
                            // two and three lower colSpan to 2 and then 1 and are skipped. Cell
                            // four, seeing colSpan back at 1, is emitted on its own.
                            var isMerged = cell.IsMerged();
                            if (colSpan == 1 && isMerged)
                            {
                                colSpan = cell.MergedRange().RangeAddress.ColumnSpan;
                            }
                            else if (colSpan != 1 && isMerged)
                            {
                                colSpan--;
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            SBase.Utils.WriteLog(ex, SBase.Utils.LogType.Error);
                            // A failure while reading merge information is logged before it is
                            // thrown again, so the whole conversion stops.
                            throw ex;
                        }                        

                        //generate header            
                        var column = this.mBuilder.NewColumn(cellValue, cellBold, cellUnderline, cellForeColor, cellBackColor, cellFontSize, 0, cellWidth, colSpan > 0 ? colSpan : 0, cellAlignment);
                        returnValue.Columns.Add(column);
                    }
                }
                else
                {
                    // Every data row is created with the same fixed builder arguments; only its
                    // cells vary with the sheet.
                    var dataRow = this.mBuilder.NewRow(-1, Report.EntityTypeEnum.None, false, false, "", "", 0, 30);

                    var cells = row.Cells().ToList();
                    for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                    {
                        var cell = cells[cellIndex];

                        var cellValue = cell.GetFormattedString();
                        var cellBold = cell.Style.Font.Bold;
                        var cellUnderline = cell.Style.Font.Underline != global::ClosedXML.Excel.XLFontUnderlineValues.None;
                        var cellFontSize = 0;
                        var cellAlignment = this.getCellAlignment(cell);
                        var numberFormat = cell.Style.NumberFormat;
                        string cellForeColor, cellBackColor;
                        this.getCellColor(cell.Style.Font, cell.Style.Fill, out cellForeColor, out cellBackColor);

                        try
                        {
                            // Same merge handling as in the header row: a merged range yields a
                            // single cell carrying its column span, and the cells it covers are
                            // left out.
                            var isMerged = cell.IsMerged();
                            if (colSpan == 1 && isMerged)
                            {
                                colSpan = cell.MergedRange().RangeAddress.ColumnSpan;
                            }
                            else if (colSpan != 1 && isMerged)
                            {
                                colSpan--;
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            SBase.Utils.WriteLog(ex, SBase.Utils.LogType.Error);
                            throw ex;
                        }

                        //generate row item                        
                        var cellObject = this.mBuilder.NewCell(cellValue, -1, Report.EntityTypeEnum.None, cellBold, cellUnderline, cellForeColor, cellBackColor, cellFontSize, colSpan > 0 ? colSpan : 0, cellAlignment, numberFormat.Format);
                        dataRow.Cells.Add(cellObject);
                    }

                    returnValue.Rows.Add(dataRow);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Deletes empty rows at the top of the sheet until row 1 holds content, then returns the
        /// first used row number. Nothing is deleted when row 1 is already used. The worksheet
        /// itself is changed.
        /// </summary>
        private int startOnFirstDataRow(global::ClosedXML.Excel.IXLWorksheet pWorksheet)
        {
            var rowNumber = pWorksheet.FirstRowUsed().RowNumber();
            if (rowNumber != 1)
            {
                while (pWorksheet.Row(1).IsEmpty())
                {
                    pWorksheet.Row(1).Delete();
                }
                rowNumber = pWorksheet.FirstRowUsed().RowNumber();
            }

            return rowNumber;
        }

        /// <summary>
        /// Converts the column's Excel width to pixels at 9 per width unit, so a width of 20 gives
        /// 180. getColWidthAsExcelUnits divides by the same 9, so widths survive a round trip up to
        /// rounding.
        /// </summary>
        private int getCellWidthAsPixels(global::ClosedXML.Excel.IXLCell cell)
        {
            var excelSystemFontSize11Factor = 9;
            return Convert.ToInt32(cell.WorksheetColumn().Width * excelSystemFontSize11Factor);
        }

        /// <summary>
        /// Only Center and Right map directly; every other horizontal alignment, such as General,
        /// Justify or Fill, becomes left.
        /// </summary>
        private ReportBuilder.HorizontalAlignment getCellAlignment(global::ClosedXML.Excel.IXLCell cell)
        {
            ReportBuilder.HorizontalAlignment returnValue;

            switch (cell.Style.Alignment.Horizontal)
            {
                case global::ClosedXML.Excel.XLAlignmentHorizontalValues.Center:
                    returnValue = ReportBuilder.HorizontalAlignment.center;
                    break;
                case global::ClosedXML.Excel.XLAlignmentHorizontalValues.Right:
                    returnValue = ReportBuilder.HorizontalAlignment.right;
                    break;
                default:
                    returnValue = ReportBuilder.HorizontalAlignment.left;
                    break;
            }

            return returnValue;
        }

        private void getCellColor(global::ClosedXML.Excel.IXLFont pFont, global::ClosedXML.Excel.IXLFill pFill, out string outFontColor, out string outBackColor)
        {
            outFontColor = this.getColorFromExcel(pFont.FontColor, true);
            outBackColor = this.getColorFromExcel(pFill.BackgroundColor, false);
        }

        /// <summary>
        /// Starts from black for text or transparent for fills, and that default remains the result
        /// for any colour type or theme colour not handled below. Explicit and indexed colours use
        /// the colour's own value, while theme colours are resolved through the workbook's theme.
        /// </summary>
        private string getColorFromExcel(global::ClosedXML.Excel.XLColor pExcelColor, bool pIsForeColor)
        {
            var returnValue = "";

            if (pIsForeColor)
                returnValue = System.Drawing.Color.Black.ToHtmlColor();
            else
                returnValue = System.Drawing.Color.Transparent.ToHtmlColor();

            switch (pExcelColor.ColorType)
            {
                case global::ClosedXML.Excel.XLColorType.Color:
                    returnValue = pExcelColor.Color.ToHtmlColor();
                    break;
                case global::ClosedXML.Excel.XLColorType.Indexed:
                    returnValue = pExcelColor.Color.ToHtmlColor();
                    break;
                case global::ClosedXML.Excel.XLColorType.Theme:
                    switch (pExcelColor.ThemeColor)
                    {
                        case global::ClosedXML.Excel.XLThemeColor.Background1:
                            returnValue = this.mExcelView.WorkBook.Theme.Background1.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Text1:
                            returnValue = this.mExcelView.WorkBook.Theme.Text1.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Background2:
                            returnValue = this.mExcelView.WorkBook.Theme.Background2.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Text2:
                            returnValue = this.mExcelView.WorkBook.Theme.Text2.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Accent1:
                            returnValue = this.mExcelView.WorkBook.Theme.Accent1.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Accent2:
                            returnValue = this.mExcelView.WorkBook.Theme.Accent2.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Accent3:
                            returnValue = this.mExcelView.WorkBook.Theme.Accent3.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Accent4:
                            returnValue = this.mExcelView.WorkBook.Theme.Accent4.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Accent5:
                            returnValue = this.mExcelView.WorkBook.Theme.Accent5.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Accent6:
                            returnValue = this.mExcelView.WorkBook.Theme.Accent6.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.Hyperlink:
                            returnValue = this.mExcelView.WorkBook.Theme.Hyperlink.Color.ToHtmlColor();
                            break;
                        case global::ClosedXML.Excel.XLThemeColor.FollowedHyperlink:
                            returnValue = this.mExcelView.WorkBook.Theme.FollowedHyperlink.Color.ToHtmlColor();
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the Report assembled during construction.
        /// </summary>
        internal Report GetReportViewer()
        {
            return this.mReportViewer;
        }        
    }

    /// <summary>
    /// Builds the whole workbook in its constructor; GetBytes then only serialises it.
    /// </summary>
    public class ToExcelReport
    {
        public ClosedXML mExcelView;
        private Report mReport;
        /// <summary>
        /// 1-based write cursor shared by all print and style methods; printColumns and
        /// printRowCells reset the column to 1 at the start of each row.
        /// </summary>
        private int mCol = 1;
        private int mRow = 1;

        public ToExcelReport(Report pReport)
        {
            this.mReport = pReport;
            this.mExcelView = new ClosedXML(this.mReport.Header);
            this.mCol = 1;
            this.mRow = 1;
            this.convertToExcel();
        }

        /// <summary>
        /// The header block is always written to the first sheet. When pages exist and the default
        /// page is shown, its sections go under that header and each page gets a new sheet. When
        /// the default page is hidden, the first page renames sheet 1 and continues under the
        /// existing header. Trace with two pages: a shown default page gives three sheets (default,
        /// page one, page two), a hidden one gives two.
        /// </summary>
        private void convertToExcel()
        {
            this.printHeader();

            if (this.mReport.Pages != null && this.mReport.Pages.Count > 0)
            {
                var sheetIndex = 1;
                var continueOnSheet = false;
                
                if (!this.mReport.HideDefaultPage)
                {
                    this.printSections(this.mReport.Sections);
                    continueOnSheet = true;
                }

                foreach (var page in this.mReport.Pages)
                {
                    this.mCol = 1;
                    if (continueOnSheet)
                    {
                        // Each added sheet starts at row 1 with the same header block, and
                        // sheetIndex keeps count of the sheets created.
                        this.mExcelView.addSheet(page.Name);

                        this.mRow = 1;
                        sheetIndex++;
                        this.printHeader();
                    }
                    else
                    {
                        this.mExcelView.setActiveSheetName(page.Name);
                        continueOnSheet = true;
                    }

                    this.printSections(page.Sections);
                    this.mExcelView.setActiveSheet(sheetIndex);
                    this.adjustToContents();
                }

                // Leaves the first sheet selected once all pages are written.
                this.mExcelView.setActiveSheet(1);
            }
            else
            {
                this.printSections(this.mReport.Sections);
                this.adjustToContents();
            }            
        }

        private void adjustToContents()
        {
            this.mExcelView.adjustRowsToContents();
        }

        /// <summary>
        /// Turns pixels back into Excel width units with the same factor of 9. Convert.ToInt32
        /// rounds to the nearest whole unit, so 185 pixels (20.56 units) becomes 21.
        /// </summary>
        private double getColWidthAsExcelUnits(double pWidth)
        {
            var excelSystemFontSize11Factor = 9;
            return Convert.ToInt32(pWidth / excelSystemFontSize11Factor);
        }

        /// <summary>
        /// Header layout starting at row 1 with no subheaders and one description: venue name on
        /// row 1, row 2 blank, report header on row 3, the generated line on row 4, an empty cell
        /// on row 5 and the description on row 6. The cursor ends on row 9, leaving two blank rows
        /// before the data.
        /// </summary>
        private void printHeader()
        {
            this.mCol = 1;            
            this.mExcelView.setRowFontBold(this.mRow);
            this.mExcelView.setRowFontSize(this.mRow, 10);
            this.mExcelView.setCellValue(this.mRow, this.mCol, GarletorUtils.GarletorCache.ActiveVenue.Name);           
            this.mRow++;
            this.mRow++;

            this.mCol = 1;
            this.mExcelView.setRowFontBold(this.mRow);
            this.mExcelView.setCellValue(this.mRow, this.mCol, this.mReport.Header);
            this.mRow++;

            foreach (string subheader in this.mReport.SubHeaders)
            {
                this.mExcelView.setRowFontBold(this.mRow);
                this.mExcelView.setCellValue(this.mRow, this.mCol, subheader);
                this.mRow++;
            }

            this.mExcelView.setRowFontBold(this.mRow);
            this.mExcelView.setCellValue(this.mRow, this.mCol, "Generated on " + this.mReport.DateGenerated);


            this.mRow++;



            this.mExcelView.setCellValue(this.mRow, this.mCol, "");
            this.mRow++;

            

            

            foreach (string description in this.mReport.Description)
            {
            this.mExcelView.setCellValue(this.mRow, this.mCol, description);
            this.mRow++;            
            }

            this.mRow++;
            this.mRow++;
        }

        /// <summary>
        /// Each section gets its caption row, then its rows, then two blank rows before the next
        /// section.
        /// </summary>
        private void printSections(List<Report.Section> pSections)
        {
            foreach (Report.Section section in pSections)
            {
                this.printColumns(section);
                this.printRows(section.Rows);
                this.mRow++;
                this.mRow++;
            }
        }

        /// <summary>
        /// setColumnStyles can advance mCol past merged columns, so the next caption lands after
        /// the merged block.
        /// </summary>
        private void printColumns(Report.Section pSection)
        {
            this.mCol = 1;
            foreach (Report.Column column in pSection.Columns)
            {
                this.mExcelView.setCellValue(this.mRow, this.mCol, column.Text);
                this.setColumnStyles(column.Style);
                this.mCol++;
            }
            this.mRow++;
        }

        private void printRows(List<Report.Row> pRows)
        {
            foreach (Report.Row row in pRows)
            {
                // The row-wide style is applied before the row's cells and their own styles are
                // written.
                this.setRowStyles(row.Style);
                this.printRowCells(row.Cells);
                // Trace for a parent on row 10 with three sub rows: the sub rows land on rows 11
                // to 13, group receives 11 and 14, and the next row starts at 15. Sub rows may
                // hold their own sub rows, handled by the recursive call.
                int startSubRow = this.mRow + 1;

                if (row.SubRows != null && row.SubRows.Count > 0)
                {
                    this.mRow++;
                    this.printRows(row.SubRows);
                    this.mExcelView.group(startSubRow, startSubRow + row.SubRows.Count);
                    this.mExcelView.collapseRows();
                }
                this.mRow++;
            }
        }

        private void printRowCells(List<Report.Cell> pRowCells)
        {
            this.mCol = 1;
            string cellValue = string.Empty;
            foreach (Report.Cell cell in pRowCells)
            {
                cellValue = cell.Text;
                if (!string.IsNullOrEmpty(cellValue))
                {
                    // Values starting with "+", and values with a leading zero, no comma or dot
                    // and 7 to 15 characters, get text format before they are written, as the
                    // inline comments say. "0012345" qualifies, while "012" is too short and "0.5"
                    // contains a dot.
                    if (cellValue.StartsWith("+"))
                    {
                        //Field is not being treated as a string in Excel.
                        this.mExcelView.setCellFormatText(this.mRow, this.mCol);
                    }
                    else if (cellValue.StartsWith("0") && !cellValue.Contains(",") && !cellValue.Contains(".") && cellValue.Length >= 7 && cellValue.Length <= 15)
                    {
                        //Field is not being treated as a string in Excel.
                        this.mExcelView.setCellFormatText(this.mRow, this.mCol);
                    }
                    else
                        if (cellValue.StartsWith(GarletorUtils.GarletorCache.ActiveVenue.CurrencySymbol + " "))
                    {
                        // Removes every occurrence of the currency symbol, plus spaces and commas,
                        // so only the number is left; with "$" as the symbol, "$ 1,234.50" becomes
                        // "1234.50".
                        cellValue = cellValue.Replace(GarletorUtils.GarletorCache.ActiveVenue.CurrencySymbol, "")
                                             .Replace(" ", string.Empty)
                                             .Replace(",", string.Empty)
                                             .Trim();
                    }
                }

                mExcelView.setCellValue(mRow, mCol, cellValue);
                mExcelView.setCellWrapText(mRow, mCol);
                // Styles go on after the value. A merged cell advances mCol inside setCellStyles,
                // so a cell with MergeCols 3 at column 2 covers columns 2 to 4 and the next cell
                // is written to column 5.
                this.setCellStyles(cell.Style);
                mCol++;
            }
        }

        /// <summary>
        /// Each style property is applied only when it is set. A colour string that cannot be
        /// parsed is ignored, and the row keeps its current colour.
        /// </summary>
        private void setRowStyles(Report.RowStyle pRowStyle)
        {
            if (pRowStyle.Bold)
            {
                mExcelView.setRowFontBold(mRow);
            }
            
            if (pRowStyle.FontSize > 0)
            {
                mExcelView.setRowFontSize(mRow, pRowStyle.FontSize);
            }
            
            if (pRowStyle.Underline)
            {
                mExcelView.setRowFontUnderline(mRow);
            }
            
            if (!string.IsNullOrEmpty(pRowStyle.FontColor))
            {
                try
                {
                    var fontColor = this.getColorFromViewer(pRowStyle.FontColor);
                    mExcelView.setRowFontColor(mRow, fontColor);
                }
                catch { }                
            }
            
            if (!string.IsNullOrEmpty(pRowStyle.BackColor))
            {
                try
                {
                    var backColor = this.getColorFromViewer(pRowStyle.BackColor);
                    // A background named Transparent is skipped, so no fill is written for it.
                    if (backColor.Name != "Transparent")
                    {
                        mExcelView.setRowColor(mRow, backColor);
                    }
                }
                catch { }                
            }
           
            if (pRowStyle.Height > 0)
            {
                mExcelView.setRowHeight(mRow, pRowStyle.Height);
            }
        }

        private void setCellStyles(Report.CellStyle pCellStyle)
        {
            if (pCellStyle.Bold)
            {
                mExcelView.setCellFontBold(mRow, mCol);
            }
           
            // Only the exact lowercase strings left, center and right are recognised; any other
            // value leaves the alignment unchanged.
            if (!string.IsNullOrEmpty(pCellStyle.Alignment)) 
            {
                switch (pCellStyle.Alignment)
                {
                    case "left":
                        mExcelView.setCellAlignment(mRow, mCol, System.Windows.Forms.HorizontalAlignment.Left);
                        break;
                    case "center":
                        mExcelView.setCellAlignment(mRow, mCol, System.Windows.Forms.HorizontalAlignment.Center);
                        break;
                    case "right":
                        mExcelView.setCellAlignment(mRow, mCol, System.Windows.Forms.HorizontalAlignment.Right);
                        break;
                    default:
                        break;
                }
            }            
            
            if (pCellStyle.FontSize > 0)
            {
                mExcelView.setCellFontSize(mRow, mCol, pCellStyle.FontSize);
            }
            
            if (!string.IsNullOrEmpty(pCellStyle.FontColor))
            {
                try
                {
                    var fontColor = this.getColorFromViewer(pCellStyle.FontColor);
                    mExcelView.setCellFontColor(mRow, mCol, fontColor);
                }
                catch { }                
            }
                        
            if (!string.IsNullOrEmpty(pCellStyle.BackColor))
            {
                try
                {
                    var backColor = this.getColorFromViewer(pCellStyle.BackColor);
                    if (backColor.Name != "Transparent")
                    {
                        mExcelView.setCellColor(mRow, mCol, backColor);
                    }
                }
                catch { }                
            }
            
            if (!string.IsNullOrEmpty(pCellStyle.NumberFormat))
            {
                mExcelView.setCellFormat(mRow, mCol, pCellStyle.NumberFormat);
            }
            
            // Merges the extra columns to the right of the current one and centres the content.
            // For example, MergeCols 3 at column 2 merges columns 2 to 4 and leaves mCol at 4.
            if (pCellStyle.MergeCols > 1)
            {
                var additionalCols = pCellStyle.MergeCols - 1;
                mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + additionalCols, System.Windows.Forms.HorizontalAlignment.Center, System.Windows.Forms.VisualStyles.VerticalAlignment.Center);
                mCol += additionalCols;
            }    
        }

        /// <summary>
        /// The whole caption row is made bold whatever the style says. Alignment, font size and
        /// underline are set on the entire column, so they also reach the data cells written below
        /// it. Colours apply only to the caption cell.
        /// </summary>
        private void setColumnStyles(Report.ColStyle pColStyle)
        {
            mExcelView.setRowFontBold(mRow);
            if (!string.IsNullOrEmpty(pColStyle.Alignment))
            {
                switch (pColStyle.Alignment)
                {
                    case "left":
                        mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
                        break;
                    case "center":
                        mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Center);
                        break;
                    case "right":
                        mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
                        break;
                    default:
                        break;
                }
            }
            
            if (pColStyle.FontSize > 0)
            {

                mExcelView.setColFontSize(mCol, pColStyle.FontSize);
            }
            
            if (pColStyle.Underline)
            {
                mExcelView.setColFontUnderline(mCol);
            }
            
            if (!string.IsNullOrEmpty(pColStyle.FontColor))
            {
                try
                {
                    var fontColor = this.getColorFromViewer(pColStyle.FontColor);
                    mExcelView.setCellFontColor(mRow, mCol, fontColor);
                }
                catch { }                
            }
            
            if (!string.IsNullOrEmpty(pColStyle.BackColor))
            {
                try
                {
                    var backColor = this.getColorFromViewer(pColStyle.BackColor);
                    if (backColor.Name != "Transparent")
                    {
                        mExcelView.setCellColor(mRow, mCol, backColor);
                    }
                }
                catch { }
            }
                        
            if (pColStyle.Width > 0)
            {
                // The width is stored in pixels and converted back to Excel units here; 180
                // becomes 20.
                var columnWidth = this.getColWidthAsExcelUnits(pColStyle.Width);
                mExcelView.setColWidth(mCol, columnWidth);
            }
          
            if (pColStyle.MergeCols > 1)
            {
                var additionalCols = pColStyle.MergeCols - 1;
                mExcelView.mergeAndAlign(mRow, mCol, mRow, mCol + additionalCols, System.Windows.Forms.HorizontalAlignment.Center, System.Windows.Forms.VisualStyles.VerticalAlignment.Center);
                mCol += additionalCols;
            }
        }

        /// <summary>
        /// Strings containing "#" are parsed by ColorConverter, for example "#FF0000". Any other
        /// string is looked up as a colour name. A parse error propagates, and every caller catches
        /// it.
        /// </summary>
        private System.Drawing.Color getColorFromViewer(string pStringColor)
        {
            System.Drawing.Color colorResult;
            if (pStringColor.Contains("#"))
            {
                colorResult = (System.Drawing.Color)new System.Drawing.ColorConverter().ConvertFromString(pStringColor);
            }
            else
            {
                colorResult = System.Drawing.Color.FromName(pStringColor);
            }

            return colorResult;
        }

        internal byte[] GetBytes()
        {
            return this.mExcelView.GetAsStreamBytes();
        }
    }

    public partial class PdfReport
    {
        private Report mReport;

        public byte[] GetBytes()
        {
            return this.getAsPdfBytes();
        }
    }

    /// <summary>
    /// Static entry points; each call builds a fresh converter object and returns its result.
    /// </summary>
    public class Converter
    {

        public static byte[] ConvertToExcel(Report pReport)
        {
            var excelWorkBook = new ToExcelReport(pReport);
            return excelWorkBook.GetBytes();
        }

        public static byte[] ConvertToPDF(Report pReport)
        {
            var pdfDocument = new PdfReport(pReport);
            return pdfDocument.GetBytes();            
        }

        /// <summary>
        /// Sends an empty subheader list, so only descriptions are shown under the header; the
        /// exclude-generated-for flag stays false.
        /// </summary>
        public static Report ConvertFromExcel(ClosedXML pExcelView, string pHeader, List<string> pDescriptions, DateTime pStartDate, DateTime pEndDate)
        {
            FromExcelReport fromExcel = new FromExcelReport(pExcelView, pHeader, new List<string>(), pDescriptions, pStartDate, pEndDate);
            return fromExcel.GetReportViewer();
        }

        /// <summary>
        /// Passes subheaders, descriptions and the exclude-generated-for flag straight through to
        /// the Report being built.
        /// </summary>
        public static Report ConvertFromExcel(ClosedXML pExcelView, string pHeader, List<string> pSubHeaders, List<string> pDescriptions, DateTime pStartDate, DateTime pEndDate, bool pExcludeGeneratedForText = false)
        {
            FromExcelReport fromExcel = new FromExcelReport(pExcelView, pHeader, pSubHeaders, pDescriptions, pStartDate, pEndDate, pExcludeGeneratedForText);
            return fromExcel.GetReportViewer();
        }

    }
}
