/*
 * Drives a cash-desk list of extra products attached to one main product operation, keeping the
 * row objects, running totals and edit rights in step as quantities or prices change. The
 * constructor clones the first-level extras and, when a second level is shown, the extras linked
 * to each of them. It records their category and original view by Id, sums their amounts and
 * builds one AdditionalProduct row per clone. CheckAdditionalProduct, EditAdditionalProduct (whose
 * dialog a subclass supplies) and ProcessKeyPress apply changes through
 * SetFirstLevelProductProperties or SetSecondLevelProductProperties, which shift the totals
 * incrementally, rebuild the affected rows and raise ValueChanged. Unless a ValueChanged handler
 * has pushed fresh totals through UpdateDisplayedDataFromExtendedProductOperations, the bound list
 * is then rebuilt and the three amount texts reformatted. Edit rights and bounds are fetched per
 * product from services when first needed and then cached by Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Abstract base for the additional-products managers: subclasses override
	/// ShowAdditionalProductWindowManager to show the edit dialog, while this class owns the data,
	/// the totals and the direct keyboard entry. Products are keyed by their Id string in every
	/// internal map, so two views sharing an Id share one entry.
	/// </summary>
	internal abstract class BasicProductsControlManager : Torvozo.CashDeskPresentationLayer.AdditionalProductsControlManager
	{
		#region ENUMERATIONS

		/// <summary>
		/// Category an extra was loaded under. It is stored per Id in _initialProductTypes and
		/// decides which total a first-level amount starts in, whether an initial quantity is
		/// zeroed, and the isMandatory flag passed to CreateAdditionalProduct on every rebuild.
		/// </summary>
		private enum ProductTypeEnum
		{
			Mandatory = 0,

			Recommended,

			Optional,
		}

		/// <summary>
		/// Which quantity cell of the selected row is highlighted and edited by typing. It is First
		/// in one-level mode and Second when a second level is displayed, because second-level rows
		/// pass their Quantity in the slot where first-level rows pass QuantityPerMainProduct.
		/// </summary>
		private enum DirectColumnModificationEnum
		{
			First = 0,

			Second,
		}

		#endregion

		#region FIELDS

		/// <summary>
		/// Overwritten in the constructor from displaySecondLevel; when true, no second-level
		/// products are loaded and direct typing edits Quantity.
		/// </summary>
		private bool _isOneLevelOnly = true;

		/// <summary>
		/// Panel the action pad showed right after it was computed, kept for subclasses through
		/// GetActionPadStartPanel.
		/// </summary>
		private Control _actionPadStartPanel;
		/// <summary>
		/// Owner passed to ShowValidationViewMessage so service messages from EditAdditionalProduct
		/// are shown above it.
		/// </summary>
		private WindowManager _windowManagerOwner;

		/// <summary>
		/// Supplies Login, Shift and Transaction to every service call; the key and pad handlers
		/// dereference it without a null check.
		/// </summary>
		private Context _currentContext;
		/// <summary>
		/// The product the extras belong to. Its Quantity bounds one-level quantities and sets the
		/// sign check in GetSelectedPossibleProducts, and its Amount feeds the "without" total.
		/// </summary>
		private ProductOperationView _mainProductOperation;
		/// <summary>
		/// When true, a change of QuantityPerMainProduct does not trigger a service repricing, and
		/// UpdateDisplayedDataFromExtendedProductOperations is allowed to replace the totals.
		/// </summary>
		private bool _useExtendedProductOperationAdding;
		private DirectColumnModificationEnum _directColumn;
		/// <summary>
		/// List last passed to UpdateMandatoryOptionalProducts; its rows sit at the top of the list
		/// and its Amount values are counted in _mandatoryAmount.
		/// </summary>
		private BindingList<ProductOperationView> _mandatoryOptionalProducts;
		/// <summary>
		/// Category per Id for first- and second-level extras; Ids from the mandatory-optional list
		/// have no entry.
		/// </summary>
		private Dictionary<string, ProductTypeEnum> _initialProductTypes;
		/// <summary>
		/// Views exactly as handed to the constructor, not the clones; CheckAdditionalProduct reads
		/// its reset values from here.
		/// </summary>
		private Dictionary<string, ProductOperationView> _initialProductOperations;
		/// <summary>
		/// Second-level Id to its first-level Id. Having a key here is how the code tells a
		/// second-level product from a first-level one.
		/// </summary>
		private Dictionary<string, string> _linkedIdToMainId;
		/// <summary>
		/// First-level Id to the Ids of its second-level products. Every loaded first-level product
		/// gets an entry, possibly empty, so its keys are exactly the first-level Ids.
		/// </summary>
		private Dictionary<string, List<string>> _mainIdToLinkedIds;
		/// <summary>
		/// Working clones that edits change; amounts and direct values are computed from these.
		/// </summary>
		private Dictionary<string, ProductOperationView> _productOperations;
		/// <summary>
		/// Current row object per Id. Rows are replaced, not mutated, whenever a product changes,
		/// and UpdateProductsToDisplay swaps the new objects into the sorted list.
		/// </summary>
		private Dictionary<string, AdditionalProduct> _displayedOperations;
		/// <summary>
		/// Row order shown by the control; new first- and second-level rows are appended in load
		/// order, mandatory-optional rows are inserted at the front.
		/// </summary>
		private BindingList<AdditionalProduct> _displayedOperationsWithSort;
		/// <summary>
		/// First modifiable row created by CreateAdditionalProduct, or the first row when none is
		/// modifiable; it becomes the initial selection.
		/// </summary>
		private AdditionalProduct _defaultAdditionalProductToSelect;

		/// <summary>
		/// Right to change Quantity per Id. Together with the next four maps it is filled by
		/// InitializeProductRestrictions in one go, and an Id missing from all five means its
		/// rights are not loaded yet.
		/// </summary>
		private Dictionary<string, bool> _firstQuantityModificationAllowed;
		/// <summary>
		/// Right to change QuantityPerMainProduct; also requires a quantity filter that is unlocked
		/// and has distinct bounds.
		/// </summary>
		private Dictionary<string, bool> _secondQuantityModificationAllowed;
		private Dictionary<string, bool> _unitPriceModificationAllowed;
		/// <summary>
		/// Quantity filter per Id, clamped to 0..9999 when loaded; null when the right is refused
		/// or the service returns none.
		/// </summary>
		private Dictionary<string, NumericAttributeTypeView> _secondQuantityFilters;
		/// <summary>
		/// Unit price variation type per Id; it gives price bounds, whether decimals are allowed
		/// and the attribute used when saving a new price.
		/// </summary>
		private Dictionary<string, NumericAttributeTypeView> _unitPriceVariations;

		/// <summary>
		/// Currency cache by CurrencyId; the first lookup result is stored and reused, even a null
		/// one.
		/// </summary>
		private Dictionary<string, CurrencyView> _currencies;
		/// <summary>
		/// Total of mandatory first-level amounts at load time plus the Amount values of the
		/// mandatory-optional list.
		/// </summary>
		private decimal _mandatoryAmount;
		/// <summary>
		/// Total of recommended first-level amounts and second-level amounts at load time; edits
		/// then move amounts through this field incrementally.
		/// </summary>
		private decimal _additionalAmount;
		/// <summary>
		/// Amount of the main product alone; UpdateAmounts resets it from the main Amount every
		/// time it runs.
		/// </summary>
		private decimal _amountWithout;
		/// <summary>
		/// Sum of the three other totals, recomputed in UpdateAmounts.
		/// </summary>
		private decimal _amountWith;
		/// <summary>
		/// Passed to HandleCharForNumbers to decide how a typed digit combines with the current
		/// value; set after a successful typed update and cleared by selection changes, check, edit
		/// and most pad actions.
		/// </summary>
		private bool _withConcat;

		/// <summary>
		/// Cleared just before ValueChanged is raised and set by
		/// UpdateDisplayedDataFromExtendedProductOperations. If a handler pushes extended
		/// operations during the event, the local refresh is skipped so the totals it computed are
		/// not overwritten.
		/// </summary>
		private bool _isDisplayedDataUpdatedFromExtendedProductOperations = false;

		/// <summary>
		/// Color the highlighted quantity cell had before selection, restored when the selection
		/// moves away.
		/// </summary>
		private Color _previousColor;
		/// <summary>
		/// Shared by all cells of every row, so a single instance is released in Dispose.
		/// </summary>
		private Font _commonFont = new Font("Tahoma", 10, FontStyle.Bold);

		/// <summary>
		/// Lazily made copies of the base texts, so UpdateAmounts can change Text on objects owned
		/// here.
		/// </summary>
		private CustomText _labelAmountWithoutCT;
		private CustomText _valueAmountWithoutCT;
		private CustomText _labelAdditionalProductsAmountCT;
		private CustomText _valueAdditionalProductsAmountCT;
		private CustomText _labelAmountWithCT;
		private CustomText _valueAmountWithCT;
		/// <summary>
		/// Created only when the Manual application right is granted; stays null otherwise.
		/// </summary>
		private ActionPad _additionalProductsPad;

		#endregion

		#region CONSTRUCTORS AND DESTRUCTOR

		/// <summary>
		/// mandatoryFL, recommendedFL and optionalFL hold first-level extras. The SL maps give, for
		/// each first-level view, its second-level extras, and are looked up by the original view
		/// instance, not by Id. Nothing is loaded when mainProductOperation is null, and no
		/// amounts are displayed.
		/// </summary>
		protected BasicProductsControlManager(WindowManager windowManagerOwner, Context context, ProductOperationView mainProductOperation,
			bool useExtendedProductOperationAdding, Dictionary<string, ProductOperationView> mandatoryFL, Dictionary<string, ProductOperationView> recommendedFL,
			Dictionary<string, ProductOperationView> optionalFL, Dictionary<ProductOperationView, ProductOperationView[]> mandatorySL, Dictionary<ProductOperationView, ProductOperationView[]> recommendedSL,
			Dictionary<ProductOperationView, ProductOperationView[]> optionalSL, bool displaySecondLevel)
		{
			// Miscellaneous: this
			this._windowManagerOwner = windowManagerOwner;
			this._currentContext = context;
			this._mainProductOperation = mainProductOperation;
			this._useExtendedProductOperationAdding = useExtendedProductOperationAdding;

			// Global right checked with no product; a null answer hides the first quantity, unlike
			// most other rights here, where null means allowed.
			ValidationView viewDisplayFirstQuantityRight = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductRight(this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, null, ProductFunctionEnum.FirstQuantityMaintenance);
			this.DisplayFirstQuantity = viewDisplayFirstQuantityRight != null && viewDisplayFirstQuantityRight.Value;

			// With a second level, direct typing moves to the second column and the
			// increment/decrement actions are dropped below.
			if (!displaySecondLevel)
			{
				this._isOneLevelOnly = true;
				this._directColumn = DirectColumnModificationEnum.First;
			}
			else
			{
				this._isOneLevelOnly = false;
				this._directColumn = DirectColumnModificationEnum.Second;
			}

			ValidationView touchScreenViewRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
			// A null touch-screen right counts as enabled.
			this.UseTouchScreenExtension = touchScreenViewRight == null || touchScreenViewRight.Value;

			// Plus/minus buttons are offered only in one-level mode, where the value they would
			// change is the row's plain Quantity.
			if (this._isOneLevelOnly)
			{
				base.EnabledActions = EnabledActions4AdditionalProductsControlEnum.IncrementDecrementValues | EnabledActions4AdditionalProductsControlEnum.Edit;
			}
			else
			{
				base.EnabledActions = EnabledActions4AdditionalProductsControlEnum.Edit;
			}


			// Every map is created before the first-level initialization and UpdateDisplayedData,
			// which read and write them.
			this._initialProductTypes = new Dictionary<string, ProductTypeEnum>();
			this._initialProductOperations = new Dictionary<string, ProductOperationView>();
			this._linkedIdToMainId = new Dictionary<string, string>();
			this._mainIdToLinkedIds = new Dictionary<string, List<string>>();
			this._productOperations = new Dictionary<string, ProductOperationView>();
			this._displayedOperations = new Dictionary<string, AdditionalProduct>();
			this._displayedOperations = new Dictionary<string, AdditionalProduct>();
			this._displayedOperationsWithSort = new BindingList<AdditionalProduct>();

			this._currencies = new Dictionary<string, CurrencyView>();

			this._firstQuantityModificationAllowed = new Dictionary<string, bool>();
			this._secondQuantityModificationAllowed = new Dictionary<string, bool>();
			this._unitPriceModificationAllowed = new Dictionary<string, bool>();
			this._secondQuantityFilters = new Dictionary<string, NumericAttributeTypeView>();
			this._unitPriceVariations = new Dictionary<string, NumericAttributeTypeView>();

			// The main amount is recomputed from its price and quantity rather than trusted; e.g.
			// UnitPrice 12.50 and Quantity 2 give 25.00.
			if (this._mainProductOperation != null)
			{
				// Amounts
				this._mainProductOperation.Amount = this._mainProductOperation.UnitPrice * this._mainProductOperation.Quantity;
				this._amountWithout = this._mainProductOperation.Amount;
			}
			// The extra totals start at zero and are built up by the initialization calls that
			// follow.
			this._additionalAmount = 0;
			this._mandatoryAmount = 0;

			// Initializations
			if (this._mainProductOperation != null)
			{
				// The three calls run in this order, so mandatory rows come first in the list,
				// then recommended, then optional, each followed by its second-level rows.
				this.InitializeOneFirstLevel(ProductTypeEnum.Mandatory, mandatoryFL, mandatorySL, recommendedSL, optionalSL);
				this.InitializeOneFirstLevel(ProductTypeEnum.Recommended, recommendedFL, mandatorySL, recommendedSL, optionalSL);
				this.InitializeOneFirstLevel(ProductTypeEnum.Optional, optionalFL, mandatorySL, recommendedSL, optionalSL);

				// When no modifiable row was created, the first row is selected so the list still
				// has a selection.
				if (this._defaultAdditionalProductToSelect == null && this.AdditionalProducts != null && this.AdditionalProducts.Count > 0)
				{
					this._defaultAdditionalProductToSelect = this.AdditionalProducts[0];
				}
			}
			// Runs even without a main product; UpdateAmounts then returns at once and only the
			// row list is rebuilt.
			this.UpdateDisplayedData();
			// Set after the rows exist so the setter can find the row in _displayedOperations and
			// highlight its editable cell.
			this.SelectedAdditionalProduct = this._defaultAdditionalProductToSelect;

			// ActionPad
			ValidationView right = ApplicationServiceManager.MyInstance.GetApplicationRight(ApplicationFunctionEnum.Manual);
			// Without the Manual right no pad is built, and AdditionalProductsPad returns null.
			if (right != null && right.Value)
			{
				this._additionalProductsPad = new ActionPad();
				HelperClass.ComputesActionPad(this._currentContext?.Login?.GetServicesLogin(), HelperClass.ActionPadTypeToComputeEnum.SmallSizeActionPadWithNumPad, null, ActionPadActionEnum.None, this.AdditionalProductsPad, false);

				// Captured before the button handler is attached and the buttons are refreshed.
				this._actionPadStartPanel = this.AdditionalProductsPad.CurrentPanel;
				this.AdditionalProductsPad.ButtonClicked += new EventHandler(this.AdditionalProductsPad_ButtonClicked);

				// Enables or disables the pad buttons against this manager's current state, which
				// is why it runs after the selection is set.
				HelperClass.UpdateActionPadButtonsGeneric(this._currentContext.Login, this, this.AdditionalProductsPad);
			}
		}

		#endregion

		#region METHODS

		/// <summary>
		/// Loads one category of first-level extras. Each view is recorded by Id, cloned, priced
		/// into the matching total, given a row and, in two-level mode, followed by its linked
		/// second-level extras. An empty list for a category never appears in _mainIdToLinkedIds.
		/// </summary>
		private void InitializeOneFirstLevel(ProductTypeEnum firstLevelType, Dictionary<string, ProductOperationView> firstLevelProducts, Dictionary<ProductOperationView, ProductOperationView[]> mandatorySL,
			Dictionary<ProductOperationView, ProductOperationView[]> recommendedSL, Dictionary<ProductOperationView, ProductOperationView[]> optionalSL)
		{
			if (firstLevelProducts != null && firstLevelProducts.Count > 0)
			{
				// Type and initial operation view
				foreach (ProductOperationView firstLevelPO in firstLevelProducts.Values)
				{
					// Registered before cloning so CreateAdditionalProduct and later edits can
					// find the category and original view.
					this._initialProductTypes[firstLevelPO.Id] = firstLevelType;
					this._initialProductOperations[firstLevelPO.Id] = firstLevelPO;
					// Created even when no second-level products follow, so later code can index
					// it and tell first-level Ids by its keys.
					this._mainIdToLinkedIds[firstLevelPO.Id] = new List<string>();

					ProductOperationView clonedFirstLevelPO = this.CloneProductOperationView(firstLevelPO);
					if (firstLevelType == ProductTypeEnum.Optional)
					{
						// For Optional, due to problems with mandatory converted into optional we need to set first quantity to zero
						clonedFirstLevelPO.Quantity = 0;
					}
					this._productOperations[firstLevelPO.Id] = clonedFirstLevelPO;

					// Effective count is Quantity × QuantityPerMainProduct; e.g. 2 × 3 at 4.00
					// adds 24.00 to the mandatory total. Optional products add nothing here
					// because their quantity was just set to 0.
					if (!clonedFirstLevelPO.NoUnitPrice)
					{
						decimal amount = (clonedFirstLevelPO.Quantity * clonedFirstLevelPO.QuantityPerMainProduct) * clonedFirstLevelPO.UnitPrice;
						if (firstLevelType == ProductTypeEnum.Mandatory)
						{
							this._mandatoryAmount += amount;
						}
						else if (firstLevelType == ProductTypeEnum.Recommended)
						{
							this._additionalAmount += amount;
						}
					}

					// Add in the datasource
					AdditionalProduct additionalProduct = this.CreateAdditionalProduct(clonedFirstLevelPO, firstLevelType == ProductTypeEnum.Mandatory);
					if (additionalProduct != null)
					{
						this._displayedOperations[firstLevelPO.Id] = additionalProduct;
						this._displayedOperationsWithSort.Add(additionalProduct);

						// The SL dictionaries are looked up with the original view, but the second
						// level is linked to the clone's Id and sized by the clone's Quantity,
						// which is 0 for optional first-level products.
						if (!this._isOneLevelOnly)
						{
							// Second level
							if (mandatorySL != null && mandatorySL.ContainsKey(firstLevelPO) && mandatorySL[firstLevelPO] != null && mandatorySL[firstLevelPO].Length > 0)
							{
								this.InitializeOneSecondLevel(ProductTypeEnum.Mandatory, mandatorySL[firstLevelPO], clonedFirstLevelPO.Id, clonedFirstLevelPO.Quantity);
							}
							if (recommendedSL != null && recommendedSL.ContainsKey(firstLevelPO) && recommendedSL[firstLevelPO] != null && recommendedSL[firstLevelPO].Length > 0)
							{
								this.InitializeOneSecondLevel(ProductTypeEnum.Recommended, recommendedSL[firstLevelPO], clonedFirstLevelPO.Id, clonedFirstLevelPO.Quantity);
							}
							if (optionalSL != null && optionalSL.ContainsKey(firstLevelPO) && optionalSL[firstLevelPO] != null && optionalSL[firstLevelPO].Length > 0)
							{
								this.InitializeOneSecondLevel(ProductTypeEnum.Optional, optionalSL[firstLevelPO], clonedFirstLevelPO.Id, clonedFirstLevelPO.Quantity);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Loads the second-level extras of one first-level product, linking each to firstLevelId
		/// in both directions and adding its amount to _additionalAmount. mainFirstQuantity is the
		/// parent's working Quantity and scales every amount.
		/// </summary>
		private void InitializeOneSecondLevel(ProductTypeEnum secondLevelType, ProductOperationView[] secondLevelProducts, string firstLevelId, int mainFirstQuantity)
		{
			if (secondLevelProducts != null && secondLevelProducts.Length > 0)
			{
				// Type and initial operation view
				foreach (ProductOperationView secondLevelPO in secondLevelProducts)
				{
					this._initialProductTypes[secondLevelPO.Id] = secondLevelType;
					this._initialProductOperations[secondLevelPO.Id] = secondLevelPO;
					this._linkedIdToMainId[secondLevelPO.Id] = firstLevelId;
					// The list exists because InitializeOneFirstLevel created it for this
					// first-level Id before calling here.
					this._mainIdToLinkedIds[firstLevelId].Add(secondLevelPO.Id);

					ProductOperationView clonedSecondLevelPO = this.CloneProductOperationView(secondLevelPO);
					if (secondLevelType == ProductTypeEnum.Optional)
					{
						// For Optional, due to problems with mandatory converted into optional we need to set second quantity to zero
						clonedSecondLevelPO.Quantity = 0;
					}
					else
					{
						// We need to set second quantity (second quantity per main unit = quantity per main unit, in fact our linked operation quantities doesnt matter (TOTALQUANTITY))
						clonedSecondLevelPO.Quantity = this._productOperations[firstLevelId].QuantityPerMainProduct;
					}
					this._productOperations[secondLevelPO.Id] = clonedSecondLevelPO;

					if (!clonedSecondLevelPO.NoUnitPrice)
					{
						// Second-level amounts go to _additionalAmount whatever their category;
						// e.g. parent quantity 2, Quantity 3 (copied from the parent's
						// QuantityPerMainProduct), QuantityPerMainProduct 1, price 1.50 gives
						// 9.00.
						this._additionalAmount += (mainFirstQuantity * clonedSecondLevelPO.Quantity * clonedSecondLevelPO.QuantityPerMainProduct) * clonedSecondLevelPO.UnitPrice;
					}

					// Add in the datasource
					AdditionalProduct additionalProduct = this.CreateAdditionalProduct(clonedSecondLevelPO, secondLevelType == ProductTypeEnum.Mandatory);
					if (additionalProduct != null)
					{
						this._displayedOperations[secondLevelPO.Id] = additionalProduct;
						this._displayedOperationsWithSort.Add(additionalProduct);
					}
				}
			}
		}

		/// <summary>
		/// Returns the chosen non-mandatory first-level working views, each mapped to its chosen
		/// second-level views. A product counts as chosen when Quantity × QuantityPerMainProduct is
		/// not zero. The result is null when nothing is chosen, or when a chosen product's Quantity
		/// has the opposite sign to the main Quantity; e.g. main 2 with an extra at -1.
		/// </summary>
		public Dictionary<ProductOperationView, List<ProductOperationView>> GetSelectedPossibleProducts()
		{
			// Checking
			bool allCaracteristicsSame = true;
			Dictionary<ProductOperationView, List<ProductOperationView>> dictFuture = new Dictionary<ProductOperationView, List<ProductOperationView>>();

			// First level
			foreach (string firstLevelId in this._mainIdToLinkedIds.Keys)
			{
				// Mandatory first-level products are skipped, and with them their second-level
				// products.
				if (this._initialProductTypes[firstLevelId] != ProductTypeEnum.Mandatory)
				{
					ProductOperationView firstLevelProductOperationView = this._productOperations[firstLevelId];
					if (firstLevelProductOperationView.Quantity * firstLevelProductOperationView.QuantityPerMainProduct != 0)
					{
						if ((this._mainProductOperation.Quantity > 0 && firstLevelProductOperationView.Quantity < 0) || (this._mainProductOperation.Quantity < 0 && firstLevelProductOperationView.Quantity > 0))
						{
							allCaracteristicsSame = false;
							break;
						}

						// The value stays null when the product has no linked second-level
						// products, and becomes a list, possibly empty, when it has some.
						dictFuture[firstLevelProductOperationView] = null;

						// Second level
						if (this._mainIdToLinkedIds[firstLevelId] != null && this._mainIdToLinkedIds[firstLevelId].Count > 0)
						{
							dictFuture[firstLevelProductOperationView] = new List<ProductOperationView>();

							foreach (string secondLevelId in this._mainIdToLinkedIds[firstLevelId])
							{
								ProductOperationView secondLevelProductOperationView = this._productOperations[secondLevelId];
								if (secondLevelProductOperationView.Quantity * secondLevelProductOperationView.QuantityPerMainProduct != 0)
								{
									dictFuture[firstLevelProductOperationView].Add(secondLevelProductOperationView);
								}
							}
						}
					}
				}
			}

			// Null if empty
			if (!allCaracteristicsSame || dictFuture.Count == 0)
			{
				dictFuture = null;
			}

			return dictFuture;
		}

		/// <summary>
		/// Call after changing the main product's UnitPrice or Quantity: recomputes its Amount and
		/// reformats the three totals without touching the extras.
		/// </summary>
		public void UpdateMainProductOperationPrice()
		{
			this._mainProductOperation.Amount = this._mainProductOperation.UnitPrice * this._mainProductOperation.Quantity;
			this.UpdateAmounts();
		}

		/// <summary>
		/// Replaces the mandatory-optional rows at the top of the list with rows for products,
		/// adjusting _mandatoryAmount by their Amount values. Nothing happens when both old and new
		/// lists are empty, or when the same list instance is passed again.
		/// </summary>
		public void UpdateMandatoryOptionalProducts(BindingList<ProductOperationView> products)
		{
			if (((products == null || products.Count == 0) && (this._mandatoryOptionalProducts == null || this._mandatoryOptionalProducts.Count == 0)) || products == this._mandatoryOptionalProducts)
			{
				return;
			}

			// Works on a copy of the current rows so removals and insertions do not disturb the
			// bound list until the swap below.
			BindingList<AdditionalProduct> temporaryList = new BindingList<AdditionalProduct>();
			if (this.AdditionalProducts != null && this.AdditionalProducts.Count > 0)
			{
				temporaryList = new BindingList<AdditionalProduct>();
				foreach (AdditionalProduct additionalProduct in this.AdditionalProducts)
				{
					temporaryList.Add(additionalProduct);
				}
			}

			// Remove previous products
			if (this._mandatoryOptionalProducts != null && this._mandatoryOptionalProducts.Count > 0)
			{
				// The previous mandatory-optional rows were inserted at the front, so they occupy
				// the first positions of AdditionalProducts; the loop removes that many rows by
				// position and subtracts each previous Amount.
				for (int i = 0; i < this._mandatoryOptionalProducts.Count; i++)
				{
					AdditionalProduct additionalProduct = this.AdditionalProducts[i];
					if (additionalProduct != null)
					{
						this._displayedOperations.Remove(additionalProduct.Identifier);
						temporaryList.Remove(additionalProduct);
						this._mandatoryAmount -= this._mandatoryOptionalProducts[i].Amount;
					}
				}
			}

			// Add and update amount summary
			this._mandatoryOptionalProducts = products;
			if (this._mandatoryOptionalProducts != null && this._mandatoryOptionalProducts.Count > 0)
			{
				foreach (ProductOperationView mandatoryOptionalPO in this._mandatoryOptionalProducts)
				{
					// Rows for these products are built with isMandatory true, and their ids have
					// no entry in _initialProductTypes.
					AdditionalProduct additionalProduct = this.CreateAdditionalProduct(mandatoryOptionalPO, true);
					if (additionalProduct != null)
					{
						this._displayedOperations[additionalProduct.Identifier] = additionalProduct;
						// Inserting each at index 0 reverses the order: the last product of the
						// list ends up in the top row.
						temporaryList.Insert(0, additionalProduct);
						// The view's own Amount is used as given, not recomputed from price and
						// quantity.
						this._mandatoryAmount += mandatoryOptionalPO.Amount;
					}
				}
			}

			// Update data
			this._displayedOperationsWithSort = temporaryList;
			this.UpdateDisplayedData();
		}

		/// <summary>
		/// Rebuilds the three totals from scratch out of a set of extended operations, used only
		/// when extended adding is enabled and the array is not empty. Only the main product,
		/// matched by reference, and Ids already displayed are counted. Displayed products missing
		/// from the array contribute nothing, and the working clones in _productOperations are not
		/// changed.
		/// </summary>
		public void UpdateDisplayedDataFromExtendedProductOperations(ExtendedProductOperationView[] extendedProductOperations)
		{
			if (extendedProductOperations == null || extendedProductOperations.Length == 0 || !this._useExtendedProductOperationAdding)
			{
				return;
			}

			decimal newMndAmt = 0;
			decimal newAddAmt = 0;
			decimal newWithoutAmt = 0;

			foreach (ExtendedProductOperationView epo in extendedProductOperations)
			{
				if (epo != null && epo.ProductOperation != null && !string.IsNullOrEmpty(epo.ProductOperation.Id))
				{
					string id = epo.ProductOperation.Id;

					if (epo.ProductOperation == this._mainProductOperation)
					{
						newWithoutAmt = this._mainProductOperation.Amount;
					}
					else if (this._displayedOperations.ContainsKey(id))
					{
						// Ids without a recorded category, such as those of the mandatory-optional
						// list, count as mandatory.
						bool isMandatory = !this._initialProductTypes.ContainsKey(id) || this._initialProductTypes[id] == ProductTypeEnum.Mandatory;
						// The row is rebuilt from the extended operation's view, so it shows that
						// view's quantities and price.
						AdditionalProduct additionalProduct = this.CreateAdditionalProduct(epo.ProductOperation, isMandatory);
						if (additionalProduct != null)
						{
							this._displayedOperations[additionalProduct.Identifier] = additionalProduct;

							if (!epo.ProductOperation.NoUnitPrice)
							{
								decimal newAmt = (epo.ProductOperation.Quantity * epo.ProductOperation.QuantityPerMainProduct) * epo.ProductOperation.UnitPrice;
								if (this._linkedIdToMainId.ContainsKey(id))
								{
									// Second-level amounts are scaled by the parent's working
									// Quantity; e.g. 1 × 2 at 3.00 is 6.00, times a parent
									// quantity of 4 gives 24.00.
									newAmt *= this._productOperations[this._linkedIdToMainId[id]].Quantity;
								}

								if (isMandatory)
								{
									newMndAmt += newAmt;
								}
								else
								{
									newAddAmt += newAmt;
								}
							}
						}
					}
				}
			}

			this._mandatoryAmount = newMndAmt;
			this._additionalAmount = newAddAmt;
			// UpdateAmounts, reached through UpdateDisplayedData, sets _amountWithout again from
			// the main product's Amount.
			this._amountWithout = newWithoutAmt;

			// Tells a running SetFirstLevelProductProperties or SetSecondLevelProductProperties,
			// whose ValueChanged event led here, to skip its own refresh.
			this._isDisplayedDataUpdatedFromExtendedProductOperations = true;
			this.UpdateDisplayedData();
		}

		#endregion

		#region PROPERTIES

		/// <summary>
		/// The instance is replaced on every rebuild, which is why UpdateProductsToDisplay raises
		/// PropertyChanged for this name.
		/// </summary>
		public override BindingList<AdditionalProduct> AdditionalProducts
		{
			get
			{
				return this._displayedOperationsWithSort;
			}
		}

		public override AdditionalProduct SelectedAdditionalProduct
		{
			get
			{
				return base.SelectedAdditionalProduct;
			}

			// Restores the old row's cell color, sets the new selection, resets typing
			// concatenation, highlights the new row's editable cell when direct typing is allowed,
			// then refreshes the pad buttons.
			set
			{
				// The color is restored on the current object in _displayedOperations, since the
				// selected object may have been replaced by a rebuild.
				if (this.SelectedAdditionalProduct != null && this.SelectedAdditionalProduct.AllowModify)
				{
					if (this._directColumn == DirectColumnModificationEnum.First)
					{
						this._displayedOperations[this.SelectedAdditionalProduct.Identifier].FirstQuantity.Color = this._previousColor;
					}
					else
					{
						this._displayedOperations[this.SelectedAdditionalProduct.Identifier].SecondQuantity.Color = this._previousColor;
					}
				}

				base.SelectedAdditionalProduct = value;

				this._withConcat = false;

				// May load the product's rights from the services on first selection.
				if (this.IsSelectedProductAllowsDirectQuantityModification())
				{
					if (this._directColumn == DirectColumnModificationEnum.First)
					{
						// The cell's color is saved before the highlight so the next selection
						// change can put it back.
						this._previousColor = this._displayedOperations[this.SelectedAdditionalProduct.Identifier].FirstQuantity.Color;
						this._displayedOperations[this.SelectedAdditionalProduct.Identifier].FirstQuantity.Color = TorvoZo.Drawing.Colors.MelonYellow;
					}
					else
					{
						this._previousColor = this._displayedOperations[this.SelectedAdditionalProduct.Identifier].SecondQuantity.Color;
						this._displayedOperations[this.SelectedAdditionalProduct.Identifier].SecondQuantity.Color = TorvoZo.Drawing.Colors.MelonYellow;
					}
				}

				// Unlike the constructor, this tolerates a null context.
				HelperClass.UpdateActionPadButtonsGeneric(this._currentContext != null ? this._currentContext.Login : null, this, this.AdditionalProductsPad);
			}
		}

		public override CustomText LabelAmountWithout
		{
			get
			{
				if (this._labelAmountWithoutCT == null)
				{
					// Copies font, text and color of the base text once; later calls return the
					// same copy, whose Text UpdateAmounts changes.
					this._labelAmountWithoutCT = new CustomText(base.LabelAmountWithout.Font, base.LabelAmountWithout.Text, base.LabelAmountWithout.Color);
				}
				return this._labelAmountWithoutCT;
			}
		}

		public override CustomText ValueAmountWithout
		{
			get
			{
				if (this._valueAmountWithoutCT == null)
				{
					this._valueAmountWithoutCT = new CustomText(base.ValueAmountWithout.Font, base.ValueAmountWithout.Text, base.ValueAmountWithout.Color);
				}
				return this._valueAmountWithoutCT;
			}
		}

		public override CustomText LabelAdditionalProductsAmount
		{
			get
			{
				if (this._labelAdditionalProductsAmountCT == null)
				{
					this._labelAdditionalProductsAmountCT = new CustomText(base.LabelAdditionalProductsAmount.Font, base.LabelAdditionalProductsAmount.Text, base.LabelAdditionalProductsAmount.Color);
				}
				return this._labelAdditionalProductsAmountCT;
			}
		}

		public override CustomText ValueAdditionalProductsAmount
		{
			get
			{
				if (this._valueAdditionalProductsAmountCT == null)
				{
					this._valueAdditionalProductsAmountCT = new CustomText(base.ValueAdditionalProductsAmount.Font, base.ValueAdditionalProductsAmount.Text, base.ValueAdditionalProductsAmount.Color);
				}
				return this._valueAdditionalProductsAmountCT;
			}
		}

		public override CustomText LabelAmountWith
		{
			get
			{
				if (this._labelAmountWithCT == null)
				{
					this._labelAmountWithCT = new CustomText(base.LabelAmountWith.Font, base.LabelAmountWith.Text, base.LabelAmountWith.Color);
				}
				return this._labelAmountWithCT;
			}
		}

		public override CustomText ValueAmountWith
		{
			get
			{
				if (this._valueAmountWithCT == null)
				{
					this._valueAmountWithCT = new CustomText(base.ValueAmountWith.Font, base.ValueAmountWith.Text, base.ValueAmountWith.Color);
				}
				return this._valueAmountWithCT;
			}
		}

		/// <summary>
		/// Null when the Manual right was not granted at construction or after Dispose.
		/// </summary>
		public override ActionPad AdditionalProductsPad
		{
			get
			{
				return this._additionalProductsPad;
			}
		}

		#endregion

		#region OVERRIDE METHODS

		/// <summary>
		/// Toggles a product. A checked row goes to Quantity 0, an unchecked one gets its original
		/// Quantity back, and either way QuantityPerMainProduct and UnitPrice return to the
		/// original view's values. Checking an optional extra thus restores the quantity it was
		/// loaded with, not the 0 it started at.
		/// </summary>
		public override void CheckAdditionalProduct(string id)
		{
			this._withConcat = false;

			if (!this.IsAdditionalProductUpdatable(id))
			{
				return;
			}

			int newFirstQuantity = this._displayedOperations[id].Checked ? 0 : this._initialProductOperations[id].Quantity;
			int newSecondQuantity = this._initialProductOperations[id].QuantityPerMainProduct;
			decimal newUnitPrice = this._initialProductOperations[id].UnitPrice;

			if (!this._linkedIdToMainId.ContainsKey(id))
			{
				this.SetFirstLevelProductProperties(id, newFirstQuantity, newSecondQuantity, newUnitPrice);
			}
			else
			{
				// For a second-level product the parent's QuantityPerMainProduct becomes its new
				// Quantity when unchecked; e.g. a parent at 3 per main unit gives 3. When checked,
				// the new Quantity is 0.
				int mainFirstQuantity = this._displayedOperations[id].Checked ? 0 : this._productOperations[this._linkedIdToMainId[id]].QuantityPerMainProduct;
				this.SetSecondLevelProductProperties(id, mainFirstQuantity, newSecondQuantity, newUnitPrice);
			}
		}

		/// <summary>
		/// Opens the edit dialog with bounds built from the product's rights and filters, then
		/// applies the dialog values when it returns OK and at least one of quantity, quantity per
		/// main unit or price changed.
		/// </summary>
		public override void EditAdditionalProduct(string id)
		{
			this._withConcat = false;

			if (!this.IsAdditionalProductUpdatable(id) || !this._productOperations.ContainsKey(id))
			{
				return;
			}

			// Rights and filters must be loaded before the bounds below can be read.
			if (this.IsProductRestrictionsInitializationNeeded(id))
			{
				this.InitializeProductRestrictions(id);
			}

			ProductOperationView productOperation = this._productOperations[id];

			EnabledActions4AdditionalProductWindowEnum actions = EnabledActions4AdditionalProductWindowEnum.None;
			// A value whose right is refused is offered with min = max = current value and its
			// action left off.
			int minFirstQuantity = productOperation.Quantity;
			int maxFirstQuantity = productOperation.Quantity;
			int defaultFirstQuantity = productOperation.Quantity;
			if (this._firstQuantityModificationAllowed[id])
			{
				// First-level products range between 0 and the main quantity, whatever its sign;
				// e.g. main -3 gives -3..0 and main 4 gives 0..4.
				if (this._mainIdToLinkedIds.ContainsKey(id))
				{
					minFirstQuantity = Math.Min(0, this._mainProductOperation.Quantity);
					maxFirstQuantity = Math.Max(0, this._mainProductOperation.Quantity);

					actions |= EnabledActions4AdditionalProductWindowEnum.FirstQuantity;
				}
				else
				{
					minFirstQuantity = 0;
					// Second-level products range from 0 to the parent's QuantityPerMainProduct,
					// and the field is enabled only when that is above 0.
					maxFirstQuantity = this._productOperations[this._linkedIdToMainId[id]].QuantityPerMainProduct;

					if (maxFirstQuantity > 0)
					{
						actions |= EnabledActions4AdditionalProductWindowEnum.FirstQuantity;
					}
				}
			}

			int minSecondQuantity = productOperation.QuantityPerMainProduct;
			int maxSecondQuantity = productOperation.QuantityPerMainProduct;
			int defaultSecondQuantity = productOperation.QuantityPerMainProduct;
			if (this._secondQuantityModificationAllowed[id])
			{
				// Filter bounds are used when inside 0..9999; otherwise 0 and 9999 are used.
				minSecondQuantity = this._secondQuantityFilters[id] != null && this._secondQuantityFilters[id].MinValue > 0 ? (int)this._secondQuantityFilters[id].MinValue : 0;
				maxSecondQuantity = this._secondQuantityFilters[id] != null && this._secondQuantityFilters[id].MaxValue < 9999 ? (int)this._secondQuantityFilters[id].MaxValue : 9999;

				actions |= EnabledActions4AdditionalProductWindowEnum.SecondQuantity;
			}

			decimal minUnitPrice = productOperation.UnitPrice;
			decimal maxUnitPrice = productOperation.UnitPrice;
			decimal defaultUnitPrice = productOperation.UnitPrice;
			// Decimals are allowed unless a variation type exists and is Int.
			bool unitPriceDecimalAllowed = this._unitPriceVariations[id] != null ? this._unitPriceVariations[id].NumericType != NumericAttributeTypeEnum.Int : true;
			if (this._unitPriceModificationAllowed[id])
			{
				minUnitPrice = this._unitPriceVariations[id] != null ? this._unitPriceVariations[id].MinValue : 0;
				maxUnitPrice = this._unitPriceVariations[id] != null ? this._unitPriceVariations[id].MaxValue : 0;

				actions |= EnabledActions4AdditionalProductWindowEnum.UnitPrice;
			}

			string header = productOperation.StringRepresentation != null ? productOperation.StringRepresentation : string.Empty;

			IAdditionalProductWindowManager additionalProductWindowManager = this.ShowAdditionalProductWindowManager(this.DisplayFirstQuantity, minFirstQuantity, maxFirstQuantity,
				defaultFirstQuantity, minSecondQuantity, maxSecondQuantity, defaultSecondQuantity, minUnitPrice, maxUnitPrice, defaultUnitPrice, unitPriceDecimalAllowed, header, actions);
			if (additionalProductWindowManager.DialogResult == DialogResult.OK)
			{
				if (productOperation.Quantity != additionalProductWindowManager.Quantity ||
					productOperation.QuantityPerMainProduct != additionalProductWindowManager.AdditionalProductQuantity ||
					productOperation.UnitPrice != additionalProductWindowManager.UnitPrice)
				{
					bool unitPriceVariationCarriedOut = true;
					if (productOperation.UnitPrice != additionalProductWindowManager.UnitPrice)
					{
						// The working view is passed here before the new values are stored on it;
						// a null answer counts as acceptance.
						ValidationView displayMessageView = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(
							this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, this._productOperations[id]);
						Torvozo.Application.HelperClass.ShowValidationViewMessage(this._windowManagerOwner, displayMessageView);

						if (displayMessageView == null || displayMessageView.Value)
						{
							// The new price is saved as a variation attribute with a fresh Guid as
							// its id; only an explicit false answer counts as refusal.
							AttributeView unitPriceVariation = new AttributeView(Guid.NewGuid().ToString(), this._unitPriceVariations[id].StringRepresentation,
								this._unitPriceVariations[id].Id, additionalProductWindowManager.UnitPrice, AttributeViewState.None);
							displayMessageView = ProductAdditionalDataServiceManager.MyInstance.SetProductUnitPriceVariation(
							  this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, this._productOperations[id], unitPriceVariation);
							Torvozo.Application.HelperClass.ShowValidationViewMessage(this._windowManagerOwner, displayMessageView);

							if (displayMessageView != null && !displayMessageView.Value)
							{
								unitPriceVariationCarriedOut = false;
							}
						}
						else
						{
							unitPriceVariationCarriedOut = false;
						}
					}

					// When either service refuses the price, none of the dialog's values are
					// applied.
					if (unitPriceVariationCarriedOut)
					{
						if (!this._linkedIdToMainId.ContainsKey(id))
						{
							// First level
							this.SetFirstLevelProductProperties(id, additionalProductWindowManager.Quantity, additionalProductWindowManager.AdditionalProductQuantity, additionalProductWindowManager.UnitPrice);
						}
						else
						{
							// Second level
							this.SetSecondLevelProductProperties(id, additionalProductWindowManager.Quantity, additionalProductWindowManager.AdditionalProductQuantity, additionalProductWindowManager.UnitPrice);
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles digit keys for direct quantity entry on the selected row; the minus key is
		/// ignored. The digit is combined with the current direct value by HandleCharForNumbers, an
		/// empty result falls back to the minimum, and the value goes through UpdateDirectQuantity.
		/// </summary>
		public override void ProcessKeyPress(KeyPressEventArgs e)
		{
			if (HelperClass.IsOKForNumbers(e.KeyChar) && e.KeyChar != '-' && this.SelectedAdditionalProduct != null && this.IsSelectedProductAllowsDirectQuantityModification())
			{
				string id = this.SelectedAdditionalProduct.Identifier;
				int oldValue = this.GetDirectQuantityValue(id);
				string newValueString = HelperClass.HandleCharForNumbers(e.KeyChar, oldValue.ToString(), false, this._withConcat, 5, 0);

				if (string.IsNullOrEmpty(newValueString))
				{
					newValueString = this.GetMinimumDirectQuantityValue(id).ToString();
					this._withConcat = false;
				}

				int newValue = int.Parse(newValueString);

				// Nothing is updated when the key leaves the value unchanged, and the event is
				// then not marked handled.
				if (oldValue != newValue)
				{
					// On success later digits combine with this value, because _withConcat is set.
					if (this.UpdateDirectQuantity(id, newValue))
					{
						this._withConcat = true;
						e.Handled = true;
					}
					else
					{
						// Recompute last value and try to update product
						this._withConcat = false;

						// The combined value was out of range, so the key is applied again with
						// concatenation off and that value is tried instead; its result is not
						// checked and the event is not marked handled.
						newValueString = HelperClass.HandleCharForNumbers(e.KeyChar, oldValue.ToString(), false, this._withConcat, 5, 0);
						this._withConcat = true;

						if (string.IsNullOrEmpty(newValueString))
						{
							newValueString = this.GetMinimumDirectQuantityValue(id).ToString();
						}
						this.UpdateDirectQuantity(id, int.Parse(newValueString));
					}
				}
			}
		}

		/// <summary>
		/// Hook for subclasses to show the edit dialog with these bounds and defaults.
		/// EditAdditionalProduct reads DialogResult, Quantity, AdditionalProductQuantity and
		/// UnitPrice from the result.
		/// </summary>
		protected virtual IAdditionalProductWindowManager ShowAdditionalProductWindowManager(bool displayQuantity, int minFirstQuantity, int maxFirstQuantity, int defaultFirstQuantity,
			int minSecondQuantity, int maxSecondQuantity, int defaultSecondQuantity, decimal minUnitPrice, decimal maxUnitPrice, decimal defaultUnitPrice, bool unitPriceDecimalAllowed,
			string header, EnabledActions4AdditionalProductWindowEnum enabledActions)
		{
			return null;
		}

		#endregion

		#region PRIVATE METHODS

		/// <summary>
		/// Copies the listed properties into a new view so edits change the clone and not the
		/// caller's view; a property not listed keeps the default of a new ProductOperationView.
		/// Returns null for null input.
		/// </summary>
		private ProductOperationView CloneProductOperationView(ProductOperationView initialProductOperation)
		{
			if (initialProductOperation == null)
			{
				return null;
			}

			ProductOperationView clonedProductOperation = new ProductOperationView();

			clonedProductOperation.Amount = initialProductOperation.Amount;
			clonedProductOperation.ApplicationId = initialProductOperation.ApplicationId;
			clonedProductOperation.B2CCustomerId = initialProductOperation.B2CCustomerId;
			clonedProductOperation.CatalogId = initialProductOperation.CatalogId;
			clonedProductOperation.ConsumerCategoryId = initialProductOperation.ConsumerCategoryId;
			clonedProductOperation.CurrencyId = initialProductOperation.CurrencyId;
			clonedProductOperation.DataCarrierId = initialProductOperation.DataCarrierId;
			clonedProductOperation.Deposit = initialProductOperation.Deposit;
			clonedProductOperation.Id = initialProductOperation.Id;
			clonedProductOperation.MainProductOperationId = initialProductOperation.MainProductOperationId;
			clonedProductOperation.NoUnitPrice = initialProductOperation.NoUnitPrice;
			clonedProductOperation.NoValidityEndDate = initialProductOperation.NoValidityEndDate;
			clonedProductOperation.PreferredIssuingMediaType = initialProductOperation.PreferredIssuingMediaType;
			clonedProductOperation.ForceManualFeed = initialProductOperation.ForceManualFeed;
			clonedProductOperation.PriceCategoryId = initialProductOperation.PriceCategoryId;
			clonedProductOperation.PrimaryShortStringRepresentation = initialProductOperation.PrimaryShortStringRepresentation;
			clonedProductOperation.ProductCategoryId = initialProductOperation.ProductCategoryId;
			clonedProductOperation.ProductId = initialProductOperation.ProductId;
			clonedProductOperation.OrderVoucher = initialProductOperation.OrderVoucher;
			clonedProductOperation.Quantity = initialProductOperation.Quantity;
			clonedProductOperation.QuantityPerMainProduct = initialProductOperation.QuantityPerMainProduct;
			clonedProductOperation.SecondaryShortStringRepresentation = initialProductOperation.SecondaryShortStringRepresentation;
			clonedProductOperation.SourceId = initialProductOperation.SourceId;
			clonedProductOperation.SourceParameterIds = initialProductOperation.SourceParameterIds;
			clonedProductOperation.StringRepresentation = initialProductOperation.StringRepresentation;
			clonedProductOperation.Type = initialProductOperation.Type;
			clonedProductOperation.UnitPrice = initialProductOperation.UnitPrice;
			clonedProductOperation.ValidityCategoryId = initialProductOperation.ValidityCategoryId;
			clonedProductOperation.ValidityEndDate = initialProductOperation.ValidityEndDate;
			clonedProductOperation.ValidityStartDate = initialProductOperation.ValidityStartDate;
			clonedProductOperation.VariableValue = initialProductOperation.VariableValue;

			return clonedProductOperation;
		}

		/// <summary>
		/// A product is updatable when its Id is non-empty, it has a row, and that row allows
		/// modification.
		/// </summary>
		private bool IsAdditionalProductUpdatable(string id)
		{
			return !string.IsNullOrEmpty(id) && this._displayedOperations.ContainsKey(id) && this._displayedOperations[id].AllowModify;
		}

		/// <summary>
		/// Decides whether typing may change the selected row, loading its rights on first use. In
		/// one-level mode and for second-level products the Quantity right applies; for first-level
		/// products in two-level mode the QuantityPerMainProduct right applies.
		/// </summary>
		private bool IsSelectedProductAllowsDirectQuantityModification()
		{
			if (this.SelectedAdditionalProduct == null || !this.IsAdditionalProductUpdatable(this.SelectedAdditionalProduct.Identifier))
			{
				return false;
			}

			string id = this.SelectedAdditionalProduct.Identifier;

			if (this.IsProductRestrictionsInitializationNeeded(id))
			{
				this.InitializeProductRestrictions(id);
			}

			if (this._isOneLevelOnly || this._linkedIdToMainId.ContainsKey(id))
			{
				// One level only or second level product
				return this._firstQuantityModificationAllowed[id];
			}

			// First level product
			return this._secondQuantityModificationAllowed[id];
		}

		/// <summary>
		/// True only for an updatable product none of whose five restriction maps has an entry,
		/// since InitializeProductRestrictions fills all five together.
		/// </summary>
		private bool IsProductRestrictionsInitializationNeeded(string id)
		{
			if (!this.IsAdditionalProductUpdatable(id))
			{
				return false;
			}

			return !this._firstQuantityModificationAllowed.ContainsKey(id)
				&& !this._secondQuantityModificationAllowed.ContainsKey(id)
				&& !this._secondQuantityFilters.ContainsKey(id)
				&& !this._unitPriceModificationAllowed.ContainsKey(id)
				&& !this._unitPriceVariations.ContainsKey(id);
		}

		/// <summary>
		/// Asks the services for three product rights and the filter or variation type behind two
		/// of them, and stores the results by Id. A null right counts as granted, and the filter or
		/// variation type is fetched only when its right allows it.
		/// </summary>
		private void InitializeProductRestrictions(string id)
		{
			if (!this.IsAdditionalProductUpdatable(id))
			{
				return;
			}

			ProductOperationView productOperation = this._productOperations[id];
			if (productOperation == null)
			{
				return;
			}

			// First Quantity
			ValidationView viewFirstQuantityModificationRight = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductRight(
				this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, productOperation, ProductFunctionEnum.FirstQuantityMaintenance);
			this._firstQuantityModificationAllowed[productOperation.Id] = viewFirstQuantityModificationRight == null || viewFirstQuantityModificationRight.Value;

			// Second Quantity
			ValidationView viewSecondQuantityModificationRight = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductRight(
				this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, productOperation, ProductFunctionEnum.SecondQuantityMaintenance);

			NumericAttributeTypeView secondQuantityFilter = null;
			if (viewSecondQuantityModificationRight == null || viewSecondQuantityModificationRight.Value)
			{
				secondQuantityFilter = CashDeskServices.ProductOperationServiceManager.MyInstance.GetQuantityFilter(
					this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, productOperation);
			}

			// The filter object is changed in place so later readers see bounds within 0..9999.
			if (secondQuantityFilter != null)
			{
				if (secondQuantityFilter.MinValue < 0)
				{
					secondQuantityFilter.MinValue = 0;
				}

				if (secondQuantityFilter.MaxValue > 9999)
				{
					secondQuantityFilter.MaxValue = 9999;
				}
			}
			this._secondQuantityFilters[productOperation.Id] = secondQuantityFilter;

			// The lock test is true when the Lock flag is absent, since OR-ing it in changes
			// nothing when it is already set. A filter with equal bounds, such as 1..1, makes the
			// second quantity not modifiable.
			this._secondQuantityModificationAllowed[productOperation.Id] = (viewSecondQuantityModificationRight == null || viewSecondQuantityModificationRight.Value)
				&& secondQuantityFilter != null && (secondQuantityFilter.AttributeValueRestrictions != (secondQuantityFilter.AttributeValueRestrictions | AttributeValueRestrictionsEnum.Lock))
				&& secondQuantityFilter.MinValue != secondQuantityFilter.MaxValue;

			// Unit Price
			ValidationView viewUnitPriceModificationRight = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductRight(
				this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, productOperation, ProductFunctionEnum.UnitPriceModification);

			NumericAttributeTypeView unitPriceVariationType = null;
			if (viewUnitPriceModificationRight == null || viewUnitPriceModificationRight.Value)
			{
				unitPriceVariationType = ProductAdditionalDataServiceManager.MyInstance.GetProductUnitPriceVariationType(
					this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, productOperation);
			}

			this._unitPriceVariations[productOperation.Id] = unitPriceVariationType;
			// A product marked NoUnitPrice never gets price editing, whatever its variation type.
			this._unitPriceModificationAllowed[productOperation.Id] = (viewUnitPriceModificationRight == null || viewUnitPriceModificationRight.Value)
				&& unitPriceVariationType != null && (unitPriceVariationType.AttributeValueRestrictions != (unitPriceVariationType.AttributeValueRestrictions | AttributeValueRestrictionsEnum.Lock))
				&& unitPriceVariationType.MinValue != unitPriceVariationType.MaxValue && !productOperation.NoUnitPrice;
		}

		/// <summary>
		/// Rows are rebuilt before the totals are formatted.
		/// </summary>
		private void UpdateDisplayedData()
		{
			this.UpdateProductsToDisplay();
			this.UpdateAmounts();
		}

		/// <summary>
		/// Rebuilds the sorted list keeping its order but taking the current row object for each
		/// Id. Ids no longer in _displayedOperations are dropped. When the list is empty nothing is
		/// rebuilt and no event is raised.
		/// </summary>
		private void UpdateProductsToDisplay()
		{
			if (this.AdditionalProducts != null && this.AdditionalProducts.Count > 0)
			{
				BindingList<AdditionalProduct> temporaryList = new BindingList<AdditionalProduct>();
				for (int i = 0; i < this.AdditionalProducts.Count; i++)
				{
					if (this._displayedOperations.ContainsKey(this.AdditionalProducts[i].Identifier))
					{
						temporaryList.Add(this._displayedOperations[this.AdditionalProducts[i].Identifier]);
					}
				}
				this._displayedOperationsWithSort = temporaryList;
				// The list instance changed, so bindings are told to read AdditionalProducts
				// again.
				this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("AdditionalProducts"));
			}
		}

		/// <summary>
		/// Does nothing when _mainProductOperation is not set.
		/// </summary>
		private void UpdateAmounts()
		{
			if (this._mainProductOperation == null)
			{
				return;
			}

			// Get Currency
			if (!string.IsNullOrEmpty(this._mainProductOperation.CurrencyId) && !this._currencies.ContainsKey(this._mainProductOperation.CurrencyId))
			{
				this._currencies[this._mainProductOperation.CurrencyId] = CurrencyServiceManager.MyInstance.GetCurrency(this._currentContext.Login, this._mainProductOperation.CurrencyId);
			}

			CurrencyView currency = null;
			if (!string.IsNullOrEmpty(this._mainProductOperation.CurrencyId) && this._currencies.ContainsKey(this._mainProductOperation.CurrencyId))
			{
				currency = this._currencies[this._mainProductOperation.CurrencyId];
			}

			// Main Product
			this._amountWithout = this._mainProductOperation.Amount;
			string valueAmountWithout = CurrencyServiceManager.MyInstance.Format(this._amountWithout, currency);
			if (valueAmountWithout == null)
			{
				valueAmountWithout = string.Empty;
			}
			// For Payment operations with a non-zero amount, a positive main quantity gets a '-'
			// put in front of the formatted text, otherwise the first character of the text is
			// dropped. Other types, zero amounts and empty texts are shown as formatted.
			if (this._mainProductOperation.Type == ProductOperationTypeEnum.Payment && valueAmountWithout.Length > 0 && this._amountWithout != 0)
			{
				if (this._mainProductOperation.Quantity > 0)
				{
					this.ValueAmountWithout.Text = '-' + valueAmountWithout;
				}
				else
				{
					this.ValueAmountWithout.Text = valueAmountWithout.Remove(0, 1);
				}
			}
			else
			{
				this.ValueAmountWithout.Text = valueAmountWithout;
			}
			this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ValueAmountWithout"));

			// Additional Products
			this._amountWith = this._mandatoryAmount + this._additionalAmount + this._amountWithout;
			// The middle line shows mandatory and additional totals together as one figure.
			string additionalAmount = CurrencyServiceManager.MyInstance.Format(this._mandatoryAmount + this._additionalAmount, currency);
			if (additionalAmount == null)
			{
				additionalAmount = string.Empty;
			}
			if (this._mainProductOperation.Type == ProductOperationTypeEnum.Payment && additionalAmount.Length > 0 && (this._mandatoryAmount + this._additionalAmount) != 0)
			{
				if (this._mainProductOperation.Quantity > 0)
				{
					this.ValueAdditionalProductsAmount.Text = '-' + additionalAmount;
				}
				else
				{
					this.ValueAdditionalProductsAmount.Text = additionalAmount.Remove(0, 1);
				}
			}
			else
			{
				this.ValueAdditionalProductsAmount.Text = additionalAmount;
			}
			this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ValueAdditionalProductsAmount"));

			// With
			string valueAmountWith = CurrencyServiceManager.MyInstance.Format(this._amountWith, currency);
			if (valueAmountWith == null)
			{
				valueAmountWith = string.Empty;
			}
			if (this._mainProductOperation.Type == ProductOperationTypeEnum.Payment && valueAmountWith.Length > 0 && this._amountWith != 0)
			{
				if (this._mainProductOperation.Quantity > 0)
				{
					this.ValueAmountWith.Text = '-' + valueAmountWith;
				}
				else
				{
					this.ValueAmountWith.Text = valueAmountWith.Remove(0, 1);
				}
			}
			else
			{
				this.ValueAmountWith.Text = valueAmountWith;
			}
			this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ValueAmountWith"));
		}

		/// <summary>
		/// Applies new values to a first-level product and its second-level products, moving the
		/// amounts through _additionalAmount incrementally. Nothing happens for a non-updatable or
		/// second-level Id, or when all three values are unchanged. It ends by raising ValueChanged
		/// and refreshing the display.
		/// </summary>
		private void SetFirstLevelProductProperties(string id, int newFirstQuantity, int newSecondQuantity, decimal newUnitPrice)
		{
			if (!this.IsAdditionalProductUpdatable(id) || this._linkedIdToMainId.ContainsKey(id)
				|| (this._productOperations[id].Quantity == newFirstQuantity && this._productOperations[id].QuantityPerMainProduct == newSecondQuantity && this._productOperations[id].UnitPrice == newUnitPrice))
			{
				return;
			}

			ProductOperationView firstLevelProductOperation = this._productOperations[id];
			if (firstLevelProductOperation == null)
			{
				return;
			}
			// The old amount is removed now and the new one added at the end; e.g. 1 × 2 at 3.00
			// removes 6.00, and a new 1 × 4 at 3.00 adds back 12.00.
			this._additionalAmount -= (firstLevelProductOperation.Quantity * firstLevelProductOperation.QuantityPerMainProduct) * firstLevelProductOperation.UnitPrice;

			// Kept because the second-level amounts removed below were computed with the old
			// parent quantity.
			int oldFirstQuantity = firstLevelProductOperation.Quantity;

			bool quantityPerMainProductChanged = (this._productOperations[id].QuantityPerMainProduct != newSecondQuantity);
			firstLevelProductOperation.Quantity = newFirstQuantity;
			firstLevelProductOperation.QuantityPerMainProduct = newSecondQuantity;

			// Rights are needed for the _unitPriceModificationAllowed lookup just below.
			if (this.IsProductRestrictionsInitializationNeeded(id))
			{
				this.InitializeProductRestrictions(id);
			}

			if (!this._isOneLevelOnly && !this._unitPriceModificationAllowed[id])
			{
				// Used if second level and this is not a _direct_ products update
				if (!firstLevelProductOperation.NoUnitPrice || this._mainProductOperation.NoUnitPrice)
				{
					// If we need to apply _dynamic_ rules
					if (quantityPerMainProductChanged && !this._useExtendedProductOperationAdding)
					{
						// Here newUnitPrice is not used; the working view with its new quantities
						// is handed to the price service instead.
						ProductOperationServiceManager.MyInstance.SetProductUnitPrice(this._currentContext.Login,
							this._currentContext.Shift, this._currentContext.Transaction, this._productOperations[id]);
					}
					else
					{
						// We need to update the unit price :
						//	- If the unit price was updated for specific product
						//	- If it's a second level product
						firstLevelProductOperation.UnitPrice = newUnitPrice;
					}
				}
				else
				{
					firstLevelProductOperation.UnitPrice = newUnitPrice;
				}
			}
			else
			{
				// If first level only or no unit price modification
				firstLevelProductOperation.UnitPrice = newUnitPrice;
			}

			// Second-level quantities follow the parent's QuantityPerMainProduct, or stay 0 for
			// optional ones, and their amounts use the old then new parent quantity. E.g. old
			// parent quantity 1 and child 2 × 1 at 5.00 removes 10.00; parent quantity 2 with 3
			// per main unit gives child 3 and adds 30.00.
			if (this._mainIdToLinkedIds[id] != null && this._mainIdToLinkedIds[id].Count > 0)
			{
				foreach (string secondLevelId in this._mainIdToLinkedIds[id])
				{
					ProductOperationView secondLevelProductOperation = this._productOperations[secondLevelId];
					this._additionalAmount -= (oldFirstQuantity * secondLevelProductOperation.Quantity * secondLevelProductOperation.QuantityPerMainProduct) * secondLevelProductOperation.UnitPrice;
					secondLevelProductOperation.Quantity = this._initialProductTypes[secondLevelId] == ProductTypeEnum.Optional ? 0 : firstLevelProductOperation.QuantityPerMainProduct;
					this._additionalAmount += (newFirstQuantity * secondLevelProductOperation.Quantity * secondLevelProductOperation.QuantityPerMainProduct) * secondLevelProductOperation.UnitPrice;

					// Child rows are rebuilt because their header and amount depend on the
					// parent's values.
					AdditionalProduct additionalSecondProduct = this.CreateAdditionalProduct(secondLevelProductOperation, this._initialProductTypes[secondLevelId] == ProductTypeEnum.Mandatory);
					if (additionalSecondProduct != null)
					{
						this._displayedOperations[additionalSecondProduct.Identifier] = additionalSecondProduct;
					}
				}
			}
			this._additionalAmount += (firstLevelProductOperation.Quantity * firstLevelProductOperation.QuantityPerMainProduct) * firstLevelProductOperation.UnitPrice;

			AdditionalProduct additionalProduct = this.CreateAdditionalProduct(firstLevelProductOperation, this._initialProductTypes[id] == ProductTypeEnum.Mandatory);
			if (additionalProduct != null)
			{
				this._displayedOperations[additionalProduct.Identifier] = additionalProduct;
			}

			// Cleared before the event so that only a handler calling
			// UpdateDisplayedDataFromExtendedProductOperations during it can suppress the refresh
			// below.
			this._isDisplayedDataUpdatedFromExtendedProductOperations = false;
			this.OnValueChanged(ValueChangedEventArgs.Empty);
			if (!this._isDisplayedDataUpdatedFromExtendedProductOperations)
			{
				this.UpdateDisplayedData();
			}
		}

		/// <summary>
		/// Applies new values to a second-level product, whose amount is scaled by the parent's
		/// working Quantity, then raises ValueChanged and refreshes the display unless a handler
		/// already did. The price is stored as given with no service call. Nothing happens for a
		/// first-level or non-updatable Id, or when nothing changed.
		/// </summary>
		private void SetSecondLevelProductProperties(string id, int newFirstQuantity, int newSecondQuantity, decimal newUnitPrice)
		{
			if (!this.IsAdditionalProductUpdatable(id) || !this._linkedIdToMainId.ContainsKey(id)
				|| (this._productOperations[id].Quantity == newFirstQuantity && this._productOperations[id].QuantityPerMainProduct == newSecondQuantity && this._productOperations[id].UnitPrice == newUnitPrice))
			{
				return;
			}

			// E.g. parent quantity 2 with child 3 × 1 at 1.50 removes 9.00; a new child quantity
			// of 1 then adds 3.00.
			this._additionalAmount -= (this._productOperations[this._linkedIdToMainId[id]].Quantity *
				this._productOperations[id].Quantity * this._productOperations[id].QuantityPerMainProduct) * this._productOperations[id].UnitPrice;

			this._productOperations[id].Quantity = newFirstQuantity;
			this._productOperations[id].QuantityPerMainProduct = newSecondQuantity;
			this._productOperations[id].UnitPrice = newUnitPrice;

			this._additionalAmount += (this._productOperations[this._linkedIdToMainId[id]].Quantity *
				this._productOperations[id].Quantity * this._productOperations[id].QuantityPerMainProduct) * this._productOperations[id].UnitPrice;

			AdditionalProduct additionalProduct = this.CreateAdditionalProduct(this._productOperations[id], this._initialProductTypes[id] == ProductTypeEnum.Mandatory);
			if (additionalProduct != null)
			{
				this._displayedOperations[additionalProduct.Identifier] = additionalProduct;
			}

			this._isDisplayedDataUpdatedFromExtendedProductOperations = false;
			this.OnValueChanged(ValueChangedEventArgs.Empty);
			if (!this._isDisplayedDataUpdatedFromExtendedProductOperations)
			{
				this.UpdateDisplayedData();
			}
		}

		/// <summary>
		/// Returns the number direct typing edits: Quantity in one-level mode and for second-level
		/// products, QuantityPerMainProduct for first-level products in two-level mode.
		/// </summary>
		private int GetDirectQuantityValue(string id)
		{
			if (this._isOneLevelOnly || this._linkedIdToMainId.ContainsKey(id))
			{
				// One level only or second level product
				return this._productOperations[id].Quantity;
			}

			// First level product
			return this._productOperations[id].QuantityPerMainProduct;
		}

		/// <summary>
		/// Lower bound for typed values. One-level mode starts from the smaller of 0 and the main
		/// quantity, first-level products from their filter minimum or 0, and second-level products
		/// from 0. Anything outside 0..9999 then becomes 0, so a main quantity of -2 gives -2 and
		/// then 0.
		/// </summary>
		private int GetMinimumDirectQuantityValue(string id)
		{
			int minValue = 0;

			if (this._isOneLevelOnly)
			{
				// One level only
				minValue = Math.Min(0, this._mainProductOperation.Quantity);
			}
			else if (!this._linkedIdToMainId.ContainsKey(id))
			{
				// First level
				minValue = this._secondQuantityFilters[id] != null ? (int)this._secondQuantityFilters[id].MinValue : 0;
			}
			else
			{
				// Second level
				minValue = 0;
			}

			if (minValue < 0 || minValue > 9999)
			{
				minValue = 0;
			}

			return minValue;
		}

		/// <summary>
		/// Upper bound for typed values. One-level mode uses the larger of 0 and the main quantity,
		/// first-level products their filter maximum or 9999, and second-level products the
		/// parent's QuantityPerMainProduct. Anything outside 0..9999 becomes 9999; e.g. a main
		/// quantity of -2 gives 0.
		/// </summary>
		private int GetMaximumDirectQuantityValue(string id)
		{
			int maxValue = 0;

			if (this._isOneLevelOnly)
			{
				// One level only
				maxValue = Math.Max(0, this._mainProductOperation.Quantity);
			}
			else if (!this._linkedIdToMainId.ContainsKey(id))
			{
				// First level
				maxValue = this._secondQuantityFilters[id] != null ? (int)this._secondQuantityFilters[id].MaxValue : 9999;
			}
			else
			{
				// Second level
				maxValue = this._productOperations[this._linkedIdToMainId[id]].QuantityPerMainProduct;
			}

			if (maxValue < 0 || maxValue > 9999)
			{
				maxValue = 9999;
			}

			return maxValue;
		}

		/// <summary>
		/// Validates a typed value against the direct bounds and stores it in Quantity or
		/// QuantityPerMainProduct, keeping the other two values. Returns false when the product is
		/// not updatable or the value is out of range, and true otherwise, even when the setter
		/// finds nothing changed.
		/// </summary>
		private bool UpdateDirectQuantity(string id, int newValue)
		{
			if (!this.IsAdditionalProductUpdatable(id))
			{
				return false;
			}

			int minValue = this.GetMinimumDirectQuantityValue(id);
			if (minValue < 0 && newValue > 0)
			{
				newValue = -newValue;
			}

			int maxValue = this.GetMaximumDirectQuantityValue(id);

			// E.g. a second-level product whose parent has 3 per main unit accepts 0..3, so typing
			// 5 returns false.
			if (newValue < minValue || newValue > maxValue)
			{
				return false;
			}

			int newFirstQuantity = 0;
			int newSecondQuantity = 0;
			decimal newUnitPrice = 0;

			// The value goes into the same slot GetDirectQuantityValue reads, so the old value and
			// the new one refer to the same number.
			if (this._isOneLevelOnly || this._linkedIdToMainId.ContainsKey(id))
			{
				// One level only or second level product
				newFirstQuantity = newValue;
				newSecondQuantity = this._productOperations[id].QuantityPerMainProduct;
				newUnitPrice = this._productOperations[id].UnitPrice;
			}
			else
			{
				// First level product
				newFirstQuantity = this._productOperations[id].Quantity;
				newSecondQuantity = newValue;
				newUnitPrice = this._productOperations[id].UnitPrice;
			}

			if (!this._linkedIdToMainId.ContainsKey(id))
			{
				// First level
				this.SetFirstLevelProductProperties(id, newFirstQuantity, newSecondQuantity, newUnitPrice);
			}
			else
			{
				// Second level
				this.SetSecondLevelProductProperties(id, newFirstQuantity, newSecondQuantity, newUnitPrice);
			}

			return true;
		}

		/// <summary>
		/// Pad clicks are forwarded to the generic action handler together with this manager;
		/// clicks from other sender types are ignored.
		/// </summary>
		private void AdditionalProductsPad_ButtonClicked(object sender, EventArgs e)
		{
			if (sender is ActionButton)
			{
				ActionButton actionButton = (ActionButton)sender;

				HelperClass.DoActionGeneric(this._currentContext.Login, this, this.AdditionalProductsPad, actionButton);
			}
		}

		protected Control GetActionPadStartPanel()
		{
			return this._actionPadStartPanel;
		}

		/// <summary>
		/// Returns false for a null action and for Key, Plus, Minus and the digit action, which
		/// this manager does not handle here, and true for any other action. Every action except
		/// the digit one resets typing concatenation first.
		/// </summary>
		protected bool DoAction(ActionInfoView actionInfo, bool buttonUsesBlocked)
		{
			if (actionInfo == null)
			{
				return false;
			}

			if (actionInfo.Action != ActionPadActionEnum.PlusMinusPlusTenThousandLong)
			{
				this._withConcat = false;
			}

			if (actionInfo.Action == ActionPadActionEnum.Key || actionInfo.Action == ActionPadActionEnum.Plus
				|| actionInfo.Action == ActionPadActionEnum.Minus
				|| actionInfo.Action == ActionPadActionEnum.PlusMinusPlusTenThousandLong)
			{
				// These actions are not handled here for additional products
				return false;
			}

			return true;
		}

		/// <summary>
		/// Tells the pad whether a button may be enabled, with entry and exit traced when tracking
		/// is on. A disabled pad or null action gives false, as does any action not listed below.
		/// </summary>
		protected bool GetActionInfoEnabledValue(ActionInfoView actionInfo)
		{
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), actionInfo != null ? actionInfo.Action.ToString() : null);
			}
			try
			{
				if (actionInfo == null || !this.AdditionalProductsPad.Enabled)
				{
					return false;
				}

				switch (actionInfo.Action)
				{
					case ActionPadActionEnum.PlusMinusPlusTenThousandLong:
						{
							if (actionInfo == null || actionInfo.ReferenceIds == null || actionInfo.ReferenceIds.Length == 0 || this.SelectedAdditionalProduct == null)
							{
								return false;
							}
							// Only a digit key is enabled: the minus sign and the decimal
							// separator are refused, and the selected row must allow direct
							// typing, which may load its rights.
							char c = HelperClass.GetCharFromReferenceId(actionInfo.ReferenceIds[0]);
							if (!HelperClass.IsOKForNumbers(c) || c == '-' || c == HelperClass.CharDecimal)
							{
								return false;
							}

							return this.IsSelectedProductAllowsDirectQuantityModification();
						}
					case ActionPadActionEnum.Key:
						{
							// A Key action needs a non-empty first reference id.
							return actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0
								&& !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]);
						}
					case ActionPadActionEnum.Plus:
					case ActionPadActionEnum.Minus:
						{
							return true;
						}
					default:
						{
							return false;
						}
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo != null ? actionInfo.Action.ToString() : null);
				}
			}
		}

		/// <summary>
		/// Builds a fresh row for a working view. Second-level rows get a header joining the
		/// quantity per main unit and the short name, and amounts scaled by the parent's Quantity.
		/// The first modifiable row ever built becomes the default selection. Returns null only for
		/// a null view.
		/// </summary>
		private AdditionalProduct CreateAdditionalProduct(ProductOperationView productOperation, bool isMandatory)
		{
			if (productOperation == null)
			{
				return null;
			}

			string id = productOperation.Id;
			string mainId = this._linkedIdToMainId.ContainsKey(id) ? this._linkedIdToMainId[id] : null;
			int quantity = productOperation.Quantity;
			int quantityPerMainProduct = productOperation.QuantityPerMainProduct;
			decimal unitPrice = productOperation.UnitPrice;
			string header = productOperation.PrimaryShortStringRepresentation;

			// First level : Mandatory, Optional or Recommended
			if (mainId != null)
			{
				// Second level : Mandatory, Optional or Recommended
				header = string.Format(LocalizedText.StringConcatenationCross, quantityPerMainProduct.ToString(), productOperation.PrimaryShortStringRepresentation);
			}

			// Get Currency
			if (!string.IsNullOrEmpty(productOperation.CurrencyId) && !this._currencies.ContainsKey(productOperation.CurrencyId))
			{
				this._currencies[productOperation.CurrencyId] = CurrencyServiceManager.MyInstance.GetCurrency(this._currentContext.Login, productOperation.CurrencyId);
			}

			CurrencyView currency = null;
			if (!string.IsNullOrEmpty(productOperation.CurrencyId) && this._currencies.ContainsKey(productOperation.CurrencyId))
			{
				currency = this._currencies[productOperation.CurrencyId];
			}

			// UnitPrice
			string unitPriceString = null;
			// NoUnitPrice products show empty price and amount texts.
			if (!productOperation.NoUnitPrice)
			{
				unitPriceString = CurrencyServiceManager.MyInstance.Format(unitPrice, currency);
			}
			if (unitPriceString == null)
			{
				unitPriceString = string.Empty;
			}

			// Amount
			int mainFirstQuantity = 1;
			if (mainId != null)
			{
				mainFirstQuantity = this._productOperations[mainId].Quantity;
			}
			string amountString = null;
			if (!productOperation.NoUnitPrice)
			{
				decimal amount = (mainFirstQuantity * quantity * quantityPerMainProduct) * unitPrice;
				// Sales amounts are shown as computed and other operation types negated; e.g.
				// parent 2 × 3 × 1 at 1.50 is 9.00, shown negated when the type is not Sales.
				amountString = productOperation.Type == ProductOperationTypeEnum.Sales ? CurrencyServiceManager.MyInstance.Format(amount, currency) : CurrencyServiceManager.MyInstance.Format(-amount, currency);
			}
			if (amountString == null)
			{
				amountString = string.Empty;
			}

			// UI
			string separator = "x";

			AdditionalProduct additionalProduct = null;

			// Add product in the datasource
			if (mainId == null)
			{
				// The fourth argument is true when the effective count Quantity ×
				// QuantityPerMainProduct is not zero.
				additionalProduct = new AdditionalProduct(null, productOperation.Id, !isMandatory, !((quantity * quantityPerMainProduct) == 0),
					quantity.ToString(), separator, quantityPerMainProduct.ToString(), separator, header, unitPriceString, amountString, productOperation);
			}
			else
			{
				// Second-level rows leave the first quantity slot and separator empty, put their
				// Quantity in the second slot and count the parent quantity in the non-zero test.
				additionalProduct = new AdditionalProduct(mainId, productOperation.Id, !isMandatory, !((mainFirstQuantity * quantity * quantityPerMainProduct) == 0),
					string.Empty, string.Empty, quantity.ToString(), separator, header, unitPriceString, amountString, productOperation);
			}

			// Select default
			if (this._defaultAdditionalProductToSelect == null && additionalProduct.AllowModify)
			{
				this._defaultAdditionalProductToSelect = additionalProduct;
			}

			// Fonts
			this.SetAdditionalProductFontsAndColors(additionalProduct);

			return additionalProduct;
		}

		/// <summary>
		/// Applies the shared font to every cell. When the row replaces the selected one, it copies
		/// the selected row's color for the editable column, so the selection highlight survives
		/// rebuilds.
		/// </summary>
		private void SetAdditionalProductFontsAndColors(AdditionalProduct additionalProduct)
		{
			if (additionalProduct == null)
			{
				return;
			}

			additionalProduct.FirstQuantity.Font = this._commonFont;
			additionalProduct.FirstSeparator.Font = this._commonFont;
			additionalProduct.AdditionalProductData.Font = this._commonFont;
			additionalProduct.SecondSeparator.Font = this._commonFont;
			additionalProduct.Price.Font = this._commonFont;
			additionalProduct.SecondQuantity.Font = this._commonFont;
			additionalProduct.UnitPrice.Font = this._commonFont;

			if (this.SelectedAdditionalProduct != null && this.SelectedAdditionalProduct.Identifier == additionalProduct.Identifier && this.IsAdditionalProductUpdatable(additionalProduct.Identifier))
			{
				if (this._directColumn == DirectColumnModificationEnum.First)
				{
					additionalProduct.FirstQuantity.Color = this.SelectedAdditionalProduct.FirstQuantity.Color;
				}
				else
				{
					additionalProduct.SecondQuantity.Color = this.SelectedAdditionalProduct.SecondQuantity.Color;
				}
			}
		}

#endregion

		/// <summary>
		/// On disposing, releases the shared font through the helper, and detaches and disposes the
		/// pad before the base class cleans up.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this._commonFont != null)
				{
					CrystalReportControlsHelper.DisposePropertiesRecursively(this._commonFont, true);
				}

				if (this._additionalProductsPad != null)
				{
					this._additionalProductsPad.ButtonClicked -= new EventHandler(this.AdditionalProductsPad_ButtonClicked);
					this._additionalProductsPad.Dispose();
					this._additionalProductsPad = null;
				}
			}

			base.Dispose(disposing);
		}
	}
}
