using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;

using TorvoZo.Drawing;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Manages a window which is used for the modification of e preferably completed B2BCustomer transaction.
	/// </summary>
	public class B2BCustomerModificationWindowManager : GenericWindowManager
	{

		#region Constants

		/// <summary>
		/// Localization domain of the texts of this window
		/// </summary>
		private const int _cLocalizationDomain = 43;

		/// <summary>
		/// B2BCustomer
		/// </summary>
		private const string _cB2BCustomerId = "B2BCustomer";

		/// <summary>
		/// PriceCategory
		/// </summary>
		private const string _cPriceCategoryId = "PriceCategory";

		/// <summary>
		/// Voucher
		/// </summary>
		private const string _cVoucherId = "Voucher";

		#endregion

		#region Types

		/// <summary>
		/// Enum for LocalizationEnum
		/// </summary>
		private enum LocalizationEnum
		{
			/// <summary>
			/// TitleText
			/// </summary>
			TitleText,
			/// <summary>
			/// PluralText
			/// </summary>
			PluralText,
			/// <summary>
			/// DefinitionText
			/// </summary>
			DefinitionText,
			/// <summary>
			/// B2BCustomer
			/// </summary>
			B2BCustomer,
			/// <summary>
			/// PriceCategory
			/// </summary>
			PriceCategory,
			/// <summary>
			/// Voucher
			/// </summary>
			Voucher
		}

		#endregion

		#region Private

		/// <summary>
		/// Context
		/// </summary>
		private Context _context;
		/// <summary>
		/// TransactionView
		/// </summary>
		private TransactionView _transactionToModify;

		/// <summary>
		/// DefaultIcon
		/// </summary>
        private System.Drawing.Icon _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.B2BCustomer");

		/// <summary>
		/// DefaultImage
		/// </summary>
		private Image _defaultImage = ResourceAccessorNew.MyInstance.GetBitmap(@"TorvoZo.Resources.Objects.B2BCustomer", 32, 32);

		/// <summary>
		/// This stays false until UpdateControls has processed its first non-null array. While it
		/// is false, OnPropertyChanged forwards nothing to the service, so the first fill of the
		/// controls from default values is not sent back as an edit.
		/// </summary>
		private bool _setModificationValues = false;

		/// <summary>
		/// AttributeTypesDictionary stores only local references to the AttributeTypes defined on the AttributeTypeProvider.
		/// For concurrency reasons use returned values instead of values in _attributeTypesDictionary
		/// </summary>
		private Dictionary<string, AttributeTypeView> _attributeTypesDictionary =
			new Dictionary<string, AttributeTypeView>();

		/// <summary>
		/// These lists are reused across updates. UpdateControls clears each one before refilling
		/// it from the latest attribute type.
		/// </summary>
		private List<OneToOneRelationStruct> _b2bCustomers = new List<OneToOneRelationStruct>();

		private List<OneToOneRelationStruct> _priceCategories = new List<OneToOneRelationStruct>();

		/// <summary>
		/// Gets LocalizedText
		/// </summary>
		/// <param name="localizationNumber"></param>
		/// <returns></returns>
		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			// Texts are looked up by domain 43 and the integer value of the enum member. The
			// declaration order of LocalizationEnum must therefore match the text numbers in that
			// domain; inserting a member shifts every text after it.
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName,
				_cLocalizationDomain, (int) localizationNumber);
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="B2BCustomerModificationWindowManager"/> class.
		/// </summary>
		/// <param name="context">The current context.</param>
		/// <param name="transactionToModify">The transaction to modify.</param>
		public B2BCustomerModificationWindowManager(Context context, TransactionView transactionToModify)
		{
			_context = context;
			_transactionToModify = transactionToModify;

			// When the text is missing or empty, the base class title is kept instead of being set
			// to an empty string. The definition text below follows the same rule.
			string localizedText = FindMessage(LocalizationEnum.TitleText);
			if (!string.IsNullOrEmpty(localizedText))
			{
				this.TitleText = localizedText;
			}
			this.TitleIcon = _defaultIcon;

			localizedText = FindMessage(LocalizationEnum.DefinitionText);
			if (!string.IsNullOrEmpty(localizedText))
			{
				this.DefinitionText = localizedText;
			}
			this.DefinitionImage = _defaultImage;

			this.FirstOneToOneLabel = FindMessage(LocalizationEnum.B2BCustomer);
			this.SecondOneToOneLabel = FindMessage(LocalizationEnum.PriceCategory);

			this.FirstTextBoxLabel = FindMessage(LocalizationEnum.Voucher);

			ValidationView touchScreenValidationView = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
			// If no touch screen right is returned, the extension defaults to on.
			this.UseTouchScreenExtension = touchScreenValidationView == null ? true : touchScreenValidationView.Value;

			// Fetch all medium relevant attributes
			AttributeTypeView[] attributeArray = B2BCustomerServiceManager.MyInstance.GetTransactionB2BCustomerModificationAttributeTypes(
				_context.Login, _context.Shift, _context.Transaction, _transactionToModify);
			// When the service returns no attribute types, UpdateControls is never called.
			// _setModificationValues then stays false, and no later edit in this dialog reaches
			// the service.
			if (attributeArray != null && attributeArray.Length > 0)
			{
				UpdateControls(attributeArray);
			}

			// The result is Cancel by default, so closing the dialog without an explicit
			// confirmation counts as a cancel.
			this.DialogResult = DialogResult.Cancel;
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);


			// Each change sends exactly one attribute to the service. The service answers with the
			// full current set of attribute types, and that set rebuilds the controls, visibility
			// and enabled state.
			if (e.PropertyName == "FirstOneToOneSelectedObject" && _setModificationValues)
			{
				AttributeView attribute = new AttributeView();
				attribute.AttributeTypeId = _cB2BCustomerId;
				attribute.Value = FirstOneToOneSelectedObject.RelatedObject;

				AttributeTypeView[] array =
					B2BCustomerServiceManager.MyInstance.SetTransactionB2BCustomerModificationAttribute(_context.Login,
						 _context.Shift, _context.Transaction, _transactionToModify, attribute);
				if (array != null && array.Length > 0)
				{
					UpdateControls(array);
				}
			}

			if (e.PropertyName == "SecondOneToOneSelectedObject" && _setModificationValues)
			{
				AttributeView attribute = new AttributeView();
				attribute.AttributeTypeId = _cPriceCategoryId;
				attribute.Value = SecondOneToOneSelectedObject.RelatedObject;

				AttributeTypeView[] array =
					B2BCustomerServiceManager.MyInstance.SetTransactionB2BCustomerModificationAttribute(_context.Login,
						 _context.Shift, _context.Transaction, _transactionToModify, attribute);
				if (array != null && array.Length > 0)
				{
					UpdateControls(array);
				}
			}

			if (e.PropertyName == "TextBoxValue" && _setModificationValues &&
				(_attributeTypesDictionary.ContainsKey(_cVoucherId) &&
				 _attributeTypesDictionary[_cVoucherId] is StringAttributeTypeView))
			{
				StringAttributeTypeView attribute = (StringAttributeTypeView) _attributeTypesDictionary[_cVoucherId];

				// When the text box allows more characters than the attribute does, the limit is
				// clamped and this change is not sent. Example: a box limit of 50 and an attribute
				// MaxLength of 20 sets the limit to 20 and returns without calling the service.
				if (this.FirstTextBoxMaxLength > attribute.MaxLength)
				{
					this.FirstTextBoxMaxLength = attribute.MaxLength;
					return;
				}

				AttributeView attribute4Controller = new AttributeView();
				attribute4Controller.AttributeTypeId = _cVoucherId;
				attribute4Controller.Value = this.FirstTextBoxValue;

				AttributeTypeView[] array =
					B2BCustomerServiceManager.MyInstance.SetTransactionB2BCustomerModificationAttribute(_context.Login,
						 _context.Shift, _context.Transaction, _transactionToModify, attribute4Controller);
				if (array != null && array.Length > 0)
				{
					UpdateControls(array);
				}
			}
		}

		#region IDisposable-Members

		/// <summary>
		/// Releases all resources used by this instance.
		/// </summary>
		/// <param name="disposing">True, if fields should be disposed.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The icon and image are created per instance by the field initialisers, so this
				// instance owns them and disposes them here.
				_defaultIcon.Dispose();
				_defaultImage.Dispose();
			}

			base.Dispose(disposing);
		}

		#endregion

		/// <summary>
		/// Update the dialog content after every attribute change
		/// </summary>
		/// <param name="array"></param>
		private void UpdateControls(AttributeTypeView[] array)
		{
			// The dictionary holds only the types from the latest array. A type that is missing
			// from a response is therefore hidden by the visibility steps at the end of this
			// method.
			_attributeTypesDictionary.Clear();

			if (array != null)
			{
				foreach (AttributeTypeView attributeType in array)
				{
					#region B2B Customer

					// The default struct has a null RelatedObject, and that null serves as the
					// "not found" marker. Only the first item that matches a non-null DefaultValue
					// is selected.
					if (attributeType is ListAttributeTypeView && attributeType.Id == _cB2BCustomerId)
					{
						// Clear the _b2bCustomers group
						_b2bCustomers.Clear();

						// Create a struct to store a possible selectedItem
						OneToOneRelationStruct selectedItem = new OneToOneRelationStruct();

						// The source is reset to null before the new array is assigned, so the
						// control receives the new array even when the contents look the same.
						this.FirstOneToOneObjects = null;

						// Cast the attributeType to its real type
						ListAttributeTypeView listAttributeType = (ListAttributeTypeView) attributeType;

						// Check if the ListAttributeTypeView has a list of ListItems
						if (listAttributeType.List != null)
						{
							foreach (ListItemView listItem in listAttributeType.List)
							{
								// Create a new OneToOneRelationStruct
								OneToOneRelationStruct oneToOneRelationSturct =
									new OneToOneRelationStruct(listItem, listItem.StringRepresentation);

								// Add this OneToOneRelationSturct to the Dictionary
								_b2bCustomers.Add(oneToOneRelationSturct);

								// Check the possible selected item
								if (
									(selectedItem.RelatedObject == null) &&
									(attributeType.DefaultValue != null) &&
									(oneToOneRelationSturct.RelatedObject == attributeType.DefaultValue))
								{
									selectedItem = oneToOneRelationSturct;
								}
							}

							// A ReadOnly restriction disables the control and any other
							// restriction enables it. This is evaluated only when a list is
							// present, so with a null list the previous enabled state is kept.
							this.EnabledControls =
								listAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly
									? this.EnabledControls & ~Controls4GenericWindowEnum.FirstOneToOneControl
									: this.EnabledControls | Controls4GenericWindowEnum.FirstOneToOneControl;
						}

						// Fill the source for the OneToOneRelation control
						FirstOneToOneObjects = _b2bCustomers.ToArray();

						// Check if a possible selected item has been found
						if (selectedItem.RelatedObject != null)
						{
							this.FirstOneToOneSelectedObject = selectedItem;
						}

						// Save the Object in the Dictionary;
						_attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion

					#region PriceCategory

					if (attributeType is ListAttributeTypeView && attributeType.Id == _cPriceCategoryId)
					{
						// Clear the _priceCategories group
						_priceCategories.Clear();

						// Create a struct to store a possible selectedItem
						OneToOneRelationStruct selectedItem = new OneToOneRelationStruct();

						this.SecondOneToOneObjects = null;

						// Cast the attributeType to its real type
						ListAttributeTypeView listAttributeType = (ListAttributeTypeView) attributeType;

						// Check if the ListAttributeTypeView has a list of ListItems
						if (listAttributeType.List != null)
						{
							foreach (ListItemView listItem in listAttributeType.List)
							{
								// Create a new OneToOneRelationStruct
								OneToOneRelationStruct oneToOneRelationSturct =
									new OneToOneRelationStruct(listItem, listItem.StringRepresentation);

								// Add this OneToOneRelationSturct to the Dictionary
								_priceCategories.Add(oneToOneRelationSturct);

								// Check the possible selected item
								if (
									(selectedItem.RelatedObject == null) &&
									(oneToOneRelationSturct.RelatedObject == attributeType.DefaultValue) &&
									(attributeType.DefaultValue != null))
								{
									selectedItem = oneToOneRelationSturct;
								}
							}

							this.EnabledControls =
								listAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly
									? this.EnabledControls & ~Controls4GenericWindowEnum.SecondOneToOneControl
									: this.EnabledControls | Controls4GenericWindowEnum.SecondOneToOneControl;
						}

						// Fill the source for the OneToOneRelation control
						SecondOneToOneObjects = _priceCategories.ToArray();

						// Check if a possible selected item has been found
						if (selectedItem.RelatedObject != null)
						{
							SecondOneToOneSelectedObject = selectedItem;
						}

						// Save the Object in the Dictionary;
						_attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion

					#region Voucher

					// The value is cleared first, so a null DefaultValue leaves the box empty
					// rather than keeping the previous entry.
					if (attributeType is StringAttributeTypeView && attributeType.Id == _cVoucherId)
					{
						// Clear the Value
						FirstTextBoxValue = string.Empty;

						// Cast the attributeType to its real type
						StringAttributeTypeView stringAttributeType = (StringAttributeTypeView) attributeType;

						// The limit can only shrink here and never grows back. A later response
						// with a larger MaxLength keeps the smaller limit.
						if (this.FirstTextBoxMaxLength > stringAttributeType.MaxLength)
						{
							this.FirstTextBoxMaxLength = stringAttributeType.MaxLength;
						}

						// Fill in the DefaultValue if not null
						FirstTextBoxValue = attributeType.DefaultValue != null
						                    	? attributeType.DefaultValue.ToString()
						                    	: string.Empty;

						this.EnabledControls =
							stringAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly
								? this.EnabledControls & ~Controls4GenericWindowEnum.FirstTextBoxControl
								: this.EnabledControls | Controls4GenericWindowEnum.FirstTextBoxControl;

						// Save the Object in the Dictionary;
						_attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion
				}
				// A control is visible exactly when its attribute type appeared in the latest
				// response.
				VisibleControls = _attributeTypesDictionary.ContainsKey(_cB2BCustomerId)
				                  	? this.VisibleControls | Controls4GenericWindowEnum.FirstOneToOneControl
				                  	: this.VisibleControls & ~Controls4GenericWindowEnum.FirstOneToOneControl;
				VisibleControls = _attributeTypesDictionary.ContainsKey(_cPriceCategoryId)
				                  	? this.VisibleControls | Controls4GenericWindowEnum.SecondOneToOneControl
				                  	: this.VisibleControls & ~Controls4GenericWindowEnum.SecondOneToOneControl;
				VisibleControls = _attributeTypesDictionary.ContainsKey(_cVoucherId)
				                  	? this.VisibleControls | Controls4GenericWindowEnum.FirstTextBoxControl
				                  	: this.VisibleControls & ~Controls4GenericWindowEnum.FirstTextBoxControl;
				// Set only after a complete array has been applied, so edits are forwarded from
				// then on.
				_setModificationValues = true;
			}
		}
	}

}
