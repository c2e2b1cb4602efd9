/*
 * Specializes the basic products control manager for a single level of additional products. Each
 * time the base asks for the additional product window, a new window manager is built with the
 * given limits and defaults. It is announced to the owner through OnSecondaryWindowRequired and
 * returned. Every window manager built this way is kept until this manager is disposed, and is
 * then disposed with it.
 */
using System;
using System.Collections.Generic;

using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Shows the mandatory, recommended and optional additional products of a main product on one
	/// level, and uses the additional product window to edit each of them.
	/// </summary>
	internal class AdditionalProductsControlManager : BasicProductsControlManager
	{
		#region Fields

		/// <summary>
		/// Created on the first window request; it stays null if no window was ever asked for.
		/// </summary>
		private List<ISecondaryWindowManager> _createdWindowManagers;

		#endregion

		#region c'tor

		/// <summary>
		/// Everything is forwarded to the base unchanged, with the last four base arguments set to
		/// null, null, null and false.
		/// </summary>
		public AdditionalProductsControlManager(WindowManager windowManagerOwner,
											   Context context,
											   ProductOperationView mainProductOperation,
											   bool useExtendedProductOperationAdding,
											   Dictionary<string, ProductOperationView> mandatoryProducts,
											   Dictionary<string, ProductOperationView> recommendedProducts,
											   Dictionary<string, ProductOperationView> optionalProducts) :
			base(windowManagerOwner,
				 context,
				 mainProductOperation,
				 useExtendedProductOperationAdding,
				 mandatoryProducts,
				 recommendedProducts,
				 optionalProducts,
				 null,
				 null,
				 null,
				 false)
		{
		}

		#endregion

		#region Methods

		protected override IAdditionalProductWindowManager ShowAdditionalProductWindowManager(
			bool displayQuantity, int minFirstQuantity, int maxFirstQuantity, int defaultFirstQuantity,
			int minSecondQuantity, int maxSecondQuantity, int defaultSecondQuantity, decimal minUnitPrice,
			decimal maxUnitPrice, decimal defaultUnitPrice, bool unitPriceDecimalAllowed,
			string header, EnabledActions4AdditionalProductWindowEnum enabledActions)
		{
			AdditionalProductWindowManager windowManager = new AdditionalProductWindowManager(displayQuantity, minFirstQuantity, maxFirstQuantity, defaultFirstQuantity,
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
			_createdWindowManagers.Add(windowManager);
			// The event asks the owner to show the window, and the same manager is then returned
			// to the caller.
			OnSecondaryWindowRequired(new SecondaryWindowEventArgs(windowManager, null));
			return windowManager;
		}

		protected override void Dispose(bool disposing)
		{
			// The window managers are disposed only on an explicit Dispose, and only if any were
			// created.
			if (disposing && _createdWindowManagers != null)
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
