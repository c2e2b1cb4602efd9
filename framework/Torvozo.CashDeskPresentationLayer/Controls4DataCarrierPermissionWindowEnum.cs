/*
 * Bit flags for the rows of the permission window; each value is a separate power of two, so rows
 * combine with | and are tested with &, and None selects no row.
 */
using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The controls of the permission action window.</summary>
    [Flags]
    public enum Controls4DataCarrierPermissionWindowEnum
    {
        None = 0,
        B2CCustomerSelection = 1,
        B2BCustomerSelection = 2,
        PriceCategorySelection = 4,
        ReloadingProductSelection = 8,
        ReloadingUnit = 16,
        PaylaterProductSelection = 32,
        PaylaterTimeOver = 64,
        PaylaterTimeReload = 128,
        FromDateTime = 256,
        CancellationPrice = 512,
        RefundProductSelection = 1024,
        RefundCredit = 2048
    }
}
