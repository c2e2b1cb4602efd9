/*
 * Renders an AdditionalProductsControlManager and sends user actions back to it, rebuilding the
 * whole table from the manager after every change. Ticks and edits call the manager directly and
 * refresh at once. A change of row selection is pushed to the manager, and the rebuild that
 * follows is queued with BeginInvoke. Two flags keep the grid's own SelectionChanged events from
 * feeding back into the manager: _refreshing while the table is rebuilt, and _inSelectionChange
 * while the manager is being told of a new selection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The view of an AdditionalProductsControlManager: the extras in a table (tick box, quantities, product,
    /// unit price, amount, in the colours the manager gives), Edit, the three totals and the manager's keypad.
    /// Clicking the tick box ticks, double-click or Edit edits, typed keys go to the manager; the edit window
    /// the manager asks for is shown modally over this control's form.
    /// </summary>
    public class ControlAdditionalProducts : UserControl
    {
        private readonly AdditionalProductsControlManager _manager;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Button _edit = new Button();
        /// <summary>
        /// Three label/value pairs in two columns: index i goes to column i % 2 and row i / 2, so
        /// index 3 (the extras' amount value) lands in column 1, row 1.
        /// </summary>
        private readonly Label[] _totals = new Label[6];
        private readonly Panel _padPanel = new Panel();
        private Control _pad;
        /// <summary>
        /// Set for the whole of UpdateFromManager, because clearing rows and setting CurrentCell
        /// raise SelectionChanged, which must not be sent to the manager as a user choice.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// While set, PropertyChanged from the manager queues its refresh instead of rebuilding the
        /// grid at once.
        /// </summary>
        private bool _inSelectionChange;

        public ControlAdditionalProducts(AdditionalProductsControlManager manager)
        {
            _manager = manager;
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Column 0 is the tick box; columns 1 to 5 follow the headers, which UpdateFromManager
            // and Grid_CellClick index by number.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn());
            foreach (string header in new[] { "Qty", "Per main", "Product", "Unit price", "Amount" })
            {
                _grid.Columns.Add(header, header);
            }
            _grid.Columns[0].FillWeight = 15;
            _grid.Columns[3].FillWeight = 200;
            _grid.SelectionChanged += Grid_SelectionChanged;
            _grid.CellClick += Grid_CellClick;
            _grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) { Edit(); } };
            _grid.KeyPress += delegate(object sender, KeyPressEventArgs e) { _manager.ProcessKeyPress(e); };

            TableLayoutPanel totals = new TableLayoutPanel();
            totals.Dock = DockStyle.Bottom;
            totals.AutoSize = true;
            totals.ColumnCount = 2;
            for (int i = 0; i < _totals.Length; i++)
            {
                _totals[i] = new Label();
                _totals[i].AutoSize = true;
                totals.Controls.Add(_totals[i], i % 2, i / 2);
            }
            _edit.Text = "Edit";
            _edit.Dock = DockStyle.Bottom;
            _edit.Click += delegate { Edit(); };
            _padPanel.Dock = DockStyle.Right;
            _padPanel.Width = 220;

            // The Fill-docked grid is added first, so it is laid out last and takes the space that
            // the bottom and right docked controls leave.
            Controls.Add(_grid);
            Controls.Add(_edit);
            Controls.Add(totals);
            Controls.Add(_padPanel);
            _manager.PropertyChanged += Manager_PropertyChanged;
            _manager.SecondaryWindowRequired += Manager_SecondaryWindowRequired;
            UpdateFromManager();
        }

        private AdditionalProduct ProductAt(int rowIndex)
        {
            // Header clicks give row index -1, and that returns null as any out-of-range index
            // does.
            return rowIndex >= 0 && rowIndex < _grid.Rows.Count ? (AdditionalProduct)_grid.Rows[rowIndex].Tag : null;
        }

        private void Edit()
        {
            AdditionalProduct product = _manager.SelectedAdditionalProduct;
            // Editing needs a selected product that allows changes and the manager's Edit flag;
            // otherwise double-clicking or Edit does nothing.
            if (product != null && product.AllowModify && (_manager.EnabledActions & EnabledActions4AdditionalProductsControlEnum.Edit) != 0)
            {
                _manager.EditAdditionalProduct(product.Identifier);
                UpdateFromManager();
            }
        }

        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            AdditionalProduct product = ProductAt(e.RowIndex);
            // Only a click in the tick-box column of a modifiable row toggles the product; clicks
            // on other cells only move the selection.
            if (e.ColumnIndex == 0 && product != null && product.AllowModify)
            {
                _manager.CheckAdditionalProduct(product.Identifier);
                UpdateFromManager();
            }
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_refreshing || _grid.CurrentRow == null)
            {
                return;
            }
            AdditionalProduct product = ProductAt(_grid.CurrentRow.Index);
            if (product != _manager.SelectedAdditionalProduct)
            {
                // The table is rebuilt after this event, not inside it.
                _inSelectionChange = true;
                try
                {
                    _manager.SelectedAdditionalProduct = product;
                }
                finally
                {
                    _inSelectionChange = false;
                }
                RequestUpdate(true);
            }
        }

        private static void SetCell(DataGridViewCell cell, CustomText text, CustomText separator)
        {
            // Text and separator are joined, so a quantity "2" with separator " x " shows "2 x ";
            // colour and font come only from the text.
            cell.Value = (text == null ? string.Empty : text.Text) + (separator == null ? string.Empty : separator.Text);
            if (text != null)
            {
                cell.Style.ForeColor = text.Color;
                cell.Style.Font = text.Font;
            }
        }

        private void UpdateFromManager()
        {
            _refreshing = true;
            try
            {
                string selectedId = _manager.SelectedAdditionalProduct != null ? _manager.SelectedAdditionalProduct.Identifier : null;
                _grid.Rows.Clear();
                // The first quantity column is hidden, not removed, so the column indexes below
                // stay fixed.
                _grid.Columns[1].Visible = _manager.DisplayFirstQuantity;
                foreach (AdditionalProduct product in _manager.AdditionalProducts)
                {
                    DataGridViewRow row = _grid.Rows[_grid.Rows.Add()];
                    row.Tag = product;
                    row.Cells[0].Value = product.Checked;
                    SetCell(row.Cells[1], product.FirstQuantity, product.FirstSeparator);
                    SetCell(row.Cells[2], product.SecondQuantity, product.SecondSeparator);
                    SetCell(row.Cells[3], product.AdditionalProductData, null);
                    SetCell(row.Cells[4], product.UnitPrice, null);
                    SetCell(row.Cells[5], product.Price, null);
                    // Products with a main identifier are indented by four spaces under the
                    // product column.
                    if (!string.IsNullOrEmpty(product.MainIdentifier))
                    {
                        row.Cells[3].Value = "    " + row.Cells[3].Value;
                    }
                    if (product.Identifier == selectedId)
                    {
                        _grid.CurrentCell = row.Cells[3];
                        // Clearing selectedId marks the selected product as found in the new rows.
                        selectedId = null;
                    }
                }
                // If the selected identifier is no longer among the products, or nothing is
                // selected, any selection the rebuild left is cleared.
                if (selectedId != null || _manager.SelectedAdditionalProduct == null)
                {
                    _grid.ClearSelection();
                }
                CustomText[] texts = { _manager.LabelAmountWithout, _manager.ValueAmountWithout, _manager.LabelAdditionalProductsAmount,
                    _manager.ValueAdditionalProductsAmount, _manager.LabelAmountWith, _manager.ValueAmountWith };
                for (int i = 0; i < texts.Length; i++)
                {
                    _totals[i].Text = texts[i] != null ? texts[i].Text : string.Empty;
                    // A missing text falls back to the control's own colour, so a stale colour is
                    // not kept.
                    _totals[i].ForeColor = texts[i] != null ? texts[i].Color : ForeColor;
                }
                _edit.Enabled = (_manager.EnabledActions & EnabledActions4AdditionalProductsControlEnum.Edit) != 0;
                Control pad = _manager.AdditionalProductsPad;
                // The pad is only re-parented when the manager returns a different instance, so
                // the same keypad is not removed and re-added on every refresh.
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
                _padPanel.Visible = _pad != null;
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void Manager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!IsDisposed)
            {
                RequestUpdate(_inSelectionChange);
            }
        }

        private void RequestUpdate(bool later)
        {
            // BeginInvoke needs a window handle, so before the handle exists the update runs at
            // once even when a later one is asked for.
            if (IsHandleCreated && (later || InvokeRequired))
            {
                // The control may be disposed before the queued call runs, so IsDisposed is
                // checked again there.
                BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) { UpdateFromManager(); } }));
            }
            else
            {
                UpdateFromManager();
            }
        }

        private void Manager_SecondaryWindowRequired(object sender, SecondaryWindowEventArgs e)
        {
            // The edit window is modal over this control's form; FindForm is null while the
            // control is not on a form.
            SecondaryWindowForm.ShowModal(FindForm(), e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooking stops the manager from calling into this control after it is disposed.
                _manager.PropertyChanged -= Manager_PropertyChanged;
                _manager.SecondaryWindowRequired -= Manager_SecondaryWindowRequired;
                // The keypad belongs to the manager, which disposes it.
                _padPanel.Controls.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
