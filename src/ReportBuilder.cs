/*
 * Creates report parts with their style objects filled from the arguments. NewSection and NewRow
 * return empty lists, ready for columns, rows, cells and sub-rows to be added. NewEmptyRow
 * combines NewRow and NewCell into a row of blank cells. Alignment is stored as the text of the
 * enum member.
 */
using System.Collections.Generic;

namespace TorteBex
{
    /// <summary>
    /// Makes the parts of a Report with their styles filled in.
    /// </summary>
    public class ReportBuilder
    {
        /// <summary>
        /// ToString of a member becomes a style's Alignment text, so that text is lower case, e.g.
        /// "right".
        /// </summary>
        public enum HorizontalAlignment
        {
            left,
            center,
            right
        }

        public Report.Section NewSection()
        {
            return new Report.Section { Columns = new List<Report.Column>(), Rows = new List<Report.Row>() };
        }

        /// <summary>
        /// pMergeCols defaults to 0, which PdfReport treats as a single column.
        /// </summary>
        public Report.Column NewColumn(string pText, bool pBold, bool pUnderline, string pForeColor, string pBackColor, int pFontSize, int pReserved, int pWidth, int pMergeCols = 0, HorizontalAlignment pAlignment = HorizontalAlignment.left)
        {
            return new Report.Column
            {
                Text = pText,
                Style = new Report.ColStyle { Alignment = pAlignment.ToString(), FontSize = pFontSize, Underline = pUnderline, FontColor = pForeColor, BackColor = pBackColor, Width = pWidth, MergeCols = pMergeCols }
            };
        }

        /// <summary>
        /// Cells and SubRows start as empty lists, so items can be added without null checks.
        /// </summary>
        public Report.Row NewRow(int pEntityID, Report.EntityTypeEnum pEntityType, bool pBold, bool pUnderline, string pForeColor, string pBackColor, int pFontSize, int pHeight)
        {
            return new Report.Row
            {
                Style = new Report.RowStyle { Bold = pBold, Underline = pUnderline, FontColor = pForeColor, BackColor = pBackColor, FontSize = pFontSize, Height = pHeight },
                Cells = new List<Report.Cell>(),
                SubRows = new List<Report.Row>()
            };
        }

        public Report.Cell NewCell(string pText, int pEntityID, Report.EntityTypeEnum pEntityType, bool pBold, bool pUnderline, string pForeColor, string pBackColor, int pFontSize, int pMergeCols, HorizontalAlignment pAlignment, string pNumberFormat = "")
        {
            return new Report.Cell
            {
                Text = pText,
                Style = new Report.CellStyle { Bold = pBold, Alignment = pAlignment.ToString(), FontSize = pFontSize, FontColor = pForeColor, BackColor = pBackColor, NumberFormat = pNumberFormat, MergeCols = pMergeCols }
            };
        }

        /// <summary>
        /// Gives pColumnCount cells with empty text, no bold and no merging. PdfReport prints such
        /// a row as a blank line, even when pColumnCount is 0.
        /// </summary>
        public Report.Row NewEmptyRow(int pColumnCount)
        {
            Report.Row lRow = this.NewRow(-1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0);
            for (int i = 0; i < pColumnCount; i++)
            {
                lRow.Cells.Add(this.NewCell("", -1, Report.EntityTypeEnum.None, false, false, "", "", 0, 0, HorizontalAlignment.left));
            }
            return lRow;
        }
    }
}
