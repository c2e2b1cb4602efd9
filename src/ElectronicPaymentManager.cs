/*
 * Runs an electronic payment on the terminal and decides whether the payment operation stays in
 * the transaction. HandlePayment starts the payment, polls a pending one inside an abortable
 * waiting task, and reacts to the final status with message boxes. A busy terminal can have its
 * previous payment cancelled, after which the start is retried. When the operation is not kept,
 * the loop is left and the operation is removed inside a persistence bracket.
 */
using Torvozo.Application;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using System.Threading;
using System.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
  internal static class ElectronicPaymentManager
  {
    /// <summary>
    /// Each value's integer is the text number within domain 45, so reordering the values changes
    /// which text is shown.
    /// </summary>
    private enum LocalizationEnum : int
    {
      PaymentFailed,
      AskRemovePayment,
      PreviousPaymentPending,
      WaitPaymentTerminalTitle,
      WaitPaymentTerminalMessage
    }

    private const int _cLocalizationDomain = 45;//ElectronicPaymentDomain

    private static string FindMessage(LocalizationEnum localizationNumber)
    {
      return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName,
        _cLocalizationDomain, (int)localizationNumber);
    }

    /// <summary>
    /// Returns true when the operation is left in place: on a null result, status None, Success, a
    /// Yes answer after an abort or Cancel, or a BeginPersistence that fails. Returns false after
    /// the removal path has run.
    /// </summary>
    public static bool HandlePayment(PaymentsWindowManager paymentWindowManager, Context context,
      PaymentOperationView paymentOperation)
    {
      for (; ; )
      {
        var paymentResult = ElectronicPaymentServiceManager.MyInstance.StartPayment(
          context.Login, context.Shift, context.Transaction, paymentOperation);

        // A null result or status None is treated as needing no terminal handling, so the
        // operation is kept.
        if (paymentResult == null || paymentResult.Status == ElectronicPaymentStatusEnum.None)
        {
          return true;
        }

        string caption = paymentOperation.StringRepresentation + " " +
          CurrencyServiceManager.MyInstance.Format(paymentOperation.Amount,
            CurrencyServiceManager.MyInstance.GetMainCurrency(context.Login));

        bool paymentAborted = false;
        TorvoZo.Windows.Forms.AbortableTask.Worker abortWork = null;

        if (paymentResult.Status == ElectronicPaymentStatusEnum.Pending)
        {
          var abortableTask = new AbortableTask();
          abortableTask.WaitingFormIcon = paymentWindowManager.TitleIcon;
          abortableTask.WaitingFormCaption = caption;
          abortableTask.WaitingFormMessage =
            FindMessage(LocalizationEnum.WaitPaymentTerminalMessage);

          if (abortWork == null)
          {
            // The delegate assigns the captured paymentResult, so after the wait the outer code
            // sees the last status from the terminal. It keeps polling every 250 ms while the
            // result is null or still Pending.
            abortWork =
              delegate
              {
                for (; ; )
                {
                  paymentResult = ElectronicPaymentServiceManager.MyInstance.CheckPayment(
                    context.Login, context.Shift, context.Transaction, paymentOperation,
                    paymentResult);
                  
                  if (paymentResult != null && 
                    paymentResult.Status != ElectronicPaymentStatusEnum.Pending)
                  {
                    return;
                  }

                  Thread.Sleep(250);//wait one quarter of second before retry
                }
              };
          }
          
          // A true result leads to cancelling the payment at the terminal and asking the user. Yes
          // keeps the operation; any other answer falls through to removal.
          if (abortableTask.DoAbortableWork(abortWork, 0, false, true))
          {
            ElectronicPaymentServiceManager.MyInstance.CancelPayment(context.Login, context.Shift,
              context.Transaction, paymentResult);

            string failedQuestion = FindMessage(LocalizationEnum.PaymentFailed) + '\n' +
              FindMessage(LocalizationEnum.AskRemovePayment);
          
            var userAnswer = Torvozo.Application.HelperClass.ShowQuestionMessageBox(
              paymentWindowManager, failedQuestion, caption);

            if (userAnswer == StandardMessageBoxButtons.Yes)
            {
              return true;
            }
            else
            {
              paymentAborted = true;
            }
          }
        }

        if (paymentAborted)
        {
          break;
        }
        
        if (paymentResult.Status == ElectronicPaymentStatusEnum.Success)
        {
          return true;
        }

        if (paymentResult.Status == ElectronicPaymentStatusEnum.Fail)
        {
          Torvozo.Application.HelperClass.ShowWarningMessageBox(paymentWindowManager, 
            FindMessage(LocalizationEnum.PaymentFailed), paymentResult.Message);
          break;
        }

        // Cancel asks the same question as an abort, but uses the terminal's message as caption.
        // Only Yes keeps the operation.
        if (paymentResult.Status == ElectronicPaymentStatusEnum.Cancel)
        {
          string failedQuestion = FindMessage(LocalizationEnum.PaymentFailed) + '\n' +
            FindMessage(LocalizationEnum.AskRemovePayment);

          var userAnswer = Torvozo.Application.HelperClass.ShowQuestionMessageBox(
            paymentWindowManager, failedQuestion, paymentResult.Message);

          if (userAnswer != StandardMessageBoxButtons.Yes)
          {
            break;
          }

          return true;
        }

        // Busy means a previous payment is still pending. Answering No cancels it, and the loop
        // starts this payment again; any other answer goes to removal.
        if (paymentResult.Status == ElectronicPaymentStatusEnum.Busy)
        {
          var userAnswer = Torvozo.Application.HelperClass.ShowQuestionMessageBox(
            paymentWindowManager, FindMessage(LocalizationEnum.PreviousPaymentPending), caption);

          if (userAnswer != StandardMessageBoxButtons.No)
          {
            break;
          }

          //cancel previous payment and retry:
          ElectronicPaymentServiceManager.MyInstance.CancelPayment(context.Login, context.Shift,
            context.Transaction, paymentResult);
        }
        else
        {
          // Any other status, including one not handled above, leads to removal.
          break;
        }
      }

      // Removal is bracketed by BeginPersistence and EndPersistence. If the bracket cannot begin,
      // the operation is left in place and true is returned.
      var validationView = TransactionServiceManager.MyInstance.BeginPersistence(
        context.Login, context.Shift, context.Transaction);

      Torvozo.Application.HelperClass.ShowValidationViewMessage(paymentWindowManager, validationView);

      if (validationView != null && validationView.Value == false)
      {
        return true;
      }

      validationView = TransactionServiceManager.MyInstance.RemovePaymentOperation(
        context.Login, context.Shift, context.Transaction, paymentOperation);

      Torvozo.Application.HelperClass.ShowValidationViewMessage(paymentWindowManager, validationView);

      // EndPersistence receives true when the removal validated or returned no validation, and
      // false otherwise.
      validationView = TransactionServiceManager.MyInstance.EndPersistence(
        (validationView == null || validationView.Value));

      Torvozo.Application.HelperClass.ShowValidationViewMessage(paymentWindowManager, validationView);

      return false;
    }
  }
}
