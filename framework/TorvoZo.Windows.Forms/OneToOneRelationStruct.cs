/*
 * Pairs an object with its display text, so a list control shows the text through ToString while
 * the object stays attached. Two values are equal when their objects are equal by object.Equals
 * and their texts match, with a null text counting as empty; the hash combines the same two parts.
 */
namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// An object with the text that shows it (an entry of a choice list).
    /// </summary>
    public struct OneToOneRelationStruct
    {
        private readonly object _relatedObject;
        private readonly string _text;

        public OneToOneRelationStruct(object relatedObject, string text)
        {
            _relatedObject = relatedObject;
            _text = text;
        }

        public object RelatedObject
        {
            get { return _relatedObject; }
        }

        public string Text
        {
            get { return _text ?? string.Empty; }
        }

        public override string ToString()
        {
            return Text;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is OneToOneRelationStruct))
            {
                return false;
            }
            OneToOneRelationStruct other = (OneToOneRelationStruct)obj;
            return object.Equals(_relatedObject, other._relatedObject) && Text == other.Text;
        }

        public override int GetHashCode()
        {
            // A null object adds 0, so the default value hashes the same as the empty text.
            return (_relatedObject != null ? _relatedObject.GetHashCode() : 0) ^ Text.GetHashCode();
        }
    }
}
