/*
 * Hosts the report viewer under a button bar and keeps the shown report in _reportDocument.
 * Setting ReportDocument starts a fresh history. FollowLink raises HyperLinkClick and, when a
 * handler supplies a different report, pushes the current one on _history so Back can pop it. Show
 * is the single place that changes the shown report. Every page move or report change calls
 * ShowPageState, which refreshes the page label and rebuilds the link list from the text of the
 * current page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// A link of a report ("Kind:id") that the user followed; a handler may give the report to show
    /// next in NewReportDocument.
    /// </summary>
    public class HyperLinkClickEventArgs : EventArgs
    {
        public HyperLinkClickEventArgs(string hyperLink)
        {
            HyperLink = hyperLink;
        }

        public string HyperLink { get; private set; }

        public ReportDocument NewReportDocument { get; set; }
    }

    /// <summary>
    /// Shows a report document (through the report viewer) with page navigation, the links found in
    /// the page, Back after a followed link, and Print, which prints CopiesToPrinter copies.
    /// </summary>
    public class ReportViewerControl : UserControl
    {
        /// <summary>
        /// A link is a word starting with an upper-case letter, then a colon and an id of letters,
        /// digits, underscores, dots or hyphens, such as Order:A-17; the leading \b keeps a match
        /// from starting inside a longer word.
        /// </summary>
        private static readonly Regex _cLinkPattern = new Regex(@"\b[A-Z][A-Za-z]*:[A-Za-z0-9_.\-]+\b");

        private readonly CrystalReportViewer _viewer = new CrystalReportViewer();
        private readonly Label _page = new Label();
        private readonly ComboBox _links = new ComboBox();
        private readonly Button _back = new Button();
        /// <summary>
        /// Reports left behind by following links, the most recent on top.
        /// </summary>
        private readonly Stack<ReportDocument> _history = new Stack<ReportDocument>();
        private ReportDocument _reportDocument;
        private int _copiesToPrinter = 1;

        public ReportViewerControl()
        {
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.AutoSize = true;
            bar.Controls.Add(MakeButton("FirstPageButton", "|<", delegate { _viewer.ShowFirstPage(); ShowPageState(); }));
            bar.Controls.Add(MakeButton("PreviousPageButton", "<", delegate { _viewer.ShowPreviousPage(); ShowPageState(); }));
            _page.AutoSize = false;
            _page.Width = 70;
            _page.TextAlign = ContentAlignment.MiddleCenter;
            bar.Controls.Add(_page);
            bar.Controls.Add(MakeButton("NextPageButton", ">", delegate { _viewer.ShowNextPage(); ShowPageState(); }));
            bar.Controls.Add(MakeButton("LastPageButton", ">|", delegate { _viewer.ShowLastPage(); ShowPageState(); }));
            bar.Controls.Add(MakeButton("PrintButton", "Print", delegate { Print(); }));
            _links.DropDownStyle = ComboBoxStyle.DropDownList;
            _links.Width = 180;
            _links.Name = "Links";
            // SelectionChangeCommitted fires only on the user's choice, so clearing and refilling
            // the list in ShowPageState does not follow a link.
            _links.SelectionChangeCommitted += delegate { FollowLink(_links.SelectedItem as string); };
            bar.Controls.Add(_links);
            _back.Name = "BackButton";
            _back.Text = "Back";
            _back.AutoSize = true;
            _back.Enabled = false;
            _back.Click += delegate { GoBack(); };
            bar.Controls.Add(_back);

            _viewer.Dock = DockStyle.Fill;
            Controls.Add(_viewer);
            Controls.Add(bar);
            // Leaves the label empty and the link list empty and disabled until a report is set.
            ShowPageState();
        }

        public event EventHandler<HyperLinkClickEventArgs> HyperLinkClick;

        public ReportDocument ReportDocument
        {
            get { return _reportDocument; }
            set
            {
                // A report set from outside starts a new trail, so Back cannot return to a report
                // shown before it.
                _history.Clear();
                _back.Enabled = false;
                Show(value);
            }
        }

        /// <summary>Copies that Print sends to the printer (at least one).</summary>
        public int CopiesToPrinter
        {
            get { return _copiesToPrinter; }
            // Zero or a negative count becomes one copy.
            set { _copiesToPrinter = Math.Max(1, value); }
        }

        /// <summary>Prints the report CopiesToPrinter times; returns where the print went (null without report).</summary>
        public string Print()
        {
            return _reportDocument != null ? _reportDocument.PrintToPrinter(_copiesToPrinter, true, 0, 0) : null;
        }

        /// <summary>Follows a link of the report: HyperLinkClick may give the report to show.</summary>
        public void FollowLink(string hyperLink)
        {
            if (string.IsNullOrEmpty(hyperLink))
            {
                return;
            }
            HyperLinkClickEventArgs e = new HyperLinkClickEventArgs(hyperLink);
            EventHandler<HyperLinkClickEventArgs> handler = HyperLinkClick;
            if (handler != null)
            {
                handler(this, e);
            }
            // A handler that leaves NewReportDocument null, or returns the report already shown,
            // changes nothing and records no history.
            if (e.NewReportDocument != null && e.NewReportDocument != _reportDocument)
            {
                if (_reportDocument != null)
                {
                    // A null current report is not pushed, so Back never returns to an empty
                    // viewer.
                    _history.Push(_reportDocument);
                }
                _back.Enabled = _history.Count > 0;
                Show(e.NewReportDocument);
            }
        }

        private void GoBack()
        {
            if (_history.Count > 0)
            {
                Show(_history.Pop());
            }
            // Disabled again after the last pop.
            _back.Enabled = _history.Count > 0;
        }

        private void Show(ReportDocument report)
        {
            _reportDocument = report;
            _viewer.ReportSource = report;
            ShowPageState();
        }

        private void ShowPageState()
        {
            // Shown as current / total, e.g. 2 / 5; empty when the viewer has no pages.
            _page.Text = _viewer.PageCount > 0 ? string.Format("{0} / {1}", _viewer.GetCurrentPageNumber(), _viewer.PageCount) : string.Empty;
            _links.Items.Clear();
            if (_reportDocument != null && _viewer.GetCurrentPageNumber() > 0)
            {
                // Page numbers start at 1 and the page list at 0, so page 2 is element 1.
                string page = _reportDocument.GetPages()[_viewer.GetCurrentPageNumber() - 1];
                foreach (Match match in _cLinkPattern.Matches(page))
                {
                    // Each link appears once, in the order of its first match on the page.
                    if (!_links.Items.Contains(match.Value))
                    {
                        _links.Items.Add(match.Value);
                    }
                }
            }
            // A page without links leaves the list disabled.
            _links.Enabled = _links.Items.Count > 0;
        }

        private static Button MakeButton(string name, string text, EventHandler click)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.AutoSize = true;
            // At least 32 by 26 pixels, so the short arrow captions still give a usable button.
            button.MinimumSize = new Size(32, 26);
            button.Click += click;
            return button;
        }
    }
}
