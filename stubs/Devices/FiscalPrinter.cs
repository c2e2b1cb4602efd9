// Stand-in for the fiscal printer: it starts on the communication channel it is given (any channel name
// that is not empty), shows its service dialog, and prints lines; each of these is written to the device
// log (CashDeskStandIns.DeviceLog).
using System;

namespace CashDeskStandIns
{
    public static class FiscalPrinter
    {
        private const string _cDevice = "FiscalPrinter";

        public static string Channel { get; private set; }
        public static string DeviceId { get; private set; }

        /// <summary>Starts the printer on the channel; answers null when it runs, else why not.</summary>
        public static string Initialize(string channel, string deviceId)
        {
            if (string.IsNullOrEmpty(channel))
            {
                DeviceLog.Write(_cDevice, "initialise failed: no channel");
                return "The fiscal printer has no communication channel.";
            }
            Channel = channel;
            DeviceId = deviceId;
            DeviceLog.Write(_cDevice, "initialise on " + channel + " device id " + (deviceId ?? string.Empty));
            return null;
        }

        /// <summary>The printer's own service dialog; answers null when it was shown, else why not.</summary>
        public static string ShowServiceDialog(IntPtr ownerWindow)
        {
            if (Channel == null)
            {
                DeviceLog.Write(_cDevice, "service dialog refused: not initialised");
                return "The fiscal printer is not initialised.";
            }
            DeviceLog.Write(_cDevice, "service dialog on " + Channel);
            return null;
        }

        public static void PrintLines(params string[] lines)
        {
            foreach (string line in lines)
            {
                DeviceLog.Write(_cDevice, "print " + line);
            }
        }
    }
}
