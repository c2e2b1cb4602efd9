/*
 * Keeps the cash desk's current product and the displayed current-operation lines in step with the
 * product operation held in the shared context. SetCurrent(ProductView) accepts a product, or
 * falls back to the preferred product and then the first offered product when validation fails,
 * and then aligns the product, validity and consumer categories with it.
 * UpdateProductFromCategories works the other way, picking the first valid product for the current
 * categories. UpdateCurrentOperation refreshes validity dates, then prices, then string
 * representations, raises change notifications for the bound lines and recomputes the enabled
 * actions. _currentContext.ProductOperation is mutated throughout, and its ProductId is written
 * before every ValidateProduct call.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using DevExpress.Utils;
using DevExpress.XtraEditors;

using Torvozo .CashDeskServices ;
using Torvozo .CashDeskPresentationLayer ;
using Torvozo .Helpers ;
using Torvozo .Internationalization ;
using Torvozo .PresentationLayer ;
using Torvozo .Services ;
using TorvoZo .Drawing ;
using TorvoZo .Windows .Forms ;

namespace Torvozo .CashDeskApplication
{
	partial class CashDeskWindowManager : Torvozo .CashDeskPresentationLayer .CashDeskWindowManager
	{
		#region Methods

		private void SetCurrent(ProductView product)
		{
			// Nothing changes when both products are null or when both have the same non-empty Id.
			// Two products with empty Ids count as different, so the update runs again for them.
			if (product == null && _product == null || product != null && !string.IsNullOrEmpty(product.Id) && _product != null && product.Id == _product.Id)
			{
				return;
			}

			// _product is assigned before validation. The recursive calls below therefore compare
			// against this rejected candidate and not the previous selection, so a fallback with a
			// different Id always proceeds.
			_product = product;

			// ProductId is written before ValidateProduct because validation receives the product
			// operation. The same pattern precedes each later ValidateProduct call.
			_currentContext.ProductOperation.ProductId = _product != null && !string.IsNullOrEmpty(_product.Id) ? _product.Id : string.Empty;
			ValidationView result;
			if (_product != null)
			{
				result = ProductOperationServiceManager.MyInstance.ValidateProduct(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, _product);
				// A null result counts as valid. Only an explicit false starts the fallback chain:
				// the preferred product, then the first entry of GetProducts, then no product at
				// all.
				if (result != null && !result.Value)
				{
					ProductView preferredProduct = ProductOperationServiceManager.MyInstance.GetPreferredProduct(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
					
					_currentContext.ProductOperation.ProductId = preferredProduct != null && !string.IsNullOrEmpty(preferredProduct.Id) ? preferredProduct.Id : string.Empty;

					result = ProductOperationServiceManager.MyInstance.ValidateProduct(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, preferredProduct);
					if (result != null && !result.Value)
					{
						ProductView[] products = ProductOperationServiceManager.MyInstance.GetProducts(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);

						if (products != null && products.Length > 0)
						{
							_currentContext.ProductOperation.ProductId = products[0] != null && !string.IsNullOrEmpty(products[0].Id) ? products[0].Id : string.Empty;

							result = ProductOperationServiceManager.MyInstance.ValidateProduct(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, products[0]);
							if (result == null || result.Value)
							{
								// The accepted fallback goes through SetCurrent again. That call
								// updates the categories, the display and the action pad for it.
								SetCurrent(products[0]);
							}
							else
							{
								// Clearing the product leads into the null branch below, which
								// derives a product from the preferred categories instead.
								SetCurrent((ProductView)null);
							}
						}
						else
						{
							SetCurrent((ProductView)null);
						}
					}
					else
					{
						SetCurrent(preferredProduct);
					}
					// The recursive call has already completed every update for the product
					// finally chosen, so nothing more is done here for the rejected one.
					return;
				}
			}

			// With no product, the categories come from preferred data and a product is derived
			// from them. With a product, each category is read from the product, and the preferred
			// category is used when the lookup returns null.
			if (_product == null)
			{
				UpdateContextWithPreferredData(PreferredDataEnum.ProductCategory | PreferredDataEnum.ValidityCategory | PreferredDataEnum.ConsumerCategory);
				UpdateProductFromCategories();
			}
			else
			{
				ProductCategoryView productCategory = ProductOperationServiceManager.MyInstance.GetProductCategory(_currentContext.Login, _product.ProductCategoryId);
				if (productCategory != null)
				{
					SetCurrent(productCategory, false);
				}
				else
				{
					// When the product's category id does not resolve, the selection is cleared
					// and then replaced by the preferred product category for the current
					// operation. The validity and consumer categories below follow the same
					// pattern.
					SetCurrent((ProductCategoryView)null, false);
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredProductCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				ValidityCategoryView validityCategory = ProductOperationServiceManager.MyInstance.GetValidityCategory(_currentContext.Login, _product.ValidityCategoryId);
				if (validityCategory != null)
				{
					SetCurrent(validityCategory, false);
				}
				else
				{
					SetCurrent((ValidityCategoryView)null, false);
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredValidityCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				ConsumerCategoryView consumerCategory = ProductOperationServiceManager.MyInstance.GetConsumerCategory(_currentContext.Login, _product.ConsumerCategoryId);
				if (consumerCategory != null)
				{
					SetCurrent(consumerCategory, false);
				}
				else
				{
					SetCurrent((ConsumerCategoryView)null, false);
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredConsumerCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				// Date and issuing media type are refreshed from preferred data only after all
				// three categories are in place.
				UpdateContextWithPreferredData(PreferredDataEnum.Date | PreferredDataEnum.IssuingMediaType);

				// The operation display is rebuilt before the action pad is updated. The null
				// branch reaches UpdateCurrentOperation through UpdateProductFromCategories
				// instead.
				UpdateCurrentOperation();

				UpdateActionPad();
			}
		}

		/// <summary>
		/// Returns the first product from GetProductsFromCategories, with the Normal filter, that
		/// validates; a null validation result counts as valid. The loop overwrites ProductId with
		/// each candidate, so after the loop it holds the last candidate tried.
		/// </summary>
		private void UpdateProductFromCategories()
		{
			ProductView productToSet = null;

			ProductView[] products = ProductOperationServiceManager.MyInstance.GetProductsFromCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, ProductTypeFilterEnum.Normal);
			if (products != null && products.Length > 0)
			{
				ValidationView result;
				foreach (ProductView product in products)
				{
					_currentContext.ProductOperation.ProductId = product != null && !string.IsNullOrEmpty(product.Id) ? product.Id : string.Empty;

					result = ProductOperationServiceManager.MyInstance.ValidateProduct(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, product);
					if (result == null || result.Value)
					{
						productToSet = product;
						break;
					}
				}
			}

			// The equality rule is the same as in SetCurrent. When the selection does not change,
			// ProductId is restored because the loop left it at the last candidate, and only the
			// display is refreshed.
			if (productToSet == null && _product == null || (productToSet != null && !string.IsNullOrEmpty(productToSet.Id) && _product != null && productToSet.Id == _product.Id))
			{
				_currentContext.ProductOperation.ProductId = _product != null && !string.IsNullOrEmpty(_product.Id) ? _product.Id : string.Empty;
				UpdateCurrentOperation();
			}
			else
			{
				// Example: no candidate validates but a product is current. SetCurrent(null)
				// clears it and re-enters this method, which then finds both values null and takes
				// the branch above, so the chain ends there.
				SetCurrent(productToSet);
			}
		}

		/// <summary>
		/// Dates are set first, so that prices and string representations are computed against a
		/// product operation whose validity period is already updated.
		/// </summary>
		private void UpdateCurrentOperation()
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod());
			}

			try
			{
				UpdateCurrentOperationValidityDates();

				UpdateCurrentOperationPrices();

				ValidationView result = ProductOperationServiceManager.MyInstance.SetProductOperationStringRepresentations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
				Application.HelperClass.ShowValidationViewMessage(this, result);
				// Unlike elsewhere, a null result counts as failure here, and the lines are built
				// locally. Example: product "Day pass", empty catalog and price category "Adult"
				// give secondary "Adult" and a full text of "Day pass" and "Adult" joined with the
				// hyphen format.
				if (result == null || !result.Value)
				{
					_currentContext.ProductOperation.PrimaryShortStringRepresentation = _product != null && !string.IsNullOrEmpty(_product.StringRepresentation) ? _product.StringRepresentation : string.Empty;
					_currentContext.ProductOperation.SecondaryShortStringRepresentation = _catalog != null && !string.IsNullOrEmpty(_catalog.StringRepresentation) ? _catalog.StringRepresentation : string.Empty;
					if (_priceCategory != null && !string.IsNullOrEmpty(_priceCategory.StringRepresentation))
					{
						if (string.IsNullOrEmpty(_currentContext.ProductOperation.SecondaryShortStringRepresentation))
						{
							_currentContext.ProductOperation.SecondaryShortStringRepresentation = _priceCategory.StringRepresentation;
						}
						else
						{
							_currentContext.ProductOperation.SecondaryShortStringRepresentation = string.Format(LocalizedText.StringConcatenationHyphen, _currentContext.ProductOperation.SecondaryShortStringRepresentation, _priceCategory.StringRepresentation);
						}
					}

					_currentContext.ProductOperation.StringRepresentation = _currentContext.ProductOperation.PrimaryShortStringRepresentation;
					if (!string.IsNullOrEmpty(_currentContext.ProductOperation.SecondaryShortStringRepresentation))
					{
						if (string.IsNullOrEmpty(_currentContext.ProductOperation.StringRepresentation))
						{
							_currentContext.ProductOperation.StringRepresentation = _currentContext.ProductOperation.SecondaryShortStringRepresentation;
						}
						else
						{
							_currentContext.ProductOperation.StringRepresentation = string.Format(LocalizedText.StringConcatenationHyphen, _currentContext.ProductOperation.StringRepresentation, _currentContext.ProductOperation.SecondaryShortStringRepresentation);
						}
					}
				}
				// Both text lines are notified unconditionally. The price step may already have
				// notified the second line.
				OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationData1stLine"));
				OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationData2ndLine"));

				// false requests a full recomputation of the enabled actions, not only those tied
				// to the selected operation.
				UpdateEnabledActions(false);
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod());
				}
			}
		}

		/// <summary>
		/// Computes ValidityStartDate from the date and time modes and the remembered date and
		/// time, asks the service for the end date and builds the third line's text and colour. A
		/// notification is raised only when either one changes.
		/// </summary>
		private void UpdateCurrentOperationValidityDates()
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod());
			}

			try
			{
				string data3rdLine = string.Empty;
				// The base class's current colour is the default. With no product operation, the
				// text stays empty and this colour is kept.
				Color data3rdLineColor = base.CurrentOperationData3rdLine.Color;

				if (_currentContext.ProductOperation != null)
				{
					// In Today mode the start resets to today on every refresh, and the
					// time resets to now when the time mode is Now as well. In other date
					// modes, Now resets the time to midnight.
					if (_dateMode == DateMode.Today)
					{
						_lastSelectedValidityStartDate = DateTime.Today;

						if (_timeMode == TimeMode.Now)
						{
							_lastSelectedValidityStartTime = DateTime.Now.TimeOfDay;
						}
					}
					else if (_timeMode == TimeMode.Now)
					{
						_lastSelectedValidityStartTime = TimeSpan.Zero;
					}

					// Example: Today mode with time mode Now at 14:30 gives a start of today at
					// 14:30 in the default colour. Another date mode with Now and a time-based
					// category gives the selected date at midnight in Anthracite.
					_currentContext.ProductOperation.ValidityStartDate = _lastSelectedValidityStartDate.Date;
					data3rdLineColor = Colors.Anthracite;
					// The stored time is used only when both modes are selected or the validity
					// category is time based. A non-time-based category in Today mode takes
					// the current moment. Otherwise the start is the bare date.
					if (_dateMode == DateMode.Today && _timeMode == TimeMode.Now)
					{
						_currentContext.ProductOperation.ValidityStartDate = _lastSelectedValidityStartDate.Date.Add(_lastSelectedValidityStartTime);
						data3rdLineColor = base.CurrentOperationData3rdLine.Color;
					}
					else if (!string.IsNullOrEmpty(_currentContext.ProductOperation.ValidityCategoryId))
					{
						ValidityCategoryView validityCategory = ProductOperationServiceManager.MyInstance.GetValidityCategory(_currentContext.Login, _currentContext.ProductOperation.ValidityCategoryId);
						if (validityCategory != null)
						{
							if (validityCategory.IsTimeBased)
							{
								_currentContext.ProductOperation.ValidityStartDate = _lastSelectedValidityStartDate.Date.Add(_lastSelectedValidityStartTime);
								data3rdLineColor = Colors.Anthracite;
							}
							else if (_dateMode == DateMode.Today)
							{
								_currentContext.ProductOperation.ValidityStartDate = DateTime.Now;
								data3rdLineColor = base.CurrentOperationData3rdLine.Color;

							}
						}
					}

					// The end is seeded with the start and flagged as open before
					// SetProductValidityEndDate is called. If those values are left unchanged, the
					// arrow part below is never added.
					_currentContext.ProductOperation.ValidityEndDate = _currentContext.ProductOperation.ValidityStartDate;
					_currentContext.ProductOperation.NoValidityEndDate = true;

					ValidationView result = ProductOperationServiceManager.MyInstance.SetProductValidityEndDate(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
					Application.HelperClass.ShowValidationViewMessage(this, result);

					string stringToDisplay = ProductOperationServiceManager.MyInstance.FormatProductValidityPeriod(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);

					// A non-null period formatted by the service is used as it is. Otherwise the
					// text is assembled locally from the start, the end and the deposit state.
					if (stringToDisplay != null)
					{
						data3rdLine = stringToDisplay;
					}
					else
					{
						bool isDeposit = false;
						if (_currentContext.ProductOperation.Deposit)
						{
							ValidationView validateDepositResult = ProductOperationServiceManager.MyInstance.ValidateDeposit(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
							// A null deposit validation result counts as a valid deposit.
							isDeposit = validateDepositResult == null || validateDepositResult.Value;
						}
						DateTime startDate = _currentContext.ProductOperation.ValidityStartDate;
						if (startDate != DateTime.MinValue)
						{
							// A start exactly at midnight shows only the short date; any other
							// time shows the full date and time.
							if (startDate.TimeOfDay == TimeSpan.Zero)
							{
								data3rdLine = startDate.ToShortDateString();
							}
							else
							{
								data3rdLine = startDate.ToString();
							}
						}
						// result is the one returned by SetProductValidityEndDate. The end is
						// appended only when that call succeeded, the operation is not a deposit,
						// an end exists, it is not MaxValue and it lies after the start.
						if (result == null || result.Value)
						{
							if (!isDeposit && !_currentContext.ProductOperation.NoValidityEndDate)
							{
								DateTime endDate = _currentContext.ProductOperation.ValidityEndDate;
								if (endDate != DateTime.MaxValue && startDate < endDate)
								{
									if (endDate.TimeOfDay == TimeSpan.Zero)
									{
										data3rdLine = string.Format(LocalizedText.StringConcatenationArrow, data3rdLine, endDate.ToShortDateString());
									}
									else
									{
										data3rdLine = string.Format(LocalizedText.StringConcatenationArrow, data3rdLine, endDate.ToString());
									}
								}
							}
						}
						if (isDeposit)
						{
							// Deposits are prefixed with the localized deposit word, joined with
							// the hyphen format.
							data3rdLine = string.Format(LocalizedText.StringConcatenationHyphen, FindMessage(LocalizationEnum.Deposit), data3rdLine);
						}
					}
				}

				// Comparing against the cached text and colour avoids raising notifications when
				// nothing visible changed.
				if (_currentOperationData3rdLineText != data3rdLine || _currentOperationData3rdLineColor != data3rdLineColor)
				{
					_currentOperationData3rdLineText = data3rdLine;
					_currentOperationData3rdLineColor = data3rdLineColor;

					OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationData3rdLine"));
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod());
				}
			}
		}

		/// <summary>
		/// Resets the unit-price flag and drops the previous calculator on every call. A new
		/// calculator is built only when the operation is valid. Validity is checked again after
		/// pricing, and that second value is the one UpdateEnabledActions reads.
		/// </summary>
		private void UpdateCurrentOperationPrices()
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod());
			}

			try
			{
				_currentContext.ProductOperation.NoUnitPrice = false;

				if (_currentProductOperationPriceCalculator != null)
				{
					_currentProductOperationPriceCalculator = null;
				}

				// The mode stays None unless UpdateUnitPrice runs, and in that case both price
				// texts end up empty.
				CurrentProductOperationPriceCalculator.PriceCalculationModeEnum priceCalculationMode = CurrentProductOperationPriceCalculator.PriceCalculationModeEnum.None;
				decimal unitPrice = 0;
				decimal price = 0;

				_isCurrentOperationValid = HelperClass.ProductOperationIsValid(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);

				if (_isCurrentOperationValid)
				{
					this.Cursor = Cursors.WaitCursor;

					_currentProductOperationPriceCalculator = new CurrentProductOperationPriceCalculator(_currentContext);

					ValidationView result = _currentProductOperationPriceCalculator.ValidateProducts();
					Application.HelperClass.ShowValidationViewMessage(this, result);
					// UpdateUnitPrice runs only when ValidateProducts passes, and a null result
					// counts as passing. Any message from each step is shown.
					if (result == null || result.Value)
					{
						result = _currentProductOperationPriceCalculator.UpdateUnitPrice(out priceCalculationMode, out unitPrice, out price);
						Application.HelperClass.ShowValidationViewMessage(this, result);
					}

					_isCurrentOperationValid = HelperClass.ProductOperationIsValid(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);

					this.Cursor = Cursors.Default;
				}

				// The previous additional info is kept so that the second line is notified only
				// when it changes. Extra text appears only in the MainAndMandatoryProducts mode.
				string additionalInfoToDisplay = _currentOperationData2ndLineAdditionalInfo;
				if (priceCalculationMode == CurrentProductOperationPriceCalculator.PriceCalculationModeEnum.MainAndMandatoryProducts)
				{
					_currentOperationData2ndLineAdditionalInfo = FindMessage(LocalizationEnum.WithMandatoryAdditionalProductsPrices);
				}
				else
				{
					_currentOperationData2ndLineAdditionalInfo = null;
				}
				if (additionalInfoToDisplay != _currentOperationData2ndLineAdditionalInfo)
				{
					OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationData2ndLine"));
				}

				string originalCurrentOperationUnitPriceText = _currentOperationUnitPriceText;
				string originalCurrentOperationPriceText = _currentOperationPriceText;
				_currentOperationUnitPriceText = string.Empty;
				_currentOperationPriceText = string.Empty;
				// Both amounts are formatted with the operation's currency. A null formatting
				// result becomes an empty string.
				if (priceCalculationMode != CurrentProductOperationPriceCalculator.PriceCalculationModeEnum.None)
				{
					CurrencyView currency = CurrencyServiceManager.MyInstance.GetCurrency(_currentContext.Login, _currentContext.ProductOperation.CurrencyId);
					string currentOperationUnitPriceText = CurrencyServiceManager.MyInstance.Format(unitPrice, currency);
					_currentOperationUnitPriceText = currentOperationUnitPriceText != null ? currentOperationUnitPriceText : string.Empty;
					string currentOperationPriceText = CurrencyServiceManager.MyInstance.Format(price, currency);
					_currentOperationPriceText = currentOperationPriceText != null ? currentOperationPriceText : string.Empty;
				}

				// Each price line is notified only when its text differs from the value before
				// this call.
				if (originalCurrentOperationUnitPriceText != _currentOperationUnitPriceText)
				{
					OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationUnitPrice"));
				}

				if (originalCurrentOperationPriceText != _currentOperationPriceText)
				{
					OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationPrice"));
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod());
				}
			}
		}

		/// <summary>
		/// Order voucher mode can start only on an empty transaction for a B2B customer that
		/// requires it. It continues only while that customer requires it and the last displayed
		/// operation is a product operation that also has the flag set.
		/// </summary>
		private void UpdateCurrentOperationOrderVoucher()
		{
			bool originalOrderVoucher = _currentContext.ProductOperation.OrderVoucher;

			if (_currentContext.ProductOperation.OrderVoucher)
			{
				if (_b2bCustomer == null || !_b2bCustomer.MustUseOrderVoucher)
				{
					_currentContext.ProductOperation.OrderVoucher = false;
				}
				else if (_operationsToDisplay != null && _operationsToDisplay.Count > 0 && (!(_operationsToDisplay[_operationsToDisplay.Count - 1].Tag is ProductOperationView) || !((ProductOperationView)_operationsToDisplay[_operationsToDisplay.Count - 1].Tag).OrderVoucher))
				{
					_currentContext.ProductOperation.OrderVoucher = false;
				}
			}
			else if (_b2bCustomer != null && _b2bCustomer.MustUseOrderVoucher)
			{
				if (_operationsToDisplay == null || _operationsToDisplay.Count == 0)
				{
					_currentContext.ProductOperation.OrderVoucher = true;
				}
			}

			bool mustFireLightsModePropertyChanged = false;
			if (!originalOrderVoucher && _currentContext.ProductOperation.OrderVoucher)
			{
				// _b2bCustomer is non-null here, because the flag can only switch on in the branch
				// above, which checks it.
				UpdateInformationData(false, FindMessage(LocalizationEnum.OrderVoucherCapture), _b2bCustomer.StringRepresentation);
				mustFireLightsModePropertyChanged = true;
			}
			else if (originalOrderVoucher && !_currentContext.ProductOperation.OrderVoucher)
			{
				// Switching the mode off restores the information data. Either transition also
				// notifies LightsMode.
				UpdateInformationData(true, null, null);
				mustFireLightsModePropertyChanged = true;
			}

			if (mustFireLightsModePropertyChanged)
			{
				OnPropertyChanged(new PropertyChangedEventArgs("LightsMode"));
			}
		}

		/// <summary>
		/// While any wait flag is set or the pad is disabled, every action is cleared and a pending
		/// refresh is recorded for later. Passing true keeps the current flags and recomputes only
		/// delete and details for the selected operation.
		/// </summary>
		private void UpdateEnabledActions(bool onlyUpdateEnabledActionsFromSelectedOperation)
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod());
			}

			try
			{
				if (_waitRefreshFromConstructor || _waitEnabledActionsRefreshFromUserAction || _waitClearIssuingDone || _waitIssuingDoneNewTransaction || !CashDeskPad.Enabled)
				{
					_refreshEnabledActionsNeeded = true;
					EnabledActions = 0;
					return;
				}

				_refreshEnabledActionsNeeded = false;

				EnabledActions4CashDeskWindowEnum enabledActions = 0;

				if (onlyUpdateEnabledActionsFromSelectedOperation)
				{
					enabledActions = EnabledActions;
					enabledActions &= ~EnabledActions4CashDeskWindowEnum.ProductOperationDetails;
					enabledActions &= ~EnabledActions4CashDeskWindowEnum.ProductOperationDelete;
				}
				else
				{
					// A null right result counts as granted. Without the manual sales right,
					// capture stays disabled and the current operation type is set to sale.
					ValidationView result = TransactionServiceManager.MyInstance.GetTransactionRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, TransactionFunctionEnum.ManualSales);
					if (result == null || result.Value)
					{
						enabledActions |= EnabledActions4CashDeskWindowEnum.CaptureProductOperation;
					}
					else
					{
						CurrentOperationTypeIsSale = true;
					}

					// Validation needs a valid current operation, plus either the transaction end
					// or an empty list with issuing done, or a last displayed operation that is
					// not a payment. An empty list while issuing is still running enables nothing.
					if ((_showTransactionEnd || _operationsToDisplay == null || _operationsToDisplay.Count == 0) && IssuingManager.IsIssuingDone())
					{
						if (_isCurrentOperationValid)
						{
							enabledActions |= EnabledActions4CashDeskWindowEnum.ProductOperationValidation;
						}
					}
					else if (_operationsToDisplay != null && _operationsToDisplay.Count > 0 && _operationsToDisplay[_operationsToDisplay.Count - 1].Type != OperationTypeEnum.Payment && _isCurrentOperationValid)
					{
						enabledActions |= EnabledActions4CashDeskWindowEnum.ProductOperationValidation;
					}

					if (_operationsToDisplay != null && _operationsToDisplay.Count > 0)
					{
						enabledActions |= EnabledActions4CashDeskWindowEnum.TransactionCancellation;
					}
				}

				// Delete and details need the transaction end hidden, issuing done, no pending
				// clear, no order closing, and a selected row that carries a ProductOperationView.
				if (!_showTransactionEnd && IssuingManager.IsIssuingDone() && !_waitClearIssuingDone && !_closingOrders && SelectedOperation != null && SelectedOperation.Tag is ProductOperationView)
				{
					ProductOperationDeletionModeEnum? deletionMode = TransactionServiceManager.MyInstance.GetProductOperationDeletionMode(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, (ProductOperationView)SelectedOperation.Tag);
					if (deletionMode != null)
					{
						// ByOperation always allows delete, and details only for sale rows.
						// ByTransaction allows delete only with the right to cancel just the
						// selected operation. A null mode enables neither.
						switch ((ProductOperationDeletionModeEnum)deletionMode)
						{
							case ProductOperationDeletionModeEnum.ByOperation:
								{
									enabledActions |= EnabledActions4CashDeskWindowEnum.ProductOperationDelete;
									if (SelectedOperation.Type == OperationTypeEnum.Sale)
									{
										enabledActions |= EnabledActions4CashDeskWindowEnum.ProductOperationDetails;
									}
								}
								break;
							case ProductOperationDeletionModeEnum.ByTransaction:
								{
									ValidationView result = TransactionServiceManager.MyInstance.GetTransactionRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, TransactionFunctionEnum.CancelOnlySelectedOperation);
									if (result == null || result.Value)
									{
										enabledActions |= EnabledActions4CashDeskWindowEnum.ProductOperationDelete;
									}
								}
								break;
						}
					}
				}

				EnabledActions = enabledActions;
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod());
				}
			}
		}

		#endregion Methods
	}
}
