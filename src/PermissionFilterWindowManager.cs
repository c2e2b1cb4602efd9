/*
 * Drives a generic selection window in which the user picks one value for a shift filter: a
 * permission number or a start validity date, depending on which list attribute the shift service
 * offers. The constructor sets localized texts and images, asks ShiftServiceManager for the
 * filter's attribute types, picks the attribute id to edit with SetDefault and fills the
 * one-to-one list with UpdateControls. Each new selection is sent back to the service through
 * OnPropertyChanged, and the types it returns refresh the list. Attributes turns the current
 * selection into attribute views for the caller.
 */
namespace Torvozo.CashDeskApplication
{
	using System.Collections.Generic;
	using System.Drawing;
	using System.ComponentModel;
	using Torvozo.Internationalization;
	using Torvozo.Services;
	using Torvozo.CashDeskServices;
	using Torvozo.PresentationLayer;
	using TorvoZo.Resources;
	using TorvoZo.Windows.Forms;

	public class PermissionFilterWindowManager : GenericWindowManager
	{
		/// <summary>
		/// Localization domain passed with every LocalizationEnum value to LocalizedText; the enum
		/// values are text indices within this domain.
		/// </summary>
		private const int _cLocalizationDomain = 25;
		
		private enum LocalizationEnum
		{
			TitleText = 0,
			PluralText = 1,
			DefinitionText = 2,
			PermissionNumber = 3,
			StartValidityDate = 4,
		}

		/// <summary>
		/// Attribute type ids matched against the service's types; whichever of the two SetDefault
		/// meets first becomes _defaultId.
		/// </summary>
		private const string _cPermissionNumberId = "PermissionNumber";
		private const string _cStartValidityDateId = "StartValidityDate";

		private Context _context = null;
		private Torvozo.CashDeskServices.FilterView _filter = null;

		private System.Drawing.Icon _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Filter");
		private System.Drawing.Image _defaultImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Filter", 32, 32);

		/// <summary>
		/// Id of the attribute the list edits; stays empty when the service offers neither list
		/// attribute, and then no list is filled.
		/// </summary>
		private string _defaultId = string.Empty;
		/// <summary>
		/// Only types whose id equals _defaultId are stored, so Attributes yields at most one view.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, AttributeTypeView> _attributeTypesDictionary = new System.Collections.Generic.Dictionary<string, AttributeTypeView>();
		private System.Collections.Generic.List<OneToOneRelationStruct> _permissions = new System.Collections.Generic.List<OneToOneRelationStruct>();

		/// <summary>
		/// Lets HelperClass.GetDefaultValueOfAttribute run only on the first array UpdateControls
		/// receives.
		/// </summary>
		private bool _defaultValueUpdateIsNeeded = true;
		
		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			// The constructor assigns title, header and definition texts only when non-empty, so a
			// missing entry leaves the base class value.
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		public PermissionFilterWindowManager(Context context, Torvozo.CashDeskServices.FilterView filter)
			: base()
		{
			this._context = context;
			this._filter = filter;

			string titleText = FindMessage(LocalizationEnum.TitleText);
			if (! string.IsNullOrEmpty(titleText))
			{
				this.TitleText = titleText;
			}
			this.TitleIcon = _defaultIcon;

			string controlHeader = FindMessage(LocalizationEnum.PluralText);
			if (! string.IsNullOrEmpty(controlHeader))
			{
				this.ControlHeader = controlHeader;
			}

			string definitionText = FindMessage(LocalizationEnum.DefinitionText);
			if (! string.IsNullOrEmpty(definitionText))
			{
				this.DefinitionText = definitionText;
			}
			this.DefinitionImage = _defaultImage;

			this.FirstOneToOneLabel = FindMessage(LocalizationEnum.PermissionNumber);

			ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

			// A null right counts as allowed; the extension is off only when the service returns a
			// right whose Value is false.
			this.UseTouchScreenExtension = (touchScreenRight == null || touchScreenRight.Value);

			AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.GetShiftFilterAttributeTypes(this._context.Login, this._context.Shift, this._filter);
			if (attributeArray != null && attributeArray.Length > 0)
			{
				// SetDefault must run first, because UpdateControls handles only the type whose id
				// equals _defaultId.
				this.SetDefault(attributeArray);
				this.UpdateControls(attributeArray);
			}

			// The label was set to the permission text above and is switched only now that
			// _defaultId is known.
			if (this._defaultId == _cStartValidityDateId)
			{
				this.FirstOneToOneLabel = FindMessage(LocalizationEnum.StartValidityDate);
			}

			// Starts as Cancel, so closing the window without confirming reports cancellation.
			this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		}

