/*
 * Sets the cash desk's current selections for a sale and keeps the matching ids in
 * _currentContext.ProductOperation in step with them. The selections are the order payment being
 * settled, the B2B and B2C customers, and a chain of catalog, price, product, validity and
 * consumer categories. The category setters form a cascade: each stores its value, validates it
 * with the product-operation service and, if it is refused, tries the preferred value, then the
 * first listed value, then null, before passing on to the next setter. Changing the B2B customer
 * can restart that cascade from the catalog. Choosing a B2C customer can pick a B2B customer.
 * Settling an order payment wraps the shift update in a begin/end persistence pair and then clears
 * the customer for the next transaction.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using TorvoZo.Resources;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.TouchControls;

using Torvozo.PresentationLayer;
using Torvozo.Services;
using Torvozo.Application;
using Torvozo.ConfiguratorApplication;
using Torvozo.ConfiguratorApplication.Services;
using Torvozo.Internationalization;
using Torvozo.Helpers;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskApplication.Helpers;
using Torvozo.CRMApplication;

using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;

namespace Torvozo.CashDeskApplication
{
  internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
  {
    #region Private Methods
    #region Order Payment Controls
    /// <summary>
    /// Asks the user to choose between sending by mail and printing only, using a secondary window
    /// holding a two-item list. Returns false when the window is not confirmed with OK or no
    /// ListItem is selected. Otherwise it returns true, and withMail says whether the mail item was
    /// the one chosen.
    /// </summary>
    private bool ChoiceMailOrPrint(out bool withMail)
    {
      // An out parameter must be assigned on every path, so it starts as false; the cancel path
      // returns with this value.
      withMail = false;
     
      // The wait cursor is reset to Cursors.Default on both return paths, not to whatever cursor
      // was showing before.
      Cursor = Cursors.WaitCursor;
      using (TorvoZo.Windows.Forms.SecondaryWindowManager swm = new TorvoZo.Windows.Forms.SecondaryWindowManager())
      {
        swm.TitleIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Order");
        swm.DefinitionImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Order", 32, 32);
        swm.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionForMailOrPrint);
        swm.TitleText = FindMessage(LocalizationEnum.SingularTextForMailOrPrint);
        swm.Size = Torvozo.PresentationLayer.PresentationLayerHelper.cSecondaryWindowBigSize;

        // Mail, Print
        ListItemView mail = new ListItemView("Mail", FindMessage(LocalizationEnum.SendByMail));
        ListItemView print = new ListItemView("PrintOnly", FindMessage(LocalizationEnum.PrintOnly));

        ListItemView[] listAttributeTypeListItems = new ListItemView[] { mail, print };

        // A fresh GUID string gives this one-off list attribute type its own id on each call. The
        // two items, with print passed also as the third argument, make up the whole list the user
        // can pick from.
        ListAttributeTypeView listAttributeTypeView = new ListAttributeTypeView(System.Guid.NewGuid().ToString(), null, print, AttributeValueRestrictionsEnum.MandatoryForUpdate, listAttributeTypeListItems, false, false, null);

        // The control manager built from the list type is what later exposes the user's selection
        // through its Value property, so it must stay alive until the checks below have read it.
        using (IListDataControlManager listAttributeTypeViewControlManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(listAttributeTypeView))
        {
          using (ControlListData cld = new ControlListData(listAttributeTypeViewControlManager))
          {
            // The checks just after this call read swm.DialogResult and the manager's Value, so
            // they rely on the window having been shown and closed by the time this event returns.
            this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(swm, cld));

            // Three cases count as no choice: any result other than OK, a null value, or a value
            // that is not a ListItem. Each of them returns false with withMail still false.
            if (swm.DialogResult != System.Windows.Forms.DialogResult.OK || listAttributeTypeViewControlManager.Value == null || !(listAttributeTypeViewControlManager.Value is ListItem))
            {
              this.Cursor = Cursors.Default;
              return false;
            }

            // Only the selected item's Id is compared, with the Id given to the mail item
            // ("Mail"). Any other item, here the print-only one, leaves withMail false.
            if (((ListItem)listAttributeTypeViewControlManager.Value).Id == mail.Id)
              withMail = true;
          }
        }
        // The icon and bitmap returned by the resource accessor are disposed explicitly before the
        // window itself is disposed on the success path.
        swm.TitleIcon.Dispose();
        swm.DefinitionImage.Dispose();
        swm.Dispose();
      }
      this.Cursor = Cursors.Default;
      return true;
    }
    /// <summary>
    /// Settles an order payment in the current transaction. It checks and sets the B2B customer,
    /// sets the B2C customer, then runs the shift update inside begin/end persistence. On success
    /// it records the end-of-transaction label, clears the customer and starts ticket issuing. It
    /// returns false when the B2B check or persistence fails. It returns true when all of that
    /// succeeds, and also when orderPayment is null, in which case it does nothing but switch the
    /// cursor.
    /// </summary>
    private Boolean SetCurrent(OrderPaymentView orderPayment)
    {
      // The previous cursor is kept so that every exit, early or not, restores exactly what was
      // shown before.
      Cursor oldCursor = this.Cursor;
      this.Cursor = Cursors.WaitCursor;
      // Order Payment
      if (orderPayment != null)
      {
        B2CCustomerView b2cCustomerShortView = B2CCustomerServiceManager.MyInstance.GetB2CCustomerShortView(_currentContext.Login, orderPayment.B2CCustomerId);
        // The payment's short view supplies the ShortName used in both the result message and the
        // end label; when it is null, an empty name is used in both.
        ShortView orderPaymentShortView = OrderServiceManager.MyInstance.GetOrderPaymentShortView(_currentContext.Login, orderPayment.Id);

        // Customers
        B2CCustomerView b2cCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, orderPayment.B2CCustomerId);
        // When the B2C customer cannot be found, the whole B2B check and the B2B assignment are
        // skipped, and the code goes straight to setting the B2C customer.
        if (b2cCustomer != null)
        {
          B2BCustomerView b2bCustomer = null;
          // The B2B customer named on the payment itself takes priority; only when it has none is
          // the B2C customer's own B2B link used.
          if (!string.IsNullOrEmpty(orderPayment.B2BCustomerId))
            b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, orderPayment.B2BCustomerId);
          else
            b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, b2cCustomer.B2BCustomerId);

          // A missing B2B customer blocks the payment only when the Choice right comes back with
          // Value true, which is read here as "B2B customer mandatory". A null right, or a right
          // with Value false, lets the code go on with no B2B customer.
          if (b2bCustomer == null)
          {
            ValidationView b2bCustomerChoiceRight = B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.Choice);
            if (b2bCustomerChoiceRight != null && b2bCustomerChoiceRight.Value == true)// Mandatory
            {
              // The right is replaced by a failed ValidationView that carries the "B2B customer is
              // mandatory" message, so the shared helper shows that text instead of the right's
              // own message.
              b2bCustomerChoiceRight = new ValidationView(false, FindMessage(LocalizationEnum.B2BCustomerIsMandatory));
              Torvozo.Application.HelperClass.ShowValidationViewMessage(this, b2bCustomerChoiceRight);
              this.Cursor = oldCursor;
              return false;
            }
          }
          if (b2bCustomer != null) // Control
          {
            ValidationView b2bCustomerValidation = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, b2bCustomer);
            // The validation message is shown whatever its outcome; the method aborts only when
            // the result is non-null with Value false.
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, b2bCustomerValidation);
            if (b2bCustomerValidation != null && b2bCustomerValidation.Value == false)
            {
              this.Cursor = oldCursor;
              return false;
            }
          }

          // b2bCustomer can still be null here, which clears the transaction's B2B customer.
          // Passing true also reloads the invoice reports and reruns the category cascade from the
          // current catalog.
          this.SetCurrent(b2bCustomer, _currentContext, true);
        }

        // The B2C customer is fetched again rather than reusing b2cCustomer. The setter returns at
        // once if the product operation already holds this customer's id.
        this.SetCurrent(B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, orderPayment.B2CCustomerId));

        // Issuing
        ValidationView persistenceValidation = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistenceValidation);
        // A null ValidationView counts as success here and in every later check of this method.
        Boolean persistenceOk = (persistenceValidation == null || persistenceValidation.Value);

        if (persistenceOk)
        {
          // The shift is updated from the payment only when beginning persistence succeeded;
          // otherwise this step and its message are skipped.
          ValidationView shiftUpdateValidation = OrderServiceManager.MyInstance.UpdateShiftFromOrderPayment(_currentContext.Login,
                                                                                            _currentContext.Shift,
                                                                                            _currentContext.Transaction,
                                                                                            orderPayment);
          // The message text is the localized end label, a colon, a space and the payment's short
          // name, for example "<label>: <short name>".
          string customText = FindMessage(LocalizationEnum.OrderPaymentEndLabel)
                            + LocalizedText.Colon
                            + " "
                            + ((orderPaymentShortView != null) ? orderPaymentShortView.ShortName : string.Empty);
          Torvozo.Application.HelperClass.ShowValidationViewMessage(this, shiftUpdateValidation, customText);
          persistenceOk = persistenceOk && (shiftUpdateValidation == null || shiftUpdateValidation.Value);
        }

        // EndPersistence is always called once a begin was attempted, whether or not it succeeded,
        // and it receives the combined outcome so far. Its own result is then folded into
        // persistenceOk.
        persistenceValidation = TransactionServiceManager.MyInstance.EndPersistence(persistenceOk);
        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistenceValidation);
        persistenceOk = persistenceOk && (persistenceValidation == null || persistenceValidation.Value);

        // The B2B customer info is announced as changed on both the success and the failure path,
        // since the B2B customer may have been set above either way.
        this.OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));

        if (!persistenceOk)
        {
          // On failure, the B2C and then the B2B customer are reset to their preferred values
          // before returning false.
          this.UpdateContextWithPreferredData(PreferredDataEnum.B2CCustomer);
          this.UpdateContextWithPreferredData(PreferredDataEnum.B2BCustomer);
          this.Cursor = oldCursor;
          return false;
        }

        // Transaction
        if (persistenceOk)
        {
          // The label is replaced when a B2C customer exists and appended to otherwise. With a
          // customer whose StringRepresentation is "<customer>" and short name "<short>", the
          // result is " - <customer> - <label> (<short>)".
          if (b2cCustomer != null)
            this._endOrderTransactionLabel = " - " + b2cCustomer.StringRepresentation;

          this._endOrderTransactionLabel += " - " + FindMessage(LocalizationEnum.OrderPaymentEndLabel)
                                          + " (" + ((orderPaymentShortView != null) ? orderPaymentShortView.ShortName : string.Empty) + ")";
        }

        // The end-of-transaction flag and the finished transaction are kept before the customer is
        // cleared and issuing begins, so the finished sale can still be shown afterwards.
        this._showTransactionEnd = true;
        _lastTransaction = _currentContext.Transaction;

        // The operations shown are refreshed from the transaction data while the finished
        // transaction is still current.
        this.UpdateOperationsToShowWithTransactionData();

        // Next Transaction
        this.SetCurrent((B2CCustomerView)null);

        // Ticket issuing starts for the finished context, and _waitIssuingDoneNewTransaction then
        // marks that a new transaction is waiting for issuing to finish.
        IssuingManager.StartTransactionTicketsIssuing(_currentContext, false);
        _waitIssuingDoneNewTransaction = true;
      }

      this.Cursor = oldCursor;
      return true; // Done
    }
    #endregion
    #region B2B Customer
    /// <summary>
    /// Assigns the transaction's B2B customer through the service and keeps _b2bCustomer matching
    /// what the transaction ends up holding. The first test skips all work when nothing would
    /// change: either both are null and the transaction has no B2B id, or the argument, the field
    /// and the transaction all share the same non-empty id.
    /// </summary>
    void SetCurrent(B2BCustomerView b2bCustomer, Context context, Boolean withOtherDimensionsUpdate)
    {
      // B2B Customer
      // Special B2B Customer - empty ( no B2B, Choice )
      if (((b2bCustomer == null) && (_b2bCustomer == null) && string.IsNullOrEmpty(context.Transaction.B2BCustomerId)) ||
           // B2B Customer
           ((b2bCustomer != null) && (!string.IsNullOrEmpty(b2bCustomer.Id)) &&
            (_b2bCustomer != null) && (b2bCustomer.Id == _b2bCustomer.Id) &&
            (b2bCustomer.Id == context.Transaction.B2BCustomerId)))
        return;

      _b2bCustomer = b2bCustomer;
      // The service receives the requested customer and may store a different id on the
      // transaction, or none, so the field is rebuilt from the transaction right after this call.
      B2BCustomerServiceManager.MyInstance.SetTransactionB2BCustomer(context.Login, context.Shift, context.Transaction, context.ProductOperation, _b2bCustomer);
      // An empty or null transaction id leaves the field null. Otherwise the customer is fetched
      // again by the stored id, using _currentContext.Login rather than the login of the context
      // passed in.
      if (context.Transaction.B2BCustomerId == null || context.Transaction.B2BCustomerId == string.Empty)
        _b2bCustomer = null;
      else
        _b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, context.Transaction.B2BCustomerId);

      OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));

      // The current operation's order voucher is refreshed after every actual B2B change, whether
      // or not the other dimensions are updated.
      this.UpdateCurrentOperationOrderVoucher();
  
      // When requested, the invoice reports for the end of the transaction are reloaded and
      // on-demand invoicing is reset. ChangePriceCategoryForFlexible is raised so that the
      // price-category step of the cascade takes the preferred category rather than the stored
      // one. The cascade then reruns from the current catalog and ends with a product update.
      if (withOtherDimensionsUpdate)
      {
        this._invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
        this._invoiceOnDemand = false;
        ChangePriceCategoryForFlexible = true;
        SetCurrent(_catalog, true);
      }
    }
    /// <summary>
    /// Assigns the B2C customer to the current product operation, or clears it when given null or a
    /// customer without an id. It returns at once when the requested customer already matches the
    /// operation's id. Whenever it gets past the customer checks, it ends by storing the preferred
    /// family and updating the current operation. It refreshes the action pad only when the
    /// customer actually changed.
    /// </summary>
    private void SetCurrent(B2CCustomerView b2cCustomer)
    {
      // Special B2C Customer - empty
      if (((b2cCustomer == null) && string.IsNullOrEmpty(_currentContext.ProductOperation.B2CCustomerId)) ||
           // B2C Customer
           ((b2cCustomer != null) && (!string.IsNullOrEmpty(b2cCustomer.Id)) &&
            (b2cCustomer.Id == _currentContext.ProductOperation.B2CCustomerId)))
        return;

      // Set only on the two paths that really change the customer id, so that a refused customer
      // does not redraw the action pad.
      Boolean needToRefreshActionPad = false;
      // B2C Customer
      if ((b2cCustomer != null) &&
          (!string.IsNullOrEmpty(b2cCustomer.Id)))
      {
             // With B2B disabled, a customer linked to a B2B customer other than the transaction's
             // is refused with an information box. This includes a transaction with no B2B id at
             // all, since any non-empty link differs from that. The return skips the family and
             // operation updates at the end.
             if (_b2bEnabled == false)
             {
                        if (string.IsNullOrEmpty(b2cCustomer.B2BCustomerId) == false && b2cCustomer.B2BCustomerId != _currentContext.Transaction.B2BCustomerId) 
                        {
                            this.OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.B2BCustomersAreNotCompatible),
                                                                              ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                                                                              StandardMessageBoxButtons.OK, StandardMessageBoxIcon.Information));

                            return;
                        }
             }
             else
             {
                 // With B2B enabled, a linked B2B customer must pass validation before the B2C
                 // customer can be taken. A customer with no link skips this check. A failure
                 // shows its message and returns without touching anything.
                 if (string.IsNullOrEmpty(b2cCustomer.B2BCustomerId) == false)
                 {
                     B2BCustomerView b2b = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, b2cCustomer.B2BCustomerId);
                     ValidationView vw = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, b2b);
                     if (vw != null && vw.Value == false)
                     {
                         Torvozo.Application.HelperClass.ShowValidationViewMessage(this, vw);
                         return;
                     }
                 }
             }

             


             //If it has passed the B2B comtrol, it can assign the B2Ccustomer
             ValidationView validationView = B2CCustomerServiceManager.MyInstance.ValidateB2CCustomer(_currentContext.Login,
                                                                                                      _currentContext.Shift,
                                                                                                      _currentContext.Transaction,
                                                                                                      _currentContext.ProductOperation,
                                                                                                      b2cCustomer);
                    
             Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);                                                   
             // Only a non-null result with Value false refuses the customer. A refused customer
             // leads to a call with null, which clears the current id if one is set and otherwise
             // returns at once.
             if (validationView == null || validationView.Value)
             {
                 _b2cCustomer = b2cCustomer;
                 // The id is written into the product operation before the B2B lookup and the
                 // price-category check, because both services receive the product operation and
                 // depend on the new customer.
                 _currentContext.ProductOperation.B2CCustomerId = _b2cCustomer.Id;
                 needToRefreshActionPad = true;
                 this.OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationData4thLine"));

                 // B2B Customer
                 B2BCustomerView[] b2bCustomers = B2BCustomerServiceManager.MyInstance.GetB2BCustomers(_currentContext.Login,
                                                                                                       _currentContext.Shift,
                                                                                                       _currentContext.Transaction,
                                                                                                       _currentContext.ProductOperation);
                 // No B2B candidate clears the B2B customer. Exactly one non-null candidate whose
                 // id equals the customer's own B2B link is selected. In every other case, such as
                 // two candidates or a single unlinked one, the B2B customer is left as it was.
                 if (b2bCustomers == null || b2bCustomers.Length == 0)
                   this.SetCurrent((B2BCustomerView)null, _currentContext, true);
                 else if ((b2bCustomers != null && b2bCustomers.Length == 1 && b2bCustomers[0] != null) && // Only one B2B
                          (_b2cCustomer.B2BCustomerId == b2bCustomers[0].Id)) // Same link (same as b2c link)
                   this.SetCurrent(b2bCustomers[0], _currentContext, true);

                 // PriceCategory
                 ValidationView validationVw = ProductOperationServiceManager.MyInstance.ValidatePriceCategory(_currentContext.Login,
                                                                                                               _currentContext.Shift,
                                                                                                               _currentContext.Transaction,
                                                                                                               _currentContext.ProductOperation,
                                                                                                               _priceCategory);
                 // The current price category is checked again against the new customer. Nothing
                 // is changed while it stays valid.
                 if (validationVw != null && validationVw.Value == false)
                 {
                   PriceCategoryView[] priceCategories2 = ProductOperationServiceManager.MyInstance.GetPriceCategories(_currentContext.Login,
                                                                                                                       _currentContext.Shift,
                                                                                                                       _currentContext.Transaction,
                                                                                                                       _currentContext.ProductOperation);
                   // When some price categories are available, only the preferred price category
                   // is applied. A null list also resets the data carrier mode. An empty array
                   // applies neither, and the product is refreshed in all three cases.
                   if (priceCategories2 != null && priceCategories2.Length > 0)
                     this.UpdateContextWithPreferredData(PreferredDataEnum.PriceCategory);
                   else if (priceCategories2 == null)
                     this.UpdateContextWithPreferredData(PreferredDataEnum.PriceCategory | PreferredDataEnum.DataCarrierMode);

                   this.UpdateProductFromCategories();
                 }
             }
             else
                 this.SetCurrent((B2CCustomerView)null); // Refuse                                            
      }
      else if (!string.IsNullOrEmpty(_currentContext.ProductOperation.B2CCustomerId))
      {
        // This clearing branch runs only when the operation still held a customer id; the id
        // becomes an empty string, not null.
        _b2cCustomer = null;
        _currentContext.ProductOperation.B2CCustomerId = string.Empty;
        needToRefreshActionPad = true;
        this.OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationData4thLine"));

        // The data carrier mode goes back to its preferred value once no customer is set.
        this.UpdateContextWithPreferredData(PreferredDataEnum.DataCarrierMode);

        ValidationView validationVw = ProductOperationServiceManager.MyInstance.ValidatePriceCategory(_currentContext.Login,
                                                                                                      _currentContext.Shift,
                                                                                                      _currentContext.Transaction,
                                                                                                      _currentContext.ProductOperation,
                                                                                                      _priceCategory);
        // After clearing, a price category that is no longer valid is replaced by the preferred
        // one and the product is refreshed.
        if (validationVw != null && validationVw.Value == false)
        {
          this.UpdateContextWithPreferredData(PreferredDataEnum.PriceCategory);
          this.UpdateProductFromCategories();
        }
      }
      
      // The preferred family is looked up and then stored again for the current customer, which
      // may be null after clearing. The resulting message is shown.
      FamilyView preferredFamilyView = B2CCustomerServiceManager.MyInstance.GetPreferredFamily(_currentContext.Login, _b2cCustomer);
      ValidationView preferredFamilyValidation = B2CCustomerServiceManager.MyInstance.SetPreferredFamily(_currentContext.Login,
                                                                                     _b2cCustomer,
                                                                                     (preferredFamilyView != null) ? preferredFamilyView.Id : null);
      Torvozo.Application.HelperClass.ShowValidationViewMessage(this, preferredFamilyValidation);

      if (_b2cCustomer != null)
      {
        // When the customer's FamilyId differs from the preferred family's id (null when there is
        // none), the customer is fetched again so the field holds the stored family.
        if (_b2cCustomer.FamilyId != ((preferredFamilyView != null) ? preferredFamilyView.Id : null))
        {
          _b2cCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, _b2cCustomer.Id);
        }
      }

      // The current operation is updated on every path that gets this far, even when nothing
      // changed, such as when a customer was refused.
      this.UpdateCurrentOperation();

      // The action pad is redrawn only when a customer was set or cleared.
      if (needToRefreshActionPad)
      {
        this.UpdateActionPad();
      }
    }
    /// <summary>
    /// First step of the category cascade. It stores the catalog and its id, with an empty string
    /// for none. If validation refuses it, the code tries the preferred catalog, then the first
    /// listed catalog, then null, recursing with whichever is accepted. The step then hands over to
    /// the price-category step with the stored price category. For example, if catalog A is
    /// refused, the preferred B is refused and the list starts with C which is accepted, the calls
    /// run A then C, and C continues the cascade.
    /// </summary>
    private void SetCurrent(CatalogView catalog, Boolean withCurrentOperationUpdate)
    {
      _catalog = catalog;
      // Stored as an empty string rather than null when there is no catalog or it has no id, as
      // every setter in the cascade does for its own id.
      _currentContext.ProductOperation.CatalogId = (_catalog == null || string.IsNullOrEmpty(_catalog.Id)) ? string.Empty : _catalog.Id;

      if (_catalog != null)
      {
        ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateCatalog(_currentContext.Login,
                                                                                                  _currentContext.Shift,
                                                                                                  _currentContext.Transaction,
                                                                                                  _currentContext.ProductOperation,
                                                                                                  _catalog);
        // Only a non-null result with Value false counts as a refusal. The candidate's id is
        // written into the product operation before it is validated, because validation receives
        // the product operation as well.
        if (validationView != null && validationView.Value == false)
        {
          CatalogView catalog2 = ProductOperationServiceManager.MyInstance.GetPreferredCatalog(_currentContext.Login,
                                                                                               _currentContext.Shift,
                                                                                               _currentContext.Transaction,
                                                                                               _currentContext.ProductOperation);
          _currentContext.ProductOperation.CatalogId = (catalog2 == null || string.IsNullOrEmpty(catalog2.Id)) ? string.Empty : catalog2.Id;

          validationView = ProductOperationServiceManager.MyInstance.ValidateCatalog(_currentContext.Login,
                                                                                     _currentContext.Shift,
                                                                                     _currentContext.Transaction,
                                                                                     _currentContext.ProductOperation,
                                                                                     catalog2);
          // The preferred catalog is refused too, so the first listed catalog is the last
          // candidate before falling back to none.
          if (validationView != null && validationView.Value == false)
          {
            CatalogView[] catalogs = ProductOperationServiceManager.MyInstance.GetCatalogs(_currentContext.Login,
                                                                                           _currentContext.Shift,
                                                                                           _currentContext.Transaction,
                                                                                           _currentContext.ProductOperation);
            if (catalogs != null && catalogs.Length > 0)
            {
              _currentContext.ProductOperation.CatalogId = (catalogs[0] == null || string.IsNullOrEmpty(catalogs[0].Id)) ? string.Empty : catalogs[0].Id;

              validationView = ProductOperationServiceManager.MyInstance.ValidateCatalog(_currentContext.Login,
                                                                                         _currentContext.Shift,
                                                                                         _currentContext.Transaction,
                                                                                         _currentContext.ProductOperation,
                                                                                         catalogs[0]);
              // An accepted first catalog is set through a recursive call, which stores it,
              // validates it once more and continues the cascade from there.
              if (validationView == null || validationView.Value)
              {
                this.SetCurrent(catalogs[0], withCurrentOperationUpdate);
                return;
              }
            }

            // With no accepted candidate, the recursive call with null stores an empty id, skips
            // validation and moves on to the price category.
            this.SetCurrent((CatalogView)null, withCurrentOperationUpdate);
            return;
          }

          // The accepted preferred catalog, which may be null, goes through the same recursive
          // call so that the field and the id are both updated from it.
          this.SetCurrent(catalog2, withCurrentOperationUpdate);
          return;
        }
      }

      // The price category is not a new choice here: the stored one is passed on to be checked
      // against the catalog just set.
      this.SetCurrent(_priceCategory, withCurrentOperationUpdate);
    }
    /// <summary>
    /// Second step of the cascade, with the same preferred, then first-listed, then null fallback
    /// as the catalog step. It hands over to the product-category step with the stored product
    /// category.
    /// </summary>
    private void SetCurrent(PriceCategoryView priceCategory, Boolean withCurrentOperationUpdate)
    {
      // The flag is used once: the preferred price category replaces the argument, and the flag is
      // cleared before any recursion. Without the reset, every fallback call below would again
      // throw away its own argument.
      if (ChangePriceCategoryForFlexible)
      {
        _priceCategory = ProductOperationServiceManager.MyInstance.GetPreferredPriceCategory(_currentContext.Login,
                                                                                             _currentContext.Shift,
                                                                                             _currentContext.Transaction,
                                                                                             _currentContext.ProductOperation);
        ChangePriceCategoryForFlexible = false;
      }
      else
        _priceCategory = priceCategory;

      // The chosen category's id, or an empty string, is written before validation, because the
      // validation reads the product operation.
      _currentContext.ProductOperation.PriceCategoryId = (_priceCategory == null || string.IsNullOrEmpty(_priceCategory.Id)) ? string.Empty : _priceCategory.Id;

      if (_priceCategory != null)
      {
        ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidatePriceCategory(_currentContext.Login,
                                                                                                        _currentContext.Shift,
                                                                                                        _currentContext.Transaction,
                                                                                                        _currentContext.ProductOperation,
                                                                                                        _priceCategory);
        // A refused price category leads to trying the preferred one, with its id written into the
        // product operation before it is validated.
        if (validationView != null && validationView.Value == false)
        {
          PriceCategoryView priceCategory2 = ProductOperationServiceManager.MyInstance.GetPreferredPriceCategory(_currentContext.Login,
                                                                                                                 _currentContext.Shift,
                                                                                                                 _currentContext.Transaction,
                                                                                                                 _currentContext.ProductOperation);
          _currentContext.ProductOperation.PriceCategoryId = (priceCategory2 == null || string.IsNullOrEmpty(priceCategory2.Id)) ? string.Empty : priceCategory2.Id;

          validationView = ProductOperationServiceManager.MyInstance.ValidatePriceCategory(_currentContext.Login,
                                                                                           _currentContext.Shift,
                                                                                           _currentContext.Transaction,
                                                                                           _currentContext.ProductOperation,
                                                                                           priceCategory2);
          // When the preferred category is refused as well, the first listed price category is
          // tried next; an empty or null list goes straight to null.
          if (validationView != null && validationView.Value == false)
          {
            PriceCategoryView[] priceCategories = ProductOperationServiceManager.MyInstance.GetPriceCategories(_currentContext.Login,
                                                                                                               _currentContext.Shift,
                                                                                                               _currentContext.Transaction,
                                                                                                               _currentContext.ProductOperation);
            if (priceCategories != null && priceCategories.Length > 0)
            {
              _currentContext.ProductOperation.PriceCategoryId = (priceCategories[0] == null || string.IsNullOrEmpty(priceCategories[0].Id)) ? string.Empty : priceCategories[0].Id;

              validationView = ProductOperationServiceManager.MyInstance.ValidatePriceCategory(_currentContext.Login,
                                                                                               _currentContext.Shift,
                                                                                               _currentContext.Transaction,
                                                                                               _currentContext.ProductOperation,
                                                                                               priceCategories[0]);
              // An accepted first category is applied through recursion, which validates it again
              // and continues to the product category.
              if (validationView == null || validationView.Value)
              {
                this.SetCurrent(priceCategories[0], withCurrentOperationUpdate);
                return;
              }
            }

            // With no accepted price category, the recursive call with null stores an empty id and
            // moves on without validating.
            this.SetCurrent((PriceCategoryView)null, withCurrentOperationUpdate);
            return;
          }

          // The accepted preferred category is applied through recursion, since only that call
          // stores it in the field.
          this.SetCurrent(priceCategory2, withCurrentOperationUpdate);
          return;
        }
      }

      // The stored product category is passed on unchanged to be checked against the new price
      // category.
      this.SetCurrent(_productCategory, withCurrentOperationUpdate);
    }
    /// <summary>
    /// Third step of the cascade, repeating the store, validate and fallback pattern for the
    /// product category. It hands over to the validity-category step with the stored validity
    /// category.
    /// </summary>
    private void SetCurrent(ProductCategoryView productCategory, Boolean withCurrentOperationUpdate)
    {
      _productCategory = productCategory;
      _currentContext.ProductOperation.ProductCategoryId = (_productCategory == null || string.IsNullOrEmpty(_productCategory.Id)) ? string.Empty : _productCategory.Id;

      if (_productCategory != null)
      {
        ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateProductCategory(_currentContext.Login,
                                                                                                             _currentContext.Shift,
                                                                                                             _currentContext.Transaction,
                                                                                                             _currentContext.ProductOperation,
                                                                                                             _productCategory);
        // A refused product category leads to trying the preferred one. Its id goes into the
        // product operation before it is validated.
        if (validationView != null && validationView.Value == false)
        {
          ProductCategoryView productCategory2 = ProductOperationServiceManager.MyInstance.GetPreferredProductCategory(_currentContext.Login,
                                                                                                                       _currentContext.Shift,
                                                                                                                       _currentContext.Transaction,
                                                                                                                       _currentContext.ProductOperation);
          _currentContext.ProductOperation.ProductCategoryId = (productCategory2 == null || string.IsNullOrEmpty(productCategory2.Id)) ? string.Empty : productCategory2.Id;


          validationView = ProductOperationServiceManager.MyInstance.ValidateProductCategory(_currentContext.Login,
                                                                                             _currentContext.Shift,
                                                                                             _currentContext.Transaction,
                                                                                             _currentContext.ProductOperation,
                                                                                             productCategory2);
          // With the preferred category also refused, the first listed product category is the
          // final candidate before none.
          if (validationView != null && validationView.Value == false)
          {
            ProductCategoryView[] productCategories = ProductOperationServiceManager.MyInstance.GetProductCategories(_currentContext.Login,
                                                                                                                     _currentContext.Shift,
                                                                                                                     _currentContext.Transaction,
                                                                                                                     _currentContext.ProductOperation);
            if (productCategories != null && productCategories.Length > 0)
            {
              _currentContext.ProductOperation.ProductCategoryId = (productCategories[0] == null || string.IsNullOrEmpty(productCategories[0].Id)) ? string.Empty : productCategories[0].Id;

              validationView = ProductOperationServiceManager.MyInstance.ValidateProductCategory(_currentContext.Login,
                                                                                                 _currentContext.Shift,
                                                                                                 _currentContext.Transaction,
                                                                                                 _currentContext.ProductOperation,
                                                                                                 productCategories[0]);
              // An accepted first category is applied through recursion, which continues the
              // cascade from it.
              if (validationView == null || validationView.Value)
              {
                SetCurrent(productCategories[0], withCurrentOperationUpdate);
                return;
              }
            }

            // No acceptable product category leaves an empty id and continues to the validity
            // category.
            this.SetCurrent((ProductCategoryView)null, withCurrentOperationUpdate);
            return;
          }


          // The accepted preferred product category is stored through the recursive call.
          this.SetCurrent(productCategory2, withCurrentOperationUpdate);
          return;
        }
      }

      // The stored validity category is checked next, against the product category just settled.
      this.SetCurrent(_validityCategory, withCurrentOperationUpdate);
    }
    /// <summary>
    /// Fourth step of the cascade, with the same fallback order for the validity category. It hands
    /// over to the consumer-category step with the stored consumer category.
    /// </summary>
    private void SetCurrent(ValidityCategoryView validityCategory, Boolean withCurrentOperationUpdate)
    {
      _validityCategory = validityCategory;
      _currentContext.ProductOperation.ValidityCategoryId = (_validityCategory == null || string.IsNullOrEmpty(_validityCategory.Id)) ? string.Empty : _validityCategory.Id;

      if (_validityCategory != null)
      {
        ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateValidityCategory(_currentContext.Login,
                                                                                                             _currentContext.Shift,
                                                                                                             _currentContext.Transaction,
                                                                                                             _currentContext.ProductOperation,
                                                                                                             _validityCategory);
        // A refused validity category leads to trying the preferred one, whose id is written into
        // the product operation before it is validated.
        if (validationView != null && validationView.Value == false)
        {
          ValidityCategoryView validityCategory2 = ProductOperationServiceManager.MyInstance.GetPreferredValidityCategory(_currentContext.Login,
                                                                                                                          _currentContext.Shift,
                                                                                                                          _currentContext.Transaction,
                                                                                                                          _currentContext.ProductOperation);
          _currentContext.ProductOperation.ValidityCategoryId = (validityCategory2 == null || string.IsNullOrEmpty(validityCategory2.Id)) ? string.Empty : validityCategory2.Id;

          validationView = ProductOperationServiceManager.MyInstance.ValidateValidityCategory(_currentContext.Login,
                                                                                              _currentContext.Shift,
                                                                                              _currentContext.Transaction,
                                                                                              _currentContext.ProductOperation,
                                                                                              validityCategory2);
          // If that is refused as well, the first listed validity category is tried; a null or
          // empty list goes straight to none.
          if (validationView != null && validationView.Value == false)
          {
            ValidityCategoryView[] validityCategories = ProductOperationServiceManager.MyInstance.GetValidityCategories(_currentContext.Login,
                                                                                                                        _currentContext.Shift,
                                                                                                                        _currentContext.Transaction,
                                                                                                                        _currentContext.ProductOperation);
            if (validityCategories != null && validityCategories.Length > 0)
            {
              _currentContext.ProductOperation.ValidityCategoryId = (validityCategories[0] == null || string.IsNullOrEmpty(validityCategories[0].Id)) ? string.Empty : validityCategories[0].Id;

              validationView = ProductOperationServiceManager.MyInstance.ValidateValidityCategory(_currentContext.Login,
                                                                                                  _currentContext.Shift,
                                                                                                  _currentContext.Transaction,
                                                                                                  _currentContext.ProductOperation,
                                                                                                  validityCategories[0]);
              // An accepted first validity category is applied through recursion, which validates
              // it again and continues.
              if (validationView == null || validationView.Value)
              {
                SetCurrent(validityCategories[0], withCurrentOperationUpdate);
                return;
              }
            }

            // No acceptable validity category stores an empty id and moves on to the consumer
            // category.
            this.SetCurrent((ValidityCategoryView)null, withCurrentOperationUpdate);
            return;
          }

          // The accepted preferred validity category is stored through recursion.
          this.SetCurrent(validityCategory2, withCurrentOperationUpdate);
          return;
        }
      }

      // The stored consumer category is checked last, against the validity category just settled.
      this.SetCurrent(_consumerCategory, withCurrentOperationUpdate);
    }
    /// <summary>
    /// Last step of the cascade, with the same fallback order for the consumer category. Only this
    /// step acts on withCurrentOperationUpdate; every earlier step just passes it along.
    /// </summary>
    private void SetCurrent(ConsumerCategoryView consumerCategory, Boolean withCurrentOperationUpdate)
    {
      _consumerCategory = consumerCategory;
      _currentContext.ProductOperation.ConsumerCategoryId = (_consumerCategory == null || string.IsNullOrEmpty(_consumerCategory.Id)) ? string.Empty : _consumerCategory.Id;

      if (_consumerCategory != null)
      {
        ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateConsumerCategory(_currentContext.Login,
                                                                                                            _currentContext.Shift,
                                                                                                            _currentContext.Transaction,
                                                                                                            _currentContext.ProductOperation,
                                                                                                            _consumerCategory);
        // A refused consumer category leads to trying the preferred one, whose id goes into the
        // product operation before it is validated.
        if (validationView != null && validationView.Value == false)
        {
          ConsumerCategoryView consumerCategory2 = ProductOperationServiceManager.MyInstance.GetPreferredConsumerCategory(_currentContext.Login,
                                                                                                                          _currentContext.Shift,
                                                                                                                          _currentContext.Transaction,
                                                                                                                          _currentContext.ProductOperation);
          _currentContext.ProductOperation.ConsumerCategoryId = (consumerCategory2 == null || string.IsNullOrEmpty(consumerCategory2.Id)) ? string.Empty : consumerCategory2.Id;

          validationView = ProductOperationServiceManager.MyInstance.ValidateConsumerCategory(_currentContext.Login,
                                                                                              _currentContext.Shift,
                                                                                              _currentContext.Transaction,
                                                                                              _currentContext.ProductOperation,
                                                                                              consumerCategory2);
          // When the preferred category is refused too, the first listed consumer category is the
          // final candidate.
          if (validationView != null && validationView.Value == false)
          {
            ConsumerCategoryView[] consumerCategories = ProductOperationServiceManager.MyInstance.GetConsumerCategories(_currentContext.Login,
                                                                                                                        _currentContext.Shift,
                                                                                                                        _currentContext.Transaction,
                                                                                                                        _currentContext.ProductOperation);
            if (consumerCategories != null && consumerCategories.Length > 0)
            {
              _currentContext.ProductOperation.ConsumerCategoryId = (consumerCategories[0] == null || string.IsNullOrEmpty(consumerCategories[0].Id)) ? string.Empty : consumerCategories[0].Id;

              validationView = ProductOperationServiceManager.MyInstance.ValidateConsumerCategory(_currentContext.Login,
                                                                                                  _currentContext.Shift,
                                                                                                  _currentContext.Transaction,
                                                                                                  _currentContext.ProductOperation,
                                                                                                  consumerCategories[0]);
              // An accepted first consumer category is applied through recursion, which reaches
              // the product update below.
              if (validationView == null || validationView.Value)
              {
                SetCurrent(consumerCategories[0], withCurrentOperationUpdate);
                return;
              }
            }

            // No acceptable consumer category stores an empty id and still ends the cascade
            // through the null call.
            this.SetCurrent((ConsumerCategoryView)null, withCurrentOperationUpdate);
            return;
          }

          // The accepted preferred consumer category is stored through the recursive call, which
          // then performs the product update if one was requested.
          this.SetCurrent(consumerCategory2, withCurrentOperationUpdate);
          return;
        }
      }

      // The product is rebuilt from the settled categories only at the end of the chain, and only
      // when the caller asked for it. The inner recursive calls reach this point too, but the
      // calls that made them return right after, so the update is not repeated.
      if (withCurrentOperationUpdate)
      {
        this.UpdateProductFromCategories();
      }
    }
    #endregion
    #endregion
  }
}
