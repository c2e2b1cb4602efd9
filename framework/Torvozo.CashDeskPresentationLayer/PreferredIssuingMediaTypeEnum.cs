/*
 * Names the preferred issuing medium choices; Undefined is the zero default.
 */
namespace Torvozo.CashDeskPresentationLayer
{
    public enum PreferredIssuingMediaTypeEnum
    {
        Undefined,
        Ticket,
        MobileSupport,
        Voucher
    }
}