		public AttributeView[] Attributes
		{
			get
			{
				List<AttributeView> attributeViewList = new List<AttributeView>();

				// Both branches read the same selected item, since the single list edits whichever
				// id is the default.
				if (this._attributeTypesDictionary.ContainsKey(_cPermissionNumberId))
				{
					AttributeView attributeView = new AttributeView();

					attributeView.AttributeTypeId = _cPermissionNumberId;
					attributeView.Value = this.FirstOneToOneSelectedObject.RelatedObject;

					attributeViewList.Add(attributeView);
				}

				if (this._attributeTypesDictionary.ContainsKey(_cStartValidityDateId))
				{
					AttributeView attributeView = new AttributeView();

					attributeView.AttributeTypeId = _cStartValidityDateId;
					attributeView.Value = this.FirstOneToOneSelectedObject.RelatedObject;

					attributeViewList.Add(attributeView);
				}

				HelperClass.SetDefaultValueOfAttribute(attributeViewList.ToArray());
				return attributeViewList.ToArray();
			}
		}

		#region Overrides of Base Members...

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			#region Permission...

			// Each new selection is stored on the filter under _defaultId; a null or empty answer
			// from the service leaves the controls unchanged.
			if (e.PropertyName == "FirstOneToOneSelectedObject")
			{
				AttributeView attributeView = new AttributeView();

				attributeView.AttributeTypeId = this._defaultId;
				attributeView.Value = this.FirstOneToOneSelectedObject.RelatedObject;

				AttributeTypeView[] attributeArray = ShiftServiceManager.MyInstance.SetShiftFilterAttribute(this._context.Login, this._context.Shift, this._filter, attributeView);

				if (attributeArray != null && attributeArray.Length > 0)
				{
					UpdateControls(attributeArray);
				}
			}
			#endregion
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			// Icon and image are loaded per instance by the field initializers, so each window
			// disposes its own copies.
			if (disposing)
			{
				if (this._defaultIcon != null)
				{
					this._defaultIcon.Dispose();
				}

				if (this._defaultImage != null)
				{
					this._defaultImage.Dispose();
				}
			}

			base.Dispose(disposing);
		}

		#region Filter's Helpers...

		/// <summary>
		/// Scans in array order and stops at the first list-typed attribute with either known id;
		/// non-list types with those ids are ignored. For example, lists ordered StartValidityDate
		/// then PermissionNumber give StartValidityDate.
		/// </summary>
		private void SetDefault(AttributeTypeView[] array)
		{
			if (array != null)
			{
				foreach (AttributeTypeView attributeType in array)
				{
					if (attributeType is ListAttributeTypeView && attributeType.Id == PermissionFilterWindowManager._cPermissionNumberId)
					{
						this._defaultId = PermissionFilterWindowManager._cPermissionNumberId;
						break;
					}
					else if (attributeType is ListAttributeTypeView && attributeType.Id == PermissionFilterWindowManager._cStartValidityDateId)
					{
						this._defaultId = PermissionFilterWindowManager._cStartValidityDateId;
						break;
					}
				}
			}
		}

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
					#region Different...

					if (attributeType is ListAttributeTypeView && attributeType.Id == this._defaultId)
					{
						// The list is rebuilt from scratch for each matching type, dropping items
						// from an earlier response.
						this._permissions.Clear();

						OneToOneRelationStruct defaultSelectedObject = new OneToOneRelationStruct();
						this.FirstOneToOneObjects = null;

						ListAttributeTypeView listAttributeType = (ListAttributeTypeView)attributeType;

						if (listAttributeType.List != null)
						{
							foreach (ListItemView listItem in listAttributeType.List)
							{
								OneToOneRelationStruct permission = new OneToOneRelationStruct(listItem, listItem.StringRepresentation);
								this._permissions.Add(permission);

								// The preselected item is the first whose RelatedObject equals the
								// type's DefaultValue by ==; with no match or no default the
								// current selection is not changed.
								if (defaultSelectedObject.RelatedObject == null && attributeType.DefaultValue != null && permission.RelatedObject == attributeType.DefaultValue)
								{
									defaultSelectedObject = permission;
								}
							}

							// Flags are only OR'ed in, so a later ReadOnly response does not clear
							// an enable set earlier; nothing is enabled when List is null.
							this.EnabledControls |= (listAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly) ? 0 : Controls4GenericWindowEnum.FirstOneToOneObjects;
						}

						this.FirstOneToOneObjects = this._permissions.ToArray();

						if (defaultSelectedObject.RelatedObject != null)
						{
							this.FirstOneToOneSelectedObject = defaultSelectedObject;
						}

						this._attributeTypesDictionary[attributeType.Id] = attributeType;
					}
					#endregion
				}

				// The list shows once a type with _defaultId has been stored; like the enable
				// flag, visibility is never cleared here.
				this.VisibleControls |= (this._attributeTypesDictionary.ContainsKey(this._defaultId)) ? Controls4GenericWindowEnum.FirstOneToOneObjects : 0;
			}
		}
		#endregion
	}
}
