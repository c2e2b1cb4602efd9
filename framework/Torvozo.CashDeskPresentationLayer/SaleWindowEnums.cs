using System;

namespace Torvozo.CashDeskPresentationLayer
{
    [Flags]
    public enum EnabledActions4AdditionalProductsControlEnum
    {
        None = 0,
        IncrementDecrementValues = 1,
        Edit = 2
    }

    [Flags]
    public enum EnabledActions4AdditionalProductWindowEnum
    {
        None = 0,
        FirstQuantity = 1,
        SecondQuantity = 2,
        UnitPrice = 4
    }

    [Flags]
    public enum EnabledActions4PaymentsWindowEnum
    {
        None = 0,
        AddPayment = 1,
        EditPayment = 2,
        DeletePayment = 4,
        ShowPaymentDetails = 8,
        AcceptAction = 16,
        CancelAction = 32
    }

    [Flags]
    public enum EnabledActions4MoneyWindowEnum
    {
        None = 0,
        ArbitraryPaymentAmount = 1,
        PredefinedPaymentAmounts = 2,
        OverageCorrection = 4,
        ShortageCorrection = 8
    }

    /// <summary>
    /// The kind of a money movement. The money window names them Payment, Disbursment and Correction, the cash
    /// desk In and Out: In and Out are the same values as Payment and Disbursment.
    /// </summary>
    [Flags]
    public enum MoneyMovementTypeEnum
    {
        None = 0,
        Payment = 1,
        In = Payment,
        Disbursment = 2,
        Out = Disbursment,
        Correction = 4,
        OpenCashDrawer = 8,
        NoSale = 16
    }

    public enum MoneyValidityEnum
    {
        OK,
        AmountIsZero
    }

    /// <summary>
    /// What a money window is opened for. The cash desk's Input and Output are the money window's InPayment and
    /// OutPayment; the float and stock variants are kinds of their own.
    /// </summary>
    public enum MoneyActionEnum
    {
        All,
        InPayment,
        Input = InPayment,
        OutPayment,
        Output = OutPayment,
        MoneyCorrection,
        OverageCorrection,
        ShortageCorrection,
        FloatInput,
        StockInput,
        FloatOutput,
        StockOutput
    }

    /// <summary>What a validity start window asks for.</summary>
    public enum DateTimeTypeEnum
    {
        Date,
        Time
    }
}
