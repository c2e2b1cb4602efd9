using System;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// The start of the cash desk
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            CashDeskLoader loader = CashDeskLoader.MyInstance;
            loader.RunApplication();
            while (loader.ApplicationMustRestart)
            {
                loader.RunApplication();
            }
            loader.Dispose();
        }
    }
}
