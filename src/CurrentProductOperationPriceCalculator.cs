/*
 * Computes the unit price and amount shown for the context's current product operation together
 * with its package and mandatory additional products. The constructor asks the transaction service
 * whether extended adding is permitted. When a current product operation exists, it loads the
 * package products (each with its own mandatory products) and the main operation's mandatory
 * products, keyed by Id. ValidateProducts validates those sets once each and caches the results.
 * UpdateUnitPrice calls it first, then asks the service to set prices either for the main
 * operation alone or for the whole list of extended operations, and sums them. The getters hand
 * the loaded dictionaries to callers.
 */
using System;
using System.Collections.Generic;

using Torvozo.Services;
using Torvozo.CashDeskServices;

namespace Torvozo.CashDeskApplication
{
	internal class CurrentProductOperationPriceCalculator
	{
		/// <summary>
		/// Tells callers which items the unitPrice and amount outputs of UpdateUnitPrice cover.
		/// None stays when validation fails, or in the non-extended path when the main operation
		/// has no unit price and there are no mandatory products.
		/// </summary>
		public enum PriceCalculationModeEnum
		{
			None,
			MainOnly,
			MainAndMandatoryProducts,
			ExtendedProductOperations
		}
		
		#region Fields

		private Context _context;
		/// <summary>
		/// Result of the ExtendedProductOperationAdding right, false when the service returns null.
		/// It selects which pricing path UpdateUnitPrice takes and is passed negated to every
		/// additional-product lookup.
		/// </summary>
		private bool _useExtendedProductOperationAdding;
		/// <summary>
		/// Package products of the current operation keyed by Id; null when the context had no
		/// product operation at construction.
		/// </summary>
		private Dictionary<string, ProductOperationView> _packageProducts;
		/// <summary>
		/// Mandatory products of each package product, keyed by the package product instance. An
		/// entry exists for every value in _packageProducts, possibly holding a null array.
		/// </summary>
		private Dictionary<ProductOperationView, ProductOperationView[]> _packageMandatory;
		/// <summary>
		/// True when the package lookup returned any items, even if all of them had null or
		/// duplicate Ids and were skipped.
		/// </summary>
		private bool _existAtLeastOnePackageProduct;
		private Dictionary<string, ProductOperationView> _mandatoryProducts;
		private bool _existAtLeastOneMandatoryProduct;
		/// <summary>
		/// Cached results of ValidateProducts; once set they are not recomputed for the lifetime of
		/// this instance.
		/// </summary>
		private ValidationView _mandatoryProductsValidation;
		private ValidationView _packageProductsValidation;

		#endregion

		#region c'tor

		public CurrentProductOperationPriceCalculator(Context context)
		{
			_context = context;
			// A null context is rejected before any service call dereferences it.
			if (_context == null)
			{
				throw new NullReferenceException();
			}
			ValidationView transactionRightViewTemp = TransactionServiceManager.MyInstance.GetTransactionRight(_context.Login, _context.Shift, _context.Transaction, TransactionFunctionEnum.ExtendedProductOperationAdding);
			_useExtendedProductOperationAdding = (transactionRightViewTemp != null && transactionRightViewTemp.Value);

			if (_context.ProductOperation != null)
			{
				_packageProducts = new Dictionary<string, ProductOperationView>();
				_packageMandatory = new Dictionary<ProductOperationView, ProductOperationView[]>();
				_mandatoryProducts = new Dictionary<string, ProductOperationView>();

				ProductOperationView[] packageProductsTemp = ProductAdditionalDataServiceManager.MyInstance.GetPackageProducts(_context.Login,
																															  _context.Shift,
																															  _context.Transaction,
																															  _context.ProductOperation,
																															  (!_useExtendedProductOperationAdding));
				if (packageProductsTemp != null && packageProductsTemp.Length > 0)
				{
					foreach (ProductOperationView packageProductTemp in packageProductsTemp)
					{
						// Items with a null Id are skipped, and for duplicate Ids only the first
						// is kept, so the mandatory list of each package product is fetched once.
						if (packageProductTemp.Id != null && !_packageProducts.ContainsKey(packageProductTemp.Id))
						{
							_packageProducts.Add(packageProductTemp.Id, packageProductTemp);
							_packageMandatory[packageProductTemp] = ProductAdditionalDataServiceManager.MyInstance.GetMandatoryAdditionalProducts(_context.Login,
																																				 _context.Shift,
																																				 _context.Transaction,
																																				 packageProductTemp,
																																				 (!_useExtendedProductOperationAdding));
						}
					}
				}
				_existAtLeastOnePackageProduct |= (packageProductsTemp != null && packageProductsTemp.Length > 0);

				ProductOperationView[] mandatoryProductsTemp = ProductAdditionalDataServiceManager.MyInstance.GetMandatoryAdditionalProducts(_context.Login,
																																			 _context.Shift,
																																			 _context.Transaction,
																																			 _context.ProductOperation,
																																			 (!_useExtendedProductOperationAdding));
				if (mandatoryProductsTemp != null && mandatoryProductsTemp.Length > 0)
				{
					foreach (ProductOperationView mandatoryProductTemp in mandatoryProductsTemp)
					{
						if (mandatoryProductTemp.Id != null && !_mandatoryProducts.ContainsKey(mandatoryProductTemp.Id))
						{
							_mandatoryProducts.Add(mandatoryProductTemp.Id, mandatoryProductTemp);
						}
					}
				}
				_existAtLeastOneMandatoryProduct |= (mandatoryProductsTemp != null && mandatoryProductsTemp.Length > 0);
			}
		}

