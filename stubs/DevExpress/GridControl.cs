// Stand-in for the DevExpress grid (DevExpress.XtraGrid, .Columns, .Views.Base, .Views.Grid): a GridControl
// shows the rows of its data source in a WinForms DataGridView; its GridView keeps the columns, grouping,
// sorting, focused and selected rows, and raises FocusedRowChanged, CustomColumnDisplayText and CustomDrawCell
// for real. Row handles: data rows use their index in the data source list, group rows -1, -2, ...
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public class ViewRepositoryCollection : Collection<BaseView>
    {
        public void AddRange(BaseView[] views)
        {
            foreach (BaseView view in views)
            {
                Add(view);
            }
        }
    }

    public class GridControl : UserControl, ISupportInitialize
    {
        private readonly DataGridView _table = new DataGridView();
        private readonly ControlNavigator _embeddedNavigator = new ControlNavigator();
        private readonly ViewRepositoryCollection _viewCollection = new ViewRepositoryCollection();
        private BaseView _mainView;
        private object _dataSource;

        public GridControl()
        {
            _table.Dock = DockStyle.Fill;
            _table.VirtualMode = true;
            _table.ReadOnly = true;
            _table.AllowUserToAddRows = false;
            _table.AllowUserToDeleteRows = false;
            _table.AllowUserToResizeRows = false;
            _table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _table.MultiSelect = false;
            _table.RowHeadersVisible = false;
            _table.BorderStyle = BorderStyle.None;
            Controls.Add(_table);
        }

        internal DataGridView Table
        {
            get { return _table; }
        }

        public ControlNavigator EmbeddedNavigator
        {
            get { return _embeddedNavigator; }
        }

        public ViewRepositoryCollection ViewCollection
        {
            get { return _viewCollection; }
        }

        public BaseView MainView
        {
            get { return _mainView; }
            set
            {
                if (_mainView == value)
                {
                    return;
                }
                _mainView = value;
                if (value != null)
                {
                    value.GridControl = this;
                    value.SetDataSource(_dataSource, true);
                }
            }
        }

        /// <summary>
        /// A DataTable, DataView, IListSource or IList. A new source gives the view new columns.
        /// </summary>
        public object DataSource
        {
            get { return _dataSource; }
            set
            {
                bool replaced = !ReferenceEquals(_dataSource, value);
                _dataSource = value;
                if (_mainView != null)
                {
                    _mainView.SetDataSource(value, replaced);
                }
            }
        }

        public void RefreshDataSource()
        {
            if (_mainView != null)
            {
                _mainView.SetDataSource(_dataSource, false);
            }
        }

        /// <summary>
        /// Empty in this stub, as is EndInit, so nothing is held back between the two calls,
        /// whereas DevExpress defers its updates until EndInit.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            _table.Focus();
        }
    }

    public class GridSummaryItem
    {
        public string FieldName { get; set; }
        public string DisplayFormat { get; set; }
        public SummaryItemType SummaryType { get; set; }

        /// <summary>
        /// Only Count and Max are computed in this stub; any other SummaryItemType, such as Sum,
        /// Min or Average, gives an empty string, whereas DevExpress computes each of them.
        /// </summary>
        internal string GetText(IEnumerable<object> values)
        {
            object result = null;
            switch (SummaryType)
            {
                case SummaryItemType.Count:
                    result = values.Count();
                    break;
                case SummaryItemType.Max:
                    foreach (object value in values)
                    {
                        if (!(value is DBNull) && value != null && (result == null || Comparer.Default.Compare(value, result) > 0))
                        {
                            result = value;
                        }
                    }
                    break;
            }
            if (result == null)
            {
                return string.Empty;
            }
            return string.IsNullOrEmpty(DisplayFormat) ? Convert.ToString(result, CultureInfo.CurrentCulture) : string.Format(DisplayFormat, result);
        }
    }

    public class GridGroupSummaryItem : GridSummaryItem
    {
        /// <summary>
        /// The showInGroupColumnFooter column is ignored in this stub. Summaries go only into the
        /// group row caption through GroupFormat, and no group footer is drawn whatever
        /// GroupFooterShowMode says, whereas DevExpress shows such a summary in the group footer
        /// under that column.
        /// </summary>
        public GridGroupSummaryItem(SummaryItemType summaryType, string fieldName, GridColumn showInGroupColumnFooter, string displayFormat)
        {
            SummaryType = summaryType;
            FieldName = fieldName;
            DisplayFormat = displayFormat;
        }
    }

    public class GridGroupSummaryItemCollection : Collection<GridSummaryItem>
    {
        public void AddRange(GridSummaryItem[] items)
        {
            foreach (GridSummaryItem item in items)
            {
                Add(item);
            }
        }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public class OptionsColumn
    {
        public bool FixedWidth { get; set; }
    }

    public class GridColumn
    {
        private readonly OptionsColumn _optionsColumn = new OptionsColumn();
        private readonly AppearanceObject _appearanceCell = new AppearanceObject();
        private int _groupIndex = -1;
        private ColumnSortOrder _sortOrder;
        private int _width = 75;

        public string FieldName { get; set; }
        public string Caption { get; set; }

        internal GridView View { get; set; }

        public int GroupIndex
        {
            get { return _groupIndex; }
            set
            {
                _groupIndex = value;
                if (View != null)
                {
                    View.SortChanged(this);
                }
            }
        }

        public ColumnSortOrder SortOrder
        {
            get { return _sortOrder; }
            set
            {
                _sortOrder = value;
                if (View != null)
                {
                    View.SortChanged(this);
                }
            }
        }

        public int Width
        {
            get { return _width; }
            set
            {
                _width = value;
                if (View != null)
                {
                    View.ColumnsChanged();
                }
            }
        }

        public OptionsColumn OptionsColumn
        {
            get { return _optionsColumn; }
        }

        public AppearanceObject AppearanceCell
        {
            get { return _appearanceCell; }
        }
    }

    /// <summary>
    /// The columns a view shows. Removing a column hides it only; its field stays readable in the data source.
    /// </summary>
    public class GridColumnCollection : Collection<GridColumn>
    {
        private readonly GridView _view;

        internal GridColumnCollection(GridView view)
        {
            _view = view;
        }

        /// <summary>
        /// The column bound to that field, or null.
        /// </summary>
        public GridColumn this[string fieldName]
        {
            get { return this.FirstOrDefault(c => c.FieldName == fieldName); }
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            item.View = _view;
            base.InsertItem(index, item);
            _view.ColumnsChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _view.ColumnsChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _view.ColumnsChanged();
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowFilterPanelMode
    {
        Default,
        Never
    }

    public delegate void RowCellCustomDrawEventHandler(object sender, RowCellCustomDrawEventArgs e);

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);

    public class RowCellCustomDrawEventArgs : EventArgs
    {
        public RowCellCustomDrawEventArgs(int rowHandle, GridColumn column, object cellValue, string displayText, AppearanceObject appearance, Graphics graphics, Rectangle bounds)
        {
            RowHandle = rowHandle;
            Column = column;
            CellValue = cellValue;
            DisplayText = displayText;
            Appearance = appearance;
            Graphics = graphics;
            Bounds = bounds;
        }

        public int RowHandle { get; private set; }
        public GridColumn Column { get; private set; }
        /// <summary>An Image set here is drawn instead of the text.</summary>
        public object CellValue { get; set; }
        public string DisplayText { get; set; }
        public AppearanceObject Appearance { get; private set; }
        public Graphics Graphics { get; private set; }
        public Rectangle Bounds { get; private set; }
        /// <summary>True when the handler drew the cell itself.</summary>
        public bool Handled { get; set; }
    }

    public class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle)
        {
            PrevFocusedRowHandle = prevFocusedRowHandle;
            FocusedRowHandle = focusedRowHandle;
        }

        public int PrevFocusedRowHandle { get; private set; }
        public int FocusedRowHandle { get; private set; }
    }

    public class CustomColumnDisplayTextEventArgs : EventArgs
    {
        public CustomColumnDisplayTextEventArgs(GridColumn column, object value, string displayText)
        {
            Column = column;
            Value = value;
            DisplayText = displayText;
        }

        public GridColumn Column { get; private set; }
        public object Value { get; private set; }
        public string DisplayText { get; set; }
    }

    public abstract class BaseView : Component, ISupportInitialize
    {
        private GridControl _gridControl;

        public string Name { get; set; }

        public GridControl GridControl
        {
            get { return _gridControl; }
            set
            {
                if (_gridControl == value)
                {
                    return;
                }
                _gridControl = value;
                if (value != null)
                {
                    Attach(value.Table);
                    value.MainView = this;
                }
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        internal abstract void Attach(DataGridView table);

        internal abstract void SetDataSource(object dataSource, bool replaced);
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum DrawFocusRectStyle
    {
        None,
        RowFocus
    }

    public enum GroupFooterShowMode
    {
        Hidden,
        VisibleIfExpanded
    }

    [Flags]
    public enum ScrollStyleFlags
    {
        None = 0,
        LiveHorzScroll = 1
    }

    /// <summary>
    /// Only Empty's back colour and Row are used in this stub; HorzLine, VertLine and RowSeparator
    /// change nothing, whereas DevExpress paints grid lines and row separators with them.
    /// </summary>
    public class GridViewAppearances
    {
        private readonly AppearanceObject _empty = new AppearanceObject();
        private readonly AppearanceObject _horzLine = new AppearanceObject();
        private readonly AppearanceObject _row = new AppearanceObject();
        private readonly AppearanceObject _rowSeparator = new AppearanceObject();
        private readonly AppearanceObject _vertLine = new AppearanceObject();

        public AppearanceObject Empty { get { return _empty; } }
        public AppearanceObject HorzLine { get { return _horzLine; } }
        public AppearanceObject Row { get { return _row; } }
        public AppearanceObject RowSeparator { get { return _rowSeparator; } }
        public AppearanceObject VertLine { get { return _vertLine; } }
    }

    /// <summary>
    /// Editable is stored but never read, and the table is always read-only in this stub, whereas
    /// DevExpress lets cells be edited when it is true.
    /// </summary>
    public class GridOptionsBehavior
    {
        public bool Editable { get; set; }
    }

    /// <summary>
    /// Only AllowColumnResizing is read in this stub. Header clicks never sort, and columns cannot
    /// be moved or filtered whatever these flags say, unlike DevExpress.
    /// </summary>
    public class GridOptionsCustomization
    {
        public bool AllowColumnMoving { get; set; }
        public bool AllowColumnResizing { get; set; }
        public bool AllowFilter { get; set; }
        public bool AllowSort { get; set; }
    }

    public class GridOptionsPrint
    {
        public bool UsePrintStyles { get; set; }
    }

    public class GridOptionsSelection
    {
        public bool EnableAppearanceFocusedCell { get; set; }
        public bool EnableAppearanceHideSelection { get; set; }
        public bool UseIndicatorForSelection { get; set; }
    }

    /// <summary>
    /// Only ShowColumnHeaders is read in this stub. RowAutoHeight, ShowIndicator, ShowGroupPanel,
    /// ShowDetailButtons and ShowFilterPanelMode are stored and change nothing, whereas DevExpress
    /// sizes rows and shows or hides the indicator, group panel, detail buttons and filter panel by
    /// them.
    /// </summary>
    public class GridOptionsView
    {
        public GridOptionsView()
        {
            ShowColumnHeaders = true;
            ShowIndicator = true;
        }

        public bool RowAutoHeight { get; set; }
        public bool ShowColumnHeaders { get; set; }
        public bool ShowDetailButtons { get; set; }
        public ShowFilterPanelMode ShowFilterPanelMode { get; set; }
        public bool ShowGroupPanel { get; set; }
        public bool ShowIndicator { get; set; }
    }

    public class GridView : BaseView
    {
        public const int InvalidRowHandle = int.MinValue;

        private readonly GridColumnCollection _columns;
        private readonly List<GridColumn> _sortColumns = new List<GridColumn>();
        private readonly GridGroupSummaryItemCollection _groupSummary = new GridGroupSummaryItemCollection();
        private readonly GridViewAppearances _appearance = new GridViewAppearances();
        private readonly GridOptionsBehavior _optionsBehavior = new GridOptionsBehavior();
        private readonly GridOptionsCustomization _optionsCustomization = new GridOptionsCustomization();
        private readonly GridOptionsPrint _optionsPrint = new GridOptionsPrint();
        private readonly GridOptionsSelection _optionsSelection = new GridOptionsSelection();
        private readonly GridOptionsView _optionsView = new GridOptionsView();
        private readonly List<int> _display = new List<int>();
        private readonly Dictionary<int, object> _groupValues = new Dictionary<int, object>();
        private readonly Dictionary<int, string> _groupCaptions = new Dictionary<int, string>();
        private readonly List<int> _selected = new List<int>();
        private DataGridView _table;
        private IList _list;
        private PropertyDescriptorCollection _properties;
        private GridColumn _groupColumn;
        private int _focusedRowHandle = InvalidRowHandle;
        private bool _syncing;

        public GridView()
        {
            _columns = new GridColumnCollection(this);
            GroupFormat = "{0}: {1} {2}";
        }

        public event RowCellCustomDrawEventHandler CustomDrawCell;
        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;

        public GridColumnCollection Columns { get { return _columns; } }
        public GridGroupSummaryItemCollection GroupSummary { get { return _groupSummary; } }
        public GridViewAppearances Appearance { get { return _appearance; } }
        public GridOptionsBehavior OptionsBehavior { get { return _optionsBehavior; } }
        public GridOptionsCustomization OptionsCustomization { get { return _optionsCustomization; } }
        public GridOptionsPrint OptionsPrint { get { return _optionsPrint; } }
        public GridOptionsSelection OptionsSelection { get { return _optionsSelection; } }
        public GridOptionsView OptionsView { get { return _optionsView; } }
        public bool ActiveFilterEnabled { get; set; }
        public BorderStyles BorderStyle { get; set; }
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        public GroupFooterShowMode GroupFooterShowMode { get; set; }
        /// <summary>Group row caption: {0} column caption, {1} group value, {2} group summaries.</summary>
        public string GroupFormat { get; set; }
        public string PaintStyleName { get; set; }
        public ScrollStyleFlags ScrollStyle { get; set; }

        public int FocusedRowHandle
        {
            get { return _focusedRowHandle; }
            set { SetFocusedRow(value); }
        }

        public bool IsGroupRow(int rowHandle)
        {
            return _groupValues.ContainsKey(rowHandle);
        }

        /// <summary>
        /// The field's value in a data row (DBNull where the source has none); in a group row the group value for
        /// the grouped field, else null.
        /// </summary>
        public object GetRowCellValue(int rowHandle, string fieldName)
        {
            if (IsGroupRow(rowHandle))
            {
                return (_groupColumn != null && _groupColumn.FieldName == fieldName) ? _groupValues[rowHandle] : null;
            }
            if (_list == null || _properties == null || rowHandle < 0 || rowHandle >= _list.Count)
            {
                return null;
            }
            PropertyDescriptor property = _properties.Find(fieldName, true);
            return property == null ? null : property.GetValue(_list[rowHandle]);
        }

        public object GetFocusedRowCellValue(string fieldName)
        {
            return GetRowCellValue(_focusedRowHandle, fieldName);
        }

        public void SelectRow(int rowHandle)
        {
            if (_display.Contains(rowHandle) && !_selected.Contains(rowHandle))
            {
                _selected.Add(rowHandle);
                SyncTable();
            }
        }

        public int[] GetSelectedRows()
        {
            return _display.Where(h => _selected.Contains(h)).ToArray();
        }

        /// <summary>
        /// Groups are always shown expanded here; this redraws them.
        /// </summary>
        public void ExpandAllGroups()
        {
            if (_table != null)
            {
                _table.Invalidate();
            }
        }

        internal override void Attach(DataGridView table)
        {
            _table = table;
            _table.CellValueNeeded += Table_CellValueNeeded;
            _table.CellPainting += Table_CellPainting;
            _table.CurrentCellChanged += Table_CurrentCellChanged;
            Rebuild();
        }

        internal override void SetDataSource(object dataSource, bool replaced)
        {
            _list = dataSource == null ? null : ListBindingHelper.GetList(dataSource) as IList;
            _properties = dataSource == null ? null : ListBindingHelper.GetListItemProperties(dataSource);
            // A new source rebuilds every column here, dropping any set up before. DevExpress
            // creates columns automatically only for a view that has none.
            if (replaced || _columns.Count == 0)
            {
                _sortColumns.Clear();
                _groupColumn = null;
                _syncing = true;
                _columns.Clear();
                if (_properties != null)
                {
                    foreach (PropertyDescriptor property in _properties)
                    {
                        _columns.Add(new GridColumn { FieldName = property.Name, Caption = property.DisplayName });
                    }
                }
                _syncing = false;
            }
            Rebuild();
        }

        internal void SortChanged(GridColumn column)
        {
            _sortColumns.Remove(column);
            if (column.SortOrder != ColumnSortOrder.None)
            {
                _sortColumns.Add(column);
            }
            Rebuild();
        }

        internal void ColumnsChanged()
        {
            if (!_syncing)
            {
                Rebuild();
            }
        }

        private void Rebuild()
        {
            _display.Clear();
            _groupValues.Clear();
            _groupCaptions.Clear();
            // Only the column with the lowest GroupIndex groups the rows in this stub, whereas
            // DevExpress nests a further group level for each further grouped column.
            _groupColumn = _columns.Concat(_sortColumns).Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex).FirstOrDefault();
            IEnumerable<int> rows = Enumerable.Range(0, _list == null ? 0 : _list.Count);
            IOrderedEnumerable<int> sorted = rows.OrderBy(h => 0);
            if (_groupColumn != null)
            {
                sorted = sorted.ThenBy(h => GetRowCellValue(h, _groupColumn.FieldName), NullFirstComparer.Instance);
            }
            foreach (GridColumn column in _sortColumns)
            {
                GridColumn sortColumn = column;
                sorted = sorted.ThenBy(h => GetRowCellValue(h, sortColumn.FieldName), NullFirstComparer.Instance);
            }
            // Data row handles stay data-source indexes after sorting in this stub, whereas
            // DevExpress numbers data rows by their position in the sorted view.
            List<int> dataRows = sorted.ToList();
            for (int i = 0; i < dataRows.Count; i++)
            {
                if (_groupColumn != null)
                {
                    object value = GetRowCellValue(dataRows[i], _groupColumn.FieldName);
                    if (i == 0 || !Equals(value, GetRowCellValue(dataRows[i - 1], _groupColumn.FieldName)))
                    {
                        int groupHandle = -(_groupValues.Count + 1);
                        _groupValues[groupHandle] = value;
                        _groupCaptions[groupHandle] = GetGroupCaption(value, dataRows.Skip(i).TakeWhile(h => Equals(value, GetRowCellValue(h, _groupColumn.FieldName))).ToList());
                        _display.Add(groupHandle);
                    }
                }
                _display.Add(dataRows[i]);
            }
            _selected.RemoveAll(h => !_display.Contains(h));
            if (_table != null)
            {
                _syncing = true;
                _table.Columns.Clear();
                // A grouped column shows in its group rows only.
                foreach (GridColumn column in _columns.Where(c => c != _groupColumn))
                {
                    DataGridViewTextBoxColumn tableColumn = new DataGridViewTextBoxColumn();
                    tableColumn.Name = column.FieldName;
                    tableColumn.HeaderText = column.Caption;
                    tableColumn.Tag = column;
                    tableColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                    tableColumn.AutoSizeMode = column.OptionsColumn.FixedWidth ? DataGridViewAutoSizeColumnMode.None : DataGridViewAutoSizeColumnMode.Fill;
                    tableColumn.MinimumWidth = 2;
                    tableColumn.Width = Math.Max(2, column.Width);
                    // Columns that fill the rest of the grid share it in proportion to their widths.
                    tableColumn.FillWeight = Math.Max(1, column.Width);
                    _table.Columns.Add(tableColumn);
                }
                _table.ColumnHeadersVisible = _optionsView.ShowColumnHeaders;
                _table.AllowUserToResizeColumns = _optionsCustomization.AllowColumnResizing;
                if (_appearance.Empty.Options.UseBackColor)
                {
                    _table.BackgroundColor = _appearance.Empty.BackColor;
                }
                _table.RowCount = _table.Columns.Count > 0 ? _display.Count : 0;
                _syncing = false;
            }
            if (!_display.Contains(_focusedRowHandle))
            {
                SetFocusedRow(_display.Count > 0 ? _display[0] : InvalidRowHandle);
            }
            else
            {
                SyncTable();
            }
        }

        private string GetGroupCaption(object value, List<int> rows)
        {
            List<string> summaries = new List<string>();
            foreach (GridSummaryItem item in _groupSummary)
            {
                string field = string.IsNullOrEmpty(item.FieldName) ? _groupColumn.FieldName : item.FieldName;
                // The summary is shown as its field's display text (the field's column may be hidden: null).
                summaries.Add(GetDisplayText(_columns.FirstOrDefault(c => c.FieldName == field), item.GetText(rows.Select(h => GetRowCellValue(h, field)))));
            }
            return string.Format(GroupFormat ?? string.Empty, _groupColumn.Caption, GetDisplayText(_groupColumn, value), string.Join(" ", summaries.ToArray()));
        }

        private string GetDisplayText(GridColumn column, object value)
        {
            string text = (value == null || value is DBNull) ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
            if (CustomColumnDisplayText != null)
            {
                CustomColumnDisplayTextEventArgs e = new CustomColumnDisplayTextEventArgs(column, value, text);
                CustomColumnDisplayText(this, e);
                text = e.DisplayText;
            }
            return text;
        }

        private void SetFocusedRow(int rowHandle)
        {
            if (rowHandle != InvalidRowHandle && !_display.Contains(rowHandle))
            {
                return;
            }
            int previous = _focusedRowHandle;
            _focusedRowHandle = rowHandle;
            _selected.Clear();
            if (rowHandle != InvalidRowHandle)
            {
                _selected.Add(rowHandle);
            }
            SyncTable();
            if (previous != rowHandle && FocusedRowChanged != null)
            {
                FocusedRowChanged(this, new FocusedRowChangedEventArgs(previous, rowHandle));
            }
        }

        private void SyncTable()
        {
            if (_table == null || _table.RowCount != _display.Count || _table.Columns.Count == 0)
            {
                return;
            }
            _syncing = true;
            int index = _display.IndexOf(_focusedRowHandle);
            if (index >= 0 && (_table.CurrentCell == null || _table.CurrentCell.RowIndex != index))
            {
                _table.CurrentCell = _table.Rows[index].Cells[0];
            }
            for (int i = 0; i < _display.Count; i++)
            {
                _table.Rows[i].Selected = _selected.Contains(_display[i]);
            }
            _syncing = false;
        }

        private void Table_CurrentCellChanged(object sender, EventArgs e)
        {
            if (!_syncing && _table.CurrentCell != null && _table.CurrentCell.RowIndex < _display.Count)
            {
                SetFocusedRow(_display[_table.CurrentCell.RowIndex]);
            }
        }

        private void Table_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _display.Count)
            {
                return;
            }
            int rowHandle = _display[e.RowIndex];
            GridColumn column = (GridColumn)_table.Columns[e.ColumnIndex].Tag;
            if (IsGroupRow(rowHandle))
            {
                e.Value = e.ColumnIndex == 0 ? _groupCaptions[rowHandle] : string.Empty;
            }
            else
            {
                e.Value = GetDisplayText(column, GetRowCellValue(rowHandle, column.FieldName));
            }
        }

        private void Table_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _display.Count)
            {
                return;
            }
            int rowHandle = _display[e.RowIndex];
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            e.PaintBackground(e.ClipBounds, selected);
            e.Handled = true;
            if (selected)
            {
                // Mono's PaintBackground leaves the selection colour out (selected text would be white on white).
                using (SolidBrush brush = new SolidBrush(e.CellStyle.SelectionBackColor))
                {
                    e.Graphics.FillRectangle(brush, e.CellBounds);
                }
            }
            if (IsGroupRow(rowHandle))
            {
                // The caption runs over the whole row; each cell draws its part of it (Mono paints cells after the row).
                e.Graphics.SetClip(e.CellBounds);
                using (Font font = new Font(_appearance.Row.Font, FontStyle.Bold))
                {
                    TextRenderer.DrawText(e.Graphics, _groupCaptions[rowHandle], font, _table.GetRowDisplayRectangle(e.RowIndex, false),
                        selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                }
                e.Graphics.ResetClip();
                return;
            }
            GridColumn column = (GridColumn)_table.Columns[e.ColumnIndex].Tag;
            object value = GetRowCellValue(rowHandle, column.FieldName);
            RowCellCustomDrawEventArgs args = new RowCellCustomDrawEventArgs(rowHandle, column, value, GetDisplayText(column, value),
                _appearance.Row.CopyFor(column.AppearanceCell), e.Graphics, e.CellBounds);
            if (CustomDrawCell != null)
            {
                CustomDrawCell(this, args);
            }
            if (args.Handled)
            {
                return;
            }
            Image image = args.CellValue as Image;
            if (image != null)
            {
                e.Graphics.DrawImage(image, e.CellBounds.X + (e.CellBounds.Width - image.Width) / 2, e.CellBounds.Y + (e.CellBounds.Height - image.Height) / 2, image.Width, image.Height);
                return;
            }
            Color color = selected ? e.CellStyle.SelectionForeColor : (args.Appearance.ForeColor.IsEmpty ? e.CellStyle.ForeColor : args.Appearance.ForeColor);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            flags |= args.Appearance.TextOptions.HAlignment == HorzAlignment.Center ? TextFormatFlags.HorizontalCenter
                : (args.Appearance.TextOptions.HAlignment == HorzAlignment.Far ? TextFormatFlags.Right : TextFormatFlags.Left);
            flags |= args.Appearance.TextOptions.VAlignment == VertAlignment.Top ? TextFormatFlags.Top
                : (args.Appearance.TextOptions.VAlignment == VertAlignment.Bottom ? TextFormatFlags.Bottom : TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, args.DisplayText, args.Appearance.Font, e.CellBounds, color, flags);
        }

        private class NullFirstComparer : IComparer<object>
        {
            public static readonly NullFirstComparer Instance = new NullFirstComparer();

            public int Compare(object x, object y)
            {
                bool xNull = x == null || x is DBNull;
                bool yNull = y == null || y is DBNull;
                if (xNull || yNull)
                {
                    return xNull == yNull ? 0 : (xNull ? -1 : 1);
                }
                return Comparer.Default.Compare(x, y);
            }
        }
    }
}
