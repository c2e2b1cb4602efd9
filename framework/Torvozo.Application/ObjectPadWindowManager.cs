using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Resources = Torvozo.Application.Properties.Resources;

namespace Torvozo.Application
{
    /// <summary>
    /// What the cash desk reads from any object pad once it is closed.
    /// </summary>
    public interface IObjectPadWindowManager : IWindowManager
    {
        object[] SelectedIds { get; }
    }

    /// <summary>
    /// Base of an object pad: the list of objects of a service, filtered by column filters, one
    /// or several chosen (SelectedIds), each shown in a property sheet on demand. OK needs a
    /// selection.
    /// </summary>
    public class ObjectPadWindowManager : SecondaryWindowManager, IObjectPadWindowManager
    {
        /// <summary>The column names the base list and filters know.</summary>
        public const string cIdColumn = "Id";
        public const string cShortNameColumn = "ShortName";
        public const string cStringRepresentationColumn = "StringRepresentation";

        private readonly Torvozo.Services.LoginView _login;
        private readonly ObjectPadServiceManager _service;
        private readonly TransactionLimitationView _limitation;
        private ShortView[] _allObjects;
        private ShortView[] _objects = new ShortView[0];
        private object[] _selectedIds;
        private string _waitingMessage = string.Empty;
        private string _lastUpdatedObjectId;

        public ObjectPadWindowManager(Torvozo.Services.LoginView login, ObjectPadServiceManager service, TransactionLimitationView limitation)
        {
            _login = login;
            _service = service;
            _limitation = limitation;
            Size = PresentationLayerHelper.cStandardWindowSize;
            DialogResult = DialogResult.None;
        }

        protected ObjectPadWindowManager(Torvozo.Services.LoginView login)
            : this(login, null, null)
        {
        }

        #region Data

        protected Torvozo.Services.LoginView Login
        {
            get { return _login; }
        }

        protected ObjectPadServiceManager Service
        {
            get { return _service; }
        }

        protected TransactionLimitationView Limitation
        {
            get { return _limitation; }
        }

        /// <summary>
        /// The text shown while the objects are loaded.
        /// </summary>
        public string WaitingMessage
        {
            get { return _waitingMessage; }
            set { _waitingMessage = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("WaitingMessage")); }
        }

        /// <summary>
        /// The objects that pass the current filters.
        /// </summary>
        public ShortView[] Objects
        {
            get
            {
                if (_allObjects == null)
                {
                    bool cancelledByUser;
                    ApplyFilter(new ColumnFilter[0], null, out cancelledByUser);
                }
                return _objects;
            }
        }

        public int FilteredObjectsNumber
        {
            get { return Objects.Length; }
        }

        /// <summary>
        /// The ids of the chosen objects (null: none).
        /// </summary>
        public object[] SelectedIds
        {
            get { return _selectedIds; }
            set { _selectedIds = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedIds")); }
        }

        /// <summary>
        /// The id of the object saved last, which the list selects when it is shown again.
        /// </summary>
        public virtual string LastUpdatedObjectId
        {
            get { return _lastUpdatedObjectId; }
            set { _lastUpdatedObjectId = value; }
        }

        public virtual TypeDisplay[] HandledTypes
        {
            get { return MyTypeDisplay != null ? new TypeDisplay[] { MyTypeDisplay } : new TypeDisplay[0]; }
        }

        public virtual TypeDisplay MyTypeDisplay
        {
            get { return null; }
        }

        /// <summary>
        /// Whether the filter result may be edited all at once; the base pad only shows it.
        /// </summary>
        public virtual bool AllowMassiveEdition
        {
            get { return false; }
        }

        /// <summary>
        /// Whether several objects may be chosen at once.
        /// </summary>
        public virtual bool AllowMultipleSelection
        {
            get { return false; }
        }

        #endregion

        #region Objects

