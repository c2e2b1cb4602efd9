namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// A line of the sale list of the main window: a product operation or a payment of a
    /// transaction, with its quantity, text, unit price and price as shown.
    /// </summary>
    public class Operation
    {
        public Operation(string identifier, OperationTypeEnum type, PresentationLayerProductTypeEnum productType,
                         string transactionIdentifier, OperationStatusEnum status, string quantity, string operationData,
                         string unitPrice, string price, object tag)
        {
            Identifier = identifier;
            Type = type;
            ProductType = productType;
            TransactionIdentifier = transactionIdentifier;
            Status = status;
            Quantity = new OperationCell(quantity);
            OperationData = new OperationCell(operationData);
            UnitPrice = new OperationCell(unitPrice);
            Price = new OperationCell(price);
            Tag = tag;
        }

        public string Identifier { get; private set; }

        public OperationTypeEnum Type { get; private set; }

        public PresentationLayerProductTypeEnum ProductType { get; private set; }

        public string TransactionIdentifier { get; private set; }

        public OperationStatusEnum Status { get; private set; }

        public OperationCell Quantity { get; private set; }

        public OperationCell OperationData { get; private set; }

        public OperationCell UnitPrice { get; private set; }

        public OperationCell Price { get; private set; }

        /// <summary>
        /// The service view the line was made from (product or payment operation).
        /// </summary>
        public object Tag { get; private set; }

        public bool ForceManualFeed { get; set; }

        public PreferredIssuingMediaTypeEnum PreferredIssuingMediaType { get; set; }

        public override string ToString()
        {
            return OperationData.Text ?? string.Empty;
        }
    }
}
