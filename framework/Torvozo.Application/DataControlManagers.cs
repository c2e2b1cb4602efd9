/*
 * Two data-control managers turn an attribute type description into the state an edit control
 * binds to. That state is the allowed choices or maximum length, a read-only flag from the type's
 * restriction bits, and a current value seeded from the type's default. Both raise ValueChanged
 * only when the new value differs from the stored one by Equals, and Dispose drops every
 * subscriber. A null type description yields an empty, editable manager with a null value.
 */
using System;
using System.Collections.Generic;
using Torvozo.PresentationLayer;
using Torvozo.Services;

namespace Torvozo.Application
{
    /// <summary>
    /// The choice list of a list attribute type: its items, its default as the first value, and
    /// several choices when the type allows them.
    /// </summary>
    public class ListAttributeTypeViewControlManager : IListDataControlManager
    {
        /// <summary>
        /// Built once in the constructor; null entries of the type's list are skipped.
        /// </summary>
        private readonly ListItem[] _items;
        private readonly bool _multiSelection;
        private readonly bool _readOnly;
        private object _value;

        public event EventHandler ValueChanged;

        public ListAttributeTypeViewControlManager(ListAttributeTypeView listAttributeTypeView)
        {
            List<ListItem> items = new List<ListItem>();
            if (listAttributeTypeView != null)
            {
                if (listAttributeTypeView.List != null)
                {
                    foreach (ListItemView itemView in listAttributeTypeView.List)
                    {
                        if (itemView != null)
                        {
                            items.Add(new ListItem(itemView.Id, itemView.StringRepresentation));
                        }
                    }
                }
                _multiSelection = listAttributeTypeView.MultiSelectionAuthorized;
                // True only when the ReadOnly bit is set, whatever other restriction bits come
                // with it.
                _readOnly = (listAttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsEnum.ReadOnly) == AttributeValueRestrictionsEnum.ReadOnly;
            }
            // The items must be in place before the default is resolved, because ValueFromDefault
            // searches _items.
            _items = items.ToArray();
            if (listAttributeTypeView != null)
            {
                _value = ValueFromDefault(listAttributeTypeView.DefaultValue);
            }
        }

        public ListItem[] Items
        {
            get { return _items; }
        }

        public bool MultiSelection
        {
            get { return _multiSelection; }
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                // Equals on arrays compares references, so assigning a new array with the same
                // items still raises ValueChanged.
                if (!Equals(_value, value))
                {
                    _value = value;
                    EventHandler handler = ValueChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        private ListItem FindItem(object key)
        {
            // Accepts a view, a list item or a plain id; any other key gives a null id and matches
            // nothing. When ids repeat, the first item with the id wins.
            string id = key is BaseView ? ((BaseView)key).Id : key is ListItem ? ((ListItem)key).Id : key as string;
            foreach (ListItem item in _items)
            {
                if (id != null && item.Id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Shapes the default to the selection mode: a ListItem[] for multi-selection, a single
        /// ListItem otherwise. For example, with items a and b, the default {"b","x"} gives [b]
        /// with multi-selection and b without; "x" is dropped as unknown.
        /// </summary>
        private object ValueFromDefault(object defaultValue)
        {
            if (defaultValue is Array)
            {
                List<ListItem> chosen = new List<ListItem>();
                foreach (object key in (Array)defaultValue)
                {
                    ListItem item = FindItem(key);
                    if (item != null)
                    {
                        chosen.Add(item);
                    }
                }
                return _multiSelection ? (object)chosen.ToArray() : (chosen.Count > 0 ? chosen[0] : null);
            }
            ListItem single = FindItem(defaultValue);
            if (single == null)
            {
                // An unknown single default gives null in both modes, not an empty array.
                return null;
            }
            return _multiSelection ? (object)new ListItem[] { single } : single;
        }

        public void Dispose()
        {
            // Clears the subscribers only; the items and the value stay readable.
            ValueChanged = null;
        }
    }

    /// <summary>
    /// The text of a multi-line string attribute type, starting from its default.
    /// </summary>
    public class MultilineStringAttributeTypeViewControlManager : IMultilineStringDataControlManager
    {
        private readonly int _maxLength;
        private readonly bool _readOnly;
        private object _value;

        public event EventHandler ValueChanged;

        public MultilineStringAttributeTypeViewControlManager(StringAttributeTypeView stringAttributeTypeView)
        {
            if (stringAttributeTypeView != null)
            {
                _maxLength = stringAttributeTypeView.MaxLength;
                _readOnly = (stringAttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsEnum.ReadOnly) == AttributeValueRestrictionsEnum.ReadOnly;
                // A default that is not a string leaves the value null.
                _value = stringAttributeTypeView.DefaultValue as string;
            }
        }

        /// <summary>
        /// Not enforced by the setter; it is reported for the control to apply. A null type
        /// description gives 0.
        /// </summary>
        public int MaxLength
        {
            get { return _maxLength; }
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                if (!Equals(_value, value))
                {
                    _value = value;
                    EventHandler handler = ValueChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public void Dispose()
        {
            ValueChanged = null;
        }
    }
}
