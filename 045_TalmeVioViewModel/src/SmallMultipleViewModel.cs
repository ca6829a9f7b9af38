/*
 * Binds a SmallMultipleChart to the view. It opens the property dialog on edit, exposes the
 * template legend as five mutually exclusive flags, and holds waterfall and category options for
 * one selected data point. SetSelectedPoint fills those options from the point's business chart
 * info, the chart's customised tuples and, for cube waterfall charts using business rules, the
 * matching subtotal rules found by GetSubtotalRules. Template changes end in OnEdited. A switch of
 * control type instead goes through the controller and the ChartControlTypeChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class SmallMultipleViewModel : ResizeableControlViewModel
    {
        /// <summary>
        /// Backing fields for the selected point's options. SetSelectedPoint fills them, and each
        /// setter raises change notification only when the value differs.
        /// </summary>
        private bool _waterfallIsTotal;
        private bool _waterfallIsSubtotal;
        private bool _waterfallIsSubtotalFromRule;
        private int _waterfallSubtotalCountFromRule;
        private bool _waterfallAutoTotalAfter;
        private bool _waterfallNegate;
        private bool _categoryIsTotal;
        private bool _categoryHasGapAfter;
        /// <summary>
        /// Starts true, so navigation controls show by default whenever the chart displays
        /// back/forward controls.
        /// </summary>
        private bool _interactionControlsVisible = true;

        public SmallMultipleViewModel(ApplicationContext ctx, SmallMultipleChart chart) : base(ctx)
        {
            SmallMultipleChart = chart;
            // Caption takes the chart title once, at construction.
            Caption = chart.Title;

            Refresh = new RelayCommand(_ => { OnRefresh(); });
            // Each legend command assigns true to an IsLegend property, whose setter routes to
            // OnLegendType.
            LegendNone = new RelayCommand(_ => { IsLegendNone = true; });
            LegendLeft = new RelayCommand(_ => { IsLegendLeft = true; });
            LegendRight = new RelayCommand(_ => { IsLegendRight = true; });
            LegendTop = new RelayCommand(_ => { IsLegendTop = true; });
            LegendBottom = new RelayCommand(_ => { IsLegendBottom = true; });
        }

        public SmallMultipleChart SmallMultipleChart { get; private set; }

        /// <summary>
        /// The chart's UseNewSmallMultiples value is captured before the dialog so a switch of
        /// control type can be told apart from an ordinary edit. Holding Shift, or an Analysis
        /// Services or TalmeVio data source, opens the ISmallMultipleProperties dialog; otherwise
        /// IDynamicChartProperties opens. A cancelled or closed dialog (false or null) changes
        /// nothing.
        /// </summary>
        internal override void OnEdit()
        {
            var used = SmallMultipleChart.UseNewSmallMultiples;
            // Masking Modifiers with Shift gives nonzero whenever Shift is down, whatever other
            // keys are held.
            bool useOld = 0 != (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift);
            bool isNewChart = SmallMultipleChart.DataSourceType == DataSourceTypes.Cube || SmallMultipleChart.DataSourceType == DataSourceTypes.Tabular;

            if ((useOld || isNewChart ? FormExtensions.ShowDialog<ISmallMultipleProperties>(p => p.SetContext(SmallMultipleChart)) : FormExtensions.ShowDialog<IDynamicChartProperties>(p => p.SetContext(SmallMultipleChart))).GetValueOrDefault())
            {
                // A flag that differs from the captured value runs the controller's type change
                // and then raises ChartControlTypeChanged. Otherwise OnEdited runs, so exactly one
                // of the two follows an accepted dialog.
                if (SmallMultipleChart.UseNewSmallMultiples != used)
                {
                    new SmallMultipleChartController(DataEngine, Workbook, SmallMultipleChart).ChartControlTypeChanged();

                    OnChartControlTypeChanged();
                }
                else
                    OnEdited();
            }
        }

        public event EventHandler ChartControlTypeChanged;

        internal void OnChartControlTypeChanged()
        {
            ChartControlTypeChanged?.Invoke(this, EventArgs.Empty);
        }
        
        public System.Windows.Input.ICommand Refresh { get; set; }

        public event EventHandler RefreshRequired;

        internal void OnRefresh()
        {
            RefreshRequired?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runtime-only licences get no context menu.
        /// </summary>
        public override bool ShowContextMenu => ! _ctx.LicenseCheck.IsRuntimeOnly;
        
        public bool InteractionControlsVisible 
        { 
            get => _interactionControlsVisible;
            set
            {
                // HasNavigationControls is raised as well, because it is derived from this value.
                if (InteractionControlsVisible != value)
                {
                    _interactionControlsVisible = value;
                    OnPropertyChanged(nameof(InteractionControlsVisible));
                    OnPropertyChanged(nameof(HasNavigationControls));
                }
            }
        }

        /// <summary>
        /// False when the chart is null or does not display back/forward controls.
        /// </summary>
        public bool HasNavigationControls => InteractionControlsVisible && (SmallMultipleChart?.DisplayBackForwardControls ?? false);

        #region Legend Position

        public System.Windows.Input.ICommand LegendNone { get; set; }
        public System.Windows.Input.ICommand LegendRight { get; set; }
        public System.Windows.Input.ICommand LegendLeft { get; set; }
        public System.Windows.Input.ICommand LegendBottom { get; set; }
        public System.Windows.Input.ICommand LegendTop { get; set; }

        /// <summary>
        /// Does nothing when both the enabled flag and the position already match, so repeated
        /// clicks raise no OnEdited. Otherwise all five IsLegend flags are re-raised, since
        /// selecting one option clears whichever was set before.
        /// </summary>
        public void OnLegendType(bool enabled, Positions pos)
        {
            if (SmallMultipleChart.Template.Legend.Enabled != enabled || SmallMultipleChart.Template.Legend.Position != pos)
            {
                SmallMultipleChart.Template.Legend.Enabled = enabled;
                SmallMultipleChart.Template.Legend.Position = pos;

                RequeryLegendPosition();

                OnEdited();
            }
        }

        public void RequeryLegendPosition()
        {
            OnPropertyChanged("IsLegendNone");
            OnPropertyChanged("IsLegendLeft");
            OnPropertyChanged("IsLegendRight");
            OnPropertyChanged("IsLegendBottom");
            OnPropertyChanged("IsLegendTop");
        }

        /// <summary>
        /// The setters ignore the assigned value, so any assignment, even false, selects that
        /// option. None is stored as disabled with position Right, so IsLegendRight reads false
        /// until the legend is enabled again. IsLegendNone is true whenever the legend is disabled,
        /// whatever position is stored.
        /// </summary>
        public bool IsLegendNone
        {
            get => !SmallMultipleChart.Template.Legend.Enabled;
            set => OnLegendType(false, Positions.Right);
        }
        public bool IsLegendLeft
        {
            get => SmallMultipleChart.Template.Legend.Enabled && SmallMultipleChart.Template.Legend.Position == Positions.Left;
            set => OnLegendType(true, Positions.Left);
        }
        public bool IsLegendRight
        {
            get => SmallMultipleChart.Template.Legend.Enabled && SmallMultipleChart.Template.Legend.Position == Positions.Right;
            set => OnLegendType(true, Positions.Right);
        }
        public bool IsLegendBottom
        {
            get => SmallMultipleChart.Template.Legend.Enabled && SmallMultipleChart.Template.Legend.Position == Positions.Bottom;
            set => OnLegendType(true, Positions.Bottom);
        }
        public bool IsLegendTop
        {
            get => SmallMultipleChart.Template.Legend.Enabled && SmallMultipleChart.Template.Legend.Position == Positions.Top;
            set => OnLegendType(true, Positions.Top);
        }

        /// <summary>
        /// Lets callers re-raise CanSetLegendIntegrated after the chart's stacking changes. The
        /// value is computed on read and carries no notification of its own.
        /// </summary>
        public void InvalidateCanSetLegendIntegrated()
        {
            OnPropertyChanged(nameof(CanSetLegendIntegrated));
        }

        /// <summary>
        /// False when the chart or its inner Chart is null.
        /// </summary>
        public bool CanSetLegendIntegrated => SmallMultipleChart?.Chart?.IsStacked ?? false;

        public bool IsLegendIntegrated
        {
            get => SmallMultipleChart.Template.Legend.Integrated;
            // Unlike the legend position flags, this writes and calls OnEdited even when the value
            // is unchanged. Turning integration on also forces AutoLayout on, while turning it off
            // leaves AutoLayout as it is.
            set
            {
                SmallMultipleChart.Template.Legend.Integrated = value;
                if (IsLegendIntegrated)
                {
                    SmallMultipleChart.Template.Legend.AutoLayout = true;
                }
                OnPropertyChanged(nameof(IsLegendIntegrated));
                OnEdited();
            }
        }

        #endregion

        #region Waterfall options

        public bool WaterfallIsTotal 
        { 
            get => _waterfallIsTotal;
            set
            {
                if (value != WaterfallIsTotal)
                {
                    _waterfallIsTotal = value;
                    OnPropertyChanged(nameof(WaterfallIsTotal));
                }
            }
        }

        /// <summary>
        /// Also raises WaterfallHasSubtotalCount, which is derived from this flag and
        /// WaterfallIsSubtotalFromRule.
        /// </summary>
        public bool WaterfallIsSubtotal
        {
            get => _waterfallIsSubtotal;
            set
            {
                if (value != WaterfallIsSubtotal)
                {
                    _waterfallIsSubtotal = value;
                    OnPropertyChanged(nameof(WaterfallIsSubtotal));
                    OnPropertyChanged(nameof(WaterfallHasSubtotalCount));
                }
            }
        }

        public bool WaterfallIsSubtotalFromRule 
        {
            get => _waterfallIsSubtotalFromRule;
            set
            {
                if (value != WaterfallIsSubtotalFromRule)
                {
                    _waterfallIsSubtotalFromRule = value;
                    OnPropertyChanged(nameof(WaterfallIsSubtotalFromRule));
                    OnPropertyChanged(nameof(WaterfallHasSubtotalCount));
                }
            }
        }

        public int WaterfallSubtotalCountFromRule 
        { 
            get => _waterfallSubtotalCountFromRule;
            set
            {
                if (value != WaterfallSubtotalCountFromRule)
                {
                    _waterfallSubtotalCountFromRule = value;
                    OnPropertyChanged(nameof(WaterfallSubtotalCountFromRule));
                }
            }
        }

        /// <summary>
        /// True when the point is a subtotal by its own flag or by a matching business rule.
        /// </summary>
        public bool WaterfallHasSubtotalCount => WaterfallIsSubtotal || WaterfallIsSubtotalFromRule;

        public bool WaterfallAutoTotalAfter 
        { 
            get => _waterfallAutoTotalAfter;
            set
            {
                if (value != WaterfallAutoTotalAfter)
                {
                    _waterfallAutoTotalAfter = value;
                    OnPropertyChanged(nameof(WaterfallAutoTotalAfter));
                }
            }
        }

        public bool WaterfallNegate 
        { 
            get => _waterfallNegate;
            set
            {
                if (value != WaterfallNegate)
                {
                    _waterfallNegate = value;
                    OnPropertyChanged(nameof(WaterfallNegate));
                }
            }
        }

        public bool CategoryIsTotal
        {
            get => _categoryIsTotal;
            set
            {
                if (value != CategoryIsTotal)
                {
                    _categoryIsTotal = value;
                    OnPropertyChanged(nameof(CategoryIsTotal));
                }
            }
        }

        public bool CategoryHasGapAfter
        {
            get => _categoryHasGapAfter;
            set
            {
                if (value != CategoryHasGapAfter)
                {
                    _categoryHasGapAfter = value;
                    OnPropertyChanged(nameof(CategoryHasGapAfter));
                }
            }
        }

        /// <summary>
        /// A catIdx of -1 stands for no category: no gap is looked up, and GetSubtotalRules returns
        /// nulls. CategoryIsTotal is true when a customised tuple of type CategoryIsTotal exists at
        /// that index. CategoryHasGapAfter is true when the controller finds a gap calculation for
        /// the category. Each waterfall setter raises only on change, so re-selecting the same
        /// point raises nothing.
        /// </summary>
        public void SetSelectedPoint(int catIdx, BusinessChartPart.PointInfo busPtInfo)
        {
            SmallMultipleChartController ctrlr = new SmallMultipleChartController(DataEngine, Workbook, SmallMultipleChart);
            var ctIfCat = SmallMultipleChart.CustomisedTuples.FindByIndex(0, catIdx, true, SmallMultipleChart.CustomisedTuple.Types.CategoryIsTotal);
            CategoryIsTotal = ctIfCat != null;
            var gap = catIdx == -1 ? null : ctrlr.GetCategoryGapCalculation(catIdx);
            CategoryHasGapAfter = gap != null;
            IEnumerable<IRule> applicableRules;
            SubtotalRuleAction subtotalAction;
            if (busPtInfo == null)
            {
                // Missing point info clears all four point flags at once.
                WaterfallIsTotal = WaterfallIsSubtotal = WaterfallAutoTotalAfter = WaterfallNegate = false;
            }
            else
            {
                // A point flagged neither subtotal nor total clears the Total and Subtotal values.
                if (busPtInfo.IsSubtotal)
                {
                    WaterfallIsSubtotal = true;
                    WaterfallIsTotal = false;
                }
                else if (busPtInfo.IsTotal)
                {
                    WaterfallIsTotal = true;
                    WaterfallIsSubtotal = false;
                }
                else
                {
                    WaterfallIsTotal = WaterfallIsSubtotal = false;
                }
                WaterfallAutoTotalAfter = busPtInfo.AutoTotalAfter;
                WaterfallNegate = busPtInfo.Negate;
            }

            // When the rules are not evaluated, both outputs are null. WaterfallIsSubtotalFromRule
            // and WaterfallSubtotalCountFromRule then keep their values from the previous
            // selection.
            GetSubtotalRules(catIdx, out applicableRules, out subtotalAction);
            if (applicableRules != null)
            {
                // Any() enumerates the filtered rules again, because the sequence returned by
                // GetSubtotalRules is a deferred LINQ query.
                WaterfallIsSubtotalFromRule = applicableRules.Any();
                if (WaterfallIsSubtotalFromRule)
                {
                    if (subtotalAction != null)
                    {
                        var cat = SmallMultipleChart.RetrievedMembers[0][0][catIdx];
                        // The category member is taken by catIdx from the first member list of the
                        // first axis and keyed by its UniqueName. TryGetValue leaves i at 0 when
                        // no count is stored, so a category without an entry shows 0. When no rule
                        // carries a SubtotalRuleAction, the count is left unchanged.
                        subtotalAction.SubtotalCounts.TryGetValue(cat.UniqueName, out int i);
                        WaterfallSubtotalCountFromRule = i;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the count in the first SubtotalRuleAction among the matching rules, keyed by the
        /// category member's UniqueName, and replaces any earlier count. When no such action
        /// applies, nothing is stored and the property keeps its value.
        /// </summary>
        public void SetWaterfallSubtotalCountFromRule(int catIdx, int count)
        {
            GetSubtotalRules(catIdx, out _, out var subtotalAction);
            if (subtotalAction != null)
            {
                var cat = SmallMultipleChart.RetrievedMembers[0][0][catIdx];
                subtotalAction.SubtotalCounts[cat.UniqueName] = count;
                WaterfallSubtotalCountFromRule = count;
            }
        }

        /// <summary>
        /// Rules are looked up only for waterfall bar charts that use business rules over a cube
        /// source, with a category index other than -1. Otherwise both outputs stay null, which
        /// callers tell apart from an empty match. A rule matches when its action gives a point
        /// type with the Subtotal flag for the first business chart part's chart type, and its
        /// scope applies to the category member at catIdx.
        /// </summary>
        private void GetSubtotalRules(int catIdx, out IEnumerable<IRule> subTotalTypeApplies, out SubtotalRuleAction subtotalAction)
        {
            subTotalTypeApplies = null;
            subtotalAction = null;
            if (catIdx != -1 && SmallMultipleChart.CustomChartType == SmallMultipleChart.CustomChartTypes.WaterfallBar && SmallMultipleChart.UseBusinessRules && SmallMultipleChart.DataSourceType == DataSourceTypes.Cube)
            {
                // The first member list of the first axis holds the categories, and its UniqueName
                // selects the rules.
                var catMems = SmallMultipleChart.RetrievedMembers[0].FirstOrDefault();
                if (catMems != null)
                {
                    var rules = Workbook.BusinessRuleManager.FindRules(DataEngine, SmallMultipleChart.Report.Connection, catMems.UniqueName);
                    subTotalTypeApplies = rules.Where(r => r.Action is IPointTypeRuleAction pta && pta.GetPointType(SmallMultipleChart.BusinessChart.Parts[0].ChartType).HasFlag(BusinessChart.PointTypes.Subtotal) && r.Scope.Applies(catMems[catIdx].UniqueName));
                    if (subTotalTypeApplies.Any())
                    {
                        // Only the first matching rule whose action is a SubtotalRuleAction is
                        // taken. Rules that mark a subtotal through another action type still
                        // count towards the applicable rules but supply no counts.
                        subtotalAction = subTotalTypeApplies.Select(r => new { r, sub = r.Action as SubtotalRuleAction }).Where(a => a.sub != null).Select(a => a.sub).FirstOrDefault();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The design menu requires design items to be shown, the new grid task pane setting to be
        /// on and a cube data source.
        /// </summary>
        public bool ShowDesignMenu => !HideDesignItems && _ctx.Settings.UseNewGridTaskPane && SmallMultipleChart.DataSourceType == DataSourceTypes.Cube;
    }

}
