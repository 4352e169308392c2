/*
 * Looks up the date of either a month end or a day-end sales reconciliation by ID, then passes
 * that date and the same ID to GarletorPastelExport, which runs the export as soon as the object
 * is constructed. Both date lookups fall back to the current time when no row matches, and rethrow
 * database failures wrapped. DownloadZipFile works separately from the export: it packs whatever
 * is in the active venue's export folder into one zip beside that folder and returns the zip's
 * bytes, so that folder needs to be filled first.
 */
namespace TorteBex.Month_End
{
    using System;
    using System.Data;
    using System.IO;
    using System.Windows.Forms;
    using System.IO.Compression;

    using SBase;
    using GarletorUtils;
    using GarletorUtils.Structs;

    using Utils = SBase.Utils;

    public class ExportToPastel
    {
        /// <summary>
        /// The whole export runs inside the constructor. pIsDayEnd decides whether pPastelExportID
        /// is read as a sales reconciliation ID or as a month end ID.
        /// </summary>
        public ExportToPastel(int pPastelExportID, bool pSummarise, bool pGroupAccounts, int pMonthEndFilter, bool pIsDayEnd)
        {
            // Get month end date
            DateTime aDate = (pIsDayEnd) ? this.getDayEndDate(pPastelExportID) : this.getMonthEndDate(pPastelExportID);

            GarletorPastelExport aPastelExport = new GarletorPastelExport(pPastelExportID, aDate, pIsDayEnd);

            string aErrMsg = "";
            aPastelExport.Export(pSummarise, pGroupAccounts, ref aErrMsg, true);
        }

        /// <summary>
        /// Returns DateTime.Now when no month end row matches. If several rows come back, the last
        /// one read wins. Any failure is rethrown wrapped, with the original as the inner
        /// exception.
        /// </summary>
        private DateTime getMonthEndDate(int pMonthEndID)
        {
            DateTime aDate = DateTime.Now;

            try
            {
                // Get month end date
                string aSQL = "SELECT MonthEndDate FROM GarletorMonthEnds (NOLOCK) WHERE MonthEndID=" + pMonthEndID.ToString();
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(aSQL)).Rows)
                {
                    aDate = Utils.SQLObjectGetDateTime(aRow[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get Month End Date", ex);
            }
            return aDate;
        }

        /// <summary>
        /// Works like getMonthEndDate but reads the sales reconciliation table. No match yields
        /// DateTime.Now, and failures are rethrown wrapped.
        /// </summary>
        private DateTime getDayEndDate(int pReconID)
        {
            DateTime aDate = DateTime.Now;

            try
            {
                // Get day end date
                string aSQL = "SELECT SalesReconDate FROM SdSalesRecon WHERE SalesReconID=" + pReconID.ToString();
                foreach (DataRow aRow in HelperClass.GetDataSetTable(HelperClass.GetDataSet1(aSQL)).Rows)
                {
                    aDate = Utils.SQLObjectGetDateTime(aRow[0]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get Day End Date", ex);
            }
            return aDate;
        }

        /// <summary>
        /// Returns null when no export path is set or the folder is missing. It also returns null
        /// when an IOException occurs, which is logged instead of thrown. Other exceptions
        /// propagate.
        /// </summary>
        public byte[] DownloadZipFile()
        {
            // Zip Export Path
            byte[] ret = null;
            if (String.IsNullOrEmpty(GarletorCache.ActiveVenue.ExportPath))
            {
                return null;
            }
            string aExportPath = GarletorCache.ActiveVenue.ExportPath;
            // The zip is written to the export folder's parent, so it never sits inside the folder
            // being zipped. For example, an export path of ...\Data\Export gives
            // ...\Data\PastelExport.zip.
            string appPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(aExportPath, ".."));
            string zipPath = System.IO.Path.Combine(appPath, "PastelExport.zip");

            try
            {
                if (!System.IO.Directory.Exists(aExportPath))
                {
                    return null;
                }
                // Remove existing zip file
                if (System.IO.File.Exists(zipPath))
                {
                    // ZipFile.CreateFromDirectory throws if the destination file already exists,
                    // so the previous zip has to be removed first.
                    System.IO.File.Delete(zipPath);
                }

                ZipFile.CreateFromDirectory(aExportPath, zipPath);

                // Read the zip file
                if (System.IO.File.Exists(zipPath))
                {
                    ret = System.IO.File.ReadAllBytes(zipPath);
                }
                else
                {
                    // This is a plain Exception, not an IOException, so it is not caught below and
                    // reaches the caller.
                    throw new Exception("Zip file not created");
                }
            }
            catch (System.IO.IOException ex)
            {
                Utils.WriteLog("Paths: " + appPath + " => " + zipPath, Utils.LogType.Always);
                Utils.WriteLog(ex, Utils.LogType.Always);
            }
            return ret;
        }
    }
}
