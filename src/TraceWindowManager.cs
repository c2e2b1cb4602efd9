/*
 * Shows a login's trace in a secondary window and lets the operator clear it or send it by e-mail.
 * The trace path comes from TraceServiceManager and is cached in FilePath until ClearTraceData
 * marks it stale. Sending reads the e-mail configuration, packs the trace bytes and its HTML file
 * into gzip files in the temp folder, mails them to the feedback address, reports the outcome in a
 * message box, then deletes the temporary files before calling the base implementation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Torvozo.Application;
using TorvoZo.Resources;
using TorvoZo.Resources.CashDeskServices;
using Torvozo.PresentationLayer;
using System.Runtime.CompilerServices;

namespace Torvozo.CashDeskApplication
{	
	public class TraceWindowManager : CashDeskPresentationLayer.TraceWindowManager
	{
		#region Private const

		private const int _cLocalizationDomain = 54;

		#endregion

		#region Private enum

		private enum LocalizationEnum : int
		{
	
			TitleText,
			DefinitionText,
			TraceFileSentOKTitle,
			TraceFileSentOKMessage,
			EMailSubject,
			FeedbackConfigurationIsWrong
		}
		/// <summary>
		/// The entry number is the enum member's ordinal in domain 54, so TraceFileSentOKTitle is
		/// entry 2; the enum order must match the localization file.
		/// </summary>
		private static string FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		#endregion

		#region Private fields

        private Torvozo.CashDeskServices.LoginView _login;

		/// <summary>
		/// Default icon used in image less constructor.
		/// </summary>
		private Icon _defaultIcon = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Objects.Trace", 32, 32);
		private Image _defaultImage = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Objects.Trace", 32, 32);
		#endregion

		#region Public constructors

		public TraceWindowManager(Torvozo.CashDeskServices.LoginView login)
		{
			ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.TransparentGlassWholeBackgroundLayer;
            _login = login;
			
			//Setting the right for the touch screen
			ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
			// The touch screen extension is used when the service returns no right at all or a
			// right whose Value is true.
			UseTouchScreenExtension = touchScreenRight == null || touchScreenRight.Value;

			TitleIcon = _defaultIcon;
			TitleText = FindMessage(LocalizationEnum.TitleText);
			ControlHeader = string.Empty;
			DefinitionText = FindMessage(LocalizationEnum.DefinitionText);
			DefinitionImage = _defaultImage;
		}

		#endregion

		#region Properties

		
		private string _filePath = string.Empty;
		private bool _updateNeeded = true;
		/// <summary>
		/// The file path from where the trace file can be loaded
		/// </summary>
		public override string FilePath
		{
			get
			{
				// The path is fetched again while the cached one is empty, so an empty answer from
				// the service causes a new request on every read, and also after ClearTraceData
				// has set the update flag.
				if (String.IsNullOrEmpty(_filePath) || _updateNeeded)
				{
					_filePath = TraceServiceManager.MyInstance.GetTraceFilePathInHtml(_login);
					_updateNeeded = false;
				}

				return _filePath;
			}
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Standard Dispose method.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{   
			if (disposing)
			{
				if (_defaultIcon != null)
				{
					_defaultIcon.Dispose();
				}
				if (_defaultImage != null)
				{
					_defaultImage.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Clears the trace.
		/// </summary>
		public override void ClearTraceData()
		{
			TraceServiceManager.MyInstance.ClearTraceData(_login);
			// Makes the next FilePath read ask the service again instead of returning the cached
			// path.
			_updateNeeded = true;
		}

		/// <summary>
		/// Send trace by mail
		/// </summary>
		public override void SendTraceByMail()
		{
		    var eMailConfiguration = EMailServiceManager.MyInstance.GetEMailConfiguration();
            var eMailConfigurationValidation = Torvozo.Application.HelperClass.ValidateEMailConfiguration(eMailConfiguration);
            // A null validation result lets sending continue; only an explicit false stops it,
            // after the validation message is shown.
            if (eMailConfigurationValidation != null && !eMailConfigurationValidation.Value)
            {
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, eMailConfigurationValidation);
                return;
            }
            // Even with a valid configuration, a missing feedback address leaves no recipient, so
            // a warning is shown and nothing is sent.
            if (eMailConfiguration == null || String.IsNullOrEmpty(eMailConfiguration.FeedbackEMailAddress))
			{
				Torvozo.Application.HelperClass.ShowWarningMessageBox(this,FindMessage(LocalizationEnum.FeedbackConfigurationIsWrong),null);
				return;
			}   
		    if (eMailConfiguration != null)
            {   
                string[] filePath = null;
				try
				{
				    var eMail = new EMailView
				    {
				        DisplayNameFrom = ApplicationServiceManager.MyInstance.GetApplicationName(),
				        AddressTo = eMailConfiguration.FeedbackEMailAddress,
				        Body = TraceServiceManager.MyInstance.GetEMailBody(_login),
				        Subject = FindMessage(LocalizationEnum.EMailSubject),
				        IsBodyHtml = false,
				        Attachments = GetCompressedFilePaths()
				    };
                    // Copied to the variable declared before the try so that the finally block can
                    // delete the temporary gzip files whether sending succeeded or threw.
                    filePath = eMail.Attachments;
                    EMailServiceManager.MyInstance.SendEMail(eMailConfiguration, eMail);

                    var infoMessageArgs = Torvozo.Application.HelperClass.GetStandardMessageBoxEventArgs(FindMessage(LocalizationEnum.TraceFileSentOKMessage), String.Empty);
					infoMessageArgs.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Information;
					infoMessageArgs.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.Ok;
					infoMessageArgs.Parameters.Caption = FindMessage(LocalizationEnum.TraceFileSentOKTitle);
					PresentationLayerHelper.ShowStandardMessageBox(this, infoMessageArgs);
				}
				catch(Exception exception)
				{
					// Any failure while building, sending or confirming the mail is logged and its
					// message shown in an error box, so the exception does not leave this method.
					PresentationLayerHelper.WriteException(exception);
                    var errorMessageArgs = Torvozo.Application.HelperClass.GetStandardMessageBoxEventArgs(exception.Message, String.Empty);
					errorMessageArgs.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Error;
					errorMessageArgs.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.Ok;
					errorMessageArgs.Parameters.Caption = FindMessage(LocalizationEnum.TraceFileSentOKTitle);
					PresentationLayerHelper.ShowStandardMessageBox(this, errorMessageArgs);
				}
				finally
				{
					if(filePath != null && filePath.Length > 0)
					{
						foreach (var compressed in filePath)
						{
							if (File.Exists(compressed))
							{
								try
								{
									// Attributes are reset to Normal first so a read-only file can
									// still be deleted; deletion errors are swallowed so they do
									// not replace the outcome already shown.
									File.SetAttributes(compressed, FileAttributes.Normal);
									File.Delete(compressed);
								}
								catch
								{
								}
							}
						}
					}
				}
			}
			// Reached after every send attempt, successful or not, but not after either early
			// return above.
			base.SendTraceByMail();
		}

		private string[] GetCompressedFilePaths()
		{
			// Two sources are packed: the byte content from the service and the HTML file at the
			// service's trace path, if that file exists. Null is returned when neither is
			// available, and each present source becomes one attachment.
			var xmlFileInBytes = TraceServiceManager.MyInstance.GetTraceFileInBytes(_login);
			byte[] htmlFileInBytes = null;
			var filePath = TraceServiceManager.MyInstance.GetTraceFilePathInHtml(_login);
			if(!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
			{
				htmlFileInBytes = File.ReadAllBytes(filePath);
			}

			if(xmlFileInBytes == null && htmlFileInBytes == null)
			{
				return null;
			}

            var compressedFilePaths = new List<String>(2);
			if(xmlFileInBytes != null)
			{
				// Path.ChangeExtension on TraceFile with log.gz yields TraceFile.log.gz in the
				// temp folder; the name is fixed, so FileMode.Create overwrites any file left by
				// an earlier send.
				var xmlCompressedFilePath = Path.Combine(Path.GetTempPath(), "TraceFile");
				xmlCompressedFilePath = Path.ChangeExtension(xmlCompressedFilePath, "log.gz");
				compressedFilePaths.Add(xmlCompressedFilePath);
				using (var fileStream = new FileStream(xmlCompressedFilePath, FileMode.Create))
				{
					using (var zipStream = new GZipStream(fileStream, CompressionMode.Compress))
					{
						zipStream.Write(xmlFileInBytes, 0, xmlFileInBytes.Length);
						// Closing the gzip stream writes the remaining compressed data and trailer
						// before the outer using closes the file stream.
						zipStream.Close();
					}
				}
			}
			
			if(htmlFileInBytes != null)
			{
				var htmlCompressedFilePath = Path.Combine(Path.GetTempPath(), "TraceFileInHtml");
				// Produces TraceFileInHtml.html.gz in the same folder, overwritten on each call
				// like the first file.
				htmlCompressedFilePath = Path.ChangeExtension(htmlCompressedFilePath, "html.gz");
				compressedFilePaths.Add(htmlCompressedFilePath);
				using (var fileStream = new FileStream(htmlCompressedFilePath, FileMode.Create))
				{
					using (var zipStream = new GZipStream(fileStream, CompressionMode.Compress))
					{
						zipStream.Write(htmlFileInBytes, 0, htmlFileInBytes.Length);
						zipStream.Close();
					}
				}
			}

			return compressedFilePaths.ToArray();
		}
		#endregion

	}
}
