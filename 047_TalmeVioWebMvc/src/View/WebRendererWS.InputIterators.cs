/*
 * Detects whether the inputs that drive a report or small-multiple chart have changed since they
 * were last seen, and calls an update action when they have. Two gatherers walk a definition to
 * find its input variables: one enumerates a small-multiple chart's axis limits, trendline series,
 * measure fields, reference values and business-chart variables, and the other overrides a tabular
 * report iterator's callbacks for views, calculated measures, rankings and filters. Each variable
 * goes to a VariableComparer, which dispatches on the value type to a matching collection on the
 * WebBook, while ranges are tracked by address and a hash of their cell values in the book's
 * RangeHashCodes. Whether a detected change triggers the update depends on the refresh settings.
 */
using Serilog;
using SpreadsheetGear;
using SpreadsheetGear.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Authentication;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.Widgets;
using TalmeVio.Web.Repository;

using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Action = System.Action;

namespace TalmeVio.Web.Mvc.View
{
    public partial class WebRendererWS : IRendererWS
    {
        /// <summary>
        /// Check for changes in values driving a report.
        /// </summary>
        private partial class VariableComparer
        {
            /// <summary>
            /// Check if a variable has changed, update or invalidate as necessary.
            /// </summary>
            internal void CheckForChange(IVariable v)
            {
                // A missing input is skipped, which is why gatherers may pass null for inputs that
                // are not set.
                if (v == null)
                {
                    return;
                }

                // The first matching type test wins, and a variable that matches none of them is
                // ignored; each branch pairs the element type with a range-variable class and the
                // WebBook collection it is checked against, with arrays dispatched by element
                // type, e.g. IVariable<int?[]> goes to IntNullRangeVariableArray and
                // IntNullArrayRangeVariables.
                if (v is IVariable<string> str)
                {
                    CheckForChange<string, StringRangeVariable>(str, _book.StringRangeVariables);
                }
                else if (v is IVariable<double> dbl)
                {
                    CheckForChange<double, DoubleRangeVariable>(dbl, _book.DoubleRangeVariables);
                }
                else if (v is IVariable<int> integer)
                {
                    CheckForChange<int, IntRangeVariable>(integer, _book.IntRangeVariables);
                }
                else if (v is IVariable<bool> boolean)
                {
                    CheckForChange<bool, BoolRangeVariable>(boolean, _book.BoolRangeVariables);
                }
                else if (v is IVariable<DateTime> dt)
                {
                    CheckForChange<DateTime, DateTimeRangeVariable>(dt, _book.DateTimeRangeVariables);
                }
                else if (v is IVariable<object> obj)
                {
                    CheckForChange<object, ObjectRangeVariable>(obj, _book.ObjectRangeVariables);
                }
                else if (v is IVariable<string[]> stra)
                {
                    CheckForChange<string, StringRangeVariableArray>(stra, _book.StringArrayRangeVariables);
                }
                else if (v is IVariable<double[]> dbla)
                {
                    CheckForChange<double, DoubleRangeVariableArray>(dbla, _book.DoubleArrayRangeVariables);
                }
                else if (v is IVariable<int?[]> intNulla)
                {
                    CheckForChange<int?, IntNullRangeVariableArray>(intNulla, _book.IntNullArrayRangeVariables);
                }
                else if (v is IVariable<bool?[]> boola)
                {
                    CheckForChange<bool?, BoolNullRangeVariableArray>(boola, _book.BoolNullArrayRangeVariables);
                }
                else if (v is IVariable<DateTime?[]> dta)
                {
                    CheckForChange<DateTime?, DateTimeNullRangeVariableArray>(dta, _book.DateTimeNullArrayRangeVariables);
                }
                else if (v is IVariable<int[]> inta)
                {
                    CheckForChange<int, IntRangeVariableArray>(inta, _book.IntArrayRangeVariables);
                }
                else if (v is IVariable<bool[]> boolObja)
                {
                    CheckForChange<bool, BoolRangeVariableArray>(boolObja, _book.BoolArrayRangeVariables);
                }
                else if (v is IVariable<DateTime[]> dtObja)
                {
                    CheckForChange<DateTime, DateTimeRangeVariableArray>(dtObja, _book.DateTimeArrayRangeVariables);
                }
                else if (v is IVariable<object[]> oArr)
                {
                    CheckForChange<object, ObjectRangeVariableArray>(oArr, _book.ObjectArrayRangeVariables);
                }
                else if (v is IVariable<double?[]> dblNulla)
                {
                    CheckForChange<double?, DoubleNullRangeVariableArray>(dblNulla, _book.DoubleNullArrayRangeVariables);
                }
                else if (v is IVariable<string[,]> str2da)
                {
                    CheckForChange<string, StringRangeVariable2DArray>(str2da, _book.StringArray2DRangeVariables);
                }
                else if (v is IVariable<TalmeVio.Model.BusinessRules.RuleTypes> intRuleType)
                {
                    // Rule types are checked against IntRangeVariables, the same collection used
                    // for integer variables at 594.
                    CheckForChange<TalmeVio.Model.BusinessRules.RuleTypes, TalmeVio.Model.BusinessRules.RuleTypeRangeVariable>(intRuleType, _book.IntRangeVariables);
                }
            }

