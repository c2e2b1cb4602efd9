using System;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The request of the data-carrier window: the window's manager, the manager that owns the reading
    /// (it shows the choice of reading medium) and the medium to read with. The window reads the carrier
    /// with LoadDataCarrierInformation(Owner, Medium) when it opens.
    /// </summary>
    public class DataCarrierViewWindowEventArgs : EventArgs
    {
        public DataCarrierViewWindowEventArgs(DataCarrierViewWindowManager dataCarrierViewWindowManager, IWindowManager owner, DataCarrierLoadingMediumEnum medium)
        {
            DataCarrierViewWindowManager = dataCarrierViewWindowManager;
            Owner = owner;
            Medium = medium;
            if (dataCarrierViewWindowManager != null)
            {
                dataCarrierViewWindowManager.RequestLoading(owner, medium);
            }
        }

        public DataCarrierViewWindowManager DataCarrierViewWindowManager { get; private set; }

        public IWindowManager Owner { get; private set; }

        public DataCarrierLoadingMediumEnum Medium { get; private set; }
    }
}
