/*
 * Shows a shift's sale history as a grid bound to a DataTable with one row per operation, and
 * wires it to filter, refresh, detail and cancel actions. The manager holds the table, the
 * filters, the enabled actions and a side pad, and raises events when the table is replaced or
 * refreshed. The private view listens to those events, marshalling them to the UI thread, and
 * re-binds the grid. It reads the hidden TransactionId, OperationId and IsProductOperation columns
 * of the current row to report the selection and to pass ids to the manager's actions. Most
 * actions are empty virtual methods here, and RefreshData only raises its two events with nothing
 * in between.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The shift history: the finished sales and their operations as a table (one row per operation, with
    /// the columns TransactionId, OperationId and IsProductOperation), the filters, the shift-history pad
    /// and the actions on the selected row (details, cancellation). The program's subclass fills it.
    /// </summary>
    public class ShiftHistoryWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Starts as an empty table with no columns, so a view built before any data arrives binds
        /// to an empty grid.
        /// </summary>
        private DataTable _objectTable = new DataTable();
        private readonly BindingList<Filter> _filters = new BindingList<Filter>();
        /// <summary>
        /// Created and disposed by the manager; the view only hosts it and removes it again before
        /// its own disposal.
        /// </summary>
        private readonly ActionPad _shiftHistoryPad = new ActionPad();
        private EnabledActions4ShiftHistoryWindowEnum _enabledActions = EnabledActions4ShiftHistoryWindowEnum.None;

        public event EventHandler ObjectTableChanged;
        /// <summary>
        /// Raised before a refresh so the view can unbind the grid while the table is rebuilt;
        /// ObjectTableRefreshed then makes it bind again.
        /// </summary>
        public event EventHandler ObjectTableRefreshing;
        public event EventHandler ObjectTableRefreshed;

        public virtual DataTable ObjectTable
        {
            get { return _objectTable; }
            set
            {
                _objectTable = value;
                // Raises ObjectTableChanged and then PropertyChanged, even when the same table is
                // assigned again.
                OnObjectTableChanged(EventArgs.Empty);
            }
        }

        public virtual BindingList<Filter> Filters
        {
            get { return _filters; }
        }

        public virtual ActionPad ShiftHistoryPad
        {
            get { return _shiftHistoryPad; }
        }

        public virtual EnabledActions4ShiftHistoryWindowEnum EnabledActions
        {
            get { return _enabledActions; }
            set
            {
                // Raises PropertyChanged only on a real change, so assigning the same flags does
                // not make the view re-evaluate its buttons.
                if (_enabledActions != value)
                {
                    _enabledActions = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
                }
            }
        }

        /// <summary>The row the user selected: its sale, its operation and whether that is a product operation.</summary>
        public virtual void UpdateSelectedOperation(string transactionId, string operationId, bool isProductOperation)
        {
        }

        public virtual void RefreshData()
        {
            // An override that reloads ObjectTable between these two events has the grid unbound
            // while the rows change and re-bound afterwards.
            OnObjectTableRefreshing(EventArgs.Empty);
            OnObjectTableRefreshed(EventArgs.Empty);
        }

        public virtual string FormatUnitPrice(decimal amount)
        {
            // "N2" uses the current culture with two decimals, for example 1234.5 becomes
            // "1,234.50" where the comma groups thousands.
            return amount.ToString("N2");
        }

        /// <summary>Opens the filter's window; true when the filter was shown.</summary>
        public virtual bool ShowFilter(string filterId)
        {
            return false;
        }

        public virtual void ResetFilter()
        {
        }

        public virtual void CancelOperation(string operationId)
        {
        }

        public virtual void CancelTransaction(string transactionId)
        {
        }

        public virtual void ShowTransactionDetails(string transactionId)
        {
        }

        public virtual void ShowOperationDetails(string transactionId, string operationId)
        {
        }

        protected virtual void OnObjectTableChanged(EventArgs e)
        {
            Raise(ObjectTableChanged, e);
            OnPropertyChanged(new PropertyChangedEventArgs("ObjectTable"));
        }

        protected virtual void OnObjectTableRefreshing(EventArgs e)
        {
            Raise(ObjectTableRefreshing, e);
        }

        protected virtual void OnObjectTableRefreshed(EventArgs e)
        {
            Raise(ObjectTableRefreshed, e);
        }

        /// <summary>
        /// The handler is passed in as a parameter, so the null check and the call use the same
        /// value even if a subscriber is removed meanwhile.
        /// </summary>
        private void Raise(EventHandler handler, EventArgs e)
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public override Control CreateView()
        {
            return new ShiftHistoryView(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The view removes the pad from its controls when it is disposed, so the pad is
                // disposed only here.
                _shiftHistoryPad.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>The grid of the history, the filters, the action buttons and the pad.</summary>
        private sealed class ShiftHistoryView : UserControl
        {
            private readonly ShiftHistoryWindowManager _manager;
            private readonly DataGridView _grid = new DataGridView();
            private readonly ComboBox _filters = new ComboBox();
            private readonly Button _filter = new Button();
            private readonly Button _resetFilter = new Button();
            private readonly Button _details = new Button();
            private readonly Button _cancelOperation = new Button();
            private readonly Button _cancelTransaction = new Button();
            private readonly ActionPad _pad;

            public ShiftHistoryView(ShiftHistoryWindowManager manager)
            {
                _manager = manager;
                FlowLayoutPanel bar = new FlowLayoutPanel();
                bar.Dock = DockStyle.Top;
                bar.AutoSize = true;
                _filters.DropDownStyle = ComboBoxStyle.DropDownList;
                _filters.Width = 200;
                // The combo lists the manager's BindingList directly, so filters added or removed
                // later show up without re-binding.
                _filters.DataSource = manager.Filters;
                bar.Controls.Add(_filters);
                bar.Controls.Add(Setup(_filter, "Filter...", delegate
                {
                    Filter filter = _filters.SelectedItem as Filter;
                    if (filter != null)
                    {
                        // With no filter selected the button does nothing; the result of
                        // ShowFilter is not used.
                        _manager.ShowFilter(filter.Id);
                    }
                }));
                bar.Controls.Add(Setup(_resetFilter, "All sales", delegate { _manager.ResetFilter(); }));
                bar.Controls.Add(Setup(new Button(), "Refresh", delegate { _manager.RefreshData(); }));
                bar.Controls.Add(Setup(_details, "Details", delegate { ShowDetails(); }));
                bar.Controls.Add(Setup(_cancelOperation, "Cancel line", delegate
                {
                    // The id may be null when no row is current or the column is absent; the
                    // manager receives it as it is.
                    _manager.CancelOperation(Selected("OperationId"));
                }));
                bar.Controls.Add(Setup(_cancelTransaction, "Cancel sale", delegate
                {
                    _manager.CancelTransaction(Selected("TransactionId"));
                }));

                _grid.Dock = DockStyle.Fill;
                _grid.ReadOnly = true;
                _grid.AllowUserToAddRows = false;
                _grid.AllowUserToDeleteRows = false;
                _grid.MultiSelect = false;
                _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                _grid.RowHeadersVisible = false;
                // Each change of the current row is reported to the manager through
                // UpdateSelectedOperation.
                _grid.SelectionChanged += delegate { SelectionChanged(); };
                _grid.CellDoubleClick += delegate { ShowDetails(); };
                _grid.DataBindingComplete += delegate { HideKeys(); };
                _grid.CellFormatting += Grid_CellFormatting;

                _pad = manager.ShiftHistoryPad;
                if (_pad != null)
                {
                    _pad.Dock = DockStyle.Right;
                    _pad.Width = 220;
                    Controls.Add(_pad);
                }
                Controls.Add(_grid);
                Controls.Add(bar);
                // Moved to the front of the z-order so the grid is docked last and fills the space
                // the bar and the pad leave.
                Controls.SetChildIndex(_grid, 0);

                _manager.ObjectTableChanged += Manager_ObjectTableChanged;
                _manager.ObjectTableRefreshing += Manager_ObjectTableRefreshing;
                // A finished refresh is handled like a replaced table: the grid re-binds to
                // whatever ObjectTable now holds.
                _manager.ObjectTableRefreshed += Manager_ObjectTableChanged;
                _manager.PropertyChanged += Manager_PropertyChanged;
                _grid.DataSource = _manager.ObjectTable;
                UpdateButtons();
            }

            private static Button Setup(Button button, string text, EventHandler click)
            {
                button.Text = text;
                button.AutoSize = true;
                button.Click += click;
                return button;
            }

            private string Selected(string column)
            {
                // Only rows bound to a DataRowView are read, which is what a DataTable source
                // gives.
                DataRowView row = _grid.CurrentRow != null ? _grid.CurrentRow.DataBoundItem as DataRowView : null;
                // A missing column and a DBNull value both give null, so callers need not know
                // which columns the table has.
                if (row == null || !row.Row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                {
                    return null;
                }
                return Convert.ToString(row[column]);
            }

            private void SelectionChanged()
            {
                string isProduct = Selected("IsProductOperation");
                // A null value counts as a product operation, so a row without IsProductOperation
                // gives true; any other text must parse as a boolean or bool.Parse throws.
                _manager.UpdateSelectedOperation(Selected("TransactionId"), Selected("OperationId"), isProduct == null || bool.Parse(isProduct));
            }

            private void ShowDetails()
            {
                string operationId = Selected("OperationId");
                // A row with no operation id stands for a whole sale, so its transaction details
                // are shown instead.
                if (string.IsNullOrEmpty(operationId))
                {
                    _manager.ShowTransactionDetails(Selected("TransactionId"));
                }
                else
                {
                    _manager.ShowOperationDetails(Selected("TransactionId"), operationId);
                }
            }

            private void HideKeys()
            {
                foreach (string key in new[] { "TransactionId", "OperationId", "IsProductOperation" })
                {
                    if (_grid.Columns.Contains(key))
                    {
                        _grid.Columns[key].Visible = false;
                    }
                }
            }

            private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
            {
                // Every decimal cell goes through FormatUnitPrice, not only the unit price column.
                if (e.Value is decimal)
                {
                    e.Value = _manager.FormatUnitPrice((decimal)e.Value);
                    // Marking the value as formatted stops the grid from applying its own format
                    // to the returned string.
                    e.FormattingApplied = true;
                }
            }

            private void UpdateButtons()
            {
                EnabledActions4ShiftHistoryWindowEnum actions = _manager.EnabledActions;
                // Each button depends on one flag, tested with a bitwise AND, so any combination
                // of the flags can be enabled.
                bool filter = (actions & EnabledActions4ShiftHistoryWindowEnum.ModificationFilter) != 0;
                _filters.Enabled = filter;
                _filter.Enabled = filter;
                _details.Enabled = (actions & EnabledActions4ShiftHistoryWindowEnum.HistoryDetail) != 0;
                bool cancel = (actions & EnabledActions4ShiftHistoryWindowEnum.Cancel) != 0;
                // The cancel buttons also need the current row to carry the matching id; their
                // state reflects the row current when this runs.
                _cancelOperation.Enabled = cancel && !string.IsNullOrEmpty(Selected("OperationId"));
                _cancelTransaction.Enabled = cancel && !string.IsNullOrEmpty(Selected("TransactionId"));
            }

            private void OnUi(MethodInvoker action)
            {
                if (IsDisposed)
                {
                    return;
                }
                // Manager events may come from another thread; BeginInvoke queues the action on
                // the UI thread without waiting for it.
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }

            private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "EnabledActions")
                {
                    OnUi(UpdateButtons);
                }
            }

            private void Manager_ObjectTableRefreshing(object sender, EventArgs e)
            {
                // Unbinding first keeps the grid from reading the table while it is rebuilt.
                OnUi(delegate { _grid.DataSource = null; });
            }

            private void Manager_ObjectTableChanged(object sender, EventArgs e)
            {
                OnUi(delegate
                {
                    _grid.DataSource = _manager.ObjectTable;
                    HideKeys();
                    // Reporting the selection after re-binding keeps the manager in step with the
                    // new current row, or with nulls and true when the table is empty.
                    SelectionChanged();
                });
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The manager outlives the view, so every handler is removed to keep it from
                    // calling into a disposed control.
                    _manager.ObjectTableChanged -= Manager_ObjectTableChanged;
                    _manager.ObjectTableRefreshing -= Manager_ObjectTableRefreshing;
                    _manager.ObjectTableRefreshed -= Manager_ObjectTableChanged;
                    _manager.PropertyChanged -= Manager_PropertyChanged;
                    if (_pad != null)
                    {
                        // Removed so the base Dispose, which disposes child controls, leaves the
                        // manager's pad alive.
                        Controls.Remove(_pad);
                    }
                }
                base.Dispose(disposing);
            }
        }
    }
}
