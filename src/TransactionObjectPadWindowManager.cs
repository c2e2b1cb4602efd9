/*
 * Drives the object pad that lists transactions: it loads a transaction by id, builds property
 * sheets for it and keeps the property sheets and nested object pad window managers it creates so
 * Dispose can release them. GetObject caches the last loaded short view and display type, which
 * GetPropertySheetControl reuses for the same id. A transaction whose OrderId equals its own Id
 * gets the sale display type. After an OK close, FinishProcess takes the cancel product operations
 * from the first property sheet that has any.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;
using System.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	internal class TransactionObjectPadWindowManager : Torvozo.Application.ObjectPadWindowManager
	{
		#region Private const

		private const int _cLocalizationDomain = 62;

		#endregion

		#region Private enum

		private enum LocalizationEnum : int
		{
			WaitingMessage,
		}
		/// <summary>
		/// The entry number is the enum member's ordinal in domain 62, so WaitingMessage is entry
		/// 0.
		/// </summary>
		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		#endregion

		#region Private members

		/// <summary>
		/// The current context.
		/// </summary>
		private readonly Context _currentContext;

		/// <summary>
		/// The cashdesk window manager.
		/// </summary>
		private readonly CashDeskWindowManager _cashDeskWindowManager;

		/// <summary>
		/// The created property sheets.
		/// </summary>
		private List<PropertySheetControl> _createdPropertySheets;

		/// <summary>
		/// The created object pad window manager.
		/// </summary>
		private List<Torvozo.Application.ObjectPadWindowManager> _createdObjectPadWM;

		/// <summary>
		/// Column filters from the last ApplyFilter call, passed to each property sheet built
		/// afterwards; null until then.
		/// </summary>
		private ColumnFilter[] _myColumnFilters;

		/// <summary>
		/// Short view of the object last loaded by GetObject, reused by GetPropertySheetControl to
		/// skip two service calls for the same id.
		/// </summary>
		private ShortView _lastLoadedShortView;

		private TypeDisplay _lastLoadedShortViewTypeDisplay = HelperClass.TransactionTypeDisplay; 
		#endregion

		#region Public constructors

		/// <summary>
		/// Delegates with a limitation whose kind is None and whose second argument is null.
		/// </summary>
		public TransactionObjectPadWindowManager(Context currentContext, CashDeskWindowManager cashDeskWindowManager)
			: this(currentContext, cashDeskWindowManager, new TransactionLimitationView(TransactionLimitationEnum.None, null))
		{
		}

		/// <summary>
		/// The base receives an empty LoginView when the context has no login, whereas the lookups
		/// below pass a null login to the services in that case.
		/// </summary>
		protected internal TransactionObjectPadWindowManager(Context currentContext, CashDeskWindowManager cashDeskWindowManager, TransactionLimitationView limitation)
			:
				base((currentContext.Login != null ? currentContext.Login.GetServicesLogin() : new Torvozo.Services.LoginView()), TransactionServiceManager.MyInstance, limitation)
		{
			_currentContext = currentContext;
			_cashDeskWindowManager = cashDeskWindowManager;

			WaitingMessage = FindMessage(LocalizationEnum.WaitingMessage);
			ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.TransparentGlassWholeBackgroundLayer;

		}

		#endregion

		#region Internal properties

	    /// <summary>
	    /// Identifier of the last updated object.
	    /// </summary>
	    public override string LastUpdatedObjectId
	    {
	        get
	        {
	            // Backed by a static field on Transaction, so the value is shared by every
	            // instance of this pad and outlives any one of them.
	            return Transaction.LastSavedObjectIdToSelect;
            }
	        set
	        {
                Transaction.LastSavedObjectIdToSelect = value;
	        }
	    }

		#endregion

		#region Overrides of ObjectPadWindowManager

		/// <summary>
		/// Gets the handled types.
		/// </summary>
		public override TypeDisplay[] HandledTypes
		{
			get
			{
				// Built on first read; later reads return the same one-element array.
				if(_handledTypes == null)
				{
					_handledTypes = new TypeDisplay[]
					{
						HelperClass.TransactionTypeDisplay
					};
				}
				return _handledTypes;
			}

		}

		private TypeDisplay[] _handledTypes;
		private TypeDisplay _myTypeDisplay;
		private bool _isMyTypeDisplayInitNeeded = true;

		/// <summary>
		/// Type of the ObjectPad.
		/// </summary>
		public override TypeDisplay MyTypeDisplay
		{
			get
			{
				// No member clears the flag, so every read assigns TransactionTypeDisplay again
				// before returning it.
				if (_isMyTypeDisplayInitNeeded)
				{
					_myTypeDisplay = HelperClass.TransactionTypeDisplay;
				}
				return _myTypeDisplay;
			}
		}

		/// <summary>
		/// Check if ApplyFilter can be called to apply a massive edition on the returned object (instead of visualizing them).
		/// </summary>
		public override bool AllowMassiveEdition
		{
			get
			{
				return false;
			}
		}

		public override IStorableObject GetObject(object id)
		{
			Transaction transaction = null;
			// The cache is reset before any early return, so a null id or failed lookup never
			// leaves an old short view that GetPropertySheetControl could match.
			_lastLoadedShortView = null;
			_lastLoadedShortViewTypeDisplay = HelperClass.TransactionTypeDisplay;
		
			if (id == null || string.IsNullOrEmpty(id.ToString()))
			{
				return null;
			}
			var transactionView = (TransactionView)TransactionServiceManager.MyInstance.GetFullView(_currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null , id.ToString());
			if (transactionView != null)
			{
				transaction = new Transaction(this, (_currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null), transactionView);
				// An OrderId equal to the transaction's own Id switches the display type to sale:
				// Id T1 with OrderId T1 gives SaleTypeDisplay, while an empty OrderId or OrderId
				// T2 keeps TransactionTypeDisplay.
				if (!string.IsNullOrEmpty(transactionView.OrderId) && transactionView.Id == transactionView.OrderId)
				{
					_lastLoadedShortViewTypeDisplay = HelperClass.SaleTypeDisplay;
				}
			}
			// Becomes null when the service returned no view, since the conversion returns null
			// for a null transaction.
			_lastLoadedShortView = Transaction.TransactionToShortView(transaction);

		    return transaction;
		}

		public override PropertySheetControl GetPropertySheetControl(object id, out Size propertySheetSize)
		{
			// The out size must be assigned before the early returns, so the standard window size
			// is set first.
			propertySheetSize = PresentationLayerHelper.cStandardWindowSize;
			if (id == null || string.IsNullOrEmpty(id.ToString()))
			{
				return null;
			}
			ShortView shortView = null;
			//Common variable to determine which panels should be displayed in the ProperySheet (Manual operator selection in the PS)
			var typeDisplay = HelperClass.TransactionTypeDisplay;

			// Optimization done in case the object had been previously loaded
			if (_lastLoadedShortView != null && _lastLoadedShortView.Id == id.ToString())
			{
				shortView = _lastLoadedShortView;
				typeDisplay = _lastLoadedShortViewTypeDisplay;
			}
			else
			{
				// Without a cached match, both the short view and the full view are fetched; the
				// full view only decides between sale and transaction display.
				shortView = TransactionServiceManager.MyInstance.GetShortView(_currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null , id.ToString());
				var transactionView =
                    (TransactionView) TransactionServiceManager.MyInstance.GetFullView(_currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, id.ToString());

				if (transactionView != null && !string.IsNullOrEmpty(transactionView.OrderId) && transactionView.Id == transactionView.OrderId)
				{
					typeDisplay = HelperClass.SaleTypeDisplay;
				}
			}

			if (shortView != null)
			{
				// True when more than one object passed the filter, so 3 gives true and 1 gives
				// false; the flag is passed to the new property sheet.
				var hasManyObjectToShow = FilteredObjectsNumber > 1;

				var propertySheetTrans = HelperClass.CreatePropertySheetTransaction(this, _cashDeskWindowManager,
				                                                         _currentContext, shortView,
				                                                         true, hasManyObjectToShow, typeDisplay,
				                                                         _myColumnFilters);
				if (propertySheetTrans != null)
				{
					if (_createdPropertySheets == null)
					{
						_createdPropertySheets = new List<PropertySheetControl>();
					}
					// Every created sheet is kept so Dispose can release it and FinishProcess can
					// read its cancel operations.
					_createdPropertySheets.Add(propertySheetTrans);
				}
				return propertySheetTrans;
			}

			return null;
		}

		public override Torvozo.Application.ObjectPadWindowManager GetObjectPadWindowManagerFromAttribute(ObjectPadAttributeTypeView objectPadAttribute)
		{
			if (objectPadAttribute != null)
			{
				var result = HelperClass.CreateObjectPadWindowManagerFromAttribute(_currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, objectPadAttribute);
				if (result != null)
				{
					if (_createdObjectPadWM == null)
					{
						_createdObjectPadWM = new List<Torvozo.Application.ObjectPadWindowManager>();
					}
					_createdObjectPadWM.Add(result);
				}
				return result;
			}
			return null;
		}

		public override void ApplyFilter(ColumnFilter[] columnFilters, AdditionalFilter[] additionalFilters, out bool cancelledByUser)
		{
			base.ApplyFilter(columnFilters, additionalFilters, out cancelledByUser);
			// Stored after the base call, whatever the value of cancelledByUser.
			_myColumnFilters = columnFilters;
		}

		protected override void Dispose(bool disposing)
		{
			// When Disposed is already true the child managers and sheets are skipped;
			// base.Dispose is called either way.
			if (!Disposed)
			{
				if (disposing)
				{
					if (_createdObjectPadWM != null && _createdObjectPadWM.Count > 0)
					{
						foreach (var objectPadWindowManager in _createdObjectPadWM)
						{
							objectPadWindowManager.Dispose();
						}
					}

					if (_createdPropertySheets != null && _createdPropertySheets.Count > 0)
					{
						foreach (var propertySheet in _createdPropertySheets)
						{
							propertySheet.Dispose();
						}
					}
				}
			}
			base.Dispose(disposing);
		}
    
		/// <summary>
		/// Method to terminate the dialog, reset the DialogResult to OK and temporarily connected SecondaryWindows.
		/// </summary>
		/// <returns>True if the property sheet was valid.
		/// False if the validation of the property sheet failed.</returns>
		public override bool FinishProcess()
		{
			var result = base.FinishProcess();
			// Only an OK result with at least one created sheet goes on to look for cancel
			// operations; otherwise the base result is returned unchanged.
			if(DialogResult != DialogResult.OK || _createdPropertySheets == null)
			{
				return result;
			}

			foreach (var propertySheet in _createdPropertySheets)
			{
				if(propertySheet is PropertySheetTransaction && ((PropertySheetTransaction)propertySheet).CancelProductOperations != null && ((PropertySheetTransaction)propertySheet).CancelProductOperations.Length > 0)
				{
					// The first transaction sheet with a non-empty array supplies the operations,
					// and the base result is returned.
					_cancelProductOperations = ((PropertySheetTransaction)propertySheet).CancelProductOperations;
					return result;
				}
			}

			// Reached on OK when no created sheet has cancel operations: false is returned even if
			// the base validation succeeded, and CancelProductOperations keeps its previous value.
			return false;
		}

		private ProductOperationView[] _cancelProductOperations;
		internal ProductOperationView[] CancelProductOperations
		{
			get { return _cancelProductOperations; }
		}
		#endregion
	}
}
