// Stand-in for the back-office server: the additional data of a sale line: package parts, mandatory,
// optional and recommended additional products, media, attribute types and values per product, per
// operation type (cancellation reasons) and per sale, and the individual unit price.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum AttributeEditionModeEnum
    {
        Manual,
        ValidityPeriod
    }

    public class ProductAdditionalDataServiceManager
    {
        private static readonly ProductAdditionalDataServiceManager _myInstance = new ProductAdditionalDataServiceManager();
        private static readonly ConditionalWeakTable<ProductOperationView, XElement> _pending = new ConditionalWeakTable<ProductOperationView, XElement>();

        public static ProductAdditionalDataServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        /// <summary>Attribute values captured for a line before it is recorded (AddProductOperation copies them).</summary>
        internal static XElement Pending(ProductOperationView productOperation)
        {
            XElement pending;
            return productOperation != null && _pending.TryGetValue(productOperation, out pending) ? pending : null;
        }

        /// <summary>The recorded line of the view, or its pending attribute holder when it is not recorded yet.</summary>
        private static XElement Holder(ProductOperationView productOperation)
        {
            XElement line = SalesStore.Item("ProductOperations", productOperation.Id);
            return line ?? _pending.GetValue(productOperation, p => new XElement("Pending"));
        }

        private static XElement ProductOf(ProductOperationView productOperation)
        {
            return productOperation == null ? null : SalesStore.Item("Products", productOperation.ProductId);
        }

        #region Package and additional products

        /// <summary>New lines for the related products of a main line (children Package / Additional of the product).</summary>
        private static ProductOperationView[] Related(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView main,
            string element, string kind, string medium, bool withPrices)
        {
            XElement product = ProductOf(main);
            // the refund of a carrier's permission gives back what its window computed, nothing more
            if (product == null || (main.Type == ProductOperationTypeEnum.Refund && (main.SourceId ?? string.Empty).StartsWith("Permission:", StringComparison.Ordinal)))
            {
                return new ProductOperationView[0];
            }
            List<ProductOperationView> lines = new List<ProductOperationView>();
            int position = 0;
            // A recorded main line (its data changed, e.g. from the shift history) has its related lines already.
            foreach (XElement relation in product.Elements(element).Where(r => (kind == null || SalesStore.Str(r, "Kind") == kind)
                && (medium == null ? SalesStore.Str(r, "Medium") == null : SalesStore.Str(r, "Medium") == medium)
                && !(main.Id != null && DataStore.Items("ProductOperations").Any(l => SalesStore.Str(l, "MainProductOperationId") == main.Id && SalesStore.Str(l, "ProductId") == SalesStore.Str(r, "ProductId")))))
            {
                XElement related = SalesStore.Item("Products", SalesStore.Str(relation, "ProductId"));
                if (related == null)
                {
                    continue;
                }
                ProductOperationView line = new ProductOperationView();
                line.Id = "new:" + (main.Id ?? main.ProductId) + ":" + element + ":" + SalesStore.Str(related, "Id") + ":" + (++position).ToString(CultureInfo.InvariantCulture);
                line.ProductId = SalesStore.Str(related, "Id");
                line.CatalogId = SalesStore.Str(related, "CatalogId");
                line.ProductCategoryId = SalesStore.Str(related, "ProductCategoryId");
                line.ValidityCategoryId = SalesStore.Str(related, "ValidityCategoryId") ?? main.ValidityCategoryId;
                line.PriceCategoryId = main.PriceCategoryId;
                line.ConsumerCategoryId = SalesStore.Str(relation, "ConsumerCategoryId")
                    ?? (SalesStore.ListAllows(related, "ConsumerCategoryIds", main.ConsumerCategoryId) ? main.ConsumerCategoryId : ProductOperationServiceManager.ConsumerOf(null, related));
                line.B2CCustomerId = main.B2CCustomerId;
                line.Type = main.Type;
                line.Deposit = main.Deposit;
                line.ValidityStartDate = main.ValidityStartDate;
                line.QuantityPerMainProduct = SalesStore.Int(relation, "Quantity", 1);
                // counted in main lines, as the program counts it (it multiplies by QuantityPerMainProduct when it adds the line)
                line.Quantity = main.Quantity == int.MinValue ? 1 : main.Quantity;
                line.MainProductOperationId = main.Id;
                line.SourceId = element + ":" + SalesStore.Str(product, "Id");
                line.PreferredIssuingMediaType = (SalesStore.Str(related, "Media") == null) ? IssuingMediaTypeEnum.NoMedium : main.PreferredIssuingMediaType;
                ProductOperationServiceManager.MyInstance.SetProductValidityEndDate(login, shift, transaction, line);
                ProductOperationServiceManager.MyInstance.SetProductOperationStringRepresentations(login, shift, transaction, line);
                if (withPrices)
                {
                    ProductOperationServiceManager.MyInstance.SetProductUnitPrice(login, shift, transaction, line);
                }
                lines.Add(line);
            }
            return lines.ToArray();
        }

        public ProductOperationView[] GetPackageProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, bool withPrices)
        {
            return Related(login, shift, transaction, productOperation, "Package", null, null, withPrices);
        }

        public ProductOperationView[] GetMandatoryAdditionalProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, bool withPrices)
        {
            return Related(login, shift, transaction, productOperation, "Additional", "Mandatory", null, withPrices);
        }

        public ProductOperationView[] GetOptionalAdditionalProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, bool withPrices)
        {
            return Related(login, shift, transaction, productOperation, "Additional", "Optional", null, withPrices);
        }

        public ProductOperationView[] GetRecommendedAdditionalProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, bool withPrices)
        {
            return Related(login, shift, transaction, productOperation, "Additional", "Recommended", null, withPrices);
        }

        /// <summary>The products that the chosen medium brings along (e.g. the deposit of a keycard).</summary>
        public ProductOperationView[] GetProductMediumMandatoryAdditionalProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView medium)
        {
            string mediumName = medium == null ? null : SalesStore.Text(medium.Value);
            if (string.IsNullOrEmpty(mediumName))
            {
                return new ProductOperationView[0];
            }
            return Related(login, shift, transaction, productOperation, "Additional", "Mandatory", mediumName, true);
        }

        private static ValidationView ValidateRelated(ProductOperationView main, ProductOperationView[] chosen, string element)
        {
            XElement product = ProductOf(main);
            if (product == null)
            {
                return ValidationView.Fail("Choose a product first.");
            }
            // the extras of a package's parts (their own Additional lines) are not this product's relations
            foreach (ProductOperationView line in (chosen ?? new ProductOperationView[0]).Where(l => l != null && (l.SourceId ?? element).StartsWith(element, StringComparison.Ordinal)))
            {
                XElement relation = product.Elements(element).FirstOrDefault(r => SalesStore.Str(r, "ProductId") == line.ProductId
                    && (SalesStore.Str(r, "ConsumerCategoryId") == null || SalesStore.Str(r, "ConsumerCategoryId") == line.ConsumerCategoryId));
                if (relation == null)
                {
                    return ValidationView.Fail("This product can't be sold with " + SalesStore.Name(product) + ".");
                }
                int max = SalesStore.Int(relation, "MaxQuantity", SalesStore.Int(relation, "Quantity", 1) * 10);
                if (line.QuantityPerMainProduct < 0 || line.QuantityPerMainProduct > max)
                {
                    return ValidationView.Fail(line.StringRepresentation + ": at most " + max + " per " + SalesStore.Name(product) + ".");
                }
            }
            return ValidationView.Ok();
        }

        public ValidationView ValidatePackageProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductOperationView[] packageProducts)
        {
            ValidationView validation = ValidateRelated(productOperation, packageProducts, "Package");
            if (validation.Value && ProductOf(productOperation).Elements("Package").Any()
                && (packageProducts == null || packageProducts.Where(p => p != null).Sum(p => p.QuantityPerMainProduct) == 0))
            {
                return ValidationView.Fail("A package needs at least one of its products.");
            }
            return validation;
        }

        public ValidationView ValidateAdditionalProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductOperationView[] additionalProducts)
        {
            return ValidateRelated(productOperation, additionalProducts, "Additional");
        }

        #endregion

        #region Media

        /// <summary>The media on which the line's product can be issued (list of IssuingMediaTypeEnum names).</summary>
        public ListAttributeTypeView GetProductMedia(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            string media = SalesStore.Str(product, "Media");
            if (string.IsNullOrEmpty(media))
            {
                return null;
            }
            ListItemView[] list = media.Split(' ').Select(m => new ListItemView(m, m)).ToArray();
            // compared by value: the line's medium may carry another name of the same medium (BarcodeVoucher = Ticket)
            IssuingMediaTypeEnum listed;
            ListItemView preferred = list.FirstOrDefault(i => Enum.TryParse(i.Id, out listed) && listed == productOperation.PreferredIssuingMediaType) ?? list[0];
            return new ListAttributeTypeView("Medium", "Medium", preferred.Id,
                AttributeValueRestrictionsEnum.ListOnly | AttributeValueRestrictionsEnum.Mandatory, list, false, false, null);
        }

        public ValidationView SetProductMedium(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView medium)
        {
            if (productOperation == null || medium == null)
            {
                return ValidationView.Fail("No medium chosen.");
            }
            IssuingMediaTypeEnum mediumType;
            if (!Enum.TryParse(SalesStore.Text(medium.Value), out mediumType))
            {
                return ValidationView.Fail("Unknown medium.");
            }
            ValidationView validation = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(login, shift, transaction, productOperation, mediumType);
            if (!validation.Value)
            {
                return validation;
            }
            productOperation.PreferredIssuingMediaType = mediumType;
            XElement line = SalesStore.Item("ProductOperations", productOperation.Id);
            if (line != null)
            {
                SalesStore.Set(line, "PreferredIssuingMediaType", mediumType);
                SalesStore.Changed();
            }
            return ValidationView.Ok();
        }

        #endregion

        #region Attributes

        private static IEnumerable<XElement> TypesFor(string scope, ProductOperationView productOperation)
        {
            return SalesStore.AttributeTypes(scope).Where(t => productOperation == null || SalesStore.ListAllows(t, "ProductIds", productOperation.ProductId));
        }

        public AttributeTypeView[] GetProductAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return TypesFor("Product", productOperation).Select(SalesStore.AttributeType).ToArray();
        }

        public AttributeView[] GetProductAttributes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, int index)
        {
            return productOperation == null ? new AttributeView[0] : SalesStore.Attributes(Holder(productOperation), index);
        }

        private static ValidationView ValidateAttribute(string scope, ProductOperationView productOperation, AttributeView attribute)
        {
            if (attribute == null)
            {
                return ValidationView.Fail("No value.");
            }
            XElement type = TypesFor(scope, productOperation).FirstOrDefault(t => SalesStore.Str(t, "Id") == attribute.AttributeTypeId);
            string problem = SalesStore.CheckValue(SalesStore.AttributeType(type), attribute.Value);
            return problem == null ? ValidationView.Ok() : ValidationView.Fail(problem);
        }

        /// <summary>Checks an answer of the product's wizard: one of its attributes, the reason its kind of operation
        /// asks for, or its medium.</summary>
        public ValidationView ValidateProductAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, int index, AttributeView attribute)
        {
            AttributeTypeView asked = attribute == null ? null
                : GetProductOperationTypeAttributeTypes(login, shift, transaction, productOperation)
                    .Concat(new AttributeTypeView[] { GetProductMedia(login, shift, transaction, productOperation) })
                    .FirstOrDefault(t => t != null && t.Id == attribute.AttributeTypeId);
            if (asked != null)
            {
                string problem = SalesStore.CheckValue(asked, attribute.Value);
                return problem == null ? ValidationView.Ok() : ValidationView.Fail(problem);
            }
            return ValidateAttribute("Product", productOperation, attribute);
        }

        public ValidationView AddProductAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, int index, AttributeView attribute)
        {
            ValidationView validation = ValidateProductAttribute(login, shift, transaction, productOperation, index, attribute);
            if (!validation.Value)
            {
                return validation;
            }
            SalesStore.SetAttribute(Holder(productOperation), attribute, index);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        /// <summary>Attributes asked for a kind of operation, e.g. the reason of a cancellation or refund.</summary>
        public AttributeTypeView[] GetProductOperationTypeAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            string scope = productOperation == null ? null : SalesStore.Text(productOperation.Type);
            return SalesStore.AttributeTypes("OperationType").Where(t => SalesStore.ListHolds(t, "OperationTypes", scope)).Select(SalesStore.AttributeType).ToArray();
        }

        public ValidationView AddProductOperationTypeAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView attribute)
        {
            if (productOperation == null || attribute == null)
            {
                return ValidationView.Fail("No value.");
            }
            AttributeTypeView type = GetProductOperationTypeAttributeTypes(login, shift, transaction, productOperation).FirstOrDefault(t => t.Id == attribute.AttributeTypeId);
            string problem = SalesStore.CheckValue(type, attribute.Value);
            if (problem != null)
            {
                return ValidationView.Fail(problem);
            }
            SalesStore.SetAttribute(Holder(productOperation), attribute, 0);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        /// <summary>Attributes asked once for all lines of a sale (e.g. the sales channel).</summary>
        public AttributeTypeView[] GetSaleAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView[] productOperations)
        {
            List<ProductOperationView> lines = (productOperations ?? new ProductOperationView[0]).Where(p => p != null).ToList();
            return SalesStore.AttributeTypes("Sale")
                .Where(t => lines.Any(l => SalesStore.ListAllows(t, "ProductIds", l.ProductId)))
                .Where(t => !lines.All(l => SalesStore.Attributes(Holder(l), 0).Any(a => a.AttributeTypeId == SalesStore.Str(t, "Id"))))
                .Select(SalesStore.AttributeType).ToArray();
        }

        public ValidationView SetSaleAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView[] productOperations, AttributeView attribute)
        {
            if (attribute == null)
            {
                return ValidationView.Fail("No value.");
            }
            string problem = SalesStore.CheckValue(SalesStore.AttributeType(SalesStore.AttributeTypes("Sale").FirstOrDefault(t => SalesStore.Str(t, "Id") == attribute.AttributeTypeId)), attribute.Value);
            if (problem != null)
            {
                return ValidationView.Fail(problem);
            }
            foreach (ProductOperationView line in (productOperations ?? new ProductOperationView[0]).Where(p => p != null))
            {
                SalesStore.SetAttribute(Holder(line), attribute, 0);
            }
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        public ValidationView ResetSaleAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView[] productOperations, AttributeView attribute)
        {
            foreach (ProductOperationView line in (productOperations ?? new ProductOperationView[0]).Where(p => p != null))
            {
                Holder(line).Elements("Attribute").Where(a => attribute == null || SalesStore.Str(a, "TypeId") == attribute.AttributeTypeId).Remove();
            }
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        #endregion

        #region Individual unit price and attribute edition

        /// <summary>For products with an individual price (PriceMin/PriceMax): the new unit price to capture.</summary>
        public NumericAttributeTypeView GetProductUnitPriceVariationType(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            if (product == null || SalesStore.Str(product, "PriceMax") == null)
            {
                return null;
            }
            NumericAttributeTypeView type = new NumericAttributeTypeView();
            type.Id = "UnitPrice";
            type.StringRepresentation = "Unit price";
            type.NumericType = NumericAttributeTypeEnum.Decimal;
            type.MinValue = SalesStore.Dec(product, "PriceMin");
            type.MaxValue = SalesStore.Dec(product, "PriceMax");
            type.DefaultValue = productOperation.UnitPrice;
            type.AttributeValueRestrictions = AttributeValueRestrictionsEnum.Mandatory;
            return type;
        }

        public ValidationView SetProductUnitPriceVariation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView attribute)
        {
            NumericAttributeTypeView type = GetProductUnitPriceVariationType(login, shift, transaction, productOperation);
            if (type == null)
            {
                return ValidationView.Fail("The price of this product is fixed.");
            }
            if (attribute == null || attribute.Value == null)
            {
                return ValidationView.Ok();
            }
            string problem = SalesStore.CheckValue(type, attribute.Value);
            if (problem != null)
            {
                return ValidationView.Fail(problem);
            }
            decimal price = Convert.ToDecimal(attribute.Value is string ? decimal.Parse((string)attribute.Value, CultureInfo.InvariantCulture) : attribute.Value, CultureInfo.InvariantCulture);
            productOperation.VariableValue = 0m;
            ValidationView validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(login, shift, transaction, productOperation);
            if (!validation.Value)
            {
                return validation;
            }
            productOperation.VariableValue = price - productOperation.UnitPrice;
            productOperation.UnitPrice = price;
            productOperation.Amount = ProductOperationServiceManager.LineAmount(productOperation);
            return ValidationView.Ok();
        }

        /// <summary>While the validity period is edited the line's end date is kept; at the end it is computed again.</summary>
        public ValidationView StartProductAttributesEdition(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeEditionModeEnum mode)
        {
            return productOperation == null || ProductOf(productOperation) == null ? ValidationView.Fail("Choose a product first.") : ValidationView.Ok();
        }

        public ValidationView StopProductAttributesEdition(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeEditionModeEnum mode)
        {
            if (productOperation == null)
            {
                return ValidationView.Fail("Choose a product first.");
            }
            if (mode == AttributeEditionModeEnum.ValidityPeriod)
            {
                ValidationView validation = ProductOperationServiceManager.MyInstance.SetProductValidityEndDate(login, shift, transaction, productOperation);
                if (!validation.Value)
                {
                    return validation;
                }
                return ProductOperationServiceManager.MyInstance.SetProductOperationStringRepresentations(login, shift, transaction, productOperation);
            }
            return ValidationView.Ok();
        }

        #endregion
    }
}
