/*
 * Opens a selection window for a cash-desk action and turns the pick into a follow-up action, and
 * attaches an order to the current transaction or closes it. ShowObjectPadWindow builds a pad
 * manager for the action, often limited to ids fetched from the services for the current login,
 * shift, transaction and operation. It shows the pad through OnSecondaryWindowRequired and, on OK,
 * maps the request action to an Execute action with reference ids for DoAction.
 * SetCurrent(OrderView, bool) validates the order's customers and copies the order into the shift,
 * or with a null order produces invoices and writes the shift back into the attached order. Both
 * work on _currentContext and the shared display fields such as _showTransactionEnd,
 * _invoiceReports and _capturingOrder, and both restore the cursor before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportSource;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.CRMApplication;
using Torvozo.ConfiguratorApplication;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Torvozo.Application;

namespace Torvozo.CashDeskApplication
{
	internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
	{
		/// <summary>
		/// Returns true only when a pad was built, shown and closed with DialogResult.OK, after the
		/// resulting action has been passed to DoAction; it returns false at once when there is no
		/// current context.
		/// </summary>
		private bool ShowObjectPadWindow(ActionInfoView actionInfo)
		{
			if (_currentContext == null)
				return false;

			// Set before the service lookups; every path after this point reaches the reset to the
			// default cursor at the end.
			this.Cursor = Cursors.WaitCursor;

			bool doAction = false;

			ActionPadActionEnum action = actionInfo.Action;

			IObjectPadWindowManager objectPadWindowManager = null;
			
			switch (action)
			{
				case ActionPadActionEnum.ForceB2BCustomer:
				case ActionPadActionEnum.SearchB2BCustomer:
				{
					// Attempt to find all the B2BCustomers available to the current user 
					string[] b2BCustomerIds = null;
					// Only the B2B customers the services allow for the current login, shift,
					// transaction and product operation are offered.
					B2BCustomerView[] b2BCustomerViews = B2BCustomerServiceManager.MyInstance.GetB2BCustomers(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);

					// If any are found, pass that information onto the ObjectPadWindowManager for LimitedB2BCustomerObjectPadWindowManager
					if (b2BCustomerViews != null && b2BCustomerViews.Length > 0)
					{
						List<string> idList = new List<string>();
						// With ReferenceIds, only customers that are both allowed and listed are
						// kept, in the service's order: allowed A, B, C and ReferenceIds {C, A}
						// give {A, C}. No match gives an empty array, while an empty service
						// result leaves the ids null.
						if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
						{
							foreach (B2BCustomerView b2bCustomer in b2BCustomerViews)
							{
								foreach (string referenceId in actionInfo.ReferenceIds)
								{
									if (referenceId == b2bCustomer.Id)
									{
										idList.Add(b2bCustomer.Id);
									}
								}
							}
						}
						else
						{
							foreach (B2BCustomerView b2bCustomer in b2BCustomerViews)
							{
								idList.Add(b2bCustomer.Id);
							}
						}
						b2BCustomerIds = idList.ToArray();
					}
					// The pad is created in either case, with ids that may be null or empty.
					objectPadWindowManager = new Torvozo.ConfiguratorApplication.LimitedB2BCustomerObjectPadWindowManager(_currentContext.Login.GetServicesLogin(), b2BCustomerIds);
					break;
				}
				case ActionPadActionEnum.ForceB2CCustomer:
				case ActionPadActionEnum.SearchB2CCustomer:
				{
					objectPadWindowManager = new Torvozo.CRMApplication.B2CCustomerObjectPadWindowManager(_currentContext.Login.GetServicesLogin(), true);
					break;
				}
				case ActionPadActionEnum.FamilyMembers:
				{
					// Needs a customer on the current operation who has a family id; otherwise the
					// pad stays null, nothing is shown and the method returns false.
					if (_currentContext.ProductOperation != null && _currentContext.ProductOperation.B2CCustomerId != null
						&& _currentContext.ProductOperation.B2CCustomerId.Length > 0)
					{
						B2CCustomerView b2CCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, _currentContext.ProductOperation.B2CCustomerId);

						if (b2CCustomer != null && b2CCustomer.FamilyId != null && b2CCustomer.FamilyId.Length > 0)
						{
							objectPadWindowManager = new Torvozo.CRMApplication.B2CFamilyMembersObjectPadWindowManager(_currentContext.Login.GetServicesLogin(), b2CCustomer.FamilyId);
						}
					}
					break;
				}
				case ActionPadActionEnum.ForceCatalog:
				{
					string[] catalogIds = null;
					// Unlike the customer, price category and product lists, catalogs ignore
					// ReferenceIds; null entries are skipped.
					CatalogView[] catalogViews = ProductOperationServiceManager.MyInstance.GetCatalogs(
						_currentContext.Login, 
						_currentContext.Shift, 
						_currentContext.Transaction, 
						_currentContext.ProductOperation);
					if (catalogViews != null && catalogViews.Length > 0)
					{
						List<String> idList = new List<string>();
						foreach (CatalogView catalogView in catalogViews)
						{
							if (catalogView != null)
							{
								idList.Add(catalogView.Id);
							}
						}
						catalogIds = idList.ToArray();
					}
					objectPadWindowManager = new Torvozo.ConfiguratorApplication.LimitedCatalogObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin(),  
						catalogIds);
					break;
				}
				case ActionPadActionEnum.ForcePriceCategory:
				{
					string[] priceCategoryIds = null;
					PriceCategoryView [] priceCategoryViews = ProductOperationServiceManager.MyInstance.GetPriceCategories(
						_currentContext.Login,
						_currentContext.Shift, 
						_currentContext.Transaction, 
						_currentContext.ProductOperation);
					if (priceCategoryViews != null && priceCategoryViews.Length > 0)
					{
						List<string> idList = new List<string>();
						// Price categories must be non-null and Enabled in both branches; with
						// ReferenceIds they must also be listed there, so a listed but disabled
						// category is dropped.
						if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
						{
							foreach (PriceCategoryView priceCategory in priceCategoryViews)
							{
								foreach (string reference in actionInfo.ReferenceIds)
								{
									if (priceCategory != null && priceCategory.Enabled && reference == priceCategory.Id)
									{
										idList.Add(priceCategory.Id);
									}
								}
							}
						}
						else
						{
							foreach (PriceCategoryView priceCategory in priceCategoryViews)
							{
								if (priceCategory != null && priceCategory.Enabled)
								{
									idList.Add(priceCategory.Id);
								}
							}
						}
						priceCategoryIds = idList.ToArray();
					}
					objectPadWindowManager = new Torvozo.ConfiguratorApplication.LimitedPriceCategoryObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin(), 
						priceCategoryIds);
					break;
				}
				case ActionPadActionEnum.ForceB2DCategory:
				case ActionPadActionEnum.ForceB2DCategoryReport:
				case ActionPadActionEnum.ForceB2DCategorySettlement:
				{
					// With no pad, these three actions skip the whole block after the switch and
					// the method returns false.
					objectPadWindowManager = null;
					break;
				}
				case ActionPadActionEnum.ForceProduct:
				{
					string[] productIds = null;
					ProductView[] productViews = ProductOperationServiceManager.MyInstance.GetProducts(
						_currentContext.Login,
						_currentContext.Shift,
						_currentContext.Transaction,
						_currentContext.ProductOperation);
					if (productViews != null && productViews.Length > 0)
					{
						List<string> idList = new List<string>();
						// Same filtering as for B2B customers: allowed products P1, P2 and
						// ReferenceIds {P2, X} give {P2}.
						if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
						{
							foreach (ProductView product in productViews)
							{
								foreach (string referenceId in actionInfo.ReferenceIds)
								{
									if (referenceId == product.Id)
									{
										idList.Add(product.Id);
									}
								}
							}
						}
						else
						{
							foreach (ProductView product in productViews)
							{
								idList.Add(product.Id);
							}
						}
						productIds = idList.ToArray();
					}
					objectPadWindowManager = new Torvozo.ConfiguratorApplication.LimitedProductObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin(), 
						productIds);
					break;
				}
				case ActionPadActionEnum.SelectProduct:
				case ActionPadActionEnum.SelectProductActivable:
				case ActionPadActionEnum.SelectProductVoucher:
				case ActionPadActionEnum.SelectProductOtherCategories:
				{
					// SelectProduct matches no case of the inner switch and keeps the None filter;
					// the other three narrow the product type.
					ProductTypeFilterEnum productTypeFilter = ProductTypeFilterEnum.None;
					switch (action)
					{
						case ActionPadActionEnum.SelectProductActivable:
						{
							productTypeFilter = ProductTypeFilterEnum.Activable;
							break;
						}
						case ActionPadActionEnum.SelectProductVoucher:
						{
							productTypeFilter = ProductTypeFilterEnum.Voucher;
							break;
						}
						case ActionPadActionEnum.SelectProductOtherCategories:
						{
							productTypeFilter = ProductTypeFilterEnum.NotVoucher;
							break;
						}
					}
					string[] productIds = null;
					// Products come from the operation's categories, filtered by type;
					// ReferenceIds play no part here.
					ProductView[] productViews = ProductOperationServiceManager.MyInstance.GetProductsFromCategories(
						_currentContext.Login, 
						_currentContext.Shift, 
						_currentContext.Transaction, 
						_currentContext.ProductOperation,
						productTypeFilter);
					if (productViews != null && productViews.Length > 0)
					{
						List<string> idList = new List<string>();
						foreach (ProductView product in productViews)
						{
							idList.Add(product.Id);
						}
						productIds = idList.ToArray();
					}
					objectPadWindowManager = new Torvozo.ConfiguratorApplication.LimitedProductObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin(), 
						productIds);
					break;
				}
				case ActionPadActionEnum.ExecutePreferences:
				{
					objectPadWindowManager = new Torvozo.ConfiguratorApplication.PreferenceObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin());
					break;
				}
				case ActionPadActionEnum.OrdersPending:
				{
					PreferencesView preferences = PreferencesServiceManager.MyInstance.GetPreferences();
					// A positive deadline becomes a minute span, for example 90 gives new
					// TimeSpan(0, 90, 0), which is 1 hour 30; zero, a negative value or no
					// preferences use the constructor without a deadline.
					if (preferences != null && preferences.DeadlineBeforeProductionInMinutes > 0)
					{
						objectPadWindowManager = new Torvozo.CRMApplication.PendingOrderObjectPadWindowManager(
							_currentContext.Login.GetServicesLogin(), 
							new TimeSpan(0, preferences.DeadlineBeforeProductionInMinutes, 0));
					}
					else
					{
						objectPadWindowManager = new Torvozo.CRMApplication.PendingOrderObjectPadWindowManager(
							_currentContext.Login.GetServicesLogin());
					}
					break;
				}
				case ActionPadActionEnum.OrdersProduced:
				{
					objectPadWindowManager = new Torvozo.CRMApplication.ProducedOrderObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin());
					break;
				}
				case ActionPadActionEnum.CaptureOrder:
				{
					objectPadWindowManager = new Torvozo.CRMApplication.OrderObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin());
					break;
				}
				case ActionPadActionEnum.ForceOrder:
				{
					objectPadWindowManager = ReadAndSelectOrderOfCardOwner();
					break;
				}
				case ActionPadActionEnum.CaptureOrderLabels:
				{
					objectPadWindowManager = new Torvozo.CRMApplication.LabelsOrderObjectPadWindowManager(
						_currentContext.Login.GetServicesLogin());
					break;
				}
				case ActionPadActionEnum.ExecuteWindowPopupTransactions:
				{
					// This pad gets the whole context and this window manager, while the other
					// pads get only the services login.
					objectPadWindowManager = new TransactionObjectPadWindowManager(_currentContext, this);
					break;
				}
				case ActionPadActionEnum.Letter:
				case ActionPadActionEnum.ManualLetter:
				{
					// Both letter actions open the same pad, scoped to the customer id of the
					// current product operation.
					objectPadWindowManager = new Torvozo.CRMApplication.LetterObjectPadWindowManager(_currentContext.Login.GetServicesLogin(), _currentContext.ProductOperation.B2CCustomerId);
					break;
				}
				case ActionPadActionEnum.MailingList:
				{
					objectPadWindowManager = new Torvozo.CRMApplication.MailingListObjectPadWindowManager(_currentContext.Login.GetServicesLogin());
					break;
				}
				case ActionPadActionEnum.CashDeskView:
				case ActionPadActionEnum.PrinterView:
				case ActionPadActionEnum.TicketVendorView:
				case ActionPadActionEnum.TerminalView:
				case ActionPadActionEnum.UserView:
				case ActionPadActionEnum.ZoneView:
				case ActionPadActionEnum.FareClassView:
				case ActionPadActionEnum.BackdatingReasonView:
				case ActionPadActionEnum.ReprintReasonView:
				case ActionPadActionEnum.IndividualPriceReasonView:
				case ActionPadActionEnum.ReducedJourneyReasonView:
				{
					// Each fixed object kind shares one generic pad, backed by the service that
					// FixedObjectServiceManager.Of returns for the action and titled with its
					// Name.
					ObjectPadWindowManager fixedObjectPad = new ObjectPadWindowManager(_currentContext.Login.GetServicesLogin(), FixedObjectServiceManager.Of(action), null);
					fixedObjectPad.TitleText = FixedObjectServiceManager.Of(action).Name;
					objectPadWindowManager = fixedObjectPad;
					break;
				}
			}

			// Records whether a case below has already filled ReferenceIds; if not, the generic
			// single-selection rule further down fills them.
			bool referenceIdsSet = false;

			if (objectPadWindowManager != null)
			{
				// DialogResult is read right after this event, so the handler must show the pad
				// and close it before returning.
				this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(objectPadWindowManager, null));

				// Showing the window may have changed the cursor, so the wait cursor is set again
				// for the follow-up work.
				this.Cursor = Cursors.WaitCursor;
				if (objectPadWindowManager.DialogResult == DialogResult.OK)
				{
					doAction = true;

					ActionInfoView doActionInfo = new ActionInfoView();
					// Stays Abstract unless a case below or the fixed-object default sets another
					// action.
					doActionInfo.Action = ActionPadActionEnum.Abstract;
					switch (action)
					{
						case ActionPadActionEnum.ForceB2BCustomer:
						case ActionPadActionEnum.SearchB2BCustomer:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteB2BCustomer;
							break;
						}
						case ActionPadActionEnum.ForceB2CCustomer:
						case ActionPadActionEnum.SearchB2CCustomer:
						case ActionPadActionEnum.FamilyMembers:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteB2CCustomer;

							// Store CardNo, to verify whether this is the card the capture belongs to
							// Do this always, but check for B2CCustomerObjectPadWindowManager
							this._capturedCardId = string.Empty;
							if (objectPadWindowManager is Torvozo.CRMApplication.B2CCustomerObjectPadWindowManager)
							{
								this._capturedCardId = ((B2CCustomerObjectPadWindowManager)objectPadWindowManager).CapturedCardId;

								if (!string.IsNullOrEmpty(this._capturedCardId))
								{
									// A card that resolves to a customer makes that customer the
									// only reference id, overriding the pad's own selection.
									string b2CCustomerIdFromCard = CRMApplicationHelper.GetB2CCustomerIdFromCardId(_currentContext.Login.GetServicesLogin(), this._capturedCardId);

									if (b2CCustomerIdFromCard != null)
									{
										referenceIdsSet = true;
										doActionInfo.ReferenceIds = new string[] { b2CCustomerIdFromCard };
									}
								}

								// The family from the pad is stored as preferred, unless a current
								// customer exists and the pad is a family-members pad, in which
								// case that customer's family is used.
								string selectedFamilyId = ((B2CCustomerObjectPadWindowManager)objectPadWindowManager).SelectedFamilyId;
								if (this._b2cCustomer != null && objectPadWindowManager is B2CFamilyMembersObjectPadWindowManager)
								{
									selectedFamilyId = this._b2cCustomer.FamilyId;
								}
								ValidationView validationView = B2CCustomerServiceManager.MyInstance.SetPreferredFamily(_currentContext.Login, null, selectedFamilyId);
								Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
							}
							break;
						}
						case ActionPadActionEnum.ForceCatalog:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteCatalog;
							break;
						}
						case ActionPadActionEnum.ForcePriceCategory:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecutePriceCategory;
							break;
						}
						case ActionPadActionEnum.ForceB2DCategory:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteB2DCategory;
							break;
						}
						case ActionPadActionEnum.ForceB2DCategorySettlement:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteB2DCategorySettlement;
							break;
						}
						case ActionPadActionEnum.ForceB2DCategoryReport:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteB2DCategoryReport;
							break;
						}
						case ActionPadActionEnum.SelectProduct:
						case ActionPadActionEnum.SelectProductActivable:
						case ActionPadActionEnum.SelectProductVoucher:
						case ActionPadActionEnum.SelectProductOtherCategories:
						case ActionPadActionEnum.ForceProduct:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteProduct;
							break;
						}
						case ActionPadActionEnum.OrdersPending:
						case ActionPadActionEnum.CaptureOrder:
						case ActionPadActionEnum.ForceOrder:
						{
							doActionInfo.Action = ActionPadActionEnum.ExecuteOrder;
							_capturingOrder = null;
							// Marked as set even when no ids are found, so the generic rule is
							// skipped and ReferenceIds may stay null.
							referenceIdsSet = true;
							object capturingOrderId = null;
							if (objectPadWindowManager is OrderObjectPadWindowManager)
							{
								capturingOrderId = ((OrderObjectPadWindowManager)objectPadWindowManager).CapturingOrderId;
							}
							// A capturing order id wins: the order is loaded into _capturingOrder
							// and no reference ids are set. Otherwise the mass-order ids are used,
							// falling back to the pad's selection.
							if (capturingOrderId != null)
							{
								string orderId = capturingOrderId.ToString(); 
								_capturingOrder = OrderServiceManager.MyInstance.GetOrder(
									_currentContext.Login, 
									orderId);
							}
							else
							{
								object[] referenceIds = null;
								if (objectPadWindowManager is OrderObjectPadWindowManager)
								{
									referenceIds = ((OrderObjectPadWindowManager)objectPadWindowManager).MassOrderIds;
								}
								if (referenceIds == null || referenceIds.Length == 0)
								{
									referenceIds = objectPadWindowManager.SelectedIds;
								}
								if (referenceIds != null && referenceIds.Length > 0)
								{
									doActionInfo.ReferenceIds = new string[referenceIds.Length];
									for (int i = 0; i < referenceIds.Length; i++)
									{
										// Each selected id must be a string; the cast throws for
										// any other type.
										doActionInfo.ReferenceIds[i] = (string)referenceIds[i];
									}
								}
							}
							break;
						}
						case ActionPadActionEnum.ExecuteWindowPopupTransactions:
						{
							// Only when the transactions pad reports cancelled operations is the
							// end-of-transaction view hidden and the operations and action pad
							// refreshed.
							if (objectPadWindowManager is TransactionObjectPadWindowManager
								&& ((TransactionObjectPadWindowManager)objectPadWindowManager).CancelProductOperations != null
								&& ((TransactionObjectPadWindowManager)objectPadWindowManager).CancelProductOperations.Length > 0)
							{
								this._showTransactionEnd = false;
								UpdateOperationsToShowWithTransactionData();
								UpdateActionPad();
							}
							break;
						}
						// the desk's fixed objects: the pick is selected as the kind's selection does
						default:
						{
							// Fixed object kinds continue with the select action of their own
							// service; other actions keep Abstract.
							if (FixedObjectServiceManager.Of(action) != null)
							{
								doActionInfo.Action = FixedObjectServiceManager.Of(action).SelectAction;
							}
							break;
						}
					}
					if (!referenceIdsSet)
					{
						// Exactly one selection becomes the reference id; zero or several become a
						// single empty string, for example {"P1", "P2"} gives {""}.
						if (objectPadWindowManager.SelectedIds != null && objectPadWindowManager.SelectedIds.Length == 1)
						{
							doActionInfo.ReferenceIds = new string[] { (string)objectPadWindowManager.SelectedIds[0] };
						}
						else
						{
							doActionInfo.ReferenceIds = new string[] { string.Empty };
						}
					}

					DoAction(doActionInfo, false);
				}
				else
				{
					// Preferences may have been changed inside the pad even when it is cancelled,
					// so they are reloaded.
					if (action == ActionPadActionEnum.ExecutePreferences && objectPadWindowManager.DialogResult == DialogResult.Cancel)
					{
						UpdatePreferences();
					}
				}
				// Disposed once the pad has been shown, whatever its result.
				objectPadWindowManager.Dispose();
			}
			this.Cursor = Cursors.Default;

			return doAction;
		}

		/// <summary>
		/// There are three modes. A null order with no attached order returns true at once. A null
		/// order with an attached order closes that order, so startOrderCapture is forced false. An
		/// order given while another is attached forces capture and skips persistence. It returns
		/// false when a customer check or persistence fails.
		/// </summary>
		private bool SetCurrent(OrderView order, bool startOrderCapture)
		{
			bool oldCapture = false;
			if (order == null)
			{
				if (string.IsNullOrEmpty(_currentContext.Transaction.OrderId))
				{
					return true;
				}
				startOrderCapture = false;
			}
			else if (!string.IsNullOrEmpty(_currentContext.Transaction.OrderId))
			{
				oldCapture = true;
				startOrderCapture = true;
			}

			// Restored on every return from here on.
			Cursor oldCursor = this.Cursor;

			this.Cursor = Cursors.WaitCursor;

			ShortView orderView = null;
			if (order != null)
			{
				B2CCustomerServiceManager.MyInstance.GetB2CCustomerShortView(
					_currentContext.Login, 
					order.B2CCustomerId);

				orderView = OrderServiceManager.MyInstance.GetOrderShortView(
					_currentContext.Login, 
					order.Id);

				B2CCustomerView b2cCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(
					_currentContext.Login, 
					order.B2CCustomerId);
				if (b2cCustomer != null)
				{
					B2BCustomerView b2bCustomer = null;
					// The order's own B2B customer is preferred; without one, the B2B customer of
					// the order's B2C customer is used.
					if (order.B2BCustomerId != null && order.B2BCustomerId.Length > 0)
					{
						b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(
							_currentContext.Login, 
							order.B2BCustomerId);
					}
					else
					{
						b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(
							_currentContext.Login, 
							b2cCustomer.B2BCustomerId);
					}
					// A missing B2B customer stops the method only when the
					// B2BCustomerForcingOnSale right is granted, in which case a "mandatory"
					// message is shown.
					if (b2bCustomer == null)
					{
						ValidationView forcingB2BCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(
							_currentContext.Login, 
							_currentContext.Shift, 
							_currentContext.Transaction, 
							B2BCustomerFunctionEnum.B2BCustomerForcingOnSale);
						if (forcingB2BCustomer != null && forcingB2BCustomer.Value)
						{
							forcingB2BCustomer = new ValidationView(false, FindMessage(CashDeskWindowManager.LocalizationEnum.B2BCustomerIsMandatory));
							Torvozo.Application.HelperClass.ShowValidationViewMessage(this, forcingB2BCustomer);
							this.Cursor = oldCursor;
							return false;
						}
					}
					if (b2bCustomer != null)
					{
						ValidationView validB2BCustomer = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(
							_currentContext.Login, 
							_currentContext.Shift, 
							_currentContext.Transaction, 
							_currentContext.ProductOperation, 
							b2bCustomer);
						Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validB2BCustomer);
						// An invalid B2B customer stops here, after its message is shown and
						// before any context change.
						if (validB2BCustomer != null && !validB2BCustomer.Value)
						{
							this.Cursor = oldCursor;
							return false;
						}
					}
					// Runs even when no B2B customer was found, as long as the B2C customer
					// exists.
					SetCurrent(b2bCustomer, _currentContext, true);
				}
				B2CCustomerView b2CCustomerView = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(
					_currentContext.Login, 
					order.B2CCustomerId);
				SetCurrent(b2CCustomerView);
				bool persistencySuccessful = false;
				// Skipped when switching from an already attached order; in that case the
				// transaction keeps its current OrderId and only the display below is refreshed.
				if (!oldCapture)
				{
					if (startOrderCapture)
					{
						// The order is linked to the transaction only when capture starts. Without
						// capture, its data is still copied into the shift before the transaction
						// is closed below.
						_currentContext.Transaction.OrderId = order.Id;
					}
					// Begin and End always come in pairs, and a null result counts as success. For
					// example, Begin succeeds and UpdateShiftFromOrder returns Value false, so
					// EndPersistence(false) is called and the method returns false.
					ValidationView persistencyTransaction = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistencyTransaction);
					persistencySuccessful = persistencyTransaction == null || persistencyTransaction.Value;

					if (persistencySuccessful)
					{
						ValidationView persistency = OrderServiceManager.MyInstance.UpdateShiftFromOrder(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, order);
						string customInformation = 
							FindMessage(CashDeskWindowManager.LocalizationEnum.OrderEndLabel) + Torvozo.Internationalization.LocalizedText.Colon + " " + 
							((orderView == null) ? string.Empty : orderView.ShortName);
						Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistency, customInformation);
						persistencySuccessful = persistencySuccessful && (persistency == null || persistency.Value);
					}

					persistencyTransaction = TransactionServiceManager.MyInstance.EndPersistence(persistencySuccessful);
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistencyTransaction);
					persistencySuccessful = persistencySuccessful && (persistencyTransaction == null || persistencyTransaction.Value);

					OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));
				
					// On failure the order is unlinked and the preferred customers are reloaded,
					// leaving the transaction as it was before the order.
					if (!persistencySuccessful)
					{
						_currentContext.Transaction.OrderId = null;
						UpdateContextWithPreferredData(PreferredDataEnum.B2CCustomer);
						UpdateContextWithPreferredData(PreferredDataEnum.B2BCustomer);
						this.Cursor = oldCursor;
						return false;
					}
				}
				if (startOrderCapture)
				{
					_showTransactionEnd = false;
					string transactionLabel = string.Empty;
					// An order id containing "Quote" shows the quote-capture label instead of the
					// order-capture label.
					if (order != null && order.Id.Contains("Quote"))
					{
						transactionLabel = FindMessage(CashDeskWindowManager.LocalizationEnum.QuoteCapture);
					}
					else
					{
						transactionLabel = FindMessage(CashDeskWindowManager.LocalizationEnum.OrderCapture);
					}
					string orderShortName = (orderView == null) ? string.Empty : orderView.ShortName;
					UpdateInformationData(false, transactionLabel, orderShortName);
					OnPropertyChanged(new PropertyChangedEventArgs("LightsMode"));
					UpdateOperationsToShowWithTransactionData();
					UpdateActionPad();
				}
				else
				{
					if (b2cCustomer != null)
					{
						// Builds the end label as " - customer - end label (short name)"; without
						// a customer the order part is appended to the label's current value.
						_endOrderTransactionLabel = " - " + b2cCustomer.StringRepresentation;
					}
					_endOrderTransactionLabel += 
						" - " + FindMessage(CashDeskWindowManager.LocalizationEnum.OrderEndLabel) + 
						" (" + ((orderView == null) ? string.Empty : orderView.ShortName) + ")";
					
					_invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
					_invoiceOnDemand = false;
					ValidationView basketFiller = TransactionServiceManager.MyInstance.IsBasketFiller(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
					// A basket-filler transaction does not end: all order-closing state is cleared
					// and work continues in the same transaction.
					if (basketFiller != null && basketFiller.Value)
					{
						_showTransactionEnd = false;
						_ordersIndex = 0;
						_ordersQuantity = 0;
						_endOrderTransactionLabel = null;
						_ordersToClose = null;
						_orderPaymentsToClose = null;
						_closingOrders = false;
						UpdateOperationsToShowWithTransactionData();
						UpdateActionPad();
					}
					else
					{
						// Otherwise the transaction is kept as the last one, the customer is
						// cleared and ticket issuing starts; _waitIssuingDoneNewTransaction
						// records that a new transaction must follow once issuing is done.
						_showTransactionEnd = true;
						_lastTransaction = _currentContext.Transaction;
						UpdateOperationsToShowWithTransactionData();
						SetCurrent((B2CCustomerView)null);
						IssuingManager.StartTransactionTicketsIssuing(_currentContext, true);
						UpdateOperationsToShowWithTransactionData();
						_waitIssuingDoneNewTransaction = true;
					}
				}
			}
			else
			{
				_showTransactionEnd = false;
				_invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
				_invoiceOnDemand = false;
				// Loaded while the transaction is still linked, because OrderId is cleared only
				// after a successful write-back.
				OrderView orderView2 = OrderServiceManager.MyInstance.GetOrder(_currentContext.Login, _currentContext.Transaction.OrderId);
				if (_invoiceReports != null && _invoiceReports.Length > 0)
				{
					for (int i = 0; i < _invoiceReports.Length; i++)
					{
						// Manual reports ask the user: mailable quotes choose between mail and
						// print, other orders get a yes/no print prompt. Automatic reports invoice
						// directly, other modes produce nothing, and each matching report invoices
						// separately.
						if (_invoiceReports[i].ProductionMode == InvoiceProductionModeEnum.ManualReportAndMail)
						{
							ValidationView quoteMailable = OrderServiceManager.MyInstance.IsQuoteAndMailable(_currentContext.Login, orderView2);
							if (quoteMailable.Value)
							{
								bool mail = false;
								if (this.ChoiceMailOrPrint(out mail))
								{
									if (mail)
									{
										// Choosing mail changes the production mode in the fetched
										// invoice array, and DoInvoiceOfTransaction then mails.
										_invoiceReports[i].ProductionMode = InvoiceProductionModeEnum.ManualMailing;
									}
									DoInvoiceOfTransaction(_currentContext.Transaction, mail);
								}
							}
							else
							{
								StandardMessageBoxEventArgs printMessageBoxDlg = new StandardMessageBoxEventArgs(FindMessage(CashDeskWindowManager.LocalizationEnum.OrderInvoicePrinting), Torvozo.Services.ApplicationServiceManager.MyInstance.GetApplicationTitle(),
									StandardMessageBoxButtons.YesNo, StandardMessageBoxIcon.Question, FindMessage(CashDeskWindowManager.LocalizationEnum.ReportInvoiceTitle));
								this.OnStandardMessageBoxRequired(printMessageBoxDlg);
								if (printMessageBoxDlg.Result == StandardMessageBoxResult.Yes)
								{
									DoInvoiceOfTransaction(_currentContext.Transaction, false);
								}
							}
						}
						else if (_invoiceReports[i].ProductionMode == InvoiceProductionModeEnum.AutomaticReport || _invoiceReports[i].ProductionMode == InvoiceProductionModeEnum.AutomaticMailing)
						{
							DoInvoiceOfTransaction(_currentContext.Transaction, false);
						}
					}
				}
				// Same Begin, update, End pattern as above, here writing the shift back into the
				// attached order.
				ValidationView persistenceTransaction = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistenceTransaction);
				bool persistenceSuccessful = persistenceTransaction == null || persistenceTransaction.Value;
				if (persistenceSuccessful)
				{
					ValidationView persistence = OrderServiceManager.MyInstance.UpdateOrderFromShift(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, orderView2);
					ShortView orderView3 = OrderServiceManager.MyInstance.GetOrderShortView(_currentContext.Login, _currentContext.Transaction.OrderId);
					string customInformation = 
						FindMessage(CashDeskWindowManager.LocalizationEnum.OrderEndLabel) + Torvozo.Internationalization.LocalizedText.Colon + " " + 
						((orderView3 == null) ? string.Empty : orderView3.ShortName);
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistence, customInformation);
					persistenceSuccessful = persistenceSuccessful && (persistence == null || persistence.Value);
				}
				persistenceTransaction = TransactionServiceManager.MyInstance.EndPersistence(persistenceSuccessful);
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, persistenceTransaction);
				persistenceSuccessful = persistenceSuccessful && (persistenceTransaction == null || persistenceTransaction.Value);
				// On failure the order stays attached to the transaction, so the close can be
				// tried again.
				if (!persistenceSuccessful)
				{
					this.Cursor = oldCursor;
					return false;
				}
				// After a successful close the order is unlinked and the preferred data and
				// display are reset. Invoice reports are fetched again for the transaction without
				// the order.
				_currentContext.Transaction.OrderId = null;
				UpdateContextWithPreferredData(PreferredDataEnum.B2CCustomer);
				UpdateContextWithPreferredData(PreferredDataEnum.All);
				UpdateCurrentOperation();
				UpdateInformationData(true, null, null);
				OnPropertyChanged(new PropertyChangedEventArgs("LightsMode"));
				_invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
				_invoiceOnDemand = false;
				UpdateOperationsToShowWithTransactionData();
				UpdateActionPad();
			}
			this.Cursor = oldCursor;

			return true;
		}
	}
}
