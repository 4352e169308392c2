using System;
using System.Data.SqlTypes;
using System.Drawing;

namespace SBase
{
    /// <summary>
    /// Reads database values the way the reports expect them, and writes the log.
    /// </summary>
    public static class Utils
    {
        public enum LogType
        {
            Error,
            Fatal,
            Always
        }

        public static int SQLObjectGetId(this object pValue)
        {
            return isNull(pValue) ? -1 : Convert.ToInt32(pValue);
        }

        public static string SQLObjectGetString(this object pValue)
        {
            return isNull(pValue) ? "" : pValue.ToString();
        }

        public static int SQLGetObjectZeroId(object pValue)
        {
            return isNull(pValue) ? 0 : Convert.ToInt32(pValue);
        }

        public static decimal SQLObjectGetDecimal(this object pValue)
        {
            return isNull(pValue) ? 0 : Convert.ToDecimal(pValue);
        }

        public static DateTime SQLObjectGetDateTime(this object pValue)
        {
            return isNull(pValue) ? SqlDateTime.MinValue.Value : Convert.ToDateTime(pValue);
        }

        public static double SQLGetDouble(object pValue)
        {
            return isNull(pValue) ? 0 : Convert.ToDouble(pValue);
        }

        public static bool SQLGetObjectBoolean(this object pValue)
        {
            return !isNull(pValue) && Convert.ToBoolean(pValue);
        }

        /// <summary>
        /// An id as it is written into SQL text.
        /// </summary>
        public static string SQLSetIdStr(this int pID)
        {
            return pID.ToString();
        }

        /// <summary>
        /// T-SQL expression for the date part (midnight) of the column or parameter pSQLExpression.
        /// </summary>
        public static string SQLSetDateNoTimeStr(string pSQLExpression)
        {
            return "DATEADD(dd, DATEDIFF(dd, 0, " + pSQLExpression + "), 0)";
        }

        /// <summary>
        /// An id as it is written into SQL text, as the value compared with an id column.
        /// </summary>
        public static string SQLSetIdParm(int pID)
        {
            return SQLSetIdStr(pID);
        }

        public static string ToHtmlColor(this Color pColor)
        {
            return ColorTranslator.ToHtml(pColor);
        }

        public static void WriteLog(string pText, LogType pLogType)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + pLogType + "] " + pText);
        }

        public static void WriteLog(Exception pException, LogType pLogType)
        {
            WriteLog(pException.ToString(), pLogType);
        }

        private static bool isNull(object pValue)
        {
            return pValue == null || pValue == DBNull.Value;
        }
    }
}
