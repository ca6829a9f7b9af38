/*
 * Builds a category-on-category waterfall by turning a measure selection into three calculated
 * members on one hierarchy: Current, Previous, and Variance as Current minus Previous.
 * SetupXYZAxis runs the steps in order. ValidateSetup throws before anything changes if no split
 * hierarchy is set or if the chart already uses it. SetupXYZHierarchy picks the measure expression
 * and the hierarchy that holds the members, and makes that hierarchy the XYZ hierarchy.
 * SetupCategorySplit records the split dimension, which SetupReportAxis later moves to the
 * category's report axis. Previous is a PrevMember tuple when the category hierarchy is a time
 * hierarchy, and a CASE over the category's selected members otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder
    {
        /// <summary>
        /// The ReportBuilder for Category On Category Waterfall Charts.
        /// </summary>
        private partial class BusinessWaterfallCategoryComparisonReportBuilder : BusinessChartReportBuilder
        {
            /// <summary>
            /// Unique name of the hierarchy that holds the calculated members: the measures
            /// hierarchy, or the hierarchy GetCalculationHierarchy returns when measures sit on a
            /// row or column axis.
            /// </summary>
            private string _calcHier; // Store Unique name for speed.
            /// <summary>
            /// Report axis that the calculation hierarchy was on, read before its selections are
            /// changed.
            /// </summary>
            private Axes _calcHierOriginalAxis;
            /// <summary>
            /// Taken before the hierarchy is cleared and the calculated members are added.
            /// </summary>
            private string _calcHierXml; // Store XML to restore the original axis settings.
            private AggregateTypes? _catHierAggType;

            private const int OthersSolveOrder = 1;
            /// <summary>
            /// Only the variance member is given a solve order here.
            /// </summary>
            private const int VarianceSolveOrder = 2;
            
            internal BusinessWaterfallCategoryComparisonReportBuilder(Model.Workbook wb, Model.SmallMultipleChart smc) : base(wb, smc)
            {
            }

            protected override void SetupXYZAxis(DataEngine de, ref Axes axis)
            {
                // Validation comes first, so a missing or already used split hierarchy throws
                // before the report is changed.
                ValidateSetup(de);

                SetupXYZHierarchy(de);

                SetupCategorySplit(de);

                base.SetupXYZAxis(de, ref axis);
            }
            
            private Model.BusinessChartPart GetPart()
            {
                return SmallMultipleChart.BusinessChart.Parts.FirstOrDefault();
            }

            private Dimension GetCategoryDimension(DataEngine de)
            {
                Connection conn = SmallMultipleChart.Report.Connection;
                Model.BusinessChartPart part = GetPart();

                string categoryHierarchyUniqueName;

                // A configured category level takes priority over the category hierarchy; the
                // hierarchy is then found through the level's HIERARCHY_UNIQUE_NAME property.
                string categoryLevelUniqueName = part.CategoryLevel?.Value;

                if (!categoryLevelUniqueName.IsNullOrEmpty())
                {
                    categoryHierarchyUniqueName = de.GetLevelProp(conn, categoryLevelUniqueName, "HIERARCHY_UNIQUE_NAME");
                }
                else
                {
                    categoryHierarchyUniqueName = part.CategoryHierarchy?.Value;
                }

                // Null when neither a level nor a hierarchy is set, which ValidateSetup turns into
                // an exception.
                if (categoryHierarchyUniqueName == null)
                {
                    return null;
                }

                Dimension categoryDimension = SmallMultipleChart.Report.FindDimension(categoryHierarchyUniqueName);
                return categoryDimension;
            }

            private void ValidateSetup(DataEngine de)
            {
                Dimension categoryDimension = GetCategoryDimension(de);

                if (categoryDimension == null)
                {
                    throw new Exception("No split hierarchy chosen.");
                }

                // The split hierarchy must not already be used by the chart, because
                // SetupReportAxis places it on the category axis.
                if (SmallMultipleChart.UsedHierarchies.Contains(categoryDimension.UniqueName))
                {
                    throw new Exception("The hierarchy '" + categoryDimension.Caption + "' is already in use.");
                }
            }

            private void SetupXYZHierarchy(DataEngine de)
            {
                Connection conn = SmallMultipleChart.Report.Connection;
                Model.BusinessChartPart part = GetPart();

                Dimension measHier = SmallMultipleChart.Report.MeasuresDimension;
                string measureSelectionCommandText;
                bool found = false;

                // The placement of the measures hierarchy decides the MDX for Current. Unused, or
                // a filter with no selection, gives the default measure; one filter selection
                // gives that measure; several filter selections are aggregated; a row or column
                // placement moves the calculations to another hierarchy.
                Axes measureSelectionAxis = SmallMultipleChart.Report.WhichAxis(measHier.UniqueName);

                if (measureSelectionAxis == Axes.Unused)
                {
                    // Just use any default measure.
                    measureSelectionCommandText = measHier.DefaultMember;
                    // found marks that Current is a single measure, which is then stored as the
                    // first series' related measure.
                    found = true;
                }
                else if (measureSelectionAxis == Axes.Filters)
                {
                    int selCount = measHier.GetSelectionCount();

                    if (selCount == 0)
                    {
                        // Just use any default measure.
                        measureSelectionCommandText = measHier.DefaultMember;
                        found = true;
                    }
                    else
                    {
                        measureSelectionCommandText = de.GetCommandText(conn, measHier);

                        if (selCount == 1)
                        {
                            // trim off {}'s if any:

                            measureSelectionCommandText = measureSelectionCommandText.Trim();

                            // Example: "{[Measures].[Sales]}" becomes "[Measures].[Sales]"; text
                            // without both braces is kept as it is.
                            if (measureSelectionCommandText.StartsWith("{") && measureSelectionCommandText.EndsWith("}"))
                            {
                                measureSelectionCommandText = measureSelectionCommandText.Substring(1, measureSelectionCommandText.Length - 2).Trim();
                            }

                            found = true;
                        }
                        else
                        {
                            // Several measures are combined with Aggregate over the filter set;
                            // the result is not a single measure, so found stays false.
                            measureSelectionCommandText = "Aggregate(" + measureSelectionCommandText + ")";
                        }
                    }
                }
                else
                {
                    // With measures on a row or column axis, an unused hierarchy carries the
                    // calculated members instead, and its All member becomes the Current
                    // expression.
                    string hier = GetCalculationHierarchy(de, conn);

                    if (hier == null)
                    {
                        throw new Exception("Could not find a hierarchy to use for calculations");
                    }

                    measHier = SmallMultipleChart.Report.FindDimension(hier);
                    measureSelectionCommandText = de.GetHierProp(conn, measHier.UniqueName, "ALL_MEMBER");
                }

                if (found)
                {
                    // Only the first series gets the related measure; with no series, nothing is
                    // stored.
                    Model.BusinessChartSeries series = part.Series?.FirstOrDefault();

                    if (series != null)
                    {
                        series.RelatedMeasure = measureSelectionCommandText;
                    }
                }

                // Name, XML and axis are recorded here, before the hierarchy is cleared below.
                _calcHier = measHier.UniqueName;
                _calcHierXml = measHier.Xml;
                _calcHierOriginalAxis = SmallMultipleChart.Report.WhichAxis(measHier.UniqueName);

                Dimension categoryDimension = SmallMultipleChart.Report.FindDimension(SmallMultipleChart.CategoryAxis.Hierarchies[0]);

                // Whether the provider supports WITHMEMBERCAPTION decides whether member names use
                // the fixed internal names or the visible captions.
                bool canUseWithMemberCaption = de.GetProviderSupportsProp(SmallMultipleChart.Report.Connection, "WITHMEMBERCAPTION");

                string currentMemberCaption;
                string currentMemberName;

                GetCurrentMemberInfo(de, conn, measHier.UniqueName, canUseWithMemberCaption, out currentMemberCaption, out currentMemberName);

                ServerCalculatedMember currentMember = new ServerCalculatedMember
                {
                    UniqueName = currentMemberName,
                    Caption = currentMemberCaption,
                    Mdx = measureSelectionCommandText
                };

                CalculatedMember previousMember = GetPreviousMember(de, conn, measHier, measureSelectionCommandText, found, categoryDimension, canUseWithMemberCaption);

                string varianceCaption;
                string varianceName;

                GetVarianceMemberInfo(de, conn, measHier.UniqueName, canUseWithMemberCaption, out varianceCaption, out varianceName);

                // Example with caption support on [Measures]:
                // "[Measures].[TalmeVioWaterfallCurrent] -
                // [Measures].[TalmeVioWaterfallPrevious]".
                string barMdx = currentMember.UniqueName + " - " + previousMember.UniqueName;

                ServerCalculatedMember varianceMember = new ServerCalculatedMember
                {
                    UniqueName = varianceName,
                    Caption = varianceCaption,
                    Mdx = barMdx,
                    SolveOrder = VarianceSolveOrder
                };

                measHier.ServerCalculatedMembers.Add(varianceMember);

                // Clearing drops the hierarchy's own selections, so the variance becomes its only
                // member selection, and Current and Previous sit in a member set beside it.
                measHier.Clear();

                measHier.MemberSelections.Add(new MemberSelection(varianceMember));

                MemberSet memberSet = new MemberSet();

                measHier.MemberSets.Add(memberSet);

                memberSet.MemberSelections.Add(new MemberSelection(currentMember));

                memberSet.MemberSelections.Add(new MemberSelection(previousMember));

                SmallMultipleChart.XYZHierarchy = measHier.UniqueName;
            }

            /// <summary>
            /// Builds the Previous member over the category hierarchy, either as a PrevMember tuple
            /// or as a CASE expression, and names it through GetPreviousMemberInfo.
            /// </summary>
            private CalculatedMember GetPreviousMember(DataEngine de, Connection conn, Dimension calcHier, string currMemMdx, bool currIsMeasure, Dimension categoryHier, bool canUseCap)
            {
                GetPreviousMemberCalculationInfo(de, conn, categoryHier, calcHier, currMemMdx, currIsMeasure, out bool useParallelPeriod, out List<KeyValuePair<string, string>> posToPrevPosMdxPairs);

                GetPreviousMemberInfo(de, conn, calcHier.UniqueName, canUseCap, out string memberCaption, out string memberName);

                CalculatedMember prevMember;

                if (useParallelPeriod)
                {
                    // Example: Current [Measures].[Sales] on category [Date].[Calendar] gives
                    // "([Measures].[Sales], [Date].[Calendar].CurrentMember.PrevMember)".
                    string mdx = "(" + currMemMdx + ", " + categoryHier.UniqueName + ".CurrentMember.PrevMember)";

                    prevMember = new ServerCalculatedMember
                    {
                        Mdx = mdx
                    };
                }
                else
                {
                    SearchedCaseExpression expr = new SearchedCaseExpression();

                    if (posToPrevPosMdxPairs != null)
                    {
                        string currMemExprIs = categoryHier.UniqueName + ".CurrentMember IS ";

                        // Each pair becomes a case: when the category's current member IS a
                        // selected member, the value is Current taken at the member selected
                        // before it.
                        expr.Cases.AddRange(posToPrevPosMdxPairs.Select(kvp => new KeyValuePair<string, string>(currMemExprIs + kvp.Key, "(" + currMemMdx + ", " + kvp.Value + ")")));
                    }

                    prevMember = expr;
                }

                // Name and caption are set after the branch, because both kinds of member share
                // the CalculatedMember properties.
                prevMember.UniqueName = memberName;
                prevMember.Caption = memberCaption;

                return prevMember;
            }
        

            /// <summary>The split hierarchy, put on the category axis after the category hierarchy.</summary>
            private Dimension _splitDim;

            /// <summary>
            /// Records the split hierarchy, so that the category axis carries the category members
            /// and then the split members (read back as hierarchy 1 of the category axis).
            /// </summary>
            private void SetupCategorySplit(DataEngine de)
            {
                // The same dimension that ValidateSetup checked, looked up again from the part's
                // level or hierarchy.
                _splitDim = GetCategoryDimension(de);
            }

            protected override void SetupReportAxis(DataEngine de, Model.SmallMultipleChart.Axis smallmultaxis, int position, ref Axes axis)
            {
                // Kept before the base call, because the base may change axis through the ref
                // parameter.
                Axes reportAxis = axis;
                base.SetupReportAxis(de, smallmultaxis, position, ref axis);
                // Only when setting up the first hierarchy changed the axis is the split dimension
                // moved to the axis that the category started on.
                if (position == 0 && _splitDim != null && reportAxis != axis)
                    _splitDim.Move(reportAxis);
            }

            /// <summary>
            /// A hierarchy of the report that the chart does not use, to carry the calculated
            /// members when the measures are on a row or column axis; null when there is none.
            /// </summary>
            private string GetCalculationHierarchy(DataEngine de, Connection conn)
            {
                // Returns the first hierarchy on the Unused axis, in report order, that the chart
                // does not use and that is neither the split dimension nor the measures.
                var used = new HashSet<string>(SmallMultipleChart.UsedHierarchies);
                foreach (Dimension dim in SmallMultipleChart.Report.Axes[Axes.Unused].Dimensions)
                {
                    if (!used.Contains(dim.UniqueName) && dim != _splitDim && dim != SmallMultipleChart.Report.MeasuresDimension)
                        return dim.UniqueName;
                }
                return null;
            }

            /// <summary>
            /// Example for hierarchy [Measures] with name TalmeVioWaterfallCurrent and caption
            /// Current: with caption support the name is [Measures].[TalmeVioWaterfallCurrent],
            /// without it [Measures].[Current]; the caption is Current either way.
            /// </summary>
            private static void GetCalculatedMemberInfo(string hierUniqueName, bool canUseCaption, string name, string caption, out string memberCaption, out string memberName)
            {
                memberCaption = caption;
                // Without WITH MEMBER captions the name is what the user sees, so it is the caption.
                memberName = hierUniqueName + ".[" + (canUseCaption ? name : caption) + "]";
            }

            /// <summary>
            /// The three wrappers differ only in the name and caption they pass on.
            /// </summary>
            private void GetCurrentMemberInfo(DataEngine de, Connection conn, string hierUniqueName, bool canUseCaption, out string memberCaption, out string memberName) =>
                GetCalculatedMemberInfo(hierUniqueName, canUseCaption, "TalmeVioWaterfallCurrent", "Current", out memberCaption, out memberName);

            private void GetPreviousMemberInfo(DataEngine de, Connection conn, string hierUniqueName, bool canUseCaption, out string memberCaption, out string memberName) =>
                GetCalculatedMemberInfo(hierUniqueName, canUseCaption, "TalmeVioWaterfallPrevious", "Previous", out memberCaption, out memberName);

            private void GetVarianceMemberInfo(DataEngine de, Connection conn, string hierUniqueName, bool canUseCaption, out string memberCaption, out string memberName) =>
                GetCalculatedMemberInfo(hierUniqueName, canUseCaption, "TalmeVioWaterfallVariance", "Variance", out memberCaption, out memberName);

            /// <summary>
            /// A time category uses its PrevMember (parallel period); any other category maps each
            /// selected member to the one selected before it.
            /// </summary>
            private void GetPreviousMemberCalculationInfo(DataEngine de, Connection conn, Dimension categoryHier, Dimension calcHier, string currMemMdx, bool currIsMeasure,
                out bool useParallelPeriod, out List<KeyValuePair<string, string>> posToPrevPosMdxPairs)
            {
                // MDSCHEMA_HIERARCHIES DIMENSION_TYPE 1 is MD_DIMTYPE_TIME.
                useParallelPeriod = de.GetHierProp(conn, categoryHier.UniqueName, "DIMENSION_TYPE") == "1";
                // Stays null for a time hierarchy; GetPreviousMember then uses PrevMember instead
                // of cases.
                posToPrevPosMdxPairs = null;
                if (useParallelPeriod)
                    return;

                // Selections with no item or with an empty unique name are skipped, so positions
                // come only from the named selections.
                var names = categoryHier.MemberSelections.Cast<MemberSelection>().Select(ms => ms.Item?.UniqueName).Where(n => !string.IsNullOrEmpty(n)).ToList();
                posToPrevPosMdxPairs = new List<KeyValuePair<string, string>>();
                // Example: selections A, B, C give the pairs (B, A) and (C, B); the first member
                // has no earlier member and gets no case.
                for (int i = 1; i < names.Count; i++)
                    posToPrevPosMdxPairs.Add(new KeyValuePair<string, string>(names[i], names[i - 1]));
            }
        }
    }
}
