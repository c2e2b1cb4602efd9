/*
 * Builds the window from docked panels in its constructor, then keeps it in step with the manager.
 * PropertyChanged names decide what is redrawn, and the manager's operation list is followed
 * through its ListChanged. User actions reach the manager's methods through buttons, clicks and
 * double-clicks. Two flags keep programmatic updates from echoing back: _fillingList hides
 * checkbox and selection events while the view writes them, and _gridTouched ignores the grid's
 * own first-row selection until the user has clicked or typed in it. Two timers poll, one for the
 * daily day change and one for the servers' status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.PresentationLayer;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The plain view of the main sales window: connection lines and lights on top, the sale list
    /// with the current line and its buttons on the left, the action pad on the right, and the
    /// information areas and servers' status at the bottom. It follows the manager's
    /// PropertyChanged and calls its overrides.
    /// </summary>
    public class CashDeskWindowView : UserControl
    {
        private readonly CashDeskWindowManager _manager;
        /// <summary>
        /// Every label comes from NewLabel: docked, with a fixed 24-pixel height until Show
        /// enlarges it for a bigger font, and ellipsis for text that does not fit.
        /// </summary>
        private readonly Label _connection1stLine = NewLabel(DockStyle.Top);
        private readonly Label _connection2ndLine = NewLabel(DockStyle.Top);
        private readonly Label _informationDataTopRight = NewLabel(DockStyle.Right);
        private readonly Panel _lights = new Panel();
        private readonly PictureBox _applicationLogo = new PictureBox();
        private readonly PictureBox _transactionImage = new PictureBox();
        private readonly DataGridView _operations = new DataGridView();
        private readonly Label _b2bCustomerInfo = NewLabel(DockStyle.Top);
        private readonly Label _endTransactionLabel = NewLabel(DockStyle.Top);
        private readonly Label _transactionAmountValue = NewLabel(DockStyle.Top);
        private readonly Label _currentOperationQuantity = NewLabel(DockStyle.Top);
        /// <summary>
        /// Four lines of the current item, filled from the manager's 1st to 4th data lines in that
        /// order.
        /// </summary>
        private readonly Label[] _currentOperationData = { NewLabel(DockStyle.Top), NewLabel(DockStyle.Top), NewLabel(DockStyle.Top), NewLabel(DockStyle.Top) };
        private readonly Label _currentOperationUnitPrice = NewLabel(DockStyle.Top);
        private readonly Label _currentOperationPrice = NewLabel(DockStyle.Top);
        private readonly CheckBox _sale = new CheckBox();
        private readonly Button _add = new Button();
        private readonly Button _edit = new Button();
        private readonly Button _delete = new Button();
        private readonly Button _details = new Button();
        private readonly Button _transactionDetails = new Button();
        private readonly Button _search = new Button();
        private readonly Label _informationDataMiddleLeft = NewLabel(DockStyle.Left);
        private readonly Label _informationDataMiddleRight = NewLabel(DockStyle.Right);
        private readonly Label _informationDataBottom = NewLabel(DockStyle.Bottom);
        /// <summary>
        /// Up to four servers are shown, one per label, from the first entries of the status list.
        /// </summary>
        private readonly Label[] _statusImages = { NewLabel(DockStyle.Left), NewLabel(DockStyle.Left), NewLabel(DockStyle.Left), NewLabel(DockStyle.Left) };
        private readonly Label _additionalInformations = NewLabel(DockStyle.Fill);
        private readonly Timer _dayChangeTimer = new Timer();
        private readonly Timer _serversTimer = new Timer();
        /// <summary>
        /// The list whose ListChanged is followed; it is replaced only when the manager hands out
        /// another instance.
        /// </summary>
        private BindingList<Operation> _shownOperations;
        /// <summary>
        /// The last non-null status list, kept so that a refresh without a list still has something
        /// to show.
        /// </summary>
        private List<Information> _serversStatus;
        /// <summary>
        /// The next moment at which DoDayChange is due; it is computed on load and again after each
        /// change.
        /// </summary>
        private DateTime _nextDayChange;
        /// <summary>
        /// True while the view itself writes the grid or the sale checkbox, so their events are not
        /// taken as user input.
        /// </summary>
        private bool _fillingList;
        /// <summary>
        /// Set by the first mouse press or key in the grid and never cleared; before that, the
        /// grid's automatic selection is ignored.
        /// </summary>
        private bool _gridTouched;

        public CashDeskWindowView(CashDeskWindowManager manager)
        {
            _manager = manager;
            Dock = DockStyle.Fill;
            Size = new Size(1000, 700);

            // Top: connection lines, top-right information, lights, logo and transaction image.
            Panel top = new Panel { Dock = DockStyle.Top, Height = 56 };
            _lights.Dock = DockStyle.Left;
            _lights.Width = 16;
            _applicationLogo.Dock = DockStyle.Right;
            _applicationLogo.Width = 56;
            _applicationLogo.SizeMode = PictureBoxSizeMode.Zoom;
            _transactionImage.Dock = DockStyle.Right;
            _transactionImage.Width = 56;
            _transactionImage.SizeMode = PictureBoxSizeMode.Zoom;
            _informationDataTopRight.Width = 260;
            _informationDataTopRight.TextAlign = ContentAlignment.MiddleRight;
            _informationDataTopRight.Click += delegate { _manager.ShowWholeInformationDataTopRight(); };
            Panel connection = new Panel { Dock = DockStyle.Fill };
            connection.Controls.Add(_connection2ndLine);
            // In WinForms the control added last is docked first, so the 2nd line is added before
            // the 1st to end up beneath it.
            connection.Controls.Add(_connection1stLine);
            // The Fill panel is added first so the edge-docked controls added after it take their
            // edges and it gets the rest; _lights, added last, sits at the far left.
            top.Controls.Add(connection);
            top.Controls.Add(_informationDataTopRight);
            top.Controls.Add(_transactionImage);
            top.Controls.Add(_applicationLogo);
            top.Controls.Add(_lights);

            // Bottom: middle-left, middle-right and bottom information, servers' status.
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 60 };
            _informationDataMiddleLeft.Width = 300;
            _informationDataMiddleLeft.Click += delegate { _manager.ShowWholeInformationDataMiddleLeft(); };
            _informationDataMiddleRight.Width = 300;
            _informationDataMiddleRight.Click += delegate { _manager.ShowWholeInformationDataMiddleRight(); };
            _informationDataBottom.Click += delegate { _manager.ShowWholeInformationDataBottom(); };
            Panel status = new Panel { Dock = DockStyle.Fill };
            status.Controls.Add(_additionalInformations);
            // Added in reverse, so label 0 is docked first and ends up leftmost, after the Fill
            // label added before them.
            for (int i = _statusImages.Length - 1; i >= 0; i--)
            {
                _statusImages[i].Width = 110;
                _statusImages[i].ImageAlign = ContentAlignment.MiddleLeft;
                _statusImages[i].TextAlign = ContentAlignment.MiddleRight;
                status.Controls.Add(_statusImages[i]);
            }
            _statusImages[0].Click += delegate { _manager.ShowWholeInformationDataStatusImageA(); };
            _statusImages[1].Click += delegate { _manager.ShowWholeInformationDataStatusImageB(); };
            _statusImages[2].Click += delegate { _manager.ShowWholeInformationDataStatusImageC(); };
            _statusImages[3].Click += delegate { _manager.ShowWholeInformationDataStatusImageD(); };
            bottom.Controls.Add(status);
            bottom.Controls.Add(_informationDataMiddleLeft);
            bottom.Controls.Add(_informationDataMiddleRight);
            bottom.Controls.Add(_informationDataBottom);

            // Right: the action pad.
            Panel right = new Panel { Dock = DockStyle.Right, Width = 420 };
            // Without a pad the right panel stays empty.
            if (_manager.CashDeskPad != null)
            {
                _manager.CashDeskPad.Dock = DockStyle.Fill;
                right.Controls.Add(_manager.CashDeskPad);
            }

            // Left: sale list, current line, buttons.
            _operations.Dock = DockStyle.Fill;
            _operations.ReadOnly = true;
            _operations.AllowUserToAddRows = false;
            _operations.AllowUserToDeleteRows = false;
            _operations.AllowUserToResizeRows = false;
            _operations.RowHeadersVisible = false;
            _operations.MultiSelect = false;
            _operations.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _operations.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _operations.Columns.Add("Quantity", "Qty");
            _operations.Columns.Add("OperationData", "Item");
            _operations.Columns.Add("UnitPrice", "Unit price");
            _operations.Columns.Add("Price", "Price");
            // The fill weights share the width 15:55:15:15, so the item column gets over half of
            // it.
            _operations.Columns[0].FillWeight = 15;
            _operations.Columns[1].FillWeight = 55;
            _operations.Columns[2].FillWeight = 15;
            _operations.Columns[3].FillWeight = 15;
            _operations.SelectionChanged += Operations_SelectionChanged;
            _operations.MouseDown += delegate { _gridTouched = true; };
            _operations.KeyDown += delegate { _gridTouched = true; };
            _operations.CellDoubleClick += delegate { ClickDetails(); };

            Panel sum = new Panel { Dock = DockStyle.Bottom, Height = 90 };
            _transactionAmountValue.TextAlign = ContentAlignment.MiddleRight;
            // Docked at the top in reverse: the customer line ends up highest, then the end label,
            // then the amount.
            sum.Controls.Add(_transactionAmountValue);
            sum.Controls.Add(_endTransactionLabel);
            sum.Controls.Add(_b2bCustomerInfo);

            Panel current = new Panel { Dock = DockStyle.Bottom, Height = 190, BorderStyle = BorderStyle.FixedSingle };
            current.Controls.Add(_currentOperationPrice);
            current.Controls.Add(_currentOperationUnitPrice);
            for (int i = _currentOperationData.Length - 1; i >= 0; i--)
            {
                current.Controls.Add(_currentOperationData[i]);
            }
            current.Controls.Add(_currentOperationQuantity);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            _sale.Text = "Sale (off: return)";
            _sale.AutoSize = true;
            // Only a user's tick reaches the manager; RefreshEnabledActions sets the box while
            // _fillingList is true.
            _sale.CheckedChanged += delegate
            {
                if (!_fillingList)
                {
                    _manager.CurrentOperationTypeIsSale = _sale.Checked;
                }
            };
            AddButton(buttons, _add, "Add", delegate { _manager.AddCurrentOperation(); });
            // With no selected line, Edit and Delete do nothing.
            AddButton(buttons, _edit, "Edit", delegate { if (_manager.SelectedOperation != null) _manager.EditOperation(_manager.SelectedOperation.Identifier); });
            AddButton(buttons, _delete, "Delete", delegate { if (_manager.SelectedOperation != null) _manager.DeleteOperation(_manager.SelectedOperation.Identifier); });
            AddButton(buttons, _details, "Details", delegate { ClickDetails(); });
            AddButton(buttons, _transactionDetails, "Receipt", delegate { ClickTransactionDetails(); });
            AddButton(buttons, _search, "Search", delegate { _manager.ShowGlobalSearch(); });
            buttons.Controls.Add(_sale);

            Panel left = new Panel { Dock = DockStyle.Fill };
            left.Controls.Add(_operations);
            left.Controls.Add(buttons);
            // The grid fills what the buttons, the current line and the sums leave; sum, added
            // last, is the lowest panel.
            left.Controls.Add(current);
            left.Controls.Add(sum);

            Controls.Add(left);
            Controls.Add(right);
            Controls.Add(bottom);
            // Added last, the top panel is docked first and spans the full width, as does the
            // bottom; the right panel sits between them and left fills the rest.
            Controls.Add(top);

            // Every 30 seconds the clock is compared with _nextDayChange.
            _dayChangeTimer.Interval = 30000;
            _dayChangeTimer.Tick += DayChangeTimer_Tick;
            // The poll asks the manager afresh for the status instead of reading ServersStatus.
            _serversTimer.Tick += delegate { RefreshServers(_manager.GetServersStatus()); };

            _manager.PropertyChanged += Manager_PropertyChanged;
            // The connection lines are read once (and again only when announced).
            Show(_connection1stLine, _manager.Connection1stLine);
            Show(_connection2ndLine, _manager.Connection2ndLine);
            // RefreshAll also subscribes to the manager's operation list and fills the grid.
            RefreshAll();
            RefreshEndTransactionLabel();
            RefreshServers(_manager.ServersStatus);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Computed at load, when the timer starts, not in the constructor.
            _nextDayChange = NextDayChange(DateTime.Now);
            _dayChangeTimer.Start();
            // The server poll runs only for a positive interval; the interval is given in seconds,
            // so 5 gives a 5000 ms timer.
            int interval = _manager.ChannelPadRefreshingIntervalInSeconds;
            if (interval > 0)
            {
                _serversTimer.Interval = interval * 1000;
                _serversTimer.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dayChangeTimer.Dispose();
                _serversTimer.Dispose();
                // Unhooking from the manager and from the list keeps them from calling into a
                // disposed view.
                _manager.PropertyChanged -= Manager_PropertyChanged;
                if (_shownOperations != null)
                {
                    _shownOperations.ListChanged -= ShownOperations_ListChanged;
                }
                // The pad belongs to the manager; it is not disposed with the view.
                if (_manager.CashDeskPad != null && _manager.CashDeskPad.Parent != null)
                {
                    // Taking the pad out of its parent before base.Dispose keeps it out of the
                    // child controls that are disposed with the view.
                    _manager.CashDeskPad.Parent.Controls.Remove(_manager.CashDeskPad);
                }
            }
            base.Dispose(disposing);
        }

        private static Label NewLabel(DockStyle dock)
        {
            return new Label { Dock = dock, AutoSize = false, Height = 24, AutoEllipsis = true };
        }

        private static void AddButton(FlowLayoutPanel panel, Button button, string text, EventHandler click)
        {
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            panel.Controls.Add(button);
        }

        private static void Show(Label label, CustomText text)
        {
            // A null text blanks the label and keeps its font and colour.
            if (text == null)
            {
                label.Text = string.Empty;
                return;
            }
            label.Text = text.Text ?? string.Empty;
            if (text.Font != null)
            {
                label.Font = text.Font;
                // The label grows with the font: a font 30 pixels high gives a 36-pixel label,
                // while small fonts keep 24.
                label.Height = Math.Max(24, text.Font.Height + 6);
            }
            // An empty Color keeps the label's current colour.
            if (!text.Color.IsEmpty)
            {
                label.ForeColor = text.Color;
            }
        }

        private void ClickDetails()
        {
            // Double-click and the Details button both need a selected line and the details flag.
            if (_manager.SelectedOperation != null && (_manager.EnabledActions & EnabledActions4CashDeskWindowEnum.ProductOperationDetails) != 0)
            {
                _manager.ShowOperationDetails(_manager.SelectedOperation.Identifier);
            }
        }

        private void ClickTransactionDetails()
        {
            Operation operation = _manager.SelectedOperation;
            // With no selection, the first listed line decides which receipt is shown.
            if (operation == null && _shownOperations != null && _shownOperations.Count > 0)
            {
                operation = _shownOperations[0];
            }
            if (operation != null)
            {
                _manager.ShowTransactionDetails(operation.TransactionIdentifier);
            }
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            // Events raised off the UI thread are replayed on it through BeginInvoke and then
            // handled by this same method.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { Manager_PropertyChanged(sender, e); }));
                return;
            }
            // Each known name redraws only its own part; names not listed below fall through to a
            // full refresh.
            if (e.PropertyName == "ServersStatus")
            {
                RefreshServers(_manager.ServersStatus);
            }
            else if (e.PropertyName == "Connection1stLine")
            {
                Show(_connection1stLine, _manager.Connection1stLine);
            }
            else if (e.PropertyName == "Connection2ndLine")
            {
                Show(_connection2ndLine, _manager.Connection2ndLine);
            }
            else if (e.PropertyName == "SelectedOperation" || e.PropertyName == "EnabledActions" || e.PropertyName == "IsLocked"
                     || e.PropertyName == "CurrentOperationTypeIsSale")
            {
                // Selection, actions, lock and sale type change only which buttons are enabled.
                RefreshEnabledActions();
            }
            else if (e.PropertyName == "Cursor" || e.PropertyName == "TitleText" || e.PropertyName == "TitleIcon"
                     || e.PropertyName == "DialogResult" || e.PropertyName == "UseTouchScreenExtension")
            {
                // The host form shows these.
            }
            else
            {
                // Any other name, such as a data text or the operations list, triggers RefreshAll.
                RefreshAll();
                // The end of a sale is told with its amounts, while the ended sale is still the current one.
                if (e.PropertyName == "TransactionAmountValue")
                {
                    RefreshEndTransactionLabel();
                }
            }
        }

        private void RefreshEndTransactionLabel()
        {
            // Called at construction and when TransactionAmountValue is announced; without
            // ShowTransactionEnd the old text is left in place.
            if (_manager.ShowTransactionEnd)
            {
                Show(_endTransactionLabel, _manager.EndTransactionLabel);
            }
        }

        private void ShownOperations_ListChanged(object sender, ListChangedEventArgs e)
        {
            // A change raised off the UI thread is not drawn here.
            if (!IsDisposed && !InvokeRequired)
            {
                FillOperations();
            }
        }

        private void RefreshAll()
        {
            _informationDataTopRight.Text = _manager.InformationDataTopRight;
            _informationDataMiddleLeft.Text = _manager.InformationDataMiddleLeft;
            _informationDataMiddleRight.Text = _manager.InformationDataMiddleRight;
            _informationDataBottom.Text = _manager.InformationDataBottom;
            // Any lights mode other than Live and Order shows green.
            switch (_manager.LightsMode)
            {
                case LightsModeEnum.Live:
                    _lights.BackColor = Color.Orange;
                    break;
                case LightsModeEnum.Order:
                    _lights.BackColor = Color.RoyalBlue;
                    break;
                default:
                    _lights.BackColor = Color.LimeGreen;
                    break;
            }
            // Images are shown as the manager gives them; null clears the picture.
            _applicationLogo.Image = _manager.ApplicationLogo;
            _transactionImage.Image = _manager.TransactionImage;

            Show(_b2bCustomerInfo, _manager.B2BCustomerInfo);
            // Visibility follows ShowTransactionEnd on every refresh, while the text changes only
            // in RefreshEndTransactionLabel.
            _endTransactionLabel.Visible = _manager.ShowTransactionEnd;
            Show(_transactionAmountValue, _manager.TransactionAmountValue);
            Show(_currentOperationQuantity, _manager.CurrentOperationQuantity);
            Show(_currentOperationData[0], _manager.CurrentOperationData1stLine);
            Show(_currentOperationData[1], _manager.CurrentOperationData2ndLine);
            Show(_currentOperationData[2], _manager.CurrentOperationData3rdLine);
            Show(_currentOperationData[3], _manager.CurrentOperationData4thLine);
            Show(_currentOperationUnitPrice, _manager.CurrentOperationUnitPrice);
            Show(_currentOperationPrice, _manager.CurrentOperationPrice);

            // The grid is rebuilt here only when the manager hands out another list; changes
            // within the same list arrive through ListChanged.
            if (!ReferenceEquals(_shownOperations, _manager.Operations))
            {
                if (_shownOperations != null)
                {
                    _shownOperations.ListChanged -= ShownOperations_ListChanged;
                }
                _shownOperations = _manager.Operations;
                if (_shownOperations != null)
                {
                    _shownOperations.ListChanged += ShownOperations_ListChanged;
                }
                FillOperations();
            }
            // Buttons are re-evaluated on every full refresh, since the line count may have
            // changed.
            RefreshEnabledActions();
        }

        private void FillOperations()
        {
            _fillingList = true;
            // The selection is kept only for a line still listed (a line taken out by Edit is gone), and the grid
            // highlights only it: what the grid shows is what Delete and Edit act on.
            DataGridViewRow selected = null;
            try
            {
                // The grid is rebuilt row by row from scratch; each row's Tag holds its Operation,
                // which selection reads back.
                _operations.Rows.Clear();
                if (_shownOperations != null)
                {
                    foreach (Operation operation in _shownOperations)
                    {
                        // Each row shows the four cells' texts in column order: quantity, item,
                        // unit price, price.
                        int index = _operations.Rows.Add(operation.Quantity.Text, operation.OperationData.Text, operation.UnitPrice.Text, operation.Price.Text);
                        DataGridViewRow row = _operations.Rows[index];
                        row.Tag = operation;
                        OperationCell[] cells = { operation.Quantity, operation.OperationData, operation.UnitPrice, operation.Price };
                        for (int i = 0; i < cells.Length; i++)
                        {
                            // A cell without its own font keeps the grid's font.
                            if (cells[i].Font != null)
                            {
                                row.Cells[i].Style.Font = cells[i].Font;
                            }
                        }
                        // Payment and sub-operation lines are drawn in dim grey; other lines keep
                        // the default colour.
                        if (operation.Type == OperationTypeEnum.Payment || operation.Type == OperationTypeEnum.SubOperation)
                        {
                            row.DefaultCellStyle.ForeColor = Color.DimGray;
                        }
                        // Lines are matched by Identifier, not by reference, so a rebuilt list
                        // still finds the selected line.
                        if (_manager.SelectedOperation != null && operation.Identifier == _manager.SelectedOperation.Identifier)
                        {
                            selected = row;
                        }
                    }
                }
                ClearGridSelection();
                if (selected != null)
                {
                    selected.Selected = true;
                }
                // The manager's selection is replaced by the matching line, or cleared when none
                // matched.
                _manager.SelectedOperation = selected != null ? (Operation)selected.Tag : null;
            }
            finally
            {
                _fillingList = false;
            }
        }

        /// <summary>
        /// No line is selected until the user picks one (the grid would select the first).
        /// </summary>
        private void ClearGridSelection()
        {
            // The old flag is restored, not cleared, so a call from inside FillOperations leaves
            // it set for the rest of the fill.
            bool filling = _fillingList;
            _fillingList = true;
            try
            {
                if (_operations.Rows.Count > 0 && _operations.IsHandleCreated)
                {
                    _operations.CurrentCell = null;
                }
                _operations.ClearSelection();
            }
            finally
            {
                _fillingList = filling;
            }
        }

        private void Operations_SelectionChanged(object sender, EventArgs e)
        {
            if (_fillingList)
            {
                return;
            }
            if (!_gridTouched)
            {
                // The grid selects its first row by itself when shown; only the user's choice
                // (or the manager's) counts.
                if (_manager.SelectedOperation == null)
                {
                    ClearGridSelection();
                }
                return;
            }
            Operation selected = null;
            // Only the first selected row counts, since MultiSelect is off; an empty selection
            // clears the manager's selection.
            if (_operations.SelectedRows.Count > 0)
            {
                selected = _operations.SelectedRows[0].Tag as Operation;
            }
            _manager.SelectedOperation = selected;
        }

        private void RefreshEnabledActions()
        {
            EnabledActions4CashDeskWindowEnum actions = _manager.EnabledActions;
            // A locked window disables every action and hides the pad.
            bool free = !_manager.IsLocked;
            bool selected = _manager.SelectedOperation != null;
            _add.Enabled = free && (actions & EnabledActions4CashDeskWindowEnum.ProductOperationValidation) != 0;
            // Edit is governed by the same delete flag as Delete.
            _edit.Enabled = free && selected && (actions & EnabledActions4CashDeskWindowEnum.ProductOperationDelete) != 0;
            _delete.Enabled = _edit.Enabled;
            _details.Enabled = free && selected && (actions & EnabledActions4CashDeskWindowEnum.ProductOperationDetails) != 0;
            // The receipt button needs only an unlocked window and at least one listed line.
            _transactionDetails.Enabled = free && _shownOperations != null && _shownOperations.Count > 0;
            _search.Enabled = free;
            // The checkbox is set while _fillingList is true, so its CheckedChanged does not write
            // the value back to the manager.
            _fillingList = true;
            _sale.Checked = _manager.CurrentOperationTypeIsSale;
            _fillingList = false;
            _sale.Enabled = free && (actions & EnabledActions4CashDeskWindowEnum.CaptureProductOperation) != 0;
            if (_manager.CashDeskPad != null)
            {
                _manager.CashDeskPad.Visible = free;
            }
        }

        private void RefreshServers(List<Information> serversStatus)
        {
            // A null list keeps the previous one.
            if (serversStatus != null)
            {
                _serversStatus = serversStatus;
            }
            for (int i = 0; i < _statusImages.Length; i++)
            {
                // Example: a list of two entries shows labels 0 and 1 and hides labels 2 and 3.
                Information information = (_serversStatus != null && i < _serversStatus.Count) ? _serversStatus[i] : null;
                _statusImages[i].Visible = information != null;
                if (information != null)
                {
                    _statusImages[i].Image = information.Image;
                    _statusImages[i].Text = information.Value;
                }
            }
            List<Information> additional = _manager.GetAdditionalInformations();
            // Additional informations are joined with three spaces; a null list empties the label.
            _additionalInformations.Text = additional == null ? string.Empty : string.Join("   ", additional.ConvertAll(x => x.ToString()).ToArray());
        }

        private DateTime NextDayChange(DateTime from)
        {
            // Example: with a DayChangeTimeSpan of 4 hours, at 02:00 the next change is 04:00 the
            // same day; at 05:00, or at exactly 04:00, it is 04:00 the next day.
            DateTime next = from.Date + _manager.DayChangeTimeSpan;
            return next > from ? next : next.AddDays(1);
        }

        private void DayChangeTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            if (now >= _nextDayChange)
            {
                // The next moment is set before DoDayChange is called, so each boundary triggers
                // one call, within 30 seconds of it.
                _nextDayChange = NextDayChange(now);
                _manager.DoDayChange();
            }
        }
    }
}
