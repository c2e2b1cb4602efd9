/*
 * Drives a filter dialog with one list control for choosing an order, and keeps that list in step
 * with the shift filter held by ShiftServiceManager. The constructor sets localized texts and the
 * touch-screen mode, then loads the filter's attribute types into UpdateControls. UpdateControls
 * builds the list, selects a default and remembers which types it received. A new selection is
 * sent through OnPropertyChanged to the service, and the returned types run through UpdateControls
 * again. The Attributes property reports the chosen order as an attribute array for the caller.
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
	public class OrderFilterWindowManager : GenericWindowManager
	{
		#region Locaization methods and constants

			/// <summary>
			/// Localization domain for this window; each enum member below is a message index
			/// within it.
			/// </summary>
			private const int _cLocalizationDomain = 20;
			
			/// <summary>
			/// Member numbers are the message indexes passed by FindMessage, so changing a number
			/// changes the text looked up.
			/// </summary>
			private enum LocalizationEnum
			{
				TitleText = 0,
				PluralText = 1,
				DefinitionText = 2,
				Order = 3
			}

			// This method is used for localization
			private static string FindMessage(LocalizationEnum localizationNumber)
			{
				return Internationalization.LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int) localizationNumber);
			}

		#endregion

		/// <summary>
		/// Serves as the id matched in UpdateControls, the dictionary key, and the AttributeTypeId
		/// sent to the service and returned from Attributes.
		/// </summary>
		private const string _cOrderId = "Order";
	
		private Context _context;
		private Torvozo.CashDeskServices.FilterView _filter;
		#region Attributes
		
			private System.Drawing.Icon _defaultIcon = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Filter");
			private System.Drawing.Image _defaultImage = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Filter", 32, 32);

			/// <summary>
			/// Written only by UpdateControls and never emptied, so the order type counts as
			/// present from the first reply that carried it onward.
			/// </summary>
			private Dictionary<string, AttributeTypeView> _attributeTypesDictionary = new Dictionary<string, AttributeTypeView>();

			// privately hold the items for the one-to-one control
			private List<TorvoZo.Windows.Forms.OneToOneRelationStruct> _attributes = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>();

			/// <summary>
			/// Reset after the first non-null reply, so HelperClass.GetDefaultValueOfAttribute is
			/// called once per window.
			/// </summary>
			private bool _defaultValueUpdateIsNeeded = true;
		#endregion
		
		#region Constructor
			public OrderFilterWindowManager(Context context, FilterView filter)
			{
				_context = context;
				_filter = filter; 

				#region apply localized text
					// Empty lookup results leave the inherited texts unchanged.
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

					// Set even when the lookup returns an empty or null text.
					FirstOneToOneLabel = FindMessage(LocalizationEnum.Order);

				#endregion
				
				ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
				// Stays on when no right is returned; a returned right with Value false turns it
				// off.
				this.UseTouchScreenExtension = (touchScreenRight == null || touchScreenRight.Value);
				
				// A null or empty reply skips UpdateControls and leaves the order list unfilled.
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
			/// Yields one attribute for the selected order once its type has been stored, or an
			/// empty array before that. The helper call receives the same AttributeView objects
			/// that are returned.
			/// </summary>
			public AttributeView[] Attributes
			{
				get
				{
					List<AttributeView> list = new List<AttributeView>();
					
					if(_attributeTypesDictionary.ContainsKey(_cOrderId))
					{
							AttributeView attribute = new AttributeView();
							attribute.AttributeTypeId = _cOrderId;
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
			/// Reacts only to a new order selection: the choice goes to the service and a non-empty
			/// reply is applied through UpdateControls.
			/// </summary>
			protected override void OnPropertyChanged(PropertyChangedEventArgs e)
			{
				base.OnPropertyChanged(e);

				if(e.PropertyName == "FirstOneToOneSelectedObject")
				{
						AttributeView attribute = new AttributeView();
						attribute.AttributeTypeId = _cOrderId;
						attribute.Value = (BaseView) FirstOneToOneSelectedObject.RelatedObject;
						
						AttributeTypeView[] attributesTypes = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_context.Login, _context.Shift, _filter, attribute);
						if(attributesTypes != null && attributesTypes.Length > 0)
						{
							UpdateControls(attributesTypes);
						}
				}
			}

			/// <summary>
			/// The icon and image belong to this instance and are disposed only when disposing is
			/// true.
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
			/// Handles only a list-typed entry with the order id; a null array changes nothing, and
			/// visibility after the loop depends on whether the type was ever stored.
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
						if(attributeType is ListAttributeTypeView && attributeType.Id == _cOrderId)
						{
							// The item list is cleared and the control emptied before the new
							// items are added.
							_attributes.Clear();
							//check default value for everything
							TorvoZo.Windows.Forms.OneToOneRelationStruct defaultAttribute = new TorvoZo.Windows.Forms.OneToOneRelationStruct();

							FirstOneToOneObjects=null;

							ListAttributeTypeView listAttributeType = (ListAttributeTypeView) attributeType;
							// Without a list the enabled state is left as before and the control
							// gets an empty array.
							if(listAttributeType.List != null)
							{
								foreach(ListItemView listItem in listAttributeType.List)
								{
									TorvoZo.Windows.Forms.OneToOneRelationStruct attributeDefinition = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);

									// add both the displayed text and the value it stands for
									_attributes.Add(attributeDefinition);

									// The first item matching the default value wins; e.g. items
									// A, B, C with default A select A.
									if(defaultAttribute.RelatedObject == null && attributeType.DefaultValue != null) 
									{
										if(attributeDefinition.RelatedObject == (BaseView) attributeType.DefaultValue)
										{
											defaultAttribute = attributeDefinition;																					
										}
									}
								}
								// Does definition of value restriction type exist?
								EnabledControls = listAttributeType.AttributeValueRestrictions != AttributeValueRestrictionsEnum.IllegalValue ? EnabledControls | Controls4GenericWindowEnum.FirstOneToOneControl : EnabledControls & ~ Controls4GenericWindowEnum.FirstOneToOneControl;
							}

							// No matching default means no selection is assigned here.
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
					VisibleControls = _attributeTypesDictionary.ContainsKey(_cOrderId) ? VisibleControls | Controls4GenericWindowEnum.FirstOneToOneControl : VisibleControls & ~ Controls4GenericWindowEnum.FirstOneToOneControl;
				}
			}
		#endregion
	}
}
