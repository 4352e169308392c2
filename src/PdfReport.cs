namespace TorteBex.ReportConverter
{
    public partial class PdfReport
    {
        public PdfReport(Report pReport)
        {
            this.mReport = pReport;
        }
    }
}
