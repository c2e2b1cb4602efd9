/*
 * Names the product kinds told apart here; Undefined is the zero default.
 */
namespace Torvozo.CashDeskPresentationLayer
{
    public enum PresentationLayerProductTypeEnum
    {
        Undefined,
        TicketingProduct,
        CRMProduct,
        VIPProduct
    }
}
