namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// One entry of a choice list: its identifier and the name shown.
    /// </summary>
    public class ListItem
    {
        private readonly string _id;
        private readonly string _name;

        public ListItem(string id, string name)
        {
            _id = id;
            _name = name;
        }

        public string Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public override string ToString()
        {
            return _name ?? _id ?? string.Empty;
        }
    }
}
