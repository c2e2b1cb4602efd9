// Stand-in for Crystal Reports' shared types (CrystalDecisions.Shared): the export formats. Every format is
// written as plain text by the stand-in ReportDocument.
namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        NoFormat = 0,
        CrystalReport = 1,
        PortableDocFormat = 5
    }
}
