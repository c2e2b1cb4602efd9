using Torvozo.CashDeskServices;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The shift-history filter on a business customer: an attribute filter (see AttributeFilterWindowManager)
    /// whose types the service gives for the B2B customer filter.
    /// </summary>
    public class B2BCustomerFilterWindowManager : AttributeFilterWindowManager
    {
        public B2BCustomerFilterWindowManager(object context, FilterView filter)
            : base(context, filter)
        {
            if (filter == null || string.IsNullOrEmpty(filter.StringRepresentation))
            {
                TitleText = "Business customer";
            }
        }
    }
}
