// Stand-in for the customer display (two lines of 20 characters): it starts on a communication channel,
// shows lines cut to its width and is closed; each of these is written to the device log
// (CashDeskStandIns.DeviceLog).
namespace CashDeskStandIns
{
    public static class CustomerDisplay
    {
        private const string _cDevice = "CustomerDisplay";

        public const int Width = 20;

        public static string Channel { get; private set; }
        public static string Line1 { get; private set; }
        public static string Line2 { get; private set; }

        /// <summary>Starts the display of the type on the channel; answers null when it runs, else why not.</summary>
        public static string Initialize(string displayType, string channel)
        {
            if (string.IsNullOrEmpty(channel))
            {
                DeviceLog.Write(_cDevice, "initialise failed: no channel");
                return "The customer display has no communication channel.";
            }
            Channel = channel;
            DeviceLog.Write(_cDevice, "initialise " + displayType + " on " + channel);
            return null;
        }

        public static void ShowLines(string line1, string line2)
        {
            if (Channel == null)
            {
                return;
            }
            Line1 = Cut(line1);
            Line2 = Cut(line2);
            DeviceLog.Write(_cDevice, "show [" + Line1 + "] [" + Line2 + "]");
        }

        public static void Close()
        {
            if (Channel != null)
            {
                DeviceLog.Write(_cDevice, "close " + Channel);
            }
            Channel = null;
        }

        private static string Cut(string line)
        {
            line = line ?? string.Empty;
            return line.Length > Width ? line.Substring(0, Width) : line;
        }
    }
}
