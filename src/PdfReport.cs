/*
 * Lays a Report out as lines of text on A4 pages and serializes them as a small PDF. The
 * constructor runs the layout straight away: first the header block, then the sections. Each
 * section prints a line of bold column titles, then its rows, with nested sub-rows flattened in
 * order. The layout methods share mutable state: mPages holds one content stream per page, mY is
 * the current baseline, and mFontSize and mColumnX are recalculated for each section.
 * getAsPdfBytes then wraps the page streams into PDF objects followed by a cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TorteBex.ReportConverter
{
    public partial class PdfReport
    {
        // A4 in points, the margin on every side, the text size and Helvetica's average character width (in text sizes).
        private const double cPageWidth = 595;
        private const double cPageHeight = 842;
        private const double cMargin = 40;
        private const double cFontSize = 9;
        private const double cCharWidth = 0.6;

        private List<StringBuilder> mPages = new List<StringBuilder>();
        private List<double> mColumnX = new List<double>();
        /// <summary>
        /// setColumnPositions may shrink this for a section; printSections resets it to cFontSize
        /// afterwards, so page names and header text print at full size.
        /// </summary>
        private double mFontSize = cFontSize;
        /// <summary>
        /// Baseline of the current line in points from the page bottom. newLine resets it to the
        /// top whenever it starts a page.
        /// </summary>
        private double mY;

        public PdfReport(Report pReport)
        {
            this.mReport = pReport;
            this.convertToPdf();
        }

        private void convertToPdf()
        {
            this.printHeader();

            // When named pages exist, the report-level Sections print first unless HideDefaultPage
            // is set. Each page's name then prints in bold, followed by its sections.
            if (this.mReport.Pages != null && this.mReport.Pages.Count > 0)
            {
                if (!this.mReport.HideDefaultPage)
                {
                    this.printSections(this.mReport.Sections);
                }

                foreach (Report.Page page in this.mReport.Pages)
                {
                    this.printText(page.Name, true);
                    this.printSections(page.Sections);
                }
            }
            else
            {
                this.printSections(this.mReport.Sections);
            }
        }

        private void printHeader()
        {
            this.printText(GarletorUtils.GarletorCache.ActiveVenue.Name, true);
            // An empty string still advances one line, because printText always calls newLine once
            // and printAt skips empty text.
            this.printText("", false);
            this.printText(this.mReport.Header, true);

            foreach (string subheader in this.mReport.SubHeaders)
            {
                this.printText(subheader, true);
            }

            this.printText("Generated on " + this.mReport.DateGenerated, true);
            this.printText("", false);

            foreach (string description in this.mReport.Description)
            {
                this.printText(description, false);
            }

            this.printText("", false);
        }

        private void printSections(List<Report.Section> pSections)
        {
            foreach (Report.Section section in pSections)
            {
                // Column titles become bold cells that keep the column's MergeCols, so they are
                // measured and printed exactly like rows.
                var columns = section.Columns.Select(c => new Report.Cell { Text = c.Text, Style = new Report.CellStyle { Bold = true, MergeCols = c.Style.MergeCols } }).ToList();
                var rows = this.getRowsWithSubRows(section.Rows);
                this.setColumnPositions(new[] { columns }.Concat(rows.Select(r => r.Cells)));

                this.printCells(columns, true);
                foreach (Report.Row row in rows)
                {
                    this.printCells(row.Cells, row.Style.Bold);
                }

                this.mFontSize = cFontSize;
                this.printText("", false);
            }
        }

        /// <summary>
        /// Depth-first: each row is followed by its sub-rows and their sub-rows before the next
        /// sibling, e.g. A(A1(A1a)), B gives A, A1, A1a, B.
        /// </summary>
        private List<Report.Row> getRowsWithSubRows(List<Report.Row> pRows)
        {
            var rows = new List<Report.Row>();
            foreach (Report.Row row in pRows)
            {
                rows.Add(row);
                if (row.SubRows != null)
                {
                    rows.AddRange(this.getRowsWithSubRows(row.SubRows));
                }
            }
            return rows;
        }

        /// <summary>
        /// Gives each column the width of its longest text, and makes the text smaller where the columns are wider than the page.
        /// </summary>
        private void setColumnPositions(IEnumerable<List<Report.Cell>> pLines)
        {
            var widths = new List<int>();
            foreach (List<Report.Cell> cells in pLines)
            {
                int col = 0;
                foreach (Report.Cell cell in cells)
                {
                    int span = Math.Max(1, cell.Style.MergeCols);
                    while (widths.Count < col + span)
                    {
                        widths.Add(0);
                    }
                    // Only cells spanning one column set a width. A merged cell occupies its
                    // columns and prints from the first one's position without widening any of
                    // them.
                    if (span == 1)
                    {
                        // Text length plus 2 characters of gap; null text counts as empty.
                        widths[col] = Math.Max(widths[col], (cell.Text ?? "").Length + 2);
                    }
                    col += span;
                }
            }

            // The usable width is 595 - 80 = 515 points. At 9 points a character is 5.4 points, so
            // about 95 characters fit at full size. If the widths sum to 150 characters, the size
            // becomes 515 / 90 ≈ 5.72. Math.Max(1, …) avoids dividing by zero.
            this.mFontSize = Math.Min(cFontSize, (cPageWidth - 2 * cMargin) / (Math.Max(1, widths.Sum()) * cCharWidth));
            // Each column starts at the margin plus the widths of all columns before it, e.g.
            // widths 10 and 20 at size 9 give x = 40 and 40 + 10 * 5.4 = 94.
            this.mColumnX = widths.Select((w, i) => cMargin + widths.Take(i).Sum() * cCharWidth * this.mFontSize).ToList();
        }

        private void printCells(List<Report.Cell> pCells, bool pBold)
        {
            this.newLine();
            int col = 0;
            foreach (Report.Cell cell in pCells)
            {
                this.printAt(this.mColumnX[col], cell.Text, pBold || cell.Style.Bold);
                col += Math.Max(1, cell.Style.MergeCols);
            }
        }

        /// <summary>
        /// Prints a line of text from the margin, going on at the next line where it is wider than the page.
        /// </summary>
        private void printText(string pText, bool pBold)
        {
            int lineLength = (int)((cPageWidth - 2 * cMargin) / (cCharWidth * this.mFontSize));
            string line = "";
            foreach (string word in (pText ?? "").Split(' '))
            {
                // A word longer than lineLength still gets a line of its own. The line.Length test
                // keeps the first word from emitting an empty line.
                if (line.Length > 0 && line.Length + 1 + word.Length > lineLength)
                {
                    this.newLine();
                    this.printAt(cMargin, line, pBold);
                    line = word;
                }
                else
                {
                    line = line.Length > 0 ? line + " " + word : word;
                }
            }
            this.newLine();
            this.printAt(cMargin, line, pBold);
        }

        private void newLine()
        {
            // At 9 points each line takes 11.7 points. Starting from mY = 802, a page therefore
            // holds 65 lines before the next baseline would fall below 40.
            if (this.mPages.Count == 0 || this.mY - 1.3 * this.mFontSize < cMargin)
            {
                this.mPages.Add(new StringBuilder());
                this.mY = cPageHeight - cMargin;
            }
            this.mY -= 1.3 * this.mFontSize;
        }

        private void printAt(double pX, string pText, bool pBold)
        {
            if (!string.IsNullOrEmpty(pText))
            {
                // Backslashes are escaped first so the ones added before parentheses are not
                // doubled. Line breaks become spaces, since each call places one line.
                string text = pText.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace('\r', ' ').Replace('\n', ' ');
                // Each text is its own BT…ET block positioned absolutely by Td. F1 and F2 are the
                // regular and bold fonts from getAsPdfBytes. InvariantCulture keeps a dot as the
                // decimal separator.
                this.mPages.Last().AppendFormat(CultureInfo.InvariantCulture, "BT /{0} {1:0.##} Tf {2:0.##} {3:0.##} Td ({4}) Tj ET\n", pBold ? "F2" : "F1", this.mFontSize, pX, this.mY, text);
            }
        }

        /// <summary>
        /// Writes the PDF file: catalog, page tree, the two standard fonts, a page and its content stream per page,
        /// then the cross-reference table of the objects' byte offsets and the trailer. Text is in WinAnsiEncoding (Windows-1252).
        /// </summary>
        private byte[] getAsPdfBytes()
        {
            var encoding = Encoding.GetEncoding(1252);
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", this.mPages.Select((p, i) => (5 + 2 * i) + " 0 R")) + "] /Count " + this.mPages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
            };
            foreach (StringBuilder page in this.mPages)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + cPageWidth + " " + cPageHeight + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + encoding.GetByteCount(page.ToString()) + " >>\nstream\n" + page + "\nendstream");
            }

            var pdf = new MemoryStream();
            var offsets = new List<long>();
            Action<string> write = text =>
            {
                byte[] bytes = encoding.GetBytes(text);
                pdf.Write(bytes, 0, bytes.Length);
            };

            write("%PDF-1.4\n");
            for (int i = 0; i < objects.Count; i++)
            {
                // The cross-reference table needs the byte position where each "n 0 obj" line
                // starts. The same encoding writes and counts, so offsets and stream lengths
                // agree.
                offsets.Add(pdf.Position);
                write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }

            long xref = pdf.Position;
            // Entry 0 heads the free list. Each object then gets a 10-digit offset with generation
            // 00000, so Size is the object count plus one.
            write("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
            write("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return pdf.ToArray();
        }
    }
}
