// Stand-in for the coding device (card reader/encoder and ticket printer of the cash desk): it reads the
// carrier id that its setting says lies on the reader (environment variable CASHDESK_READER_CARRIER, else the
// attribute ReaderCarrier of the data file's section CodingDevice; a scan likewise from CASHDESK_SCANNED_CARRIER
// or ScannedCarrier), encodes and ejects carriers (the server writes them into the store), prints tickets as
// lines of its log, warms up, reports its serial number and firmware version and updates its firmware.
// Everything it is asked to do is written to the device log (CashDeskStandIns.DeviceLog).
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace CashDeskStandIns
{
    public static class CodingDevice
    {
        private const string _cDevice = "CodingDevice";
        private static DateTime? _warmUpStart;
        private static int _firmwareProgress;
        private static bool _thermoHeadDirty;

        private static XElement Settings
        {
            get { return DataStore.Section("CodingDevice"); }
        }

        private static string Setting(string name, string fallback)
        {
            XAttribute attribute = Settings.Attribute(name);
            return attribute == null || string.IsNullOrEmpty(attribute.Value) ? fallback : attribute.Value;
        }

        public static string SerialNumber
        {
            get { return Setting("SerialNumber", string.Empty); }
        }

        public static string FirmwareVersion
        {
            get { return Setting("FirmwareVersion", string.Empty); }
        }

        /// <summary>What the device has, as the names of the server's capability flags (e.g. "HasThermoHead,HasFirmware").</summary>
        public static string Capabilities
        {
            get { return Setting("Capabilities", string.Empty); }
        }

        /// <summary>The id of the carrier lying on the reader, or null when the reader is empty.</summary>
        public static string ReadCarrier()
        {
            string id = ReaderCarrier;
            DeviceLog.Write(_cDevice, id == null ? "read: no carrier on the reader" : "read carrier " + id);
            return id;
        }

        private static string ReaderCarrier
        {
            get
            {
                string id = Environment.GetEnvironmentVariable("CASHDESK_READER_CARRIER");
                return string.IsNullOrEmpty(id) ? Setting("ReaderCarrier", null) : id;
            }
        }

        /// <summary>The code the scanner last read, or null.</summary>
        public static string ReadScannedCode()
        {
            string id = Environment.GetEnvironmentVariable("CASHDESK_SCANNED_CARRIER");
            if (string.IsNullOrEmpty(id))
            {
                id = Setting("ScannedCarrier", null);
            }
            DeviceLog.Write(_cDevice, id == null ? "scan: nothing scanned" : "scanned " + id);
            return id;
        }

        /// <summary>Puts a carrier on the reader (manual feed) or takes it away (null).</summary>
        public static void PlaceCarrier(string id)
        {
            Settings.SetAttributeValue("ReaderCarrier", string.IsNullOrEmpty(id) ? null : id);
            DataStore.Save();
        }

        public static void Encode(string carrierId, string what)
        {
            DeviceLog.Write(_cDevice, "encode " + carrierId + ": " + what);
            _thermoHeadDirty = true;
        }

        /// <summary>Ejects the carrier on the reader (if any); the reader is empty afterwards unless the environment says otherwise.</summary>
        public static void Eject()
        {
            Eject(ReaderCarrier);
        }

        /// <summary>Ejects a carrier just encoded (from the stock or from the reader).</summary>
        public static void Eject(string id)
        {
            DeviceLog.Write(_cDevice, string.IsNullOrEmpty(id) ? "eject (reader empty)" : "eject carrier " + id);
            if (!string.IsNullOrEmpty(id) && id == Setting("ReaderCarrier", null))
            {
                PlaceCarrier(null);
            }
        }

        public static void PrintTicket(string carrierId, string text)
        {
            DeviceLog.Write(_cDevice, "print ticket " + carrierId + ": " + text);
            _thermoHeadDirty = true;
        }

        /// <summary>True once the print head is warm; the first call starts warming up (WarmUpSeconds of the settings).</summary>
        public static bool IsWarm
        {
            get { return WarmingUpPercent >= 100; }
        }

        public static int WarmingUpPercent
        {
            get
            {
                double seconds;
                if (!double.TryParse(Setting("WarmUpSeconds", "0"), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out seconds) || seconds <= 0)
                {
                    return 100;
                }
                if (_warmUpStart == null)
                {
                    _warmUpStart = DateTime.Now;
                    DeviceLog.Write(_cDevice, "warming up");
                }
                int percent = (int)Math.Min(100, (DateTime.Now - _warmUpStart.Value).TotalSeconds * 100 / seconds);
                return percent;
            }
        }

        public static string CleanThermoHead()
        {
            DeviceLog.Write(_cDevice, "clean thermo head");
            _thermoHeadDirty = false;
            return null;
        }

        /// <summary>Prints a test pattern; returns null when the head is fine, else what is wrong.</summary>
        public static string TestThermoHead()
        {
            bool dirty = _thermoHeadDirty;
            DeviceLog.Write(_cDevice, "test thermo head: " + (dirty ? "dirty" : "clean"));
            DeviceLog.Write(_cDevice, "print test page ||||||||||||||||||||||||");
            return dirty ? "The thermo head needs cleaning." : null;
        }

        public static int FirmwareUpdateProgress
        {
            get { return _firmwareProgress; }
        }

        /// <summary>Flashes the file in steps (progress in FirmwareUpdateProgress), then reports the new version; null when done, else the reason.</summary>
        public static string UpdateFirmware(string fileName, string version)
        {
            if (!File.Exists(fileName))
            {
                return "The firmware file " + fileName + " does not exist.";
            }
            DeviceLog.Write(_cDevice, "firmware update from " + fileName + " to version " + version);
            long length = new FileInfo(fileName).Length;
            for (int step = 0; step <= 10; step++)
            {
                _firmwareProgress = step * 10;
                Thread.Sleep(length > 0 ? 200 : 50);
            }
            Settings.SetAttributeValue("FirmwareVersion", version);
            DataStore.Save();
            DeviceLog.Write(_cDevice, "firmware version " + version);
            _warmUpStart = null;
            return null;
        }
    }
}
