using Torvozo.PresentationLayer;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The filters of a report before it is produced: up to three texts, three choice lists and two periods,
    /// as the reports window sets them (the generic window's controls and view).
    /// </summary>
    public class ReportFiltersWindowManager : GenericWindowManager
    {
        public ReportFiltersWindowManager()
        {
            TitleText = "Report filters";
            Size = PresentationLayerHelper.cSecondaryWindowBigSize;
        }
    }
}
