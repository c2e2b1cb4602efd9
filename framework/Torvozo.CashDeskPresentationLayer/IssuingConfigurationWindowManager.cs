/*
 * Holds the issuing settings a cash desk uses for its printer and shows them as rows of
 * properties. Scalar settings go through the base's Set with their property name. The choice
 * lists, the per-medium arrays and the printer image are assigned directly and announced through
 * OnPropertyChanged on every assignment. CreateView binds each row to a property name and, for a
 * choice, to the name of the array that supplies the choices; trays are bound through MediaRow
 * objects and print media directly. Once CreateView has run, FinishProcess checks
 * IsIssuingConfigurationValid before it lets OK through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The issuing configuration: the printer (type, port, server or local), the intensities, the options,
    /// the feed positions and the per-tray and per-medium settings. OK is accepted only when
    /// IsIssuingConfigurationValid answers Ok.
    /// </summary>
    public class IssuingConfigurationWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Set only by CreateView. While it is false, FinishProcess accepts any result without
        /// validating, so the manager used only as a frame never blocks closing.
        /// </summary>
        private bool _viewCreated;
        private bool _useLocalPrinter;
        /// <summary>
        /// Starts empty and the setter turns null into empty, so PrinterServer never returns null.
        /// </summary>
        private string _printerServer = string.Empty;
        private int _keycardPrintIntensity;
        private int _keycardEraseIntensity;
        private int _barcodePrintIntensity;
        private bool _ticketSoftEject;
        private bool _readSerialNumberOnly;
        private bool _eraseImprintBeforeIssuing;
        private bool _barcodeInfraredRead;
        private bool _barcodeVerification;
        private bool _batchPrintCut;
        /// <summary>
        /// The Available arrays are the choice lists that CreateView pairs with the selected values
        /// below, e.g. AvailablePrinterPorts with PrinterPort and AvailableFeedPositions with both
        /// feed positions.
        /// </summary>
        private OneToOneRelationStruct[] _availablePrinterTypes;
        private OneToOneRelationStruct[] _availableChips;
        private OneToOneRelationStruct[] _availableFeedPositions;
        private OneToOneRelationStruct[] _availableIssuingMedias;
        private OneToOneRelationStruct[] _availablePrinterPorts;
        private OneToOneRelationStruct _printerType;
        private OneToOneRelationStruct _printerPort;
        private OneToOneRelationStruct _feedPositionsForKeycards;
        private OneToOneRelationStruct _feedPositionsForBarcodes;
        /// <summary>
        /// One entry per tray; CreateView adds a feed-position row for each, and all of them share
        /// AvailableFeedPositions.
        /// </summary>
        private IssuingMediaConfiguration[] _issuingMediaTrayConfigurations;
        /// <summary>
        /// One entry per medium; each gets a print intensity row and an erase intensity row, bound
        /// straight to the entry.
        /// </summary>
        private IssuingMediaPrintConfiguration[] _issuingPrintMedias;
        /// <summary>
        /// Shown under the printer type row; while it is null, the picture box is hidden.
        /// </summary>
        private Image _printerTypeImage;

        public IssuingConfigurationWindowManager()
        {
            TitleText = "Issuing configuration";
            Size = new Size(640, 600);
        }


        public bool UseLocalPrinter
        {
            get { return _useLocalPrinter; }
            set { Set(ref _useLocalPrinter, value, "UseLocalPrinter"); }
        }

        public string PrinterServer
        {
            get { return _printerServer; }
            // Null becomes empty before Set, which keeps the field non-null.
            set { Set(ref _printerServer, value ?? string.Empty, "PrinterServer"); }
        }

        public int KeycardPrintIntensity
        {
            get { return _keycardPrintIntensity; }
            set { Set(ref _keycardPrintIntensity, value, "KeycardPrintIntensity"); }
        }

        public int KeycardEraseIntensity
        {
            get { return _keycardEraseIntensity; }
            set { Set(ref _keycardEraseIntensity, value, "KeycardEraseIntensity"); }
        }

        public int BarcodePrintIntensity
        {
            get { return _barcodePrintIntensity; }
            set { Set(ref _barcodePrintIntensity, value, "BarcodePrintIntensity"); }
        }

        public bool TicketSoftEject
        {
            get { return _ticketSoftEject; }
            set { Set(ref _ticketSoftEject, value, "TicketSoftEject"); }
        }

        public bool ReadSerialNumberOnly
        {
            get { return _readSerialNumberOnly; }
            set { Set(ref _readSerialNumberOnly, value, "ReadSerialNumberOnly"); }
        }

        public bool EraseImprintBeforeIssuing
        {
            get { return _eraseImprintBeforeIssuing; }
            set { Set(ref _eraseImprintBeforeIssuing, value, "EraseImprintBeforeIssuing"); }
        }

        public bool BarcodeInfraredRead
        {
            get { return _barcodeInfraredRead; }
            set { Set(ref _barcodeInfraredRead, value, "BarcodeInfraredRead"); }
        }

        public bool BarcodeVerification
        {
            get { return _barcodeVerification; }
            set { Set(ref _barcodeVerification, value, "BarcodeVerification"); }
        }

        public bool BatchPrintCut
        {
            get { return _batchPrintCut; }
            set { Set(ref _batchPrintCut, value, "BatchPrintCut"); }
        }

        public OneToOneRelationStruct[] AvailablePrinterTypes
        {
            get { return _availablePrinterTypes; }
            // The array properties skip Set and raise PropertyChanged on every assignment, even
            // when the same array is assigned again.
            set { _availablePrinterTypes = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailablePrinterTypes")); }
        }

        public OneToOneRelationStruct[] AvailableChips
        {
            get { return _availableChips; }
            set { _availableChips = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailableChips")); }
        }

        public OneToOneRelationStruct[] AvailableFeedPositions
        {
            get { return _availableFeedPositions; }
            set { _availableFeedPositions = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailableFeedPositions")); }
        }

        public OneToOneRelationStruct[] AvailableIssuingMedias
        {
            get { return _availableIssuingMedias; }
            set { _availableIssuingMedias = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailableIssuingMedias")); }
        }

        public OneToOneRelationStruct[] AvailablePrinterPorts
        {
            get { return _availablePrinterPorts; }
            set { _availablePrinterPorts = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailablePrinterPorts")); }
        }

        public OneToOneRelationStruct PrinterType
        {
            get { return _printerType; }
            set { Set(ref _printerType, value, "PrinterType"); }
        }

        public OneToOneRelationStruct PrinterPort
        {
            get { return _printerPort; }
            set { Set(ref _printerPort, value, "PrinterPort"); }
        }

        public OneToOneRelationStruct FeedPositionsForKeycards
        {
            get { return _feedPositionsForKeycards; }
            set { Set(ref _feedPositionsForKeycards, value, "FeedPositionsForKeycards"); }
        }

        public OneToOneRelationStruct FeedPositionsForBarcodes
        {
            get { return _feedPositionsForBarcodes; }
            set { Set(ref _feedPositionsForBarcodes, value, "FeedPositionsForBarcodes"); }
        }

        public IssuingMediaConfiguration[] IssuingMediaTrayConfigurations
        {
            get { return _issuingMediaTrayConfigurations; }
            set { _issuingMediaTrayConfigurations = value; OnPropertyChanged(new PropertyChangedEventArgs("IssuingMediaTrayConfigurations")); }
        }

        public IssuingMediaPrintConfiguration[] IssuingPrintMedias
        {
            get { return _issuingPrintMedias; }
            set { _issuingPrintMedias = value; OnPropertyChanged(new PropertyChangedEventArgs("IssuingPrintMedias")); }
        }

        public Image PrinterTypeImage
        {
            get { return _printerTypeImage; }
            // Only announced here; the picture box reads the image through the delegate given to
            // it in CreateView.
            set { _printerTypeImage = value; OnPropertyChanged(new PropertyChangedEventArgs("PrinterTypeImage")); }
        }
        /// <summary>Checks the values shown (the program's subclass asks the service).</summary>
        public virtual IssuingConfigurationValidityEnum IsIssuingConfigurationValid()
        {
            // The base always answers Ok, so without an override FinishProcess accepts every OK.
            return IssuingConfigurationValidityEnum.Ok;
        }

        /// <summary>OK of the configuration's own view is checked; the manager as a mere frame (settings level) is not.</summary>
        public override bool FinishProcess()
        {
            // If this manager's own view was never created, or the result is Cancel or anything
            // other than OK, closing is allowed unchanged.
            if (!_viewCreated || DialogResult != DialogResult.OK)
            {
                return true;
            }
            // Only reached with DialogResult OK, so the outcome depends on the validity check
            // alone.
            if (IsIssuingConfigurationValid() == IssuingConfigurationValidityEnum.Ok && DialogResult == DialogResult.OK)
            {
                return true;
            }
            // Example: the view exists, OK is pressed and the check answers anything but Ok.
            // DialogResult is reset to None and false is returned, so the OK is not taken.
            DialogResult = DialogResult.None;
            return false;
        }

        public override Control CreateView()
        {
            // Set before any row is built; from this point on, FinishProcess validates an OK.
            _viewCreated = true;
            // Each Add names a label, the property holding the value and, for a choice, the
            // property holding the list of choices; this manager is the source for all of them.
            PropertyRowsView view = new PropertyRowsView(this);
            view.Add("Printer type", "PrinterType", "AvailablePrinterTypes");
            PictureBox image = new PictureBox();
            image.SizeMode = PictureBoxSizeMode.Zoom;
            image.Height = 48;
            // The delegate copies PrinterTypeImage into the picture box and hides the box while
            // the image is null.
            view.AddControl(string.Empty, image, delegate { image.Image = PrinterTypeImage; image.Visible = PrinterTypeImage != null; });
            // The chips are shown as text built by Join; for example, two chips with the texts A
            // and B read as "A, B".
            view.AddText("Chips", delegate { return Join(AvailableChips); });
            view.Add("Local printer", "UseLocalPrinter");
            // The last argument is a condition that is true only while UseLocalPrinter is false,
            // which ties the server row to the remote case.
            view.Add("Printer server", "PrinterServer", null, delegate { return !UseLocalPrinter; });
            view.Add("Printer port", "PrinterPort", "AvailablePrinterPorts");
            view.Add("Keycard print intensity", "KeycardPrintIntensity");
            view.Add("Keycard erase intensity", "KeycardEraseIntensity");
            view.Add("Barcode print intensity", "BarcodePrintIntensity");
            view.Add("Soft eject of tickets", "TicketSoftEject");
            view.Add("Read the serial number only", "ReadSerialNumberOnly");
            view.Add("Erase the imprint before issuing", "EraseImprintBeforeIssuing");
            view.Add("Read barcodes by infrared", "BarcodeInfraredRead");
            view.Add("Verify barcodes", "BarcodeVerification");
            view.Add("Cut after a batch", "BatchPrintCut");
            // Keycards and barcodes choose from the same AvailableFeedPositions list.
            view.Add("Keycards fed from", "FeedPositionsForKeycards", "AvailableFeedPositions");
            view.Add("Barcodes fed from", "FeedPositionsForBarcodes", "AvailableFeedPositions");
            // A null array adds no rows. The trays and media present when CreateView runs decide
            // which rows exist; later assignments add none.
            if (IssuingMediaTrayConfigurations != null)
            {
                foreach (IssuingMediaConfiguration tray in IssuingMediaTrayConfigurations)
                {
                    // Each tray is wrapped in a MediaRow whose property names match the two names
                    // passed here. The row edits the tray's FeedPositions while offering the
                    // manager's shared list.
                    view.AddFor(tray.IssuingMedia.Text + " fed from", new MediaRow(this, tray), "FeedPositions", "AvailableFeedPositions");
                }
            }
            if (IssuingPrintMedias != null)
            {
                foreach (IssuingMediaPrintConfiguration media in IssuingPrintMedias)
                {
                    // Media entries are bound directly through their PrintIntensity and
                    // EraseIntensity properties, giving two rows per medium.
                    view.AddFor(media.IssuingMedia.Text + " print intensity", media, "PrintIntensity");
                    view.AddFor(media.IssuingMedia.Text + " erase intensity", media, "EraseIntensity");
                }
            }
            return view;
        }

        /// <summary>
        /// Null gives an empty string. Otherwise each item's Text is taken in array order,
        /// separated by a comma and a space.
        /// </summary>
        private static string Join(OneToOneRelationStruct[] items)
        {
            List<string> texts = new List<string>();
            if (items != null)
            {
                foreach (OneToOneRelationStruct item in items)
                {
                    texts.Add(item.Text);
                }
            }
            return string.Join(", ", texts.ToArray());
        }

        /// <summary>A tray's feed position with the choice list of the manager.</summary>
        private sealed class MediaRow
        {
            /// <summary>
            /// The manager is kept so that AvailableFeedPositions is read from it on each access,
            /// which follows later replacements of that array.
            /// </summary>
            private readonly IssuingConfigurationWindowManager _manager;
            private readonly IssuingMediaConfiguration _tray;

            public MediaRow(IssuingConfigurationWindowManager manager, IssuingMediaConfiguration tray)
            {
                _manager = manager;
                _tray = tray;
            }

            public OneToOneRelationStruct FeedPositions
            {
                get { return _tray.FeedPositions; }
                // Writes straight into the tray object, so the change reaches
                // IssuingMediaTrayConfigurations without any change notification from the manager.
                set { _tray.FeedPositions = value; }
            }

            public OneToOneRelationStruct[] AvailableFeedPositions
            {
                get { return _manager.AvailableFeedPositions; }
            }
        }
    }
}
