/*
 * Wraps a table column-order model object for a view, routing Enabled and VisibleColumns through
 * the base class's keyed GetValue and SetValue.
 */
using System.Collections.Generic;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel
{
  public class ColumnOrderInformationViewModel : ObjectPropertiesBaseViewModel
  {
    private Model.Table.ColumnOrderInformation ColumnOrderInfo;

    /// <summary>
    /// The same model object goes to the base constructor and into the field.
    /// </summary>
    public ColumnOrderInformationViewModel(ApplicationContext ctx, Model.Table.ColumnOrderInformation info)
      : base(ctx, info)
    {
      ColumnOrderInfo = info;
    }

    public bool Enabled
    {
      get { return GetValue<bool>("Enabled"); }
      set { SetValue(value, "Enabled"); }
    }

    public List<string> VisibleColumns
    {
      get { return GetValue<List<string>>("VisibleColumns"); }
      set { SetValue(value, "VisibleColumns"); }
    }

  }
}
