using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.View.Tabular
{
    /// <summary>
    /// A class to move and add columns on a tabular report, used by the dragevents on the new tabular field tree
    /// </summary>
    public class ReportDesigner
    {
        DataEngine _de;
        TabularReport _rep;

        /// <summary>
        /// Creates a new report designer object, used to modify a report based on drag and drop events
        /// </summary>
        /// <param name="de"></param>
        /// <param name="rep"></param>
        public ReportDesigner(DataEngine de, TabularReport rep)
        {
            _de = de;
            _rep = rep;
        }

        /// <summary>
        /// Scatters controls dropped onto the field tree down across the report fields
        /// </summary>
        /// <param name="destination">Position in the report where field items were dropped</param>
        /// <param name="selections">List of controls to put on the report</param>
        /// <returns>The added columns</returns>
        public Column[] AddColumns(Tuple<ColumnPositions, int> destination, IEnumerable<Column> selections)
        {
            ColumnPositions pos = destination.Item1;

            // An index of -1 means append to the end of the area; any other value is an insert
            // position that advances after each insert so that the dropped items keep their
            // selection order.
            int destIdx = destination.Item2;
            List<Column> addedColumns = new List<Column>();
            foreach (Column sel in selections)
            {
                if (sel is TableColumn tc)
                {
                    TableColumn tCol = _rep.FindTableColumn(tc.TableName, tc.ColumnName);
                    Tuple<ColumnPositions, int> tpos = _rep.GetColumnPosition(tc.TableName, tc.ColumnName);

                    // A table column that the report already holds in a defined area is added
                    // again as an aggregation rather than as a second plain copy of the same
                    // column.
                    if (tCol != null && tpos != null && tpos.Item1 != ColumnPositions.Unused) 
                    {
                        // measures go in as a default aggregation type
                        TabularAggregateTypes agg = TalmeVio.Data.Properties.Column.GetDataType(_de.GetTableColumn(_rep.Connection, tc.TableName, tc.ColumnName)) == DataTypes.String ? TabularAggregateTypes.CountA : TabularAggregateTypes.Sum;
                        ColumnAggregation newCol = InitColumnAggregation(tc, agg);

                        if (destIdx == -1)
                        {
                            _rep.AddColumnAggregation(newCol, pos);
                        }
                        else
                        {
                            _rep.InsertColumnAggregation(newCol, pos, destIdx);
                            // Each insert moves the position one step on, so the next selection
                            // lands after this one and not in front of it. For example, dropping
                            // three items at index 2 puts them at 2, 3 and 4.
                            destIdx++;
                        }

                        addedColumns.Add(newCol);
                    }
                    else
                    {
                        if (destIdx == -1)
                        {
                            _rep.AddColumn(tc, pos);
                        }
                        else
                        {
                            _rep.InsertColumn(tc, pos, destIdx);
                            destIdx++;
                        }

                        addedColumns.Add(tc);
                    }
                }
                else if (sel is HierarchyColumn hc)
                {
                    if (destIdx == -1)
                    {
                        _rep.AddHierarchy(hc, pos);
                    }
                    else
                    {
                        _rep.InsertHierarchy(hc, pos, destIdx);
                        destIdx++;
                    }

                    addedColumns.Add(hc);
                }
                else if (sel is LevelColumn lc)
                {
                    if (destIdx == -1)
                    {
                        _rep.AddLevel(lc, pos);
                    }
                    else
                    {
                        _rep.InsertLevel(lc, pos, destIdx);
                        destIdx++;
                    }

                    addedColumns.Add(lc);
                }
                else if (sel is Measure mc)
                {
                    if (destIdx == -1)
                    {
                        _rep.AddMeasure(mc, pos);
                    }
                    else
                    {
                        _rep.InsertMeasure(mc, pos, destIdx);
                        destIdx++;
                    }
                    addedColumns.Add(mc);
                }
                else if (sel is KpiPart kp)
                {
                    if (destIdx == -1)
                    {
                        _rep.AddKpiPart(kp, pos);
                    }
                    else
                    {
                        _rep.InsertKpiPart(kp, pos, destIdx);
                        destIdx++;
                    }
                    addedColumns.Add(kp);
                }
                else if (sel is ColumnAggregation colAgg)
                {
                    if (destIdx == -1)
                    {
                        _rep.AddColumnAggregation(colAgg, pos);
                    }
                    else
                    {
                        _rep.InsertColumnAggregation(colAgg, pos, destIdx);
                        destIdx++;
                    }

                    addedColumns.Add(colAgg);
                }
                else if (sel is CalculatedMeasure cm)
                {
                    if (destIdx == -1)
                    {
                        _rep.AddCalculatedMeasure(cm, pos);
                    }
                    else
                    {
                        _rep.InsertCalculatedMeasure(cm, pos, destIdx);
                        destIdx++;
                    }

                    addedColumns.Add(cm);
                }
            }

            // Only selections of a recognised column type are returned; other types are skipped
            // without being added to the report.
            return addedColumns.ToArray();
        }

        /// <summary>
        /// Repositions a column on the report to the location the column is dropped at
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="ctl"></param>
        /// <returns></returns>
        public Column MoveColumn(Tuple<ColumnPositions, int> destination, IControl ctl)
        {
            if (ctl is ITableColumn tbCol)
            {
                TableColumn tc = GetTableColumn(tbCol);

                // The column comes from the report when it already exists there, so the report is
                // handed its own instance and can reposition it instead of adding a duplicate.
                _rep.InsertColumn(tc, destination.Item1, destination.Item2);
                return tc;
            }
            else if (ctl is IHierarchy hier)
            {
                HierarchyColumn hc = GetHierarchy(hier);

                _rep.InsertHierarchy(hc, destination.Item1, destination.Item2);
                return hc;
            }
            else if (ctl is ILevel lvl)
            {
                LevelColumn lc = GetLevel(lvl);

                _rep.InsertLevel(lc, destination.Item1, destination.Item2);
                return lc;
            }
            else if (ctl is IMeasure ms)
            {
                Measure mc = GetMeasure(ms);

                _rep.InsertMeasure(mc, destination.Item1, destination.Item2);
                return mc;
            }
            else if (ctl is IKpiPart kp)
            {
                KpiPart kc = GetKpi(kp);

                _rep.InsertKpiPart(kc, destination.Item1, destination.Item2);
                return kc;
            }
            else if (ctl is IMetric met)
            {
                MetricColumn mc = GetMetric(met);

                // Metric columns are removed before they are inserted because the lookup can
                // return the instance that is already on the report.
                _rep.RemoveColumn(mc);
                _rep.InsertColumnAggregation(mc, destination.Item1, destination.Item2);
                return mc;
            }
            else if (ctl is IColumnAggregation colag)
            {
                ColumnAggregation ca = GetColumnAggregation(colag);

                // The existing aggregation is removed first so that it appears only once, at the
                // drop position.
                _rep.RemoveColumn(ca);
                _rep.InsertColumnAggregation(ca, destination.Item1, destination.Item2);
                return ca;
            }
            else
            {
                // Every control type that can be dropped must have a branch here. A new kind of
                // control throws until it is handled.
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Repositions a column on the report to the end of the destination position
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="ctl"></param>
        /// <returns></returns>
        public Column MoveColumnToEnd(ColumnPositions destination, IControl ctl)
        {
            if (ctl is ITableColumn tbCol)
            {
                TableColumn tc = GetTableColumn(tbCol);

                _rep.AddColumn(tc, destination);
                return tc;
            }
            else if (ctl is IHierarchy hier)
            {
                HierarchyColumn hc = GetHierarchy(hier);

                _rep.AddHierarchy(hc, destination);
                return hc;
            }
            else if (ctl is ILevel lvl)
            {
                LevelColumn lc = GetLevel(lvl);

                _rep.AddLevel(lc, destination);
                return lc;
            }
            else if (ctl is IMeasure ms)
            {
                Measure mc = GetMeasure(ms);

                _rep.AddMeasure(mc, destination);
                return mc;
            }
            else if (ctl is IKpiPart kp)
            {
                KpiPart kc = GetKpi(kp);

                _rep.AddKpiPart(kc, destination);
                return kc;
            }
            else if (ctl is IMetric met)
            {
                MetricColumn mc = GetMetric(met);

                // The metric is removed before it is added, so that it ends up only once, at the
                // end of the destination area.
                _rep.RemoveColumn(mc);
                _rep.AddColumnAggregation(mc, destination);
                return mc;
            }
            else if (ctl is IColumnAggregation colag)
            {
                ColumnAggregation ca = GetColumnAggregation(colag);

                _rep.RemoveColumn(ca);
                _rep.AddColumnAggregation(ca, destination);
                return ca;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Clears the aggregation type for the specified column on the tabular report
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        public Column ClearAggregationType(Column column)
        {
            TableColumn tableColumn = null;

            if (column is ColumnAggregation ca)
            {
                // The aggregation is replaced by a plain column for the same table and column.
                // Nothing changes when the engine cannot build that column.
                tableColumn = _de.InitTableColumn(_rep.Connection, ca.TableName, ca.ColumnName) as TableColumn;
                if (tableColumn != null)
                {
                    var columnPosition = _rep.GetColumnPosition(ca);

                    // The old entry is removed before the new one is placed, so the new column
                    // takes over the same index.
                    _rep.ColumnSets[columnPosition.Item1].RemoveAt(columnPosition.Item2);

                    // After the removal, an index equal to the area count was the last slot, so
                    // the new column is appended there. Inserting at that index would be past the
                    // end.
                    if (columnPosition.Item2 >= _rep.ColumnSets[columnPosition.Item1].Count)
                    {
                        _rep.AddColumn(tableColumn, columnPosition.Item1);
                    }
                    else
                    {
                        _rep.InsertColumn(tableColumn, columnPosition.Item1, columnPosition.Item2);
                    }
                }
            }

            return tableColumn;
        }

        /// <summary>
        /// Sets the aggregation type for a specified column on the tabular report
        /// </summary>
        /// <param name="column"></param>
        /// <param name="agg"></param>
        /// <returns></returns>
        public Column SetAggregationType(Column column, TabularAggregateTypes agg)
        {
            Column newColumn = null;

            if (column is ColumnAggregation ca)
            {
                // The caption is rebuilt only when the type actually changes, because the caption
                // reflects the aggregate type.
                if (ca.Aggregate != agg)
                {
                    ca.Aggregate = agg;
                    ca.Caption = TabularCaptionHelper.GetCaption(_de, _rep.Connection, ca);
                }
                newColumn = ca;
            }
            else if (column is TableColumn tc)
            {
                // A plain table column is swapped for a new aggregation that sits at the same
                // position in the same area.
                ColumnAggregation newCa = InitColumnAggregation(tc, agg);
                
                var columnPosition = _rep.GetColumnPosition(tc);
                _rep.ColumnSets[columnPosition.Item1].RemoveAt(columnPosition.Item2);

                // This uses the same end-of-area rule as ClearAggregationType, so the replacement
                // keeps the original slot.
                if (columnPosition.Item2 >= _rep.ColumnSets[columnPosition.Item1].Count)
                {
                    _rep.AddColumnAggregation(newCa, columnPosition.Item1);
                }
                else
                {
                    _rep.InsertColumnAggregation(newCa, columnPosition.Item1, columnPosition.Item2);
                }
                newColumn = newCa;
            }

            return newColumn;
        }

        /// <summary>
        /// Returns a TableColumn based on the current connection, and the tableColumn provided. 
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public TableColumn GetTableColumn(ITableColumn col)
        {
            TableColumn ret = _rep.FindTableColumn(col.TableName, col.ColumnName);
            if (ret == null)
            {
                // This falls back to a new column from the data engine when the report does not
                // already contain one.
                ret = (TableColumn)_de.InitTableColumn(_rep.Connection, col.TableName, col.ColumnName);
            }
            return ret;
        }

        /// <summary>
        /// Returns a TableColumn or ColumnAggregation based upon if a Summarise Column exists within the workbook for the model connection specified by the workbook
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public Column GetTableColumnOrAggregation(ITableColumn col)
        {
            var tCol = GetTableColumn(col);

            if(tCol != null)
            {
                // The column property holds the default aggregate name. When it is present, the
                // caller receives an aggregation instead of the plain column.
                var aggTypeStr = _de.GetTableColumnProp(_rep.Connection, tCol.TableName, tCol.ColumnName, "XL3_COLUMN_DEF_AGG_FUNC");
                if (aggTypeStr != null)
                {
                    return new ColumnAggregation(tCol.TableName, tCol.ColumnName, Enum.ParseEnum<TabularAggregateTypes>(aggTypeStr), tCol.Caption);
                }
            }
            return tCol;
        }

        /// <summary>
        /// Returns a HierarchyColumn based on the current connection, and the hierarchy provided. 
        /// </summary>
        /// <param name="hier"></param>
        /// <returns></returns>
        public HierarchyColumn GetHierarchy(IHierarchy hier)
        {
            HierarchyColumn ret = _rep.FindHierarchy(hier.TableName, hier.HierarchyName);
            if (ret == null)
            {
                ret = _de.InitTableHierarchyColumn(_rep.Connection, hier.TableName, hier.HierarchyName);
            }
            return ret;
        }

        /// <summary>
        /// Returns an array of LevelColumns for all the levels which exist within the current connection with the specified hierarchy name
        /// </summary>
        /// <param name="hier"></param>
        /// <returns></returns>
        public LevelColumn[] GetLevels(IHierarchy hier)
        {
            // Get all the levels in the hierarchy order
            IEnumerable<LevelColumn> levels = _de.GetTableHierarchyLevels(_rep.Connection, hier.TableName, hier.HierarchyName)
                .OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"]))
                .Select(lvl => _de.InitTableLevelColumn(_rep.Connection, hier.TableName, hier.HierarchyName, lvl["XL3_TABLEHIERLVL_NAME"]));
            
            // Ensure the collection contains the configured levels if any exist
            List<LevelColumn> newLevels = new List<LevelColumn>();
            // Instances that are already on the report take precedence over freshly built levels,
            // so later moves act on the report's own objects.
            foreach (LevelColumn lvl in levels)
            {
                LevelColumn lc = _rep.FindLevel(lvl.TableName, lvl.HierarchyName, lvl.LevelName);
                if (lc != null)
                {
                    newLevels.Add(lc);
                }
                else
                {
                    newLevels.Add(lvl);
                }
            }

            return newLevels.ToArray();
        }

        /// <summary>
        /// Returns a LevelColumn based on the current connection, and the level provided. 
        /// </summary>
        /// <param name="lvl"></param>
        /// <returns></returns>
        public LevelColumn GetLevel(ILevel lvl)
        {
            LevelColumn ret = _rep.FindLevel(lvl.TableName, lvl.HierarchyName, lvl.LevelName);
            if (ret == null)
            {
                ret = _de.InitTableLevelColumn(_rep.Connection, lvl.TableName, lvl.HierarchyName, lvl.LevelName);
            }
            return ret;
        }

        /// <summary>
        /// Returns a Measure based on the current connection, and the measure provided. 
        /// </summary>
        /// <param name="measure"></param>
        /// <returns></returns>
        public Measure GetMeasure(IMeasure measure)
        {
            Measure ret = _rep.FindMeasure(measure.TableName, measure.ColumnName);
            if (ret == null)
            {
                ret = (Measure)_de.InitTableColumn(_rep.Connection, measure.TableName, measure.ColumnName);
            }
            return ret;
        }

        /// <summary>
        /// Returns a KPI based on the current connection, and the kpi provided. 
        /// </summary>
        /// <param name="kpi"></param>
        /// <returns></returns>
        public KpiPart GetKpi(IKpi kpi)
        {
            KpiPart ret = _rep.FindKpiPart(kpi.TableName, kpi.ColumnName);
            if (ret == null)
            {
                ret = _de.InitTableKpiPart(_rep.Connection, kpi.TableName, kpi.ColumnName);
            }
            return ret;
        }
        /// <summary>
        /// Returns a KPI based on the current connection, and the kpi provided. 
        /// </summary>
        /// <param name="kpi"></param>
        /// <returns></returns>
        public KpiPart GetKpi(IKpiPart kpi)
        {
            KpiPart ret = _rep.FindKpiPart(kpi.TableName, kpi.ColumnName);
            if (ret == null)
            {
                ret = _de.InitTableKpiPart(_rep.Connection, kpi.TableName, kpi.ColumnName);
            }
            return ret;
        }

        /// <summary>
        /// Returns a ColumnAggregation based on the current connection, and the colagg provided. 
        /// </summary>
        /// <param name="colagg"></param>
        /// <returns></returns>
        public ColumnAggregation GetColumnAggregation(IColumnAggregation colagg)
        {
            // However the colagg might be a IColumnControl, in which case we just return its column
            if (colagg is IColumnControl<ColumnAggregation> colCtl)
            {
                // A control that already wraps a report aggregation returns that same object,
                // which keeps later removes and inserts pointing at it.
                return colCtl.Column;
            }

            // Aggregations are matched on table, column and aggregate type, so the same column
            // with a different summary counts as a separate entry.
            ColumnAggregation ret = _rep.FindColumnAggregation(colagg.TableName, colagg.ColumnName, colagg.Aggregate);
            if (ret == null)
            {
                ret = InitColumnAggregation(colagg);
            }
            return ret;
        }

        /// <summary>
        /// Returns a MetricColumn based on the current connection, and the met provided. 
        /// </summary>
        /// <param name="met"></param>
        /// <returns></returns>
        public MetricColumn GetMetric(IMetric met)
        {
            // The report is only searched when the metric says it is an existing selection. A new
            // drop always gets a fresh column.
            MetricColumn ret = met.IsExistingSelection ? (MetricColumn)_rep.FindColumnAggregation(met.TableName, met.ColumnName, met.Aggregate) : null;
            if (ret == null)
            {
                ret = (MetricColumn)_de.InitTableColumn(_rep.Connection, met.TableName, met.ColumnName);
            }

            return ret;
        }

        /// <summary>
        /// Returns a column initialised from the provided TableColumn
        /// </summary>
        /// <param name="col"></param>
        /// <param name="agg"></param>
        /// <returns></returns>
        private ColumnAggregation InitColumnAggregation(TableColumn col, TabularAggregateTypes agg)
        {
            return InitColumnAggregation(col.TableName, col.ColumnName, agg);
        }

        /// <summary>
        /// Returns a column initialised from the provided IColumnAggregation
        /// </summary>
        /// <param name="colagg"></param>
        /// <returns></returns>
        private ColumnAggregation InitColumnAggregation(IColumnAggregation colagg)
        {
            return InitColumnAggregation(colagg.TableName, colagg.ColumnName, colagg.Aggregate);
        }

        private ColumnAggregation InitColumnAggregation(string table, string column, TabularAggregateTypes agg)
        {
            // The caption starts empty and is then filled in by the helper, which works from the
            // table, column and aggregate type.
            ColumnAggregation ca = new ColumnAggregation(table, column, agg, "");
            ca.Caption = TabularCaptionHelper.GetCaption(_de, _rep.Connection, ca);
            return ca;
        }
    }
}
