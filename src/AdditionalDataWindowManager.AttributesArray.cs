/*
 * Builds and walks a two-dimensional grid of Attribute entries for the additional-data window,
 * where rows are units of a quantity and columns are attribute slots.
 * GetMaximumSizeOfAttributesArray sizes the grid from the same sources the fill reads, and
 * InitializeAttributesArray writes every column at offsets derived from those same widths, so the
 * two methods must change together. One source fills the grid per call: a product operation with
 * its package and optional products, a payment, a B2B customer, a given list of attribute types,
 * or transaction attributes. A final pass decides which cells show a control, and the Find methods
 * then step through the shown cells in row-major order.
 */
using System;
using System.Collections.Generic;

namespace Torvozo.CashDeskApplication
{
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region Private Methods

        /// <summary>
        /// Fills _attributesArray from whichever source field is set. It seeds each cell with the
        /// value already stored on the server for that unit, then decides for each cell whether its
        /// control is shown or is covered by an earlier cell marked ApplyToAll. It leaves
        /// _attributesArray null when the sized grid has no rows or no columns; the Find methods
        /// below treat null as having no attributes.
        /// </summary>
        private void InitializeAttributesArray()
        {
            // The sizing call runs first because every later write indexes into the array it
            // sizes, and the column offsets used below assume exactly the widths it adds up.
            Int32 maxSizeI = 0, maxSizeJ = 0;
            this.GetMaximumSizeOfAttributesArray(out maxSizeI, out maxSizeJ);
            // If either dimension is zero, for example a product operation with quantity 0 or a
            // payment with no attribute types, all filling is skipped and control falls through to
            // the null assignment at the end of the method.
            if (maxSizeI > 0 && maxSizeJ > 0)
            {
                // Cells start out null. Every later pass skips null cells, so slots that sizing
                // reserves but no block fills stay empty and are never shown.
                this._attributesArray = new Attribute[maxSizeI, maxSizeJ];
                for (Int32 i = 0; i < maxSizeI; ++i)
                {
                    for (Int32 j = 0; j < maxSizeJ; ++j)
                    {
                        this._attributesArray[i, j] = null;
                    }
                }
                // indexJ is the next free column. Each source block advances it, so the following
                // block writes to the columns after the previous one.
                Int32 indexJ = 0;
                // The branches exclude one another and are tested in this order: a product
                // operation wins over a payment, a payment over a B2B customer, and so on.
                // GetMaximumSizeOfAttributesArray tests the same fields in the same order, so the
                // sizes match the branch taken here.
                if (this._productOperation != null)
                {
                    // The attribute types are fetched once for the product and cloned again for
                    // each unit below.
                    Torvozo.Services.AttributeTypeView[] productAttributeTypeViews =
                        Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, this._productOperation);
                    if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                    {
                        // There is one row per unit. Math.Abs makes a quantity of -3 produce three
                        // rows, the same as 3, matching the row count used in sizing.
                        for (Int32 i = 0; i < Math.Abs(this._productOperation.Quantity); ++i)
                        {
                            // Each unit gets its own clones, so setting DefaultValue for one unit
                            // changes neither the fetched type views nor the defaults of the other
                            // units. A clone that comes back null is dropped, which shortens this
                            // row.
                            System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                            foreach (Torvozo.Services.AttributeTypeView atv in productAttributeTypeViews)
                            {
                                Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                                if (cloneatv != null)
                                {
                                    atvs.Add(cloneatv);
                                }
                            }
                            // Stored values are requested per unit, and the position is 1-based:
                            // row i = 0 asks for unit 1.
                            Torvozo.Services.AttributeView[] attributeList =
                                Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributes(this._context.Login, this._context.Shift, this._context.Transaction, this._productOperation, i + 1);
                            // resetValueFlag has one slot per stored value, and r counts only the
                            // stored values that found a matching type view.
                            Boolean[] resetValueFlag = null;
                            Int32 r = 0;
                            if (attributeList != null && attributeList.Length > 0)
                            {
                                resetValueFlag = new Boolean[attributeList.Length];
                                foreach (Torvozo.Services.AttributeView av in attributeList)
                                {
                                    if (atvs != null && atvs.Count > 0)
                                    {
                                        foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                        {
                                            // A stored value is matched to a type view by Id. The
                                            // break stops at the first match, and a stored value
                                            // with no matching type is ignored and uses up no flag
                                            // slot.
                                            if (atv.Id == av.AttributeTypeId)
                                            {
                                                atv.DefaultValue = av.Value;
                                                // For list types that also accept a value outside
                                                // the list, the same stored value is copied into the
                                                // outside-list default, so it can show up in either
                                                // input.
                                                if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                                {
                                                    ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                                }
                                                // The flag is true only when old attributes may be
                                                // invalidated and the stored value is null or prints
                                                // as an empty string. With invalidation allowed, a
                                                // stored "" gives true and a stored "12" gives
                                                // false; with invalidation not allowed, every flag
                                                // is false.
                                                resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            Int32 j = 0;
                            // The main product has one step per unit, so it passes a step count of
                            // 1 and a step index of 0. The package products below pass
                            // |QuantityPerMainProduct| and k instead.
                            Int32 maxStepI = 1;
                            r = 0;
                            if (atvs != null && atvs.Count > 0)
                            {
                                foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                {
                                    this._attributesArray[i, j] = new Attribute(this._context, this, this._productOperation, atv, Math.Abs(this._productOperation.Quantity), i, maxStepI, 0);
                                    // Every cell starts hidden. The visibility pass at the end of
                                    // the method decides which cells show a control.
                                    this._attributesArray[i, j].ControlMustBeShow = false;
                                    // Flags are read by position r in the order of the clones, not
                                    // by Id. Cells beyond the number of matched stored values keep
                                    // whatever ValueSkipped the Attribute constructor set.
                                    if (resetValueFlag != null && r < resetValueFlag.Length)
                                    {
                                        this._attributesArray[i, j].ValueSkipped = resetValueFlag[r];
                                    }
                                    ++r;
                                    ++j;
                                }
                            }
                            // Each row writes from column 0, so after the loop indexJ holds the
                            // number of clones in the last unit's row, and the package columns
                            // start right after it.
                            indexJ = j;
                        }
                    }

                    #region Package Products
                    // Mandatory package products come right after the main product's columns. Each
                    // one takes |QuantityPerMainProduct| × (number of its types) columns, whether
                    // or not any of its cells get filled.
                    if (this._mandatoryProductsList != null && this._mandatoryProductsList.Count > 0)
                    {
                        foreach (Torvozo.CashDeskServices.ProductOperationView po in this._mandatoryProductsList)
                        {
                            productAttributeTypeViews =
                                Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, po);
                            if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                            {
                                // Row i runs up to |po.Quantity|, so that count has to stay within
                                // the row count taken from the main product's quantity, or the
                                // writes below throw IndexOutOfRangeException.
                                for (Int32 i = 0; i < Math.Abs(po.Quantity); ++i)
                                {
                                    // k counts the copies of this product that belong to one unit
                                    // of the main product. Each copy gets its own block of columns
                                    // and its own stored values.
                                    for (Int32 k = 0; k < Math.Abs(po.QuantityPerMainProduct); ++k)
                                    {
                                        System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                                        foreach (Torvozo.Services.AttributeTypeView atv in productAttributeTypeViews)
                                        {
                                            Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                                            if (cloneatv != null)
                                            {
                                                atvs.Add(cloneatv);
                                            }
                                        }
                                        // Position numbers every copy across all units, starting
                                        // at 1. With QuantityPerMainProduct 2, row i = 1 and k = 0
                                        // give position 2 × 1 + 0 + 1 = 3.
                                        Int32 position = Math.Abs(po.QuantityPerMainProduct) * i + k + 1;
                                        Torvozo.Services.AttributeView[] attributeList =
                                            Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributes(this._context.Login, this._context.Shift, this._context.Transaction, po, position);
                                        Boolean[] resetValueFlag = null;
                                        Int32 r = 0;
                                        if (attributeList != null && attributeList.Length > 0)
                                        {
                                            resetValueFlag = new Boolean[attributeList.Length];
                                            foreach (Torvozo.Services.AttributeView av in attributeList)
                                            {
                                                if (atvs != null && atvs.Count > 0)
                                                {
                                                    foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                                    {
                                                        if (atv.Id == av.AttributeTypeId)
                                                        {
                                                            atv.DefaultValue = av.Value;
                                                            if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                                            {
                                                                ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                                            }
                                                            resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Copy k starts at indexJ + k × (number of types). With
                                        // indexJ 3 and 2 types, copy 0 fills columns 3–4 and copy
                                        // 1 fills columns 5–6, which matches a sizing of 3 + 2 × 2
                                        // = 7 columns.
                                        Int32 j = indexJ + k * productAttributeTypeViews.Length;
                                        r = 0;
                                        foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                        {
                                            // Package cells pass the package product's own
                                            // absolute quantity, the row, the number of copies per
                                            // main unit and the copy index k, so each cell can
                                            // tell which unit and copy it belongs to.
                                            this._attributesArray[i, j] = new Attribute(this._context, this, po, atv, Math.Abs(po.Quantity), i, Math.Abs(po.QuantityPerMainProduct), k);
                                            this._attributesArray[i, j].ControlMustBeShow = false;
                                            if (resetValueFlag != null && r < resetValueFlag.Length)
                                            {
                                                this._attributesArray[i, j].ValueSkipped = resetValueFlag[r];
                                            }
                                            ++r;
                                            ++j;
                                        }
                                    }
                                }
                            }
                            // indexJ moves past the whole block even when the types array is
                            // empty, in which case it adds 0. It is skipped only when the service
                            // returned null, and this matches sizing, which adds nothing in either
                            // case.
                            if (productAttributeTypeViews != null)
                            {
                                indexJ = indexJ + Math.Abs(po.QuantityPerMainProduct) * productAttributeTypeViews.Length;
                            }
                        }
                    }
                    // Filling optional package products also needs _controlPackageProducts. Sizing
                    // does not check that field, so without it the columns reserved here stay null
                    // and are hidden.
                    if (this._controlPackageProducts != null && this._selectedPossiblePackageProducts != null && this._selectedPossiblePackageProducts.Count > 0)
                    {
                        // Products are taken from the dictionary's Keys, the same enumeration
                        // sizing walks, so the blocks line up with the widths reserved for them.
                        foreach (Torvozo.CashDeskServices.ProductOperationView po in this._selectedPossiblePackageProducts.Keys)
                        {
                            productAttributeTypeViews =
                                Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, po);
                            if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                            {
                                for (Int32 i = 0; i < Math.Abs(po.Quantity); ++i)
                                {
                                    for (Int32 k = 0; k < Math.Abs(po.QuantityPerMainProduct); ++k)
                                    {
                                        System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                                        foreach (Torvozo.Services.AttributeTypeView atv in productAttributeTypeViews)
                                        {
                                            Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                                            if (cloneatv != null)
                                            {
                                                atvs.Add(cloneatv);
                                            }
                                        }
                                        // Stored values are numbered the same way as for mandatory
                                        // products, counting copies across all units from 1.
                                        Int32 position = Math.Abs(po.QuantityPerMainProduct) * i + k + 1;
                                        Torvozo.Services.AttributeView[] attributeList =
                                            Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributes(this._context.Login, this._context.Shift, this._context.Transaction, po, position);
                                        Boolean[] resetValueFlag = null;
                                        Int32 r = 0;
                                        if (attributeList != null && attributeList.Length > 0)
                                        {
                                            resetValueFlag = new Boolean[attributeList.Length];
                                            foreach (Torvozo.Services.AttributeView av in attributeList)
                                            {
                                                if (atvs != null && atvs.Count > 0)
                                                {
                                                    foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                                    {
                                                        if (atv.Id == av.AttributeTypeId)
                                                        {
                                                            atv.DefaultValue = av.Value;
                                                            if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                                            {
                                                                ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                                            }
                                                            resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // The column layout is the same as for mandatory products:
                                        // copy k of this product starts k blocks after indexJ.
                                        Int32 j = indexJ + k * productAttributeTypeViews.Length;
                                        r = 0;
                                        foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                        {
                                            this._attributesArray[i, j] = new Attribute(this._context, this, po, atv, Math.Abs(po.Quantity), i, Math.Abs(po.QuantityPerMainProduct), k);
                                            this._attributesArray[i, j].ControlMustBeShow = false;
                                            if (resetValueFlag != null && r < resetValueFlag.Length)
                                            {
                                                this._attributesArray[i, j].ValueSkipped = resetValueFlag[r];
                                            }
                                            ++r;
                                            ++j;
                                        }
                                    }
                                }
                            }
                            if (productAttributeTypeViews != null)
                            {
                                indexJ = indexJ + Math.Abs(po.QuantityPerMainProduct) * productAttributeTypeViews.Length;
                            }
                        }
                    }
                    // Filling selected additional products also needs
                    // _additionalProductsControlManager, which sizing does not check. Without it
                    // the reserved columns stay null.
                    if (this._additionalProductsControlManager != null && this._selectedPossibleProducts != null && this._selectedPossibleProducts.Count > 0)
                    {
                        foreach (Torvozo.CashDeskServices.ProductOperationView po in this._selectedPossibleProducts)
                        {
                            productAttributeTypeViews =
                                Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, po);
                            if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                            {
                                for (Int32 i = 0; i < Math.Abs(po.Quantity); ++i)
                                {
                                    for (Int32 k = 0; k < Math.Abs(po.QuantityPerMainProduct); ++k)
                                    {
                                        System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                                        foreach (Torvozo.Services.AttributeTypeView atv in productAttributeTypeViews)
                                        {
                                            Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                                            if (cloneatv != null)
                                            {
                                                atvs.Add(cloneatv);
                                            }
                                        }
                                        Int32 position = Math.Abs(po.QuantityPerMainProduct) * i + k + 1;
                                        Torvozo.Services.AttributeView[] attributeList =
                                            Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributes(this._context.Login, this._context.Shift, this._context.Transaction, po, position);
                                        Boolean[] resetValueFlag = null;
                                        Int32 r = 0;
                                        if (attributeList != null && attributeList.Length > 0)
                                        {
                                            resetValueFlag = new Boolean[attributeList.Length];
                                            foreach (Torvozo.Services.AttributeView av in attributeList)
                                            {
                                                if (atvs != null && atvs.Count > 0)
                                                {
                                                    foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                                    {
                                                        if (atv.Id == av.AttributeTypeId)
                                                        {
                                                            atv.DefaultValue = av.Value;
                                                            if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                                            {
                                                                ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                                            }
                                                            resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Each additional product's block starts where the
                                        // previous product's block ended, because indexJ is
                                        // advanced after every product.
                                        Int32 j = indexJ + k * productAttributeTypeViews.Length;
                                        r = 0;
                                        foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                        {
                                            this._attributesArray[i, j] = new Attribute(this._context, this, po, atv, Math.Abs(po.Quantity), i, Math.Abs(po.QuantityPerMainProduct), k);
                                            this._attributesArray[i, j].ControlMustBeShow = false;
                                            if (resetValueFlag != null && r < resetValueFlag.Length)
                                            {
                                                this._attributesArray[i, j].ValueSkipped = resetValueFlag[r];
                                            }
                                            ++r;
                                            ++j;
                                        }
                                    }
                                }
                            }
                            if (productAttributeTypeViews != null)
                            {
                                indexJ = indexJ + Math.Abs(po.QuantityPerMainProduct) * productAttributeTypeViews.Length;
                            }
                        }
                    }
                    #endregion
                }
                else if (this._paymentOperation != null)
                {
                    // A payment uses a single row. Sizing gave it exactly as many columns as
                    // _paymentAttributes has entries.
                    if (this._paymentAttributes != null && this._paymentAttributes.Count > 0)
                    {
                        // The payment's type views are cloned, so the stored defaults set below do
                        // not change the shared _paymentAttributes entries.
                        System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                        if (this._paymentAttributes != null && this._paymentAttributes.Count > 0)
                        {
                            foreach (Torvozo.Services.AttributeTypeView atv in this._paymentAttributes)
                            {
                                Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                                if (cloneatv != null)
                                {
                                    atvs.Add(cloneatv);
                                }
                            }
                        }
                        // Stored payment values are requested once, with no unit position, because
                        // a payment has only one row.
                        Torvozo.Services.AttributeView[] attributeList =
                        Torvozo.CashDeskServices.PaymentAdditionalDataServiceManager.MyInstance.GetPaymentAttributes(this._context.Login, this._context.Shift, this._context.Transaction, this._paymentOperation);
                        Boolean[] resetValueFlag = null;
                        Int32 r = 0;
                        if (attributeList != null && attributeList.Length > 0)
                        {
                            resetValueFlag = new Boolean[attributeList.Length];
                            foreach (Torvozo.Services.AttributeView av in attributeList)
                            {
                                if (atvs != null && atvs.Count > 0)
                                {
                                    foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                    {
                                        if (atv.Id == av.AttributeTypeId)
                                        {
                                            atv.DefaultValue = av.Value;
                                            if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                            {
                                                ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                            }
                                            // The same reset rule as for products: the flag is
                                            // true only when invalidation is allowed and the
                                            // stored value is empty.
                                            resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        r = 0;
                        if (atvs != null && atvs.Count > 0)
                        {
                            foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                            {
                                // Writes row 0 starting at indexJ, which is still 0 here, because
                                // no product block runs in this branch.
                                this._attributesArray[0, indexJ] = new Attribute(this._context, this, this._paymentOperation, atv);
                                this._attributesArray[0, indexJ].ControlMustBeShow = false;
                                if (resetValueFlag != null && r < resetValueFlag.Length)
                                {
                                    this._attributesArray[0, indexJ].ValueSkipped = resetValueFlag[r];
                                }
                                ++r;
                                ++indexJ;
                            }
                        }
                    }
                }
                else if (this._b2bCustomer != null)
                {
                    // A B2B customer also uses one row, sized from _b2bAttributes.
                    if (this._b2bAttributes != null && this._b2bAttributes.Count > 0)
                    {
                        System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                        if (this._b2bAttributes != null && this._b2bAttributes.Count > 0)
                        {
                            foreach (Torvozo.Services.AttributeTypeView atv in this._b2bAttributes)
                            {
                                Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                                if (cloneatv != null)
                                {
                                    atvs.Add(cloneatv);
                                }
                            }
                        }
                        // This passes the context's product operation, not the _productOperation
                        // field, which is always null whenever this branch runs.
                        Torvozo.Services.AttributeView[] attributeList =
                        Torvozo.CashDeskServices.B2BCustomerAdditionalDataServiceManager.MyInstance.GetB2BCustomerAttributes(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._b2bCustomer);
                        Boolean[] resetValueFlag = null;
                        Int32 r = 0;
                        if (attributeList != null && attributeList.Length > 0)
                        {
                            resetValueFlag = new Boolean[attributeList.Length];
                            foreach (Torvozo.Services.AttributeView av in attributeList)
                            {
                                if (atvs != null && atvs.Count > 0)
                                {
                                    foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                    {
                                        if (atv.Id == av.AttributeTypeId)
                                        {
                                            atv.DefaultValue = av.Value;
                                            if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                            {
                                                ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                            }
                                            resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        r = 0;
                        if (atvs != null && atvs.Count > 0)
                        {
                            foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                            {
                                // B2B cells use the constructor overload that takes the customer
                                // instead of an operation.
                                this._attributesArray[0, indexJ] = new Attribute(this._context, this, this._b2bCustomer, atv);
                                this._attributesArray[0, indexJ].ControlMustBeShow = false;
                                if (resetValueFlag != null && r < resetValueFlag.Length)
                                {
                                    this._attributesArray[0, indexJ].ValueSkipped = resetValueFlag[r];
                                }
                                ++r;
                                ++indexJ;
                            }
                        }
                    }
                }
                else if (this._productOperationArray != null)
                {

                }
                else if (this._attributeTypeViews != null)
                {
                    // The given type views are used as they are: no cloning, no stored values and
                    // no ValueSkipped flags. Each element fills the next column of row 0.
                    foreach (Torvozo.Services.AttributeTypeView atv in this._attributeTypeViews)
                    {
                        this._attributesArray[0, indexJ] = new Attribute(this._context, this, atv);
                        this._attributesArray[0, indexJ].ControlMustBeShow = false;
                        ++indexJ;
                    }
                }
                else if (this._transactionAttributesModification && this._transactionAttributes != null && this._transactionAttributes.Count > 0)
                {
                    System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView> atvs = new System.ComponentModel.BindingList<Torvozo.Services.AttributeTypeView>();
                    if (this._transactionAttributes != null && this._transactionAttributes.Count > 0)
                    {
                        foreach (Torvozo.Services.AttributeTypeView atv in this._transactionAttributes)
                        {
                            Torvozo.Services.AttributeTypeView cloneatv = this.CloneAttributeTypeView(atv);
                            if (cloneatv != null)
                            {
                                atvs.Add(cloneatv);
                            }
                        }
                    }
                    // Stored transaction values are requested for the whole transaction, without
                    // any product or unit.
                    Torvozo.Services.AttributeView[] attributeList =
                    Torvozo.CashDeskServices.TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributes(this._context.Login, this._context.Shift, this._context.Transaction);
                    Boolean[] resetValueFlag = null;
                    Int32 r = 0;
                    if (attributeList != null && attributeList.Length > 0)
                    {
                        resetValueFlag = new Boolean[attributeList.Length];
                        foreach (Torvozo.Services.AttributeView av in attributeList)
                        {
                            if (atvs != null && atvs.Count > 0)
                            {
                                foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                                {
                                    if (atv.Id == av.AttributeTypeId)
                                    {
                                        atv.DefaultValue = av.Value;
                                        if (atv is Torvozo.Services.ListAttributeTypeView && ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideListAuthorized == true)
                                        {
                                            ((Torvozo.Services.ListAttributeTypeView)atv).ValueOutsideList.DefaultValue = av.Value;
                                        }
                                        resetValueFlag[r++] = this._allowToInvalidateOldAttributes && (av.Value == null || String.IsNullOrEmpty(av.Value.ToString()));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    r = 0;
                    if (atvs != null && atvs.Count > 0)
                    {
                        foreach (Torvozo.Services.AttributeTypeView atv in atvs)
                        {
                            // Transaction cells use the same constructor as the plain type-view
                            // branch, so they are tied to no operation.
                            this._attributesArray[0, indexJ] = new Attribute(this._context, this, atv);
                            this._attributesArray[0, indexJ].ControlMustBeShow = false;
                            if (resetValueFlag != null && r < resetValueFlag.Length)
                            {
                                this._attributesArray[0, indexJ].ValueSkipped = resetValueFlag[r];
                            }
                            ++r;
                            ++indexJ;
                        }
                    }
                }

                // Maps an attribute type Id to the value of the cell that was marked ApplyToAll
                // for it. Later cells with that Id are then left hidden.
                Dictionary<String, Object> valueChosenForAttributes = new Dictionary<String, Object>();
                for (Int32 i = 0; i < this._attributesArray.GetLength(0); ++i)
                {
                    for (Int32 j = 0; j < this._attributesArray.GetLength(1); ++j)
                    {
                        // Null cells and cells without a type Id are skipped and keep the
                        // ControlMustBeShow of false set during filling.
                        if (this._attributesArray[i, j] != null && this._attributesArray[i, j].AttributeTypeView != null && !String.IsNullOrEmpty(this._attributesArray[i, j].AttributeTypeView.Id))
                        {
                            // A CONSTANT attribute is always shown, and never grouped under
                            // ApplyToAll.
                            if ((this._attributesArray[i, j].AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.AttributeValueRestriction.CONSTANT) != 0)
                            {
                                this._attributesArray[i, j].ControlMustBeShow = true;
                            }
                            else if (this._attributeTypeViews != null || this._transactionAttributesModification == true)
                            {
                                this._attributesArray[i, j].ControlMustBeShow = true;
                            }
                            else
                            {
                                // Only the first cell whose Id is not yet claimed is shown here.
                                // Cells whose Id is already in the dictionary stay hidden.
                                if (!valueChosenForAttributes.ContainsKey(this._attributesArray[i, j].AttributeTypeView.Id))
                                {
                                    this._attributesArray[i, j].ControlMustBeShow = true;
                                    Boolean alreadyUsed = true;
                                    // This looks at every later cell in row-major order: the rest
                                    // of row i after column j, then all of the following rows. It
                                    // stops at the first cell with the same Id but a different
                                    // value.
                                    for (Int32 k = i; alreadyUsed == true && k < this._attributesArray.GetLength(0); ++k)
                                    {
                                        Int32 l = 0;
                                        if (k == i)
                                        {
                                            l = j + 1;
                                        }
                                        for (; alreadyUsed == true && l < this._attributesArray.GetLength(1); ++l)
                                        {
                                            if (this._attributesArray[k, l] != null && this._attributesArray[k, l].AttributeTypeView != null && this._attributesArray[i, j].AttributeTypeView != null && !String.IsNullOrEmpty(this._attributesArray[k, l].AttributeTypeView.Id) && this._attributesArray[k, l].AttributeTypeView.Id == this._attributesArray[i, j].AttributeTypeView.Id)
                                            {
                                                // Values are compared as strings: null becomes
                                                // empty, a ListItemView compares by its Id, and
                                                // anything else by ToString. The names are swapped:
                                                // otherValue holds the current cell and newValue the
                                                // later one.
                                                String otherValue = this._attributesArray[i, j].Value == null ? String.Empty : this._attributesArray[i, j].Value is Torvozo.Services.ListItemView ? ((Torvozo.Services.ListItemView)this._attributesArray[i, j].Value).Id : this._attributesArray[i, j].Value.ToString();
                                                String newValue = this._attributesArray[k, l].Value == null ? String.Empty : this._attributesArray[k, l].Value is Torvozo.Services.ListItemView ? ((Torvozo.Services.ListItemView)this._attributesArray[k, l].Value).Id : this._attributesArray[k, l].Value.ToString();
                                                if (!otherValue.Equals(newValue))
                                                {
                                                    alreadyUsed = false;
                                                }
                                            }
                                        }
                                    }
                                    // A cell whose Id has no later duplicates also counts as
                                    // already used. With values A, A, A for one Id, the first cell
                                    // is shown and applies to all. With A, B, A, the first two are
                                    // each shown, and the third, having no cell after it, is shown
                                    // with ApplyToAll.
                                    if (alreadyUsed == true)
                                    {
                                        Boolean applyToAll = true;
                                        // Grouping is refused when old attributes cannot be
                                        // invalidated and the type has EXCLUDE_CHANGE_VALUE
                                        // without FIXED, CONSTANT or READ_ONLY. Such a cell stays
                                        // shown on its own and its Id stays unclaimed, so later
                                        // cells with that Id are checked again.
                                        if (this._allowToInvalidateOldAttributes == false && (this._attributesArray[i, j].AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.AttributeValueRestriction.EXCLUDE_CHANGE_VALUE) != 0 &&
                                            (this._attributesArray[i, j].AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.AttributeValueRestriction.FIXED) == 0 &&
                                            (this._attributesArray[i, j].AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.AttributeValueRestriction.CONSTANT) == 0 &&
                                            (this._attributesArray[i, j].AttributeTypeView.AttributeValueRestrictions & Torvozo.Services.AttributeValueRestriction.READ_ONLY) == 0)
                                        {
                                            applyToAll = false;
                                        }
                                        if (applyToAll == true)
                                        {
                                            // Add cannot meet a duplicate key, because this point
                                            // is reached only after the ContainsKey check above
                                            // came back false for this Id.
                                            valueChosenForAttributes.Add(this._attributesArray[i, j].AttributeTypeView.Id, this._attributesArray[i, j].Value);
                                            this._attributesArray[i, j].ApplyToAll = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Returns here so a filled array is not reset to null by the statement below.
                return;
            }
            // Reached only when sizing gave zero rows or zero columns.
            this._attributesArray = null;
        }

        /// <summary>
        /// Computes the row and column counts that InitializeAttributesArray fills, testing the
        /// source fields in the same order. Both counts stay 0 when no tested field is set or when
        /// the _productOperationArray branch is taken, and that leads to a null array.
        /// </summary>
        private void GetMaximumSizeOfAttributesArray(out Int32 maxSizeI, out Int32 maxSizeJ)
        {
            maxSizeI = 0;
            maxSizeJ = 0;
            if (this._productOperation != null)
            {
                // Rows equal the absolute main quantity. Package and optional products reuse these
                // rows rather than adding any.
                maxSizeI = Math.Abs(this._productOperation.Quantity);
                // The attribute types are fetched again here, so the service is asked once for
                // sizing and once for filling. Both answers have to agree for the offsets to line
                // up.
                Torvozo.Services.AttributeTypeView[] productAttributeTypeViews =
                    Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, this._productOperation);
                if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                {
                    // GetLength(0) on this one-dimensional array is its Length, the number of
                    // main-product attribute types.
                    maxSizeJ = maxSizeJ + productAttributeTypeViews.GetLength(0);
                }

                #region Package Products
                if (this._mandatoryProductsList != null && this._mandatoryProductsList.Count > 0)
                {
                    foreach (Torvozo.CashDeskServices.ProductOperationView po in this._mandatoryProductsList)
                    {
                        productAttributeTypeViews =
                            Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, po);
                        if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                        {
                            // Each mandatory product adds |QuantityPerMainProduct| × its type
                            // count. With 2 copies and 2 types, that adds 4 columns.
                            maxSizeJ = maxSizeJ + Math.Abs(po.QuantityPerMainProduct) * productAttributeTypeViews.Length;
                        }
                    }
                }
                // Unlike the fill, this does not check _controlPackageProducts, so the columns are
                // reserved even when that control is absent.
                if (this._selectedPossiblePackageProducts != null && this._selectedPossiblePackageProducts.Count > 0)
                {
                    foreach (Torvozo.CashDeskServices.ProductOperationView po in this._selectedPossiblePackageProducts.Keys)
                    {
                        productAttributeTypeViews =
                            Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, po);
                        if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                        {
                            maxSizeJ = maxSizeJ + Math.Abs(po.QuantityPerMainProduct) * productAttributeTypeViews.Length;
                        }
                    }
                }
                // Likewise reserved without checking _additionalProductsControlManager.
                if (this._selectedPossibleProducts != null && this._selectedPossibleProducts.Count > 0)
                {
                    foreach (Torvozo.CashDeskServices.ProductOperationView po in this._selectedPossibleProducts)
                    {
                        productAttributeTypeViews =
                            Torvozo.CashDeskServices.ProductAdditionalDataServiceManager.MyInstance.GetProductAttributeTypes(this._context.Login, this._context.Shift, this._context.Transaction, po);
                        if (productAttributeTypeViews != null && productAttributeTypeViews.Length > 0)
                        {
                            maxSizeJ = maxSizeJ + Math.Abs(po.QuantityPerMainProduct) * productAttributeTypeViews.Length;
                        }
                    }
                }
                #endregion
            }
            else if (this._paymentOperation != null)
            {
                // Payment, B2B, type-list and transaction sources are always a single row, with
                // one column per attribute type.
                maxSizeI = 1;
                maxSizeJ = (this._paymentAttributes == null ? 0 : this._paymentAttributes.Count);
            }
            else if (this._b2bCustomer != null)
            {
                maxSizeI = 1;
                maxSizeJ = (this._b2bAttributes == null ? 0 : this._b2bAttributes.Count);
            }
            else if (this._productOperationArray != null)
            {

            }
            else if (this._attributeTypeViews != null)
            {
                maxSizeI = 1;
                // Uses the array length as it stands. A null element still takes a column.
                maxSizeJ = this._attributeTypeViews.Length;
            }
            else if (this._transactionAttributesModification)
            {
                maxSizeI = 1;
                // A null transaction list gives zero columns, so the grid is not created.
                maxSizeJ = (this._transactionAttributes == null ? 0 : this._transactionAttributes.Count);
            }
        }

        /// <summary>
        /// Reports whether any cell is shown, ignoring where that cell is. It returns false when
        /// _attributesArray is null or empty.
        /// </summary>
        private Boolean ExistValidAttribute()
        {
            Int32 addI = 0, addJ = 0;
            return this.FindFirstValidAttribute(out addI, out addJ);
        }

        /// <summary>
        /// Reports whether any cell after the current position, in row-major order, has the same
        /// attribute type Id as _currentAttribute. It ignores ControlMustBeShow, so a hidden cell
        /// still counts as a match.
        /// </summary>
        private Boolean ExistSameAttributeToShowInArray()
        {
            // Without a current attribute or Id, the search compares against the empty string, so
            // only cells whose Id is empty could match.
            String currentAttributeId = this._currentAttribute == null || this._currentAttribute.AttributeTypeView == null || this._currentAttribute.AttributeTypeView.Id == null ? String.Empty : this._currentAttribute.AttributeTypeView.Id;
            Int32 i = this._currentLineIndex;
            Int32 j = this._currentColumnIndex;
            Boolean find = false;
            if (this._attributesArray != null && this._attributesArray.GetLength(0) > 0 && this._attributesArray.GetLength(1) > 0)
            {
                for (; find == false && i < this._attributesArray.GetLength(0); ++i)
                {
                    // The search starts one column after the current one on the current row and at
                    // column 0 on every later row. The current cell itself is never compared.
                    for (j = (i == this._currentLineIndex ? this._currentColumnIndex + 1 : 0); find == false && j < this._attributesArray.GetLength(1); ++j)
                    {
                        Attribute tmpAttribute = this._attributesArray[i, j];
                        if (tmpAttribute != null && tmpAttribute.AttributeTypeView != null && tmpAttribute.AttributeTypeView.Id == currentAttributeId)
                        {
                            find = true;
                        }
                    }
                }
            }
            return find;
        }

        /// <summary>
        /// Finds the first shown cell in row-major order. It returns false with line and column set
        /// to 0 when there is none or the array is null.
        /// </summary>
        private Boolean FindFirstValidAttribute(out Int32 line, out Int32 column)
        {
            line = 0; column = 0;
            Boolean found = false;
            if (this._attributesArray != null && this._attributesArray.GetLength(0) > 0 && this._attributesArray.GetLength(1) > 0)
            {
                // Cell [0,0] is checked on its own because FindNextValidAttribute starts one
                // column after the position it is given, so it would skip [0,0].
                Attribute atrb = this._attributesArray[0, 0];
                if (atrb != null && atrb.ControlMustBeShow == true)
                {
                    line = 0; column = 0;
                    found = true;
                }
                else
                {
                    line = 0; column = 0;
                    found = this.FindNextValidAttribute(ref line, ref column);
                }
            }
            return found;
        }

        /// <summary>
        /// Moves line and column to the next shown cell after the given position, in row-major
        /// order. When none is found, it returns false and leaves both values unchanged.
        /// </summary>
        private Boolean FindNextValidAttribute(ref Int32 line, ref Int32 column)
        {
            Boolean found = false;
            if (this._attributesArray != null && this._attributesArray.GetLength(0) > 0 && this._attributesArray.GetLength(1) > 0)
            {
                for (Int32 i = line; found == false && i < this._attributesArray.GetLength(0); ++i)
                {
                    // Starting at column + 1 skips the given cell. If column is the last column,
                    // the start row contributes nothing and the search continues at column 0 of
                    // the next row.
                    for (Int32 j = (i == line ? (column + 1) : 0); found == false && j < this._attributesArray.GetLength(1); ++j)
                    {
                        Attribute atrb = this._attributesArray[i, j];
                        if (atrb != null && atrb.ControlMustBeShow == true)
                        {
                            found = true;
                            // The position is written only on a match, and the found flag ends
                            // both loops right away, so the first shown cell wins.
                            line = i; column = j;
                        }
                    }
                }
            }
            return found;
        }

        #endregion

    }
}
