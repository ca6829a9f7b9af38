/*
 * Base for report executors that run against one Qlik app, taken from the accessor's AppInfo for
 * the connection given to the constructor. Subclasses supply the Connection used for later
 * metadata lookups. Field selections made through this class are recorded in the shared
 * AppInfo.Fields map, which lets ClearSelections undo them. Dispose clears those selections, then
 * releases the generic object and destroys the session object named by _id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime;
using Qlik.Engine;

using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using Serilog;

namespace TalmeVio.Data.Qlik
{
    abstract class ReportExecutorBase : IDisposable
    {
        /// <summary>
        /// Pairs a field name with the element numbers to select in it.
        /// </summary>
        protected class FieldSelection
        {
            internal FieldSelection(string f, int[] els)
            {
                this.field = f;
                this.elemNos = els;
            }


            internal string field { get; private set; }

            internal int[] elemNos { get; private set; }

        }


        protected ITalmeVioLogger _logger;
        protected DataAccessor _accessor;

        protected AppInfo _appInfo;
        protected IApp _app;
        protected string _id;
        protected GenericObject _obj;

        public ReportExecutorBase(ITalmeVioLogger logger, DataAccessor accessor, Connection conn)
        {
            _logger = logger;
            _accessor = accessor;
            _appInfo = _accessor.GetAppInfo(conn);
            _app = _appInfo.App;
        }

        /// <summary>
        /// Override with need to provide qlik connection generation
        /// </summary>
        protected abstract Connection Connection { get; }

        /// <summary>
        /// Wraps the column's query name in a Qlik aggregation, e.g. Average on column X gives
        /// "Avg(X)". Any aggregate not listed, including Sum, falls back to Sum.
        /// </summary>
        protected string GetDefinition(string tableName, string columnName, TabularAggregateTypes agg)
        {
            string colQry = _accessor.GetTableColumn(Connection, tableName, columnName)["XL3_COLUMN_QUERY_NAME"];
            switch (agg)
            {
                case (TabularAggregateTypes.CountA):
                    return "Count(" + colQry + ")";
                case (TabularAggregateTypes.DistinctCount):
                    return "Count(distinct " + colQry + ")";
                case (TabularAggregateTypes.Average):
                    return "Avg(" + colQry + ")";
                case (TabularAggregateTypes.Maximum):
                    return "Max(" + colQry + ")";
                case (TabularAggregateTypes.Minimum):
                    return "Min(" + colQry + ")";
                default:
                    return "Sum(" + colQry + ")";
            }
        }

        /// <summary>
        /// Skips entries with no element numbers. For the rest it creates and caches the FieldInfo
        /// and engine field on first use, makes the selection, and records the element numbers so
        /// ClearSelections can find them later.
        /// </summary>
        protected void LowLevelSelect(IEnumerable<FieldSelection> selections)
        {
            foreach (var item in selections)
            {
                if (item.elemNos.Length > 0)
                {
                    FieldInfo fieldData;
                    if (!_appInfo.Fields.TryGetValue(item.field, out fieldData))
                    {
                        fieldData = new FieldInfo(item.field);
                        _appInfo.Fields[item.field] = fieldData;
                    }

                    if (fieldData.Field == null)
                    {
                        var fld = _app.GetField(item.field);
                        fieldData.Field = fld;
                    }
                    fieldData.Field.LowLevelSelect(item.elemNos, false, false);
                    fieldData.Selections = item.elemNos;
                }
            }
        }

        protected void ClearSelections()
        {
            foreach (var field in _appInfo.Fields.Values)
            {
                // Only fields with recorded selections are cleared, and their record is reset to
                // empty so a second call does nothing.
                if (field.Selections.Length > 0)
                {
                    field.Field.Clear();
                    field.Selections = new int[0];
                }
            }
        }

        /// <summary>
        /// Selections are cleared before the objects are released. Exceptions from disposal or
        /// destruction are logged at Information level and not rethrown, so one failure does not
        /// stop the remaining cleanup.
        /// </summary>
        public virtual void Dispose()
        {
            //Sort out all the selections.
            ClearSelections();

            if (_obj != null)
            {
                try
                {
                    _obj.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Information(ex, "Exception in ReportExecutorBase _obj Dispose");
                }
            }

            if (_id != null)
            {
                try
                {
                    _app.DestroyGenericSessionObject(_id);
                }
                catch (Exception ex)
                {
                    _logger.Information(ex, "Exception in ReportExecutorBase _app DestroyGenericSessionObject");
                }
                // Resetting the id stops a repeated Dispose from destroying the session object
                // again.
                _id = null;
            }
        }
    }
}
