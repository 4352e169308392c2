/*
 * Runs a single report method from the command line and shows its result. Main checks the argument
 * count and hands the arguments to Run. Run replaces any open connection, sets the thread culture
 * to en-GB, opens the given database and makes the lowest VenueID the active venue. It then finds
 * the class, builds an instance if a constructor fits and invokes the method, turning each text
 * argument into its parameter's type through convertArgs and convertArg. Main writes the result
 * according to its type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DatabaseHandlers;
using GarletorUtils;
using Newtonsoft.Json;
using SqlServer;
using TorteBex;
using TorteBex.ReportConverter;

namespace ReportRunner
{
    /// <summary>
    /// The host's part of the PMS, from the command line: opens the database, sets the active venue as login does,
    /// calls one report and shows what it returns.
    /// Usage: ReportRunner.exe &lt;database file&gt; &lt;Class&gt; [constructor arguments…] &lt;Method&gt; [arguments…]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] pArgs)
        {
            // Fewer than three arguments cannot hold a database, a class and a method name.
            if (pArgs.Length < 3)
            {
                Console.Error.WriteLine("Usage: ReportRunner.exe <database file> <Class> [constructor arguments...] <Method> [arguments...]");
                return 1;
            }

            object lResult;
            try
            {
                lResult = Run(pArgs);
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside a reflected constructor or method arrive wrapped in
                // TargetInvocationException, so the inner one is printed to show the report's own
                // error.
                Console.Error.WriteLine((ex is TargetInvocationException ? ex.InnerException : ex).ToString());
                return 1;
            }

            // Output files are named after the last dotted part of the class argument and written
            // to the working directory, replacing any earlier file of that name; "TorteBex.Sales"
            // gives Sales.xlsx and Sales.pdf.
            string lClassName = pArgs[1].Split('.').Last();
            if (lResult is Report)
            {
                printReport((Report)lResult);
                File.WriteAllBytes(lClassName + ".xlsx", Converter.ConvertToExcel((Report)lResult));
                Console.WriteLine("Written " + lClassName + ".xlsx");
                File.WriteAllBytes(lClassName + ".pdf", Converter.ConvertToPDF((Report)lResult));
                Console.WriteLine("Written " + lClassName + ".pdf");
            }
            else if (lResult is byte[])
            {
                File.WriteAllBytes(lClassName + ".bin", (byte[])lResult);
                Console.WriteLine("Written " + lClassName + ".bin (" + ((byte[])lResult).Length + " bytes)");
            }
            else if (lResult != null && lResult.ToString() == lResult.GetType().ToString())
            {
                // A value that does not describe itself (a struct of totals) is shown with its fields.
                Console.WriteLine(JsonConvert.SerializeObject(lResult, Formatting.Indented));
            }
            else
            {
                // A null result prints an empty line.
                Console.WriteLine(lResult);
            }
            return 0;
        }

        /// <summary>
        /// Opens the database, sets the active venue, creates the class and calls the method; returns what the method returns.
        /// </summary>
        public static object Run(string[] pArgs)
        {
            // Disposing the previous connection keeps a second Run in the same process from
            // leaving the old connection open.
            if (DatabaseHandler.Connection != null)
            {
                DatabaseHandler.Connection.Dispose();
            }
            // The PMS runs in its users' day-first culture: a DateTime's text is dd/MM/yyyy, as the reports write dates themselves.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            DatabaseHandler.Connection = new SqlServerConnection(pArgs[0]);
            GarletorCache.SetActiveVenue(Convert.ToInt32(HelperClass.GetDataSetTable(HelperClass.GetDataSet1("SELECT MIN(VenueID) FROM SdVenues")).Rows[0][0]));

            // The class may be given by full or short name; Single throws if no type matches, or
            // if two types share the short name, in which case the full name is needed.
            Type lType = typeof(Report).Assembly.GetTypes().Single(t => t.FullName == pArgs[1] || t.Name == pArgs[1]);
            List<string> lArgs = pArgs.Skip(2).ToList();

            // The constructor takes the arguments before the first one that names a method of the class.
            object lInstance = null;
            // Constructors are tried from fewest parameters up. With arguments "5 Print" and
            // constructors () and (int), the empty one fails because "5" names no method, while
            // (int) sees "Print" at index 1 and is built with 5. If none fits, lInstance stays
            // null and only a static method can be called.
            foreach (ConstructorInfo lConstructor in lType.GetConstructors().OrderBy(c => c.GetParameters().Length))
            {
                int lCount = lConstructor.GetParameters().Length;
                if (lCount < lArgs.Count && lType.GetMethods().Any(m => m.Name == lArgs[lCount]))
                {
                    lInstance = lConstructor.Invoke(convertArgs(lConstructor.GetParameters(), lArgs.Take(lCount)));
                    lArgs.RemoveRange(0, lCount);
                    break;
                }
            }

            string lMethodName = lArgs[0];
            lArgs.RemoveAt(0);
            // The method is matched by name and remaining argument count, so overloads with the
            // same count make Single throw.
            MethodInfo lMethod = lType.GetMethods().Single(m => m.Name == lMethodName && m.GetParameters().Length == lArgs.Count);
            return lMethod.Invoke(lInstance, convertArgs(lMethod.GetParameters(), lArgs));
        }

        private static object[] convertArgs(ParameterInfo[] pParameters, IEnumerable<string> pArgs)
        {
            // Arguments are paired with parameters by position.
            return pArgs.Select((a, i) => convertArg(a, pParameters[i].ParameterType)).ToArray();
        }

        private static object convertArg(string pText, Type pType)
        {
            if (pType == typeof(string))
            {
                return pText;
            }
            if (pType == typeof(DateTime))
            {
                // The culture was set to en-GB in Run, so dates are read day first.
                return DateTime.Parse(pText, CultureInfo.CurrentCulture);
            }
            if (pType.IsEnum)
            {
                return Enum.Parse(pType, pText, true);
            }
            if (pType.IsPrimitive || pType == typeof(decimal))
            {
                // Numbers are parsed in the invariant culture, so the decimal separator is always
                // '.'.
                return Convert.ChangeType(pText, pType, CultureInfo.InvariantCulture);
            }
            // Any other type, such as a struct or list, is given as JSON text.
            return JsonConvert.DeserializeObject(pText, pType);
        }

        private static void printReport(Report pReport)
        {
            Console.WriteLine(pReport.Header);
            pReport.SubHeaders.ForEach(Console.WriteLine);
            printSections(pReport.Sections);
            foreach (Report.Page lPage in pReport.Pages)
            {
                Console.WriteLine();
                Console.WriteLine("[" + lPage.Name + "]");
                printSections(lPage.Sections);
            }
        }

        private static void printSections(List<Report.Section> pSections)
        {
            foreach (Report.Section lSection in pSections)
            {
                Console.WriteLine();
                // Each section starts with its column headings, separated by " | ".
                Console.WriteLine(string.Join(" | ", lSection.Columns.Select(c => c.Text)));
                printRows(lSection.Rows, "");
            }
        }

        private static void printRows(List<Report.Row> pRows, string pIndent)
        {
            foreach (Report.Row lRow in pRows)
            {
                Console.WriteLine(pIndent + string.Join(" | ", lRow.Cells.Select(c => c.Text)));
                // A row without SubRows ends the recursion, and each nested level is indented four
                // spaces further.
                printRows(lRow.SubRows ?? new List<Report.Row>(), pIndent + "    ");
            }
        }
    }
}
