using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>Where a medium of the issuing configuration is fed from.</summary>
    public class IssuingMediaConfiguration
    {
        public OneToOneRelationStruct IssuingMedia { get; set; }

        public OneToOneRelationStruct FeedPositions { get; set; }
    }
}
