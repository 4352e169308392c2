/*
 * Holds a report as plain data: header texts, sections of columns and rows whose rows may nest
 * sub-rows, and optional named pages that each carry their own sections. The style classes only
 * carry values. The constructor fills in the header data and generation text and starts with empty
 * Sections and Pages, which AddSection and AddPage append to.
 */
using System;
using System.Collections.Generic;

namespace TorteBex
{
    /// <summary>
    /// A report as the PMS shows and exports it: header texts, sections of columns and rows, and optional named pages.
    /// </summary>
    public class Report
    {
        public enum EntityTypeEnum
        {
            None
        }

        public class Section
        {
            public List<Column> Columns;
            public List<Row> Rows;
        }

        public class Page
        {
            public string Name;
            public List<Section> Sections;
        }

        public class Column
        {
            public string Text;
            public ColStyle Style;
        }

        public class Row
        {
            public RowStyle Style;
            public List<Cell> Cells;
            /// <summary>
            /// Rows nested under this one; PdfReport prints them directly after it, depth-first.
            /// </summary>
            public List<Row> SubRows;
        }

        public class Cell
        {
            public string Text;
            public CellStyle Style;
        }

        public class RowStyle
        {
            public bool Bold;
            public int FontSize;
            public bool Underline;
            public string FontColor;
            public string BackColor;
            public int Height;
        }

        public class CellStyle
        {
            public bool Bold;
            public string Alignment;
            public int FontSize;
            public string FontColor;
            public string BackColor;
            public string NumberFormat;
            /// <summary>
            /// Number of columns the cell spans; PdfReport counts 0 or 1 as one column.
            /// </summary>
            public int MergeCols;
        }

        public class ColStyle
        {
            public string Alignment;
            public int FontSize;
            public bool Underline;
            public string FontColor;
            public string BackColor;
            public int Width;
            public int MergeCols;
        }

        public string Header { get; set; }
        public List<string> SubHeaders { get; set; }
        public List<string> Description { get; set; }
        public string DateGenerated { get; set; }
        /// <summary>
        /// With named pages present, true leaves the report-level Sections out of the PDF. Without
        /// pages PdfReport ignores it.
        /// </summary>
        public bool HideDefaultPage { get; set; }
        public List<Section> Sections { get; set; }
        public List<Page> Pages { get; set; }

        /// <summary>
        /// Null header lists become empty lists so they can always be enumerated. DateGenerated is
        /// the local time now, followed by " for the period " and both dates unless
        /// pExcludeGeneratedForText is set. The "/" in these formats is the current culture's date
        /// separator.
        /// </summary>
        public Report(string pHeader, List<string> pSubHeaders, List<string> pDescriptions, DateTime pStartDate, DateTime pEndDate, bool pExcludeGeneratedForText)
        {
            this.Header = pHeader;
            this.SubHeaders = pSubHeaders ?? new List<string>();
            this.Description = pDescriptions ?? new List<string>();
            this.DateGenerated = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            if (!pExcludeGeneratedForText)
            {
                this.DateGenerated += " for the period " + pStartDate.ToString("dd/MM/yyyy") + " to " + pEndDate.ToString("dd/MM/yyyy");
            }
            this.Sections = new List<Section>();
            this.Pages = new List<Page>();
        }

        public void AddSection(Section pSection)
        {
            this.Sections.Add(pSection);
        }

        public void AddPage(string pName, Section pSection)
        {
            // Each call adds a page holding one section, even when the name repeats; pages keep
            // call order.
            this.Pages.Add(new Page { Name = pName, Sections = new List<Section> { pSection } });
        }
    }
}
