/*
 * Sets up a generic secondary window in which only one text box, labelled for a serial number, is
 * shown and enabled, with a localized title, definition text and a ticket icon and image. All
 * setup happens in the constructor; the icon and image are loaded per instance and released in
 * Dispose.
 */
using System.Drawing;
using TorvoZo.Resources;	
using TorvoZo.Windows.Forms;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using Torvozo.Application;
using Torvozo.Internationalization;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	public class DataCarrierIdWindowManager : GenericWindowManager
	{
		#region Private const

		private const int _cLocalizationDomain = 36;

		#endregion

		#region Private enum

		private enum LocalizationEnum : int
		{
			TitleText,
			PluralText,
			DefinitionText,
			SerialNumber
		}
		/// <summary>
		/// Reads a text from the localization file in domain 36, using the enum member's ordinal as
		/// the entry number, so TitleText is 0 and SerialNumber is 3; reordering the enum changes
		/// which texts are fetched.
		/// </summary>
		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		#endregion

		#region Private fielsds

		/// <summary>
		/// Default icon used in image less constructor.
		/// </summary>
		private Icon _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Actions.Ticket-View");
		private Image _defaultImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Ticket-View", 32, 32);

		#endregion

		#region Constructors
		
		public DataCarrierIdWindowManager(Context context)
		{
			var title = FindMessage(LocalizationEnum.TitleText);
			// Title and definition text replace the base values only when a non-empty localized
			// string exists, whereas the text box label below is set even when empty.
			if(!string.IsNullOrEmpty(title))
			{
				TitleText = title;
			}

			TitleIcon = _defaultIcon;

			var definitionText = FindMessage(LocalizationEnum.DefinitionText);
			if(!string.IsNullOrEmpty(definitionText))
			{
				DefinitionText = definitionText;
			}

			DefinitionImage = _defaultImage;
			
			FirstTextBoxLabel = FindMessage(LocalizationEnum.SerialNumber);

			//Setting the right for the touch screen
			ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
			UseTouchScreenExtension = touchScreenRight == null || touchScreenRight.Value;

			VisibleControls = Controls4GenericWindowEnum.FirstTextBox;
			EnabledControls = Controls4GenericWindowEnum.FirstTextBox;
			// Cancel is the starting result, so closing the window without confirming reports
			// cancel.
			DialogResult = DialogResult.Cancel;

		}

		#endregion

		#region overrides

        protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_defaultIcon.Dispose();
				_defaultImage.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion
	}
}
