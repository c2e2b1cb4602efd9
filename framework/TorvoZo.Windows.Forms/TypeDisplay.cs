using System;
using System.Drawing;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// How a type of object is shown to the user: its texts (one, several, glossary), icon and image.
    /// Written with the presentation layer; the callers name it in this namespace.
    /// </summary>
    public class TypeDisplay
    {
        private readonly Type _type;
        private readonly string _singularText;
        private readonly string _pluralText;
        private readonly Icon _icon;
        private readonly Image _image;
        private readonly string _glossaryDefinition;

        public TypeDisplay(Type type, string singularText, string pluralText, Icon icon, Image image, string glossaryDefinition)
        {
            _type = type;
            _singularText = singularText;
            _pluralText = pluralText;
            _icon = icon;
            _image = image;
            _glossaryDefinition = glossaryDefinition;
        }

        public Type Type
        {
            get { return _type; }
        }

        public string SingularText
        {
            get { return _singularText; }
        }

        public string PluralText
        {
            get { return _pluralText; }
        }

        public Icon Icon
        {
            get { return _icon; }
        }

        public Image Image
        {
            get { return _image; }
        }

        public string GlossaryDefinition
        {
            get { return _glossaryDefinition; }
        }

        public override string ToString()
        {
            return _pluralText ?? _singularText ?? (_type != null ? _type.Name : string.Empty);
        }
    }
}
