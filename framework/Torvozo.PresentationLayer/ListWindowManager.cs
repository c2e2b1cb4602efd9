/*
 * Lets the user pick one object from a fixed list and reports the pick back to the window that
 * asked. ListWindowManager holds the objects and the current choice. Its nested view fills a
 * ListBox from the same array and copies each user selection into SelectedObject. On every
 * SelectedObject change notification the view moves the list's highlight to match, and a flag
 * stops these two directions from feeding each other.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// A window that offers a list of objects and returns the one chosen.
    /// </summary>
    public interface IListWindowManager : IWindowManager
    {
        object[] Objects { get; }

        object SelectedObject { get; set; }
    }

    /// <summary>
    /// Base of the list windows: the objects (shown by their text), the chosen one, and OK only
    /// with a choice.
    /// </summary>
    public class ListWindowManager : SecondaryWindowManager, IListWindowManager
    {
        private readonly object[] _objects;
        private object _selectedObject;

        public ListWindowManager(object[] objects)
        {
            // A null array becomes an empty one, so Objects and the view never see null.
            _objects = objects ?? new object[0];
            Size = PresentationLayerHelper.cSecondaryWindowSmallSize;
            // The result starts as Cancel, so closing without an explicit OK counts as no choice.
            DialogResult = DialogResult.Cancel;
        }

        public object[] Objects
        {
            get { return _objects; }
        }

        public object SelectedObject
        {
            get { return _selectedObject; }
            set
            {
                // Only members of the list are kept: an object that Array.IndexOf (by Equals)
                // cannot find there is stored as null. The notification is raised even when
                // nothing changed.
                _selectedObject = value != null && Array.IndexOf(_objects, value) < 0 ? null : value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedObject"));
            }
        }

        public override bool FinishProcess()
        {
            // Holds back only an OK finish without a choice; any other result, such as Cancel, may
            // finish.
            return DialogResult != DialogResult.OK || _selectedObject != null;
        }

        public override Control CreateView()
        {
            return new ListWindowView(this);
        }

        private class ListWindowView : UserControl
        {
            private readonly ListWindowManager _manager;
            private readonly ListBox _listBox = new ListBox();
            /// <summary>
            /// True while ShowSelection sets the index itself, so the SelectedIndexChanged this
            /// raises is not written back to the manager.
            /// </summary>
            private bool _refreshing;

            public ListWindowView(ListWindowManager manager)
            {
                _manager = manager;
                _listBox.Dock = DockStyle.Fill;
                _listBox.IntegralHeight = false;
                _listBox.Items.AddRange(manager.Objects);
                Controls.Add(_listBox);
                ShowSelection();
                _listBox.SelectedIndexChanged += delegate
                {
                    if (!_refreshing)
                    {
                        _manager.SelectedObject = _listBox.SelectedItem;
                    }
                };
                _listBox.DoubleClick += delegate
                {
                    // A double-click that leaves SelectedObject null does not set OK.
                    if (_manager.SelectedObject != null)
                    {
                        _manager.DialogResult = DialogResult.OK;
                    }
                };
                _manager.PropertyChanged += ManagerPropertyChanged;
            }

            private void ManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!IsDisposed && e.PropertyName == "SelectedObject")
                {
                    ShowSelection();
                }
            }

            private void ShowSelection()
            {
                _refreshing = true;
                try
                {
                    // A selection not found in Objects gives index -1, which clears the highlight.
                    _listBox.SelectedIndex = _manager.SelectedObject == null ? -1 : Array.IndexOf(_manager.Objects, _manager.SelectedObject);
                }
                finally
                {
                    _refreshing = false;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Unsubscribing stops the manager from calling into this view after disposal.
                    _manager.PropertyChanged -= ManagerPropertyChanged;
                }
                base.Dispose(disposing);
            }
        }
    }
}
