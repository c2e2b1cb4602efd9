namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// A transaction (sale) as a line of the main window refers to it.
    /// </summary>
    public class Transaction
    {
        public Transaction(string identifier, string text)
        {
            Identifier = identifier;
            Text = text;
        }

        public string Identifier { get; private set; }

        public string Text { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Text) ? Identifier : Text;
        }
    }
}
