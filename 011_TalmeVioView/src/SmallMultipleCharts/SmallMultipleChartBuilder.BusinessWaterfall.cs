/*
 * Extends business chart report building for waterfall charts in two ways. When the category axis
 * holds a single hierarchy with drilled members, the query handler from the base is wrapped in a
 * QueryDrillBeforeParentSortingHandler that sorts the columns axis; each drill move it reports
 * adds a system-created subtotal point for the parent to the first chart part. While the hierarchy
 * at position 0 of a defined axis is set up, the member properties that the part names for totals,
 * subtotals and negation, plus PARENT_UNIQUE_NAME when there are drilled members, are added to the
 * first dimension of that report axis. Each property added is recorded, and both RestoreReport
 * overloads remove it before the base restore.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder
    {
        /// <summary>
        /// The ReportBuilder for Business Waterfall Charts.
        /// </summary>
        private class BusinessWaterfallReportBuilder : BusinessChartReportBuilder
        {
            /// <summary>
            /// Member properties this builder added in SetupReportAxis; properties the dimension
            /// already had are not listed, so the restore takes out only this builder's own
            /// additions.
            /// </summary>
            private List<MemberProperty> _addedProperties;

            internal BusinessWaterfallReportBuilder(Model.Workbook wb, Model.SmallMultipleChart smc) : base(wb, smc)
            {
            }

            internal override void CreateHandler(DataEngine de, ChartBuilder chartBuilder, out SmallMultipleChartBuilder.ValueQueryReader chartDataHandler, out QueryReaderHandler queryHandler)
            {
                base.CreateHandler(de, chartBuilder, out chartDataHandler, out queryHandler);

                // The wrap applies only when the category axis is defined with exactly one
                // hierarchy; with none or several, the handler from the base is returned
                // unchanged.
                if (Model.SmallMultipleChart.AxisDefined(SmallMultipleChart.CategoryAxis) && SmallMultipleChart.CategoryAxis.Hierarchies.Count == 1)
                {
                    string hierUN = SmallMultipleChart.CategoryAxis.Hierarchies[0];

                    if (SmallMultipleChart.Report.FindDimension(hierUN).DrilledMembers.Count > 0)
                    {
                        // The new handler takes the base handler as its inner handler and replaces
                        // it in the out parameter, so the caller reads query results through the
                        // sorting step.
                        QueryDrillBeforeParentSortingHandler sortHandler = new QueryDrillBeforeParentSortingHandler(queryHandler, SmallMultipleChart.Report);
                        
                        sortHandler.AxesToSort.Add(Axes.Columns);
                        sortHandler.MemberPropDrillIndicator = true;

                        sortHandler.DrillDownMoved += SortHandler_DrillDownMoved;

                        queryHandler = sortHandler;
                    }
                }
            }

            private void SortHandler_DrillDownMoved(object sender, QueryDrillBeforeParentSortingHandler.DrillDownMovedEventArgs e)
            {
                Dictionary<string, Model.BusinessChartPart.PointInfo> pointInfo = SmallMultipleChart.BusinessChart.Parts[0].CustomisationInfo.Points;

                // An existing entry for the parent is left alone, so points already set for that
                // parent are kept and repeated moves for the same parent add nothing.
                if (!pointInfo.ContainsKey(e.Parent.UniqueName))
                {
                    // The parent becomes a total and subtotal point that covers e.Count points,
                    // flagged as created by the system.
                    pointInfo.Add(e.Parent.UniqueName, new Model.BusinessChartPart.PointInfo()
                    {
                        IsTotal = true,
                        IsSubtotal = true,
                        SubtotalCount = e.Count,
                        IsSystemCreated = true
                    });
                }
            }

            protected override void SetupReportAxis(DataEngine de, Model.SmallMultipleChart.Axis smallmultaxis, int position, ref Axes axis)
            {
                // The base may change the axis through the ref parameter, so the original report
                // axis is kept and the dimension is read from it.
                Axes swapAxis = axis;

                base.SetupReportAxis(de, smallmultaxis, position, ref axis);

                // Properties are added once per axis, for the hierarchy at position 0, and only
                // when the chart axis is defined.
                if (position != 0 || !Model.SmallMultipleChart.AxisDefined(smallmultaxis))
                {
                    return;
                }

                Model.BusinessChartPart part = SmallMultipleChart.BusinessChart.Parts[0];

                Dimension dim = SmallMultipleChart.Report.Axes[swapAxis].Dimensions[0];

                // A new list on each setup, so the restore removes only what this setup added.
                _addedProperties = new List<MemberProperty>();

                // Add in the properties required.
                AddProperty(de, dim, part.PointIsTotalPropertyName);
                AddProperty(de, dim, part.PointIsSubtotalPropertyName);
                AddProperty(de, dim, part.PointNegatePropertyName);

                // PARENT_UNIQUE_NAME is requested only when members are drilled, the same
                // condition that CreateHandler checks on the category hierarchy.
                if (dim.DrilledMembers.Count > 0)
                {
                    AddProperty(de, dim, "PARENT_UNIQUE_NAME");
                }
            }

            private void AddProperty(DataEngine de, Dimension dim, IVariable<string> propName)
            {
                // A null variable is passed on as a null name, which the string overload skips.
                AddProperty(de, dim, propName?.Value);
            }

            private void AddProperty(DataEngine de, Dimension dim, string propName)
            {
                // A part with no property configured for a role adds nothing for it.
                if (propName.IsNullOrEmpty())
                {
                    return;
                }

                try
                {
                    MemberProperty mp = null;

                    // System properties are created with a null level name; other properties are
                    // looked up in the metadata for their level and hierarchy.
                    if (MemberProperty.IsSystemProperty(propName))
                    {
                        mp = new MemberProperty(null, propName);
                    }
                    else
                    {
                        Dictionary<string, string> props = de.GetMemberPropertyProps(SmallMultipleChart.Report.Connection, propName);

                        // A property that belongs to another hierarchy leaves mp null and is not
                        // added.
                        if (props["HIERARCHY_UNIQUE_NAME"] == dim.UniqueName)
                        {
                            mp = new MemberProperty(props["LEVEL_UNIQUE_NAME"], props["PROPERTY_NAME"]);
                        }
                    }

                    // A property with the same level and name already on the dimension is neither
                    // added nor recorded, so the restore cannot remove a property the report
                    // already had.
                    if (mp != null && !dim.MemberProperties.Any(x => x.LevelUniqueName == mp.LevelUniqueName && x.Name == mp.Name))
                    {
                        dim.MemberProperties.Add(mp);

                        _addedProperties.Add(mp);
                    }
                }
                catch (TalmeVio.Data.Access.MetadataException)
                {
                    // Not on current axis, ignore.
                }
            }

            private void RestoreAddedObjects()
            {
                // Still null when SetupReportAxis never reached the property step, for example
                // when no axis was defined at position 0.
                if (_addedProperties != null)
                {
                    foreach (MemberProperty mp in _addedProperties)
                    {
                        mp.MemberProperties.Remove(mp);
                    }
                }
            }

            internal override void RestoreReport(DataEngine de)
            {
                // Added properties come off the dimensions before the base restore runs.
                RestoreAddedObjects();

                // The base handles the calculation model restore.
                base.RestoreReport(de);
            }

            internal override void RestoreReport(DataEngine de, Dictionary<Axes, IEnumerable<Dimension>> originalSetup)
            {
                RestoreAddedObjects();

                // The base handles the calculation model restore.
                base.RestoreReport(de, originalSetup);
            }
        }
    }
}