            /// <summary>
            /// Check if a range has changed, update or invalidate as necessary.
            /// </summary>
            internal void CheckForChange(IRangeContainer rngContainer)
            {
                // A container whose range is not usable is left untracked: no hash is recorded and
                // no update fires.
                if (!rngContainer.RangeIsOK)
                {
                    return;
                }

                var target = rngContainer.Range;

                // The map lives on the book, so comparers built over the same book compare against
                // the same stored hashes.
                var refs = _book.RangeHashCodes;
                // The address string is the map key, so the same cells must always be addressed
                // with these same flags to match earlier entries.
                var addr = target.GetAddress(true, true, true);
                // The hash is built only from cell values, so a change that leaves every value the
                // same is not seen as a change.
                var hc = HashCodeExtensions.GetHashCode(target.Select(c => c.Value), 17, 31);

                // A range seen for the first time has no stored hash and counts as changed, so the
                // first check always records it and may trigger an update.
                if (!refs.TryGetValue(addr, out var refhc) || !Equals(hc, refhc))
                {
                    // The new hash is stored even when refresh is off, so a later check compares
                    // against it and the same change is not reported again.
                    refs[addr] = hc;
                    if (RefreshOnDrivingCellChange)
                    {
                        _onUpdate();
                    }
                }
            }

            /// <summary>
            /// With _checkRefreshSetting false this is always true; with it true, a null _obj still
            /// gives true, so only a non-null _obj whose RefreshOnDrivingCellChange is false turns
            /// updates off.
            /// </summary>
            internal bool RefreshOnDrivingCellChange => !_checkRefreshSetting || ((_obj == null) || _obj.RefreshOnDrivingCellChange);
            /// <summary>
            /// False only when _checkRefreshSetting is true, _obj and _linkobj are both non-null,
            /// and _linkobj.RefreshOnReportLinkChange is false; every other combination gives true.
            /// </summary>
            internal bool RefreshOnReportLinkChange => !_checkRefreshSetting || ((_obj == null) || (_linkobj == null) || _linkobj.RefreshOnReportLinkChange);
        }

        /// <summary>
        /// Gather small multiple input variables.
        /// Redundant (null) inputs allowed.
        /// </summary>
        private class GatherSmallMultipleInputsIterator
        {
            /// <summary>
            /// The chart whose definition is read afresh each time SmallMultipleVariables is
            /// enumerated.
            /// </summary>
            private readonly SmallMultipleChart _smallmult;
            private readonly VariableComparer _vComp;

            /// <summary>
            /// Book, chart and OnUpdate are handed to the comparer, which does all change checking;
            /// this class only supplies the variables.
            /// </summary>
            public GatherSmallMultipleInputsIterator(WebBook Book, SmallMultipleChart smallmult, Action OnUpdate)
            {
                _vComp = new VariableComparer(Book, smallmult, OnUpdate);
                _smallmult = smallmult;
            }

            protected void OnVariable(IVariable v)
            {
                _vComp.CheckForChange(v);
            }

            /// <summary>
            /// Yields all three limits whether or not they are set, so null entries reach
            /// CheckForChange, which skips them.
            /// </summary>
            private static IEnumerable<IVariable> GetAxisVariables(AxisTemplate axis)
            {
                yield return axis.Minimum;
                yield return axis.Maximum;
                yield return axis.Crossing;
            }

