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
            // The main window's search button opens the cash desk's own global search.
            Torvozo.CashDeskPresentationLayer.GlobalSearchWindowManager.Factory = () => new GlobalSearchWindowManager();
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
