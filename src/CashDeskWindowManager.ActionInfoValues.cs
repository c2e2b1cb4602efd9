/*
 * Works out how each action pad entry should look from the cash desk's current selection state:
 * its text, its font, whether it shows as pressed and whether it shows as blocked. Each of the
 * four lookups switches on the view's Action and reads the class's private selection fields
 * (customers, catalog, categories, product and the date, time, deposit, medium and feeding modes)
 * without changing them. The one exception is the font lookup, which creates a bold pad font on
 * first use and keeps it. Each lookup wraps its switch in optional entry and exit tracing inside
 * try/finally. Mode fields come in plain and "AndBlocked" pairs: the text, font and pressed
 * lookups accept either member of a pair, while the blocked lookup accepts only the AndBlocked
 * member.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.TouchControls;
using TorvoZo.Windows.Forms.CrystalReportControls;
using Torvozo.Helpers;
using Torvozo.Services;
using Torvozo.CashDeskServices;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.ConfiguratorApplication;
using Torvozo.CRMApplication;
using Torvozo.Application;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// The CashDeskWindowManager class is responsible for the initialization and administration of all the windows of the cash_desk application
	/// </summary>
	internal partial class CashDeskWindowManager : CashDeskPresentationLayer.CashDeskWindowManager
	{
		#region Methods
		/// <summary>
		/// Gets the value to display for the specified action info view.
		/// </summary>
		/// <param name="actionInfo">The action info view.</param>
		private string GetActionInfoTextValue(ActionInfoView actionInfo)
		{
			// A null view returns null before any tracing, so no entry or exit trace is written,
			// and the finally block below never sees a null view.
			if (actionInfo == null) return null;
			
			if (TraceHelper.UseMethodCallTracking)
			{
				// The action name is passed with both the entry and the exit trace so the two can
				// be matched per action.
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
			}

            // The try/finally makes the exit trace run after every one of the early returns in the
            // switch, and also when a lookup throws.
            try
            {
                // Listed actions with nothing selected return string.Empty, and unlisted actions
                // fall through to null, so a caller can tell "no value yet" apart from "this
                // action carries no value".
                switch (actionInfo.Action)
                {
                    case ActionPadActionEnum.SetCustomerPrivateName:
                        return (_b2cCustomer != null) ? _b2cCustomer.ToString() : string.Empty;
                    case ActionPadActionEnum.SetFamilyPrivateName:
                        // The family is fetched from the service with the current login on every
                        // call and is not cached here; without a B2C customer or with an empty
                        // FamilyId, no service call is made.
                        FamilyView family = ((_b2cCustomer != null) && !string.IsNullOrEmpty(_b2cCustomer.FamilyId)) ? FamilyServiceManager.MyInstance.GetFamily(_currentContext.Login, _b2cCustomer.FamilyId) : null;
                        return (family != null) ? family.StringRepresentation : string.Empty;
                    case ActionPadActionEnum.SetCustomerCompanyName:
                        return (_b2bCustomer != null) ? _b2bCustomer.ToString() : string.Empty;
                    case ActionPadActionEnum.SetCatalog:
                        return (_catalog != null) ? _catalog.ToString() : string.Empty;
                    case ActionPadActionEnum.SetPriceCategory:
                        return (_priceCategory != null) ? _priceCategory.ToString() : string.Empty;
                    case ActionPadActionEnum.SetProductCategory:
                        return (_productCategory != null) ? _productCategory.ToString() : string.Empty;
                    case ActionPadActionEnum.SetValidityCategory:
                        return (_validityCategory != null) ? _validityCategory.ToString() : string.Empty;
                    case ActionPadActionEnum.SetConsumerCategory:
                        return (_consumerCategory != null) ? _consumerCategory.ToString() : string.Empty;
                    case ActionPadActionEnum.MagicSetProduct:
                        return (_product != null) ? _product.ToString() : string.Empty;
                    case ActionPadActionEnum.SetSingleTicketProduct:
                        // The typed product actions show text only when the selected product has
                        // the matching type. For example, a Card product shows under
                        // MagicSetProduct and SetCardProduct, but SetSingleTicketProduct returns
                        // empty.
                        return ((_product != null) && (_product.Type == ProductTypeEnum.SingleTicket)) ? _product.ToString() : string.Empty;
                    case ActionPadActionEnum.SetGroupTicketProduct:
                        return ((_product != null) && (_product.Type == ProductTypeEnum.GroupTicket)) ? _product.ToString() : string.Empty;
                    case ActionPadActionEnum.SetCardProduct:
                        return ((_product != null) && (_product.Type == ProductTypeEnum.Card)) ? _product.ToString() : string.Empty;
                    case ActionPadActionEnum.SetProductValidityStartDateTomorrow:
                        // Both Tomorrow and TomorrowAndBlocked show the last selected date,
                        // formatted with the current culture's short date pattern.
                        return ((_dateMode == DateMode.Tomorrow) || (_dateMode == DateMode.TomorrowAndBlocked)) ? _lastSelectedValidityStartDate.ToShortDateString() : string.Empty;
                    case ActionPadActionEnum.SetProductValidityStartDateCustom:
                        return ((_dateMode == DateMode.SpecificDate) || (_dateMode == DateMode.SpecificDateAndBlocked)) ? _lastSelectedValidityStartDate.ToShortDateString() : string.Empty;
                    case ActionPadActionEnum.SetProductValidityStartTimeCustom:
                        // Unlike the date cases, the time is shown with its own ToString rather
                        // than a short date format.
                        return ((_timeMode == TimeMode.SpecificTime) || (_timeMode == TimeMode.SpecificTimeAndBlocked)) ? _lastSelectedValidityStartTime.ToString() : string.Empty;
                }

                // Reached only for actions with no case above.
                return null;
            }
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					// Logs the same action string as the entry trace.
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
				}
			}
		}

		/// <summary>
		/// Gets the font to use for the specified action info view.
		/// </summary>
		/// <param name="actionInfo">The action info view.</param>
		private System.Drawing.Font GetActionInfoFontValue(ActionInfoView actionInfo)
		{
			if (actionInfo == null) return null;

			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
			}

			try
			{
				// matchAction records whether this method styles the action at all; applyBoldFont
				// records whether that styling is bold.
				bool matchAction = false;
                bool applyBoldFont = false;

                // For each action listed in both switches, the font is bold exactly when
                // GetActionInfoTextValue would return non-empty text.
                switch (actionInfo.Action)
                {
                    case ActionPadActionEnum.SetCustomerPrivateName:
                        matchAction = true;
                        applyBoldFont = (_b2cCustomer != null);
                        break;
                    case ActionPadActionEnum.SetFamilyPrivateName:
                        matchAction = true;
                        // This repeats the family lookup from GetActionInfoTextValue, so asking
                        // for both the text and the font of this action fetches the family twice.
                        FamilyView family = ((_b2cCustomer != null) && !string.IsNullOrEmpty(_b2cCustomer.FamilyId)) ? FamilyServiceManager.MyInstance.GetFamily(_currentContext.Login, _b2cCustomer.FamilyId) : null;
                        applyBoldFont = (family != null);
                        break;
                    case ActionPadActionEnum.SetCustomerCompanyName:
                        matchAction = true;
                        applyBoldFont = (_b2bCustomer != null);
                        break;
                    case ActionPadActionEnum.SetCatalog:
                        matchAction = true;
                        applyBoldFont = (_catalog != null);
                        break;
                    case ActionPadActionEnum.SetPriceCategory:
                        matchAction = true;
                        applyBoldFont = (_priceCategory != null);
                        break;
                    case ActionPadActionEnum.SetProductCategory:
                        matchAction = true;
                        applyBoldFont = (_productCategory != null);
                        break;
                    case ActionPadActionEnum.SetValidityCategory:
                        matchAction = true;
                        applyBoldFont = (_validityCategory != null);
                        break;
                    case ActionPadActionEnum.SetConsumerCategory:
                        matchAction = true;
                        applyBoldFont = (_consumerCategory != null);
                        break;
                    case ActionPadActionEnum.MagicSetProduct:
                        matchAction = true;
                        applyBoldFont = (_product != null);
                        break;
                    case ActionPadActionEnum.SetSingleTicketProduct:
                        matchAction = true;
                        applyBoldFont = ((_product != null) && (_product.Type == ProductTypeEnum.SingleTicket));
                        break;
                    case ActionPadActionEnum.SetGroupTicketProduct:
                        matchAction = true;
                        applyBoldFont = ((_product != null) && (_product.Type == ProductTypeEnum.GroupTicket));
                        break;
                    case ActionPadActionEnum.SetCardProduct:
                        matchAction = true;
                        applyBoldFont = ((_product != null) && (_product.Type == ProductTypeEnum.Card));
                        break;
                    case ActionPadActionEnum.SetProductValidityStartDateTomorrow:
                        // For the date and time modes, matchAction itself depends on the mode.
                        // When the mode is off the method returns null rather than the regular pad
                        // font, unlike the selection cases, which return the regular font when
                        // nothing is selected.
                        matchAction = ((_dateMode == DateMode.Tomorrow) || (_dateMode == DateMode.TomorrowAndBlocked));
                        applyBoldFont = matchAction;
                        break;
                    case ActionPadActionEnum.SetProductValidityStartDateCustom:
                        matchAction = ((_dateMode == DateMode.SpecificDate) || (_dateMode == DateMode.SpecificDateAndBlocked));
                        applyBoldFont = matchAction;
                        break;
                    case ActionPadActionEnum.SetProductValidityStartTimeCustom:
                        matchAction = ((_timeMode == TimeMode.SpecificTime) || (_timeMode == TimeMode.SpecificTimeAndBlocked));
                        applyBoldFont = matchAction;
                        break;
                }

				if (matchAction)
				{
                    if (applyBoldFont)
					{
						// The bold font is derived from CashDeskPad.Font the first time it is
						// needed and stored in _cashDeskPadBoldFont, and later calls return that
						// same instance.
						if (_cashDeskPadBoldFont == null)
						{
							_cashDeskPadBoldFont = new System.Drawing.Font(CashDeskPad.Font, System.Drawing.FontStyle.Bold);
						}
						
						return _cashDeskPadBoldFont;
					}

					// A matched action with nothing selected gets the regular pad font.
					return CashDeskPad.Font;
				}

				// Unmatched actions get null.
				return null;
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the specified action info view is pressed.
		/// </summary>
		/// <param name="actionInfo">The action info view.</param>
		/// <returns>
		/// 	<c>true</c> if the action info view is pressed; otherwise, <c>false</c>.
		/// </returns>
		private bool GetActionInfoPressedValue(ActionInfoView actionInfo)
		{
			// A null view counts as not pressed and is not traced.
			if (actionInfo == null) return false;

			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
			}
			
			try
			{
                switch (actionInfo.Action)
                {
					// All three private-customer actions share one state: they are pressed
					// whenever any B2C customer is selected.
					case ActionPadActionEnum.SearchCustomerPrivate:
					case ActionPadActionEnum.CreateCustomerPrivate:
					case ActionPadActionEnum.EditCustomerPrivate:
						return (_b2cCustomer != null);
					case ActionPadActionEnum.SearchCustomerCompany:
					case ActionPadActionEnum.CreateCustomerCompany:
					case ActionPadActionEnum.EditCustomerCompany:
						// With no ReferenceIds, any selected B2B customer presses the button; with
						// ids, only a selected customer whose Id is in the list does. For example,
						// with ReferenceIds {"A","B"}, a selected "B" gives true, a selected "C"
						// gives false, and no selection gives false.
						if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
						{
							return (_b2bCustomer != null);
						}
						else if (_b2bCustomer == null)
						{
							return false;
						}
						else
						{
							// The ids are copied into a list only to use Contains, which compares
							// the strings exactly and is case-sensitive.
							List<string> customerIdList = new List<string>(actionInfo.ReferenceIds);
							return customerIdList.Contains(_b2bCustomer.Id);
						}
					case ActionPadActionEnum.SetProductValidityStartDateTomorrow:
                        return ((_dateMode == DateMode.Tomorrow) || (_dateMode == DateMode.TomorrowAndBlocked));
                    case ActionPadActionEnum.SetProductValidityStartDateCustom:
						return ((_dateMode == DateMode.SpecificDate) || (_dateMode == DateMode.SpecificDateAndBlocked));
                    case ActionPadActionEnum.SetProductValidityStartTimeCustom:
						return ((_timeMode == TimeMode.SpecificTime) || (_timeMode == TimeMode.SpecificTimeAndBlocked));
					case ActionPadActionEnum.SetDepositMode:
						return ((_depositMode == DepositMode.Deposit) || (_depositMode == DepositMode.DepositAndBlocked));
					case ActionPadActionEnum.SetProductDataCarrier:
						// Pressed when the current product operation already carries a non-empty
						// data carrier id.
						return (!String.IsNullOrEmpty(_currentContext.ProductOperation.DataCarrierId));
                    case ActionPadActionEnum.SetBookingModeAssociated:
						// Depends on the login mode, not on the selection fields.
						return _currentContext.Login.LoginMode == LoginModeEnum.Associated;
					case ActionPadActionEnum.SetMediumNone:
						// SetMediumNone is pressed by the Keycard modes, either plain or blocked.
						return ((_ticketMediumTypeMode == TicketMediumTypeMode.Keycard) || (_ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked));
					case ActionPadActionEnum.SetMediumBarcode:
						return ((_ticketMediumTypeMode == TicketMediumTypeMode.Barcode) || (_ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked));
					case ActionPadActionEnum.SetMediumSwatch:
						return ((_ticketMediumTypeMode == TicketMediumTypeMode.Swatch) || (_ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked));
					case ActionPadActionEnum.SetMediumFrontalFeeding:
                        return ((_frontalFeedingMode == FrontalFeedingMode.FrontalFeeding) || (_frontalFeedingMode == FrontalFeedingMode.FrontalFeedingAndBlocked));
					// Any other action is never shown as pressed.
					default:
						return false;
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the specified action info view is blocked.
		/// </summary>
		/// <param name="actionInfo">The action info view.</param>
		/// <returns>
		/// 	<c>true</c> if the action info view is blocked; otherwise, <c>false</c>.
		/// </returns>
		private bool GetActionInfoBlockedValue(ActionInfoView actionInfo)
		{
			// A null view counts as not blocked and is not traced.
			if (actionInfo == null) return false;

			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
			}

			try
			{
                // Only the AndBlocked member of a mode pair counts here. For example, _dateMode
                // Tomorrow gives pressed true and blocked false for
                // SetProductValidityStartDateTomorrow, while TomorrowAndBlocked gives true for
                // both.
                switch (actionInfo.Action)
                {
                    case ActionPadActionEnum.SetProductValidityStartDateTomorrow:
                        return (_dateMode == DateMode.TomorrowAndBlocked);
                    case ActionPadActionEnum.SetProductValidityStartDateCustom:
                        return (_dateMode == DateMode.SpecificDateAndBlocked);
                    case ActionPadActionEnum.SetProductValidityStartTimeCustom:
                        return (_timeMode == TimeMode.SpecificTimeAndBlocked);
					case ActionPadActionEnum.SetDepositMode:
						return (_depositMode == DepositMode.DepositAndBlocked);
					case ActionPadActionEnum.SetMediumNone:
						return (_ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked);
					case ActionPadActionEnum.SetMediumBarcode:
						return (_ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked);
					case ActionPadActionEnum.SetMediumSwatch:
						return (_ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked);
					case ActionPadActionEnum.SetMediumFrontalFeeding:
						return (_frontalFeedingMode == FrontalFeedingMode.FrontalFeedingAndBlocked);
					// Customer, data carrier, booking mode and all other actions are never
					// blocked.
					default:
						return false;
				}
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    // The exit trace runs here whichever case returned above.
                    TraceHelper.TraceMethodLeft(MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
                }
            }
        }
        #endregion
    }
}
