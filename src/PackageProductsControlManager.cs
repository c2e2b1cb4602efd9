/*
 * Shows package products and their mandatory, recommended and optional products for a main product
 * operation, building on BasicProductsControlManager. The constructor passes the package
 * dictionaries to the base class, leaves the other two product slots null and passes true as the
 * last flag. The four amount texts are overridden so they always come out blank, and the
 * with-amount label gets its own localized text. Each time the base class asks for an item window,
 * a PackageProductWindowManager is created, configured, recorded and raised through
 * OnSecondaryWindowRequired. The recorded managers are disposed with this instance.
 */
using System;
using System.Collections.Generic;

using Torvozo.Internationalization;
using TorvoZo.Resources;
using Torvozo.Services;
using Torvozo.CashDeskServices;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskPresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
	internal class PackageProductsControlManager : BasicProductsControlManager
	{
		#region Fields

		/// <summary>
		/// Text domain for this control manager; message 2 is the label for the amount including
		/// additional products.
		/// </summary>
		private const int _cLocalizationDomain = 4;

		/// <summary>
		/// Kept to decide whether item windows show the plain package image or the cancel variant.
		/// </summary>
		private ProductOperationView _mainProductOperation;

		/// <summary>
		/// Every window manager created by ShowAdditionalProductWindowManager; the list is created
		/// lazily and emptied into Dispose.
		/// </summary>
		private List<ISecondaryWindowManager> _createdWindowManagers;
		
		private CustomText _labelAmountWithoutCT;
		private CustomText _valueAmountWithoutCT;
		private CustomText _labelAdditionalProductsAmountCT;
		private CustomText _valueAdditionalProductsAmountCT;

		#endregion

		#region Localization

		private enum LocalizationEnum
		{
			WithAdditionalProductsAmount = 2
		}

		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		#endregion

		#region c'tor

		public PackageProductsControlManager(WindowManager windowManagerOwner,
											 Context context,
											 ProductOperationView mainProductOperation,
											 bool useExtendedProductOperationAdding,
											 Dictionary<string, ProductOperationView> packageProducts,
											 Dictionary<ProductOperationView, ProductOperationView[]> packageMandatoryProducts,
											 Dictionary<ProductOperationView, ProductOperationView[]> packageRecommendedProducts,
											 Dictionary<ProductOperationView, ProductOperationView[]> packageOptionalProducts) :
			 base(   windowManagerOwner,
					 context,
					 mainProductOperation,
					 useExtendedProductOperationAdding,
					 null,
					 packageProducts,
					 null,
					 packageMandatoryProducts,
					 packageRecommendedProducts,
					 packageOptionalProducts,
					 true)
		{
			_mainProductOperation = mainProductOperation;

			// The base label gets the localized text plus the shared colon suffix.
			LabelAmountWith.Text = FindMessage(LocalizationEnum.WithAdditionalProductsAmount) + LocalizedText.Colon;
		}

		#endregion

		#region IProductsControlManager

		#region Properties

		/// <summary>
		/// The first read copies the base text's font, text and color. Every read then clears the
		/// text, so the label stays blank while keeping the base styling. The other three amount
		/// properties work the same way.
		/// </summary>
		public override CustomText LabelAmountWithout
		{
			get
			{
				if (_labelAmountWithoutCT == null)
				{
					_labelAmountWithoutCT = new CustomText(base.LabelAmountWithout.Font, base.LabelAmountWithout.Text, base.LabelAmountWithout.Color);
				}
				if (!String.IsNullOrEmpty(_labelAmountWithoutCT.Text))
				{
					_labelAmountWithoutCT.Text = String.Empty;
				}
				return _labelAmountWithoutCT;
			}
		}

		public override CustomText ValueAmountWithout
		{
			get
			{
				if (_valueAmountWithoutCT == null)
				{
					_valueAmountWithoutCT = new CustomText(base.ValueAmountWithout.Font, base.ValueAmountWithout.Text, base.ValueAmountWithout.Color);
				}
				if (!String.IsNullOrEmpty(_valueAmountWithoutCT.Text))
				{
					_valueAmountWithoutCT.Text = String.Empty;
				}
				return _valueAmountWithoutCT;
			}
		}

		public override CustomText LabelAdditionalProductsAmount
		{
			get
			{
				if (_labelAdditionalProductsAmountCT == null)
				{
					_labelAdditionalProductsAmountCT = new CustomText(base.LabelAdditionalProductsAmount.Font, base.LabelAdditionalProductsAmount.Text, base.LabelAdditionalProductsAmount.Color);
				}
				if (!String.IsNullOrEmpty(_labelAdditionalProductsAmountCT.Text))
				{
					_labelAdditionalProductsAmountCT.Text = String.Empty;
				}
				return _labelAdditionalProductsAmountCT;
			}
		}

		public override CustomText ValueAdditionalProductsAmount
		{
			get
			{
				if (_valueAdditionalProductsAmountCT == null)
				{
					_valueAdditionalProductsAmountCT = new CustomText(base.ValueAdditionalProductsAmount.Font, base.ValueAdditionalProductsAmount.Text, base.ValueAdditionalProductsAmount.Color);
				}
				if (!String.IsNullOrEmpty(_valueAdditionalProductsAmountCT.Text))
				{
					_valueAdditionalProductsAmountCT.Text = String.Empty;
				}
				return _valueAdditionalProductsAmountCT;
			}
		}
		#endregion

		#region Methods

		protected override IAdditionalProductWindowManager ShowAdditionalProductWindowManager(
			bool displayQuantity, int minFirstQuantity, int maxFirstQuantity, int defaultFirstQuantity,
			int minSecondQuantity, int maxSecondQuantity, int defaultSecondQuantity, decimal minUnitPrice,
			decimal maxUnitPrice, decimal defaultUnitPrice, bool unitPriceDecimalAllowed,
			string header, EnabledActions4AdditionalProductWindowEnum enabledActions)
		{
			// A missing main operation counts as a sale, so only a non-sale main operation gets
			// the cancel imagery.
			bool isSaleAdditionalProduct = (_mainProductOperation == null || _mainProductOperation.Type == ProductOperationTypeEnum.Sale);
			PackageProductWindowManager windowManager = new PackageProductWindowManager(isSaleAdditionalProduct, displayQuantity, minFirstQuantity, maxFirstQuantity, defaultFirstQuantity,
				minSecondQuantity, maxSecondQuantity, defaultSecondQuantity, minUnitPrice, maxUnitPrice, defaultUnitPrice, unitPriceDecimalAllowed, enabledActions);
			windowManager.ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.Bottom;
			windowManager.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
			windowManager.UseTouchScreenExtension = UseTouchScreenExtension;
			// A null header becomes an empty string.
			windowManager.ControlHeader = (header != null) ? header : String.Empty;
			if (_createdWindowManagers == null)
			{
				_createdWindowManagers = new List<ISecondaryWindowManager>();
			}
			// The manager is recorded before the event is raised, so it is disposed later whatever
			// the handler does with it.
			_createdWindowManagers.Add(windowManager);
			// The event hands the window to whoever displays it, and the same manager is also
			// returned to the calling base class.
			OnSecondaryWindowRequired(new SecondaryWindowEventArgs(windowManager, null));
			return windowManager;
		}
		#endregion

		protected override void Dispose(bool disposing)
		{
			// The recorded window managers are disposed only on explicit disposal, and before the
			// base class disposes.
			if (disposing && _createdWindowManagers != null && _createdWindowManagers.Count > 0)
			{
				foreach (ISecondaryWindowManager windowManager in _createdWindowManagers)
				{
					windowManager.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion
	}
}
