/*
 * Presents a table pivot model object to a view through keyed GetValue and SetValue calls on the
 * base class. GroupByPivotValue stores nothing of its own and is derived as the inverse of
 * GroupColumnsByMeasure.
 */
using System;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel
{
  public class PivotInformationViewModel : ObjectPropertiesBaseViewModel
  {
    Model.Table.PivotInformation PivotInfo;

    public PivotInformationViewModel(ApplicationContext ctx, Model.Table.PivotInformation info)
      : base(ctx, info)
    {
      PivotInfo = info;
    }

    public Boolean GroupColumnsByMeasure
    {
      get { return GetValue<Boolean>("GroupColumnsByMeasure"); }
      set { SetValue(value, "GroupColumnsByMeasure"); }
    }

    /// <summary>
    /// Setting this to true stores false under the GroupColumnsByMeasure key, and reading it
    /// returns the negation of that stored value.
    /// </summary>
    public Boolean GroupByPivotValue
    {
      get { return !GroupColumnsByMeasure; }
      set { GroupColumnsByMeasure = !value; }
    }

    public Boolean ShowAllPivotQueryColumns
    {
      get { return GetValue<Boolean>("ShowAllPivotQueryColumns"); }
      set { SetValue(value, "ShowAllPivotQueryColumns"); }
    }

    public Boolean ShowOnlyPivotQueryColumns
    {
      get { return GetValue<Boolean>("ShowOnlyPivotQueryColumns"); }
      set { SetValue(value, "ShowOnlyPivotQueryColumns"); }
    }

    public Boolean UseFieldName
    {
      get { return GetValue<Boolean>("UseFieldName"); }
      set { SetValue(value, "UseFieldName"); }
    }
  }
}
