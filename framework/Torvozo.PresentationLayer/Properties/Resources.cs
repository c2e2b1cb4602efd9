/*
 * Holds the fixed English texts used by the presentation layer's views: button captions, labels of
 * the mail settings fields and the messages shown when those fields are wrong.
 */
namespace Torvozo.PresentationLayer.Properties
{
    /// <summary>
    /// The presentation layer's own texts (button and field labels of its views).
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Being constants, these texts are compiled into every assembly that uses them, so
        /// changing one needs those assemblies rebuilt.
        /// </summary>
        public const string Accept = "Accept";
        public const string ApplyToAll = "Apply to all";
        public const string Back = "< Back";
        public const string Cancel = "Cancel";
        public const string Finish = "Finish";
        public const string FinishAll = "Finish all";
        public const string Next = "Next >";
        public const string Skip = "Skip";
        public const string ShipperAddress = "Shipper address";
        public const string SMTPServerAddress = "SMTP server";
        public const string SMTPPortNumber = "SMTP port";
        public const string Login = "Login";
        public const string Password = "Password";
        public const string UseSSLEncryption = "Use SSL encryption";
        public const string FeedbackEMailAddress = "Feedback address";
        public const string SMTPServerAddressMissing = "The SMTP server is missing.";
        /// <summary>
        /// 1 to 65535 is the range of a TCP port number.
        /// </summary>
        public const string SMTPPortNumberInvalid = "The SMTP port must be from 1 to 65535.";
        public const string ShipperAddressInvalid = "The shipper address is not a valid e-mail address.";
        public const string FeedbackEMailAddressInvalid = "The feedback address is not a valid e-mail address.";
        public const string Filter = "Filter";
        public const string Details = "Details";
        public const string Previous = "< Previous";
        /// <summary>
        /// Same text as Next.
        /// </summary>
        public const string NextItem = "Next >";
    }
}
