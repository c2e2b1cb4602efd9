// Stand-in for the back-office server: the shift's life cycle (the current shift of this cash desk,
// creating, opening, accounting date, closing, shift rights, preference and turnover). Shifts are kept in
// the Shifts section of the data file. The history part is ShiftServiceManager.History.cs.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum ShiftStatusEnum
    {
        Created,
        Open,
        Closed
    }

    public enum ShiftFunctionEnum
    {
        CreateTransaction,
        ListOfSoldProducts,
        Preview,
        PrintShiftReport,
        StorePastAccountingDateCashDeskHistoryTransactions
    }

    [Serializable]
    public class ShiftView : BaseView
    {
        public string CashDeskId { get; set; }
        public string UserId { get; set; }
        public int Number { get; set; }
        public ShiftStatusEnum Status { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime OpenDate { get; set; }
        public DateTime CloseDate { get; set; }
        public DateTime AccountingDate { get; set; }
    }

    [Serializable]
    public class ShiftPreferenceView
    {
        public bool DisplayTurnover { get; set; }
    }

    public partial class ShiftServiceManager
    {
        private const string _cShifts = "Shifts";
        private static readonly ShiftServiceManager _instance = new ShiftServiceManager();

        public static ShiftServiceManager MyInstance
        {
            get { return _instance; }
        }

        /// <summary>Whether this cash desk has a shift that is not closed (for administration and reports logins: any shift to choose from).</summary>
        public bool IsExistingCurrentShift(LoginView login)
        {
            return ChoosesShift(login) ? GetShifts(login).Length > 0 : CurrentShiftElement() != null;
        }

        /// <summary>Administration and reports logins don't work in the current shift: they choose a shift, closed ones too.</summary>
        private static bool ChoosesShift(LoginView login)
        {
            return login != null && (login.LoginMode == LoginModeEnum.Administration || login.LoginMode == LoginModeEnum.ReportsOnly);
        }

        /// <summary>The current shift may be taken on by its own user, or by a user with the right TakeOverShift.</summary>
        public ValidationView ValidateCurrentShift(LoginView login)
        {
            XElement shift = CurrentShiftElement();
            if (ChoosesShift(login))
            {
                return new ValidationView(true);
            }
            if (shift == null)
            {
                return new ValidationView(false, "This cash desk has no current shift.");
            }
            string owner = BackOfficeData.Attr(shift, "UserId");
            if (login != null && !ChoosesShift(login) && owner != login.UserId && !BackOfficeData.HasRight(login, "TakeOverShift"))
            {
                XElement user = BackOfficeData.User(owner);
                return new ValidationView(false, "The current shift belongs to " + (BackOfficeData.Attr(user, "Name") ?? owner)
                    + ". It must be closed by that user or a supervisor first.");
            }
            return new ValidationView(true);
        }

        public ShiftView GetCurrentShift(LoginView login)
        {
            return ChoosesShift(login) ? null : ToView(CurrentShiftElement());
        }

        public ShiftView GetShift(LoginView login, string id)
        {
            return ToView(BackOfficeData.Find(_cShifts, id));
        }

        /// <summary>The shifts of this cash desk, oldest first (the shift choice of administration and reports logins).</summary>
        public ShiftView[] GetShifts(LoginView login)
        {
            string deskId = BackOfficeData.CashDeskId;
            return DataStore.Items(_cShifts).Where(s => BackOfficeData.Attr(s, "CashDeskId") == deskId).Select(ToView).ToArray();
        }

        public ShiftView CreateShift(LoginView login)
        {
            if (login == null || CurrentShiftElement() != null)
            {
                return null;
            }
            string deskId = BackOfficeData.CashDeskId;
            int number = DataStore.Items(_cShifts).Count(s => BackOfficeData.Attr(s, "CashDeskId") == deskId) + 1;
            XElement shift = new XElement("Shift",
                new XAttribute("Id", DataStore.NextId(_cShifts)),
                new XAttribute("CashDeskId", deskId ?? string.Empty),
                new XAttribute("UserId", login.UserId ?? string.Empty),
                new XAttribute("Number", number),
                new XAttribute("Status", ShiftStatusEnum.Created),
                new XAttribute("CreationDate", Stamp(DateTime.Now)),
                new XAttribute("AccountingDate", Stamp(DateTime.Today)));
            DataStore.Section(_cShifts).Add(shift);
            DataStore.Save();
            return ToView(shift);
        }

        /// <summary>Opens a created shift; an open shift is taken on by the login's user (e.g. after a supervisor's work).</summary>
        public ValidationView OpenShift(LoginView login, ShiftView shiftView)
        {
            XElement shift = Element(shiftView);
            if (shift == null)
            {
                return new ValidationView(false, "The shift is not known.");
            }
            ShiftStatusEnum status = Status(shift);
            if (ChoosesShift(login))
            {
                return new ValidationView(true);
            }
            if (status == ShiftStatusEnum.Closed)
            {
                return new ValidationView(false, "The shift is closed.");
            }
            if (status == ShiftStatusEnum.Created)
            {
                shift.SetAttributeValue("Status", ShiftStatusEnum.Open);
                shift.SetAttributeValue("OpenDate", Stamp(DateTime.Now));
            }
            if (login != null)
            {
                shift.SetAttributeValue("CurrentUserId", login.UserId);
            }
            DataStore.Save();
            Refresh(shiftView, shift);
            return new ValidationView(true);
        }

        public ValidationView ValidateCloseShift(LoginView login, ShiftView shiftView)
        {
            XElement shift = Element(shiftView);
            if (shift == null || Status(shift) == ShiftStatusEnum.Closed)
            {
                return new ValidationView(false, "The shift is not open.");
            }
            return BackOfficeData.Right(login, "CloseShift");
        }

        /// <summary>The accounting date may not lie in the future; a past one needs the right to store into the past.</summary>
        public ValidationView SetShiftAccountingDate(LoginView login, ShiftView shiftView, DateTime accountingDate)
        {
            XElement shift = Element(shiftView);
            if (shift == null || Status(shift) == ShiftStatusEnum.Closed)
            {
                return new ValidationView(false, "The shift is not open.");
            }
            if (accountingDate.Date > DateTime.Today)
            {
                return new ValidationView(false, "The accounting date may not lie in the future.");
            }
            if (accountingDate.Date < DateTime.Today
                && !BackOfficeData.HasRight(login, ShiftFunctionEnum.StorePastAccountingDateCashDeskHistoryTransactions.ToString()))
            {
                return new ValidationView(false, "The user may not store a past accounting date.");
            }
            shift.SetAttributeValue("AccountingDate", Stamp(accountingDate.Date));
            DataStore.Save();
            Refresh(shiftView, shift);
            return new ValidationView(true);
        }

        public ValidationView CloseShift(LoginView login, ShiftView shiftView)
        {
            ValidationView validation = ValidateCloseShift(login, shiftView);
            if (!validation.Value)
            {
                return validation;
            }
            XElement shift = Element(shiftView);
            shift.SetAttributeValue("Status", ShiftStatusEnum.Closed);
            shift.SetAttributeValue("CloseDate", Stamp(DateTime.Now));
            shift.SetAttributeValue("ClosingUserId", login == null ? null : login.UserId);
            DataStore.Save();
            Refresh(shiftView, shift);
            return new ValidationView(true);
        }

        /// <summary>A shift function is granted by the user's role; new sales need an open shift besides.</summary>
        public ValidationView GetShiftRight(LoginView login, ShiftView shiftView, ShiftFunctionEnum function)
        {
            if (function == ShiftFunctionEnum.CreateTransaction)
            {
                XElement shift = Element(shiftView);
                if (shift == null || Status(shift) != ShiftStatusEnum.Open)
                {
                    return new ValidationView(false, "The shift is not open.");
                }
            }
            return BackOfficeData.Right(login, function.ToString());
        }

        /// <summary>Whether the user's role shows the shift's turnover.</summary>
        public ShiftPreferenceView GetShiftPreference(LoginView login, ShiftView shiftView)
        {
            ShiftPreferenceView view = new ShiftPreferenceView();
            view.DisplayTurnover = login != null && BackOfficeData.Flag(BackOfficeData.RoleOf(BackOfficeData.User(login.UserId)), "DisplayTurnover");
            return view;
        }

        /// <summary>The sum of the shift's finished transactions (attribute AmountInMainCurrency, else Amount).</summary>
        public decimal GetShiftTurnoverInMainCurrency(LoginView login, ShiftView shiftView)
        {
            if (shiftView == null)
            {
                return 0m;
            }
            return DataStore.Items("Transactions")
                .Where(t => BackOfficeData.Attr(t, "ShiftId") == shiftView.Id && BackOfficeData.Attr(t, "Status") == "Closed" && !BackOfficeData.Flag(t, "Cancelled"))
                .Sum(t => BackOfficeData.Attr(t, "AmountInMainCurrency") != null
                    ? BackOfficeData.Amount(t, "AmountInMainCurrency") : BackOfficeData.Amount(t, "Amount"));
        }

        internal static XElement CurrentShiftElement()
        {
            string deskId = BackOfficeData.CashDeskId;
            return DataStore.Items(_cShifts).LastOrDefault(s => BackOfficeData.Attr(s, "CashDeskId") == deskId && Status(s) != ShiftStatusEnum.Closed);
        }

        internal static ShiftView ToView(XElement shift)
        {
            if (shift == null)
            {
                return null;
            }
            ShiftView view = new ShiftView();
            Refresh(view, shift);
            return view;
        }

        private static void Refresh(ShiftView view, XElement shift)
        {
            if (view == null)
            {
                return;
            }
            view.Id = BackOfficeData.Attr(shift, "Id");
            view.CashDeskId = BackOfficeData.Attr(shift, "CashDeskId");
            view.UserId = BackOfficeData.Attr(shift, "UserId");
            view.Number = BackOfficeData.Number(shift, "Number", 0);
            view.Status = Status(shift);
            view.CreationDate = Date(shift, "CreationDate");
            view.OpenDate = Date(shift, "OpenDate");
            view.CloseDate = Date(shift, "CloseDate");
            view.AccountingDate = Date(shift, "AccountingDate");
            XElement desk = BackOfficeData.Find("CashDesks", view.CashDeskId);
            view.StringRepresentation = "Shift " + view.Number + (desk != null ? " (" + BackOfficeData.Attr(desk, "Name") + ")" : string.Empty);
        }

        private static XElement Element(ShiftView view)
        {
            return view == null ? null : BackOfficeData.Find(_cShifts, view.Id);
        }

        private static ShiftStatusEnum Status(XElement shift)
        {
            ShiftStatusEnum status;
            return Enum.TryParse(BackOfficeData.Attr(shift, "Status"), out status) ? status : ShiftStatusEnum.Created;
        }

        private static DateTime Date(XElement e, string name)
        {
            DateTime value;
            return DateTime.TryParse(BackOfficeData.Attr(e, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : DateTime.MinValue;
        }

        private static string Stamp(DateTime value)
        {
            return value.ToString("s", CultureInfo.InvariantCulture);
        }
    }
}
