/*
 * Decides which navigation actions the additional-data capture window offers, lets the user apply
 * the current attribute's value to the matching attribute cells that follow it, releases the
 * window's controls and captured items, and moves to the next capture step. The steps run in a
 * fixed order: transaction attributes, main manual cancellations, numeric variation, main medium,
 * package products, additional products, sale attributes, additional manual cancellations,
 * additional media, then the attribute grid. EnabledActions and GoToNext both start from
 * _currentControlContext and walk that order. EnabledActions only asks whether earlier or later
 * steps exist, while GoToNext makes the first later step found current. Both share
 * _currentAttribute, the line and column indexes and the item arrays, and GoToNext ends with
 * UpdateContext.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.TouchControls;
using DevExpress.XtraEditors;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Helpers;
using Torvozo.PresentationLayer;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	internal partial class AdditionalDataWindowManager : PresentationLayer.AdditionalDataWindowManager
	{
		/// <summary>
		/// Computed on each read from the current step and the shared fields. A navigation flag is
		/// only ever cleared, and Finish is only set, when the step order leaves nothing before or
		/// after the current position.
		/// </summary>
		public override Torvozo.PresentationLayer.EnabledActions4AdditionalDataWindowEnum EnabledActions
		{
			get
			{
				// The starting set holds every action except FinishEnabled and RawInputEnabled,
				// which are added only by the context switch below.
				Torvozo.PresentationLayer.EnabledActions4AdditionalDataWindowEnum result =
					EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled | EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled |
					EnabledActions4AdditionalDataWindowEnum.CancelEnabled | EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled |
					EnabledActions4AdditionalDataWindowEnum.AcceptEnabled | EnabledActions4AdditionalDataWindowEnum.FinishAllEnabled |
					EnabledActions4AdditionalDataWindowEnum.SkipEnabled | EnabledActions4AdditionalDataWindowEnum.NextCaptureEnabled;
				// When the window captures a single item, there is no next capture to move to.
				if (_singleCapture)
				{
					result = result & (~EnabledActions4AdditionalDataWindowEnum.NextCaptureEnabled);
				}
				if (!_existSkipableCapture)
				{
					result = result & (~EnabledActions4AdditionalDataWindowEnum.SkipEnabled);
				}
				if (!CancelEnabled)
				{
					result = result & (~EnabledActions4AdditionalDataWindowEnum.CancelEnabled);
				}
				// Accept is removed only when an attribute is current and its value fails
				// validation; with no current attribute, Accept stays enabled.
				if (_currentAttribute != null && !_currentAttribute.ValueIsValid())
				{
					result &= ~EnabledActions4AdditionalDataWindowEnum.AcceptEnabled;
				}
				// Because && binds tighter than ||, FinishAll is removed either when no attribute
				// is current or when the current type view carries the
				// OnlyToAskWhenOthersCancelled restriction.
				if (_currentAttribute == null ||
						_currentAttribute.AttributeTypeView != null &&
						(_currentAttribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsEnum.OnlyToAskWhenOthersCancelled) ==
						AttributeValueRestrictionsEnum.OnlyToAskWhenOthersCancelled)
				{
					result &= ~EnabledActions4AdditionalDataWindowEnum.FinishAllEnabled;
				}
				// i and j are scratch copies passed by ref, so the Find methods can move them
				// without changing _currentLineIndex or _currentColumnIndex. Each copy is reset
				// before every search.
				int i;
				int j;
				// Every context except Attributes removes ApplyToAll. GoToPrevious is cleared when
				// no earlier step has anything to show. When no later step does, Finish is set and
				// GoToNext cleared. For example, the last valid main manual cancellation with no
				// numeric variation, medium, products or later lists gives Finish instead of Next.
				switch (_currentControlContext)
				{
					case CurrentControlContext.TransactionAttribute:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						i = _currentLineIndex;
						// Transaction attributes are the first step, so only an earlier
						// transaction attribute can make Previous possible.
						if (!FindPreviousValidTransactionAttribute(ref i))
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						i = _currentLineIndex;
						// The nested ifs amount to one conjunction covering every later step, in
						// the same order GoToNext tries them.
						if (!FindNextValidTransactionAttribute(ref i) && !ExistValidMainManualCancellation())
						{
							if (_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow)
							{
								if (_mainMedium == null || !_mainMedium.ControlMustBeShow)
								{
									if (!_existOnePossiblePackageProduct && !_existOnePossibleProduct && !ExistValidSaleAttribute() &&
											!ExistValidAdditionalManualCancellation() && !ExistValidAdditionalMedium() && !ExistValidAttribute())
									{
										result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) &
												~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
									}
								}
							}
						}
						break;
					case CurrentControlContext.MainManualCancellation:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						i = _currentLineIndex;
						// From a main manual cancellation, going back can also reach the
						// transaction attributes, so both are checked.
						if (!FindPreviousValidMainManualCancellation(ref i) && !ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						i = _currentLineIndex;
						if (!FindNextValidMainManualCancellation(ref i))
						{
							if (_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow)
							{
								if (_mainMedium == null || !_mainMedium.ControlMustBeShow)
								{
									if (!_existOnePossiblePackageProduct && !_existOnePossibleProduct && !ExistValidSaleAttribute() &&
											!ExistValidAdditionalManualCancellation() && !ExistValidAdditionalMedium() && !ExistValidAttribute())
									{
										result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) &
												~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
									}
								}
							}
						}
						break;
					// The numeric variation is a single control, so no index search is needed.
					// Previous depends only on the two earlier lists.
					case CurrentControlContext.VariableNumeric:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						if (!ExistValidMainManualCancellation() && !ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						if (_mainMedium == null || !_mainMedium.ControlMustBeShow)
						{
							if (!_existOnePossiblePackageProduct && !_existOnePossibleProduct && !ExistValidSaleAttribute() &&
									!ExistValidAdditionalManualCancellation() && !ExistValidAdditionalMedium() && !ExistValidAttribute())
							{
								result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) &
										~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
							}
						}
						break;
					case CurrentControlContext.MainMedium:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						// Previous stays enabled while the numeric variation control is shown,
						// because that is the step just before the main medium.
						if (_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow)
						{
							if (!ExistValidMainManualCancellation() && !ExistValidTransactionAttribute())
							{
								result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
							}
						}
						if (!_existOnePossiblePackageProduct && !_existOnePossibleProduct && !ExistValidSaleAttribute() &&
								!ExistValidAdditionalManualCancellation() && !ExistValidAdditionalMedium() && !ExistValidAttribute())
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) & ~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						break;
					// The package product step itself is not checked here. Only the steps before
					// it decide Previous, and only the steps after it decide Finish.
					case CurrentControlContext.PackageProducts:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						if ((_mainMedium == null || !_mainMedium.ControlMustBeShow) &&
								(_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow) &&
								!ExistValidMainManualCancellation() && !ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						if (!_existOnePossibleProduct && !ExistValidSaleAttribute() && !ExistValidAdditionalManualCancellation() &&
								!ExistValidAdditionalMedium() && !ExistValidAttribute())
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) & ~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						break;
					case CurrentControlContext.AdditionalProducts:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						// A single possible package product counts as an earlier step for
						// additional products.
						if (!_existOnePossiblePackageProduct && (_mainMedium == null || !_mainMedium.ControlMustBeShow) &&
								(_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow) &&
								!ExistValidMainManualCancellation() && !ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						if (!ExistValidSaleAttribute() && !ExistValidAdditionalManualCancellation() && !ExistValidAdditionalMedium() && !ExistValidAttribute())
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) & ~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						break;
					case CurrentControlContext.SaleAttributes:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						i = _currentLineIndex;
						// Previous is removed only when no earlier sale attribute exists and every
						// earlier step is empty or hidden.
						if (!FindPreviousValidSaleAttribute(ref i) &&
								!_existOnePossibleProduct &&
								!_existOnePossiblePackageProduct &&
								(_mainMedium == null || !_mainMedium.ControlMustBeShow) &&
								(_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow) &&
								!ExistValidMainManualCancellation() &&
								!ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						i = _currentLineIndex;
						// Finish replaces Next when neither a later sale attribute nor any of the
						// three later lists remains.
						if (!FindNextValidSaleAttribute(ref i) && !ExistValidAdditionalManualCancellation() && !ExistValidAdditionalMedium() && !ExistValidAttribute())
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) & ~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						break;
					case CurrentControlContext.AdditionalManualCancellation:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						i = _currentLineIndex;
						if (!FindPreviousValidAdditionalManualCancellation(ref i) &&
								!ExistValidSaleAttribute() &&
								!_existOnePossibleProduct &&
								!_existOnePossiblePackageProduct &&
								(_mainMedium == null || !_mainMedium.ControlMustBeShow) &&
								(_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow) &&
								!ExistValidMainManualCancellation() &&
								!ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						i = _currentLineIndex;
						if (!FindNextValidAdditionalManualCancellation(ref i) && !ExistValidAdditionalMedium() && !ExistValidAttribute())
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) &
									~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						break;
					case CurrentControlContext.AdditionalMedium:
						result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						i = _currentLineIndex;
						if (!FindPreviousValidAdditionalMedium(ref i) &&
								!ExistValidAdditionalManualCancellation() &&
								!ExistValidSaleAttribute() &&
								!_existOnePossibleProduct &&
								!_existOnePossiblePackageProduct &&
								(_mainMedium == null || !_mainMedium.ControlMustBeShow) &&
								(_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow) &&
								!ExistValidMainManualCancellation() &&
								!ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						i = _currentLineIndex;
						if (!FindNextValidAdditionalMedium(ref i) && !ExistValidAttribute())
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) &
									~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						break;
					// With _attributeTypeViews set, both ApplyToAll and FinishAll are removed for
					// the grid. Without it, ApplyToAll survives only if another cell shows the
					// same attribute (see the check below).
					case CurrentControlContext.Attributes:
						if (_attributeTypeViews != null)
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
							result &= ~EnabledActions4AdditionalDataWindowEnum.FinishAllEnabled;
						}
						i = _currentLineIndex;
						j = _currentColumnIndex;
						if (!FindPreviousValidAttribute(ref i, ref j) && !ExistValidAdditionalMedium() && !ExistValidAdditionalManualCancellation() &&
								!ExistValidSaleAttribute() &&
								!_existOnePossibleProduct &&
								!_existOnePossiblePackageProduct &&
								(_mainMedium == null || !_mainMedium.ControlMustBeShow) &&
								(_attributeNumericVariation == null || !_attributeNumericVariation.ControlMustBeShow) &&
								!ExistValidMainManualCancellation() &&
								!ExistValidTransactionAttribute())
						{
							result &= ~EnabledActions4AdditionalDataWindowEnum.GoToPreviousEnabled;
						}
						i = _currentLineIndex;
						j = _currentColumnIndex;
						// The grid is the last step, so only a later valid cell decides between
						// Next and Finish.
						if (!FindNextValidAttribute(ref i, ref j))
						{
							result = (result | EnabledActions4AdditionalDataWindowEnum.FinishEnabled) & ~EnabledActions4AdditionalDataWindowEnum.GoToNextEnabled;
						}
						if (_attributeTypeViews == null && !ExistSameAttributeToShowInArray())
						{
							result = result & ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
						}
						// This reads _currentAttribute.AttributeTypeView directly, so the
						// Attributes context expects a current attribute with a type view.
						// RawInput is offered only in this context.
						if ((_currentAttribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsEnum.Raw) == AttributeValueRestrictionsEnum.Raw)
						{
							result |= EnabledActions4AdditionalDataWindowEnum.RawInputEnabled;
						}
						break;
				}
				// A read-only current attribute never offers ApplyToAll, whatever the context
				// decided.
				if (_currentAttribute != null &&
						_currentAttribute.AttributeTypeView != null &&
						(_currentAttribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsEnum.ControlMustBeReadOnly) ==
						AttributeValueRestrictionsEnum.ControlMustBeReadOnly)
				{
					result = result & ~EnabledActions4AdditionalDataWindowEnum.ApplyToAllEnabled;
				}
				return result;
			}
		}

		/// <summary>
		/// Reports the current attribute's own flag only while the shown control is that
		/// attribute's control; otherwise it returns false.
		/// </summary>
		public override bool ApplyToAll
		{
			get
			{
				bool result = false;
				if (_currentControl != null && _currentAttribute != null && _currentControl == _currentAttribute.Control)
				{
					result = _currentAttribute.ApplyToAll;
				}
				return result;
			}
			set
			{
				// The setter writes to _currentAttribute without a null check, so an attribute
				// must be current. Contexts other than Attributes only store the flag.
				_currentAttribute.ApplyToAll = value;
				int i;
				int j;
				switch (_currentControlContext)
				{
					case CurrentControlContext.Attributes:
						// Scans the grid row by row, starting at the cell after the current one.
						// For a 3x4 grid with the current cell at (1,2), it visits (1,3) and then
						// all of row 2. Cells before the current one are never touched.
						for (i = _currentLineIndex; _attributesArray != null && i < _attributesArray.GetLength(0); i++)
						{
							j = 0;
							if (i == _currentLineIndex)
							{
								j = _currentColumnIndex + 1;
							}
							for (; j < _attributesArray.GetLength(1); j++)
							{
								// Cells match on AttributeTypeView.Id. Applying to all hides them
								// (ControlMustBeShow false), so navigation can pass over them, and
								// clearing the flag shows them again.
								if (_attributesArray[i, j] != null &&
										_attributesArray[i, j].AttributeTypeView != null &&
										_attributesArray[i, j].AttributeTypeView.Id == _currentAttribute.AttributeTypeView.Id)
								{
									if (value)
									{
										_attributesArray[i, j].ControlMustBeShow = false;
									}
									else
									{
										_attributesArray[i, j].ControlMustBeShow = true;
									}
								}
							}
						}
						break;
				}
				// Both notifications are raised because the grid's visibility changed, and
				// listeners must re-read the flag and the action set.
				OnPropertyChanged(new PropertyChangedEventArgs("ApplyToAll"));
				OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
			}
		}

		/// <summary>
		/// Detaches the current control's event handlers before disposing it, then disposes every
		/// captured item, control, control manager, icon and image the window holds. base.Dispose
		/// runs in both paths.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_currentControl != null)
				{
					// Product controls are ControlAdditionalProducts whose change events come
					// through their control manager's ValueChanged event. Every other control was
					// hooked through Click and KeyPress.
					if (_currentControl is ControlAdditionalProducts)
					{
						if (_currentControl == _controlPackageProducts)
						{
							_packageProductsControlManager.ValueChanged -= UpdateHaveToInitialize;
						}
						else if (_currentControl == _controlAdditionalProducts)
						{
							_additionalProductsControlManager.ValueChanged -= UpdateHaveToInitialize;
						}
					}
					else
					{
						_currentControl.Click -= UpdateHaveToInitialize;
						_currentControl.KeyPress -= UpdateHaveToInitialize;
					}
					_currentControl.Dispose();
				}
				if (_currentAttribute != null)
				{
					_currentAttribute.Dispose();
				}
				// Each item array may be null and may hold null entries, so each element is
				// checked before it is disposed.
				for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
				{
					if (_transactionArray[i] != null)
					{
						_transactionArray[i].Dispose();
					}
				}
				for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
				{
					if (_mainManualCancellationArray[i] != null)
					{
						_mainManualCancellationArray[i].Dispose();
					}
				}
				if (_attributeNumericVariation != null)
				{
					_attributeNumericVariation.Dispose();
				}
				if (_mainMedium != null)
				{
					_mainMedium.Dispose();
				}
				if (_controlPackageProducts != null)
				{
					_controlPackageProducts.Dispose();
				}
				if (_packageProductsControlManager != null)
				{
					_packageProductsControlManager.Dispose();
				}
				if (_controlAdditionalProducts != null)
				{
					_controlAdditionalProducts.Dispose();
				}
				if (_additionalProductsControlManager != null)
				{
					_additionalProductsControlManager.Dispose();
				}
				for (int i = 0; _saleAttributesArray != null && i < _saleAttributesArray.GetLength(0); i++)
				{
					if (_saleAttributesArray[i] != null)
					{
						_saleAttributesArray[i].Dispose();
					}
				}
				for (int i = 0; _additionalManualCancellationArray != null && i < _additionalManualCancellationArray.GetLength(0); i++)
				{
					if (_additionalManualCancellationArray[i] != null)
					{
						_additionalManualCancellationArray[i].Dispose();
					}
				}
				for (int i = 0; _additionalMediumArray != null && i < _additionalMediumArray.GetLength(0); i++)
				{
					if (_additionalMediumArray[i] != null)
					{
						_additionalMediumArray[i].Dispose();
					}
				}
				// The attribute grid is two-dimensional, so every row and column cell is visited.
				for (int i = 0; _attributesArray != null && i < _attributesArray.GetLength(0); i++)
				{
					for (int j = 0; j < _attributesArray.GetLength(1); j++)
					{
						if (_attributesArray[i, j] != null)
						{
							_attributesArray[i, j].Dispose();
						}
					}
				}
				// The icon and image dictionaries are cleared only when they hold entries; an
				// empty dictionary is left in place.
				if (_titleIcons != null && _titleIcons.Count > 0)
				{
					foreach (Icon currentIcon in _titleIcons.Values)
					{
						if (currentIcon != null)
						{
							currentIcon.Dispose();
						}
					}
					_titleIcons = null;
				}
				if (_definitionImages != null && _definitionImages.Count > 0)
				{
					foreach (Image currentDefinitionImage in _definitionImages.Values)
					{
						if (currentDefinitionImage != null)
						{
							currentDefinitionImage.Dispose();
						}
					}
					_definitionImages = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Moves to the next capture step once ValidAttribute(withSkip) accepts the current input.
		/// If it refuses, the position stays unchanged, but UpdateContext still runs and the cursor
		/// is restored.
		/// </summary>
		public override void GoToNext(bool withSkip)
		{
			this.Cursor = Cursors.WaitCursor;
			if (ValidAttribute(withSkip))
			{
				bool alreadyFound = false;
				// attributeCanceling keeps the attribute being left, because each Set...ToCurrent
				// call replaces _currentAttribute when it finds a target.
				Attribute attributeCanceling;
				AttributeView attributeView;
				ProductOperationView[] productOperations;
				ValidationView validationView;
				switch (_currentControlContext)
				{
					// Each Set...ToCurrent call returns whether it found a target. The chain tries
					// the later steps in the fixed order and stops at the first one that returns
					// true.
					case CurrentControlContext.TransactionAttribute:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetNextValidTransactionAttributeToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidMainManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlNumericVariationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlMainMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlPackageProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlAdditionalProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidSaleAttributeToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						// Only when a new target was found are the left attribute's Modified and
						// FirstPresentation cleared. If nothing follows, the attribute keeps both
						// flags and stays current.
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
					case CurrentControlContext.MainManualCancellation:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetNextValidMainManualCancellationToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetControlNumericVariationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlMainMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlPackageProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlAdditionalProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidSaleAttributeToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
					case CurrentControlContext.VariableNumeric:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetControlMainMediumToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetControlPackageProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetControlAdditionalProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidSaleAttributeToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
					case CurrentControlContext.MainMedium:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetControlPackageProductToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetControlAdditionalProductToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidSaleAttributeToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
					case CurrentControlContext.PackageProducts:
						// A product choice may have changed what follows, so the later lists and
						// the grid are rebuilt once. The flag is then reset until a product change
						// triggers UpdateHaveToInitialize again.
						if (_haveToInitializeAttributesArrays)
						{
							InitializeAdditionalManualCancellationArray();
							InitializeAdditionalMediumArray();
							InitializeAttributesArray();
							_haveToInitializeAttributesArrays = false;
						}
						// The product contexts do not capture an attributeCanceling, so no flags
						// are cleared when leaving them.
						alreadyFound = SetControlAdditionalProductToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidSaleAttributeToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						break;
					case CurrentControlContext.AdditionalProducts:
						if (_haveToInitializeAttributesArrays)
						{
							InitializeAdditionalManualCancellationArray();
							InitializeAdditionalMediumArray();
							InitializeAttributesArray();
							_haveToInitializeAttributesArrays = false;
						}
						alreadyFound = SetFirstValidSaleAttributeToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						break;
					case CurrentControlContext.SaleAttributes:
						// The sale attribute is sent to the service as a new view with a fresh
						// Guid identifier, the type view's text and Id, the current value, and 0.
						attributeView = new AttributeView(
							Guid.NewGuid().ToString(),
							_currentAttribute.AttributeTypeView.StringRepresentation,
							_currentAttribute.AttributeTypeView.Id,
							_currentAttribute.Value,
							0);
						// A skipped sale attribute is sent with a null value instead of the
						// captured one.
						if (_currentAttribute.ValueSkipped)
						{
							attributeView.Value = null;
						}
						productOperations = GetProductOperations();
						// The service is given the login, shift and transaction from _context,
						// together with the product operations, and its answer is shown to the
						// user.
						validationView = ProductAdditionalDataServiceManager.MyInstance.SetSaleAttribute(_context.Login, _context.Shift, _context.Transaction,
								productOperations, attributeView);
						Application.HelperClass.ShowValidationViewMessage(this, validationView);
						// A null result or a true Value counts as accepted. On rejection the
						// window stays on the same sale attribute.
						if (validationView == null || validationView.Value)
						{
							// A changed or first-shown sale attribute can alter which attributes
							// apply, so the grid is rebuilt before the next step is searched.
							if (_currentAttribute.Modified || _currentAttribute.FirstPresentation)
							{
								InitializeAttributesArray();
							}
							attributeCanceling = _currentAttribute;
							alreadyFound = SetNextValidSaleAttributeToCurrent();
							if (!alreadyFound)
							{
								alreadyFound = SetFirstValidAdditionalManualCancellationToCurrent();
							}
							if (!alreadyFound)
							{
								alreadyFound = SetFirstValidAdditionalMediumToCurrent();
							}
							if (!alreadyFound)
							{
								alreadyFound = SetFirstValidAttributeToCurrent();
							}
							if (alreadyFound)
							{
								attributeCanceling.Modified = false;
								attributeCanceling.FirstPresentation = false;
							}
						}
						break;
					case CurrentControlContext.AdditionalManualCancellation:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetNextValidAdditionalManualCancellationToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAdditionalMediumToCurrent();
						}
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
					case CurrentControlContext.AdditionalMedium:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetNextValidAdditionalMediumToCurrent();
						if (!alreadyFound)
						{
							alreadyFound = SetFirstValidAttributeToCurrent();
						}
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
					// The grid is the last step, so only a later grid cell can become current.
					case CurrentControlContext.Attributes:
						attributeCanceling = _currentAttribute;
						alreadyFound = SetNextValidAttributeToCurrent();
						if (alreadyFound)
						{
							attributeCanceling.Modified = false;
							attributeCanceling.FirstPresentation = false;
						}
						break;
				}
				// After moving, a first-shown, editable attribute with no default of its own is
				// pre-filled, but only when _attributeTypeViews is null and
				// _allowToInvalidateOldAttributes is false.
				if (_currentAttribute != null && _currentAttribute.FirstPresentation && !_currentAttribute.ExistDefaultValue &&
						(_currentAttribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsEnum.ControlMustBeReadOnly) !=
						AttributeValueRestrictionsEnum.ControlMustBeReadOnly && _attributeTypeViews == null && !_allowToInvalidateOldAttributes)
				{
					var value = GetDefaultValueOfAttribute(_currentAttribute.AttributeTypeView);
					// A null default leaves the attribute's value unchanged.
					if (value != null)
					{
						_currentAttribute.Value = value;
					}
				}
			}
			// Runs whether or not the move happened, so the view always reflects the current
			// context.
			UpdateContext();
			this.Cursor = Cursors.Default;
		}
	}
}
