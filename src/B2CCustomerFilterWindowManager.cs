/*
 * Drives a filter dialog with one list control for choosing a B2C customer, and keeps that list in
 * step with the shift filter held by ShiftServiceManager. The constructor sets localized texts and
 * the touch-screen mode, then fetches the filter's attribute types and hands them to
 * UpdateControls. UpdateControls fills the list, picks a default and records which attribute types
 * it has seen. Each new selection goes through OnPropertyChanged to the service, and the reply is
 * fed back into UpdateControls. The Attributes property turns the current selection into the
 * attribute array the caller reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Torvozo.Helpers;
using Torvozo.Application;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	public class B2CCustomerFilterWindowManager : GenericWindowManager
	{
		#region Locaization methods and constants

			/// <summary>
			/// Domain number passed with every message index to the localized text lookup; the enum
			/// values below are the indexes within this domain.
			/// </summary>
			private const int _cLocalizationDomain = 24;
			
			/// <summary>
			/// Cast to int in FindMessage, so each member's number selects one text, and
			/// renumbering changes which text is shown.
			/// </summary>
			private enum LocalizationEnum
			{
				TitleText = 0,
				PluralText = 1,
				DefinitionText = 2,
				B2CCustomer = 3
			}

			// This method is used for localization
			private static string FindMessage(LocalizationEnum localizationNumber)
			{
				return Internationalization.LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int) localizationNumber);
			}

		#endregion

		/// <summary>
		/// Used in three places: as the id UpdateControls matches, as the dictionary key, and as
		/// the AttributeTypeId sent to the service and returned from Attributes.
		/// </summary>
		private const string _cB2CCustomerId = "B2CCustomer";
	
		private Context _context;
		private Torvozo.CashDeskServices.FilterView _filter;
		#region Attributes
		
			private System.Drawing.Icon _defaultIcon = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Filter");
			private System.Drawing.Image _defaultImage = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Filter", 32, 32);

			/// <summary>
			/// Filled only by UpdateControls and keyed by attribute type id. Entries are
			/// overwritten by later replies but never removed, so once the customer type has been
			/// seen, Attributes and the visibility check keep treating it as present.
			/// </summary>
			private Dictionary<string, AttributeTypeView> _attributeTypesDictionary = new Dictionary<string, AttributeTypeView>();

			// privately hold the items for the one-to-one control
			private List<TorvoZo.Windows.Forms.OneToOneRelationStruct> _attributes = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>();

			/// <summary>
			/// Cleared after the first non-null array reaches UpdateControls, so
			/// HelperClass.GetDefaultValueOfAttribute runs once per window.
			/// </summary>
			private bool _defaultValueUpdateIsNeeded = true;
		#endregion
		
		#region Constructor
			public B2CCustomerFilterWindowManager(Context context, FilterView filter)
			{
				_context = context;
				_filter = filter; 

				#region apply localized text
					// Each localized text replaces the inherited one only when it is non-empty, so
					// a missing translation leaves the base default in place.
					string titleText = FindMessage(LocalizationEnum.TitleText);
					if(!string.IsNullOrEmpty(titleText))
					{
						this.TitleText = titleText;
					}
					
					this.TitleIcon = _defaultIcon;

					string pluralText = FindMessage(LocalizationEnum.PluralText);
					if(!string.IsNullOrEmpty(pluralText))
					{
						this.ControlHeader = pluralText;
					}

					string definitionText = FindMessage(LocalizationEnum.DefinitionText);
					if(!string.IsNullOrEmpty(definitionText))
					{
						this.DefinitionText = definitionText;
					}

					this.DefinitionImage = _defaultImage;

					// Assigned without the empty check used above, so an empty or null lookup
					// result reaches the label as it is.
					FirstOneToOneLabel = FindMessage(LocalizationEnum.B2CCustomer);

				#endregion
				
				ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
				// Touch-screen support stays on when no right is returned, and is turned off only
				// when a right exists and its Value is false.
				this.UseTouchScreenExtension = (touchScreenRight == null || touchScreenRight.Value);
				
				// A null or empty reply skips UpdateControls, which leaves the list empty and the
				// visibility flags as the base class set them.
				AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.GetShiftFilterAttributeTypes(_context.Login, _context.Shift, _filter);
				if(attributesTypes != null && attributesTypes.Length > 0)
				{
					UpdateControls(attributesTypes);
				}

				// Starts as Cancel, so any close that sets no other result reports Cancel.
				this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			}
		#endregion
	
		#region Public properties
			/// <summary>
			/// Holds at most one attribute, the customer selection, and only once UpdateControls
			/// has stored the customer type; otherwise the array is empty.
			/// HelperClass.SetDefaultValueOfAttribute receives the same AttributeView objects that
			/// are returned.
			/// </summary>
			public AttributeView[] Attributes
			{
				get
				{
					List<AttributeView> list = new List<AttributeView>();
					
					if(_attributeTypesDictionary.ContainsKey(_cB2CCustomerId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cB2CCustomerId;
							attribute.Value = (BaseView) FirstOneToOneSelectedObject.RelatedObject;
							list.Add(attribute);
					}
					
					HelperClass.SetDefaultValueOfAttribute(list.ToArray());
					
					return list.ToArray();
				}
			}
		#endregion

		#region Event handling and dispose

			/// <summary>
			/// Only a change of the selected customer is handled, after the base handler runs. The
			/// choice is sent to the service, and a non-empty reply is passed to UpdateControls,
			/// which may rebuild the list and reselect a default.
			/// </summary>
			protected override void OnPropertyChanged(PropertyChangedEventArgs e)
			{
				base.OnPropertyChanged(e);

				if(e.PropertyName == "FirstOneToOneSelectedObject")
				{
						AttributeView attribute = new AttributeView();
						attribute.AttributeTypeId = _cB2CCustomerId;
						attribute.Value = (BaseView) FirstOneToOneSelectedObject.RelatedObject;
						
						AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
						if(attributesTypes != null && attributesTypes.Length > 0)
						{
							UpdateControls(attributesTypes);
						}
				}
			}

			/// <summary>
			/// Releases the icon and image loaded for this instance only on explicit disposal, then
			/// lets the base class finish.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if(disposing)
				{
					_defaultIcon.Dispose();
					_defaultImage.Dispose();
				}


				base.Dispose(disposing);
			}

		#endregion

		#region Private methods
			/// <summary>
			/// Applies one reply to the list control, and a null array changes nothing. Only a
			/// list-typed entry with the customer id is used, and all other entries are ignored.
			/// Visibility is set after the loop from the dictionary, so it stays on once the type
			/// was stored by any reply.
			/// </summary>
			private void UpdateControls(AttributeTypeView[] array)
			{
				if(array != null)
				{
					if(_defaultValueUpdateIsNeeded)
					{
						HelperClass.GetDefaultValueOfAttribute(array);

						_defaultValueUpdateIsNeeded = false;
					}

					foreach(AttributeTypeView attributeType in array)
					{
						//                             FIRST one to one      
						if(attributeType is ListAttributeTypeView && attributeType.Id == _cB2CCustomerId)
						{
							// Cleared so the list holds only this reply's items; the control is
							// given null first and then a fresh array.
							_attributes.Clear();
							//check default value for everything
							TorvoZo.Windows.Forms.OneToOneRelationStruct defaultAttribute = new TorvoZo.Windows.Forms.OneToOneRelationStruct();

							FirstOneToOneObjects=null;

							ListAttributeTypeView customerAttributeObject = (ListAttributeTypeView) attributeType;
							// With a list present, the control is enabled unless the restriction
							// is IllegalValue; when List is null the earlier enabled state is kept
							// and the control receives an empty array.
							if(customerAttributeObject.List != null)
							{
								foreach(ListItemView listItem in customerAttributeObject.List)
								{
									TorvoZo.Windows.Forms.OneToOneRelationStruct attributeDefinition = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);

									// add both the displayed text and the value it stands for
									_attributes.Add(attributeDefinition);

									// Keeps the first item matching the type's default value; e.g.
									// for items A, B, C with default B, B is chosen and C is not
									// compared.
									if(defaultAttribute.RelatedObject == null && attributeType.DefaultValue != null) 
									{
										if(attributeDefinition.RelatedObject == (BaseView) attributeType.DefaultValue)
										{
											defaultAttribute = attributeDefinition;																					
										}
									}
								}
								// Does definition of value restriction type exist?
								EnabledControls = customerAttributeObject.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4GenericWindowEnum.FirstOneToOneControl : EnabledControls & ~ Controls4GenericWindowEnum.FirstOneToOneControl;
							}

							// When no item matched the default, no selection is assigned here.
							FirstOneToOneObjects = _attributes.ToArray();
							if(defaultAttribute.RelatedObject != null)
							{
								FirstOneToOneSelectedObject = defaultAttribute;
							}
							
							// store the attribute type to be able to return a data struct at the request of the calling class
							_attributeTypesDictionary[attributeType.Id] = attributeType;
						}
					}

					// Are there any visible controls?
					VisibleControls = _attributeTypesDictionary.ContainsKey(_cB2CCustomerId) ? VisibleControls | Controls4GenericWindowEnum.FirstOneToOneControl : VisibleControls & ~ Controls4GenericWindowEnum.FirstOneToOneControl;
				}
			}
		#endregion
	}
}
