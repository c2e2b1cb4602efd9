// Stand-in for the back-office server: configurations (e-mail, fiscal device, customer display, payment
// terminal, receipt, preferences, trace) kept per level in the data file. A section holds one
// <Configuration Level="General"/> and, where set, one <Configuration Level="CashDesk" CashDeskId=".."/>;
// the cash desk's own one wins. A view's simple public properties are its attributes.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CashDeskStandIns;

namespace Torvozo.Services
{
    public enum SettingsLevelEnum
    {
        Unknown,
        General,
        Company,
        CashDesk,
        NotDefined = Unknown
    }

    /// <summary>Base of the configuration views: the level they are stored at.</summary>
    [Serializable]
    public class ConfigurationView : BaseView
    {
        public ConfigurationView()
        {
        }

        public ConfigurationView(SettingsLevelEnum level)
        {
            Level = level;
        }

        public SettingsLevelEnum Level { get; set; }
    }

    internal static class ConfigurationStore
    {
        /// <summary>The stored configuration of the level (null: the one that applies to this cash desk).</summary>
        public static XElement Find(string section, SettingsLevelEnum? level)
        {
            string deskId = Torvozo.CashDeskServices.BackOfficeData.CashDeskId;
            XElement[] all = DataStore.Items(section).ToArray();
            XElement desk = all.FirstOrDefault(c => Attr(c, "Level") == SettingsLevelEnum.CashDesk.ToString() && Attr(c, "CashDeskId") == deskId);
            XElement general = all.FirstOrDefault(c => Attr(c, "Level") == SettingsLevelEnum.General.ToString());
            if (level == null)
            {
                return desk ?? general;
            }
            return level == SettingsLevelEnum.CashDesk ? desk : general;
        }

        /// <summary>Fills a new view of type T from the configuration of the level; a level not yet stored starts from the one that applies.</summary>
        public static T Get<T>(string section, SettingsLevelEnum? level) where T : ConfigurationView, new()
        {
            XElement stored = Find(section, level) ?? Find(section, null);
            T view = new T();
            Read(stored, view);
            view.Level = level ?? (stored == null ? SettingsLevelEnum.General
                : (SettingsLevelEnum)Enum.Parse(typeof(SettingsLevelEnum), Attr(stored, "Level") ?? "General"));
            view.StringRepresentation = (stored == null ? null : Attr(stored, "Name"))
                ?? (view.Level == SettingsLevelEnum.CashDesk
                    ? Torvozo.CashDeskServices.BackOfficeData.Attr(Torvozo.CashDeskServices.BackOfficeData.CashDesk, "Name")
                    : "General configuration");
            return view;
        }

        /// <summary>Stores the view at its level (an unknown level is this cash desk's).</summary>
        public static ValidationView Set(string section, ConfigurationView view)
        {
            if (view == null)
            {
                return new ValidationView(false, "There is no configuration to store.");
            }
            SettingsLevelEnum level = view.Level == SettingsLevelEnum.General ? SettingsLevelEnum.General : SettingsLevelEnum.CashDesk;
            XElement stored = Find(section, level);
            if (stored == null)
            {
                stored = new XElement("Configuration", new XAttribute("Id", DataStore.NextId(section)), new XAttribute("Level", level));
                if (level == SettingsLevelEnum.CashDesk)
                {
                    stored.SetAttributeValue("CashDeskId", Torvozo.CashDeskServices.BackOfficeData.CashDeskId);
                }
                DataStore.Section(section).Add(stored);
            }
            foreach (PropertyInfo property in Simple(view.GetType()))
            {
                object value = property.GetValue(view, null);
                stored.SetAttributeValue(property.Name, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            DataStore.Save();
            return new ValidationView(true);
        }

        public static void Read(XElement stored, object view)
        {
            if (stored == null)
            {
                return;
            }
            foreach (PropertyInfo property in Simple(view.GetType()))
            {
                string text = Attr(stored, property.Name);
                if (text == null)
                {
                    continue;
                }
                Type type = property.PropertyType;
                object value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                property.SetValue(view, value, null);
            }
        }

        /// <summary>The view's own settable properties of simple types (not those of BaseView and ConfigurationView).</summary>
        private static PropertyInfo[] Simple(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && p.DeclaringType != typeof(BaseView) && p.DeclaringType != typeof(ConfigurationView)
                    && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string) || p.PropertyType == typeof(decimal)))
                .ToArray();
        }

        private static string Attr(XElement e, string name)
        {
            XAttribute attribute = e.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }
    }
}
