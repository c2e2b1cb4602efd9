/*
 * Lets the user pick a filter and enter text, runs the manager's search, and shows whatever table
 * the manager holds as results. The view pushes the filter and text into the manager and calls
 * Search. It learns of new results only through the manager's PropertyChanged event, which rebinds
 * the grid.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The plain global search: filter, text, search button and the result grid.
    /// </summary>
    public class GlobalSearchView : UserControl
    {
        private readonly GlobalSearchWindowManager _manager;
        private readonly ComboBox _filter = new ComboBox();
        private readonly TextBox _text = new TextBox();
        private readonly Button _search = new Button();
        private readonly DataGridView _results = new DataGridView();

        public GlobalSearchView(GlobalSearchWindowManager manager)
        {
            _manager = manager;
            Dock = DockStyle.Fill;
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            _filter.DropDownStyle = ComboBoxStyle.DropDownList;
            _filter.Width = 160;
            _text.Width = 260;
            _search.Text = "Search";
            _search.AutoSize = true;
            top.Controls.Add(_filter);
            top.Controls.Add(_text);
            top.Controls.Add(_search);
            _results.Dock = DockStyle.Fill;
            _results.ReadOnly = true;
            _results.AllowUserToAddRows = false;
            _results.AllowUserToDeleteRows = false;
            _results.RowHeadersVisible = false;
            _results.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Controls.Add(_results);
            Controls.Add(top);

            if (_manager.FilterList != null)
            {
                // The leading empty entry lets the user go back to searching with no filter.
                _filter.Items.Add(string.Empty);
                foreach (OneToOneRelationStruct filter in _manager.FilterList)
                {
                    _filter.Items.Add(filter);
                }
            }
            // With no filter list, the combo box stays empty and is hidden.
            _filter.Visible = _filter.Items.Count > 0;
            _filter.SelectedIndexChanged += delegate
            {
                // Picking the empty entry stores a default OneToOneRelationStruct, which means no
                // filter is chosen.
                _manager.SelectedFilter = _filter.SelectedItem is OneToOneRelationStruct ? (OneToOneRelationStruct)_filter.SelectedItem : new OneToOneRelationStruct();
            };
            _search.Click += delegate { RunSearch(); };
            _text.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Enter starts the search and is suppressed, so no KeyPress event follows for
                    // it.
                    e.SuppressKeyPress = true;
                    RunSearch();
                }
            };
            _results.DataSource = _manager.Results;
            _manager.PropertyChanged += Manager_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribed so the manager no longer calls into the disposed view.
                _manager.PropertyChanged -= Manager_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        private void RunSearch()
        {
            // The text is written before Search, so the search always uses what is currently
            // typed.
            _manager.SearchText = _text.Text;
            _manager.Search();
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a new result table rebinds the grid; the IsDisposed check skips events that
            // arrive after the view is gone.
            if (e.PropertyName == "SearchResultDataTable" && !IsDisposed)
            {
                _results.DataSource = _manager.Results;
            }
        }
    }
}
