/*
 * Shows a carrier as a tree of nodes, the reports for the selected node with the chosen report,
 * and the manager's action pad. The base manager supplies nothing: its tree, images and reports
 * are null and its reading reports an error. A subclass overrides these and raises RootNode,
 * SelectedNode or Reports when they change. RequestLoading asks for a reading, and LoadRequested
 * runs it once after the view has loaded; if the reading reports an error, the window is asked to
 * close.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The data-carrier window: the carrier with its applications and permissions as a tree, the reports of
    /// the selected node with the report shown, and the data-carrier pad. The program's subclass reads the
    /// carrier (LoadDataCarrierInformation) and fills the tree, the reports and the pad.
    /// </summary>
    public class DataCarrierViewWindowManager : SecondaryWindowManager
    {
        private TreeNode _selectedNode;
        /// <summary>
        /// The pad belongs to the manager, which disposes it; a view only borrows it.
        /// </summary>
        private readonly ActionPad _dataCarrierViewPad = new ActionPad();
        /// <summary>
        /// The reading asked for by RequestLoading, held until LoadRequested uses it.
        /// </summary>
        private IWindowManager _loadingOwner;
        private DataCarrierLoadingMediumEnum _loadingMedium;
        private bool _loadingRequested;

        public virtual TreeNode RootNode
        {
            // Null in the base, so the view shows an empty tree until an override returns a root
            // and raises RootNode.
            get { return null; }
        }

        public virtual TreeNode SelectedNode
        {
            get { return _selectedNode; }
            set
            {
                _selectedNode = value;
                // Raised on every assignment, even of the same node; the view then applies the
                // selection to its tree again.
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedNode"));
            }
        }

        public virtual ImageList NodeImageList
        {
            get { return null; }
        }

        public virtual OneToOneRelationStruct[] Reports
        {
            get { return null; }
        }

        public virtual ActionPad DataCarrierViewPad
        {
            get { return _dataCarrierViewPad; }
        }

        public virtual ReportDocument GetReportDocument(OneToOneRelationStruct report)
        {
            return null;
        }

        public virtual ReportDocument GetLinkedReportDocument(HyperLinkClickEventArgs e)
        {
            return null;
        }

        /// <summary>Reads the carrier with medium (owner shows the questions) and builds the tree; true on error.</summary>
        public virtual bool LoadDataCarrierInformation(IWindowManager availableMediaWindowManager, DataCarrierLoadingMediumEnum medium)
        {
            // The base returns true, the error answer, so a requested reading without an override
            // closes the window.
            return true;
        }

        /// <summary>Remembers the reading that the window does when it opens (see DataCarrierViewWindowEventArgs).</summary>
        internal void RequestLoading(IWindowManager owner, DataCarrierLoadingMediumEnum medium)
        {
            _loadingOwner = owner ?? this;
            _loadingMedium = medium;
            _loadingRequested = true;
        }

        /// <summary>Does the reading asked for; a failed reading closes the window.</summary>
        internal void LoadRequested()
        {
            if (!_loadingRequested)
            {
                return;
            }
            // Cleared before reading, so a second call, such as the OnLoad of a later view, does
            // not read again.
            _loadingRequested = false;
            if (LoadDataCarrierInformation(_loadingOwner, _loadingMedium))
            {
                OnCloseWindowRequired(EventArgs.Empty);
            }
        }

        public override Control CreateView()
        {
            // Each call makes a new view that follows this manager's changes until it is disposed.
            return new DataCarrierView(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dataCarrierViewPad.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>The tree, the reports of the selected node with the report shown, and the pad.</summary>
        private sealed class DataCarrierView : UserControl
        {
            private readonly DataCarrierViewWindowManager _manager;
            private readonly TreeView _tree = new TreeView();
            private readonly ListBox _reports = new ListBox();
            private readonly ReportViewerControl _viewer = new ReportViewerControl();
            private readonly ActionPad _pad;
            /// <summary>
            /// True while the view itself changes the tree, so the AfterSelect handler does not
            /// write that change back to the manager.
            /// </summary>
            private bool _refreshing;

            public DataCarrierView(DataCarrierViewWindowManager manager)
            {
                _manager = manager;
                Panel left = new Panel();
                left.Dock = DockStyle.Left;
                left.Width = 260;
                _tree.Dock = DockStyle.Fill;
                _tree.HideSelection = false;
                _tree.AfterSelect += delegate
                {
                    // Skipping equal nodes and the view's own changes stops a loop: setting
                    // SelectedNode raises a change whose handler sets the tree's selection again.
                    if (!_refreshing && _tree.SelectedNode != _manager.SelectedNode)
                    {
                        _manager.SelectedNode = _tree.SelectedNode;
                    }
                };
                _reports.Dock = DockStyle.Bottom;
                _reports.Height = 90;
                // Choosing a report, also when ShowReports sets index 0, loads it into the viewer.
                _reports.SelectedIndexChanged += delegate { ShowReport(); };
                left.Controls.Add(_tree);
                left.Controls.Add(_reports);
                _viewer.Dock = DockStyle.Fill;
                // The document the manager returns for the clicked link is handed back through
                // e.NewReportDocument.
                _viewer.HyperLinkClick += delegate(object sender, HyperLinkClickEventArgs e) { e.NewReportDocument = _manager.GetLinkedReportDocument(e); };
                // Fill controls are added before the docked edges, so they take only the space the
                // edges leave.
                Controls.Add(_viewer);
                Controls.Add(left);
                _pad = manager.DataCarrierViewPad;
                // An override of DataCarrierViewPad may return null; the view then has no pad.
                if (_pad != null)
                {
                    _pad.Dock = DockStyle.Right;
                    _pad.Width = 220;
                    Controls.Add(_pad);
                }
                _manager.PropertyChanged += Manager_PropertyChanged;
                ShowTree();
                ShowReports();
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                // Once the window is up: the reading may ask for the medium or the id in windows of its own.
                BeginInvoke(new MethodInvoker(_manager.LoadRequested));
            }

            private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (IsDisposed)
                {
                    return;
                }
                // Changes raised on another thread are passed to the UI thread and handled there
                // by this same method.
                if (InvokeRequired)
                {
                    BeginInvoke(new MethodInvoker(delegate { Manager_PropertyChanged(sender, e); }));
                    return;
                }
                switch (e.PropertyName)
                {
                    case "RootNode":
                        ShowTree();
                        break;
                    case "SelectedNode":
                        ShowSelection();
                        break;
                    case "Reports":
                        ShowReports();
                        break;
                }
            }

            private void ShowTree()
            {
                _refreshing = true;
                try
                {
                    _tree.BeginUpdate();
                    _tree.Nodes.Clear();
                    _tree.ImageList = _manager.NodeImageList;
                    TreeNode root = _manager.RootNode;
                    if (root != null)
                    {
                        // A node can belong to only one TreeView; a root left in an earlier view
                        // is detached first, because adding it again would throw.
                        if (root.TreeView != null)
                        {
                            root.Remove();
                        }
                        _tree.Nodes.Add(root);
                        root.ExpandAll();
                    }
                    _tree.EndUpdate();
                }
                finally
                {
                    _refreshing = false;
                }
                // Clearing the nodes dropped the selection, so the manager's selection is applied
                // again.
                ShowSelection();
            }

            private void ShowSelection()
            {
                _refreshing = true;
                try
                {
                    TreeNode selected = _manager.SelectedNode;
                    // A node that is not in this tree is not selected, which leaves the tree
                    // without a selection; the manager's value stays as it is.
                    _tree.SelectedNode = selected != null && selected.TreeView == _tree ? selected : null;
                }
                finally
                {
                    _refreshing = false;
                }
            }

            private void ShowReports()
            {
                _reports.Items.Clear();
                OneToOneRelationStruct[] reports = _manager.Reports;
                if (reports != null)
                {
                    foreach (OneToOneRelationStruct report in reports)
                    {
                        _reports.Items.Add(report);
                    }
                }
                // With reports, the first is selected, which shows it through
                // SelectedIndexChanged; without reports, the list is hidden and the viewer
                // cleared.
                _reports.Visible = _reports.Items.Count > 0;
                if (_reports.Items.Count > 0)
                {
                    _reports.SelectedIndex = 0;
                }
                else
                {
                    _viewer.ReportDocument = null;
                }
            }

            private void ShowReport()
            {
                // Without a chosen report or a selected node nothing is loaded, and the viewer
                // keeps what it shows.
                if (_reports.SelectedItem is OneToOneRelationStruct && _manager.SelectedNode != null)
                {
                    _viewer.ReportDocument = _manager.GetReportDocument((OneToOneRelationStruct)_reports.SelectedItem);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Unsubscribing stops the manager from calling into the disposed view.
                    _manager.PropertyChanged -= Manager_PropertyChanged;
                    if (_pad != null)
                    {
                        // Removed before base.Dispose disposes the child controls, so the
                        // manager's pad outlives this view.
                        Controls.Remove(_pad);
                    }
                    // Clearing detaches the root node, so a later view can add it to its own tree.
                    _tree.Nodes.Clear();
                }
                base.Dispose(disposing);
            }
        }
    }
}
