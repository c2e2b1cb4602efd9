namespace Torvozo.Application.Properties
{
    /// <summary>
    /// The application layer's own texts (messages of HelperClass and the object pads).
    /// </summary>
    public static class Resources
    {
        public const string EMailConfigurationMissing = "No e-mail configuration is set.";
        public const string EMailServerMissing = "The e-mail configuration names no SMTP server.";
        public const string EMailPortInvalid = "The SMTP port of the e-mail configuration is out of range.";
        public const string EMailAddressInvalid = "An e-mail address of the configuration is not well formed.";
        public const string NothingSelected = "Select an entry first.";
        public const string ObjectsFound = "{0} of {1}";
    }
}
