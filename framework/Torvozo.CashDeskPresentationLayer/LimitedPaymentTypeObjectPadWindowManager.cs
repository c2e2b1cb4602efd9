/*
 * Limits the payment-type object pad to a fixed set of ids: LoadObjects converts the login to the
 * cash desk's login and passes the ids, with a payment-type lookup delegate, to ShortViewsOf.
 */
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.Services;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The object pad of the payment types, limited to the ids given (those valid for the sale).</summary>
    public class LimitedPaymentTypeObjectPadWindowManager : ObjectPadWindowManager
    {
        private readonly string[] _paymentTypeIds;

        public LimitedPaymentTypeObjectPadWindowManager(Torvozo.Services.LoginView login, string[] paymentTypeIds)
            : base(login)
        {
            _paymentTypeIds = paymentTypeIds;
            TitleText = "Payment types";
        }

        protected override ShortView[] LoadObjects()
        {
            // The delegate captures this converted login, so every id is looked up with the same
            // cash desk login.
            Torvozo.CashDeskServices.LoginView login = ToCashDeskLogin(Login);
            return ShortViewsOf(_paymentTypeIds, delegate(string id) { return PaymentOperationServiceManager.MyInstance.GetPaymentType(login, id); });
        }
    }
}
