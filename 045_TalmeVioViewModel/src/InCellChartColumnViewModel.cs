/*
 * Wraps an in-cell chart column model object for a view; Column and ChartType are read and written
 * through the base class's GetValue and SetValue under their string keys.
 */
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel
{
  public class InCellChartColumnViewModel : ObjectPropertiesBaseViewModel
  {
    private Model.Table.InCellChartColumn InCellChartColumn;

    public InCellChartColumnViewModel(ApplicationContext ctx, Model.Table.InCellChartColumn chartColumn)
      :base(ctx, chartColumn) 
    {
      InCellChartColumn = chartColumn;
    }

    public string Column
    {
      get { return GetValue<string>("Column"); }
      set { SetValue(value, "Column"); }
    }

    public int ChartType
    {
      get { return GetValue<int>("ChartType"); }
      set { SetValue(value, "ChartType"); }
    }
  }
}
