/*
 * Obtains a data carrier and wraps it in a ReadDataCarrierExView, in one of two ways. For the scan
 * and reader media it picks a reading medium, without asking when only one exists and otherwise
 * through a list dialog titled from MediumTypeDisplay.MyInstanceForReading, and the data carrier
 * service then does the read with it. For the ID medium it asks the user for an ID, validates and
 * translates it through the service, and builds the view itself. The chosen medium is kept in a
 * static field across calls, and a wait cursor is shown until the method ends.
 */
using System;
using System.Windows.Forms;

using Torvozo.Services;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;

namespace Torvozo.CashDeskApplication
{
  internal static class DataCarrierHelperClass
  {
    /// <summary>
    /// Reading medium chosen by an earlier call and shared by all callers. The reader medium reuses
    /// it, so the choice is made once; the scan medium selects again on each call.
    /// </summary>
    private static AttributeView _readingMedium = null;

    /// <summary>
    /// Sets cancelledByUser when the user closes either dialog without OK. The context supplies
    /// login, shift, transaction and product operation to every service call. A medium value other
    /// than the three handled here returns a view that wraps null.
    /// </summary>
    internal static Torvozo.CashDeskServices.ReadDataCarrierExView ReadDataCarrier(TorvoZo.Windows.Forms.IWindowManager windowManager,
      Torvozo.CashDeskPresentationLayer.DataCarrierLoadingMediumEnum medium, Context context, out bool cancelledByUser)
    {
      cancelledByUser = false;

      if (windowManager == null)
      {
        throw new ArgumentNullException("windowManager");
      }

      // The previous cursor is saved so that the finally block can restore it even after an early
      // return or an exception from a service call.
      Cursor currentCursor = windowManager.Cursor;
      windowManager.Cursor = Cursors.WaitCursor;

      try
      {
        CashDeskServices.DataCarrierView dataCarrier = null;

        if (medium == DataCarrierLoadingMediumEnum.ScanDataCarrier ||
            medium == DataCarrierLoadingMediumEnum.DataCarrierReader)
        {
          // The reader medium queries the service only while no medium is cached; the scan medium
          // queries every time. If the returned list is null or empty, the cached medium keeps its
          // previous value and is passed on unchanged.
          if (medium == DataCarrierLoadingMediumEnum.ScanDataCarrier ||
              (medium == DataCarrierLoadingMediumEnum.DataCarrierReader && _readingMedium == null))
          {
            ListAttributeTypeView attributeType =
              CashDeskServices.DataCarrierServiceManager.MyInstance.GetReadingMedia(
              context.Login, context.Shift, context.Transaction, context.ProductOperation);

            if (attributeType != null && attributeType.List != null && attributeType.List.Length == 1)
            {
              //only one reading media => select it without asking the user:
              _readingMedium = new AttributeView(string.Empty, string.Empty, attributeType.Id,
                attributeType.List[0], 0);
            }
            else if (attributeType != null && attributeType.List != null && attributeType.List.Length > 0)
            {
              using (var manager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(attributeType))
              {
                using (var control = new Torvozo.PresentationLayer.ControlListData(manager))
                {
                  using (var secondaryWindowManager = new TorvoZo.Windows.Forms.SecondaryWindowManager())
                  {
                    secondaryWindowManager.TitleIcon = MediumTypeDisplay.MyInstanceForReading.Icon;
                    secondaryWindowManager.DefinitionImage = MediumTypeDisplay.MyInstanceForReading.Image;
                    secondaryWindowManager.DefinitionText = MediumTypeDisplay.MyInstanceForReading.GlossaryDefinition;
                    secondaryWindowManager.TitleText = MediumTypeDisplay.MyInstanceForReading.PluralText;
                    secondaryWindowManager.Size = Torvozo.PresentationLayer.PresentationLayerHelper.cSecondaryWindowBigSize;

                    Torvozo.PresentationLayer.PresentationLayerHelper.ShowSecondaryWindow(windowManager,
                      new TorvoZo.Windows.Forms.SecondaryWindowEventArgs(secondaryWindowManager, control));

                    // On OK the selected list item becomes the cached medium. A null selection
                    // still caches an AttributeView, holding a null item.
                    if (secondaryWindowManager.DialogResult == DialogResult.OK)
                    {
                      Torvozo.PresentationLayer.ListItem listItem =
                        (Torvozo.PresentationLayer.ListItem)manager.Value;

                      ListItemView listItemView = null;
                      if (listItem != null)
                      {
                        listItemView = new ListItemView(listItem.Id, listItem.Name);
                      }
                      _readingMedium = new AttributeView(string.Empty, string.Empty,
                        attributeType.Id, listItemView, 0);
                    }
                    else
                    {
                      cancelledByUser = true;
                    }
                  }
                }
              }
            }
          }
          // In this branch only the selection dialog sets this flag, and the wrapped null tells
          // the caller that no carrier was read.
          if (cancelledByUser)
          {
            //user cancelled operation:
            return new ReadDataCarrierExView(null);
          }
          return DataCarrierServiceManager.MyInstance.ReadDataCarrier(
            context.Login, context.Shift, context.Transaction, context.ProductOperation, _readingMedium);
        }
        else if (medium == DataCarrierLoadingMediumEnum.DataCarrierId)
        {
          using (var secondaryWindowManager = new DataCarrierIdWindowManager(context))
          {
            // Loops until the ID validates or the user cancels. A failed validation shows its
            // message and then reopens the dialog through the same window manager.
            for (bool retry = true; retry; )
            {
              // The default cursor is shown while the user types, and the wait cursor returns for
              // the service calls that follow.
              windowManager.Cursor = Cursors.Default;

              Torvozo.PresentationLayer.PresentationLayerHelper.ShowSecondaryWindow(windowManager,
                new TorvoZo.Windows.Forms.SecondaryWindowEventArgs(secondaryWindowManager, null));

              windowManager.Cursor = Cursors.WaitCursor;

              if (secondaryWindowManager.DialogResult == DialogResult.OK)
              {
                ValidationView validation =
                  DataCarrierServiceManager.MyInstance.ValidateDataCarrierId(
                  context.Login, context.Shift, context.Transaction, context.ProductOperation,
                  secondaryWindowManager.FirstTextBoxValue);

                Torvozo.Application.HelperClass.ShowValidationViewMessage(windowManager, validation);

                // A null validation counts as success, just like a true value.
                if (validation == null || validation.Value == true)
                {
                  //data carrier ID was OK
                  retry = false;

                  string dataCarrierName =
                    DataCarrierServiceManager.MyInstance.TranslateDataCarrierId(
                    context.Login, context.Shift, context.Transaction, context.ProductOperation,
                    secondaryWindowManager.FirstTextBoxValue);

                  // When the service gives no translation for the ID, the raw entered ID becomes
                  // the name, and the same string fills both constructor arguments.
                  if (string.IsNullOrEmpty(dataCarrierName))
                  {
                    dataCarrierName = secondaryWindowManager.FirstTextBoxValue;
                  }

                  dataCarrier = new CashDeskServices.DataCarrierView(
                    dataCarrierName,
                    dataCarrierName);
                }
              }
              else
              {
                retry = false;
                cancelledByUser = true;
              }
            }
          }
        }
        // Only the ID branch reaches this line. dataCarrier is still null when the user cancelled.
        return new ReadDataCarrierExView(dataCarrier);
      }
      finally
      {
        //restore cursor:
        windowManager.Cursor = currentCursor;
      }
    }
  }
}
