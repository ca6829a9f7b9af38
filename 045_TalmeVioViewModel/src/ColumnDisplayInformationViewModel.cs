/*
 * Exposes a table column-display model object to a view as typed properties, each forwarding reads
 * and writes to the base class's GetValue and SetValue under a string key. The constructor passes
 * the same model object to the base and also keeps it in a field.
 */
using System;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel
{
  public class ColumnDisplayInformationViewModel : ObjectPropertiesBaseViewModel
  {
    private Model.Table.ColumnDisplayInformation ColumnInfo;

    public ColumnDisplayInformationViewModel(ApplicationContext ctx, Model.Table.ColumnDisplayInformation info)
      :base(ctx, info) 
    {
      ColumnInfo = info;
    }

    /// <summary>
    /// Keys are string literals rather than being taken from the property name, so renaming a
    /// property leaves its key unchanged.
    /// </summary>
    public Boolean Enabled
    {
      get { return GetValue<Boolean>("Enabled"); }
      set { SetValue(value, "Enabled"); }
    }

    public int ColumnCount
    {
      get { return GetValue<int>("ColumnCount"); }
      set { SetValue(value, "ColumnCount"); }
    }

    public Model.Table.ColumnDisplayInformation.DisplayStyles DisplayStyle
    {
      get { return GetValue<Model.Table.ColumnDisplayInformation.DisplayStyles>("DisplayStyle"); }
      set { SetValue(value, "DisplayStyle"); }
    }

    public Boolean HideRepeatedValue
    {
      get { return GetValue<Boolean>("HideRepeatedValue"); }
      set { SetValue(value, "HideRepeatedValue"); }
    }

    public Boolean DisplayFieldName
    {
      get { return GetValue<Boolean>("DisplayFieldName"); }
      set { SetValue(value, "DisplayFieldName"); }
    }

  }
}