            /// <summary>
            /// Find cells driving the small multiple report.
            /// </summary>
            private IEnumerable<IVariable> SmallMultipleVariables
            {
                get
                {
                    // The X axis and both Y axes each contribute minimum, maximum and crossing,
                    // nine axis inputs in all; as a lazy iterator, this sequence is rebuilt from
                    // the current chart on each enumeration.
                    var areYAxes = new[] { _smallmult.Template.ChartArea.AxisY, _smallmult.Template.ChartArea.AxisX, _smallmult.Template.ChartArea.AxisY2 };

                    foreach (var yAxis in areYAxes)
                    {
                        foreach (var av in GetAxisVariables(yAxis))
                        {
                            yield return av;
                        }
                    }

                    foreach (var trendline in _smallmult.Trendlines)
                    {
                        yield return trendline.Series;
                    }

                    // Measure column field names count as inputs only for table-query and tabular
                    // sources.
                    if ((_smallmult.DataSourceType == DataSourceTypes.TableQuery) || (_smallmult.DataSourceType == DataSourceTypes.Tabular))
                    {
                        foreach (var msc in _smallmult.MeasureColumns)
                        {
                            yield return msc.FieldName;
                        }
                    }

                    yield return _smallmult.ReferenceInfoValues;
                    if (_smallmult.CustomChartType == SmallMultipleChart.CustomChartTypes.Business)
                    {
                        // Only the first part of the business chart supplies variables.
                        var bc = _smallmult.BusinessChart.Parts[0];

                        foreach (var v in bc.GetVariables())
                        {
                            yield return v;
                        }
                    }
                }
            }

            public void FindObjects()
            {
                // Each call enumerates the property again, so inputs changed since construction
                // are picked up.
                foreach (var v in SmallMultipleVariables)
                {
                    OnVariable(v);
                }
            }

            public bool HasRangeInputs(Data.ReportDefinition.Axes[] axes)
            {
                // Enumeration stops at the first range variable, so the remaining inputs are not
                // produced.
                foreach (var v in SmallMultipleVariables)
                {
                    if (v is IRangeVariable)
                    {
                        return true;
                    }
                }

                // Find report with driving ranges (if no rangevariables found);
                if ((_smallmult.DataSourceType == DataSourceTypes.TableQuery) && _smallmult.Report.GetDrivingRanges(axes).Any())
                {
                    // With no range variable among the inputs, a table-query chart still counts as
                    // range-driven if its report has driving ranges for the given axes; other
                    // source types, or no such ranges, give false.
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gather tabular report input variables.
        /// </summary>
        private class GatherTabularInputsIterator : Data.TabularDefinition.TabularReportObjectIterator
        {
            /// <summary>
            /// Does the change checking for every variable the base iterator reaches.
            /// </summary>
            private readonly VariableComparer _vComp;

            /// <summary>
            /// The base iterator walks rep and calls the overrides below; obj and Book go to the
            /// comparer with OnUpdate.
            /// </summary>
            public GatherTabularInputsIterator(WebBook Book, IRangeDrivenObject obj, Data.TabularDefinition.TabularReport rep, Action OnUpdate)
                : base(rep)
            {
                _vComp = new VariableComparer(Book, obj, OnUpdate);
            }

            protected void OnVariable(IVariable v)
            {
                _vComp.CheckForChange(v);
            }

            #region Tabular Template Iterator

            protected override void OnReport(Data.TabularDefinition.TabularReport rep)
            {
                // The report's view is itself a variable input.
                OnVariable(rep.View);
            }

            protected override void OnColumn(Data.TabularDefinition.Column column)
            {
                // Only calculated measures contribute an input, their DAX expression; other column
                // kinds add nothing.
                if (column is Data.TabularDefinition.CalculatedMeasure cm)
                {
                    OnVariable(cm.Dax);
                }
            }

            protected override void OnRanking(Data.TabularDefinition.TableRanking ranking)
            {
                // Both the top or bottom choice and the count of a ranking are tracked.
                OnVariable(ranking.IsTop);
                OnVariable(ranking.Count);
            }

            #region Filters

            protected override void OnFilterItem(Data.TabularDefinition.StringFilterItem item)
            {
                // Scalar filter items hand over their single Value; the array kinds from 874 on
                // hand over Values, which CheckForChange dispatches by element type.
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.IntFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DoubleFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.BoolFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DateTimeFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.IntNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DoubleNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.BoolNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DateTimeNullFilterItem item)
            {
                OnVariable(item.Value);
            }

            protected override void OnFilterItem(Data.TabularDefinition.StringArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.IntArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DoubleArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.BoolArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DateTimeArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.IntNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DoubleNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.BoolNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            protected override void OnFilterItem(Data.TabularDefinition.DateTimeNullArrayFilterItem item)
            {
                OnVariable(item.Values);
            }

            #endregion
            #endregion
        }

        /// <summary>
        /// This enum is used to identify what input types are found in a given report
        /// </summary>
        [Flags]
        protected enum ReportInputTypes
        {
            /// <summary>
            /// Flag values, so a report with both kinds of input is SetProperty | DrivenRange,
            /// which is 3.
            /// </summary>
            None = 0,
            SetProperty = 1,
            DrivenRange = 2
        }
    }
}
