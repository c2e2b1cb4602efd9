// Stand-in for the Crystal Reports engine (CrystalDecisions.CrystalReports.Engine): a report document is
// plain text.
//
// API for the server stand-in that fills a report:
//   ReportDocument report = new ReportDocument();
//   report.SummaryInfo.ReportTitle = "Sale 12";    // the title, first line of the text
//   report.Lines.Add("1 x Day ticket   25.00");     // body lines, in order (a line "\f" starts a new page)
//   report.SetText("line 1\nline 2");              // or: replace every body line at once
//   report.SetDataSource(dataSet);                 // optional: each table is written after the lines
// The cash desk then reads it through GetText()/GetPages() (viewer), ExportToDisk(format, path) (plain text
// whatever the format) and PrintToPrinter(copies, ...), which writes the text to a file in the folder named
// by the environment variable CASHDESK_PRINT_DIR (default: the temp folder).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using CrystalDecisions.ReportSource;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class SummaryInfo
    {
        public string ReportTitle { get; set; }
    }

    public class ReportDocument : Component, IReportSource
    {
        public const int LinesPerPage = 60;

        private readonly SummaryInfo _summaryInfo = new SummaryInfo();
        private readonly List<string> _lines = new List<string>();
        private DataSet _dataSet;

        public SummaryInfo SummaryInfo
        {
            get { return _summaryInfo; }
        }

        public List<string> Lines
        {
            get { return _lines; }
        }

        public void SetText(string text)
        {
            _lines.Clear();
            if (!string.IsNullOrEmpty(text))
            {
                _lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
            }
        }

        public void SetDataSource(DataSet dataSet)
        {
            _dataSet = dataSet;
        }

        public string GetText()
        {
            StringBuilder text = new StringBuilder();
            if (!string.IsNullOrEmpty(_summaryInfo.ReportTitle))
            {
                text.AppendLine(_summaryInfo.ReportTitle);
                text.AppendLine(new string('=', _summaryInfo.ReportTitle.Length));
            }
            foreach (string line in _lines)
            {
                text.AppendLine(line);
            }
            if (_dataSet != null)
            {
                foreach (DataTable table in _dataSet.Tables)
                {
                    text.AppendLine();
                    List<string> cells = new List<string>();
                    foreach (DataColumn column in table.Columns)
                    {
                        cells.Add(column.ColumnName);
                    }
                    text.AppendLine(string.Join(" | ", cells.ToArray()));
                    foreach (DataRow row in table.Rows)
                    {
                        cells.Clear();
                        foreach (object value in row.ItemArray)
                        {
                            cells.Add(Convert.ToString(value));
                        }
                        text.AppendLine(string.Join(" | ", cells.ToArray()));
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The text cut into pages of at most LinesPerPage lines; a line "\f" ends a page. Always at least one page.
        /// </summary>
        public string[] GetPages()
        {
            List<string> pages = new List<string>();
            StringBuilder page = new StringBuilder();
            int count = 0;
            foreach (string line in GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
            {
                if (line == "\f" || count == LinesPerPage)
                {
                    pages.Add(page.ToString());
                    page.Length = 0;
                    count = 0;
                    if (line == "\f")
                    {
                        continue;
                    }
                }
                page.AppendLine(line);
                count++;
            }
            pages.Add(page.ToString());
            return pages.ToArray();
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            File.WriteAllText(fileName, GetText());
        }

        /// <summary>
        /// Writes the pages startPageN..endPageN (1-based, 0 for all) copies times into a new file of the print folder
        /// and returns its path.
        /// </summary>
        public string PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            string[] pages = GetPages();
            int first = startPageN < 1 ? 1 : startPageN;
            int last = (endPageN < 1 || endPageN > pages.Length) ? pages.Length : endPageN;
            StringBuilder text = new StringBuilder();
            for (int copy = 0; copy < Math.Max(1, nCopies); copy++)
            {
                for (int page = first; page <= last; page++)
                {
                    text.Append(pages[page - 1]);
                    text.AppendLine("\f");
                }
            }
            string folder = Environment.GetEnvironmentVariable("CASHDESK_PRINT_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetTempPath();
            }
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "print-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            File.WriteAllText(path, text.ToString());
            return path;
        }

        public void Close()
        {
            _lines.Clear();
            _dataSet = null;
        }
    }
}

namespace CrystalDecisions.ReportSource
{
    /// <summary>
    /// What a viewer reads from its report source.
    /// </summary>
    public interface IReportSource
    {
        string[] GetPages();
    }
}
