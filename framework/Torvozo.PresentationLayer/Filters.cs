namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// A filter on one column of an object list: rows whose column text starts with the filter text.
    /// </summary>
    public class ColumnFilter
    {
        private readonly string _columnName;
        private readonly object _filterObject;

        public ColumnFilter(string columnName, object filterObject)
        {
            _columnName = columnName;
            _filterObject = filterObject;
        }

        public string ColumnName
        {
            get { return _columnName; }
        }

        public object FilterObject
        {
            get { return _filterObject; }
        }

        /// <summary>
        /// True when the value passes this filter (case-insensitive prefix or containment).
        /// </summary>
        public bool Matches(object value)
        {
            if (_filterObject == null || _filterObject.ToString().Length == 0)
            {
                return true;
            }
            string text = value == null ? string.Empty : value.ToString();
            return text.IndexOf(_filterObject.ToString(), System.StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// A filter that is not tied to a column, named by its key and carrying a value.
    /// </summary>
    public class AdditionalFilter
    {
        private readonly string _name;
        private readonly object _value;

        public AdditionalFilter(string name, object value)
        {
            _name = name;
            _value = value;
        }

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
        }
    }

    /// <summary>
    /// An object that an object pad loads, shows in a property sheet and saves.
    /// </summary>
    public interface IStorableObject
    {
        object UniqueId { get; }

        bool IsSaveRequired { get; }

        event System.EventHandler SaveRequired;

        void Retrieve();
    }
}
