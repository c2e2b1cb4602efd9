/*
 * Resets the current product operation to preferred defaults taken from the service managers, and
 * rebuilds the list of operations shown for the transaction. UpdateContextWithPreferredData takes
 * a flag set and runs one section per flag, or every section when the set is None. Each section
 * either writes into _currentContext.ProductOperation or updates a mode field such as
 * _depositMode, _dateMode, _timeMode, _ticketMediumTypeMode or _frontalFeedingMode. Sections that
 * change anything shown on the action pad set one shared flag, and the pad is redrawn once at the
 * end. CreateNewCurrentProductOperation copies the current operation into a fresh one and
 * re-applies the quantity, date and issuing-media preferences.
 * UpdateOperationsToShowWithTransactionData rebuilds the operation dictionary, the bound display
 * list and the running balance from the transaction's product and payment operations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

using DevExpress.XtraGrid.Views.Grid;

using GCashDeskService = Torvozo.CashDeskServices.Gen.CashDeskService;
using Torvozo.Application;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskServices.Printing;
using Torvozo.CashDeskServices.Printing.Preamble;
using Torvozo.Helpers;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using Torvozo.Services.Printing;
using Torvozo.CRMApplication;
using Torvozo.ConfiguratorApplication;

using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Internationalization;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.LocalEntryDevice;
using TorvoZo.Windows.Forms.CrystalReportControls;
using TorvoZo.Windows.Forms.TouchControls;
using FormSecondaryWindow = Torvozo.CashDeskApplication.FormSecondaryWindow;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// This class represents the Cashdesk application initialised as a CashDeskWindowManager.
	/// </summary>
	internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
	{
		/// <summary>
		/// Evaluates the given preferred data in the current context and updates the context
		/// if any preferrences match the current context.
		/// There are validity checks made in the Backbone to determine if preferred data
		/// can be used.
		/// </summary>
		/// <param name="preferredData">Flag enum with the required preferences</param>
		private void UpdateContextWithPreferredData(PreferredDataEnum preferredData)
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), preferredData.ToString());
			}

			// The finally block writes the exit trace even when a service call below throws, and
			// the exception still reaches the caller.
			try
			{
				// Collects whether any section changed pad-visible state, so UpdateActionPad runs
				// at most once at the end rather than once per section.
				bool updateActionPad = false;

				// Every section uses the same test: None means apply all preferences, otherwise a
				// section runs only when its bit is set; for example Quantity | Date runs only the
				// quantity and date sections.
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.CurrentActionType) == PreferredDataEnum.CurrentActionType)
				{
					// CreateNewCurrentProductOperation reads this flag to choose Sale or Refund
					// for the next operation.
					this.CurrentOperationTypeIsSale = true;
				}

				// Cashdesk pad
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.CashDeskPad) == PreferredDataEnum.CashDeskPad)
				{
					updateActionPad = true;

					// Clear existing cashdesk pad
					HelperClass.ClearActionPad(CashDeskPad);
					// The start panel is reset before loading, so it stays null when the loaded
					// view yields no panels.
					_actionPadStartPanel = null;

					// Load
					ActionPadView padView = ActionPadServiceManager.MyInstance.GetMainActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, ActionPadRoleEnum.Client);
					// The first panel returned becomes the start panel; the login passed to
					// GetMainActionPad is null when there is no context or no login.
					List<Control> panels = HelperClass.LoadActionPadView(padView, this.CashDeskPad);
					if (panels.Count > 0)
					{
						_actionPadStartPanel = panels[0];
					}
				}

				// Favorite custom pad
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.FavoriteCustomPad) == PreferredDataEnum.FavoriteCustomPad)
				{
					updateActionPad = true;

					// Dispose existing favorite custom pad
					_actionPadFavoriteCustomPanel?.Dispose();
					// The old favorite panel is disposed before it is replaced, and the field
					// stays null if the FavoriteCustomer view yields no panels; those panels are
					// also loaded into CashDeskPad.
					_actionPadFavoriteCustomPanel = null;

					// Load
					ActionPadView padView2 = ActionPadServiceManager.MyInstance.GetMainActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, ActionPadRoleEnum.FavoriteCustomer);
					List<Control> panels2 = HelperClass.LoadActionPadView(padView2, this.CashDeskPad);
					if (panels2.Count > 0)
					{
						_actionPadFavoriteCustomPanel = panels2[0];
					}
				}

				// Quantity
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.Quantity) == PreferredDataEnum.Quantity)
				{
					_withQuantityConcat = false;

					// Int32.MinValue stays as the quantity when the service returns no quantity
					// filter.
					_currentContext.ProductOperation.Quantity = Int32.MinValue;
					NumericAttributeTypeView numericAttributeType = ProductOperationServiceManager.MyInstance.GetQuantityFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
					if (numericAttributeType != null)
					{
						decimal preferredQuantity = 0;
						// The default is converted in this order: an Int32 is used as is; a
						// Decimal is truncated toward zero (2.9 becomes 2); any other non-null
						// value is parsed from its text in the current culture ("3" becomes 3);
						// otherwise the filter's MinValue is truncated. Decimal.ToInt32 throws
						// OverflowException for values outside the Int32 range.
						if (numericAttributeType.DefaultValue is Int32)
						{
							_currentContext.ProductOperation.Quantity = (Int32)numericAttributeType.DefaultValue;
						}
						else if (numericAttributeType.DefaultValue is Decimal)
						{
							_currentContext.ProductOperation.Quantity = Decimal.ToInt32((Decimal)numericAttributeType.DefaultValue);
						}
						else if (numericAttributeType.DefaultValue != null && Decimal.TryParse(numericAttributeType.DefaultValue.ToString(), out preferredQuantity))
						{
							_currentContext.ProductOperation.Quantity = Decimal.ToInt32(preferredQuantity);
						}
						else
						{
							_currentContext.ProductOperation.Quantity = Decimal.ToInt32(numericAttributeType.MinValue);
						}
					}

					// Raised whether or not a filter came back, so bound views always re-read the
					// quantity.
					OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationQuantity"));
				}

				// Date
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.Date) == PreferredDataEnum.Date)
				{
					// Fetched lazily and at most once per call, then shared by the deposit step
					// and the tomorrow branch below.
					ValidityStartDatePreferenceView validityStartDatePreference = null;

					//update deposit mode
					bool enabled = true;
					// A blocked deposit stays unless the Modify product-right validation returns
					// Value false; a null validation keeps the block.
					if (_depositMode == DepositMode.DepositAndBlocked)
					{
						enabled = false;
						ValidationView productRightValidation = ProductOperationServiceManager.MyInstance.GetProductRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, ProductFunctionEnum.Modify);
						if (productRightValidation != null && !productRightValidation.Value)
						{
							enabled = true;
						}
					}
					if (enabled)
					{
						// The deposit mode is recomputed from the preference and is Deposit only
						// when the preference says so. The operation's Deposit flag and the pad
						// are touched only when the mode actually changes.
						var oldDepositMode = _depositMode;
						_depositMode = DepositMode.None;
						if (validityStartDatePreference == null)
						{
							validityStartDatePreference = ProductOperationServiceManager.MyInstance.GetValidityStartDatePreference(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
						}
						if (validityStartDatePreference != null && validityStartDatePreference.Deposit)
						{
							_depositMode = DepositMode.Deposit;
						}
						if (oldDepositMode != _depositMode)
						{
							updateActionPad = true;
							_currentContext.ProductOperation.Deposit = ((_depositMode == DepositMode.Deposit) || (_depositMode == DepositMode.DepositAndBlocked));
						}
					}

					// Change date
					DateAttributeTypeView validityStartDate = ProductOperationServiceManager.MyInstance.GetValidityStartDateFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
					// The date step is skipped when there is no filter or the filter is time-only.
					if ((validityStartDate != null) && (validityStartDate.DateType != DateAttributeTypeEnum.Time))
					{
						enabled = true;
						// Blocked date modes keep the last selected date unless it falls outside
						// MinValue to MaxValue. For example, a blocked date of the 5th with an
						// allowed range of the 6th to the 10th is released and recomputed.
						if ((_dateMode == DateMode.SpecificDateAndBlocked) || (_dateMode == DateMode.TomorrowAndBlocked))
						{
							enabled = false;
							if ((_lastSelectedValidityStartDate < validityStartDate.MinValue) || (_lastSelectedValidityStartDate > validityStartDate.MaxValue))
							{
								enabled = true;
							}
						}
						if (enabled)
						{
							DateMode oldDateMode = _dateMode;
							// The date starts as today. If DefaultValue is a DateTime, its date
							// part decides the mode: today gives Today, today plus one day gives
							// Tomorrow or TomorrowAndBlocked, and anything else gives
							// SpecificDate. A non-DateTime default leaves Today.
							_dateMode = DateMode.Today;
							_lastSelectedValidityStartDate = DateTime.Today;

							if (validityStartDate.DefaultValue is DateTime)
							{
								_lastSelectedValidityStartDate = ((DateTime)validityStartDate.DefaultValue).Date;

								if (_lastSelectedValidityStartDate == DateTime.Today)
								{
									_dateMode = DateMode.Today;
								}
								else if (_lastSelectedValidityStartDate == DateTime.Today.AddDays(1))
								{
									if (validityStartDatePreference == null)
									{
										validityStartDatePreference = ProductOperationServiceManager.MyInstance.GetValidityStartDatePreference(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
									}

									// TomorrowAndBlocked applies only when TomorrowHour has a
									// positive time of day and the clock has reached it. With
									// 16:00, a call at 17:30 blocks and a call at 15:00 gives
									// plain Tomorrow; a TomorrowHour of midnight never blocks.
									_dateMode = ((validityStartDatePreference != null) && (validityStartDatePreference.TomorrowHour.TimeOfDay > TimeSpan.Zero) && (DateTime.Now.TimeOfDay >= validityStartDatePreference.TomorrowHour.TimeOfDay)) ? DateMode.TomorrowAndBlocked : DateMode.Tomorrow;
								}
								else
								{
									_dateMode = DateMode.SpecificDate;
								}
							}

							if (oldDateMode != _dateMode)
							{
								updateActionPad = true;
							}
						}
					}

					// Change time
					DateAttributeTypeView validityStartTime = ProductOperationServiceManager.MyInstance.GetValidityStartTimeFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
					// The time step is skipped when there is no filter or the filter is date-only.
					if ((validityStartTime != null) && (validityStartTime.DateType != DateAttributeTypeEnum.Date))
					{
						enabled = true;
						// A blocked time stays unless it lies outside the time-of-day part of the
						// filter's MinValue and MaxValue.
						if (_timeMode == TimeMode.SpecificTimeAndBlocked)
						{
							enabled = false;
							if ((_lastSelectedValidityStartTime < validityStartTime.MinValue.TimeOfDay) || (_lastSelectedValidityStartTime > validityStartTime.MaxValue.TimeOfDay))
							{
								enabled = true;
							}
						}
						if (enabled)
						{
							TimeMode oldTimeMode = _timeMode;
							// The time starts as the current clock time and is overwritten only by
							// a DateTime default.
							_timeMode = TimeMode.Now;
							_lastSelectedValidityStartTime = DateTime.Now.TimeOfDay;

							if (validityStartTime.DefaultValue is DateTime)
							{
								_lastSelectedValidityStartTime = ((DateTime)validityStartTime.DefaultValue).TimeOfDay;

								// Now is chosen when the date mode is a tomorrow mode and the
								// default is midnight, or when the default is within one minute of
								// the clock either way. At 10:00:30, a default of 10:00 is 0.5
								// minutes off and gives Now, while 10:05 gives SpecificTime. This
								// reads the _dateMode set earlier in this call, so the date step
								// must run first.
								_timeMode = ((_dateMode == DateMode.Tomorrow || _dateMode == DateMode.TomorrowAndBlocked) && _lastSelectedValidityStartTime == TimeSpan.Zero) || Math.Abs((DateTime.Now.TimeOfDay - _lastSelectedValidityStartTime).TotalMinutes) < 1 ? TimeMode.Now : TimeMode.SpecificTime;
							}

							if (oldTimeMode != _timeMode)
							{
								updateActionPad = true;
							}
						}
					}
				}

				// Data carrier
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.DataCarrierMode) == PreferredDataEnum.DataCarrierMode)
				{
					// ApplicationId is cleared before the data carrier service fills the operation
					// again. Its validation result is then passed to ShowValidationViewMessage.
					_currentContext.ProductOperation.ApplicationId = null;
					ValidationView validationDataCarrierResult = DataCarrierServiceManager.MyInstance.UpdateProductOperationFromDataCarrier(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, null);
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationDataCarrierResult);
				}

				// B2BCustomer
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.B2BCustomer) == PreferredDataEnum.B2BCustomer)
				{
					// The third argument is true only when explicit flags were given that include
					// neither PriceCategory nor Product. B2BCustomer alone gives true; None or
					// B2BCustomer | Product gives false.
					SetCurrent(B2BCustomerServiceManager.MyInstance.GetPreferredB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), _currentContext, (((preferredData != PreferredDataEnum.None) && ((preferredData & PreferredDataEnum.PriceCategory) != PreferredDataEnum.PriceCategory) && ((preferredData & PreferredDataEnum.Product) != PreferredDataEnum.Product))));
				}

				// B2CCustomer
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.B2CCustomer) == PreferredDataEnum.B2CCustomer)
				{
					// Only the preferred customer's Id is used; the full record is fetched through
					// GetB2CCustomer. The typed null below clears the current B2C customer and
					// picks the B2CCustomerView overload.
					B2CCustomerView preferredB2CCustomer = B2CCustomerServiceManager.MyInstance.GetPreferredB2CCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
					if (preferredB2CCustomer != null)
					{
						SetCurrent(B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, preferredB2CCustomer.Id));
					}
					else
					{
						SetCurrent((B2CCustomerView)null);
					}
				}

				// Currency
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.Currency) == PreferredDataEnum.Currency)
				{
					// When no main currency is returned, CurrencyId keeps its previous value.
					CurrencyView preferredCurrency = CurrencyServiceManager.MyInstance.GetMainCurrency(_currentContext.Login);
					if (preferredCurrency != null)
					{
						_currentContext.ProductOperation.CurrencyId = preferredCurrency.Id;
					}
				}

				// Catalog
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.Catalog) == PreferredDataEnum.Catalog)
				{
					// Sections run in source order, and each service call gets
					// _currentContext.ProductOperation after earlier sections have written to it.
					// Reordering sections can therefore change what later calls receive.
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredCatalog(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				// Price Category
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.PriceCategory) == PreferredDataEnum.PriceCategory)
				{
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredPriceCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				// Product Category
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.ProductCategory) == PreferredDataEnum.ProductCategory)
				{
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredProductCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				// Validity Category
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.ValidityCategory) == PreferredDataEnum.ValidityCategory)
				{
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredValidityCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				// Consumer Category
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.ConsumerCategory) == PreferredDataEnum.ConsumerCategory)
				{
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredConsumerCategory(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation), false);
				}

				// Product
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.Product) == PreferredDataEnum.Product)
				{
					SetCurrent(ProductOperationServiceManager.MyInstance.GetPreferredProduct(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation));
				}

				// Issuing media type
				if (preferredData == PreferredDataEnum.None || (preferredData & PreferredDataEnum.IssuingMediaType) == PreferredDataEnum.IssuingMediaType)
				{
					bool enabled = true;
					// A blocked mode maps to its medium: Keycard is the default, Barcode maps to
					// Ticket and Swatch to Swatch. That medium is re-validated, and only a
					// validation with Value false releases the block.
					if ((_ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked) || (_ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked) || (_ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked))
					{
						enabled = false;
						IssuingMediaTypeEnum issuingMediaType = IssuingMediaTypeEnum.Keycard;
						switch (_ticketMediumTypeMode)
						{
							case TicketMediumTypeMode.BarcodeAndBlocked:
								issuingMediaType = IssuingMediaTypeEnum.Ticket;

								break;
							case TicketMediumTypeMode.SwatchAndBlocked:
								issuingMediaType = IssuingMediaTypeEnum.Swatch;

								break;
						}

						ValidationView validationPreferredIssuingMediaType = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, issuingMediaType);
						if (validationPreferredIssuingMediaType != null && !validationPreferredIssuingMediaType.Value)
						{
							enabled = true;
						}
					}
					if (enabled)
					{
						ValidationView validationPreferredIssuingMediaType = null;
						// The service's preferred medium is tried first unless it is null or
						// NoMedium. On a successful validation, the mode and
						// PreferredIssuingMediaType change only if they don't already match, and a
						// blocked variant stays blocked.
						IssuingMediaTypeEnum? preferredIssuingMediaType = ProductOperationServiceManager.MyInstance.GetPreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);

						if (preferredIssuingMediaType.HasValue && preferredIssuingMediaType.Value != IssuingMediaTypeEnum.NoMedium)
						{
							validationPreferredIssuingMediaType = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, preferredIssuingMediaType.Value);
							if (validationPreferredIssuingMediaType != null && validationPreferredIssuingMediaType.Value)
							{
								switch (preferredIssuingMediaType.Value)
								{
									case IssuingMediaTypeEnum.Keycard:
										if (!((_ticketMediumTypeMode == TicketMediumTypeMode.Keycard || _ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked) && _currentContext.ProductOperation.PreferredIssuingMediaType == IssuingMediaTypeEnum.Keycard))
										{
											_ticketMediumTypeMode = _ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked ? TicketMediumTypeMode.KeycardAndBlocked : TicketMediumTypeMode.Keycard;
											_currentContext.ProductOperation.PreferredIssuingMediaType = IssuingMediaTypeEnum.Keycard;
											updateActionPad = true;
										}
										break;
									case IssuingMediaTypeEnum.Ticket:
										if (!((_ticketMediumTypeMode == TicketMediumTypeMode.Barcode || _ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked) && _currentContext.ProductOperation.PreferredIssuingMediaType == IssuingMediaTypeEnum.Ticket))
										{
											_ticketMediumTypeMode = _ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked ? TicketMediumTypeMode.BarcodeAndBlocked : TicketMediumTypeMode.Barcode;
											_currentContext.ProductOperation.PreferredIssuingMediaType = IssuingMediaTypeEnum.Ticket;
											updateActionPad = true;
										}
										break;
									case IssuingMediaTypeEnum.Swatch:
										if (!((_ticketMediumTypeMode == TicketMediumTypeMode.Swatch || _ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked) && _currentContext.ProductOperation.PreferredIssuingMediaType == IssuingMediaTypeEnum.Swatch))
										{
											_ticketMediumTypeMode = _ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked ? TicketMediumTypeMode.SwatchAndBlocked : TicketMediumTypeMode.Swatch;
											_currentContext.ProductOperation.PreferredIssuingMediaType = IssuingMediaTypeEnum.Swatch;
											updateActionPad = true;
										}
										break;
								}
							}
						}

						// If the preferred medium was missing or failed validation, Keycard,
						// Ticket and Swatch are tried in that order and the first that validates
						// wins. For example, a preferred Swatch that fails, then Keycard failing
						// and Ticket passing, gives Barcode mode with Ticket. If none validates,
						// the mode and operation are left unchanged.
						if (validationPreferredIssuingMediaType == null || !validationPreferredIssuingMediaType.Value)
						{
							validationPreferredIssuingMediaType = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, IssuingMediaTypeEnum.Keycard);
							if (validationPreferredIssuingMediaType != null && validationPreferredIssuingMediaType.Value)
							{
								if (!((_ticketMediumTypeMode == TicketMediumTypeMode.Keycard || _ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked) && _currentContext.ProductOperation.PreferredIssuingMediaType == IssuingMediaTypeEnum.Keycard))
								{
									_ticketMediumTypeMode = _ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked ? TicketMediumTypeMode.KeycardAndBlocked : TicketMediumTypeMode.Keycard;
									_currentContext.ProductOperation.PreferredIssuingMediaType = IssuingMediaTypeEnum.Keycard;
									updateActionPad = true;
								}
							}
						}

						if (validationPreferredIssuingMediaType == null || !validationPreferredIssuingMediaType.Value)
						{
							validationPreferredIssuingMediaType = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, IssuingMediaTypeEnum.Ticket);
							if (validationPreferredIssuingMediaType != null && validationPreferredIssuingMediaType.Value)
							{
								if (!((_ticketMediumTypeMode == TicketMediumTypeMode.Barcode || _ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked) && _currentContext.ProductOperation.PreferredIssuingMediaType == IssuingMediaTypeEnum.Ticket))
								{
									_ticketMediumTypeMode = _ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked ? TicketMediumTypeMode.BarcodeAndBlocked : TicketMediumTypeMode.Barcode;
									_currentContext.ProductOperation.PreferredIssuingMediaType = IssuingMediaTypeEnum.Ticket;
									updateActionPad = true;
								}
							}
						}

						if (validationPreferredIssuingMediaType == null || !validationPreferredIssuingMediaType.Value)
						{
							validationPreferredIssuingMediaType = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, IssuingMediaTypeEnum.Swatch);
							if (validationPreferredIssuingMediaType != null && validationPreferredIssuingMediaType.Value)
							{
								if (!((_ticketMediumTypeMode == TicketMediumTypeMode.Swatch || _ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked) && _currentContext.ProductOperation.PreferredIssuingMediaType == IssuingMediaTypeEnum.Swatch))
								{
									_ticketMediumTypeMode = _ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked ? TicketMediumTypeMode.SwatchAndBlocked : TicketMediumTypeMode.Swatch;
									_currentContext.ProductOperation.PreferredIssuingMediaType = IssuingMediaTypeEnum.Swatch;
									updateActionPad = true;
								}
							}
						}
					}

					// Frontal feeding is switched off whenever this section runs, even while a
					// blocked medium is kept, and ForceManualFeed is cleared with it.
					if (_frontalFeedingMode == FrontalFeedingMode.FrontalFeeding)
					{
						_frontalFeedingMode = FrontalFeedingMode.None;
						_currentContext.ProductOperation.ForceManualFeed = false;

						updateActionPad = true;
					}
				}
                
				if (updateActionPad)
				{
					// The single pad refresh for every change flagged above.
					UpdateActionPad();
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), preferredData.ToString());
				}
			}
		}

		/// <summary>
		/// Does nothing when there is no current operation. Otherwise it copies the listed fields
		/// into a new view, takes the type from CurrentOperationTypeIsSale and resets
		/// VariableValue. Fields not listed here keep the new view's defaults.
		/// </summary>
		private void CreateNewCurrentProductOperation()
		{
			if (_currentContext.ProductOperation != null)
			{
                
				ProductOperationView productOperation = new ProductOperationView();
                
				if (CurrentOperationTypeIsSale)
				{
					productOperation.Type = ProductOperationTypeEnum.Sale;
				}
				else
				{
					productOperation.Type = ProductOperationTypeEnum.Refund;
				}

				productOperation.Amount = _currentContext.ProductOperation.Amount;
				productOperation.ApplicationId = _currentContext.ProductOperation.ApplicationId;
				productOperation.B2CCustomerId = _currentContext.ProductOperation.B2CCustomerId;
				productOperation.CatalogId = _currentContext.ProductOperation.CatalogId;
				productOperation.ConsumerCategoryId = _currentContext.ProductOperation.ConsumerCategoryId;
				productOperation.CurrencyId = _currentContext.ProductOperation.CurrencyId;
				productOperation.DataCarrierId = _currentContext.ProductOperation.DataCarrierId;
				productOperation.Deposit = _currentContext.ProductOperation.Deposit;
				productOperation.ForceManualFeed = _currentContext.ProductOperation.ForceManualFeed;
				productOperation.MainProductOperationId = _currentContext.ProductOperation.MainProductOperationId;
				productOperation.NoUnitPrice = _currentContext.ProductOperation.NoUnitPrice;
				productOperation.NoValidityEndDate = _currentContext.ProductOperation.NoValidityEndDate;
				productOperation.OrderVoucher = _currentContext.ProductOperation.OrderVoucher;
				productOperation.PreferredIssuingMediaType = _currentContext.ProductOperation.PreferredIssuingMediaType;
				productOperation.PriceCategoryId = _currentContext.ProductOperation.PriceCategoryId;
				productOperation.PrimaryShortStringRepresentation = _currentContext.ProductOperation.PrimaryShortStringRepresentation;
				productOperation.ProductCategoryId = _currentContext.ProductOperation.ProductCategoryId;
				productOperation.ProductId = _currentContext.ProductOperation.ProductId;
				productOperation.Quantity = _currentContext.ProductOperation.Quantity;
				productOperation.QuantityPerMainProduct = _currentContext.ProductOperation.QuantityPerMainProduct;
				productOperation.SecondaryShortStringRepresentation = _currentContext.ProductOperation.SecondaryShortStringRepresentation;
				productOperation.SourceId = _currentContext.ProductOperation.SourceId;
				productOperation.SourceParameterIds = _currentContext.ProductOperation.SourceParameterIds;
				productOperation.StringRepresentation = _currentContext.ProductOperation.StringRepresentation;
				productOperation.UnitPrice = _currentContext.ProductOperation.UnitPrice;
				productOperation.ValidityCategoryId = _currentContext.ProductOperation.ValidityCategoryId;
				productOperation.ValidityEndDate = _currentContext.ProductOperation.ValidityEndDate;
				productOperation.ValidityStartDate = _currentContext.ProductOperation.ValidityStartDate;
				productOperation.VariableValue = 0.0M;

				_currentContext.ProductOperation = productOperation;

				// Only these three sections run again, so the customer, catalog, categories and
				// product copied above are kept while quantity, date, time and medium are reset.
				// UpdateCurrentOperation then runs on the refreshed values.
				UpdateContextWithPreferredData(PreferredDataEnum.Quantity | PreferredDataEnum.Date | PreferredDataEnum.IssuingMediaType);
				UpdateCurrentOperation();
			}
		}

		/// <summary>
		/// Rebuilds all state from the service rather than patching it. New dictionary and
		/// BindingList instances replace the old ones, which is why the Operations change
		/// notification below is needed for bindings to pick them up.
		/// </summary>
		private void UpdateOperationsToShowWithTransactionData()
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
			}

			try
			{
                
				// The balance adds sale amounts, subtracts refunds, skips order vouchers and
				// subtracts payments including their difference. For example, a sale of 50, a
				// refund of 10 and a payment of 30 with difference 0 give 50 - 10 - 30 = 10.
				_transactionAmountInMainCurrency = 0;
                
				_operations = new Dictionary<String, Operation>();
				_operationsToDisplay = new BindingList<Operation>();

				Operation operation = null;

				ProductOperationView[] productOperations = TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
				this.Cursor = Cursors.WaitCursor;
                
				// Add ProductOperations
				if ((_currentContext.Transaction != null) && (productOperations != null))
				{
					foreach (ProductOperationView productOperation in productOperations)
					{
						operation = HelperClass.ProductOperationViewToOperation(_currentContext, productOperation);
						// Identifier keys the dictionary. An operation that is null, has a null
						// identifier or repeats an identifier is left out of both the display list
						// and the balance.
						if ((operation != null) && (operation.Identifier != null) && (!_operations.ContainsKey(operation.Identifier)))
						{
							_operations.Add(operation.Identifier, operation);
							_operationsToDisplay.Add(operation);

							if (!productOperation.OrderVoucher)
							{
								_transactionAmountInMainCurrency += ((productOperation.Type == ProductOperationTypeEnum.Refund) ? -1 : 1) * productOperation.Amount;
							}
						}
					}
				}

				// Add PaymentOperations
				PaymentOperationView[] paymentOperations = TransactionServiceManager.MyInstance.GetPaymentOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
				// Payments are appended after product operations, so the display lists products
				// first.
				if ((_currentContext.Transaction != null) && (paymentOperations != null) && (paymentOperations.Length > 0))
				{
					foreach (PaymentOperationView paymentOperation in paymentOperations)
					{
						operation = HelperClass.PaymentOperationViewToOperation(_currentContext.Login, _currentContext.Transaction, paymentOperation);
						if ((operation != null) && (operation.Identifier != null) && (_operations != null) && (!_operations.ContainsKey(operation.Identifier)))
						{
							_operations.Add(operation.Identifier, operation);
							_operationsToDisplay.Add(operation);

							_transactionAmountInMainCurrency -= paymentOperation.AmountInMainCurrency + paymentOperation.AmountDifferenceInMainCurrency;
						}
					}
				}

				// B2B is enabled when the transaction has no operations of either kind, or when it
				// has some and _showTransactionEnd is set. Two product operations with
				// _showTransactionEnd false disable it.
				if (((productOperations == null) || (productOperations.Length == 0)) && ((paymentOperations == null) || (paymentOperations.Length == 0)) ||
					(((productOperations != null) && (productOperations.Length > 0) &&  _showTransactionEnd) || ((paymentOperations != null) && (paymentOperations.Length > 0) && _showTransactionEnd)))
				{
					_b2bEnabled = true;
				}
				else
				{
					_b2bEnabled = false;
				}

				// Listeners are told about the new list before the order-voucher and
				// enabled-action updates, and the balance notification comes last.
				OnPropertyChanged(new PropertyChangedEventArgs("Operations"));
				UpdateCurrentOperationOrderVoucher();
				UpdateEnabledActions(false);

				OnPropertyChanged(new PropertyChangedEventArgs("TransactionAmountValue"));
				// The default cursor is restored only on this normal path through the try block.
				this.Cursor = Cursors.Default;
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod());
				}
			}
		}

		internal void ShowSecondaryWindow(SecondaryWindowEventArgs e)
		{
			// Raises the secondary-window request through OnSecondaryWindowRequired with the
			// caller's arguments unchanged.
			OnSecondaryWindowRequired(e);
		}
	}
}
