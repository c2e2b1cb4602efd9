using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The controls of the payment filter window: type, "any amount", amount, attribute, its value.</summary>
    [Flags]
    public enum Controls4PaymentTypeFilterWindowEnum
    {
        None = 0,
        FirstOneToOneControl = 1,
        SecondBooleanControl = 2,
        SecondNumericUpDownControl = 4,
        SecondOneToOneControl = 8,
        ThirdOneToOneControl = 16
    }
}
