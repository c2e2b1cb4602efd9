using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>How hard a medium of the issuing configuration is printed and erased.</summary>
    public class IssuingMediaPrintConfiguration
    {
        public OneToOneRelationStruct IssuingMedia { get; set; }

        public int PrintIntensity { get; set; }

        public int EraseIntensity { get; set; }
    }
}
