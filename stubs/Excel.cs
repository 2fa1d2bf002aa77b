// Stand-in for Microsoft Excel and its interop assembly, which cannot be had here. It holds only the
// types and members that MSPrint calls; ClosedXML reads the .xlsx template and writes the workbook.
// On a machine with Office, Microsoft.Office.Interop.Excel takes its place.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode
    {
        xlNoChange
    }

    public class _Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
        }
    }

    public class Application : _Application
    {
    }

    public class Workbooks
    {
        // A new workbook from the template: the template file stays unchanged.
        public Workbook Add(object Template)
        {
            return new Workbook(new XLWorkbook((string)Template));
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook workbook;

        internal Workbook(XLWorkbook workbook)
        {
            this.workbook = workbook;
            Worksheets = new Worksheets(workbook);
        }

        public Worksheets Worksheets { get; }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            workbook.SaveAs((string)Filename);
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            workbook.Dispose();
        }
    }

    public class Worksheets
    {
        private readonly XLWorkbook workbook;

        internal Worksheets(XLWorkbook workbook)
        {
            this.workbook = workbook;
        }

        public Worksheet this[int index]
        {
            get { return new Worksheet(workbook.Worksheet(index)); }
        }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet worksheet)
        {
            Cells = new Range(worksheet);
        }

        public Range Cells { get; }
    }

    public class Range
    {
        private readonly IXLWorksheet worksheet;

        internal Range(IXLWorksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        // Replaces What with Replacement in the text of every cell, "?" being one character and
        // "*" the shortest run. A cell left empty is cleared, one left holding a number gets it.
        public bool Replace(object What, object Replacement)
        {
            Regex pattern = new Regex(WildcardPattern((string)What));
            bool found = false;
            foreach (IXLCell cell in worksheet.CellsUsed())
            {
                if (cell.HasFormula || !cell.Value.IsText || !pattern.IsMatch(cell.GetText()))
                {
                    continue;
                }
                found = true;
                string text = pattern.Replace(cell.GetText(), m => (string)Replacement);
                double number;
                if (text.Length == 0)
                {
                    cell.Value = Blank.Value;
                }
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                {
                    cell.Value = number;
                }
                else
                {
                    cell.Value = text;
                }
            }
            return found;
        }

        private static string WildcardPattern(string text)
        {
            StringBuilder pattern = new StringBuilder();
            foreach (char c in text)
            {
                pattern.Append(c == '?' ? "." : c == '*' ? ".*?" : Regex.Escape(c.ToString()));
            }
            return pattern.ToString();
        }
    }
}
