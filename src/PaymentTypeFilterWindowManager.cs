/*
 * Extends the presentation-layer payment type filter window with the logic that keeps five
 * controls in step with the shift filter held by ShiftServiceManager. The controls are a payment
 * type list, an indifferent-amount flag, an amount field, an attribute list and an attribute value
 * list. The constructor loads the main currency and the filter's attribute types, and
 * UpdateControls fills each control whose type appears in the reply. Every change to one of those
 * values runs OnPropertyChanged, which sends it to the service and applies the returned types
 * through UpdateControls. FilterAttributes reads the current values back out, one attribute per
 * recorded type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Torvozo.Helpers;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	public class PaymentTypeFilterWindowManager : Torvozo.CashDeskPresentationLayer.PaymentTypeFilterWindowManager
	{
		#region constants
			/// <summary>
			/// Each id is matched against reply entries in UpdateControls, keys
			/// _attributeTypesDictionary, and is the AttributeTypeId of values sent to the service
			/// and returned by FilterAttributes.
			/// </summary>
			private const string _cPaymentTypeId = "PaymentType";
			private const string _cIndifferentPaymentAmountId = "IndifferentPaymentAmount";
			private const string _cAmountId = "PaymentAmount";
			private const string _cAttributeId = "PaymentAttribute";
			private const string _cValueId = "PaymentAttributeValue";		
		#endregion
	
		private Context _context;
		private Torvozo.CashDeskServices.FilterView _filter;
		#region Attributes

			/// <summary>
			/// Records every attribute type UpdateControls has handled. FilterAttributes emits one
			/// attribute per key, and keys are never removed, so a value keeps being reported once
			/// its type has appeared in any reply.
			/// </summary>
			private Dictionary<string, AttributeTypeView> _attributeTypesDictionary = new Dictionary<string, AttributeTypeView>();

			// privately hold the items for the one-to-one controls
			private List<TorvoZo.Windows.Forms.OneToOneRelationStruct> _paymentTypes = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>();
			/// <summary>
			/// Cleared at the start of each rebuild; the controls receive separate arrays through
			/// ToArray.
			/// </summary>
			private List<TorvoZo.Windows.Forms.OneToOneRelationStruct> _attributes = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>();
			private List<TorvoZo.Windows.Forms.OneToOneRelationStruct> _attributeValues = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>();

			/// <summary>
			/// Without a main currency the amount label stays empty.
			/// </summary>
			private CurrencyView _mainCurrency;
			private bool _defaultValueUpdateIsNeeded = true;
			/// <summary>
			/// Full payment type behind the current list selection, fetched on each selection
			/// change. It stays null until a payment type is selected, so no currency conversion
			/// happens before then.
			/// </summary>
			private PaymentTypeView _selectedPaymentType;
		#endregion

		#region Constructor
			public PaymentTypeFilterWindowManager(Context context, FilterView filter)
			{
				_context = context;
				_filter = filter;
				// Loaded before UpdateControls runs, because UpdateControls can raise the Amount
				// notification, whose handler formats with this currency.
				_mainCurrency = CurrencyServiceManager.MyInstance.GetMainCurrency(_context?.Login);
				
				ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
				// Off only when a touch-screen right is returned with Value false.
				this.UseTouchScreenExtension = (touchScreenRight == null || touchScreenRight.Value);
				
				// A null or empty reply leaves every control as the base class set it.
				AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.GetShiftFilterAttributeTypes(_context.Login, _context.Shift, _filter);
				if(attributesTypes != null && attributesTypes.Length > 0)
				{
					UpdateControls(attributesTypes);
				}

				// Any close that sets no other result reports Cancel.
				this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			}
		#endregion

		#region Public properties
			/// <summary>
			/// Output order is payment type, indifference flag, amount, attribute, value, each only
			/// if its type was recorded. The amount is null while IndifferentAmount is true and
			/// otherwise the boxed decimal; e.g. IndifferentAmount false with Amount 12.5 reports
			/// 12.5.
			/// </summary>
			public AttributeView[] FilterAttributes
			{
				get
				{
					List<AttributeView> list = new List<AttributeView>();
					
					if(_attributeTypesDictionary.ContainsKey(_cPaymentTypeId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cPaymentTypeId;
							attribute.Value = (BaseView) SelectedPaymentType.RelatedObject;
							list.Add(attribute);
					}

					if(_attributeTypesDictionary.ContainsKey(_cIndifferentPaymentAmountId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cIndifferentPaymentAmountId;
							attribute.Value = IndifferentAmount;
							list.Add(attribute);
					}
					if(_attributeTypesDictionary.ContainsKey(_cAmountId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cAmountId;
							attribute.Value = IndifferentAmount ? null : (object)Amount;
							list.Add(attribute);
					}

					if(_attributeTypesDictionary.ContainsKey(_cAttributeId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cAttributeId;
							attribute.Value = SelectedAttribute.RelatedObject;
							list.Add(attribute);
					}

					if(_attributeTypesDictionary.ContainsKey(_cValueId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cValueId;
							attribute.Value = SelectedAttributeValue.RelatedObject;
							list.Add(attribute);
					}
					
					HelperClass.SetDefaultValueOfAttribute(list.ToArray());

					return list.ToArray();
				}
			}
		#endregion

		#region Event handling and dispose
			/// <summary>
			/// The five watched properties follow one path: build an attribute with the matching id
			/// and value, send it with login, shift and filter to SetShiftFilterAttribute, and
			/// apply a non-empty reply through UpdateControls. UpdateControls assigns these
			/// properties and raises the Amount notification itself, so this handler can run again
			/// before an earlier call returns.
			/// </summary>
			protected override void OnPropertyChanged(PropertyChangedEventArgs e)
			{
				base.OnPropertyChanged(e);

				if(e.PropertyName == "SelectedPaymentType")
				{
					// Items added by UpdateControls wrap ListItemView objects, so the cast matches
					// them; the item's Id is used to fetch the full payment type.
					_selectedPaymentType = PaymentOperationServiceManager.MyInstance.GetPaymentType(_context.Login, ((ListItemView)SelectedPaymentType.RelatedObject).Id);
					
					AttributeView attribute = new AttributeView();
					attribute.AttributeTypeId = _cPaymentTypeId;
					attribute.Value = (BaseView) SelectedPaymentType.RelatedObject;
					
					AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
					if(attributesTypes != null && attributesTypes.Length > 0)
					{
						UpdateControls(attributesTypes);
					}
				}

				if(e.PropertyName == "IndifferentAmount")
				{
					AttributeView attribute = new AttributeView();
					attribute.AttributeTypeId = _cIndifferentPaymentAmountId;
					attribute.Value = IndifferentAmount;
					
					AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
					if(attributesTypes != null && attributesTypes.Length > 0)
					{
						UpdateControls(attributesTypes);
					}
				}

			
				// Besides sending the amount, refreshes AmountLabel with the amount expressed in
				// the main currency.
				if(e.PropertyName == "Amount")
				{
					string amountText = string.Empty;
					
					var exchangeAmount = Amount;
					CurrencyView currency = null;
					// Converts only when a main currency is known, the selected payment type has a
					// currency, and that currency differs from the main one; e.g. main currency X
					// and payment type currency Y turn an amount of 10 from Y into X, while both X
					// leaves 10 unchanged.
					if(_mainCurrency != null && _selectedPaymentType?.CurrencyId != null && _selectedPaymentType.CurrencyId.CompareTo(_mainCurrency.Id) != 0)
					{
						currency = CurrencyServiceManager.MyInstance.GetCurrency(_context?.Login, _selectedPaymentType.CurrencyId);
						if(currency != null)
						{
							// When the currency lookup returns null, the amount is formatted
							// without conversion.
							exchangeAmount = CurrencyServiceManager.MyInstance.Convert(exchangeAmount, currency, _mainCurrency);
						}
					}


					// Formatting always uses the main currency, whether or not a conversion
					// happened.
					if(_mainCurrency != null)
					{
						amountText = CurrencyServiceManager.MyInstance.Format(exchangeAmount, _mainCurrency);
					}
						
					if(amountText.Length > 0)
					{
						// The arrow prefix is added only to a non-empty text, so an empty label
						// stays empty.
						amountText = amountText.Insert(0, "-> ");
					}
					AmountLabel = amountText;
							
					AttributeView attribute = new AttributeView();
					attribute.AttributeTypeId = _cAmountId;
					// The service receives the entered amount, not the converted one.
					attribute.Value = Amount;
					
					AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
					if(attributesTypes != null && attributesTypes.Length > 0)
					{
						UpdateControls(attributesTypes);
					}
				}

				if(e.PropertyName == "SelectedAttribute")
				{
					AttributeView attribute = new AttributeView();
					attribute.AttributeTypeId = _cAttributeId;
					attribute.Value = SelectedAttribute.RelatedObject;
					
					AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
					if(attributesTypes != null && attributesTypes.Length > 0)
					{
						UpdateControls(attributesTypes);
					}
				}

				if(e.PropertyName == "SelectedAttributeValue")
				{
					AttributeView attribute = new AttributeView();
					attribute.AttributeTypeId = _cValueId;
					attribute.Value = SelectedAttributeValue.RelatedObject;
					
					AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
					if(attributesTypes != null && attributesTypes.Length > 0)
					{
						UpdateControls(attributesTypes);
					}
				}
			}
		#endregion
	
		#region Private methods
			/// <summary>
			/// Applies one reply to the controls, and a null array changes nothing. An entry is
			/// recognised by both its type and its id, and entries matching neither are ignored.
			/// Several entries can set the same enabled bit, and the one later in the array wins.
			/// </summary>
			private void UpdateControls(AttributeTypeView [] array)
			{
				if(array != null)
				{
					// HelperClass.GetDefaultValueOfAttribute runs only on the first non-null
					// reply, whether it came from the constructor or from a change.
					if(_defaultValueUpdateIsNeeded)
					{
						HelperClass.GetDefaultValueOfAttribute(array);

						_defaultValueUpdateIsNeeded = false;
					}

					foreach(AttributeTypeView attributeType in array)
					{
						//                             FIRST one to one      
						if(attributeType is ListAttributeTypeView && attributeType.Id == _cPaymentTypeId)
						{
							// Rebuild sequence shared by all three lists: clear the items, null
							// the control's items, refill, enable unless IllegalValue when a list
							// exists, publish a fresh array and select the first item matching the
							// default.
							_paymentTypes.Clear();
							//check default value for everything
							TorvoZo.Windows.Forms.OneToOneRelationStruct defaultAttribute = new TorvoZo.Windows.Forms.OneToOneRelationStruct();

							PaymentTypes=null;

							ListAttributeTypeView listAttributeType = (ListAttributeTypeView) attributeType;
							if(listAttributeType.List != null)
							{
								foreach(ListItemView listItem in listAttributeType.List)
								{
									TorvoZo.Windows.Forms.OneToOneRelationStruct attributeDefinition = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);

									// add both the displayed text and the value it stands for
									_paymentTypes.Add(attributeDefinition);

									// First match wins; e.g. items A, B, C with default C selects
									// C, and no match assigns no selection.
									if(defaultAttribute.RelatedObject == null && attributeType.DefaultValue != null) 
									{
										if(attributeDefinition.RelatedObject == (BaseView) attributeType.DefaultValue)
										{
											defaultAttribute = attributeDefinition;																					
										}
									}
								}
								// Does definition of value restriction type exist?
								EnabledControls = listAttributeType.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4PaymentTypeFilterWindowEnum.FirstOneToOneControl : EnabledControls & ~ Controls4PaymentTypeFilterWindowEnum.FirstOneToOneControl;
							}

							PaymentTypes = _paymentTypes.ToArray();
							if(defaultAttribute.RelatedObject != null)
							{
								SelectedPaymentType = defaultAttribute;
							}
							
							// store the attribute type to be able to return a data struct at the request of the calling class
							_attributeTypesDictionary[attributeType.Id] = attributeType;
						}

						
						//                              IndifferentPaymentAmount
						if(attributeType is BooleanAttributeTypeView && attributeType.Id == _cIndifferentPaymentAmountId)
						{
							// Forced to true first, so a type without a default makes the amount
							// indifferent and the line below disables the amount control.
							IndifferentAmount = true;
							
							BooleanAttributeTypeView booleanAttribute = (BooleanAttributeTypeView) attributeType;
							if(booleanAttribute.DefaultValue != null)
							{
								// The default is unboxed as bool, so a default of any other type
								// throws InvalidCastException.
								IndifferentAmount = (bool) booleanAttribute.DefaultValue;
							}

								// Does definition of value restriction type exist?
							EnabledControls = booleanAttribute.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4PaymentTypeFilterWindowEnum.SecondBooleanControl : EnabledControls & ~ Controls4PaymentTypeFilterWindowEnum.SecondBooleanControl;

							// This turns on the amount control while the indifference flag is false
							// and off while it is true. A later PaymentAmount entry in the same
							// reply can override it.
							EnabledControls = !IndifferentAmount ? EnabledControls | Controls4PaymentTypeFilterWindowEnum.SecondNumericUpDownControl : EnabledControls & ~ Controls4PaymentTypeFilterWindowEnum.SecondNumericUpDownControl;
							
							// store the attribute type to be able to return a data struct at the request of the calling class
							_attributeTypesDictionary[attributeType.Id] = attributeType;
						}
	
						//                              PaymentAmount
						if(attributeType is NumericAttributeTypeView && attributeType.Id == _cAmountId)
						{
							// Every reply carrying this type resets the amount to 0 before its
							// default is applied.
							var currentAmount = Amount;
							Amount = 0;
							// The explicit notification runs the Amount branch of
							// OnPropertyChanged, which refreshes the label and sends 0 to the
							// service; a non-empty reply there calls UpdateControls again while
							// this loop is still running.
							if(currentAmount == 0)
							{
								// the value did not change, so raise the notification explicitly
								OnPropertyChanged(new PropertyChangedEventArgs("Amount"));
							}

							NumericAttributeTypeView numericAttribute = (NumericAttributeTypeView) attributeType;
							if(numericAttribute.DefaultValue != null)
							{
								// Unboxed as decimal, so a default boxed as another numeric type
								// throws InvalidCastException.
								Amount = (decimal) numericAttribute.DefaultValue;
							}

								// Does definition of value restriction type exist?
							EnabledControls = numericAttribute.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4PaymentTypeFilterWindowEnum.SecondNumericUpDownControl : EnabledControls & ~ Controls4PaymentTypeFilterWindowEnum.SecondNumericUpDownControl;
							
							// store the attribute type to be able to return a data struct at the request of the calling class
							_attributeTypesDictionary[attributeType.Id] = attributeType;
						}
						
						//                             SECOND one to one      
						if(attributeType is ListAttributeTypeView && attributeType.Id == _cAttributeId)
						{
							// Rebuilds the attribute list with the same sequence as the payment
							// type list, using its own enabled bit.
							_attributes.Clear();
							//check default value for everything
							TorvoZo.Windows.Forms.OneToOneRelationStruct defaultAttribute = new TorvoZo.Windows.Forms.OneToOneRelationStruct();

							// Attributes is the base window's item array for the second list
							// control, not the filter output, which this class exposes as
							// FilterAttributes.
							Attributes = null;

							ListAttributeTypeView listAttributeType = (ListAttributeTypeView) attributeType;
							if(listAttributeType.List != null)
							{
								foreach(ListItemView listItem in listAttributeType.List)
								{
									TorvoZo.Windows.Forms.OneToOneRelationStruct attributeDefinition = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);

									// add both the displayed text and the value it stands for
									_attributes.Add(attributeDefinition);

									// The first item equal to the default is kept; later matches
									// are ignored.
									if(defaultAttribute.RelatedObject == null && attributeType.DefaultValue != null) 
									{
										if(attributeDefinition.RelatedObject == (BaseView) attributeType.DefaultValue)
										{
											defaultAttribute = attributeDefinition;																					
										}
									}
								}
								// Does definition of value restriction type exist?
								EnabledControls = listAttributeType.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4PaymentTypeFilterWindowEnum.SecondOneToOneControl : EnabledControls & ~ Controls4PaymentTypeFilterWindowEnum.SecondOneToOneControl;
							}

							Attributes = _attributes.ToArray();
							if(defaultAttribute.RelatedObject != null)
							{
								SelectedAttribute = defaultAttribute;
							}
							
							// store the attribute type to be able to return a data struct at the request of the calling class
							_attributeTypesDictionary[attributeType.Id] = attributeType;
						}
						
						//                             THIRD one to one      
						if(attributeType is ListAttributeTypeView && attributeType.Id == _cValueId)
						{
							// Rebuilds the attribute value list with the same sequence, using the
							// third control's enabled bit.
							_attributeValues.Clear();
							//check default value for everything
							TorvoZo.Windows.Forms.OneToOneRelationStruct defaultAttribute = new TorvoZo.Windows.Forms.OneToOneRelationStruct();

							AttributeValues = null;

							ListAttributeTypeView listAttributeType = (ListAttributeTypeView) attributeType;
							if(listAttributeType.List != null)
							{
								foreach(ListItemView listItem in listAttributeType.List)
								{
									TorvoZo.Windows.Forms.OneToOneRelationStruct attributeDefinition = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);

									// add both the displayed text and the value it stands for
									_attributeValues.Add(attributeDefinition);

									// Same first-match rule as the other lists, written as one
									// combined condition.
									if(defaultAttribute.RelatedObject == null && attributeDefinition.RelatedObject == attributeType.DefaultValue && attributeType.DefaultValue != null) 
									{
										defaultAttribute = attributeDefinition;																					
									}
								}
								// Does definition of value restriction type exist?
								EnabledControls = listAttributeType.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4PaymentTypeFilterWindowEnum.ThirdOneToOneControl : EnabledControls & ~ Controls4PaymentTypeFilterWindowEnum.ThirdOneToOneControl;
							}

							// When no item matched the default, the previous selection is not
							// replaced here.
							AttributeValues = _attributeValues.ToArray();
							if(defaultAttribute.RelatedObject != null)
							{
								SelectedAttributeValue = defaultAttribute;
							}
							
							// store the attribute type to be able to return a data struct at the request of the calling class
							_attributeTypesDictionary[attributeType.Id] = attributeType;
						}
					}
				}
			}
		#endregion
	}
}
