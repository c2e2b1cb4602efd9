// Stand-in for the back-office server: families of B2C customers (read from the Families section).
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public class FamilyServiceManager
    {
        private static readonly FamilyServiceManager _myInstance = new FamilyServiceManager();

        public static FamilyServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        public FamilyView GetFamily(LoginView login, string id)
        {
            return ProductOperationServiceManager.View<FamilyView>(SalesStore.Item("Families", id));
        }
    }
}
