// Stand-in for the back-office server: helpers of part 1 for reading the data file (this cash desk, users,
// roles and their rights, settings kept as attributes of a section).
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;

namespace Torvozo.CashDeskServices
{
    internal static class BackOfficeData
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

        public static int Number(XElement e, string name, int fallback)
        {
            int value;
            return int.TryParse(Attr(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public static decimal Amount(XElement e, string name)
        {
            decimal value;
            return decimal.TryParse(Attr(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        /// <summary>True when the comma separated list held by the attribute contains the value (case ignored).</summary>
        public static bool ListHas(XElement e, string name, string value)
        {
            string list = Attr(e, name);
            return list != null && value != null
                && list.Split(',').Any(s => string.Equals(s.Trim(), value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The item of a section whose Id equals the text id, or null.</summary>
        public static XElement Find(string section, string id)
        {
            int number;
            return int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? DataStore.Find(section, number) : null;
        }

        /// <summary>This cash desk: the one that the Station section names (the first one otherwise).</summary>
        public static XElement CashDesk
        {
            get
            {
                XElement desk = Find("CashDesks", Attr(DataStore.Section("Station"), "CashDeskId"));
                return desk ?? DataStore.Items("CashDesks").FirstOrDefault();
            }
        }

        public static string CashDeskId
        {
            get { return Attr(CashDesk, "Id"); }
        }

        public static XElement User(string id)
        {
            return Find("Users", id);
        }

        public static XElement UserByName(string shortName)
        {
            return DataStore.Items("Users").FirstOrDefault(u => string.Equals(Attr(u, "ShortName"), shortName, StringComparison.OrdinalIgnoreCase));
        }

        public static XElement RoleOf(XElement user)
        {
            return user == null ? null : Find("Roles", Attr(user, "RoleId"));
        }

        /// <summary>Whether the user of the login holds the right (a name listed in his role's Rights).</summary>
        public static bool HasRight(string userId, string right)
        {
            return ListHas(RoleOf(User(userId)), "Rights", right);
        }

        public static bool HasRight(LoginView login, string right)
        {
            return login != null && HasRight(login.UserId, right);
        }

        public static bool HasRight(Torvozo.Services.LoginView login, string right)
        {
            return login != null && HasRight(login.UserId, right);
        }

        public static Torvozo.Services.ValidationView Right(LoginView login, string right)
        {
            return HasRight(login, right)
                ? new Torvozo.Services.ValidationView(true)
                : new Torvozo.Services.ValidationView(false, "The user has no right to " + Words(right) + ".");
        }

        public static Torvozo.Services.ValidationView Right(Torvozo.Services.LoginView login, string right)
        {
            return HasRight(login, right)
                ? new Torvozo.Services.ValidationView(true)
                : new Torvozo.Services.ValidationView(false, "The user has no right to " + Words(right) + ".");
        }

        /// <summary>"ManageEMailConfiguration" -> "manage e mail configuration".</summary>
        public static string Words(string name)
        {
            string text = string.Concat((name ?? string.Empty).Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
            return text.ToLowerInvariant();
        }
    }
}
