using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Fields of the login window. The loader's older names share the value of the field they mean
    /// (PointOfSale = SaleProfileId, Password = UserPassword, UserName = User); CashDesk and Culture
    /// have no field of their own.
    /// </summary>
    [Flags]
    public enum Controls4LoginWindowEnum
    {
        LoginMode = 1,
        SaleProfileId = 2,
        SaleProfilePassword = 4,
        User = 8,
        UserPassword = 16,
        PointOfSale = SaleProfileId,
        Password = UserPassword,
        UserName = User,
        CashDesk = 32,
        Culture = 64
    }
}
