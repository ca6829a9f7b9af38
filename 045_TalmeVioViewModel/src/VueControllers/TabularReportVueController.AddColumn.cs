/*
 * Turns a JSON column description into a Column, inserts it into the edited table at the position
 * and index given in the query, and returns the refreshed tabular definition.
 */
using GemBox.Presentation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View;
using TalmeVio.ViewModel.Tabular;
using Enum = TalmeVio.Enum;
using System.ComponentModel;
using TalmeVio.Core;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class TabularReportVueController : VueController
    {


        private Column GetColumnFromJson(dynamic json)
        {
            // The branch order decides the kind: a present hierarchy wins over any imageType, KPI
            // and measure are matched against the enum names as strings, and anything else becomes
            // a plain table column.
            if (json.hierarchy != null)
            {
                return dhl.DataEngine.InitTableHierarchyColumn(Editor.Connection, (string)json.table, (string)json.hierarchy);
            }
            else if (((string)json.imageType) == OlapObjectImageType.Kpi.ToString())
            {
                return dhl.DataEngine.InitTableKpiPart(Editor.Connection, (string)json.table, (string)json.column);
            }
            else if (((string)json.imageType) == OlapObjectImageType.Measure.ToString())
            {
                // A measure is built here rather than by the data engine, with its DAX read from
                // json.dax.
                CalculatedMeasure col = new CalculatedMeasure((string)json.table, "", (string)json.caption);
                col.Dax = GetRangeVariableFromJson<IVariable<string>>(json.dax);
                return col;
            }
            return dhl.DataEngine.InitTableColumn(Editor.Connection, (string)json.table, (string)json.column);
        }

        private string AddColumn(Dictionary<string, string> query, string coldef)
        {
            Column col = GetColumnFromJson(JsonConvert.DeserializeObject(coldef));
            // The query needs both "position" and "index" keys, or the indexer throws, and
            // int.Parse throws on a non-numeric index.
            Editor.AddColumn(col, Enum.ParseEnum<ColumnPositions>(query["position"]), int.Parse(query["index"]));
            OnTableChanged();
            return GetTabularDefinition();
        }
    }
}
