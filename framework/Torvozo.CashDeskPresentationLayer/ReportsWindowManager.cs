/*
 * Shows a report window with a pad for choosing a report, a viewer for the chosen report and a PDF
 * export button. The manager holds the pad, the current report and the window state, and announces
 * each change through OnPropertyChanged with the property's name. The private view reads those
 * values in UpdateFromManager, where a null name means that everything is refreshed. The manager
 * owns the pad and the report, and the view only borrows them. Producing a report goes through
 * OnWaitingFormRequired, which in this base class simply runs the work on the calling thread.
 */
using System.ComponentModel;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the reports window: the pad of the reports one can choose, the report shown (in a ReportViewerControl:
    /// paging, links, printing) and exporting it to a file. Producing a report runs behind a waiting window
    /// (OnWaitingFormRequired).
    /// </summary>
    public class ReportsWindowManager : WindowManager
    {
        private ActionPad _reportsPad;
        private ReportDocument _report;
        /// <summary>
        /// Normal by default, so the view changes the form's state only when a caller sets this to
        /// Maximized.
        /// </summary>
        private FormWindowState _windowState = FormWindowState.Normal;

        public virtual ActionPad ReportsPad
        {
            get { return _reportsPad; }
            set
            {
                _reportsPad = value;
                // Raised on every assignment, even when the same pad is set again; the view
                // compares references, so an unchanged pad is not re-added.
                OnPropertyChanged(new PropertyChangedEventArgs("ReportsPad"));
            }
        }

        /// <summary>The report shown, or null.</summary>
        public virtual ReportDocument Report
        {
            get { return _report; }
            set
            {
                _report = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Report"));
            }
        }

        /// <summary>The state of the window (the cash collector's is maximized).</summary>
        public FormWindowState WindowState
        {
            get { return _windowState; }
            set
            {
                _windowState = value;
                OnPropertyChanged(new PropertyChangedEventArgs("WindowState"));
            }
        }

        public override Control CreateView()
        {
            return new ReportsView(this);
        }

        /// <summary>Runs the work of e behind its waiting window; e.CancelledByUser tells whether it was aborted.</summary>
        protected virtual void OnWaitingFormRequired(WaitingFormEventArgs e)
        {
            // A null argument is ignored; otherwise the work runs synchronously and returns only
            // when it has finished.
            if (e != null)
            {
                e.Run();
            }
        }

        private sealed class ReportsView : SaleViewBase
        {
            private readonly ReportsWindowManager _manager;
            private readonly Panel _padPanel = new Panel();
            private readonly ReportViewerControl _viewer = new ReportViewerControl();
            private readonly Button _export;
            private Control _pad;

            public ReportsView(ReportsWindowManager manager)
                : base(manager)
            {
                _manager = manager;
                // Export keeps its enabled state in step with the manager's Report in
                // UpdateFromManager, so a click with no report only happens if the state is out of
                // date.
                _export = NewButton("Export", delegate { Export(); });
                SplitContainer split = new SplitContainer();
                // Sized before the distance is set, so that the pad and the report keep half each when docked.
                split.Size = new System.Drawing.Size(800, 400);
                split.SplitterDistance = 400;
                split.Panel1.Controls.Add(_padPanel);
                split.Panel2.Controls.Add(_viewer);
                _padPanel.Dock = DockStyle.Fill;
                _viewer.Dock = DockStyle.Fill;
                // Both rows are added through the base view: the button row sits on the right, and
                // the last row, holding the split, is stretched to take the remaining height.
                AddRow(null, _export).Dock = DockStyle.Right;
                AddRow(null, split);
                FillLastRow();
                // A null property name makes UpdateFromManager load the current report, the export
                // state and the pad in one pass.
                RefreshView(null);
            }

            private void Export()
            {
                if (_manager.Report == null)
                {
                    // With no report there is nothing to export, so no dialog is shown.
                    return;
                }
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "PDF (*.pdf)|*.pdf|All files (*.*)|*.*";
                    // The title becomes the suggested name, for example "Daily sales" gives "Daily
                    // sales.pdf"; a null title falls back to "Report.pdf".
                    dialog.FileName = (_manager.Report.SummaryInfo.ReportTitle ?? "Report") + ".pdf";
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        // The export is always written as PDF, whichever filter the user picked in
                        // the dialog.
                        _manager.Report.ExportToDisk(ExportFormatType.PortableDocFormat, dialog.FileName);
                    }
                }
            }

            protected override void UpdateFromManager(string propertyName)
            {
                // The viewer is re-bound only when the report itself changed, so unrelated
                // property changes do not reload the displayed report.
                if ((propertyName == null || propertyName == "Report") && _viewer.ReportDocument != _manager.Report)
                {
                    _viewer.ReportDocument = _manager.Report;
                }
                _export.Enabled = _manager.Report != null;
                Control pad = _manager.ReportsPad;
                // The pad is compared by reference: the old pad is removed from the panel before
                // the new one, if any, fills it.
                if (pad != _pad)
                {
                    _padPanel.Controls.Clear();
                    _pad = pad;
                    if (pad != null)
                    {
                        pad.Dock = DockStyle.Fill;
                        _padPanel.Controls.Add(pad);
                    }
                }
            }

            protected override void OnHandleCreated(System.EventArgs e)
            {
                base.OnHandleCreated(e);
                // The form is found only after the handle exists, so the manager's Maximized state
                // is applied here rather than in the constructor.
                Form form = FindForm();
                if (form != null && _manager.WindowState == FormWindowState.Maximized)
                {
                    form.WindowState = FormWindowState.Maximized;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The pad and the report belong to the manager.
                    _padPanel.Controls.Clear();
                    // Clearing the panel keeps the base Dispose from disposing the manager's pad
                    // along with its parent, and unbinding the viewer leaves the report to the
                    // manager.
                    _viewer.ReportDocument = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