		#endregion

		/// <summary>
		/// Validates the package set first, then the mandatory set, and returns the first failing
		/// result or a fresh success. For packages the service receives every package product
		/// followed by each package's mandatory products; two packages with one mandatory item each
		/// give an array of four. A set that is empty, or for which the service returns null, is
		/// cached as success, so service validation runs at most once per set.
		/// </summary>
		public ValidationView ValidateProducts()
		{
			if (_packageProductsValidation == null)
			{
				if (_packageProducts.Count > 0)
				{
					List<ProductOperationView> productOperations = new List<ProductOperationView>(_packageProducts.Values);
					foreach(ProductOperationView packageProduct in _packageProducts.Values)
					{
						if (_packageMandatory[packageProduct] != null && _packageMandatory[packageProduct].Length > 0)
						{
							productOperations.AddRange(_packageMandatory[packageProduct]);
						}
					}
					_packageProductsValidation = ProductAdditionalDataServiceManager.MyInstance.ValidatePackageProducts(_context.Login,
																														_context.Shift,
																														_context.Transaction,
																														_context.ProductOperation,
																														productOperations.ToArray());
				}
				if (_packageProductsValidation == null)
				{
					_packageProductsValidation = new ValidationView(true);
				}
			}
			// A cached failure is returned again on later calls without asking the service.
			if (_packageProductsValidation != null && !_packageProductsValidation.Value)
			{
				return _packageProductsValidation;
			}

			if (_mandatoryProductsValidation == null)
			{
				if (_mandatoryProducts.Count > 0)
				{
					_mandatoryProductsValidation = ProductAdditionalDataServiceManager.MyInstance.ValidateAdditionalProducts(_context.Login,
																															 _context.Shift,
																															 _context.Transaction,
																															 _context.ProductOperation,
																															 new List<ProductOperationView>(_mandatoryProducts.Values).ToArray());
				}
				if (_mandatoryProductsValidation == null)
				{
					_mandatoryProductsValidation = new ValidationView(true);
				}
			}
			if (_mandatoryProductsValidation != null && !_mandatoryProductsValidation.Value)
			{
				return _mandatoryProductsValidation;
			}

			return new ValidationView(true);
		}

