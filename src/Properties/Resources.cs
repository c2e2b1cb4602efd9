using System.Drawing;

namespace Torvozo.CashDeskApplication.Properties
{
    /// <summary>
    /// The cash desk's own resources.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The coding device maintenance icon (placeholder art).
        /// </summary>
        internal static Icon CoderMaintenance
        {
            get { return TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetIcon("CoderMaintenance"); }
        }

        /// <summary>
        /// The about box page; AboutBoxManager fills in the placeholders.
        /// </summary>
        internal static string AboutBoxContent
        {
            get
            {
                return "<html><body style=\"background-color:#FFFFFF;font-family:sans-serif\">"
                    + "<table><tr><td><img src=\"##ApplicationImage##\"/></td>"
                    + "<td id=\"ApplicationName\"><b>##ApplicationName##</b></td>"
                    + "<td id=\"ApplicationLogo\"><img src=\"##ApplicationLogo##\"/></td></tr></table>"
                    + "<p>##ApplicationVersion##</p><p>##ApplicationCopyright##</p><p>##CopyrightText##</p>"
                    + "</body></html>";
            }
        }
    }
}
