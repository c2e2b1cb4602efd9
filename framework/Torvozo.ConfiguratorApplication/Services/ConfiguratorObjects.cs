/*
 * Fetches one configurator object by id for a cash-desk login. Each method forwards to the
 * matching service singleton and returns the result as a BaseView, so callers such as the limited
 * pads can treat all kinds alike.
 */
using System;
using Torvozo.CashDeskServices;
using Torvozo.Services;

namespace Torvozo.ConfiguratorApplication.Services
{
    /// <summary>
    /// The configurator's objects as the cash-desk services give them, one by id.
    /// </summary>
    public static class ConfiguratorObjects
    {
        public static BaseView GetB2BCustomer(Torvozo.CashDeskServices.LoginView login, string id)
        {
            // Business customers come from their own service; the other kinds come from the
            // product-operation service.
            return B2BCustomerServiceManager.MyInstance.GetB2BCustomer(login, id);
        }

        public static BaseView GetCatalog(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ProductOperationServiceManager.MyInstance.GetCatalog(login, id);
        }

        public static BaseView GetPriceCategory(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ProductOperationServiceManager.MyInstance.GetPriceCategory(login, id);
        }

        public static BaseView GetProduct(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ProductOperationServiceManager.MyInstance.GetProduct(login, id);
        }
    }
}
