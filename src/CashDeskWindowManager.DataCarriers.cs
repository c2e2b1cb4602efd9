/*
 * Reads a data carrier (card) through a reader and applies it to the cash desk. One path returns
 * an order pad for the card's B2C customer. Another selects that customer and copies transaction
 * and product operation data from the carrier between BeginPersistence and EndPersistence, then
 * adds the carrier's product operations. The partial class also shows the data carrier view window
 * and remembers the last selected id per object kind. It recycles carriers either in one service
 * call or in a loop. In that loop a waiting-form worker and the UI thread pass control back and
 * forth through shared recycling fields.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TorvoZo.Resources;
using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.GridControls;

using Torvozo.Internationalization;
using Torvozo.Helpers;
using Torvozo.Services;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.Services.LoginView;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CRMApplication;
using Torvozo.Application;
using Torvozo.PresentationLayer;

namespace Torvozo.CashDeskApplication
{
	internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
	{
		/// <summary>
		/// Returns an order pad for the B2C customer linked to the card read now, or null when the
		/// read is cancelled or invalid, when customer selection is not allowed, or when no
		/// customer is linked. The saved cursor is put back on every return path.
		/// </summary>
		private OrderObjectPadWindowManager ReadAndSelectOrderOfCardOwner()
		{
			// Set wait cursor.
			Cursor actualCursor = Cursor;
			Cursor = Cursors.WaitCursor;

			bool cancelledByUser;

			// Read updated Data Carrier object,
			ReadDataCarrierExView readDataCarrierExView =
				DataCarrierHelperClass.ReadDataCarrier(this,
					DataCarrierLoadingMediumEnum.Reader,
					_currentContext, out cancelledByUser);

			// A read that yields a carrier without an Id counts as invalid, just like a null
			// result.
			if (cancelledByUser ||
				readDataCarrierExView == null ||
				readDataCarrierExView.DataCarrier == null ||
				string.IsNullOrEmpty(readDataCarrierExView.DataCarrier.Id))
			{
				// The cursor goes back to default before any message box is shown, and the saved
				// cursor is restored just before returning.
				Cursor = Cursors.Default;

				// A user cancel returns silently; only reader failures produce a message.
				if (!cancelledByUser)
				{
					string message;

					// The reader's own error text wins; the localized InvalidDataCarrier text is
					// used only when it gives none.
					if (readDataCarrierExView != null &&
						!string.IsNullOrEmpty(readDataCarrierExView.ErrorMessage))
					{
						message = readDataCarrierExView.ErrorMessage;
					}
					else
					{
						message = FindMessage(LocalizationEnum.InvalidDataCarrier);
					}

					Torvozo.Application.HelperClass.ShowValidationViewMessage(this,
						new ValidationView(false, message));
				}

				Cursor = actualCursor;
				return null;
			}

			DataCarrierView dataCarrier = readDataCarrierExView.DataCarrier;

			// Use the Services Login object of the current Login in the Context object.
			LoginView loginForServices = _currentContext != null
			     && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null;

			// Select the dialog to show depending on the CRMApplication module settings.
			string b2cCustomerId = string.Empty;
			// When selection is not allowed, b2cCustomerId stays empty, so the optional
			// NoB2CCustomerFound warning below can still appear.
			bool b2CCustomerSelectionAllowed =
			     CRMApplicationHelper.IsB2CCustomerSelectionAllowed(loginForServices);

			if (b2CCustomerSelectionAllowed)
			{
				// Get the B2C Customer from the Cads.B2CCustomerCard object.
				b2cCustomerId = CRMApplicationHelper.GetB2CCustomerIdFromCardId(
			     	loginForServices, dataCarrier.Id);

				if (!string.IsNullOrEmpty(b2cCustomerId))
				{
					OrderObjectPadWindowManager orderObjectPadWindowManager =
						new OrderObjectPadWindowManager(loginForServices, b2cCustomerId, false);
					Cursor = actualCursor;

					return orderObjectPadWindowManager;
				}
			}

			// Both "not allowed" and "no customer linked" end here; the warning is shown only when
			// the CRM setting asks for it, and null is returned either way.
			if (string.IsNullOrEmpty(b2cCustomerId) &&
				CRMApplicationHelper.WarnIfNullOnB2CCustomerSelection(loginForServices))
			{
				ValidationView warningValidationView =
					new ValidationView(true,
						FindMessage(LocalizationEnum.NoB2CCustomerFound));
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, warningValidationView);
			}

			Cursor = actualCursor;
			return null;
		}

		/// <summary>
		/// Reads a card and makes the cash desk use it. It resolves and sets the card's B2C
		/// customer, copies transaction and product operation data from the carrier, adds the
		/// product operations it holds, then refreshes the catalog. Every step after the read runs
		/// even when no customer is found.
		/// </summary>
		private void ReadAndSelectDataCarrier(bool showB2CCustomerFromDataCarrier)
		{
			// Set wait cursor.
			Cursor actualCursor = Cursor;
			Cursor = Cursors.WaitCursor;

			bool cancelledByUser;

			// Read updated Data Carrier object,
			ReadDataCarrierExView readDataCarrierExView =
				DataCarrierHelperClass.ReadDataCarrier(this,
					DataCarrierLoadingMediumEnum.Reader,
					_currentContext, out cancelledByUser);

			if (cancelledByUser ||
				readDataCarrierExView == null ||
				readDataCarrierExView.DataCarrier == null ||
				string.IsNullOrEmpty(readDataCarrierExView.DataCarrier.Id))
			{
				Cursor = Cursors.Default;

				if (!cancelledByUser)
				{
					string message;

					if (readDataCarrierExView != null &&
						!string.IsNullOrEmpty(readDataCarrierExView.ErrorMessage))
					{
						message = readDataCarrierExView.ErrorMessage;
					}
					else
					{
						message = FindMessage(LocalizationEnum.InvalidDataCarrier);
					}

					Torvozo.Application.HelperClass.ShowValidationViewMessage(this,
						new ValidationView(false, message));
				}

				Cursor = actualCursor;
				return;
			}

			DataCarrierView dataCarrier = readDataCarrierExView.DataCarrier;

			// Puts the wait cursor back on for the service calls that follow the read.
			Cursor = Cursors.WaitCursor;

			// Use the Services Login object of the current Login in the Context object.
			LoginView loginForServices = _currentContext != null
				&& _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null;

			DataCarrierServiceManager.MyInstance.TranslateDataCarrierId(_currentContext.Login,
				_currentContext.Shift, _currentContext.Transaction,
				_currentContext.ProductOperation, string.Empty);

			// Select the dialog to show depending on the CRMApplication module settings.
			B2CCustomerView b2cCustomer = null;
			bool b2CCustomerSelectionAllowed =
				CRMApplicationHelper.IsB2CCustomerSelectionAllowed(loginForServices);

			if (b2CCustomerSelectionAllowed)
			{
				// Get the B2C Customer from the Cads.B2CCustomerCard object.
				string b2cCustomerId = CRMApplicationHelper.GetB2CCustomerIdFromCardId(
					loginForServices, dataCarrier.Id);

				if (!string.IsNullOrEmpty(b2cCustomerId))
				{
					// With showB2CCustomerFromDataCarrier set, the customer's property sheet opens
					// with the default cursor first. The card's customer id is then read again, so
					// the later steps use the link as it stands after the sheet closes; an empty
					// result leaves no customer selected.
					if (showB2CCustomerFromDataCarrier &&
						!string.IsNullOrEmpty(b2cCustomerId))
					{
						Cursor = Cursors.Default;

						using (B2CCustomerPropertySheetWindowManager b2CCustomerPropertySheetWindowManager =
							new B2CCustomerPropertySheetWindowManager(_currentContext.Login, b2cCustomerId))
						{
							OnSecondaryWindowRequired(new SecondaryWindowEventArgs(
								b2CCustomerPropertySheetWindowManager, null));
						}

						Cursor = Cursors.WaitCursor;

						b2cCustomerId = CRMApplicationHelper.GetB2CCustomerIdFromCardId(
							loginForServices, dataCarrier.Id);
					}

					if (!string.IsNullOrEmpty(b2cCustomerId))
					{
						// The card-to-customer check is shown to the user; the customer is loaded
						// only when the check is null or true.
						ValidationView validation = CRMApplicationHelper.ValidateCardForB2CCustomer(
							loginForServices, dataCarrier.Id, b2cCustomerId);
						Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

						if (validation == null || validation.Value)
						{
							// Get the B2C Customer from the B2CCustomerCard object.
							b2cCustomer =
								B2CCustomerServiceManager.MyInstance.GetB2CCustomer(
									_currentContext.Login, b2cCustomerId);
						}
					}
				}
			}

			// SetCurrent is called even when b2cCustomer is null, with whatever the lookup
			// produced.
			SetCurrent(b2cCustomer);

			if (b2cCustomer == null &&
				CRMApplicationHelper.WarnIfNullOnB2CCustomerSelection(loginForServices))
			{
				ValidationView warningValidationView =
					new ValidationView(true,
						FindMessage(LocalizationEnum.NoB2CCustomerFound));
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, warningValidationView);
			}

			// Begin a Transaction "persistence" operation.
			ValidationView validationView =
				TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login,
					_currentContext.Shift, _currentContext.Transaction);
			Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

			// The persistence steps form a chain: each runs only if validationView is still null
			// or true. A failed transaction update therefore skips the product operation update,
			// and the chain's outcome is passed to EndPersistence.
			if (validationView == null || validationView.Value)
			{
				// Read the Transaction object from the DataCarrier.
				validationView =
					DataCarrierServiceManager.MyInstance.UpdateTransactionFromDataCarrier(
						_currentContext.Login, _currentContext.Shift,
						_currentContext.Transaction, _currentContext.ProductOperation, dataCarrier);
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

				// Update the TransactionImage property on the CashDeskWindowManager object.
				OnPropertyChanged(new PropertyChangedEventArgs("TransactionImage"));

				// If the current Transaction is affected by the selected DataCarrier,
				// then translate its DataCarrier identifier.
				if (!string.IsNullOrEmpty(_currentContext.Transaction.DataCarrierId) &&
					_currentContext.Transaction.DataCarrierId == dataCarrier.Id)
				{
					// The carrier id is translated only when the transaction now refers to this
					// very carrier.
					DataCarrierServiceManager.MyInstance.TranslateDataCarrierId(
						_currentContext.Login, _currentContext.Shift, _currentContext.Transaction,
						_currentContext.ProductOperation, _currentContext.Transaction.DataCarrierId);
				}
			}

			// validationView still holds the transaction step's result here, or the
			// BeginPersistence result if that step was skipped.
			if (validationView == null || validationView.Value)
			{
				// Read the ProductOperation object from the DataCarrier.
				validationView =
					DataCarrierServiceManager.MyInstance.UpdateProductOperationFromDataCarrier(
						_currentContext.Login, _currentContext.Shift,
						_currentContext.Transaction, _currentContext.ProductOperation, dataCarrier);
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

				// If the current ProductOperation is affected by the selected DataCarrier,
				// then translate its DataCarrier identifier.
				if (!string.IsNullOrEmpty(_currentContext.ProductOperation.DataCarrierId) &&
					_currentContext.ProductOperation.DataCarrierId == dataCarrier.Id)
				{
					// Same rule as for the transaction: translate only when the product
					// operation's DataCarrierId matches the carrier read.
					DataCarrierServiceManager.MyInstance.TranslateDataCarrierId(
						_currentContext.Login, _currentContext.Shift,
						_currentContext.Transaction, _currentContext.ProductOperation,
						_currentContext.ProductOperation.DataCarrierId);
				}
			}

			// End a "persitence" Transaction operation.
			validationView =
				TransactionServiceManager.MyInstance.EndPersistence(validationView == null
					|| validationView.Value);
			Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

			// Runs after EndPersistence, so the refresh sees the stored data; it is skipped when
			// neither object refers to this carrier.
			if (_currentContext.Transaction.DataCarrierId == dataCarrier.Id ||
				_currentContext.ProductOperation.DataCarrierId == dataCarrier.Id)
			{
				// Update the operations to Show, because the actual Transaction
				// influences in the way the operation will be shown.
				UpdateOperationsToShowWithTransactionData();
			}

			// Retrieve ProductOperations from the dataCarrier.
			ProductOperationView[] operationsToAdd =
				DataCarrierServiceManager.MyInstance.GetProductOperationsFromDataCarrier(
					_currentContext.Login, _currentContext.Shift,
					_currentContext.Transaction, _currentContext.ProductOperation, dataCarrier);

			// No operations on the carrier is not an error; a warning appears only if the
			// service's setting asks for it.
			if (operationsToAdd == null || operationsToAdd.Length == 0)
			{
				if (DataCarrierServiceManager.MyInstance.WarnIfNullProductOperationsOnDataCarrierSelection(
					_currentContext.Login, _currentContext.Shift,
					_currentContext.Transaction, _currentContext.ProductOperation, dataCarrier))
				{
					ValidationView warningValidationView =
						new ValidationView(true,
							FindMessage(LocalizationEnum.NoProductOperationsFound));
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, warningValidationView);
				}
			}

			// Operations are added only when at least one exists. A false result resets the
			// product operation to data carrier mode.
			if (operationsToAdd != null && operationsToAdd.Length > 0)
			{
				// A failed add leaves the product operation in an unknown state, so it is reset to
				// card mode.
				// The lines are encoded when the issuing preference says: at once per operation, else after payment.
				if (!AddProductOperations(operationsToAdd, IssuingManager.IsAutomaticEndOfOperation(_currentContext)))
				{
					// Reset ProductOperation.
					UpdateContextWithPreferredData(PreferredDataEnum.DataCarrierMode);
				}
			}

			// Change the PriceCategory value for Flexible, in a manual manner.
			ChangePriceCategoryForFlexible = true;

			// Refresh the Catalog object, because the Transaction object
			// may affect the Catalog, and restore the cursor.
			SetCurrent(_catalog, true);

			// Restores the cursor saved on entry, after the catalog refresh.
			Cursor = actualCursor;
		}

		/// <summary>
		/// Shows the data carrier view window through an event, then refreshes TransactionImage and
		/// ejects the carrier whatever the dialog result. Only if the eject succeeds are the
		/// operations picked in the window added.
		/// </summary>
		private void ShowDataCarrierView(DataCarrierLoadingMediumEnum medium)
		{
			// Set wait cursor.
			Cursor actualCursor = Cursor;
			Cursor = Cursors.WaitCursor;

			using (DataCarrierViewWindowManager dataCarrierViewWindowManager =
				new DataCarrierViewWindowManager(_currentContext))
			{
				// Default cursor while the window is open; the wait cursor returns once the event
				// handler comes back.
				Cursor = Cursors.Default;
				OnDataCarrierViewWindowRequired(new DataCarrierViewWindowEventArgs(
					dataCarrierViewWindowManager, this, medium));

				Cursor = Cursors.WaitCursor;
				OnPropertyChanged(new PropertyChangedEventArgs("TransactionImage"));

				// Eject the current DataCarrier EVERY time.
				ValidationView validationView = DataCarrierServiceManager.MyInstance.EjectDataCarrier();
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

				// A failed eject returns at once: nothing picked is added, and the forced
				// collection below is skipped.
				if (validationView != null && !validationView.Value)
				{
					Cursor = actualCursor;
					return;
				}

				// Operations are added only for OK with a non-empty list. A false result from
				// AddProductOperations is not followed by a reset here, unlike in
				// ReadAndSelectDataCarrier.
				if (dataCarrierViewWindowManager.DialogResult == DialogResult.OK &&
					dataCarrierViewWindowManager.OperationsToAdd != null &&
					dataCarrierViewWindowManager.OperationsToAdd.Length > 0)
				{
					AddProductOperations(dataCarrierViewWindowManager.OperationsToAdd, IssuingManager.IsAutomaticEndOfOperation(_currentContext));
				}
			}

			// Force Garbage Collector.
			GC.Collect();
			// WaitForPendingFinalizers followed by a second Collect also reclaims objects that
			// were freed by finalizers run after the first pass.
			GC.WaitForPendingFinalizers();
			GC.Collect();

			Cursor = actualCursor;
		}

		/// <summary>
		/// Starts a new transaction through MakeNewTransaction.
		/// </summary>
		internal void UpdateSaleBeforeB2BCustomerModification()
		{
			MakeNewTransaction();
		}

		/// <summary>
		/// Maps an action to the key used for remembered list selections. All actions on one object
		/// kind share a key, the view type's name. For example, B2CCUSTOMER_MODIFY and
		/// B2CCUSTOMERLIST_SHOW both give "B2CCustomerView", so an id stored by one is found by the
		/// other. A null action gives an empty key.
		/// </summary>
		private string GetKey(ActionInfoView actionInfoView)
		{
			if (actionInfoView == null)
			{
				return string.Empty;
			}

			switch (actionInfoView.Action)
			{
				case ActionPadActionEnum.B2CCUSTOMERLIST_SHOW:
				case ActionPadActionEnum.B2CCUSTOMERPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.B2CCUSTOMER_INSERT:
				case ActionPadActionEnum.B2CCUSTOMER_MODIFY:
					return typeof(B2CCustomerView).Name;
				case ActionPadActionEnum.B2BCUSTOMERLIST_SHOW:
				case ActionPadActionEnum.B2BCUSTOMERPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.B2BCUSTOMER_INSERT:
				case ActionPadActionEnum.B2BCUSTOMER_MODIFY:
					return typeof(B2BCustomerView).Name;
				case ActionPadActionEnum.CATALOGLIST_SHOW:
				case ActionPadActionEnum.CATALOGPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.CATALOG_INSERT:
				case ActionPadActionEnum.CATALOG_MODIFY:
					return typeof(CatalogView).Name;
				case ActionPadActionEnum.PRICECATEGORYLIST_SHOW:
				case ActionPadActionEnum.PRICECATEGORYPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.PRICECATEGORY_INSERT:
				case ActionPadActionEnum.PRICECATEGORY_MODIFY:
					return typeof(PriceCategoryView).Name;
				case ActionPadActionEnum.PRODUCTCATEGORYLIST_SHOW:
				case ActionPadActionEnum.PRODUCTCATEGORYPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.PRODUCTCATEGORY_INSERT:
				case ActionPadActionEnum.PRODUCTCATEGORY_MODIFY:
					return typeof(ProductCategoryView).Name;
				case ActionPadActionEnum.CONSUMERCATEGORYLIST_SHOW:
				case ActionPadActionEnum.CONSUMERCATEGORYPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.CONSUMERCATEGORY_INSERT:
				case ActionPadActionEnum.CONSUMERCATEGORY_MODIFY:
					return typeof(ConsumerCategoryView).Name;
				case ActionPadActionEnum.VALIDITYCATEGORYLIST_SHOW:
				case ActionPadActionEnum.VALIDITYCATEGORYPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.VALIDITYCATEGORY_INSERT:
				case ActionPadActionEnum.VALIDITYCATEGORY_MODIFY:
					return typeof(ValidityCategoryView).Name;
				case ActionPadActionEnum.PRODUCTLIST_SHOW:
				case ActionPadActionEnum.PRODUCTPROPERTYSHEET_SHOW:
				case ActionPadActionEnum.PRODUCT_INSERT:
				case ActionPadActionEnum.PRODUCT_MODIFY:
					return typeof(ProductView).Name;
				// The order actions have no property sheet or insert case, only select and
				// confirm.
				case ActionPadActionEnum.ORDERS_SELECT:
				case ActionPadActionEnum.ORDER_SELECT:
				case ActionPadActionEnum.ORDER_CONFIRM:
					return typeof(OrderView).Name;
				default:
					// the desk's fixed objects: one key per kind, for its list, pad and object pad
					FixedObjectServiceManager fixedObjects = FixedObjectServiceManager.Of(actionInfoView.Action);
					// An action with no fixed-object manager gets an empty key, which the callers
					// treat as "nothing to remember".
					return fixedObjects != null ? fixedObjects.Kind : string.Empty;
			}
		}

		/// <summary>
		/// Remembers id for the action's object kind. A null action, an empty id or an action
		/// without a key are ignored, so an empty id never erases a stored one.
		/// </summary>
		private void SetLastSelectedId(ActionInfoView actionInfoView, string id)
		{
			if (actionInfoView == null ||
				string.IsNullOrEmpty(id))
			{
				return;
			}

			string key = GetKey(actionInfoView);

			if (string.IsNullOrEmpty(key))
			{
				return;
			}

			// The indexer adds the key or overwrites the earlier id, leaving one id per kind.
			_lastSelectedValuesInList[key] = id;
		}

		/// <summary>
		/// Returns the id last stored for the action's kind, or an empty string when the action is
		/// null, has no key or nothing was stored.
		/// </summary>
		private string GetLastSelectedId(ActionInfoView actionInfoView)
		{
			if (actionInfoView == null)
			{
				return string.Empty;
			}

			string key = GetKey(actionInfoView);

			if (string.IsNullOrEmpty(key) ||
				!_lastSelectedValuesInList.ContainsKey(key))
			{
				return string.Empty;
			}

			return _lastSelectedValuesInList[key];
		}

		/// <summary>
		/// When not used for payment, the window is bracketed by StartProductAttributesEdition and
		/// StopProductAttributesEdition in ValidityPeriod mode. A failed start returns before the
		/// window shows, and the stop runs whatever the window result. For payment, the window is
		/// shown with no bracket.
		/// </summary>
		internal void ShowAdditionalDataWindowManager(
			IAdditionalDataWindowManager additionalDataWindowManager, bool usedForPayment)
		{
			if (!usedForPayment)
			{
				ValidationView validationView =
					ProductAdditionalDataServiceManager.MyInstance.StartProductAttributesEdition(
						_currentContext.Login, _currentContext.Shift,
						_currentContext.Transaction, _currentContext.ProductOperation,
						AttributeEditionModeEnum.ValidityPeriod);
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

				if (validationView != null && !validationView.Value)
				{
					return;
				}
			}

			OnSecondaryWindowRequired(new SecondaryWindowEventArgs(
				additionalDataWindowManager, null));

			if (!usedForPayment)
			{
				ValidationView validationView =
					ProductAdditionalDataServiceManager.MyInstance.StopProductAttributesEdition(
						_currentContext.Login, _currentContext.Shift,
						_currentContext.Transaction, _currentContext.ProductOperation,
						AttributeEditionModeEnum.ValidityPeriod);
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
			}
		}

		/// <summary>
		/// Recycles carriers in one service call. The medium is picked first: the service default,
		/// or the user's choice when more than one medium exists. Only a result that carries a
		/// message is shown.
		/// </summary>
		private void DoRecycleInSeries()
		{
			ListAttributeTypeView listOfMedia =
				DataCarrierServiceManager.MyInstance.GetRecyclingMedia(
					_currentContext.Login, _currentContext.Shift,
					_currentContext.Transaction, _currentContext.ProductOperation);

			// With no media available, nothing is recycled and nothing is shown.
			if (listOfMedia == null ||
				listOfMedia.List == null || listOfMedia.List.Length == 0)
			{
				return;
			}

			AttributeView recyclingMedium =
				new AttributeView();
			recyclingMedium.AttributeTypeId = listOfMedia.Id;
			recyclingMedium.Value = listOfMedia.DefaultValue;

			// With a single medium there is no dialog; the default value, or else the only item,
			// is used.
			if (listOfMedia.List.Length > 1)
			{
				using (IListDataControlManager listDataControlManager =
					Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(listOfMedia))
				{
					using (ControlListData controlListData = new ControlListData(listDataControlManager))
					{
						SecondaryWindowManager secondaryWindowManager = new SecondaryWindowManager();
						secondaryWindowManager.TitleIcon = MediumTypeDisplay.MyInstanceForRecycling.Icon;
						secondaryWindowManager.DefinitionImage = MediumTypeDisplay.MyInstanceForRecycling.Image;
						secondaryWindowManager.DefinitionText = MediumTypeDisplay.MyInstanceForRecycling.GlossaryDefinition;
						secondaryWindowManager.TitleText = MediumTypeDisplay.MyInstanceForRecycling.PluralText;
						secondaryWindowManager.Size = PresentationLayerHelper.cSecondaryWindowBigSize;

						OnSecondaryWindowRequired(new SecondaryWindowEventArgs(secondaryWindowManager, controlListData));

						// Closing the dialog without OK drops the whole recycle.
						if (secondaryWindowManager.DialogResult != DialogResult.OK)
						{
							return;
						}

						// The user's choice replaces the default even when it is null; the
						// fallback below then applies.
						ListItem propertyManagerValue = (ListItem)listDataControlManager.Value;

						ListItemView controlManagerValue = null;

						if (propertyManagerValue != null)
						{
							controlManagerValue = new ListItemView(
								propertyManagerValue.Id, propertyManagerValue.Name);
						}

						recyclingMedium.Value = controlManagerValue;
					}
				}
			}

			// For example, a null default with three media and no choice made yields List[0], the
			// first medium.
			if (recyclingMedium.Value == null && listOfMedia.List.Length > 0)
			{
				recyclingMedium.Value = listOfMedia.List[0];
			}

			// Set wait cursor.
			Cursor = Cursors.WaitCursor;

			ValidationView validationView =
				DataCarrierServiceManager.MyInstance.RecycleDataCarriers(
					_currentContext.Login, _currentContext.Shift,
					_currentContext.Transaction, _currentContext.ProductOperation, recyclingMedium);

			// Restore wait cursor.
			Cursor = Cursors.Default;

			// An empty message is not shown, even for a failed result.
			if (validationView != null &&
				!string.IsNullOrEmpty(validationView.Message))
			{
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
			}
		}

		/// <summary>
		/// Recycles carriers one by one. The worker, DoRecyclingAsync, runs inside a waiting form
		/// and returns early whenever it needs the UI: to ask a question, to warn, or to show a
		/// failure. This loop reads which result fields are set, does that UI step, and runs the
		/// worker again while a carrier is still pending. The medium goes into _recyclingMedium
		/// because the worker reads it from there.
		/// </summary>
		private void DoRecycleDataCarriers()
		{
			ListAttributeTypeView listOfMedia =
				DataCarrierServiceManager.MyInstance.GetRecyclingMedia(
					_currentContext.Login, _currentContext.Shift,
					_currentContext.Transaction, _currentContext.ProductOperation);

			if (listOfMedia == null ||
				listOfMedia.List == null || listOfMedia.List.Length == 0)
			{
				return;
			}

			_recyclingMedium =
				new AttributeView();
			_recyclingMedium.AttributeTypeId = listOfMedia.Id;
			_recyclingMedium.Value = listOfMedia.DefaultValue;

			if (listOfMedia.List.Length > 1)
			{
				using (IListDataControlManager listDataControlManager =
					Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(listOfMedia))
				{
					using (ControlListData controlListData = new ControlListData(listDataControlManager))
					{
						SecondaryWindowManager secondaryWindowManager = new SecondaryWindowManager();
						secondaryWindowManager.TitleIcon = MediumTypeDisplay.MyInstanceForRecycling.Icon;
						secondaryWindowManager.DefinitionImage = MediumTypeDisplay.MyInstanceForRecycling.Image;
						secondaryWindowManager.DefinitionText = MediumTypeDisplay.MyInstanceForRecycling.GlossaryDefinition;
						secondaryWindowManager.TitleText = MediumTypeDisplay.MyInstanceForRecycling.PluralText;
						secondaryWindowManager.Size = PresentationLayerHelper.cSecondaryWindowBigSize;

						OnSecondaryWindowRequired(new SecondaryWindowEventArgs(secondaryWindowManager, controlListData));

						if (secondaryWindowManager.DialogResult != DialogResult.OK)
						{
							return;
						}

						ListItem propertyManagerValue = (ListItem)listDataControlManager.Value;

						ListItemView controlManagerValue = null;

						if (propertyManagerValue != null)
						{
							controlManagerValue = new ListItemView(
								propertyManagerValue.Id, propertyManagerValue.Name);
						}

						_recyclingMedium.Value = controlManagerValue;
					}
				}
			}

			if (_recyclingMedium.Value == null && listOfMedia.List.Length > 0)
			{
				_recyclingMedium.Value = listOfMedia.List[0];
			}

			// Shows the localized recycling message while the worker runs.
			AbortableTask abortableTask = new AbortableTask();
			abortableTask.WaitingFormMessage =
				FindMessage(LocalizationEnum.RecyclingWaitingMessage);

			// All shared state is cleared so that the first worker pass calls
			// StartRecycleDataCarrier and the counters start at zero.
			_toRecycleDataCarrier = null;

			_validateRecycleDataCarrierResult = null;
			_validateRecycleDataCarrierAnswer = StandardMessageBoxButtons.None;

			_recycleDataCarrierResult = null;
			_toRecycleDataCarrierEjectionNeeded = true;
			_ejectRecycledDataCarrierResult = null;

			_recycledDataCarriersNumber = 0;
			_totalDataCarriersNumber = 0;

			do
			{
				WaitingFormEventArgs waitingFormEventArgs =
					new WaitingFormEventArgs(abortableTask, new AbortableTask.Worker(DoRecyclingAsync), 0, false);
				OnWaitingFormRequired(waitingFormEventArgs);

				// On cancel, an eject is tried and any exception is ignored; the loop ends, but
				// the count summary is still shown.
				if (waitingFormEventArgs.CancelledByUser)
				{
					try
					{
						DataCarrierServiceManager.MyInstance.EjectDataCarrier();
					}
					catch
					{
					}

					break;
				}
				else if (_validateRecycleDataCarrierResult != null &&
					_recycleDataCarrierResult == null &&
					_ejectRecycledDataCarrierResult == null)
				{
					// The worker stopped after validation. Needed asks the question; the answer is
					// kept and the next pass acts on it. Forbidden warns, ejects and clears the
					// carrier, which ends this loop.
					switch (_validateRecycleDataCarrierResult.Value)
					{
						case RecycleDataCarrierValidationValueEnum.Needed:
							_validateRecycleDataCarrierAnswer =
								Torvozo.Application.HelperClass.ShowQuestionMessageBox(this,
									_validateRecycleDataCarrierResult.Message, string.Empty);
							break;
						case RecycleDataCarrierValidationValueEnum.Forbidden:
							Torvozo.Application.HelperClass.ShowWarningMessageBox(this,
								_validateRecycleDataCarrierResult.Message, string.Empty);
							DataCarrierServiceManager.MyInstance.EjectDataCarrier();
							_toRecycleDataCarrier = null;
							break;
					}
				}
				else if (_recycleDataCarrierResult != null &&
					_ejectRecycledDataCarrierResult == null)
				{
					// A failed recycle is shown. On the next pass the worker skips both the
					// recycle, since its result is set, and the eject, since the recycle attempt
					// cleared the ejection flag, and moves on to the next carrier.
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, _recycleDataCarrierResult);
				}
				else if (_ejectRecycledDataCarrierResult != null)
				{
					// A failed eject is shown. On the next pass the eject result is still set, so
					// the eject is not tried again and the worker moves on.
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, _ejectRecycledDataCarrierResult);
				}
			} while (_toRecycleDataCarrier != null);

			// For example, three carriers recycled out of four seen gives "...: 3/4.".
			string message = FindMessage(LocalizationEnum.RecycledDataCarriers) +
				LocalizedText.Colon + ' ';
			message += _recycledDataCarriersNumber.ToString() + '/' + _totalDataCarriersNumber.ToString() + '.';
			Torvozo.Application.HelperClass.ShowInformationMessageBox(this, message, String.Empty);
		}

		/// <summary>
		/// Worker body run by the waiting form's AbortableTask. It keeps its progress in the shared
		/// fields, so a rerun after a UI step picks up the same carrier at the same point. Each
		/// field left null means "not done yet for this carrier".
		/// </summary>
		private void DoRecyclingAsync()
		{
			try
			{
				// A carrier is started only when none is pending; a resumed pass keeps the current
				// one.
				if (_toRecycleDataCarrier == null)
				{
					_toRecycleDataCarrier =
						DataCarrierServiceManager.MyInstance.StartRecycleDataCarrier(
							_currentContext.Login, _currentContext.Shift,
							_currentContext.Transaction, _currentContext.ProductOperation, _recyclingMedium);
				}

				do
				{
					// Validation runs once per carrier, and its result is reused by the passes
					// that follow a UI step.
					if (_validateRecycleDataCarrierResult == null)
					{
						_validateRecycleDataCarrierResult =
							DataCarrierServiceManager.MyInstance.ValidateRecycleDataCarrier(
								_currentContext.Login, _currentContext.Shift,
								_currentContext.Transaction, _currentContext.ProductOperation,
								_toRecycleDataCarrier);
					}

					// Forbidden returns without recycling, leaving the UI loop to warn and eject.
					if (_validateRecycleDataCarrierResult != null &&
						_validateRecycleDataCarrierResult.Value == RecycleDataCarrierValidationValueEnum.Forbidden)
					{
						return;
					}

					// Needed with no answer yet returns, so the UI loop can ask; the answer is
					// used on the next pass.
					if (_validateRecycleDataCarrierResult != null &&
						_validateRecycleDataCarrierResult.Value == RecycleDataCarrierValidationValueEnum.Needed &&
						_validateRecycleDataCarrierAnswer == StandardMessageBoxButtons.None)
					{
						return;
					}

					// Proceeds for Allowed, or for Needed answered Yes (&& binds tighter than ||).
					if (_validateRecycleDataCarrierResult != null &&
						(_validateRecycleDataCarrierResult.Value == RecycleDataCarrierValidationValueEnum.Allowed ||
						_validateRecycleDataCarrierResult.Value == RecycleDataCarrierValidationValueEnum.Needed &&
						_validateRecycleDataCarrierAnswer == StandardMessageBoxButtons.Yes))
					{
						if (_recycleDataCarrierResult == null)
						{
							// Both counters go up before the call, and a failure takes back only
							// the recycled one. For example, two successes and one failure give
							// 2/3. A recycled carrier is not ejected here.
							_toRecycleDataCarrierEjectionNeeded = false;

							_recycledDataCarriersNumber++;
							_totalDataCarriersNumber++;
							
							_recycleDataCarrierResult =
								DataCarrierServiceManager.MyInstance.RecycleDataCarrier(
									_currentContext.Login, _currentContext.Shift,
									_currentContext.Transaction, _currentContext.ProductOperation,
									_toRecycleDataCarrier);

							if (_recycleDataCarrierResult != null &&
								!_recycleDataCarrierResult.Value)
							{
								_recycledDataCarriersNumber--;
								return;
							}
						}
					}

					// Needed answered No counts toward the total only. The null eject check keeps
					// a rerun after a failed eject from counting the same carrier twice.
					if (_validateRecycleDataCarrierResult != null &&
						_validateRecycleDataCarrierResult.Value == RecycleDataCarrierValidationValueEnum.Needed &&
						_validateRecycleDataCarrierAnswer == StandardMessageBoxButtons.No &&
						_ejectRecycledDataCarrierResult == null)
					{
						_totalDataCarriersNumber++;
					}

					// A carrier that was not recycled is ejected once; a failed eject returns so
					// the UI loop can show it.
					if (_toRecycleDataCarrierEjectionNeeded &&
						_ejectRecycledDataCarrierResult == null)
					{
						_ejectRecycledDataCarrierResult =
							DataCarrierServiceManager.MyInstance.EjectDataCarrier();
	
						if (_ejectRecycledDataCarrierResult != null &&
							!_ejectRecycledDataCarrierResult.Value)
						{
							return;
						}
					}

					// The next carrier is fetched and all per-carrier state is reset; a null
					// carrier ends both this loop and the UI loop.
					_toRecycleDataCarrier =
						DataCarrierServiceManager.MyInstance.ContinueRecycleDataCarrier(
							_currentContext.Login, _currentContext.Shift,
							_currentContext.Transaction, _currentContext.ProductOperation);
					_validateRecycleDataCarrierResult = null;
					_validateRecycleDataCarrierAnswer = StandardMessageBoxButtons.None;
					_recycleDataCarrierResult = null;
					_toRecycleDataCarrierEjectionNeeded = true;
					_ejectRecycledDataCarrierResult = null;
				} while (_toRecycleDataCarrier != null);
			}
			catch (System.Threading.ThreadAbortException)
			{
				// On abort the pending carrier is cleared, so the UI loop's while condition stops
				// the series.
				_toRecycleDataCarrier = null;
				return;
			}
		}
	}
}
