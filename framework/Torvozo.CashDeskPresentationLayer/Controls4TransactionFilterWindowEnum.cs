using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The controls of the sale filter window.</summary>
    [Flags]
    public enum Controls4TransactionFilterWindowEnum
    {
        None = 0,
        IndifferentNumber = 1,
        Number = 2,
        IndifferentAmount = 4,
        Amount = 8
    }
}
