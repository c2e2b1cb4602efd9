/*
 * Sets up the secondary window for entering a package product. It passes the quantity and price
 * limits to AdditionalProductWindowManager and sets the window's title, description and images.
 * Texts come from localization domain 5. A sale shows the package image alone; otherwise the
 * package image is combined with the cancel action image. The icons created here are disposed
 * together with the window manager.
 */
using Torvozo.Internationalization;
using TorvoZo.Resources;
using Torvozo.CashDeskPresentationLayer;

namespace Torvozo.CashDeskApplication
{
	internal class PackageProductWindowManager : AdditionalProductWindowManager
	{
		#region Fields

		/// <summary>
		/// Domain number for this window's texts; the enum values below are the message numbers
		/// within it.
		/// </summary>
		private const int _cLocalizationDomain = 5;

		#endregion

		#region Localization

		private enum LocalizationEnum
		{
			TitleText = 0,
			DefinitionText = 1
		}

		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		#endregion

		#region c'tor

		public PackageProductWindowManager(bool isSaleAdditionalProduct, bool displayQuantity, int minFirstQuantity, int maxFirstQuantity, int defaultFirstQuantity,
			int minSecondQuantity, int maxSecondQuantity, int defaultSecondQuantity, decimal minUnitPrice,
			decimal maxUnitPrice, decimal defaultUnitPrice, bool unitPriceDecimalAllowed, EnabledActions4AdditionalProductWindowEnum enabledActions) :
			base(displayQuantity, minFirstQuantity, maxFirstQuantity, defaultFirstQuantity,
			minSecondQuantity, maxSecondQuantity, defaultSecondQuantity, minUnitPrice,
			maxUnitPrice, defaultUnitPrice, unitPriceDecimalAllowed, enabledActions)
		{
			TitleText = FindMessage(LocalizationEnum.TitleText);
			DefinitionText = FindMessage(LocalizationEnum.DefinitionText);

			// The cancel overlay is shown for a non-sale main operation, as decided by the caller.
			if (isSaleAdditionalProduct)
			{
				TitleIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Package");
				DefinitionImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Package", 32, 32);
			}
			else
			{
				TitleIcon = HelperClass.CombineIcons(typeof(TorvoZo.Resources.Object).Assembly.FullName, "TorvoZo.Resources.Objects.Package",
						typeof(TorvoZo.Resources.Action).Assembly.FullName, "TorvoZo.Resources.Actions.Cancel", CombinationRule.SecondUp);
				DefinitionImage = HelperClass.CombineIconsToBitmap(typeof(TorvoZo.Resources.Object).Assembly.FullName, "TorvoZo.Resources.Objects.Package",
						typeof(TorvoZo.Resources.Action).Assembly.FullName, "TorvoZo.Resources.Actions.Cancel", CombinationRule.SecondUp);
			}
		}

		#endregion
		
		#region Dispose

		/// <summary>
		/// On explicit disposal, disposes the title icon and definition image before calling the
		/// base implementation.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (TitleIcon != null)
				{
					TitleIcon.Dispose();
				}
				if (DefinitionImage != null)
				{
					DefinitionImage.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion
	}
}
