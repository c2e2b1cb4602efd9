// Stand-in for the back-office server: the cash drawer (opening it, right to open it), driven through the
// cash drawer stand-in (stubs/Devices/CashDrawer.cs).
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum CashDrawerFunctionEnum
    {
        Open,
        OpenCashDrawer = Open
    }

    public class CashDrawerServiceManager
    {
        private static readonly CashDrawerServiceManager _myInstance = new CashDrawerServiceManager();

        public static CashDrawerServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        /// <summary>The role's right OpenCashDrawer, on an open shift.</summary>
        public ValidationView GetCashDrawerRight(LoginView login, ShiftView shift, TransactionView transaction, CashDrawerFunctionEnum function)
        {
            ShiftView current = shift == null ? null : ShiftServiceManager.MyInstance.GetShift(login, shift.Id);
            if (current == null || current.Status != ShiftStatusEnum.Open)
            {
                return ValidationView.Fail("The shift is not open.");
            }
            return BackOfficeData.Right(login, "OpenCashDrawer");
        }

        public ValidationView OpenCashDrawer(LoginView login, ShiftView shift, TransactionView transaction)
        {
            ValidationView right = GetCashDrawerRight(login, shift, transaction, CashDrawerFunctionEnum.Open);
            if (!right.Value)
            {
                return right;
            }
            CashDrawer.Open(transaction == null || string.IsNullOrEmpty(transaction.Id) ? "no sale" : "transaction " + transaction.Id);
            return ValidationView.Ok();
        }
    }
}
