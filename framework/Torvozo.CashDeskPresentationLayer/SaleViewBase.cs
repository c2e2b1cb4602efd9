using System.ComponentModel;
using System.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the plain views of the sale's windows: labelled rows in a table, refreshed from the
    /// manager's PropertyChanged (on the UI thread) until the view is disposed.
    /// </summary>
    internal abstract class SaleViewBase : UserControl
    {
        private readonly INotifyPropertyChanged _source;
        private readonly TableLayoutPanel _table = new TableLayoutPanel();
        private bool _refreshing;

        protected SaleViewBase(INotifyPropertyChanged source)
        {
            _source = source;
            _table.Dock = DockStyle.Fill;
            _table.ColumnCount = 2;
            _table.AutoScroll = true;
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(_table);
            _source.PropertyChanged += Source_PropertyChanged;
        }

        /// <summary>True while RefreshView writes into the controls (their change events must not write back).</summary>
        protected bool Refreshing
        {
            get { return _refreshing; }
        }

        /// <summary>Adds a row: the label and the control, or the control over both columns when label is null.</summary>
        protected T AddRow<T>(string label, T control) where T : Control
        {
            int row = _table.RowCount++;
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Fill;
            if (label != null)
            {
                Label text = new Label();
                text.Text = label;
                text.AutoSize = true;
                text.Anchor = AnchorStyles.Left;
                _table.Controls.Add(text, 0, row);
                _table.Controls.Add(control, 1, row);
            }
            else
            {
                _table.Controls.Add(control, 0, row);
                _table.SetColumnSpan(control, 2);
            }
            return control;
        }

        /// <summary>Lets the last row added take the remaining height.</summary>
        protected void FillLastRow()
        {
            _table.RowStyles[_table.RowStyles.Count - 1] = new RowStyle(SizeType.Percent, 100f);
        }

        protected static Button NewButton(string text, System.EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            return button;
        }

        /// <summary>Shows the manager's state; propertyName is the changed property (null: all).</summary>
        protected abstract void UpdateFromManager(string propertyName);

        protected void RefreshView(string propertyName)
        {
            _refreshing = true;
            try
            {
                UpdateFromManager(propertyName);
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { RefreshView(e.PropertyName); }));
            }
            else
            {
                RefreshView(e.PropertyName);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _source.PropertyChanged -= Source_PropertyChanged;
            }
            base.Dispose(disposing);
        }
    }
}
