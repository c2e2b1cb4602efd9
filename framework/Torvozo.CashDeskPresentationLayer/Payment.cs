namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>One payment of the payments window: its text and amount as shown.</summary>
    public class Payment
    {
        public Payment(string identifier, string text, string amount, bool mandatory, object tag)
        {
            Identifier = identifier;
            Text = text;
            Amount = amount;
            Mandatory = mandatory;
            Tag = tag;
        }

        public string Identifier { get; private set; }
        public string Text { get; private set; }
        public string Amount { get; private set; }
        /// <summary>A mandatory payment can be neither edited nor deleted.</summary>
        public bool Mandatory { get; private set; }
        public object Tag { get; private set; }

        public override string ToString()
        {
            return Text + "   " + Amount;
        }
    }
}
