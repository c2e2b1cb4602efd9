// Stand-in for the cash drawer: it opens when asked and writes that to the device log.
namespace CashDeskStandIns
{
    public static class CashDrawer
    {
        public static int OpenCount { get; private set; }

        public static void Open(string reason)
        {
            OpenCount++;
            DeviceLog.Write("CashDrawer", "open (" + reason + ")");
        }
    }
}
