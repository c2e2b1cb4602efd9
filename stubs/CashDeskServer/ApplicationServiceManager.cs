// Stand-in for the back-office server: the application's names, version and art (blank placeholders),
// its rights and help file, software updates (section Application and SoftwareUpdates of the data file),
// and the touch screen right of this station.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.CashDeskServices;

namespace Torvozo.Services
{
    public enum ApplicationFunctionEnum
    {
        Manual,
        ActionPadAllowEmptyListOfData,
        eTickets
    }

    public class ApplicationServiceManager
    {
        private static readonly ApplicationServiceManager _instance = new ApplicationServiceManager();

        public static ApplicationServiceManager MyInstance
        {
            get { return _instance; }
        }

        private static XElement Application
        {
            get { return DataStore.Section("Application"); }
        }

        public string GetApplicationName()
        {
            return BackOfficeData.Attr(Application, "Name") ?? string.Empty;
        }

        public string GetApplicationTitle()
        {
            return BackOfficeData.Attr(Application, "Title") ?? GetApplicationName();
        }

        public string GetApplicationVersion()
        {
            return BackOfficeData.Attr(Application, "Version") ?? string.Empty;
        }

        public string GetApplicationCopyright()
        {
            return BackOfficeData.Attr(Application, "Copyright") ?? string.Empty;
        }

        public string GetCopyrightText()
        {
            return BackOfficeData.Attr(Application, "CopyrightText") ?? string.Empty;
        }

        public Icon GetApplicationIcon()
        {
            return Placeholders.BlankIcon(32);
        }

        public Image GetApplicationLogoBig()
        {
            return Placeholders.BlankBitmap(200, 80);
        }

        public Image GetApplicationLogoSmall()
        {
            return Placeholders.BlankBitmap(100, 40);
        }

        /// <summary>A function of the application is on when the Application section lists it in Functions.</summary>
        public ValidationView GetApplicationRight(ApplicationFunctionEnum function)
        {
            return BackOfficeData.ListHas(Application, "Functions", function.ToString())
                ? new ValidationView(true)
                : new ValidationView(false, "The function " + function + " is not licensed for this cash desk.");
        }

        public ValidationView IsApplicationConfigurationLevelChoiceAllowed()
        {
            return new ValidationView(BackOfficeData.Flag(Application, "ConfigurationLevelChoice"));
        }

        /// <summary>The help file named in the data file, beside the data file.</summary>
        public string GetHelpFilePath(LoginView login)
        {
            string help = BackOfficeData.Attr(Application, "HelpFile");
            return string.IsNullOrEmpty(help) ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DataStore.FilePath)), help);
        }

        public ValidationView IsApplicationSoftwareUpdateAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "SoftwareUpdate");
        }

        /// <summary>True when the server offers a version newer than the installed one.</summary>
        public ValidationView IsApplicationSoftwareUpdateAvailable()
        {
            XElement update = NewestUpdate();
            return update == null
                ? new ValidationView(false)
                : new ValidationView(true, "Version " + BackOfficeData.Attr(update, "Version") + " is available.");
        }

        /// <summary>Installs the newest update: it becomes the application's version.</summary>
        public ValidationView UpdateApplicationSoftware()
        {
            XElement update = NewestUpdate();
            if (update == null)
            {
                return new ValidationView(false, "There is no software update.");
            }
            update.SetAttributeValue("Installed", DateTime.Now.ToString("s"));
            Application.SetAttributeValue("Version", BackOfficeData.Attr(update, "Version"));
            DataStore.Save();
            return new ValidationView(true, "Version " + BackOfficeData.Attr(update, "Version") + " is installed; the program starts again.");
        }

        /// <summary>Notes that the offered updates were declined.</summary>
        public ValidationView DoNotUpdateApplicationSoftware()
        {
            XElement update = NewestUpdate();
            if (update != null)
            {
                update.SetAttributeValue("Declined", DateTime.Now.ToString("s"));
                DataStore.Save();
            }
            return new ValidationView(true);
        }

        private XElement NewestUpdate()
        {
            Version current = ParseVersion(GetApplicationVersion());
            return DataStore.Items("SoftwareUpdates")
                .Where(u => ParseVersion(BackOfficeData.Attr(u, "Version")) > current)
                .OrderByDescending(u => ParseVersion(BackOfficeData.Attr(u, "Version")))
                .FirstOrDefault();
        }

        private static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : new Version(0, 0);
        }
    }

    public class TouchScreenServiceManager
    {
        private static readonly TouchScreenServiceManager _instance = new TouchScreenServiceManager();

        public static TouchScreenServiceManager MyInstance
        {
            get { return _instance; }
        }

        /// <summary>Whether this station has a touch screen (attribute TouchScreen of section Station).</summary>
        public ValidationView GetTouchScreenRight()
        {
            return new ValidationView(BackOfficeData.Flag(DataStore.Section("Station"), "TouchScreen"));
        }
    }
}

namespace Torvozo.Services.Properties
{
    /// <summary>Resources of the general services (none are used by the cash desk).</summary>
    public class Resources
    {
    }
}

namespace Torvozo.CashDeskServices.Properties
{
    /// <summary>Resources of the cash desk services (none are used by the cash desk).</summary>
    public class Resources
    {
    }
}
