// Stand-in support for the cash desk's devices: every device stand-in writes what it was asked to do, one
// line each, to a log file whose path comes from the environment variable CASHDESK_DEVICE_LOG (default:
// CashDeskDevices.log beside the assembly), so that a run or a test can read it.
using System;
using System.IO;

namespace CashDeskStandIns
{
    public static class DeviceLog
    {
        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("CASHDESK_DEVICE_LOG");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetDirectoryName(typeof(DeviceLog).Assembly.Location), "CashDeskDevices.log")
                    : path;
            }
        }

        public static void Write(string device, string text)
        {
            File.AppendAllText(FilePath, DateTime.Now.ToString("s") + " " + device + ": " + text + Environment.NewLine);
        }
    }
}
