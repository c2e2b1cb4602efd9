/*
 * Holds the CRM module's fixed English texts as constants, used as titles for pads and lists and
 * as the messages of the card and letter code.
 */
namespace Torvozo.CRMApplication.Resources
{
    /// <summary>
    /// The CRM module's texts: titles of its pads and lists, and its messages.
    /// </summary>
    public static class Texts
    {
        public const string B2CCustomers = "Private customers";
        public const string B2CParents = "Parents";
        public const string B2CFamilyMembers = "Family members";
        public const string Orders = "Orders";
        public const string PendingOrders = "Pending orders";
        public const string ProducedOrders = "Produced orders";
        public const string LabelsOrders = "Orders to label";
        public const string CardOfOtherCustomer = "The card belongs to another customer.";
        /// <summary>
        /// {0} is the order's text, or its id when the order was not found.
        /// </summary>
        public const string OrderWithoutCustomer = "The order {0} has no private customer to write to.";
        public const string LetterSubject = "Your order {0}";
        /// <summary>
        /// {0} is the order's text and {1} the address the letter went to.
        /// </summary>
        public const string LetterSent = "The letter for the order {0} was sent to {1}.";
        public const string LetterConfiguration = "Letter configuration";
        public const string LetterConfigurationSaved = "The letter configuration is saved.";
        public const string Letters = "Letters";
        public const string MailingLists = "Mailing lists";
        /// <summary>
        /// {0} is the letters' addresses, joined with a comma and a space.
        /// </summary>
        public const string LetterMailed = "The letter was sent to {0}.";
        public const string NoAddressToWriteTo = "There is no private customer with an e-mail address to write to.";
    }
}
