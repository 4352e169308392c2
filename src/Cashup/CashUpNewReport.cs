/*
 * Holds row and column cursors and a bold monospace font for the cash-up report.
 */
using TorteBex;
using System.Drawing;

namespace TorteBex.Cashup
{
    public partial class CashUpNewReport
    {
        private int mRow = 1;
        private int mCol = 1;

        private Font mFontBold = new Font(FontFamily.GenericMonospace, 9, FontStyle.Bold);
    }
}
