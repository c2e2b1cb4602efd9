/*
 * Holds one line of the additional products control. The constructor stores the identifiers, flags
 * and tag as given, and wraps each displayed string in a CustomText. Every such text starts with
 * the system default font and the control-text colour, so all columns of a new line look alike.
 */
using System.Drawing;
using Torvozo.PresentationLayer;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// One line of the additional products control: quantities, separators, product text, unit price and
    /// amount, each a text with its own font and colour.
    /// </summary>
    public class AdditionalProduct
    {
        /// <summary>
        /// All properties have private setters, so a line's values are assigned only here. Changing
        /// a line means building a new instance.
        /// </summary>
        public AdditionalProduct(string mainIdentifier, string identifier, bool allowModify, bool isChecked, string firstQuantity,
            string firstSeparator, string secondQuantity, string secondSeparator, string additionalProductData, string unitPrice,
            string price, object tag)
        {
            MainIdentifier = mainIdentifier;
            Identifier = identifier;
            AllowModify = allowModify;
            Checked = isChecked;
            FirstQuantity = NewText(firstQuantity);
            FirstSeparator = NewText(firstSeparator);
            SecondQuantity = NewText(secondQuantity);
            SecondSeparator = NewText(secondSeparator);
            AdditionalProductData = NewText(additionalProductData);
            UnitPrice = NewText(unitPrice);
            Price = NewText(price);
            Tag = tag;
        }

        /// <summary>The first-level line this one belongs to, or null for a first-level line.</summary>
        public string MainIdentifier { get; private set; }
        public string Identifier { get; private set; }
        public bool AllowModify { get; private set; }
        public bool Checked { get; private set; }
        public CustomText FirstQuantity { get; private set; }
        public CustomText FirstSeparator { get; private set; }
        public CustomText SecondQuantity { get; private set; }
        public CustomText SecondSeparator { get; private set; }
        public CustomText AdditionalProductData { get; private set; }
        public CustomText UnitPrice { get; private set; }
        public CustomText Price { get; private set; }
        /// <summary>
        /// Stored as given and never read by this class; it lets callers attach their own object to
        /// the line.
        /// </summary>
        public object Tag { get; private set; }

        private static CustomText NewText(string text)
        {
            // A null argument becomes an empty string, so each CustomText property always holds a
            // text even when a column has no value.
            return new CustomText(SystemFonts.DefaultFont, text ?? string.Empty, SystemColors.ControlText);
        }
    }
}
