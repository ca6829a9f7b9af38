/*
 * Presents one KPI part as a measure and, when constructed, loads all parts of the same KPI from
 * the data engine.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using KpiPart = TalmeVio.Data.TabularDefinition.KpiPart;
using TalmeVio.View;
using TalmeVio.Extensions;

namespace TalmeVio.ViewModel.Tabular
{
  public class TableKPIViewModel : MeasureColumnViewModel
  {
    public TableKPIViewModel(ApplicationContext ctx, KpiPart kpi, Connection conn) : base(ctx, kpi, conn)
    {
      Parts = new List<KpiPart>();

      // Parts are sorted by their numeric part number and each is built from its own column name.
      var query = from part in DataEngine.GetTableKpiParts(conn, kpi.TableName, kpi.ColumnName)
                  orderby Int32.Parse(part["XL3_TABLEKPI_PART"])
                  select DataEngine.InitTableKpiPart(conn, kpi.TableName, part["XL3_TABLEKPI_COLUMNNAME"]);
      Parts.AddRange(query);

      Caption = kpi.Caption;
    }

    public List<KpiPart> Parts { get; private set; }

    /// <summary>
    /// The cast holds because the constructor always passes a KpiPart as the measure column.
    /// </summary>
    public KpiParts PartType { get => ((KpiPart)MeasureColumn).Part; }

    public override OlapObjectImageType ImageType
    {
      get => OlapObjectImageType.Measure;
    }
  }
}
