namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// The cash desk's localization data file (copied beside the program; read by LocalizedText).
    /// </summary>
    internal static class MyLocalization
    {
        public static string MdbFileName
        {
            get { return Localization.LocalizationFile.FileName; }
        }
    }
}

namespace Torvozo.CashDeskApplication.Localization
{
    /// <summary>
    /// Name of the localization data file: one "domain&lt;TAB&gt;number&lt;TAB&gt;text" line per text.
    /// </summary>
    internal static class LocalizationFile
    {
        public const string FileName = "CashDeskLocalization.txt";
    }
}
