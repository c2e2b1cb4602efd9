/*
 * Backs the cash-desk dialog for the issuing configuration. The constructor copies an
 * IssuingConfigurationView into the base window's bindable properties and fills its choice lists
 * from IssuingServiceManager, picking the entry that matches the stored id or else the first one.
 * When PrinterType changes, OnPropertyChanged reloads the printer ports for the new type and
 * refreshes the printer image. IsIssuingConfigurationValid writes the entered values back into
 * that same view, asks the service to validate it, and on failure rolls every writable public
 * property back. The GetUpdated methods turn the entered values, tray rows and per-printer rows
 * into view objects, converting feed-position ids into FeedPositionEnum flags through
 * GetFeedPositionFrom. Without a configuration passed to the constructor, only titles and images
 * are set, validation reports Ok and GetUpdatedIssuingConfigurationView returns null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Windows.Forms;

using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Application;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
    ///<summary>Class IssuingConfigurationWindowManager.</summary>
    public class IssuingConfigurationWindowManager 
        : Torvozo.CashDeskPresentationLayer
            .IssuingConfigurationWindowManager
    {
        /// <summary>
        /// Localization domain passed to every FindMessage lookup, so all texts of this window are
        /// read from this one domain.
        /// </summary>
        private const Int32 _cLocalizationDomain = 49;

        /// <summary>
        /// Set only when the constructor is asked for the main-window layout; it stays null
        /// otherwise, and Dispose checks for that.
        /// </summary>
        private Icon _applicationIcon;
        /// <summary>
        /// The icon and the 32x32 bitmap are loaded from the same resource key in the constructor.
        /// The icon becomes the title icon in the non-main layout and the bitmap is always the
        /// definition image; Dispose releases both.
        /// </summary>
        private Icon _defaultIcon;
        private Image _defaultImage;

        /// <summary>
        /// Configuration being edited. The same instance is read by the constructor, overwritten by
        /// IsIssuingConfigurationValid and GetUpdatedIssuingConfigurationView, and returned by the
        /// latter. It may be null, and then most members do nothing.
        /// </summary>
        private readonly IssuingConfigurationView _issuingConfiguration;

        /// <summary>
        /// Every localized text of this window comes through here, read from the application's
        /// localization file in this window's domain.
        /// </summary>
        private static String FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(
                MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
        }

        ///<summary>Initializes a new instance
        ///of the Torvozo.CashDeskApplication.IssuingConfigurationWindowManager class.</summary>
        public IssuingConfigurationWindowManager()
            : this(null, false, null)
        {
        }

        ///<summary>Initializes a new instance
        ///of the Torvozo.CashDeskApplication.IssuingConfigurationWindowManager class.</summary>
        public IssuingConfigurationWindowManager(
            IssuingConfigurationView issuingConfiguration,
            Boolean setMainWindowLayout,
            String additionalInfo)
        {
            _defaultIcon = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance
                .GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CodingUnit-Configuration");

            _defaultImage = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance
                .GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CodingUnit-Configuration", 32, 32);

            // A null right from the touch screen service counts as allowed, so the extension is on
            // unless the service explicitly returns false.
            var touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            UseTouchScreenExtension = ((touchScreenRight == null) || touchScreenRight.Value);

            DefinitionText = FindMessage(LocalizationEnum.DefinitionText);
            DefinitionImage = _defaultImage;

            // In the main-window layout, the application's icon and title go into the title bar
            // and this window's localized title moves into the control header. Otherwise the
            // window shows its own icon and title, and the header starts empty.
            if (setMainWindowLayout)
            {
                _applicationIcon = ApplicationServiceManager.MyInstance.GetApplicationIcon();

                TitleIcon = _applicationIcon;

                TitleText = ApplicationServiceManager.MyInstance.GetApplicationTitle();

                ControlHeader = FindMessage(LocalizationEnum.TitleText);
            }
            else
            {
                TitleIcon = _defaultIcon;
                TitleText = FindMessage(LocalizationEnum.TitleText);

                ControlHeader = String.Empty;
            }

            // With no configuration, as from the parameterless constructor, nothing below runs,
            // leaving only titles, texts and images set.
            _issuingConfiguration = issuingConfiguration;
            if (_issuingConfiguration != null)
            {
                // Extra info is appended to the header in the main layout, formatted with the
                // localized colon concatenation pattern, header first and info second. In the
                // other layout it simply replaces the empty header.
                if (!String.IsNullOrEmpty(additionalInfo))
                {
                    if (setMainWindowLayout)
                    {
                        if (!String.IsNullOrEmpty(additionalInfo))
                        {
                            ControlHeader = String.Format(
                                LocalizedText.StringConcatenationColon, ControlHeader, additionalInfo);
                        }
                    }
                    else
                    {
                        ControlHeader = additionalInfo;
                    }
                }

                // Scalar settings are copied one to one into the bound properties;
                // IsIssuingConfigurationValid writes them back in the other direction.
                UseLocalPrinter = _issuingConfiguration.UseLocalPrinter;
                PrinterServer = _issuingConfiguration.PrinterServer;
                KeycardPrintIntensity = _issuingConfiguration.KeycardPrintIntensity;
                KeycardEraseIntensity = _issuingConfiguration.KeycardEraseIntensity;
                BarcodePrintIntensity = _issuingConfiguration.BarcodePrintIntensity;
                TicketSoftEject = _issuingConfiguration.TicketSoftEject;
                ReadSerialNumberOnly = _issuingConfiguration.ReadSerialNumberOnly;
                EraseImprintBeforeIssuing = _issuingConfiguration.EraseImprintBeforeIssuing;
                BarcodeInfraredRead = _issuingConfiguration.BarcodeInfraredRead;
                BarcodeVerification = _issuingConfiguration.BarcodeVerification;
                BatchPrintCut = _issuingConfiguration.BatchPrintCut;

                // Available local printer types
                ListItemView[] views;
                views = IssuingServiceManager.MyInstance.GetIssuingConfigurationPrinterTypes();
                // The first printer type is the default, and any later type whose Id equals the
                // stored PrinterTypeId replaces it. With types X, Y, Z and a stored Id of Y, the
                // loop selects X, then Y, and keeps Y. With no match, X stays selected.
                if ((views != null) && (views.Length > 0))
                {
                    var printerTypes = new List<OneToOneRelationStruct>();
                    var selected = new OneToOneRelationStruct();
                    foreach (ListItemView v in views)
                    {
                        // Each entry keeps the ListItemView as its related object and displays its
                        // StringRepresentation. Later code reads the Id back from the related
                        // object.
                        var item = new OneToOneRelationStruct(v, v.StringRepresentation);
                        printerTypes.Add(item);
                        if ((selected.RelatedObject == null) || (_issuingConfiguration.PrinterTypeId == v.Id))
                        {
                            selected = item;
                        }
                    }
                    AvailablePrinterTypes = printerTypes.ToArray();
                    PrinterType = selected;
                }
                else
                {
                    // With no printer types the list is cleared and PrinterType gets an empty
                    // entry whose RelatedObject is null. OnPropertyChanged and the getters treat
                    // that as no type selected.
                    AvailablePrinterTypes = null;
                    PrinterType = new OneToOneRelationStruct();
                }

                // Available chip types
                views = IssuingServiceManager.MyInstance.GetIssuingConfigurationChips(_issuingConfiguration);
                // Chips are only listed here; no chip is preselected.
                if ((views != null) && (views.Length > 0))
                {
                    var chips = new List<OneToOneRelationStruct>();
                    foreach (ListItemView v in views)
                    {
                        chips.Add(new OneToOneRelationStruct(v, v.StringRepresentation));
                    }
                    AvailableChips = chips.ToArray();
                }
                else
                {
                    AvailableChips = null;
                }

                // Available feed positions
                ListItemView[] availableFeedPositions =
                    IssuingServiceManager.MyInstance.GetIssuingConfigurationFeedPositions(_issuingConfiguration);
                // The keycard and barcode selections follow the same first-or-match rule as
                // printer types, each compared against its own stored flag value turned into text
                // with ToString. GetFeedPositionFrom later parses the chosen Id back into the
                // enum.
                if ((availableFeedPositions != null) && (availableFeedPositions.Length > 0))
                {
                    var feedPositions = new List<OneToOneRelationStruct>(availableFeedPositions.Length);
                    OneToOneRelationStruct selectedKeycardFeedPosition = new OneToOneRelationStruct();
                    OneToOneRelationStruct selectedBarcodeFeedPosition = new OneToOneRelationStruct();
                    foreach (ListItemView v in availableFeedPositions)
                    {
                        var n = new OneToOneRelationStruct(v, v.StringRepresentation);
                        feedPositions.Add(n);
                        if ((selectedKeycardFeedPosition.RelatedObject == null) ||
                            (_issuingConfiguration.FeedPositionsForKeycards.ToString() == v.Id))
                        {
                            selectedKeycardFeedPosition = n;
                        }
                        if ((selectedBarcodeFeedPosition.RelatedObject == null) ||
                            (_issuingConfiguration.FeedPositionsForBarcodes.ToString() == v.Id))
                        {
                            selectedBarcodeFeedPosition = n;
                        }
                    }
                    // Both keycard and barcode selections point into this one shared array of
                    // entries.
                    AvailableFeedPositions = feedPositions.ToArray();
                    FeedPositionsForKeycards = selectedKeycardFeedPosition;
                    FeedPositionsForBarcodes = selectedBarcodeFeedPosition;
                }
                else
                {
                    AvailableFeedPositions = null;
                    FeedPositionsForKeycards = new OneToOneRelationStruct();
                    FeedPositionsForBarcodes = new OneToOneRelationStruct();
                }

                // Available issuing medias
                var availableIssuingMedias = new Dictionary<String, OneToOneRelationStruct>();
                // Media are indexed by Id so that the tray and printer rows below can map their
                // stored Ids to the same list entries. When the service returns none,
                // AvailableIssuingMedias is not assigned here.
                views = IssuingServiceManager.MyInstance.GetAvailableIssuingMedias(_issuingConfiguration);
                if ((views != null) && (views.Length > 0))
                {
                    var issuingMedias = new List<OneToOneRelationStruct>(views.Length);
                    foreach (ListItemView v in views)
                    {
                        var item = new OneToOneRelationStruct(v, v.StringRepresentation);
                        availableIssuingMedias[v.Id] = item;
                        issuingMedias.Add(item);
                    }
                    AvailableIssuingMedias = issuingMedias.ToArray();
                }

                // Issuing medias per tray
                var issuingMediaTrayConfigurations = _issuingConfiguration.IssuingMediaConfigurations;
                // From here on, views holds the media list fetched above. Tray rows are therefore
                // built only when stored rows, feed positions and media all exist; otherwise the
                // tray table is set to null.
                if ((issuingMediaTrayConfigurations != null) &&
                    (availableFeedPositions != null) && (availableFeedPositions.Length > 0) &&
                    (views != null) && (views.Length > 0))
                {
                    var issuingMediaConfigurations = new List<IssuingMediaConfiguration>(issuingMediaTrayConfigurations.Length);
                    foreach (var u in issuingMediaTrayConfigurations)
                    {
                        var feedPositions = new List<OneToOneRelationStruct>(availableFeedPositions.Length);
                        var selectedFeedPosition = new OneToOneRelationStruct();
                        // Each tray row takes the first feed position by default, replaced by any
                        // later one whose Id equals the row's stored FeedPositions value as text.
                        foreach (ListItemView v in availableFeedPositions)
                        {
                            var n = new OneToOneRelationStruct(v, v.StringRepresentation);
                            feedPositions.Add(n);
                            if ((selectedFeedPosition.RelatedObject == null) ||
                                (u.FeedPositions.ToString() == v.Id))
                            {
                                selectedFeedPosition = n;
                            }
                        }
                        var issuingMediaConfiguration = new IssuingMediaConfiguration();
                        // The row's Id is expected among the media Ids the service returned, since
                        // the Dictionary indexer throws KeyNotFoundException for an unknown key.
                        issuingMediaConfiguration.IssuingMedia =
                            availableIssuingMedias[u.Id];
                        issuingMediaConfiguration.FeedPositions =
                            selectedFeedPosition;
                        issuingMediaConfigurations.Add(issuingMediaConfiguration);
                    }
                    IssuingMediaTrayConfigurations = issuingMediaConfigurations.ToArray();
                }
                else
                {
                    IssuingMediaTrayConfigurations = null;
                }

                // Issuing medias per printer
                var issuingPrintMediaConfigurations = _issuingConfiguration.IssuingMediaPrintConfigurations;
                // Per-printer rows need only stored rows and a non-empty media list. Intensities
                // are copied unchanged, and the media entry is looked up by Id as for trays.
                if ((issuingPrintMediaConfigurations != null) && (views != null) &&
                    (views.Length > 0))
                {
                    var issuingMediaConfigurations = new List<IssuingMediaPrintConfiguration>(issuingPrintMediaConfigurations.Length);
                    foreach (var u in issuingPrintMediaConfigurations)
                    {
                        var issuingMediaConfiguration = new IssuingMediaPrintConfiguration();
                        issuingMediaConfiguration.IssuingMedia =
                            availableIssuingMedias[u.Id];
                        issuingMediaConfiguration.PrintIntensity = u.PrintIntensity;
                        issuingMediaConfiguration.EraseIntensity = u.EraseIntensity;
                        issuingMediaConfigurations.Add(issuingMediaConfiguration);
                    }
                    IssuingPrintMedias = issuingMediaConfigurations.ToArray();
                }
                else
                {
                    IssuingPrintMedias = null;
                }
            }
        }

        /// <summary>
        /// Overridable function to do something when a property of the class has changed.
        /// </summary>
        /// <param name="e">Provides data for the PropertyChanged event.</param>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // A different printer type can offer different ports, so the port list and the printer
            // image are rebuilt whenever PrinterType changes.
            if (e.PropertyName == "PrinterType")
            {
                SettingsLevelEnum level = ((_issuingConfiguration != null)
                    ? _issuingConfiguration.Level : SettingsLevelEnum.NotDefined);

                // A temporary view carries the newly selected type Id to the port query, so the
                // stored configuration is not changed by picking a type. Its level comes from the
                // stored configuration, or NotDefined when there is none.
                var issuingConfiguration = new IssuingConfigurationView(level);
                if (_issuingConfiguration != null)
                {
                    issuingConfiguration.KeycardPrintIntensity = _issuingConfiguration.KeycardPrintIntensity;
                    issuingConfiguration.KeycardEraseIntensity = _issuingConfiguration.KeycardEraseIntensity;
                    issuingConfiguration.BarcodePrintIntensity = _issuingConfiguration.BarcodePrintIntensity;
                    issuingConfiguration.TicketSoftEject = _issuingConfiguration.TicketSoftEject;
                    issuingConfiguration.ReadSerialNumberOnly = _issuingConfiguration.ReadSerialNumberOnly;
                    issuingConfiguration.BarcodeInfraredRead = _issuingConfiguration.BarcodeInfraredRead;
                    issuingConfiguration.BarcodeVerification = _issuingConfiguration.BarcodeVerification;
                    issuingConfiguration.BatchPrintCut = _issuingConfiguration.BatchPrintCut;
                    issuingConfiguration.PrinterTypeId =
                        ((PrinterType.RelatedObject is ListItemView)
                            ? ((ListItemView)PrinterType.RelatedObject).Id : String.Empty);
                }

                ListItemView[] views = IssuingServiceManager.MyInstance.GetIssuingConfigurationPrinterPorts(
                    issuingConfiguration.PrinterTypeId);
                if ((views != null) && (views.Length > 0))
                {
                    var printerPorts = new List<OneToOneRelationStruct>(views.Length);
                    var selected = new OneToOneRelationStruct();
                    foreach (ListItemView v in views)
                    {
                        var item = new OneToOneRelationStruct(v, v.StringRepresentation);
                        printerPorts.Add(item);
                        // The current port is kept when the new type's list still contains its Id.
                        if ((PrinterPort.RelatedObject is ListItemView) &&
                            (((ListItemView)PrinterPort.RelatedObject).Id == v.Id))
                        {
                            selected = item;
                        }
                    }
                    AvailablePrinterPorts = printerPorts.ToArray();

                    if (selected.RelatedObject != null)
                    {
                        PrinterPort = selected;
                    }
                    else if ((AvailablePrinterPorts != null) && (AvailablePrinterPorts.Length > 0))
                    {
                        PrinterPort = new OneToOneRelationStruct();
                        foreach (var v in AvailablePrinterPorts)
                        {
                            if (PrinterPort.RelatedObject == null)
                            {
                                PrinterPort = v;
                            }
                            else if ((v.RelatedObject is ListItemView) &&
                                ((ListItemView)v.RelatedObject).Id == _issuingConfiguration.PrinterPortId)
                            {
                                PrinterPort = v;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // A type without ports leaves no port list and an empty port selection.
                    AvailablePrinterPorts = null;
                    PrinterPort = new OneToOneRelationStruct();
                }

                // The image comes from the selected type's view when it has one; any other
                // selection clears it.
                if ((PrinterType.RelatedObject is BaseView) &&
                    (((BaseView)PrinterType.RelatedObject).Image != null))
                {
                    PrinterTypeImage = ((BaseView)PrinterType.RelatedObject).Image;
                }
                else
                {
                    PrinterTypeImage = null;
                }
            }
        }

        /// <summary>
        /// Releases the resources used by the <see cref="T:System.Windows.Forms.Control" /> and its child
        /// controls and optionally releases the managed resources.
        /// </summary>
        ///
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release
        /// only unmanaged resources.</param>
        protected override void Dispose(Boolean disposing)
        {
            // The graphics objects from the constructor are released only on explicit disposal,
            // and the base class is called afterwards in both cases.
            if (disposing)
            {
                if (_applicationIcon != null)
                {
                    _applicationIcon.Dispose();
                }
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

        ///<summary>Get the validity of the issuing configuration.</summary>
        ///<returns>Validity value of type IssuingConfigurationValidityEnum.</returns>
        public override IssuingConfigurationValidityEnum IsIssuingConfigurationValid()
        {
            // Without a configuration passed to the constructor, there is nothing to validate.
            if (_issuingConfiguration == null)
            {
                return IssuingConfigurationValidityEnum.Ok;
            }

            // The previous cursor is saved so it can be restored after the wait cursor has been
            // shown during the service call.
            var currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            // Snapshot of every public instance property of the configuration, taken before the
            // object is overwritten, so that a failed validation can put the original values back.
            var defaultValues = new Dictionary<PropertyInfo, Object>();
            PropertyInfo[] propertyInfos = _issuingConfiguration.GetType().GetProperties(
                BindingFlags.Instance | BindingFlags.Public);
            if ((propertyInfos != null) && (propertyInfos.Length > 0))
            {
                foreach (PropertyInfo pi in propertyInfos)
                {
                    defaultValues[pi] = pi.GetValue(_issuingConfiguration, null);
                }
            }

            // Entered values go into the stored configuration itself because that object is what
            // the service validates. A missing type or port selection becomes an empty Id here.
            _issuingConfiguration.UseLocalPrinter = UseLocalPrinter;
            if (PrinterType.RelatedObject is ListItemView)
            {
                _issuingConfiguration.PrinterTypeId = ((ListItemView)PrinterType.RelatedObject).Id;
            }
            else
            {
                _issuingConfiguration.PrinterTypeId = String.Empty;
            }
            if (PrinterPort.RelatedObject is ListItemView)
            {
                _issuingConfiguration.PrinterPortId = ((ListItemView)PrinterPort.RelatedObject).Id;
            }
            else
            {
                _issuingConfiguration.PrinterPortId = String.Empty;
            }
            _issuingConfiguration.PrinterServer = PrinterServer;
            _issuingConfiguration.KeycardPrintIntensity = KeycardPrintIntensity;
            _issuingConfiguration.KeycardEraseIntensity = KeycardEraseIntensity;
            _issuingConfiguration.BarcodePrintIntensity = BarcodePrintIntensity;
            _issuingConfiguration.TicketSoftEject = TicketSoftEject;
            _issuingConfiguration.ReadSerialNumberOnly = ReadSerialNumberOnly;
            _issuingConfiguration.EraseImprintBeforeIssuing = EraseImprintBeforeIssuing;
            _issuingConfiguration.BarcodeInfraredRead = BarcodeInfraredRead;
            _issuingConfiguration.BarcodeVerification = BarcodeVerification;
            _issuingConfiguration.BatchPrintCut = BatchPrintCut;
            // Selected feed-position entries are converted back into FeedPositionEnum flags before
            // validation.
            _issuingConfiguration.FeedPositionsForBarcodes =
                GetFeedPositionFrom(FeedPositionsForBarcodes.RelatedObject);
            _issuingConfiguration.FeedPositionsForKeycards =
                GetFeedPositionFrom(FeedPositionsForKeycards.RelatedObject);

            // A null result is treated like Ok and falls through to the final return.
            var view = IssuingServiceManager.MyInstance.ValidateIssuingConfiguration(_issuingConfiguration);
            if ((view != null) && (view.Value != IssuingConfigurationValidationValueEnum.Ok))
            {
                // On failure each writable property is set back to its snapshot value, leaving the
                // configuration as it was before this call.
                if ((propertyInfos != null) && (propertyInfos.Length > 0))
                {
                    foreach (PropertyInfo pi in propertyInfos)
                    {
                        if (pi.CanWrite)
                        {
                            pi.SetValue(_issuingConfiguration, defaultValues[pi], null);
                        }
                    }
                }

                // A failed validation sets the dialog result to Cancel before any message is
                // shown.
                DialogResult = DialogResult.Cancel;
                if (!String.IsNullOrEmpty(view.Message))
                {
                    var args = Torvozo.Application.HelperClass.GetStandardMessageBoxEventArgs(
                        view.Message, String.Empty);
                    args.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Hand;
                    args.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.Ok;
                    // The normal cursor is shown while the message box is open, and the saved
                    // cursor is restored afterwards.
                    this.Cursor = Cursors.Default;
                    PresentationLayerHelper.ShowStandardMessageBox(this, args);
                    this.Cursor = currentCursor;
                }

                // Each failure value maps to the validity value of the same name; any other non-Ok
                // value is reported as Ok.
                switch (view.Value)
                {
                    case IssuingConfigurationValidationValueEnum.Invalid:
                        return IssuingConfigurationValidityEnum.Invalid;

                    case IssuingConfigurationValidationValueEnum.PrinterTypeUnsupported:
                        return IssuingConfigurationValidityEnum.PrinterTypeUnsupported;

                    case IssuingConfigurationValidationValueEnum.PrinterPortNotAvailable:
                        return IssuingConfigurationValidityEnum.PrinterPortNotAvailable;

                    case IssuingConfigurationValidationValueEnum.CustomerChipUnavailable:
                        return IssuingConfigurationValidityEnum.CustomerChipUnavailable;

                    case IssuingConfigurationValidationValueEnum.NoUsablePrintLocationAvailable:
                        return IssuingConfigurationValidityEnum.NoUsablePrintLocationAvailable;

                    default:
                        return IssuingConfigurationValidityEnum.Ok;
                }
            }
            
            // Reached when validation passed or the service returned no result; the entered values
            // stay in the configuration.
            this.Cursor = currentCursor;
            return IssuingConfigurationValidityEnum.Ok;
        }

        ///<summary>Get the entered and possibly updated issuing configurations.</summary>
        ///<returns>IssuingConfigurationView.</returns>
        public IssuingConfigurationView GetUpdatedIssuingConfigurationView()
        {
            // Without a configuration there is nothing to update or return.
            if (_issuingConfiguration == null)
            {
                return null;
            }

            // Writes the edited values into the stored configuration and returns that same
            // instance. A missing type or port selection becomes null here, whereas validation
            // uses an empty string. UseLocalPrinter and PrinterServer are not written by this
            // method.
            _issuingConfiguration.PrinterTypeId =
                (PrinterType.RelatedObject is ListItemView)
                    ? ((ListItemView)PrinterType.RelatedObject).Id : null;
            _issuingConfiguration.PrinterPortId =
                (PrinterPort.RelatedObject is ListItemView)
                    ? ((ListItemView)PrinterPort.RelatedObject).Id : null;
            _issuingConfiguration.KeycardPrintIntensity = KeycardPrintIntensity;
            _issuingConfiguration.KeycardEraseIntensity = KeycardEraseIntensity;
            _issuingConfiguration.BarcodePrintIntensity = BarcodePrintIntensity;
            _issuingConfiguration.TicketSoftEject = TicketSoftEject;
            _issuingConfiguration.ReadSerialNumberOnly = ReadSerialNumberOnly;
            _issuingConfiguration.EraseImprintBeforeIssuing = EraseImprintBeforeIssuing;
            _issuingConfiguration.BarcodeInfraredRead = BarcodeInfraredRead;
            _issuingConfiguration.BarcodeVerification = BarcodeVerification;
            _issuingConfiguration.BatchPrintCut = BatchPrintCut;
            _issuingConfiguration.FeedPositionsForKeycards =
                GetFeedPositionFrom(FeedPositionsForKeycards.RelatedObject);
            _issuingConfiguration.FeedPositionsForBarcodes =
                GetFeedPositionFrom(FeedPositionsForBarcodes.RelatedObject);

            return _issuingConfiguration;
        }

        ///<summary>Gets the issuing configurations per tray.</summary>
        ///<returns>Array of IssuingMediaConfigurationView.</returns>
        public IssuingMediaConfigurationView[] GetUpdatedIssuingMediaConfigurations()
        {
            // Returns one element per tray row, in the same order. A row whose media is not a
            // ListItemView yields a null element rather than being dropped.
            if (IssuingMediaTrayConfigurations == null)
            {
                return null;
            }

            var list = new List<IssuingMediaConfigurationView>(
                IssuingMediaTrayConfigurations.Length);

            foreach (var iss in IssuingMediaTrayConfigurations)
            {
                list.Add(GetIssuingMediaViewFrom(iss));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Builds the tray view from the media entry's Id and text, with the row's feed position
        /// parsed back into flags.
        /// </summary>
        private IssuingMediaConfigurationView GetIssuingMediaViewFrom(
            Torvozo.CashDeskPresentationLayer.IssuingMediaConfiguration issuingMediaConfig)
        {
            if ((issuingMediaConfig == null) ||
                !(issuingMediaConfig.IssuingMedia.RelatedObject is ListItemView))
            {
                return null;
            }

            var lv = ((ListItemView)issuingMediaConfig.IssuingMedia.RelatedObject);
            return new IssuingMediaConfigurationView(lv.Id, lv.StringRepresentation)
            {
                FeedPositions = GetFeedPositionFrom(
                    issuingMediaConfig.FeedPositions.RelatedObject)
            };
        }

        /// <summary>
        /// A feed-position Id holds one or more enum values as text, separated by commas. Each part
        /// is parsed and combined with bitwise OR, so an Id naming two positions yields both flags
        /// set. A single part that fails to parse, or an object that is not a ListItemView, gives
        /// NotDefined.
        /// </summary>
        private Torvozo.CashDeskServices.FeedPositionEnum GetFeedPositionFrom(Object obj)
        {
            if (obj is ListItemView)
            {
                FeedPositionEnum feedPosition = FeedPositionEnum.NotDefined;
                String[] strs = ((ListItemView)obj).Id.Split(',');
                FeedPositionEnum fp;
                foreach (var s in strs)
                {
                    if (!EnumHelper.EnumTryParse<FeedPositionEnum>(s, out fp))
                    {
                        return FeedPositionEnum.NotDefined;
                    }

                    feedPosition |= fp;
                }

                return feedPosition;
            }

            return FeedPositionEnum.NotDefined;
        }

        /// <summary>
        /// Gets the issuing configurations per printer.
        /// </summary>
        ///
        /// <returns>
        /// Array of IssuingMediaPrintConfigurationView.
        /// </returns>
        public IssuingMediaPrintConfigurationView[] GetUpdatedIssuingPrintMediaConfigurations()
        {
            // Same shape as the tray getter: one element per printer row, and null for a row whose
            // media is not a ListItemView.
            if (IssuingPrintMedias == null)
            {
                return null;
            }

            var list = new List<IssuingMediaPrintConfigurationView>(
                IssuingPrintMedias.Length);

            foreach (var iss in IssuingPrintMedias)
            {
                list.Add(GetIssuingMediaPrintViewFrom(iss));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Copies the row's print and erase intensities unchanged into a new view keyed by the
        /// media's Id and text.
        /// </summary>
        private IssuingMediaPrintConfigurationView GetIssuingMediaPrintViewFrom(
            Torvozo.CashDeskPresentationLayer.IssuingMediaPrintConfiguration issuingMediaConfig)
        {
            if ((issuingMediaConfig == null) ||
                !(issuingMediaConfig.IssuingMedia.RelatedObject is ListItemView))
            {
                return null;
            }

            var lv = ((ListItemView)issuingMediaConfig.IssuingMedia.RelatedObject);
            return new IssuingMediaPrintConfigurationView(lv.Id, lv.StringRepresentation)
            {
                PrintIntensity = issuingMediaConfig.PrintIntensity,
                EraseIntensity = issuingMediaConfig.EraseIntensity
            };
        }

        /// <summary>
        /// FindMessage casts these members to int, so TitleText reads text 0 and DefinitionText
        /// text 1 of the domain. Reordering the members changes which texts appear.
        /// </summary>
        private enum LocalizationEnum
        {
            TitleText,
            DefinitionText
        }
    }
}
