// Stand-in for the back-office server: helpers of part 3 (customers, orders, shift history, reports) for
// reading the data file and for the attribute types that part 3's sections describe in child elements
// <AttributeType Id Name Kind="String|List|Numeric|Boolean|Date|TimePeriod" Default Mandatory ReadOnly MaxLength/>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    internal static class CustomerData
    {
        public static string Attr(XElement e, string name)
        {
            XAttribute attribute = e == null ? null : e.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }

        public static bool Flag(XElement e, string name)
        {
            return string.Equals(Attr(e, name), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static decimal Amount(XElement e, string name)
        {
            decimal value;
            return decimal.TryParse(Attr(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        public static DateTime Date(XElement e, string name)
        {
            DateTime value;
            return DateTime.TryParse(Attr(e, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : DateTime.MinValue;
        }

        public static string Text(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>The item of a section whose Id equals the text id, or null.</summary>
        public static XElement Find(string section, string id)
        {
            int number;
            return int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? DataStore.Find(section, number) : null;
        }

        /// <summary>The item of a section whose attribute Key equals key (items with a text id keep an int Id).</summary>
        public static XElement FindByKey(string section, string key)
        {
            return DataStore.Items(section).FirstOrDefault(e => Attr(e, "Key") == key);
        }

        /// <summary>True when the blank separated id list of the attribute is empty (no limit) or holds id.</summary>
        public static bool Allows(XElement e, string name, string id)
        {
            string list = Attr(e, name);
            return string.IsNullOrEmpty(list) || list.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(id ?? string.Empty);
        }

        public static string[] Ids(XElement e, string name)
        {
            return (Attr(e, name) ?? string.Empty).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The id a value of an attribute stands for: a view's id, a struct-like RelatedObject's id, or its text.</summary>
        public static string IdOf(object value)
        {
            if (value == null)
            {
                return null;
            }
            BaseView view = value as BaseView;
            if (view != null)
            {
                return view.Id;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        public static object ValueOf(AttributeView[] attributes, string typeId)
        {
            AttributeView attribute = attributes == null ? null : attributes.FirstOrDefault(a => a != null && a.AttributeTypeId == typeId);
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// The attribute type that an element describes; a list takes its items from the given source (the
        /// default value is then the very item object whose id equals Default, as the windows compare references).
        /// </summary>
        public static AttributeTypeView AttributeType(XElement e, IEnumerable<ListItemView> items)
        {
            string id = Attr(e, "Id");
            string text = Attr(e, "Name") ?? id;
            string defaultText = Attr(e, "Default");
            AttributeValueRestrictionsEnum restrictions = AttributeValueRestrictionsEnum.None;
            if (Flag(e, "Mandatory"))
            {
                restrictions |= AttributeValueRestrictionsEnum.Mandatory;
            }
            if (Flag(e, "ReadOnly"))
            {
                restrictions |= AttributeValueRestrictionsEnum.ReadOnly;
            }
            switch (Attr(e, "Kind"))
            {
                case "List":
                    ListItemView[] list = (items ?? e.Elements("Item").Select(i => new ListItemView(Attr(i, "Id"), Attr(i, "Name")))).ToArray();
                    return new ListAttributeTypeView(id, text, list.FirstOrDefault(i => i.Id == defaultText), restrictions, list, false, false, null);
                case "Numeric":
                    NumericAttributeTypeView numeric = new NumericAttributeTypeView();
                    Fill(numeric, id, text, restrictions);
                    numeric.NumericType = Flag(e, "Integer") ? NumericAttributeTypeEnum.Integer : NumericAttributeTypeEnum.Decimal;
                    numeric.MinValue = 0m;
                    numeric.MaxValue = Attr(e, "Max") == null ? 1000000m : Amount(e, "Max");
                    numeric.DefaultValue = defaultText == null ? (object)null : Amount(e, "Default");
                    return numeric;
                case "Boolean":
                    BooleanAttributeTypeView boolean = new BooleanAttributeTypeView();
                    Fill(boolean, id, text, restrictions);
                    boolean.DefaultValue = Flag(e, "Default");
                    return boolean;
                case "Date":
                    DateAttributeTypeView date = new DateAttributeTypeView();
                    Fill(date, id, text, restrictions);
                    date.DefaultValue = defaultText == null ? (object)null : Date(e, "Default");
                    return date;
                case "TimePeriod":
                    TimePeriodAttributeTypeView period = new TimePeriodAttributeTypeView();
                    Fill(period, id, text, restrictions);
                    return period;
                default:
                    int maxLength;
                    if (!int.TryParse(Attr(e, "MaxLength"), out maxLength))
                    {
                        maxLength = 40;
                    }
                    return new StringAttributeTypeView(id, text, defaultText, restrictions, 0, maxLength, CharacterCasingEnum.Normal);
            }
        }

        private static void Fill(AttributeTypeView type, string id, string text, AttributeValueRestrictionsEnum restrictions)
        {
            type.Id = id;
            type.StringRepresentation = text;
            type.AttributeValueRestrictions = restrictions;
        }

        /// <summary>Null when the value fits the attribute type, else the reason.</summary>
        public static string Check(AttributeTypeView type, object value)
        {
            string text = IdOf(value);
            if (string.IsNullOrEmpty(text))
            {
                return (type.AttributeValueRestrictions & AttributeValueRestrictionsEnum.Mandatory) != 0
                    ? type.StringRepresentation + ": a value is required." : null;
            }
            ListAttributeTypeView list = type as ListAttributeTypeView;
            if (list != null && list.List != null && !list.List.Any(i => i.Id == text))
            {
                return type.StringRepresentation + ": choose a value from the list.";
            }
            StringAttributeTypeView str = type as StringAttributeTypeView;
            if (str != null && text.Length > str.MaxLength)
            {
                return type.StringRepresentation + ": at most " + str.MaxLength + " characters.";
            }
            decimal number;
            if (type is NumericAttributeTypeView && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            {
                return type.StringRepresentation + ": not a number.";
            }
            return null;
        }

        #region Session of a login (preferred family and B2C customer)

        private static readonly Dictionary<string, string[]> _preferred = new Dictionary<string, string[]>();

        /// <summary>A login's session in the data file it was opened on: ids start again in another file.</summary>
        private static string Key(LoginView login)
        {
            return login == null ? string.Empty : DataStore.FilePath + "/" + (login.Id ?? string.Empty) + "/" + (login.UserId ?? string.Empty);
        }

        /// <summary>[0] the preferred B2C customer id, [1] the preferred family id of the login's session.</summary>
        public static string[] Preferred(LoginView login)
        {
            lock (_preferred)
            {
                string[] state;
                if (!_preferred.TryGetValue(Key(login), out state))
                {
                    state = new string[2];
                    _preferred[Key(login)] = state;
                }
                return state;
            }
        }

        #endregion
    }
}
