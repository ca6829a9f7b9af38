/*
 * Adds a prior-period copy of every member selection on the axis that holds the chart's first
 * hierarchy, for period-on-period waterfalls, when the first business chart part names a period
 * level. For each dimension on that axis with selections, each selection is copied as a LagMember
 * with Offset 1 and appended, and one value Sorting is added to the dimension's set functions.
 * Every added selection and sorting is recorded so either RestoreReport overload can remove them,
 * last added first, before the base restore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder
    {
        /// <summary>
        /// The ReportBuilder for Period On Period Waterfall Charts.
        /// </summary>
        private class BusinessWaterfallPeriodComparisonReportBuilder : BusinessChartReportBuilder
        {
            /// <summary>
            /// Lag selections added in SetupReportAxis; null before setup and again after a
            /// restore.
            /// </summary>
            private List<MemberSelection> _addedSelections;
            private List<SetFunction> _addedSetFunctions;
            
            internal BusinessWaterfallPeriodComparisonReportBuilder(Model.Workbook wb, Model.SmallMultipleChart smc) : base(wb, smc)
            {
            }

            protected override void SetupReportAxis(DataEngine de, Model.SmallMultipleChart.Axis smallmultaxis, int position, ref Axes axis)
            {
                // Captured before the base call, which may change axis through the ref parameter;
                // the dimensions are read from this original axis.
                Axes swapAxis = axis;

                base.SetupReportAxis(de, smallmultaxis, position, ref axis);

                if (position != 0 || !Model.SmallMultipleChart.AxisDefined(smallmultaxis))
                {
                    return;
                }

                Model.BusinessChartPart part = SmallMultipleChart.BusinessChart.Parts.FirstOrDefault();
                string periodLevelUniqueName = part?.PeriodLevel?.Value;

                // With no part or no period level, no lag selections or sortings are added.
                if (periodLevelUniqueName.IsNullOrEmpty())
                {
                    return;
                }

                // The level number is parsed with the invariant culture; every added selection
                // uses a parallel-period offset of one period.
                int periodLevelNumber = int.Parse(de.GetLevelProp(SmallMultipleChart.Report.Connection, periodLevelUniqueName, "LEVEL_NUMBER"), NumberStyles.Any, CultureInfo.InvariantCulture);

                _addedSelections = new List<MemberSelection>();
                _addedSetFunctions = new List<SetFunction>();
                
                // Add in a paralleling period element to all dimensions.
                foreach (Dimension dim in SmallMultipleChart.Report.Axes[swapAxis].Dimensions)
                {
                    // Drill-and-replace selections are used when there are any, otherwise the
                    // normal selections.
                    MemberSelectionCollection memSelCol = dim.DrillAndReplaceMembers.MemberSelections.Count > 0 ? dim.DrillAndReplaceMembers.MemberSelections : dim.MemberSelections;
                    
                    // The count is taken before the loop, so copies appended inside it are not
                    // copied again; example: A, B becomes A, B, lag of A, lag of B.
                    int size = memSelCol.Count;

                    if (size > 0)
                    {
                        // Add to all Prior periods.
                        for (int selectionIdx = 0; selectionIdx < size; ++selectionIdx)
                        {
                            MemberSelection mem = memSelCol[selectionIdx];

                            MemberSelection addedMemberSelection = new MemberSelection();
                            // The copy takes the original's settings first, then is turned into a
                            // LagMember with Offset 1.
                            addedMemberSelection.CopyFrom(mem);

                            addedMemberSelection.SelectionType = MemberSelectionType.LagMember;
                            addedMemberSelection.Offset = new IntVariable(1);

                            memSelCol.Add(addedMemberSelection);
                            
                            _addedSelections.Add(addedMemberSelection);
                        }

                        // One value sorting per dimension that had selections; dimensions without
                        // selections get neither copies nor sorting.
                        Sorting ascFunction = new Sorting()
                        {
                            Type = SortingType.Value
                        };

                        // Added prior axis sorting alongside.
                        dim.SetFunctions.Add(ascFunction);

                        _addedSetFunctions.Add(ascFunction);
                    }
                }
            }

            private void RestoreAddedObjects()
            {
                if (_addedSelections != null)
                {
                    // Removal runs from the last added to the first, each selection being taken
                    // out of its own MemberSelections collection.
                    for (int i = _addedSelections.Count - 1; i >= 0; --i)
                    {
                        MemberSelection mem = _addedSelections[i];

                        mem.MemberSelections.Remove(mem);
                    }

                    // Reset to null so that a second restore finds nothing to remove.
                    _addedSelections = null;
                }
                if (_addedSetFunctions != null)
                {
                    for (int i = _addedSetFunctions.Count - 1; i >= 0; --i)
                    {
                        SetFunction s = _addedSetFunctions[i];

                        s.ParentSetFunctions.Remove(s);
                    }

                    _addedSetFunctions = null;
                }
            }

            internal override void RestoreReport(DataEngine de)
            {
                // Added selections and sortings are removed before the base restore runs.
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
