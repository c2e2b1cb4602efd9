// Stand-in for the back-office server: money put into or taken out of the cash drawer, recorded in the
// shift (MoneyMovement children of the shift's item); the drawer (stubs/Devices/CashDrawer.cs) opens.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    /// <summary>
    /// Records cash put into or taken out of the drawer as MoneyMovement children of an open
    /// shift's element, then opens the drawer. AddMoneyMovement checks, in order, that the shift is
    /// open, that a movement is given, that an In or Out has an amount above zero, that an Out is
    /// no more than CashInDrawer, and that the cashier holds the open-drawer right. OpenCashDrawer
    /// and NoSale entries are stored with amount 0. CashInDrawer adds the shift's main-currency
    /// payments whose payment type has CashDrawer set to the signed movements, with Out counted as
    /// negative.
    /// </summary>
    public enum MoneyMovementTypeEnum
    {
        In,
        Out,
        OpenCashDrawer,
        NoSale
    }

    [Serializable]
    public class MoneyMovementView : BaseView
    {
        public MoneyMovementView()
        {
        }

        public MoneyMovementView(string cashDeskId, DateTime date, decimal amount, MoneyMovementTypeEnum type)
        {
            CashDeskId = cashDeskId;
            Date = date;
            Amount = amount;
            Type = type;
        }

        public string CashDeskId { get; set; }
        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public MoneyMovementTypeEnum Type { get; set; }
        public string Comment { get; set; }
    }

    public class MoneyServiceManager
    {
        private static readonly MoneyServiceManager _myInstance = new MoneyServiceManager();

        public static MoneyServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        /// <summary>Cash in the drawer during a shift (main currency): cash payments plus money put in, less money taken out.</summary>
        internal static decimal CashInDrawer(XElement shift)
        {
            string shiftId = SalesStore.Str(shift, "Id");
            decimal payments = DataStore.Items("PaymentOperations")
                .Where(p => SalesStore.Str(p, "ShiftId") == shiftId && SalesStore.Bool(SalesStore.Item("PaymentTypes", SalesStore.Str(p, "PaymentTypeId")), "CashDrawer"))
                .Sum(p => SalesStore.Dec(p, "AmountInMainCurrency"));
            decimal movements = shift.Elements("MoneyMovement").Sum(m => SalesStore.Str(m, "Type") == "Out" ? -SalesStore.Dec(m, "Amount") : SalesStore.Dec(m, "Amount"));
            return payments + movements;
        }

        public ValidationView AddMoneyMovement(LoginView login, ShiftView shift, MoneyMovementView moneyMovement)
        {
            XElement shiftElement = shift == null ? null : SalesStore.Item("Shifts", shift.Id);
            if (shiftElement == null || SalesStore.Str(shiftElement, "Status") != "Open")
            {
                return ValidationView.Fail("The shift is not open.");
            }
            if (moneyMovement == null)
            {
                return ValidationView.Fail("No money movement.");
            }
            bool moves = moneyMovement.Type == MoneyMovementTypeEnum.In || moneyMovement.Type == MoneyMovementTypeEnum.Out;
            if (moves && moneyMovement.Amount <= 0m)
            {
                return ValidationView.Fail("Enter an amount above zero.");
            }
            if (moneyMovement.Type == MoneyMovementTypeEnum.Out && moneyMovement.Amount > CashInDrawer(shiftElement))
            {
                return ValidationView.Fail("The drawer holds only " + SalesStore.Money(CashInDrawer(shiftElement)) + ".");
            }
            ValidationView right = CashDrawerServiceManager.MyInstance.GetCashDrawerRight(login, shift, null, CashDrawerFunctionEnum.Open);
            if (!right.Value)
            {
                return right;
            }
            XElement movement = new XElement("MoneyMovement");
            SalesStore.Set(movement, "Id", shiftElement.Elements("MoneyMovement").Count() + 1);
            SalesStore.Set(movement, "Type", moneyMovement.Type);
            SalesStore.Set(movement, "Amount", moves ? moneyMovement.Amount : 0m);
            SalesStore.Set(movement, "Date", moneyMovement.Date == DateTime.MinValue ? DateTime.Now : moneyMovement.Date);
            SalesStore.Set(movement, "CashDeskId", moneyMovement.CashDeskId);
            SalesStore.Set(movement, "UserId", login == null ? null : login.UserId);
            SalesStore.Set(movement, "Comment", moneyMovement.Comment);
            shiftElement.Add(movement);
            moneyMovement.Id = SalesStore.Str(movement, "Id");
            SalesStore.Changed();
            CashDrawer.Open(moneyMovement.Type + " " + SalesStore.Money(moneyMovement.Amount));
            return ValidationView.Ok();
        }
    }
}
