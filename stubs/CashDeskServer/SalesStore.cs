// Stand-in for the back-office server: shared helpers of the sales part (products, transactions, payments,
// money): reading items of the data file, persistence brackets that keep or drop changes, attribute types
// read from the data file, and report documents filled with plain rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    internal static class SalesStore
    {
        private static readonly Stack<XElement> _snapshots = new Stack<XElement>();

        public static XElement Item(string section, string id)
        {
            int number;
            return int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? DataStore.Find(section, number) : null;
        }

        /// <summary>The next id of a product or payment operation: both share one numbering, so an id names one of them only.</summary>
        public static string NextOperationId()
        {
            return Math.Max(DataStore.NextId("ProductOperations"), DataStore.NextId("PaymentOperations")).ToString(CultureInfo.InvariantCulture);
        }

        public static string Str(XElement e, string name)
        {
            XAttribute attribute = e == null ? null : e.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }

        public static decimal Dec(XElement e, string name)
        {
            decimal value;
            return decimal.TryParse(Str(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        public static int Int(XElement e, string name, int fallback)
        {
            int value;
            return int.TryParse(Str(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public static bool Bool(XElement e, string name)
        {
            return string.Equals(Str(e, name), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static DateTime Date(XElement e, string name)
        {
            DateTime value;
            return DateTime.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : DateTime.MinValue;
        }

        public static T Enum<T>(XElement e, string name, T fallback) where T : struct
        {
            T value;
            return System.Enum.TryParse(Str(e, name), out value) ? value : fallback;
        }

        public static string Text(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            }
            if (value is BaseView)
            {
                return ((BaseView)value).Id;
            }
            if (value is Enum)
            {
                // The first declared name: an alias of the same value (Sale/Invoice) must not be stored instead.
                System.Reflection.FieldInfo field = value.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(f => f.GetValue(null).Equals(value));
                if (field != null)
                {
                    return field.Name;
                }
            }
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        public static string Money(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>The ISO code of a currency (the id when unknown).</summary>
        public static string Currency(string currencyId)
        {
            return Str(Item("Currencies", currencyId), "IsoCode") ?? currencyId;
        }

        /// <summary>Sets an attribute of an item (removes it for null).</summary>
        public static void Set(XElement e, string name, object value)
        {
            e.SetAttributeValue(name, value == null ? null : Text(value));
        }

        /// <summary>True when id-list attribute (ids separated by blanks) is empty or holds id.</summary>
        public static bool ListAllows(XElement e, string name, string id)
        {
            string list = Str(e, name);
            return string.IsNullOrEmpty(list) || list.Split(' ').Contains(id ?? string.Empty);
        }

        public static bool ListHolds(XElement e, string name, string id)
        {
            string list = Str(e, name);
            return !string.IsNullOrEmpty(list) && list.Split(' ').Contains(id ?? string.Empty);
        }

        public static string Name(XElement e)
        {
            return Str(e, "Name") ?? string.Empty;
        }

        #region Persistence brackets

        public static ValidationView Begin()
        {
            _snapshots.Push(new XElement(DataStore.Root));
            return ValidationView.Ok();
        }

        public static ValidationView End(bool commit)
        {
            if (_snapshots.Count == 0)
            {
                return ValidationView.Fail("No persistence was begun.");
            }
            XElement snapshot = _snapshots.Pop();
            if (!commit)
            {
                DataStore.Root.ReplaceAll(snapshot.Attributes(), snapshot.Nodes());
                return ValidationView.Ok();
            }
            Changed();
            return ValidationView.Ok();
        }

        /// <summary>Writes the data file unless a persistence bracket is open (its end keeps or drops the changes).</summary>
        public static void Changed()
        {
            if (_snapshots.Count == 0)
            {
                DataStore.Save();
            }
        }

        #endregion

        #region Attribute types

        /// <summary>The attribute types of the data file of one scope (Product, Sale, Transaction, Payment, ...).</summary>
        public static IEnumerable<XElement> AttributeTypes(string scope)
        {
            return DataStore.Items("AttributeTypes").Where(e => Str(e, "Scope") == scope);
        }

        public static AttributeTypeView AttributeType(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            string id = Str(e, "Id");
            string text = Name(e);
            AttributeValueRestrictionsEnum restrictions = Bool(e, "Mandatory") ? AttributeValueRestrictionsEnum.Mandatory : AttributeValueRestrictionsEnum.None;
            string defaultText = Str(e, "Default");
            switch (Str(e, "Kind"))
            {
                case "List":
                    ListItemView[] list = e.Elements("Item").Select(i => new ListItemView(Str(i, "Id"), Name(i))).ToArray();
                    return new ListAttributeTypeView(id, text, defaultText, restrictions | AttributeValueRestrictionsEnum.ListOnly, list, false, false, null);
                case "Numeric":
                    NumericAttributeTypeView numeric = new NumericAttributeTypeView();
                    numeric.Id = id;
                    numeric.StringRepresentation = text;
                    numeric.AttributeValueRestrictions = restrictions;
                    numeric.NumericType = Bool(e, "Integer") ? NumericAttributeTypeEnum.Integer : NumericAttributeTypeEnum.Decimal;
                    numeric.MinValue = Str(e, "Min") == null ? 0m : Dec(e, "Min");
                    numeric.MaxValue = Str(e, "Max") == null ? 1000000m : Dec(e, "Max");
                    numeric.DefaultValue = defaultText == null ? (object)null : Dec(e, "Default");
                    return numeric;
                case "Boolean":
                    BooleanAttributeTypeView boolean = new BooleanAttributeTypeView();
                    boolean.Id = id;
                    boolean.StringRepresentation = text;
                    boolean.AttributeValueRestrictions = restrictions;
                    boolean.DefaultValue = Bool(e, "Default");
                    return boolean;
                case "Date":
                    DateAttributeTypeView date = new DateAttributeTypeView();
                    date.Id = id;
                    date.StringRepresentation = text;
                    date.AttributeValueRestrictions = restrictions;
                    date.DateType = DateAttributeTypeEnum.Date;
                    date.DefaultValue = defaultText == null ? (object)null : Date(e, "Default");
                    return date;
                default:
                    return new StringAttributeTypeView(id, text, defaultText, restrictions, Int(e, "MinLength", 0), Int(e, "MaxLength", 40), CharacterCasingEnum.Normal);
            }
        }

        /// <summary>Checks a value against its attribute type; null when the value fits, else the reason.</summary>
        public static string CheckValue(AttributeTypeView type, object value)
        {
            if (type == null)
            {
                return "Unknown attribute.";
            }
            string text = Text(value);
            if (string.IsNullOrEmpty(text))
            {
                return (type.AttributeValueRestrictions & AttributeValueRestrictionsEnum.Mandatory) != 0
                    ? type.StringRepresentation + ": a value is required." : null;
            }
            ListAttributeTypeView list = type as ListAttributeTypeView;
            if (list != null && !list.ValueOutsideListAuthorized && list.List != null && !list.List.Any(i => i.Id == text))
            {
                return type.StringRepresentation + ": choose a value from the list.";
            }
            NumericAttributeTypeView numeric = type as NumericAttributeTypeView;
            if (numeric != null)
            {
                decimal number;
                if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number)
                    && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
                {
                    return type.StringRepresentation + ": not a number.";
                }
                if (number < numeric.MinValue || number > numeric.MaxValue)
                {
                    return type.StringRepresentation + ": the value must lie between " + Money(numeric.MinValue) + " and " + Money(numeric.MaxValue) + ".";
                }
            }
            StringAttributeTypeView str = type as StringAttributeTypeView;
            if (str != null && (text.Length < str.MinLength || text.Length > str.MaxLength))
            {
                return type.StringRepresentation + ": the text must have " + str.MinLength + " to " + str.MaxLength + " characters.";
            }
            if (type is DateAttributeTypeView && !(value is DateTime))
            {
                DateTime date;
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return type.StringRepresentation + ": not a date.";
                }
            }
            return null;
        }

        /// <summary>Writes an attribute value as a child element Attribute of an item (replacing one of the same type and index).</summary>
        public static void SetAttribute(XElement owner, AttributeView attribute, int index)
        {
            XElement existing = owner.Elements("Attribute").FirstOrDefault(a => Str(a, "TypeId") == attribute.AttributeTypeId && Int(a, "Index", 0) == index);
            if (existing != null)
            {
                existing.Remove();
            }
            owner.Add(new XElement("Attribute", new XAttribute("TypeId", attribute.AttributeTypeId ?? string.Empty),
                new XAttribute("Index", index), new XAttribute("Value", Text(attribute.Value))));
        }

        public static AttributeView[] Attributes(XElement owner, int? index)
        {
            if (owner == null)
            {
                return new AttributeView[0];
            }
            return owner.Elements("Attribute").Where(a => index == null || Int(a, "Index", 0) == index.Value)
                .Select(a => new AttributeView(Str(a, "TypeId"), Str(a, "Value"), Str(a, "TypeId"), Str(a, "Value"), Int(a, "Index", 0))).ToArray();
        }

        #endregion
    }
}
