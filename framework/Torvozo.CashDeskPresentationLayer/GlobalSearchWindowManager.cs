using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer.Resources;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the global search: a filter list and a result table. The search keeps the rows that
    /// contain the searched text, in the column the chosen filter names or else in any column.
    /// The main window opens the manager that <see cref="Factory"/> creates.
    /// </summary>
    public class GlobalSearchWindowManager : WindowManager
    {
        private OneToOneRelationStruct[] _filterList;
        private DataTable _searchResultDataTable;
        private OneToOneRelationStruct _selectedFilter;
        private string _searchText = string.Empty;
        private DataView _results;

        public GlobalSearchWindowManager()
        {
            TitleText = "Search";
            TitleIcon = ResourceAccessorNew.MyInstance.GetIcon(ResourceNames.Search);
            Size = new System.Drawing.Size(640, 480);
        }

        /// <summary>
        /// Creates the global search the main window opens (the application sets it to its own
        /// manager); null opens this base with an empty table.
        /// </summary>
        public static Func<GlobalSearchWindowManager> Factory { get; set; }

        public static GlobalSearchWindowManager Create()
        {
            GlobalSearchWindowManager manager = Factory != null ? Factory() : null;
            return manager ?? new GlobalSearchWindowManager();
        }

        public OneToOneRelationStruct[] FilterList
        {
            get { return _filterList; }
            set { _filterList = value; OnPropertyChanged(new PropertyChangedEventArgs("FilterList")); }
        }

        public DataTable SearchResultDataTable
        {
            get
            {
                return _searchResultDataTable;
            }
            set
            {
                _searchResultDataTable = value;
                _results = null;
                OnPropertyChanged(new PropertyChangedEventArgs("SearchResultDataTable"));
            }
        }

        public OneToOneRelationStruct SelectedFilter
        {
            get { return _selectedFilter; }
            set { _selectedFilter = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedFilter")); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set { _searchText = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("SearchText")); }
        }

        /// <summary>
        /// The rows of the result table that match the last search.
        /// </summary>
        public DataView Results
        {
            get
            {
                if (_results == null && _searchResultDataTable != null)
                {
                    _results = new DataView(_searchResultDataTable);
                }
                return _results;
            }
        }

        public void Search()
        {
            DataView results = Results;
            if (results == null)
            {
                return;
            }
            string text = SearchText.Trim().Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
            StringBuilder filter = new StringBuilder();
            if (text.Length > 0)
            {
                string column = _selectedFilter.RelatedObject != null ? _selectedFilter.RelatedObject.ToString() : null;
                foreach (DataColumn dataColumn in _searchResultDataTable.Columns)
                {
                    if (column != null && _searchResultDataTable.Columns.Contains(column) && dataColumn.ColumnName != column)
                    {
                        continue;
                    }
                    if (filter.Length > 0)
                    {
                        filter.Append(" OR ");
                    }
                    filter.Append("CONVERT([" + dataColumn.ColumnName.Replace("]", "\\]") + "], 'System.String') LIKE '%" + text + "%'");
                }
            }
            results.RowFilter = filter.ToString();
            OnPropertyChanged(new PropertyChangedEventArgs("Results"));
        }

        public override Control CreateView()
        {
            return new GlobalSearchView(this);
        }
    }
}
