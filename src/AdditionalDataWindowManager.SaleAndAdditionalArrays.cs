/*
 * Builds and walks three arrays of Attribute objects that drive the additional data window: sale
 * attributes, manual cancellation attributes and product media. Each Initialize method first sizes
 * its array with a GetMaximumSize method that repeats the same product traversal, then fills slots
 * in that same order, so each pair must change together. The Find methods scan an array for the
 * first, next, previous or last slot holding a non-null attribute with ControlMustBeShow set. The
 * Set methods wrap them, store the hit in the shared _currentLineIndex and pass the attribute and
 * its control to SetNewContext, tagged with which array is active. SaveAdditionalMedium locates a
 * product's medium slot and sends its value, and optionally the medium's mandatory products, to
 * the service managers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using TorvoZo.Windows.Forms;
using Torvozo.Internationalization;
using Torvozo.Services;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.PresentationLayer;

namespace Torvozo.CashDeskApplication
{
	#region AdditionalDataWindowManager

	/// <summary>
	/// This class is the manager of the AdditionalDataWindow
	/// </summary>
	internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
	{
		#region Private Methods

		#region SaleAttributesArray

		/// <summary>
		/// Finds the lowest index in _saleAttributesArray whose attribute is non-null and marked to
		/// be shown; returns false for a null or empty array or when no slot qualifies.
		/// </summary>
		private bool FindFirstValidSaleAttribute(out int line)
		{
			// The out value is 0 on every failure path as well, so callers must trust the returned
			// bool rather than the index.
			line = 0;
			bool isLineValid = false;
			if (_saleAttributesArray != null && _saleAttributesArray.Length > 0)
			{
				// Slot 0 is tested here because FindNextValidSaleAttribute starts at line + 1 and
				// would never look at index 0.
				Attribute _attribute = _saleAttributesArray.GetValue(0) as Attribute;				
				if (_attribute != null && _attribute.ControlMustBeShow)
				{
					line = 0;
					isLineValid = true;
				}
				else
				{
					line = 0;
					// Starting from 0 makes the forward scan begin at index 1, so together with
					// the check above every slot is covered.
					isLineValid = FindNextValidSaleAttribute(ref line);
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Moves the window to the first showable sale attribute; on failure _currentLineIndex and
		/// the active context are left as they were.
		/// </summary>
		private bool SetFirstValidSaleAttributeToCurrent()
		{
			bool isLineValid = false;
			int currentLine = 0;
			isLineValid = FindFirstValidSaleAttribute(out currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				// The control is created before SetNewContext because SetNewContext is handed the
				// attribute's Control property.
				_saleAttributesArray[_currentLineIndex].CreateControl();
				SetNewContext(_saleAttributesArray[_currentLineIndex],
					_saleAttributesArray[_currentLineIndex].Control,
					CurrentControlContext.SaleAttributes);
			}
			
			return isLineValid;
		}

		/// <summary>
		/// Scans forward from line + 1 and, on a hit, overwrites line with the found index; on a
		/// miss line keeps its input value. Example: line = 2, length 5, only slot 4 showable gives
		/// line = 4 and true.
		/// </summary>
		private bool FindNextValidSaleAttribute(ref int line)
		{
			bool isLineValid = false;
			if (_saleAttributesArray != null && _saleAttributesArray.Length > 0)
			{
				// The !isLineValid test stops the loop at the first match, so the lowest
				// qualifying index after line wins.
				for (int i = line + 1; !isLineValid && i < _saleAttributesArray.Length; i++)
				{
					Attribute _attribute = _saleAttributesArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}
			
			return isLineValid;
		}

		/// <summary>
		/// Advances from the current position; _currentLineIndex must already hold an index into
		/// the sale array, which holds when the last Set call here targeted sale attributes.
		/// </summary>
		private bool SetNextValidSaleAttributeToCurrent()
		{
			bool isLineValid = false;
			int currentLine = _currentLineIndex;
			isLineValid = FindNextValidSaleAttribute(ref currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				_saleAttributesArray[_currentLineIndex].CreateControl();
				SetNewContext(_saleAttributesArray[_currentLineIndex],
					_saleAttributesArray[_currentLineIndex].Control,
					CurrentControlContext.SaleAttributes);
			}
			
			return isLineValid;
		}

		/// <summary>
		/// Scans backward from line - 1 to 0 and writes the first hit into line; line is untouched
		/// when nothing earlier is showable.
		/// </summary>
		private bool FindPreviousValidSaleAttribute(ref int line)
		{
			bool isLineValid = false;
			if (_saleAttributesArray != null && _saleAttributesArray.Length > 0)
			{
				// Passing line = Length starts the scan at the last slot, while a start index
				// above that fails the upper bound check and ends the loop before any slot is
				// read.
				for (int i = line - 1; !isLineValid && i >= 0 && i < _saleAttributesArray.Length; i--)
				{
					Attribute _attribute = _saleAttributesArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Moves back to the previous showable sale attribute; this path does not call
		/// CreateControl, so it passes whatever Control the attribute already holds to
		/// SetNewContext.
		/// </summary>
		private bool SetPreviousValidSaleAttributeToCurrent()
		{
			bool isLineValid = false;
			int currentLine = _currentLineIndex;
			isLineValid = FindPreviousValidSaleAttribute(ref currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				SetNewContext(_saleAttributesArray[_currentLineIndex],
					_saleAttributesArray[_currentLineIndex].Control,
					CurrentControlContext.SaleAttributes);
			}

			return isLineValid;
		}

		/// <summary>
		/// Scans from the end toward index 0 and reports the highest showable index; line stays 0
		/// when none is found.
		/// </summary>
		private bool FindLastValidSaleAttribute(out int line)
		{
			bool isLineValid = false;
			line = 0;
			if (_saleAttributesArray != null && _saleAttributesArray.Length > 0)
			{
				for (int i = _saleAttributesArray.Length - 1; !isLineValid && i >= 0; i--)
				{
					Attribute _attribute = _saleAttributesArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Jumps to the last showable sale attribute, again without calling CreateControl before
		/// SetNewContext.
		/// </summary>
		private bool SetLastValidSaleAttributeToCurrent()
		{
			bool isLineValid = false;
			int currentLine = 0;
			isLineValid = FindLastValidSaleAttribute(out currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				SetNewContext(_saleAttributesArray[_currentLineIndex],
					_saleAttributesArray[_currentLineIndex].Control,
					CurrentControlContext.SaleAttributes);
			}

			return isLineValid;
		}

		#endregion

		#region AdditionalManualCancellation

		/// <summary>
		/// Fills _additionalManualCancellationArray with one Attribute per attribute type of every
		/// involved product, in the order mandatory products, package parents each followed by
		/// their children, then selected additional products.
		/// </summary>
		private void InitializeAdditionalManualCancellationArray()
		{
			int maxSize;
			// maxSize is -1 when there is no _productOperation and 0 when no product has attribute
			// types; both lead to the else branch that sets the array to null.
			GetMaximumSizeOfAdditionalManualCancellationArray(out maxSize);
			if (maxSize > 0 && _productOperation != null)
			{
				int i = 0;
				// The array length equals the attribute type total counted by
				// GetMaximumSizeOfAdditionalManualCancellationArray, and i walks it densely, so
				// the traversal below must match that method's conditions exactly.
				_additionalManualCancellationArray = new Attribute[maxSize];

				for (int j = 0; j < maxSize; j++)
				{
					// Unfilled slots stay null, and every Find method skips null entries.
					_additionalManualCancellationArray[j] = null;
				}

				if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _mandatoryProductsList)
					{
						// Attribute types are fetched per product from the service; a null or
						// empty result adds nothing and i does not advance.
						Torvozo.Services.AttributeTypeView[] _attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
						if (_attributeTypes != null && _attributeTypes.Length > 0)
						{
							foreach (Torvozo.Services.AttributeTypeView _attributeTypeView in _attributeTypes)
							{
								// Every manual cancellation attribute is built with the fixed
								// arguments 1, 0, 1, 0 and is always marked to be shown.
								_additionalManualCancellationArray[i] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationView, _attributeTypeView, 1, 0, 1, 0);
								_additionalManualCancellationArray[i].ControlMustBeShow = true;
								i++;
							}
						}
					}
				}

				// Package products are only included when the package control manager exists; each
				// parent's own attribute types come before those of its children.
				if (_packageProductsControlManager != null && _selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _parentproductOperationView in _selectedPossiblePackageProducts.Keys)
					{
						Torvozo.Services.AttributeTypeView[] _attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _parentproductOperationView);
						if (_attributeTypes != null && _attributeTypes.Length > 0)
						{
							foreach (Torvozo.Services.AttributeTypeView _attributeTypeView in _attributeTypes)
							{
								_additionalManualCancellationArray[i] = new Torvozo.CashDeskApplication.Attribute(_context, this, _parentproductOperationView, _attributeTypeView, 1, 0, 1, 0);
								_additionalManualCancellationArray[i].ControlMustBeShow = true;
								i++;
							}
						}
						// A parent key mapped to a null or empty list contributes only its own
						// attribute types.
						if (_selectedPossiblePackageProducts[_parentproductOperationView] != null && _selectedPossiblePackageProducts[_parentproductOperationView].Count > 0)
						{
							foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _selectedPossiblePackageProducts[_parentproductOperationView])
							{
								_attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
								if (_attributeTypes != null && _attributeTypes.Length > 0)
								{
									foreach (Torvozo.Services.AttributeTypeView _attributeTypeView in _attributeTypes)
									{
										_additionalManualCancellationArray[i] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationView, _attributeTypeView, 1, 0, 1, 0);
										_additionalManualCancellationArray[i].ControlMustBeShow = true;
										i++;
									}
								}
							}
						}
					}
				}

				// Selected additional products come last and are only included when the additional
				// products control manager exists.
				if (_additionalProductsControlManager != null && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _selectedPossibleProducts)
					{
						Torvozo.Services.AttributeTypeView[] _attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
						if (_attributeTypes != null && _attributeTypes.Length > 0)
						{
							foreach (Torvozo.Services.AttributeTypeView _attributeTypeView in _attributeTypes)
							{
								_additionalManualCancellationArray[i] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationView, _attributeTypeView, 1, 0, 1, 0);
								_additionalManualCancellationArray[i].ControlMustBeShow = true;
								i++;
							}
						}
					}
				}
			}
			else
			{
				_additionalManualCancellationArray = null;
			}
		}

		/// <summary>
		/// Counts the slots InitializeAdditionalManualCancellationArray will need by summing
		/// attribute type counts across the same products and under the same conditions. Example:
		/// two mandatory products with 2 and 1 types, one package parent with 1 type and a child
		/// with 3, no additional products gives 2 + 1 + 1 + 3 = 7.
		/// </summary>
		private void GetMaximumSizeOfAdditionalManualCancellationArray(out int maxSizeI)
		{
			maxSizeI = 0;
			if (_productOperation != null)
			{
				#region size of array

				maxSizeI = 0;

				if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _mandatoryProductsList)
					{
						Torvozo.Services.AttributeTypeView[] _attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
						if (_attributeTypes != null && _attributeTypes.Length > 0)
						{
							maxSizeI = maxSizeI + _attributeTypes.Length;
						}
					}
				}

				if (_packageProductsControlManager != null && _selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _parentproductOperationView in _selectedPossiblePackageProducts.Keys)
					{
						Torvozo.Services.AttributeTypeView[] _attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _parentproductOperationView);
						if (_attributeTypes != null && _attributeTypes.Length > 0)
						{
							maxSizeI = maxSizeI + _attributeTypes.Length;
						}
						if (_selectedPossiblePackageProducts[_parentproductOperationView] != null && _selectedPossiblePackageProducts[_parentproductOperationView].Count > 0)
						{
							foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _selectedPossiblePackageProducts[_parentproductOperationView])
							{
								_attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
								if (_attributeTypes != null && _attributeTypes.Length > 0)
								{
									maxSizeI = maxSizeI + _attributeTypes.Length;
								}
							}
						}
					}
				}

				if (_additionalProductsControlManager != null && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _selectedPossibleProducts)
					{
						Torvozo.Services.AttributeTypeView[] _attributeTypes = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
						if (_attributeTypes != null && _attributeTypes.Length > 0)
						{
							maxSizeI = maxSizeI + _attributeTypes.Length;
						}
					}
				}

				#endregion
			}
			else
			{
				// -1 signals that there is no main product operation, which the initializer treats
				// as "no array".
				maxSizeI = -1;
			}
		}

		/// <summary>
		/// Reports whether at least one manual cancellation slot is showable, without changing
		/// _currentLineIndex.
		/// </summary>
		private bool ExistValidAdditionalManualCancellation()
		{
			int line;
			return FindFirstValidAdditionalManualCancellation(out line);
		}

		private bool FindFirstValidAdditionalManualCancellation(out int line)
		{
			line = 0;
			bool isLineValid = false;
			// Unlike the sale and medium searches, these manual cancellation searches also require
			// _productOperation, so they all fail while it is null even if the array exists.
			if (_productOperation != null && _additionalManualCancellationArray != null && _additionalManualCancellationArray.Length > 0)
			{
				// Index 0 is checked directly since the forward search starts at line + 1.
				Attribute _attribute = _additionalManualCancellationArray.GetValue(0) as Attribute;
				if (_attribute != null && _attribute.ControlMustBeShow)
				{
					line = 0;
					isLineValid = true;
				}
				else
				{
					line = 0;
					isLineValid = FindNextValidAdditionalManualCancellation(ref line);
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Selects the first showable manual cancellation attribute, creates its control and makes
		/// it the active context.
		/// </summary>
		private bool SetFirstValidAdditionalManualCancellationToCurrent()
		{
			bool isLineValid = false;
			int currentLine = 0;
			isLineValid = FindFirstValidAdditionalManualCancellation(out currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				_additionalManualCancellationArray[_currentLineIndex].CreateControl();
				SetNewContext(_additionalManualCancellationArray[_currentLineIndex],
					_additionalManualCancellationArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalManualCancellation);
			}

			return isLineValid;
		}

		/// <summary>
		/// Forward scan from line + 1; line is updated only when a showable slot is found.
		/// </summary>
		private bool FindNextValidAdditionalManualCancellation(ref int line)
		{
			bool isLineValid = false;
			if (_productOperation != null && _additionalManualCancellationArray != null && _additionalManualCancellationArray.Length > 0)
			{
				for (int i = line + 1; !isLineValid && i < _additionalManualCancellationArray.Length; i++)
				{
					Attribute _attribute = _additionalManualCancellationArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// _currentLineIndex is shared with the other arrays, so it must already point into the
		/// manual cancellation array when this is called.
		/// </summary>
		private bool SetNextValidAdditionalManualCancellationToCurrent()
		{
			bool isLineValid = false;
			int currentLine = _currentLineIndex;
			isLineValid = FindNextValidAdditionalManualCancellation(ref currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				_additionalManualCancellationArray[_currentLineIndex].CreateControl();
				SetNewContext(_additionalManualCancellationArray[_currentLineIndex],
					_additionalManualCancellationArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalManualCancellation);
			}

			return isLineValid;
		}

		/// <summary>
		/// Backward scan from line - 1; the upper bound check stops the loop at once for a start
		/// index beyond Length.
		/// </summary>
		private bool FindPreviousValidAdditionalManualCancellation(ref int line)
		{
			bool isLineValid = false;
			if (_productOperation != null && _additionalManualCancellationArray != null && _additionalManualCancellationArray.Length > 0)
			{
				for (int i = line - 1; !isLineValid && i >= 0 && i < _additionalManualCancellationArray.Length; i--)
				{
					Attribute _attribute = _additionalManualCancellationArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Steps back one showable slot; no CreateControl call happens on this path before
		/// SetNewContext.
		/// </summary>
		private bool SetPreviousValidAdditionalManualCancellationToCurrent()
		{
			bool isLineValid = false;
			int currentLine = _currentLineIndex;
			isLineValid = FindPreviousValidAdditionalManualCancellation(ref currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				SetNewContext(_additionalManualCancellationArray[_currentLineIndex],
					_additionalManualCancellationArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalManualCancellation);
			}

			return isLineValid;
		}

		/// <summary>
		/// Returns the highest showable index, leaving line at 0 when there is none.
		/// </summary>
		private bool FindLastValidAdditionalManualCancellation(out int line)
		{
			bool isLineValid = false;
			line = 0;
			if (_productOperation != null && _additionalManualCancellationArray != null && _additionalManualCancellationArray.Length > 0)
			{
				for (int i = _additionalManualCancellationArray.Length - 1; !isLineValid && i >= 0; i--)
				{
					Attribute _attribute = _additionalManualCancellationArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Jumps to the last showable manual cancellation attribute and activates it with its
		/// existing Control.
		/// </summary>
		private bool SetLastValidAdditionalManualCancellationToCurrent()
		{
			bool isLineValid = false;
			int currentLine = 0;
			isLineValid = FindLastValidAdditionalManualCancellation(out currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				SetNewContext(_additionalManualCancellationArray[_currentLineIndex],
					_additionalManualCancellationArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalManualCancellation);
			}

			return isLineValid;
		}

		#endregion

		#region AdditionalMedium

		/// <summary>
		/// Builds _additionalMediumArray with one slot per product rather than per attribute type,
		/// holding that product's medium attribute or null when the product has none.
		/// </summary>
		private void InitializeAdditionalMediumArray()
		{
			int maxSize;
			GetMaximumSizeOfAdditionalMediumArray(out maxSize);
			// A size of 0 or -1 falls through to the else branch and nulls the array.
			if (maxSize > 0)
			{
				_additionalMediumArray = new Attribute[maxSize];

				for (int i = 0; i < maxSize; i++)
				{
					_additionalMediumArray[i] = null;
				}

				// ii is the running slot index; it advances for every product visited, so each
				// slot position matches the product's position in the traversal.
				int ii = 0;

				if (_productOperation != null)
				{
					if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
					{
						foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _mandatoryProductsList)
						{
							// GetProductMedia returns a single list attribute type for the
							// product, or null when it has no medium.
							Torvozo.Services.ListAttributeTypeView _attributeTypeView = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductMedia(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
							if (_attributeTypeView != null)
							{
								// Quantities are passed as absolute values, so negative product
								// quantities still give positive counts; mandatory products use
								// column 0.
								_additionalMediumArray[ii] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationView,
									_attributeTypeView,
									Math.Abs(_productOperationView.Quantity), 0,
									Math.Abs(_productOperationView.QuantityPerMainProduct), 0);
								_additionalMediumArray[ii].ControlMustBeShow = true;
							}
							// Incremented even when no medium exists, leaving a null gap that
							// keeps later indexes aligned with products.
							ii++;
						}
					}

					if (_packageProductsControlManager != null && _selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
					{
						// Counts package parents and their children together, so the first parent
						// gets column 0, its first child 1, and so on across all parents.
						int numColumnParentProduct = 0;
						foreach (Torvozo.CashDeskServices.ProductOperationView _parentproductOperationView in _selectedPossiblePackageProducts.Keys)
						{
							Torvozo.Services.ListAttributeTypeView _attributeTypeView = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductMedia(_context.Login, _context.Shift, _context.Transaction, _parentproductOperationView);
							if (_attributeTypeView != null)
							{
								_additionalMediumArray[ii] = new Torvozo.CashDeskApplication.Attribute(_context, this, _parentproductOperationView,
									_attributeTypeView,
									Math.Abs(_parentproductOperationView.Quantity), 0,
									Math.Abs(_parentproductOperationView.QuantityPerMainProduct), numColumnParentProduct);
								_additionalMediumArray[ii].ControlMustBeShow = true;
							}
							// Incremented whether or not the parent had a medium, so columns
							// follow product positions.
							numColumnParentProduct++;

							ii++;

							if (_selectedPossiblePackageProducts[_parentproductOperationView] != null && _selectedPossiblePackageProducts[_parentproductOperationView].Count > 0)
							{
								foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _selectedPossiblePackageProducts[_parentproductOperationView])
								{
									_attributeTypeView = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductMedia(_context.Login, _context.Shift, _context.Transaction, _productOperationView);
									if (_attributeTypeView != null)
									{
										_additionalMediumArray[ii] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationView,
											_attributeTypeView,
											Math.Abs(_productOperationView.Quantity), 0,
											Math.Abs(_productOperationView.QuantityPerMainProduct), numColumnParentProduct);
										_additionalMediumArray[ii].ControlMustBeShow = true;
									}
									numColumnParentProduct++;
									ii++;
								}
							}
						}
					}

					if (_additionalProductsControlManager != null && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
					{
						// The column counter restarts at 0 for the additional products block,
						// independent of the package numbering.
						int numColumnProduct = 0;
						foreach (Torvozo.CashDeskServices.ProductOperationView _productOperationView in _selectedPossibleProducts)
						{
							// The product is read by position from _selectedPossibleProducts using
							// numColumnProduct, which advances in step with the foreach.
							Torvozo.Services.ListAttributeTypeView _attributeTypeView = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductMedia(_context.Login, _context.Shift, _context.Transaction, _selectedPossibleProducts[numColumnProduct]);
							if (_attributeTypeView != null)
							{
								_additionalMediumArray[ii] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationView, _attributeTypeView, Math.Abs(_productOperationView.Quantity), 0, Math.Abs(_productOperationView.QuantityPerMainProduct), numColumnProduct);
								_additionalMediumArray[ii].ControlMustBeShow = true;
							}
							numColumnProduct++;
							ii++;
						}
					}
					#region control de los Medios asociados a productos

					// Post-pass over all filled slots: attributes whose type carries the
					// ApplyToAll restriction flag are shown; otherwise the first attribute seen
					// for each product Id is shown and marked ApplyToAll. Example: Ids A, A, B
					// mark the first A and B; the second A is not changed by this loop.
					Dictionary<string, Object> _aplicarTodos = new Dictionary<string, Object>();
					for (int i = 0; i < _additionalMediumArray.Length; i++)
					{
						Attribute _attr = _additionalMediumArray[i];
						if (_attr != null)
						{
							// The bitwise AND test checks only the ApplyToAll flag, so other
							// restriction flags set alongside it do not affect the result.
							if (_attr.AttributeTypeView != null && (_attr.AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.ProductAttributeValueRestriction.ApplyToAll) == Torvozo.Services.ProductAttributeValueRestriction.ApplyToAll)
							{
								_attr.ControlMustBeShow = true;
							}
							else if (_attr.ProductOperationView != null && !String.IsNullOrEmpty(_attr.ProductOperationView.Id))
							{
								// The dictionary only records which Ids were already handled; the
								// stored value is not read in this method.
								if (!(_aplicarTodos.ContainsKey(_attr.ProductOperationView.Id)))
								{
									_aplicarTodos.Add(_attr.ProductOperationView.Id, _attr.Value);
									_attr.ControlMustBeShow = true;
									_attr.ApplyToAll = true;
								}
							}
						}
					}

					#endregion	control de los Medios asociados a productos
				}
				else if (_productOperationArray != null && _productOperationArray.Length > 0)
				{
					// Without a main product operation, slot i corresponds directly to
					// _productOperationArray[i], and products without a medium leave slot i null.
					for (int i = 0; i < _productOperationArray.Length; i++)
					{
						Torvozo.Services.ListAttributeTypeView _attributeTypeView = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductMedia(_context.Login, _context.Shift, _context.Transaction, _productOperationArray[i]);
						if (_attributeTypeView != null)
						{
							// Built with quantity-per-main-product 1 and column 0;
							// ControlMustBeShow is not set here, so within this branch the pass
							// below is the only code that sets it.
							_additionalMediumArray[i] = new Torvozo.CashDeskApplication.Attribute(_context, this, _productOperationArray[i], _attributeTypeView, Math.Abs(_productOperationArray[i].Quantity), 0, 1, 0);
						}
					}
					#region control de los Medios asociados a productos
					// Same visibility pass as above, applied to the array built from
					// _productOperationArray.
					Dictionary<string, Object> _aplicarTodos = new Dictionary<string, Object>();
					for (int i = 0; i < _additionalMediumArray.Length; i++)
					{
						Attribute _attr = _additionalMediumArray[i];
						if (_attr != null)
						{
							if (_attr.AttributeTypeView != null && (_attr.AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.ProductAttributeValueRestriction.ApplyToAll) == Torvozo.Services.ProductAttributeValueRestriction.ApplyToAll)
							{
								_attr.ControlMustBeShow = true;
							}
							else if (_attr.ProductOperationView != null && !String.IsNullOrEmpty(_attr.ProductOperationView.Id))
							{
								if (!(_aplicarTodos.ContainsKey(_attr.ProductOperationView.Id)))
								{
									_aplicarTodos.Add(_attr.ProductOperationView.Id, _attr.Value);
									_attr.ControlMustBeShow = true;
									_attr.ApplyToAll = true;
								}
							}
						}
					}

					#endregion control de los Medios asociados a productos
				}
			}
			else
			{
				_additionalMediumArray = null;
			}
		}

		/// <summary>
		/// Computes the medium array length: one slot per mandatory product, per package parent,
		/// per package child and per selected additional product, or the length of
		/// _productOperationArray when there is no main product operation. Example: 2 mandatory,
		/// one parent with 3 children and 1 additional product gives 2 + 1 + 3 + 1 = 7.
		/// </summary>
		private void GetMaximumSizeOfAdditionalMediumArray(out int maxSizeI)
		{
			maxSizeI = 0;
			if (_productOperation != null)
			{
				#region size of array

				maxSizeI = 0;

				if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
				{
					maxSizeI = maxSizeI + _mandatoryProductsList.Count;
				}

				// This count does not check the package or additional products control managers,
				// while the initializer does; slots the initializer skips simply remain null.
				if (_selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
				{
					foreach (Torvozo.CashDeskServices.ProductOperationView _parentproductOperationView in _selectedPossiblePackageProducts.Keys)
					{
						maxSizeI = maxSizeI + 1;
						if (_selectedPossiblePackageProducts[_parentproductOperationView] != null && _selectedPossiblePackageProducts[_parentproductOperationView].Count > 0)
						{
							maxSizeI = maxSizeI + _selectedPossiblePackageProducts[_parentproductOperationView].Count;
						}
					}
				}

				if (_selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
				{
					maxSizeI = maxSizeI + _selectedPossibleProducts.Count;
				}

				#endregion
			}
			else
			{
				#region size of array

				if (_productOperationArray != null && _productOperationArray.Length > 0)
				{
					maxSizeI = maxSizeI + _productOperationArray.Length;
				}
				else
				{
					// -1 means there is neither a main operation nor a product array, and the
					// initializer then sets the array to null.
					maxSizeI = -1;
				}

				#endregion
			}
		}

		/// <summary>
		/// Reports whether any medium slot is showable without moving the current position.
		/// </summary>
		private bool ExistValidAdditionalMedium()
		{
			int line;
			return FindFirstValidAdditionalMedium(out line);
		}

		/// <summary>
		/// Index 0 is tested directly because the forward search begins at line + 1.
		/// </summary>
		private bool FindFirstValidAdditionalMedium(out int line)
		{
			line = 0;
			bool isLineValid = false;
			if (_additionalMediumArray != null && _additionalMediumArray.Length > 0)
			{
				Attribute _attribute = _additionalMediumArray.GetValue(0) as Attribute;
				if (_attribute != null && _attribute.ControlMustBeShow)
				{
					line = 0;
					isLineValid = true;
				}
				else
				{
					line = 0;
					isLineValid = FindNextValidAdditionalMedium(ref line);
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Selects the first showable medium, creates its control and activates it under the
		/// AdditionalMedium context.
		/// </summary>
		private bool SetFirstValidAdditionalMediumToCurrent()
		{
			bool isLineValid = false;
			int currentLine = 0;
			isLineValid = FindFirstValidAdditionalMedium(out currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				_additionalMediumArray[_currentLineIndex].CreateControl();
				SetNewContext(_additionalMediumArray[_currentLineIndex],
					_additionalMediumArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalMedium);
			}

			return isLineValid;
		}

		/// <summary>
		/// Forward scan from line + 1; line is replaced only on a hit.
		/// </summary>
		private bool FindNextValidAdditionalMedium(ref int line)
		{
			bool isLineValid = false;
			if (_additionalMediumArray != null && _additionalMediumArray.Length > 0)
			{
				for (int i = line + 1; !isLineValid && i < _additionalMediumArray.Length; i++)
				{
					Attribute _attribute = _additionalMediumArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Relies on _currentLineIndex currently pointing into the medium array, since the field is
		/// shared by all three arrays.
		/// </summary>
		private bool SetNextValidAdditionalMediumToCurrent()
		{
			bool isLineValid = false;
			int currentLine = _currentLineIndex;
			isLineValid = FindNextValidAdditionalMedium(ref currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				_additionalMediumArray[_currentLineIndex].CreateControl();
				SetNewContext(_additionalMediumArray[_currentLineIndex],
					_additionalMediumArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalMedium);
			}

			return isLineValid;
		}

		/// <summary>
		/// Backward scan from line - 1 down to 0, stopping at the first showable slot.
		/// </summary>
		private bool FindPreviousValidAdditionalMedium(ref int line)
		{
			bool isLineValid = false;
			if (_additionalMediumArray != null && _additionalMediumArray.Length > 0)
			{
				for (int i = line - 1; !isLineValid && i >= 0 && i < _additionalMediumArray.Length; i--)
				{
					Attribute _attribute = _additionalMediumArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Steps back to the previous showable medium and activates its existing Control without
		/// calling CreateControl.
		/// </summary>
		private bool SetPreviousValidAdditionalMediumToCurrent()
		{
			bool isLineValid = false;
			int currentLine = _currentLineIndex;
			isLineValid = FindPreviousValidAdditionalMedium(ref currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				SetNewContext(_additionalMediumArray[_currentLineIndex],
					_additionalMediumArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalMedium);
			}

			return isLineValid;
		}

		private bool FindLastValidAdditionalMedium(out int line)
		{
			bool isLineValid = false;
			line = 0;
			if (_additionalMediumArray != null && _additionalMediumArray.Length > 0)
			{
				for (int i = _additionalMediumArray.Length - 1; !isLineValid && i >= 0; i--)
				{
					Attribute _attribute = _additionalMediumArray.GetValue(i) as Attribute;
					if (_attribute != null && _attribute.ControlMustBeShow)
					{
						isLineValid = true;
						line = i;
					}
				}
			}

			return isLineValid;
		}

		/// <summary>
		/// Jumps to the last showable medium and activates it with the Control it already holds.
		/// </summary>
		private bool SetLastValidAdditionalMediumToCurrent()
		{
			bool isLineValid = false;
			int currentLine = 0;
			isLineValid = FindLastValidAdditionalMedium(out currentLine);
			if (isLineValid)
			{
				_currentLineIndex = currentLine;
				SetNewContext(_additionalMediumArray[_currentLineIndex],
					_additionalMediumArray[_currentLineIndex].Control,
					CurrentControlContext.AdditionalMedium);
			}

			return isLineValid;
		}

		/// <summary>
		/// Despite the name, the result is the index of the first slot in _additionalMediumArray
		/// whose product Id equals the given product's Id, not the column value passed to the
		/// Attribute constructor. Example: slots holding Ids X, null, Y searched for Y give
		/// numColumn = 2.
		/// </summary>
		private bool GetNumColumn(Torvozo.CashDeskServices.ProductOperationView productOperation, out int numColumn)
		{
			bool retorno = false;
			numColumn = 0;
			// A null product or an empty Id returns false with numColumn 0.
			if (productOperation != null && !String.IsNullOrEmpty(productOperation.Id))
			{
				#region busco la columna

				if (_additionalMediumArray != null && _additionalMediumArray.Length > 0)
				{
					for (int i = 0; i < _additionalMediumArray.Length; i++)
					{
						// String equality on Id compares values, so a different
						// ProductOperationView instance with the same Id still matches.
						if (_additionalMediumArray[i] != null && _additionalMediumArray[i].ProductOperationView != null && _additionalMediumArray[i].ProductOperationView.Id == productOperation.Id)
						{
							numColumn = i;
							retorno = true;
							break;
						}
					}
				}

				#endregion
			}
			return retorno;
		}

		/// <summary>
		/// Saves the medium value entered for productOp and, when addMediumMandatory is true, adds
		/// the medium's mandatory products to the transaction; returns the first failing
		/// validation, the last successful one, or null when nothing was sent.
		/// </summary>
		private Torvozo.Services.ValidationView SaveAdditionalMedium(Torvozo.CashDeskServices.ProductOperationView productOp, bool addMediumMandatory)
		{
			Torvozo.Services.ValidationView _validation = null;
			#region busco la columna
			int _column;
			// The column lookup and null check both must pass; otherwise nothing is sent and null
			// is returned.
			if (GetNumColumn(productOp, out _column) && _additionalMediumArray[_column] != null)
			{
				Attribute _attribute = _additionalMediumArray[_column];
				if (_attribute.AttributeTypeView != null)
				{
					#region saveProductMedium

					// A fresh GUID string identifies each saved attribute, so repeated saves
					// produce distinct AttributeView identifiers.
					Torvozo.Services.AttributeView _attributeToSave = new Torvozo.Services.AttributeView(Guid.NewGuid().ToString(),
																										_attribute.AttributeTypeView.StringRepresentation,
																										_attribute.AttributeTypeView.Id,
																										_attribute.Value, 0);
					// A skipped value is sent as null instead of whatever Value holds.
					if (_attribute.ValueSkipped)
					{
						_attributeToSave.Value = null;
					}

					_validation = Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.SetProductMedium(_context.Login, _context.Shift, _context.Transaction, productOp, _attributeToSave);
					// A failed medium save returns immediately, so no mandatory products are
					// added.
					if (_validation != null && !_validation.Value)
					{
						return _validation;
					}
					#endregion saveProductMedium

					#region guardo los productos mandatorios al Medio

					if (addMediumMandatory)
					{
						// Mandatory products are requested for the attribute's own product
						// operation together with the attribute being saved.
						Torvozo.CashDeskServices.ProductOperationView[] _mediumMandatoryAdditionalProducts =
							Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductMediumMandatoryAdditionalProducts(_context.Login, _context.Shift, _context.Transaction, _attribute.ProductOperationView, _attributeToSave);
						if (_mediumMandatoryAdditionalProducts != null && _mediumMandatoryAdditionalProducts.Length > 0)
						{
							foreach (Torvozo.CashDeskServices.ProductOperationView _mandatoryAdditionalProduct in _mediumMandatoryAdditionalProducts)
							{
								#region calculo de cantidades
								// QuantityPerMainProduct is forced to 1, so Amount reduces to
								// Quantity times UnitPrice. Example: AdditionalProductQuantity 2
								// and attribute Quantity 3 give Quantity 6; with UnitPrice 1.5 the
								// Amount is 9.
								_mandatoryAdditionalProduct.QuantityPerMainProduct = 1;
								_mandatoryAdditionalProduct.Quantity = _attribute.AdditionalProductQuantity * _attribute.Quantity;
								_mandatoryAdditionalProduct.Amount = (_mandatoryAdditionalProduct.Quantity * _mandatoryAdditionalProduct.QuantityPerMainProduct) * _mandatoryAdditionalProduct.UnitPrice;
								#endregion
								// Products are added one by one; the first failing validation
								// stops the loop, and products added before it stay added.
								_validation = Torvozo.CashDeskServices.TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, _mandatoryAdditionalProduct);
								if (_validation != null && !_validation.Value)
								{
                                    return _validation;
								}
							}
						}
					}

					#endregion
				}
			}
			#endregion
			// Reached with the last validation from the service, which may be null if the service
			// returned null or no save was attempted.
			return _validation;
		}
		#endregion AdditionalMedium
		#endregion Private Methods
	}

	#endregion AdditionalDataWindowManager
}
