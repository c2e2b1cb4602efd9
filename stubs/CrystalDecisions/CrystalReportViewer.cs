// Stand-in for the Crystal Reports viewer (CrystalDecisions.Windows.Forms): shows the text of its report source
// one page at a time in a read-only text box.
using System.Drawing;
using System.Windows.Forms;
using CrystalDecisions.ReportSource;

namespace CrystalDecisions.Windows.Forms
{
    public class CrystalReportViewer : UserControl
    {
        private readonly TextBox _textBox = new TextBox();
        private object _reportSource;
        private string[] _pages = new string[0];
        private int _currentPage;

        public CrystalReportViewer()
        {
            _textBox.Multiline = true;
            _textBox.ReadOnly = true;
            _textBox.ScrollBars = ScrollBars.Both;
            _textBox.WordWrap = false;
            _textBox.Font = new Font(FontFamily.GenericMonospace, 9f);
            _textBox.Dock = DockStyle.Fill;
            Controls.Add(_textBox);
        }

        /// <summary>
        /// The report shown (an IReportSource such as a ReportDocument), or null. Setting it shows its first page.
        /// </summary>
        public object ReportSource
        {
            get { return _reportSource; }
            set
            {
                _reportSource = value;
                IReportSource source = value as IReportSource;
                _pages = source != null ? source.GetPages() : new string[0];
                ShowPage(1);
            }
        }

        public int PageCount
        {
            get { return _pages.Length; }
        }

        /// <summary>
        /// The page shown, 1-based; 0 without a report.
        /// </summary>
        public int GetCurrentPageNumber()
        {
            return _currentPage;
        }

        public void ShowFirstPage()
        {
            ShowPage(1);
        }

        public void ShowLastPage()
        {
            ShowPage(_pages.Length);
        }

        public void ShowNextPage()
        {
            ShowPage(_currentPage + 1);
        }

        public void ShowPreviousPage()
        {
            ShowPage(_currentPage - 1);
        }

        private void ShowPage(int page)
        {
            if (_pages.Length == 0)
            {
                _currentPage = 0;
                _textBox.Text = string.Empty;
                return;
            }
            _currentPage = page < 1 ? 1 : (page > _pages.Length ? _pages.Length : page);
            _textBox.Text = _pages[_currentPage - 1].Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
    }
}
