/*
 * Builds the HTML shown in the application's About dialog and sets its title and icon from
 * ApplicationServiceManager. The constructor calls GetHtmlContent, which loads an HTML template
 * resource and replaces its placeholder tokens with text escaped by ParseToHtml. The icon and the
 * large logo are written as PNGs to temporary files, and the template receives the file paths.
 * Those paths are kept in _pathsToDelete, and Dispose later deletes the files and disposes the
 * icon, so the files last only as long as this manager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Manages an &quot;About&quot; dialog box.
	/// </summary>
	public class AboutBoxManager : PresentationLayer.AboutBoxManager
	{
		#region Variables

		/// <summary>
		/// Contains all the paths, which have to be deleted at the end of the dialog.
		/// </summary>
		private List<string> _pathsToDelete = new List<string>();

		/// <summary>
		/// The application Icon.
		/// </summary>
		private System.Drawing.Icon _applicationIcon = ApplicationServiceManager.MyInstance.GetApplicationIcon();

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="AboutBoxManager"/> class.
		/// </summary>
		public AboutBoxManager()
		{
			this.TitleIcon = _applicationIcon;
			this.TitleText = ApplicationServiceManager.MyInstance.GetApplicationTitle();

			// GetHtmlContent reads _applicationIcon, which the field initializer has already
			// assigned before this constructor body runs.
			this.HtmlContent = this.GetHtmlContent();
		}		

		#region IDisposable Members

		/// <summary>
		/// Releases the icon and deletes every temporary image file recorded by GetHtmlContent,
		/// then lets the base class release its own resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_applicationIcon != null)
				{
					_applicationIcon.Dispose();
				}

				// A failed delete is ignored, so one locked file does not stop the remaining files
				// from being deleted or base.Dispose from running.
				foreach (string path in _pathsToDelete)
				{
					if (File.Exists(path))
					{
						try
						{
							// Clears attributes such as read-only, which would otherwise make
							// File.Delete fail.
							File.SetAttributes(path, FileAttributes.Normal);
							File.Delete(path);
						}
						catch
						{}
					}
				}
			}

			base.Dispose(disposing);
		}

		#endregion

		/// <summary>
		/// Gets the html content, which will be assigned to the web browser control.
		/// </summary>
		/// <returns></returns>
		private string GetHtmlContent()
		{
			string htmlContent = Properties.Resources.AboutBoxContent;

			// Replace the back ground
			string backgroundColorHex = "#"
				+ TorvoZo.Drawing.Colors.SilverGrey.R.ToString("x").ToUpper()
				+ TorvoZo.Drawing.Colors.SilverGrey.G.ToString("x").ToUpper()
				+ TorvoZo.Drawing.Colors.SilverGrey.B.ToString("x").ToUpper();
			// Every occurrence of #FFFFFF in the template is replaced, not only the page
			// background.
			htmlContent = htmlContent.Replace("#FFFFFF", backgroundColorHex);

			// Replace the application data
			htmlContent = htmlContent.Replace("##ApplicationName##",
				this.ParseToHtml(ApplicationServiceManager.MyInstance.GetApplicationName(), false));

			// Save the image to a temporary file and replace the path with this path
			
            string path = System.IO.Path.GetTempFileName();
            
			// The path is recorded before anything is written because GetTempFileName has already
			// created an empty file there. When the icon is null, the placeholder still receives
			// this empty file's path.
			this._pathsToDelete.Add(path);

			if (_applicationIcon != null)
			{
				using (Bitmap bitmap = _applicationIcon.ToBitmap())
				{
					// Only the height is checked. A 48x48 icon is scaled to 32x32, while a 32-high
					// icon is saved at its own size.
					if (bitmap.Height == 32)
					{
						bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
					}
					else
					{
						using (Bitmap resizedBitmap = new Bitmap(bitmap, new Size(32, 32)))
						{
							resizedBitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
						}
					}
				}
			}

			htmlContent = htmlContent.Replace("##ApplicationImage##", path);

			// Save the image to a temporary file and replace the path with this path
			path = System.IO.Path.GetTempFileName();
			this._pathsToDelete.Add(path);

			// The using block disposes the logo after it has been saved, and it also accepts a
			// null image.
			using (Image image = ApplicationServiceManager.MyInstance.GetApplicationLogoBig())
			{
				if (image != null)
				{
					// With a logo present, the ApplicationName cell is cut out, from its opening
					// tag through the first following </td> inclusive, so the logo takes the
					// name's place. The length is the index of that </td> minus the start index
					// plus 5. The template must contain this cell, because a missing tag makes
					// IndexOf return -1 and Remove would then throw.
					htmlContent = htmlContent.Remove(
						htmlContent.IndexOf("<td id=\"ApplicationName\""),
						htmlContent.IndexOf("</td>",
						htmlContent.IndexOf("<td id=\"ApplicationName\""))
						- htmlContent.IndexOf("<td id=\"ApplicationName\"")
						+ "</td>".Length);

					// An image over either limit is scaled to exactly 342x32 without keeping its
					// aspect ratio. For example, both 400x40 and 100x40 become 342x32, while a
					// 300x30 image is saved unchanged.
					if (image.Height > 32 || image.Width > 342)
					{
						using (Bitmap resizedBitmap = new Bitmap(image, new Size(342, 32)))
						{
							resizedBitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
						}
					}
					else
					{
						image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
					}

					htmlContent = htmlContent.Replace("##ApplicationLogo##", path);
				}
				else
				{
					// Without a logo, the ApplicationLogo cell is removed in the same way, and the
					// application name stays visible.
					htmlContent = htmlContent.Remove(
						htmlContent.IndexOf("<td id=\"ApplicationLogo\""),
						htmlContent.IndexOf("</td>",
						htmlContent.IndexOf("<td id=\"ApplicationLogo\""))
						- htmlContent.IndexOf("<td id=\"ApplicationLogo\"")
						+ "</td>".Length);
				}
			}

			// Replace the version and copyright text
			htmlContent = htmlContent.Replace("##ApplicationVersion##",
				this.ParseToHtml(ApplicationServiceManager.MyInstance.GetApplicationVersion(), false));
			// Each value passes through ParseToHtml with spaces kept, so characters such as < or ©
			// cannot break the markup.
			htmlContent = htmlContent.Replace("##ApplicationCopyright##",
				this.ParseToHtml(ApplicationServiceManager.MyInstance.GetApplicationCopyright(), false));
			htmlContent = htmlContent.Replace("##CopyrightText##",
				this.ParseToHtml(ApplicationServiceManager.MyInstance.GetCopyrightText(), false));
           
			return htmlContent;
		}

		/// <summary>
		/// Returns a HTML representiation of the specified plain text.
		/// </summary>
		/// <param name="input">The plain text.</param>
		/// <param name="withNoBreakingSpaces">If true all spaces are replaced.</param>
		/// <returns>A HTML representiation of the specified plain text. </returns>
		private string ParseToHtml(string input, bool withNoBreakingSpaces)
		{
			// Null or empty input is returned unchanged, so a missing value leaves the placeholder
			// replaced by nothing.
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}

			// The ampersand must be escaped first. If it were escaped later, the entities produced
			// below would be escaped again, turning "<" into "&amp;lt;" instead of "&lt;".
			input = input.Replace("&", "&amp;");

			if (withNoBreakingSpaces)
			{
				// When requested, every ordinary space becomes a non-breaking space. Every call in
				// this class passes false.
				input = input.Replace(" ", "&nbsp;");
			}

			input = input.Replace("\"", "&quot;");
			input = input.Replace("<", "&lt;");
			input = input.Replace(">", "&gt;");
			// Each remaining line maps one Latin-1 or typographic character to its named HTML
			// entity, with one full pass over the string per character. Characters not listed pass
			// through unchanged.
			input = input.Replace("¡", "&iexcl;");
			input = input.Replace("¢", "&cent;");
			input = input.Replace("£", "&pound;");
			input = input.Replace("¤", "&curren;");
			input = input.Replace("¥", "&yen;");
			input = input.Replace("¦", "&brvbar;");
			input = input.Replace("§", "&sect;");
			input = input.Replace("¨", "&uml;");
			input = input.Replace("©", "&copy;");
			input = input.Replace("ª", "&ordf;");
			input = input.Replace("«", "&laquo;");
			input = input.Replace("¬", "&not;");
			input = input.Replace("\u00AD", "&shy;");
			input = input.Replace("®", "&reg;");
			input = input.Replace("¯", "&macr;");
			input = input.Replace("°", "&deg;");
			input = input.Replace("±", "&plusmn;");
			input = input.Replace("²", "&sup2;");
			input = input.Replace("³", "&sup3;");
			input = input.Replace("´", "&acute;");
			input = input.Replace("µ", "&micro;");
			input = input.Replace("¶", "&para;");
			input = input.Replace("·", "&middot;");
			input = input.Replace("¸", "&cedil;");
			input = input.Replace("¹", "&sup1;");
			input = input.Replace("º", "&ordm;");
			input = input.Replace("»", "&raquo;");
			input = input.Replace("¼", "&frac14;");
			input = input.Replace("½", "&frac12;");
			input = input.Replace("¾", "&frac34;");
			input = input.Replace("¿", "&iquest;");
			input = input.Replace("À", "&Agrave;");
			input = input.Replace("Á", "&Aacute;");
			input = input.Replace("Â", "&Acirc;");
			input = input.Replace("Ã", "&Atilde;");
			input = input.Replace("Ä", "&Auml;");
			input = input.Replace("Å", "&Aring;");
			input = input.Replace("Æ", "&AElig;");
			input = input.Replace("Ç", "&Ccedil;");
			input = input.Replace("È", "&Egrave;");
			input = input.Replace("É", "&Eacute;");
			input = input.Replace("Ê", "&Ecirc;");
			input = input.Replace("Ë", "&Euml;");
			input = input.Replace("Ì", "&Igrave;");
			input = input.Replace("Í", "&Iacute;");
			input = input.Replace("Î", "&Icirc;");
			input = input.Replace("Ï", "&Iuml;");
			input = input.Replace("Ð", "&ETH;");
			input = input.Replace("Ñ", "&Ntilde;");
			input = input.Replace("Ò", "&Ograve;");
			input = input.Replace("Ó", "&Oacute;");
			input = input.Replace("Ô", "&Ocirc;");
			input = input.Replace("Õ", "&Otilde;");
			input = input.Replace("Ö", "&Ouml;");
			input = input.Replace("×", "&times;");
			input = input.Replace("Ø", "&Oslash;");
			input = input.Replace("Ù", "&Ugrave;");
			input = input.Replace("Ú", "&Uacute;");
			input = input.Replace("Û", "&Ucirc;");
			input = input.Replace("Ü", "&Uuml;");
			input = input.Replace("Ý", "&Yacute;");
			input = input.Replace("Þ", "&THORN;");
			input = input.Replace("ß", "&szlig;");
			input = input.Replace("à", "&agrave;");
			input = input.Replace("á", "&aacute;");
			input = input.Replace("â", "&acirc;");
			input = input.Replace("ã", "&atilde;");
			input = input.Replace("ä", "&auml;");
			input = input.Replace("å", "&aring;");
			input = input.Replace("æ", "&aelig;");
			input = input.Replace("ç", "&ccedil;");
			input = input.Replace("è", "&egrave;");
			input = input.Replace("é", "&eacute;");
			input = input.Replace("ê", "&ecirc;");
			input = input.Replace("ë", "&euml;");
			input = input.Replace("ì", "&igrave;");
			input = input.Replace("í", "&iacute;");
			input = input.Replace("î", "&icirc;");
			input = input.Replace("ï", "&iuml;");
			input = input.Replace("ð", "&eth;");
			input = input.Replace("ñ", "&ntilde;");
			input = input.Replace("ò", "&ograve;");
			input = input.Replace("ó", "&oacute;");
			input = input.Replace("ô", "&ocirc;");
			input = input.Replace("õ", "&otilde;");
			input = input.Replace("ö", "&ouml;");
			input = input.Replace("÷", "&divide;");
			input = input.Replace("ø", "&oslash;");
			input = input.Replace("ù", "&ugrave;");
			input = input.Replace("ú", "&uacute;");
			input = input.Replace("û", "&ucirc;");
			input = input.Replace("ü", "&uuml;");
			input = input.Replace("ý", "&yacute;");
			input = input.Replace("þ", "&thorn;");
			input = input.Replace("ÿ", "&yuml;");
			input = input.Replace("•", "&bull;");
			input = input.Replace("…", "&hellip;");
			input = input.Replace("™", "&trade;");
			input = input.Replace("€", "&euro;");

			return input;
		}
	}
}