		/// <summary>
		/// Returns the first failing validation, leaving the outputs at None and 0. Otherwise it
		/// fills them from service-set prices and returns success.
		/// </summary>
		public ValidationView UpdateUnitPrice(
			out PriceCalculationModeEnum priceCalculationMode, out decimal unitPrice, out decimal amount)
		{
			priceCalculationMode = PriceCalculationModeEnum.None;
			unitPrice = 0;
			amount = 0;

			ValidationView validation = ValidateProducts();
			if (validation != null && !validation.Value)
			{
				return validation;
			}

			// Without the extended right only the main operation is priced by the service. Package
			// products are ignored, and mandatory products contribute the prices they already
			// carry.
			if (!_useExtendedProductOperationAdding)
			{
				validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(_context.Login,
																						   _context.Shift,
																						   _context.Transaction,
																						   _context.ProductOperation);
				if (validation != null && !validation.Value)
				{
					return validation;
				}
				if (!_context.ProductOperation.NoUnitPrice)
				{
					// The main amount is recomputed as quantity times unit price and written back
					// to the context's operation; 3 at 2.50 gives 7.50.
					_context.ProductOperation.Amount = _context.ProductOperation.Quantity * _context.ProductOperation.UnitPrice;
					priceCalculationMode = PriceCalculationModeEnum.MainOnly;

					unitPrice = _context.ProductOperation.UnitPrice;
					amount = _context.ProductOperation.Amount;
				}
				decimal mandatoryProductsSummaryUnitPrice = 0;
				decimal mandatoryProductsSummaryAmount = 0;
				if (_mandatoryProducts != null && _mandatoryProducts.Count > 0)
				{
					foreach (ProductOperationView mandatoryProduct in _mandatoryProducts.Values)
					{
						if (!mandatoryProduct.NoUnitPrice)
						{
							// A mandatory item adds its per-main-product quantity times its unit
							// price to the unit price, but its stored Amount to the amount; 2 per
							// main at 0.40 adds 0.80 to the unit price.
							mandatoryProductsSummaryUnitPrice += mandatoryProduct.QuantityPerMainProduct * mandatoryProduct.UnitPrice;
							mandatoryProductsSummaryAmount += mandatoryProduct.Amount;
						}
					}
					// The mode becomes MainAndMandatoryProducts whenever mandatory products exist,
					// even if none of them has a unit price.
					priceCalculationMode = PriceCalculationModeEnum.MainAndMandatoryProducts;

					unitPrice += mandatoryProductsSummaryUnitPrice;
					amount += mandatoryProductsSummaryAmount;
				}
			}
			else
			{
				// The main operation comes first, then each package product followed by its
				// mandatory products, then the main operation's mandatory products. All of them
				// are priced in one service call.
				List<ExtendedProductOperationView> extendedProductOperations = new List<ExtendedProductOperationView>();
				extendedProductOperations.Add(GetExtendedProductOperation(_context.ProductOperation));
				if (_existAtLeastOnePackageProduct)
				{
					foreach (ProductOperationView packageProduct in _packageProducts.Values)
					{
						extendedProductOperations.Add(GetExtendedProductOperation(packageProduct));
						if (_packageMandatory[packageProduct] != null && _packageMandatory[packageProduct].Length > 0)
						{
							foreach (ProductOperationView packageMandatoryProduct in _packageMandatory[packageProduct])
							{
								extendedProductOperations.Add(GetExtendedProductOperation(packageMandatoryProduct));
							}
						}
					}
				}
				if (_existAtLeastOneMandatoryProduct && _mandatoryProducts != null && _mandatoryProducts.Count > 0)
				{
					foreach (ProductOperationView mandatoryProduct in _mandatoryProducts.Values)
					{
						extendedProductOperations.Add(GetExtendedProductOperation(mandatoryProduct));
					}
				}
				ExtendedProductOperationView[] extendedProductOperationsTemp = (extendedProductOperations.Count > 0) ? extendedProductOperations.ToArray() : null;
				validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrices(_context.Login,
																							_context.Shift,
																							_context.Transaction,
																							extendedProductOperationsTemp);
				if (validation != null && !validation.Value)
				{
					return validation;
				}
				// Nothing extra loaded gives MainOnly, only mandatory products give
				// MainAndMandatoryProducts, and any package product gives
				// ExtendedProductOperations.
				if (!_existAtLeastOnePackageProduct && !_existAtLeastOneMandatoryProduct)
				{
					priceCalculationMode = PriceCalculationModeEnum.MainOnly;
				}
				else if (!_existAtLeastOnePackageProduct && _existAtLeastOneMandatoryProduct)
				{
					priceCalculationMode = PriceCalculationModeEnum.MainAndMandatoryProducts;
				}
				else
				{
					priceCalculationMode = PriceCalculationModeEnum.ExtendedProductOperations;
				}
				unitPrice = 0;
				amount = 0;
				if (extendedProductOperationsTemp != null && extendedProductOperationsTemp.Length > 0)
				{
					foreach (ExtendedProductOperationView extendedProductOperation in extendedProductOperationsTemp)
					{
						if (!extendedProductOperation.ProductOperation.NoUnitPrice)
						{
							// Items without a main product reference add their own unit price.
							// Items tied to a main product add quantity per main times unit price;
							// 3 × 1.20 adds 3.60. Both kinds add their Amount unchanged.
							if (String.IsNullOrEmpty(extendedProductOperation.ProductOperation.MainProductOperationId))
							{
								unitPrice += extendedProductOperation.ProductOperation.UnitPrice;
								amount += extendedProductOperation.ProductOperation.Amount;
							}
							else
							{
								unitPrice += (extendedProductOperation.ProductOperation.QuantityPerMainProduct * extendedProductOperation.ProductOperation.UnitPrice);
								amount += extendedProductOperation.ProductOperation.Amount;
							}
						}
					}
				}
			}

			// Applied after both paths: for a sale cancellation the total amount is negated, so
			// 7.50 becomes -7.50, while unitPrice keeps its sign.
			amount = (_context.ProductOperation.Type == ProductOperationTypeEnum.SaleCancellation ? -1 : 1) * amount;

			return new ValidationView(true);
		}

		/// <summary>
		/// Returns the loaded dictionary itself, or null when it is missing or empty. The other two
		/// getters follow the same rule.
		/// </summary>
		public Dictionary<string, ProductOperationView> GetPackageProducts()
		{
			if (_packageProducts == null || _packageProducts.Count <= 0)
			{
				return null;
			}
			return _packageProducts;
		}

		public Dictionary<ProductOperationView, ProductOperationView[]> GetPackageMandatoryProducts()
		{
			if (_packageMandatory == null || _packageMandatory.Count <= 0)
			{
				return null;
			}
			return _packageMandatory;
		}

		public Dictionary<string, ProductOperationView> GetMandatoryProducts()
		{
			if (_mandatoryProducts == null || _mandatoryProducts.Count <= 0)
			{
				return null;
			}
			return _mandatoryProducts;
		}

		#region Private methods

		/// <summary>
		/// Wraps an operation for the bulk pricing call with no attribute views; a null operation
		/// yields null.
		/// </summary>
		private ExtendedProductOperationView GetExtendedProductOperation(ProductOperationView productOperation)
		{
			ExtendedProductOperationView extendedProductOperation = null;
			if (productOperation != null)
			{
				extendedProductOperation = new ExtendedProductOperationView();
				extendedProductOperation.ProductOperation = productOperation;
				extendedProductOperation.AttributeViews = null;
			}
			return extendedProductOperation;
		}

		#endregion
	}
}
