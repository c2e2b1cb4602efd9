// Stand-in for the back-office server: namespaces of the server's client libraries that the cash desk imports
// but takes no type from; each holds only this marker so that the imports resolve.
namespace Torvozo.CashDeskServices.Printing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.CashDeskServices.Printing.Preamble
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.CashDeskServices.Payments
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.CashDeskServices.RefreshTransactions
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.CashDeskServices.ReplenishmentLimitsProvider
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.CashDeskServices.TechnicalCustomers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.Services.Printing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.Services.ServiceLayerInterfaces
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.Services.DataTransferObject
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torvozo.Services.CompanyCommands.CurrencyToDataCarrierCurrencyMappingManager
{
    internal static class NamespaceMarker
    {
    }
}
