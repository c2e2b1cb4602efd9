using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using TorvoZo.Resources;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// This class is a window manager dedicated to data carrier blocking.
	/// </summary>
	public class DataCarrierApplicationWindowManager : CashDeskPresentationLayer.DataCarrierApplicationWindowManager
	{
		#region Private const

		/// <summary>
		/// Id of the AttributeType that represents the start date
		/// </summary>
		private const string _cBlockingStartDateId = "BlockingStartDate";
		/// <summary>
		/// Id of the AttributeType that represents the end date
		/// </summary>
		private const string _cBlockingEndDateId = "BlockingEndDate";
		/// <summary>
		/// Id of the AttributeType that represents the message
		/// </summary>
		private const string _cBlockingMessageId = "BlockingMessage";

		#endregion

	    /// <summary>
        /// Choice of message displayed
        /// </summary>
        private List<OneToOneRelationStruct> _messages = new List<OneToOneRelationStruct>();
		
		#region constructors

		/// <summary>
		/// Creates a DataCarrierApplicationWindowManager instance initialized with the attributeTypes values, 
		/// intended to be displayed in the BlockingListForm, 
		/// and containing the BlockingStart, BlockingEnd and BlockingMessage configuration. 
		/// </summary>
		/// <param name="attributeTypes">AttributeTypes that represent the BlockedDataCarrier blocking configuration.</param>
		public DataCarrierApplicationWindowManager(AttributeTypeView[] attributeTypes)
		{
			//Setting the right for the touch screen
			var touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
			// The touch screen extension is on when no right is returned or the right is granted.
			UseTouchScreenExtension = touchScreenRight == null || touchScreenRight.Value;
						
			// Without attribute types, the dates, message and limits keep the base defaults.
			if (attributeTypes != null && attributeTypes.Length > 0)
			{
				UpdateControls(attributeTypes);
			}

			// Starts as Cancel, so closing without validating reports a cancel.
			DialogResult = DialogResult.Cancel;
		}
		#endregion

		#region methods
		/// <summary>
		/// Returns the Attribute[] after update from the chosen values from AttributeType[].
		/// </summary>
		/// <returns>Updated Attribute[]</returns>
		public AttributeView[] Attributes
		{
			get
			{
				// Always returns three attributes in the fixed order start, end, message, so the
				// null branch is never taken.
				var listAttributes = new List<AttributeView>();

				AttributeView attributeView = new AttributeView();
				attributeView.AttributeTypeId = _cBlockingStartDateId;
				// Dates are truncated to midnight, e.g. 14:30 on a day becomes 00:00 of that day.
				attributeView.Value = StartDate.Date;
				listAttributes.Add(attributeView);

				attributeView = new AttributeView();
				attributeView.AttributeTypeId = _cBlockingEndDateId;
				attributeView.Value = EndDate.Date;
				listAttributes.Add(attributeView);

				attributeView = new AttributeView();
				attributeView.AttributeTypeId = _cBlockingMessageId;
				attributeView.Value = Message;
				listAttributes.Add(attributeView);

				return listAttributes.Count > 0 ? listAttributes.ToArray() : null;
			}
		}

		/// <summary>
		/// Update control from attribute type.
		/// </summary>
		private void UpdateControls(AttributeTypeView[] array)
		{
			if(array != null)
			{
				foreach (var attributeType in array)
				{
					// Types are matched by Id. A date type with any other Id is ignored.
					if(attributeType is DateAttributeTypeView)
					{
						if (attributeType.Id == _cBlockingStartDateId)
						{
							var dateAttributeType = (DateAttributeTypeView) attributeType;
							MinStartDate = dateAttributeType.MinValue;
							MaxStartDate = dateAttributeType.MaxValue;
							// Falls back to today when the configured default is not a DateTime.
							if (dateAttributeType.DefaultValue is DateTime)
							{
								StartDate = (DateTime) dateAttributeType.DefaultValue;
							}
							else
							{
								StartDate = DateTime.Today;
							}
						}
						if (attributeType.Id == _cBlockingEndDateId)
						{
							var dateAttributeType = (DateAttributeTypeView) attributeType;
							MinEndDate = dateAttributeType.MinValue;
							MaxEndDate = dateAttributeType.MaxValue;
							if (dateAttributeType.DefaultValue is DateTime)
							{
								EndDate = (DateTime) dateAttributeType.DefaultValue;
							}
							else
							{
								EndDate = DateTime.Today;
							}
						}
					}
				
					// The message can come from a string type or a list type. If both appear, the
					// later one in the array overrides the earlier.
					if(attributeType is StringAttributeTypeView && attributeType.Id == _cBlockingMessageId)
					{
						var stringAttributeType = (StringAttributeTypeView) attributeType;
						Message = stringAttributeType.DefaultValue != null ? stringAttributeType.DefaultValue.ToString() : String.Empty;
						MaxLength = stringAttributeType.MaxLength;
						MinLength = stringAttributeType.MinLength;
					}
					else if(attributeType is ListAttributeTypeView && attributeType.Id == _cBlockingMessageId)
					{
						UpdateMessage(attributeType);
					}
				}
			}
		}
		private void UpdateMessage(AttributeTypeView attributeType)
		{
			_messages.Clear();
			var itemToSelect = new OneToOneRelationStruct();
			// Messages is cleared before the list is rebuilt and reassigned below.
			Messages = null;
			var listAttributeType = (ListAttributeTypeView)attributeType;
			if (listAttributeType.List != null)
			{
			    foreach (ListItemView view in listAttributeType.List)
				{
					var currentItem = new OneToOneRelationStruct(view, view.StringRepresentation);
					_messages.Add(currentItem);
					//We only take the first item of the default value list.
					if (itemToSelect.RelatedObject == null &&
                        attributeType.DefaultValue != null && currentItem.RelatedObject == attributeType.DefaultValue)
					{
						itemToSelect = currentItem;
					}
				}
			}

			// Free-text length limits come from ValueOutsideList only when values outside the list
			// are authorized.
			if (listAttributeType.ValueOutsideListAuthorized)
			{
				ValueOutSideListAllowed = true;
				MaxLength = listAttributeType.ValueOutsideList.MaxLength;
				MinLength = listAttributeType.ValueOutsideList.MinLength;
			}

			Messages = _messages.ToArray();
			// Without a matching default, the current selection is left untouched.
			if(itemToSelect.RelatedObject != null)
			{
				SelectedMessage = itemToSelect;
			}
		}

		#endregion
	}
}