        /// <summary>
        /// All objects of the pad, before filtering: the service's objects by default.
        /// </summary>
        protected virtual ShortView[] LoadObjects()
        {
            return _service != null ? _service.GetShortViews(_login) : new ShortView[0];
        }

        /// <summary>
        /// The short views of the given ids, looked up with getShortView (ids it does not know are
        /// left out); for pads limited to a list of ids.
        /// </summary>
        protected static ShortView[] ShortViewsOf(string[] ids, Converter<string, BaseView> getView)
        {
            List<ShortView> views = new List<ShortView>();
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    BaseView view = getView(id);
                    if (view != null)
                    {
                        views.Add(ToShortView(view));
                    }
                }
            }
            return views.ToArray();
        }

        protected static ShortView ToShortView(BaseView view)
        {
            if (view == null)
            {
                return null;
            }
            ShortView shortView = view as ShortView;
            if (shortView != null)
            {
                return shortView;
            }
            return new ShortView(view.Id, view.StringRepresentation, view.StringRepresentation);
        }

        /// <summary>
        /// The cash desk's login of the services' login (the cash-desk services take that one).
        /// </summary>
        protected static Torvozo.CashDeskServices.LoginView ToCashDeskLogin(Torvozo.Services.LoginView login)
        {
            return HelperClass.ToCashDeskLogin(login);
        }

        /// <summary>
        /// The text of an object in a column of the list.
        /// </summary>
        public virtual string GetColumnText(ShortView shortView, string columnName)
        {
            switch (columnName)
            {
                case cIdColumn:
                    return shortView.Id;
                case cShortNameColumn:
                    return shortView.ShortName;
                default:
                    return shortView.StringRepresentation;
            }
        }

        /// <summary>
        /// Loads the objects (again) and keeps those that pass every column filter. The additional
        /// filters are for subclasses that know them.
        /// </summary>
        public virtual void ApplyFilter(ColumnFilter[] columnFilters, AdditionalFilter[] additionalFilters, out bool cancelledByUser)
        {
            cancelledByUser = false;
            Cursor previous = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                _allObjects = LoadObjects() ?? new ShortView[0];
                List<ShortView> filtered = new List<ShortView>();
                foreach (ShortView shortView in _allObjects)
                {
                    if (shortView == null)
                    {
                        continue;
                    }
                    bool passes = true;
                    if (columnFilters != null)
                    {
                        foreach (ColumnFilter columnFilter in columnFilters)
                        {
                            if (columnFilter != null && !columnFilter.Matches(GetColumnText(shortView, columnFilter.ColumnName)))
                            {
                                passes = false;
                                break;
                            }
                        }
                    }
                    if (passes)
                    {
                        filtered.Add(shortView);
                    }
                }
                _objects = filtered.ToArray();
            }
            finally
            {
                Cursor = previous;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Objects"));
        }

        /// <summary>
        /// The object of an id, to bind to its property sheet (null: the pad has none).
        /// </summary>
        public virtual IStorableObject GetObject(object id)
        {
            return null;
        }

        /// <summary>
        /// The property sheet that shows the object of an id, and the size of its window.
        /// </summary>
        public virtual PropertySheetControl GetPropertySheetControl(object id, out Size propertySheetSize)
        {
            propertySheetSize = PresentationLayerHelper.cStandardWindowSize;
            return null;
        }

        /// <summary>
        /// The pad that lists the objects an object-pad attribute refers to (null: none).
        /// </summary>
        public virtual ObjectPadWindowManager GetObjectPadWindowManagerFromAttribute(ObjectPadAttributeTypeView objectPadAttribute)
        {
            return null;
        }

        /// <summary>
        /// Shows the property sheet of an object in a secondary window; previous / next of the
        /// sheet move to the neighbours in the filtered list.
        /// </summary>
        public void ShowDetails(object id)
        {
            while (id != null)
            {
                id = ShowDetailsOnce(id);
            }
        }

        private object ShowDetailsOnce(object id)
        {
            Size size;
            PropertySheetControl sheet = GetPropertySheetControl(id, out size);
            if (sheet == null)
            {
                return null;
            }
            ShortView[] objects = Objects;
            int index = Array.FindIndex(objects, delegate(ShortView view) { return Equals(view.Id, id); });
            sheet.PreviousEnabled = index > 0;
            sheet.NextEnabled = index >= 0 && index < objects.Length - 1;
            IStorableObject storableObject = GetObject(id);
            if (storableObject != null)
            {
                sheet.Bind(storableObject);
            }
            object neighbourId = null;
            using (SecondaryWindowManager sheetWindow = new SecondaryWindowManager())
            {
                EventHandler<NavigationEventArgs> navigate = delegate(object sender, NavigationEventArgs e)
                {
                    int neighbour = index + (e.Next ? 1 : -1);
                    if (index >= 0 && neighbour >= 0 && neighbour < objects.Length)
                    {
                        neighbourId = objects[neighbour].Id;
                        sheetWindow.DialogResult = DialogResult.OK;
                    }
                };
                sheet.NavigationRequested += navigate;
                TypeDisplay typeDisplay = sheet.TypeDisplay ?? MyTypeDisplay;
                sheetWindow.TitleText = typeDisplay != null ? typeDisplay.SingularText : TitleText;
                sheetWindow.TitleIcon = typeDisplay != null ? typeDisplay.Icon : TitleIcon;
                sheetWindow.DefinitionText = typeDisplay != null ? typeDisplay.GlossaryDefinition : DefinitionText;
                sheetWindow.DefinitionImage = typeDisplay != null ? typeDisplay.Image : DefinitionImage;
                sheetWindow.Size = size;
                sheetWindow.UseTouchScreenExtension = UseTouchScreenExtension;
                sheetWindow.ValidationLayout = sheet.IsReadOnly ? SecondaryWindowForm.ValidationLayoutEnum.Minimal : SecondaryWindowForm.ValidationLayoutEnum.Bottom;
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(sheetWindow, sheet));
                sheet.NavigationRequested -= navigate;
                if (sheetWindow.DialogResult == DialogResult.OK && storableObject != null && storableObject.IsSaveRequired)
                {
                    SaveObject(id, storableObject);
                }
            }
            return neighbourId;
        }

        /// <summary>
        /// Called when a changed object's sheet was closed with OK: the base remembers it as the
        /// object updated last; pads that store their objects save it first.
        /// </summary>
        protected virtual void SaveObject(object id, IStorableObject storableObject)
        {
            LastUpdatedObjectId = id.ToString();
        }

        #endregion

        /// <summary>
        /// OK closes only with a selection.
        /// </summary>
        public override bool FinishProcess()
        {
            if (DialogResult != DialogResult.OK)
            {
                return true;
            }
            if (_selectedIds == null || _selectedIds.Length == 0)
            {
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(Resources.NothingSelected, TitleText, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Warning));
                DialogResult = DialogResult.None;
                return false;
            }
            return true;
        }

        public override Control CreateView()
        {
            return new ObjectPadView(this);
        }

        /// <summary>
        /// Filter box, the list of objects (id, short name, text), and details.
        /// </summary>
        private class ObjectPadView : UserControl
        {
            private readonly ObjectPadWindowManager _manager;
            private readonly TextBox _filter = new TextBox();
            private readonly Label _count = new Label();
            private readonly ListView _list = new ListView();
            private readonly Button _details = new Button();
            private bool _refreshing;

            public ObjectPadView(ObjectPadWindowManager manager)
            {
                _manager = manager;
                FlowLayoutPanel top = new FlowLayoutPanel();
                top.Dock = DockStyle.Top;
                top.Height = 32;
                Label filterLabel = new Label();
                filterLabel.Text = PresentationLayer.Properties.Resources.Filter;
                filterLabel.AutoSize = true;
                filterLabel.Padding = new Padding(0, 6, 0, 0);
                _filter.Width = 240;
                _count.AutoSize = true;
                _count.Padding = new Padding(0, 6, 0, 0);
                _details.Text = PresentationLayer.Properties.Resources.Details;
                _details.AutoSize = true;
                top.Controls.Add(filterLabel);
                top.Controls.Add(_filter);
                top.Controls.Add(_details);
                top.Controls.Add(_count);

                _list.Dock = DockStyle.Fill;
                _list.View = View.Details;
                _list.FullRowSelect = true;
                _list.HideSelection = false;
                _list.MultiSelect = manager.AllowMultipleSelection;
                _list.Columns.Add(cShortNameColumn, 160);
                _list.Columns.Add(cStringRepresentationColumn, 360);
                TypeDisplay typeDisplay = manager.MyTypeDisplay;
                if (typeDisplay != null)
                {
                    _list.Columns[1].Text = typeDisplay.PluralText;
                }

                Controls.Add(_list);
                Controls.Add(top);

                _filter.TextChanged += delegate { ApplyFilter(); };
                _list.SelectedIndexChanged += delegate { if (!_refreshing) TakeSelection(); };
                _list.DoubleClick += delegate
                {
                    TakeSelection();
                    if (_manager.SelectedIds != null && _manager.SelectedIds.Length > 0)
                    {
                        _manager.DialogResult = DialogResult.OK;
                    }
                };
                _details.Click += delegate
                {
                    if (_list.SelectedItems.Count > 0)
                    {
                        _manager.ShowDetails(((ShortView)_list.SelectedItems[0].Tag).Id);
                    }
                };
                _manager.PropertyChanged += ManagerPropertyChanged;
                ShowObjects();
            }

            private void ApplyFilter()
            {
                _count.Text = _manager.WaitingMessage;
                _count.Refresh();
                bool cancelledByUser;
                string text = _filter.Text.Trim();
                ColumnFilter[] filters = text.Length == 0 ? new ColumnFilter[0] : new ColumnFilter[] { new ColumnFilter(cStringRepresentationColumn, text) };
                _manager.ApplyFilter(filters, null, out cancelledByUser);
            }

            private void TakeSelection()
            {
                List<object> ids = new List<object>();
                foreach (ListViewItem item in _list.SelectedItems)
                {
                    ids.Add(((ShortView)item.Tag).Id);
                }
                _manager.SelectedIds = ids.Count > 0 ? ids.ToArray() : null;
            }

            private void ManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!IsDisposed && e.PropertyName == "Objects")
                {
                    ShowObjects();
                }
            }

            private void ShowObjects()
            {
                _refreshing = true;
                try
                {
                    // Read first: loading the objects shows them once already.
                    ShortView[] objects = _manager.Objects;
                    _list.BeginUpdate();
                    _list.Items.Clear();
                    object[] selectedIds = _manager.SelectedIds;
                    foreach (ShortView shortView in objects)
                    {
                        ListViewItem item = new ListViewItem(new string[] { _manager.GetColumnText(shortView, cShortNameColumn) ?? string.Empty, _manager.GetColumnText(shortView, cStringRepresentationColumn) ?? string.Empty });
                        item.Tag = shortView;
                        bool selected = selectedIds != null ? Array.IndexOf(selectedIds, shortView.Id) >= 0 : shortView.Id != null && shortView.Id == _manager.LastUpdatedObjectId;
                        _list.Items.Add(item);
                        item.Selected = selected;
                    }
                    _list.EndUpdate();
                    _count.Text = string.Format(Resources.ObjectsFound, objects.Length, _manager._allObjects != null ? _manager._allObjects.Length : objects.Length);
                }
                finally
                {
                    _refreshing = false;
                }
                TakeSelection();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _manager.PropertyChanged -= ManagerPropertyChanged;
                }
                base.Dispose(disposing);
            }
        }
    }
}
