/*
 * Edits a transaction filter for the current shift through four attributes: a transaction number,
 * an amount, and for each a flag marking it as indifferent. The constructor loads the main
 * currency and the filter's attribute types and feeds the types to UpdateControls, which copies
 * their defaults into the window properties and enables the matching controls. Every edit seen in
 * OnPropertyChanged is sent to ShiftServiceManager.SetShiftFilterAttribute, and any non-empty
 * answer runs through UpdateControls again. Attributes turns the current window values back into
 * attribute views, one for each id the service has offered.
 */
namespace Torvozo.CashDeskApplication
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using Torvozo.Services;
	using Torvozo.CashDeskServices;
	using Torvozo.CashDeskPresentationLayer;

	public class TransactionFilterWindowManager : Torvozo.CashDeskPresentationLayer.TransactionFilterWindowManager
	{
		private const string _cTransactionId = "TransactionNumber";
		private const string _cIndifferentTransactionNumberId = "IndifferentTransactionNumber";
		private const string _cIndifferentTransactionAmountId = "IndifferentTransactionAmount";
		private const string _cAmountId = "TransactionAmount";

		private Context _context = null;
		private Torvozo.CashDeskServices.FilterView _filter = null;

		/// <summary>
		/// Used only to format the amount label; when it is null the label stays empty.
		/// </summary>
		private Torvozo.CashDeskServices.CurrencyView _mainCurrency;

		/// <summary>
		/// Records which of the four ids the service has offered; Attributes emits a view only for
		/// ids found here.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, AttributeTypeView> _attributeTypesDictionary = new System.Collections.Generic.Dictionary<string, AttributeTypeView>();

		/// <summary>
		/// Lets HelperClass.GetDefaultValueOfAttribute run only on the first array UpdateControls
		/// receives.
		/// </summary>
		private bool _defaultValueUpdateIsNeeded = true;

		public TransactionFilterWindowManager(Context context, Torvozo.CashDeskServices.FilterView filter)
			: base()
		{
			this._context = context;
			this._filter = filter;

			this._mainCurrency = CurrencyServiceManager.MyInstance.GetMainCurrency(this._context != null ? this._context.Login : null);

			ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

			// A null right counts as allowed; the extension is off only when the right's Value is
			// false.
			this.UseTouchScreenExtension = (touchScreenRight == null || touchScreenRight.Value);

			AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.GetShiftFilterAttributeTypes(this._context.Login, this._context.Shift, this._filter);
			if (attributeArray != null && attributeArray.Length > 0)
			{
				this.UpdateControls(attributeArray);
			}

			// Runs after the service defaults are applied, so the number starts at 1 whatever
			// default came back; the Amount notification then formats the amount label and sends
			// the current amount to the service.
			this.Number = 1;
			this.OnPropertyChanged(new PropertyChangedEventArgs("Amount"));

			this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		}

		public AttributeView[] Attributes
		{
			get
			{
				List<AttributeView> attributeViewList = new List<AttributeView>();

				if (this._attributeTypesDictionary.ContainsKey(_cIndifferentTransactionNumberId))
				{
					AttributeView attributeView = new AttributeView();

					attributeView.AttributeTypeId = _cIndifferentTransactionNumberId;
					attributeView.Value = this.IndifferentNumber;

					attributeViewList.Add(attributeView);
				}

				if (this._attributeTypesDictionary.ContainsKey(_cTransactionId))
				{
					AttributeView attributeView = new AttributeView();

					attributeView.AttributeTypeId = _cTransactionId;
					// An indifferent number is sent as 0 instead of the entered value.
					attributeView.Value = (!this.IndifferentNumber) ? this.Number : 0;

					attributeViewList.Add(attributeView);
				}

				if (this._attributeTypesDictionary.ContainsKey(_cIndifferentTransactionAmountId))
				{
					AttributeView attributeView = new AttributeView();

					attributeView.AttributeTypeId = _cIndifferentTransactionAmountId;
					attributeView.Value = this.IndifferentAmount;

					attributeViewList.Add(attributeView);
				}

				if (this._attributeTypesDictionary.ContainsKey(_cAmountId))
				{
					AttributeView attributeView = new AttributeView();

					attributeView.AttributeTypeId = _cAmountId;
					// The object cast gives the conditional a type that null fits; an indifferent
					// amount is sent as null, unlike the number, which becomes 0.
					attributeView.Value = (!this.IndifferentAmount) ? (object)this.Amount : null;

					attributeViewList.Add(attributeView);
				}

				// Called with an array built from the list, before the list is copied again into
				// the returned array.
				HelperClass.SetDefaultValueOfAttribute(attributeViewList.ToArray());
				return attributeViewList.ToArray();
			}
		}

		#region Overrides of Base Members...

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			#region Indifferent Number...

			// Toggling the flag stores it on the filter; the returned types then reset the window
			// properties through UpdateControls.
			if (e.PropertyName == "IndifferentNumber")
			{
				AttributeView attributeView = new AttributeView();

				attributeView.AttributeTypeId = _cIndifferentTransactionNumberId;
				attributeView.Value = this.IndifferentNumber;

				AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(this._context.Login, this._context.Shift, this._filter, attributeView);

				if (attributeArray != null && attributeArray.Length > 0)
				{
					UpdateControls(attributeArray);
				}
			}
			#endregion

			#region Number...

			if (e.PropertyName == "Number")
			{
				AttributeView attributeView = new AttributeView();

				attributeView.AttributeTypeId = _cTransactionId;
				// A zero number is raised to 1 before sending, so this path never passes 0 to the
				// service, although UpdateControls sets 0 when the type has no default.
				if (this.Number == 0)
				{
					this.Number = 1;
				}
				attributeView.Value = this.Number;

				AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(this._context.Login, this._context.Shift, this._filter, attributeView);

				if (attributeArray != null && attributeArray.Length > 0)
				{
					UpdateControls(attributeArray);
				}
			}
			#endregion

			#region Indifferent Amount...

			if (e.PropertyName == "IndifferentAmount")
			{
				AttributeView attributeView = new AttributeView();

				attributeView.AttributeTypeId = _cIndifferentTransactionAmountId;
				attributeView.Value = this.IndifferentAmount;

				AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(this._context.Login, this._context.Shift, this._filter, attributeView);

				if (attributeArray != null && attributeArray.Length > 0)
				{
					UpdateControls(attributeArray);
				}
			}
			#endregion

			#region Amount...

			// The label shows the formatted amount after an arrow: if Format returns "12.50", the
			// label reads "-> 12.50". With no main currency or an empty result it is empty.
			if (e.PropertyName == "Amount")
			{
				string amountText = string.Empty;
				if (this._mainCurrency != null)
				{
					amountText = CurrencyServiceManager.MyInstance.Format(this.Amount, this._mainCurrency);
				}

				if (amountText.Length > 0)
				{
					amountText = amountText.Insert(0, "-> ");
				}

				this.AmountLabel = amountText;

				AttributeView attributeView = new AttributeView();

				attributeView.AttributeTypeId = _cAmountId;
				// The amount is sent to the service even when the label is empty.
				attributeView.Value = this.Amount;

				AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(this._context.Login, this._context.Shift, this._filter, attributeView);

				if (attributeArray != null && attributeArray.Length > 0)
				{
					UpdateControls(attributeArray);
				}
			}
			#endregion
		}

		#endregion

		#region Filter's Helpers...

		/// <summary>
		/// Applies each recognized type: sets its property to a fixed fallback, overrides that with
		/// DefaultValue when present, enables the control unless ReadOnly, and records the type.
		/// Types with other ids or of other view classes are skipped.
		/// </summary>
		private void UpdateControls(AttributeTypeView[] array)
		{
			if (array != null)
			{
				if (this._defaultValueUpdateIsNeeded)
				{
					HelperClass.GetDefaultValueOfAttribute(array);
					this._defaultValueUpdateIsNeeded = false;
				}

				foreach (AttributeTypeView attributeType in array)
				{
					#region Indifferent Number...

					if (attributeType is BooleanAttributeTypeView && attributeType.Id == TransactionFilterWindowManager._cIndifferentTransactionNumberId)
					{
						// True is the fallback when the type has no default, which leaves the
						// Number control disabled below.
						this.IndifferentNumber = true;
						BooleanAttributeTypeView booleanAttributeType = (BooleanAttributeTypeView)attributeType;

						if (booleanAttributeType.DefaultValue != null)
						{
							this.IndifferentNumber = (bool)booleanAttributeType.DefaultValue;
						}

						this.EnabledControls |= (booleanAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly) ? 0 : Controls4TransactionFilterWindowEnum.IndifferentNumber;
						// Reads the flag just set above; because flags are only OR'ed in, a later
						// switch to indifferent does not disable Number here.
						this.EnabledControls |= (this.IndifferentNumber) ? 0 : Controls4TransactionFilterWindowEnum.Number;

						this._attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion

					#region Number...

					if (attributeType is NumericAttributeTypeView && attributeType.Id == TransactionFilterWindowManager._cTransactionId)
					{
						this.Number = 0;
						NumericAttributeTypeView numericAttributeType = (NumericAttributeTypeView)attributeType;

						if (numericAttributeType.DefaultValue != null)
						{
							// DefaultValue must hold a boxed decimal: the int cast drops any
							// fraction, so 3.7 becomes 3, and a box of another type throws
							// InvalidCastException.
							this.Number = (int)(decimal)numericAttributeType.DefaultValue;
						}

						this.EnabledControls |= (numericAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly) ? 0 : Controls4TransactionFilterWindowEnum.Number;

						this._attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion

					#region Indifferent Amount...

					if (attributeType is BooleanAttributeTypeView && attributeType.Id == TransactionFilterWindowManager._cIndifferentTransactionAmountId)
					{
						this.IndifferentAmount = true;
						BooleanAttributeTypeView booleanAttributeType = (BooleanAttributeTypeView)attributeType;

						if (booleanAttributeType.DefaultValue != null)
						{
							this.IndifferentAmount = (bool)booleanAttributeType.DefaultValue;
						}

						this.EnabledControls |= (booleanAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly) ? 0 : Controls4TransactionFilterWindowEnum.IndifferentAmount;
						// Same rule as for the number: the Amount control is enabled only while
						// the amount is not indifferent.
						this.EnabledControls |= (this.IndifferentAmount) ? 0 : Controls4TransactionFilterWindowEnum.Amount;

						this._attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion

					#region Amount...

					if (attributeType is NumericAttributeTypeView && attributeType.Id == TransactionFilterWindowManager._cAmountId)
					{
						this.Amount = new decimal(0);
						NumericAttributeTypeView numericAttributeType = (NumericAttributeTypeView)attributeType;

						if (numericAttributeType.DefaultValue != null)
						{
							// Unboxed as decimal; a boxed value of any other type throws
							// InvalidCastException.
							this.Amount = (decimal)numericAttributeType.DefaultValue;
						}

						this.EnabledControls |= (numericAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly) ? 0 : Controls4TransactionFilterWindowEnum.Amount;

						this._attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion
				}
			}
		}
		#endregion
	}
}
