// Stand-in for the back-office server: the desk's fixed objects that its lists, pads and object pads show, one
// data file section per kind (CashDesks, Printers, TicketVendors, Terminals, Users, Zones, FareClasses, StaffTypes,
// BackdatingReasons, ReprintReasons, IndividualPriceReasons, ReducedJourneyReasons) holding <Printer Id Name ShortName/>
// and the like. A pad action belongs to the kind it names: the kind's name alone or followed by List, View or Selection.
using System;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;
using ServicesLoginView = Torvozo.Services.LoginView;

namespace Torvozo.CashDeskServices
{
    public class FixedObjectServiceManager : ObjectPadServiceManager
    {
        private static readonly string[] _cKinds = { "CashDesk", "Printer", "TicketVendor", "Terminal", "User", "Zone", "FareClass", "StaffType", "BackdatingReason", "ReprintReason", "IndividualPriceReason", "ReducedJourneyReason" };
        private static readonly string[] _cActionSuffixes = { string.Empty, "List", "View", "Selection" };
        private readonly string _kind;

        private FixedObjectServiceManager(string kind)
        {
            _kind = kind;
        }

        /// <summary>The service of the kind that the pad action belongs to (null: none).</summary>
        public static FixedObjectServiceManager Of(ActionPadActionEnum action)
        {
            foreach (string kind in _cKinds)
            {
                foreach (string suffix in _cActionSuffixes)
                {
                    ActionPadActionEnum named;
                    if (Enum.TryParse(kind + suffix, out named) && named == action)
                    {
                        return new FixedObjectServiceManager(kind);
                    }
                }
            }
            return null;
        }

        /// <summary>The kind: "Printer", "ReducedJourneyReason", ...</summary>
        public string Kind
        {
            get { return _kind; }
        }

        /// <summary>The kind's plural as the windows name it: "Printers", "Reduced journey reasons", ...</summary>
        public string Name
        {
            get
            {
                string words = BackOfficeData.Words(Section);
                return char.ToUpperInvariant(words[0]) + words.Substring(1);
            }
        }

        /// <summary>The pad action that selects one object of the kind.</summary>
        public ActionPadActionEnum SelectAction
        {
            get { return (ActionPadActionEnum)Enum.Parse(typeof(ActionPadActionEnum), _kind + "Selection"); }
        }

        private string Section
        {
            get { return _kind + (_kind.EndsWith("s", StringComparison.Ordinal) ? "es" : "s"); }
        }

        public ShortView[] GetObjects(LoginView login)
        {
            return DataStore.Items(Section).Select(View).ToArray();
        }

        public ShortView GetObject(LoginView login, string id)
        {
            return View(BackOfficeData.Find(Section, id));
        }

        /// <summary>An object may be chosen while it is in the data file.</summary>
        public ValidationView ValidateObject(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ShortView view)
        {
            if (view == null || BackOfficeData.Find(Section, view.Id) == null)
            {
                return new ValidationView(false, "This object can't be chosen any more.");
            }
            return new ValidationView(true);
        }

        public override ShortView[] GetShortViews(ServicesLoginView login)
        {
            return GetObjects(null);
        }

        public override ShortView GetShortView(ServicesLoginView login, string id)
        {
            return GetObject(null, id);
        }

        public override object GetFullView(ServicesLoginView login, string id)
        {
            return GetObject(null, id);
        }

        public override ValidationView GetObjectRight(ServicesLoginView login, ShortView shortView, ObjectFunctionEnum objectFunction)
        {
            return new ValidationView(false, "The desk's fixed objects are changed in the back office.");
        }

        private static ShortView View(XElement e)
        {
            return e == null ? null : new ShortView(BackOfficeData.Attr(e, "Id"), BackOfficeData.Attr(e, "Name"), BackOfficeData.Attr(e, "ShortName"));
        }
    }
}
