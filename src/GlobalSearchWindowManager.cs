/*
 * Builds a global search window preloaded with fixed sample data: three filters whose id and text
 * are equal, and a result table of ten string rows.
 */
namespace Torvozo.CashDeskApplication
{
  using Torvozo.CashDeskPresentationLayer;

  using TorvoZo.Windows.Forms;

  using System.Data;

  public class GlobalSearchWindowManager : Torvozo.CashDeskPresentationLayer.GlobalSearchWindowManager
  {
    #region Constructors

    public GlobalSearchWindowManager()
    {
      base.FilterList = new OneToOneRelationStruct[] {
        new OneToOneRelationStruct("Filter1", "Filter1"),
        new OneToOneRelationStruct("Filter2", "Filter2"),
        new OneToOneRelationStruct("Filter3", "Filter3"),
      };

      base.SearchResultDataTable = new DataTable();
      base.SearchResultDataTable.Columns.Add("Id");
      base.SearchResultDataTable.Columns.Add("Name");
      base.SearchResultDataTable.Columns.Add("Description");

      // Indices 0 to 9 fill the Id, Name and Description columns in that order; for example, index
      // 3 gives Result3, Result3 and This is my result 3.
      for (int searchIndex = 0; searchIndex < 10; searchIndex++)
      {
        base.SearchResultDataTable.Rows.Add(new string[] { 
          "Result" + searchIndex.ToString(),
          "Result" + searchIndex.ToString(), 
          "This is my result " + searchIndex.ToString() });
      }
    }

    #endregion
  }
}
