/*
 * Prepares the additional-data window for a product operation and keeps attribute values in step
 * with the validation services. CommonProductOperationInitialization builds the attribute arrays
 * and the other capture controls. It then snapshots the current attribute values through
 * InvalidateAllOldAttributes, makes current the first control that has something to capture, and
 * ends in FinalizeInitialization. FinalizeInitialization uses GetQuantitiesFromAttributeProperties
 * to count shown and skippable captures, which set _singleCapture and _existSkipableCapture.
 * ValidAllOldAttributes later replays the snapshot in _oldAttributesValues to the product,
 * payment, B2B customer or transaction service, so InvalidateAllOldAttributes must run first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Services;
using Torvozo.Application;




namespace Torvozo.CashDeskApplication
{
  internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
  {

    // Invalidates the value of an attribute.
    private bool InvalidateAttribute(CurrentControlContext context, Attribute attribute)
    {
      // Returns true unless some validation result is produced with Value false. A null result
      // counts as valid, as left by the sale attribute branch or the attribute-type-view branch. A
      // null attribute, or one whose value fails ValueIsValid, skips all processing and is
      // reported valid. The services get a fresh AttributeView copy rather than the attribute
      // itself.
      bool validAttribute = false;
      ValidationView validationView = null;

      if (attribute != null && attribute.ValueIsValid())
      {
        // Outside the product-bound Attributes context, the quantity sent with the attribute stays
        // 0.
        int quantity = 0;
        if (context == CurrentControlContext.Attributes)
        {
          if (_productOperation != null)
          {
            // Derives a position from the attribute's indexes, dropping the sign of
            // AdditionalProductQuantity. For example, AdditionalProductQuantity -3, IndexQuantity
            // 2 and IndexAdditionalProductQuantity 1 give 3 × 2 + 1 + 1 = 8, and both indexes at
            // zero give 1.
            quantity = (Math.Abs(attribute.AdditionalProductQuantity) * attribute.IndexQuantity) + attribute.IndexAdditionalProductQuantity + 1;
          }
        }

        AttributeView newAttribute;
        // A new Guid string gives each copy its own id, so repeated calls for the same attribute
        // never share an id.
        newAttribute = new AttributeView(Guid.NewGuid().ToString(), attribute.AttributeTypeView.StringRepresentation, attribute.AttributeTypeView.Id, attribute.Value, quantity);

        // A skipped value is sent as null rather than whatever the control still holds.
        if (attribute.ValueSkipped)
        {
          newAttribute.Value = null;
        }

        // Every context other than SaleAttributes and Attributes yields a passing result without a
        // service call.
        switch (context)
        {
          case CurrentControlContext.TransactionAttribute:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.MainManualCancellation:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.VariableNumeric:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.MainMedium:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.PackageProducts:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.AdditionalProducts:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.SaleAttributes:
            {
              ProductOperationView[] attributeProducts;
              attributeProducts = GetProductOperations();
              ValidationView resetValidationView;
              // The reset goes to the service together with the main product and every related
              // product from GetProductOperations. Its result is only shown to the user;
              // validationView stays null, so the value this method returns is not affected by it.
              resetValidationView = ProductAdditionalDataServiceManager.MyInstance.ResetSaleAttribute(_context.Login, _context.Shift, _context.Transaction, attributeProducts, newAttribute);
              Torvozo.Application.HelperClass.ShowValidationViewMessage(this, resetValidationView);
              break;
            }
          case CurrentControlContext.AdditionalManualCancellation:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.AdditionalMedium:
            validationView = new ValidationView(true);
            break;
          case CurrentControlContext.Attributes:
            {
              if (_productOperation != null)
              {
                validationView = new ValidationView(true);
                
                // The follow-on scan runs only while going back with ApplyToAll set, so the same
                // attribute type on the following product cells is handled too.
                if (_goToBackMethodRunning && this.ApplyToAll && (validationView == null || validationView.Value))
                {
                  Dictionary<string, ProductOperationView> productOperationViewsList;
                  productOperationViewsList = new Dictionary<string, ProductOperationView>();

                  // Keyed by product operation id so each product is taken once. Seeding it with
                  // the current attribute's product keeps that product out of the scan. The
                  // ContainsKey test below also keeps Add from throwing on a duplicate id.
                  // The line being added has no id yet: it counts under the empty one.
                  productOperationViewsList.Add(this._currentAttribute.ProductOperationView.Id ?? string.Empty, this._currentAttribute.ProductOperationView);

                  // Scans forward from the cell after the current one, wrapping to the next line,
                  // for exactly one line's width of cells. With 3 columns and the current cell at
                  // (0,1), it visits (0,2) and (1,0) and stops on reaching (1,1). When the current
                  // line is the last one, it runs to the end of the array.
                  for (int i = _currentLineIndex; _attributesArray != null && i < _attributesArray.GetLength(0); i++)
                  {
                    bool validate;

                    validate = true;

                    int startColumnIndex;

                    startColumnIndex = 0;

                    // Only the current line starts past the current column; later lines start at
                    // column 0.
                    if (i == _currentLineIndex)
                    {
                      startColumnIndex = _currentColumnIndex + 1;
                    }

                    for (int j = startColumnIndex; j < _attributesArray.GetLength(1); j++)
                    {
                      // Reaching the current column on the next line ends both loops through
                      // validate = false.
                      if (i == _currentLineIndex + 1 && j == _currentColumnIndex)
                      {
                        validate = false;
                        break;
                      }

                      // A cell is taken when it holds an attribute of the current attribute's type
                      // id and its product operation has not been met yet. Empty cells and cells
                      // without a type are passed over.
                      if (_attributesArray[i, j] != null && _attributesArray[i, j].AttributeTypeView != null && !productOperationViewsList.ContainsKey(_attributesArray[i, j].ProductOperationView.Id ?? string.Empty) && _attributesArray[i, j].AttributeTypeView.Id == _currentAttribute.AttributeTypeView.Id)
                      {
                        productOperationViewsList.Add(_attributesArray[i, j].ProductOperationView.Id ?? string.Empty, _attributesArray[i, j].ProductOperationView);

                        int quantityAux;

                        // Same position formula as at the top of the method, applied to the
                        // matched cell.
                        quantityAux = (Math.Abs(_attributesArray[i, j].AdditionalProductQuantity) * _attributesArray[i, j].IndexQuantity) + _attributesArray[i, j].IndexAdditionalProductQuantity + 1;

                        AttributeView newAttributeAux;

                        newAttributeAux = new AttributeView(Guid.NewGuid().ToString(), _attributesArray[i, j].AttributeTypeView.StringRepresentation, _attributesArray[i, j].AttributeTypeView.Id, _attributesArray[i, j].Value, quantityAux);

                        if (_attributesArray[i, j].ValueSkipped)
                        {
                          newAttributeAux.Value = null;
                        }

                        validationView = new ValidationView(true);

                        // A failing result ends the scan at once: the inner break leaves the
                        // columns and validate = false stops the outer loop too.
                        if (validationView != null && !validationView.Value)
                        {
                          validate = false;
                          break;
                        }
                      }
                    }

                    if (!validate)
                    {
                      break;
                    }
                  }
                }
              }
              else if (_paymentOperation != null)
              {
                // Outside a product, the first owner that is set decides: payment operation, then
                // B2B customer, then attribute type views. The attribute-type-view case leaves the
                // result null, which counts as valid.
                validationView = new ValidationView(true);
              }
              else if (_b2bCustomer != null)
              {
                validationView = new ValidationView(true);
              }
              else if (_attributeTypeViews != null)
              {
                validationView = null;
              }

              break;
            }
        }
      }

      if (validationView == null || validationView.Value)
      {
        validAttribute = true;
      }

      return validAttribute;
    }

    // Restore the old attributes values.
    private void ValidAllOldAttributes()
    {
      // Replays each value saved by InvalidateAllOldAttributes to the validation service of
      // whichever owner is set. Owners are checked in order: product operation, payment operation,
      // B2B customer, then transaction attributes when no attribute type views are given and
      // _transactionAttributesModification is set. Does nothing unless the snapshot exists and
      // _allowToInvalidateOldAttributes is set. The loops take their bounds from the snapshot but
      // index _attributesArray with the same i and j, so the matrix must keep the shape it had
      // when the snapshot was taken. Service results are not read.
      if (_oldAttributesValues != null && _allowToInvalidateOldAttributes)
      {
        for (int i = 0; i < _oldAttributesValues.GetLength(0); i++)
        {
          for (int j = 0; j < _oldAttributesValues.GetLength(1); j++)
          {
            // Cells without an attribute or a type are passed over; the snapshot holds null for
            // them.
            if (this._attributesArray[i, j] != null && _attributesArray[i, j].AttributeTypeView != null)
            {
              // Quantity stays 0 unless the attributes belong to a product. For example,
              // AdditionalProductQuantity 2, IndexQuantity 1 and IndexAdditionalProductQuantity 0
              // give 2 × 1 + 0 + 1 = 3.
              int quantity = 0;

              if (_productOperation != null)
              {
                quantity = (Math.Abs(_attributesArray[i, j].AdditionalProductQuantity) * _attributesArray[i, j].IndexQuantity) + _attributesArray[i, j].IndexAdditionalProductQuantity + 1;
              }
              

              AttributeView newAttribute;
              // The AttributeView carries the saved old value, not the value now in the matrix.
              newAttribute = new AttributeView(Guid.NewGuid().ToString(), _attributesArray[i, j].AttributeTypeView.StringRepresentation, _attributesArray[i, j].AttributeTypeView.Id, _oldAttributesValues[i, j], quantity);

              // The skipped flag is read from the live attribute, so a value skipped now is sent
              // as null even though an old value was saved.
              if (_attributesArray[i, j].ValueSkipped)
              {
                newAttribute.Value = null;
              }

              if (_productOperation != null)
              {
                ProductAdditionalDataServiceManager.MyInstance.ValidateProductAttribute(_context.Login, _context.Shift, _context.Transaction, _attributesArray[i, j].ProductOperationView, quantity, newAttribute);
              }
              else if (_paymentOperation != null)
              {
                PaymentAdditionalDataServiceManager.MyInstance.ValidatePaymentAttribute(_context.Login, _context.Shift, _context.Transaction, _attributesArray[i, j].PaymentOperationView, newAttribute);
              }
              else if (_b2bCustomer != null)
              {
                // B2B validation uses the context's product operation and the window's B2B
                // customer, not the cell's own owner.
                B2BCustomerAdditionalDataServiceManager.MyInstance.ValidateB2BCustomerAttribute(_context.Login, _context.Shift, _context.Transaction, this._context.ProductOperation, this._b2bCustomer, newAttribute);
              }
              else if (_attributeTypeViews == null && _transactionAttributesModification)
              {
                TransactionAdditionalDataServiceManager.MyInstance.ValidateTransactionAttribute(_context.Login, _context.Shift, _context.Transaction, newAttribute);
              }
            }
          }
        }
      }
    }

    // Invalidate all attributes to save the old values before start updating.
    private void InvalidateAllOldAttributes()
    {
      // Takes a snapshot of every cell's value into a fresh _oldAttributesValues of the same
      // shape. It then runs each non-empty cell through InvalidateAttribute in the Attributes
      // context and ignores the result. Does nothing if the matrix is missing or
      // _allowToInvalidateOldAttributes is false, leaving any earlier snapshot in place.
      if (_attributesArray != null && _allowToInvalidateOldAttributes)
      {
        // The new array starts with every cell null, so a value that is neither a string nor a
        // ListItemView is recorded as null.
        this._oldAttributesValues = new object[_attributesArray.GetLength(0), _attributesArray.GetLength(1)];
        for (int i = 0; i < _oldAttributesValues.GetLength(0); i++)
        {
          for (int j = 0; j < _oldAttributesValues.GetLength(1); j++)
          {
            if (this._attributesArray[i, j] != null)
            {
              if (_attributesArray[i, j].Value == null)
              {
                this._oldAttributesValues[i, j] = null;
              }
              else if (_attributesArray[i, j].Value is string)
              {
                this._oldAttributesValues[i, j] = ((string)_attributesArray[i, j].Value).Clone();
              }
              else if (_attributesArray[i, j].Value is ListItemView)
              {
                // A new ListItemView is built, so the snapshot keeps the old id and text even if
                // the cell's item is later replaced.
                this._oldAttributesValues[i, j] = new ListItemView((string)((ListItemView)_attributesArray[i, j].Value).Id.Clone(), (string)((ListItemView)_attributesArray[i, j].Value).StringRepresentation.Clone());
              }

              // Runs after the value is saved, so the snapshot holds the value as it was before
              // this call.
              InvalidateAttribute(CurrentControlContext.Attributes, _attributesArray[i, j]);
            }
            else
            {
              this._oldAttributesValues[i, j] = null;
            }
          }
        }
      }
    }

    // Clones an attribute type view
    private AttributeTypeView CloneAttributeTypeView(AttributeTypeView attributeTypeView)
    {
      // Builds a new instance of the same attribute type subclass, copying id, text, restrictions
      // and the subtype's own settings. Lists get new ListItemView objects, so the clone's items
      // are separate from the source's. The checks run top-down and the first match wins, so a
      // type deriving from another listed type must be tested above its base. A null input, or a
      // type matching no branch, gives null.
      if (attributeTypeView == null)
      {
        return null;
      }
      else if (attributeTypeView is ListAttributeTypeView)
      {
        ListAttributeTypeView result;
        result = new ListAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        // The default value is copied only when it is of a type this subtype accepts. Any other
        // default is not copied, and the clone keeps what its constructor sets.
        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }
        else if (attributeTypeView.DefaultValue is ListItemView)
        {
          // A list default gets its own ListItemView copy.
          result.DefaultValue = new ListItemView(((ListItemView)attributeTypeView.DefaultValue).Id, ((ListItemView)attributeTypeView.DefaultValue).StringRepresentation);
        }

        ListAttributeTypeView attributeListAttributeTypeView;
        attributeListAttributeTypeView = (ListAttributeTypeView)attributeTypeView;
        if (attributeListAttributeTypeView.List != null)
        {
          result.List = new ListItemView[attributeListAttributeTypeView.List.Length];
          for (int i = 0; i < attributeListAttributeTypeView.List.Length; i++)
          {
            result.List[i] = new ListItemView(attributeListAttributeTypeView.List[i].Id, attributeListAttributeTypeView.List[i].StringRepresentation);
          }
        }

        if (attributeListAttributeTypeView.ValueOutsideList != null)
        {
          // Recursive clone; the cast expects the cloned text-entry type to be a
          // StringAttributeTypeView.
          result.ValueOutsideList = (StringAttributeTypeView)CloneAttributeTypeView(attributeListAttributeTypeView.ValueOutsideList);
        }
        else
        {
          result.ValueOutsideList = null;
        }

        result.ValueOutsideListAuthorized = attributeListAttributeTypeView.ValueOutsideListAuthorized;

        return result;
      }
      else if (attributeTypeView is PictureAttributeTypeView)
      {
        PictureAttributeTypeView result;
        result = new PictureAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        PictureAttributeTypeView attributePictureAttributeTypeView;
        attributePictureAttributeTypeView = (PictureAttributeTypeView)attributeTypeView;
        result.PicturePath = attributePictureAttributeTypeView.PicturePath;

        return result;
      }
      else if (attributeTypeView is FormatedStringAttributeTypeView)
      {
        FormatedStringAttributeTypeView result;
        result = new FormatedStringAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        FormatedStringAttributeTypeView attributeFormatedStringAttributeTypeView;
        attributeFormatedStringAttributeTypeView = (FormatedStringAttributeTypeView)attributeTypeView;
        result.Format = attributeFormatedStringAttributeTypeView.Format;
        result.MinLength = attributeFormatedStringAttributeTypeView.MinLength;
        result.MaxLength = attributeFormatedStringAttributeTypeView.MaxLength;

        return result;
      }
      else if (attributeTypeView is RegularStringAttributeTypeView)
      {
        RegularStringAttributeTypeView result;
        result = new RegularStringAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        RegularStringAttributeTypeView attributeRegularStringAttributeTypeView;
        attributeRegularStringAttributeTypeView = (RegularStringAttributeTypeView)attributeTypeView;
        result.Expression = attributeRegularStringAttributeTypeView.Expression;
        result.MinLength = attributeRegularStringAttributeTypeView.MinLength;
        result.MaxLength = attributeRegularStringAttributeTypeView.MaxLength;

        return result;
      }
      else if (attributeTypeView is MultilineStringAttributeTypeView)
      {
        MultilineStringAttributeTypeView result;
        result = new MultilineStringAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        MultilineStringAttributeTypeView attributeMultilineStringAttributeTypeView;
        attributeMultilineStringAttributeTypeView = (MultilineStringAttributeTypeView)attributeTypeView;
        result.MinLength = attributeMultilineStringAttributeTypeView.MinLength;
        result.MaxLength = attributeMultilineStringAttributeTypeView.MaxLength;

        return result;
      }
      else if (attributeTypeView is StringAttributeTypeView)
      {
        StringAttributeTypeView result;
        result = new StringAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        StringAttributeTypeView attributeStringAttributeTypeView;
        attributeStringAttributeTypeView = (StringAttributeTypeView)attributeTypeView;
        result.MinLength = attributeStringAttributeTypeView.MinLength;
        result.MaxLength = attributeStringAttributeTypeView.MaxLength;

        return result;
      }
      else if (attributeTypeView is NumericAttributeTypeView)
      {
        NumericAttributeTypeView result;
        result = new NumericAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }
        else if (attributeTypeView.DefaultValue is decimal || attributeTypeView.DefaultValue is int || attributeTypeView.DefaultValue is long || attributeTypeView.DefaultValue is ulong)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        NumericAttributeTypeView attributeNumericAttributeTypeView;
        attributeNumericAttributeTypeView = (NumericAttributeTypeView)attributeTypeView;
        result.NumericType = attributeNumericAttributeTypeView.NumericType;
        result.MinValue = attributeNumericAttributeTypeView.MinValue;
        result.MaxValue = attributeNumericAttributeTypeView.MaxValue;

        return result;
      }
      else if (attributeTypeView is PerformanceAttributeTypeView)
      {
        PerformanceAttributeTypeView result;
        result = new PerformanceAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }
        else if (attributeTypeView.DefaultValue is ListItemView)
        {
          result.DefaultValue = new ListItemView(((ListItemView)attributeTypeView.DefaultValue).Id, ((ListItemView)attributeTypeView.DefaultValue).StringRepresentation);
        }

        PerformanceAttributeTypeView attributePerformanceAttributeTypeView;
        attributePerformanceAttributeTypeView = (PerformanceAttributeTypeView)attributeTypeView;
        if (attributePerformanceAttributeTypeView.List != null)
        {
          result.List = new ListItemView[attributePerformanceAttributeTypeView.List.Length];
          for (int i = 0; i < attributePerformanceAttributeTypeView.List.Length; i++)
          {
            result.List[i] = new ListItemView(attributePerformanceAttributeTypeView.List[i].Id, attributePerformanceAttributeTypeView.List[i].StringRepresentation);
          }
        }

        return result;
      }
      else if (attributeTypeView is ObjectPadAttributeTypeView)
      {
        ObjectPadAttributeTypeView result;
        result = new ObjectPadAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        // Only list item defaults are kept for object pad types; a string default is not copied.
        if (attributeTypeView.DefaultValue is ListItemView)
        {
          result.DefaultValue = new ListItemView(((ListItemView)attributeTypeView.DefaultValue).Id, ((ListItemView)attributeTypeView.DefaultValue).StringRepresentation);
        }

        ObjectPadAttributeTypeView attributeObjectPadAttributeTypeView;
        attributeObjectPadAttributeTypeView = (ObjectPadAttributeTypeView)attributeTypeView;
        result.ObjectPadType = attributeObjectPadAttributeTypeView.ObjectPadType;

        return result;
      }
      else if (attributeTypeView is DateAttributeTypeView)
      {
        DateAttributeTypeView result;
        result = new DateAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }
        else if (attributeTypeView.DefaultValue is DateTime)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        DateAttributeTypeView attributeDateAttributeTypeView;
        attributeDateAttributeTypeView = (DateAttributeTypeView)attributeTypeView;
        result.MinValue = attributeDateAttributeTypeView.MinValue;
        result.MaxValue = attributeDateAttributeTypeView.MaxValue;
        result.DateType = attributeDateAttributeTypeView.DateType;

        return result;
      }
      else if (attributeTypeView is BooleanAttributeTypeView)
      {
        BooleanAttributeTypeView result;
        result = new BooleanAttributeTypeView();
        result.Id = attributeTypeView.Id;
        result.StringRepresentation = attributeTypeView.StringRepresentation;

        result.AttributeValueRestrictions = attributeTypeView.AttributeValueRestrictions;

        if (attributeTypeView.DefaultValue is string)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }
        else if (attributeTypeView.DefaultValue is Boolean)
        {
          result.DefaultValue = attributeTypeView.DefaultValue;
        }

        return result;
      }
      else
      {
        // An unknown subtype yields null rather than a base copy.
        return null;
      }
    }

    // Gets an array of product operations associated with a unique attribute type.
    private ProductOperationView[] GetProductOperations()
    {
      // Collects, in this order, the main product operation, the mandatory products, the selected
      // package products and the selected additional products. Package products are included only
      // when the package products control exists, and additional products only when that control
      // exists. Duplicates are not removed. Returns null when there is no main product operation.
      if (_productOperation != null)
      {
        List<ProductOperationView> products;
        products = new List<ProductOperationView>();

        products.Add(_productOperation);

        if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
        {
          foreach (ProductOperationView productOperationView in _mandatoryProductsList)
          {
            products.Add(productOperationView);
          }
        }

        if (_packageProductsControlManager != null && _selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
        {
          // Package products are held as dictionary keys; their values are not used here.
          foreach (ProductOperationView productOperationView in _selectedPossiblePackageProducts.Keys)
          {
            products.Add(productOperationView);
          }
        }

        if (_additionalProductsControlManager != null && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
        {
          foreach (ProductOperationView productOperationView in _selectedPossibleProducts)
          {
            products.Add(productOperationView);
          }
        }

        return products.ToArray();
      }

      return null;
    }

    // Performs the common initialization on sale attributes, additional manual cancellation, additional medium, atributes, transaction attributes, main manual cancellation, variable numeric
    // control, main medium, package product and additional product operations.
    private void CommonProductOperationInitialization(bool isUpdateExtendedProductOperationsNeeded)
    {
      // The four arrays are built first only to learn whether any sale attribute, additional
      // manual cancellation, additional medium or attribute has something to capture. The line and
      // column indexes the finders return are discarded.
      InitializeSaleAttributesArray();
      InitializeAdditionalManualCancellationArray();
      InitializeAdditionalMediumArray();
      InitializeAttributesArray();

      int lineIndex;
      lineIndex = 0;

      bool saleAttributesValidAttributeFinded;
      saleAttributesValidAttributeFinded = FindFirstValidSaleAttribute(out lineIndex);

      // Each finder's result is OR'ed into the flag, so a later false never clears an earlier
      // true.
      _existOneAttributeToShowAfterAdditionalProducts = saleAttributesValidAttributeFinded;

      lineIndex = 0;

      saleAttributesValidAttributeFinded = FindFirstValidAdditionalManualCancellation(out lineIndex);

      _existOneAttributeToShowAfterAdditionalProducts = _existOneAttributeToShowAfterAdditionalProducts || saleAttributesValidAttributeFinded;

      lineIndex = 0;

      saleAttributesValidAttributeFinded = FindFirstValidAdditionalMedium(out lineIndex);

      _existOneAttributeToShowAfterAdditionalProducts = _existOneAttributeToShowAfterAdditionalProducts || saleAttributesValidAttributeFinded;

      int columnIndex;
      lineIndex = 0;
      columnIndex = 0;

      saleAttributesValidAttributeFinded = FindFirstValidAttribute(out lineIndex, out columnIndex);

      _existOneAttributeToShowAfterAdditionalProducts = _existOneAttributeToShowAfterAdditionalProducts || saleAttributesValidAttributeFinded;

      // The remaining controls are set up next, then the package and additional product lists and
      // the mandatory main medium list are filled.
      InitializeTransactionArray();
      InitializeMainManualCancellationArray();
      InitializeControlNumericVariation();
      InitializeControlMainMedium();
      InitializeControlPackageProduct();
      UpdateControlPackageProductsLists(false);
      InitializeControlAdditionalProduct();
      UpdateControlAdditionalProductsLists(false);
      UpdateMandatoryMainMediumList();

      // Must be update again because main manual cancellation and transaction attributes modify the same matrix.
      InitializeSaleAttributesArray();
      InitializeAdditionalManualCancellationArray();
      InitializeAdditionalMediumArray();
      InitializeAttributesArray();

      // The snapshot is taken only after the final rebuild, so it matches the matrix the user
      // edits.
      InvalidateAllOldAttributes();

      // The first extended update is requested only when the extended adding mode is on and the
      // caller asks for it.
      if (_useExtendedProductOperationAdding && isUpdateExtendedProductOperationsNeeded)
      {
        _firstUpdateExtendedProductOperationsNeeded = true;
      }
      else
      {
        _firstUpdateExtendedProductOperationsNeeded = false;
      }

      // Tries each control in a fixed order and stops at the first that can become current. The
      // order is: transaction attributes, main manual cancellation, numeric variation, main
      // medium, package products, additional products, sale attributes, additional manual
      // cancellation, additional medium, then attributes. That order decides what the user sees
      // first; if none succeeds, _showTheWindow stays false.
      _showTheWindow = SetFirstValidTransactionAttributeToCurrent();

      if (!_showTheWindow)
      {
        _showTheWindow = SetFirstValidMainManualCancellationToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetControlNumericVariationToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetControlMainMediumToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetControlPackageProductToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetControlAdditionalProductToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetFirstValidSaleAttributeToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetFirstValidAdditionalManualCancellationToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetFirstValidAdditionalMediumToCurrent();
      }

      if (!_showTheWindow)
      {
        _showTheWindow = SetFirstValidAttributeToCurrent();
      }
      
      // Runs whether or not anything will be shown, so the capture flags are reset and the context
      // is updated either way.
      FinalizeInitialization();
    }

    // Performs the finalization initialization when the first-product initialization is finished. 
    private void FinalizeInitialization()
    {
      // Both flags are reset first and recomputed only when the window will be shown. captureQty
      // counts controls to show and skipableQty counts non-mandatory ones. Counts only grow, so
      // every loop stops once captureQty reaches 2 and skipableQty 1, when neither flag can change
      // any more.
      _singleCapture = false;
      _existSkipableCapture = false;

      if (_showTheWindow)
      {
        // Capture quantity
        int captureQty = 0;

        // Skipable capture quantity
        int skipableQty = 0;

        // A possible package or additional product already means more than one capture, one of
        // them skippable, so the counts start there.
        if (this._existOnePossiblePackageProduct || this._existOnePossibleProduct)
        {
          captureQty = 2;
          skipableQty = 1;
        }

        if (_saleAttributesArray != null && _saleAttributesArray.Length > 0)
        {
          int captureQtyAux;
          captureQtyAux = captureQty;

          int skipableQtyAux;
          skipableQtyAux = skipableQty;

          for (int i = 0; i < _saleAttributesArray.Length && (captureQty <= 1 || skipableQty == 0); i++)
          {
            this.GetQuantitiesFromAttributeProperties(_saleAttributesArray[i], ref captureQty, ref skipableQty);

            // Any sale attribute that changes a count forces the result straight to 2 and 1.
            // Starting from 0 and 0, a shown mandatory sale attribute raises captureQty to 1; that
            // differs from the saved 0, so the counts jump to 2 and 1 and the loop ends.
            if (captureQtyAux != captureQty || skipableQtyAux != skipableQty)
            {
              captureQty = 2;
              skipableQty = 1;

              break;
            }
          }
        }

        if (_transactionArray != null && _transactionArray.Length > 0)
        {
          for (int i = 0; i < _transactionArray.Length && (captureQty <= 1 || skipableQty == 0); i++)
          {
            this.GetQuantitiesFromAttributeProperties(_transactionArray[i], ref captureQty, ref skipableQty);
          }
        }

        if (_mainManualCancellationArray != null && _mainManualCancellationArray.Length > 0)
        {
          for (int i = 0; i < _mainManualCancellationArray.Length && (captureQty <= 1 || skipableQty == 0); i++)
          {
            this.GetQuantitiesFromAttributeProperties(_mainManualCancellationArray[i], ref captureQty, ref skipableQty);
          }
        }

        // The numeric variation and the main medium are single attributes, so they are counted
        // without a loop; a null one adds nothing.
        if (captureQty <= 1 || skipableQty == 0)
        {
          this.GetQuantitiesFromAttributeProperties(_attributeNumericVariation, ref captureQty, ref skipableQty);
        }

        if (captureQty <= 1 || skipableQty == 0)
        {
          this.GetQuantitiesFromAttributeProperties(_mainMedium, ref captureQty, ref skipableQty);
        }

        if (_additionalManualCancellationArray != null && _additionalManualCancellationArray.Length > 0)
        {
          for (int i = 0; i < _additionalManualCancellationArray.Length && (captureQty <= 1 || skipableQty == 0); i++)
          {
            this.GetQuantitiesFromAttributeProperties(_additionalManualCancellationArray[i], ref captureQty, ref skipableQty);
          }
        }

        if (_additionalMediumArray != null && _additionalMediumArray.Length > 0)
        {
          for (int i = 0; i < _additionalMediumArray.Length && (captureQty <= 1 || skipableQty == 0); i++)
          {
            this.GetQuantitiesFromAttributeProperties(_additionalMediumArray[i], ref captureQty, ref skipableQty);
          }
        }

        if (_attributesArray != null && _attributesArray.GetLength(0) > 0 && _attributesArray.GetLength(1) > 0)
        {
          int skipableQtyAux;
          skipableQtyAux = skipableQty;

          for (int i = 0; i < _attributesArray.GetLength(0) && (captureQty <= 1 || skipableQty == 0); i++)
          {
            for (int j = 0; j < _attributesArray.GetLength(1) && (captureQty <= 1 || skipableQty == 0); j++)
            {
              this.GetQuantitiesFromAttributeProperties(_attributesArray[i, j], ref captureQty, ref skipableQty);
            }
          }

          // With attribute type views present, the matrix may add captures, but its non-mandatory
          // cells do not count as skippable. The skippable count is put back to its value before
          // the scan.
          if (_attributeTypeViews != null)
          {
            skipableQty = skipableQtyAux;
          }
        }

        _singleCapture = captureQty <= 1;
        _existSkipableCapture = skipableQty > 0;
      }

      // A default value is looked up only when the current attribute is shown for the first time,
      // has no default yet and lacks the NO_DEFAULT_VALUE flag. The window must also be in neither
      // attribute-type-view mode nor old-value invalidation mode. Comparing restrictions with
      // themselves OR'ed with NO_DEFAULT_VALUE is true exactly when that bit is clear.
      if (_currentAttribute != null && _currentAttribute.FirstPresentation && !_currentAttribute.ExistDefaultValue && _currentAttribute.AttributeTypeView.AttributeValueRestrictions != (_currentAttribute.AttributeTypeView.AttributeValueRestrictions | AttributeValueRestrictionsView.NO_DEFAULT_VALUE) && _attributeTypeViews == null && !_allowToInvalidateOldAttributes)
      {
        object newDefaultValue;
        newDefaultValue = this.GetDefaultValueOfAttribute(_currentAttribute.AttributeTypeView);
        // A null default leaves the current value untouched.
        if (newDefaultValue != null)
        {
          _currentAttribute.Value = newDefaultValue;
        }
      }


      UpdateContext();
    }

    // Get the quantity for the attribute, taking into account all restrictions.
    private void GetQuantitiesFromAttributeProperties(Attribute attribute, ref int captureQty, ref int skipableQty)
    {
      // Adds to the running counts passed by reference; a null attribute leaves both unchanged. A
      // control that must be shown counts once, and twice when Quantity and
      // AdditionalProductQuantity are both non-zero and their product is not ±1. Quantity 2 with
      // AdditionalProductQuantity 1 gives |2| ≠ 1 and adds 2, while 1 with -1 gives |-1| = 1 and
      // adds 1.
      if (attribute != null)
      {
        if (attribute.ControlMustBeShow)
        {
          if (attribute.Quantity != 0 && attribute.AdditionalProductQuantity != 0 && Math.Abs(attribute.Quantity * attribute.AdditionalProductQuantity) != 1)
          {
            captureQty++;
          }

          captureQty++;
        }
        
        // An attribute without the MANDATORY bit counts as skippable whether or not its control is
        // shown.
        if (attribute.AttributeTypeView != null && (attribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionsView.MANDATORY) != AttributeValueRestrictionsView.MANDATORY)
        {
          skipableQty++;
        }
      }
    }
  }
}
