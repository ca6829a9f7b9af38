/*
 * Edits how one Qlik dimension groups its leftover members into an "Others" row, how each
 * hierarchy level is sorted, and whether the row axis sorts by y value. Assigning Report creates a
 * measure picker for the cube's measures hierarchy. Assigning Dimension then loads that
 * dimension's levels and makes sure it carries a QlikDimensionFunction. Levels are only loaded
 * when Report is already set, so Report has to be assigned first. Each editable value is either
 * written straight onto the Qlik definition or kept as an override in Function.Variables, keyed by
 * a property path string, and UpdateVariable routes range view model changes into that dictionary.
 */
using Qlik.Engine;
using Qlik.Sense.Client.Visualizations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Qlik;
using TalmeVio.Data.Qlik.QlikReportDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections
{
    /// <summary>
    /// Keeps almost no Qlik state of its own: nearly every bound property reads and writes through
    /// Function or AxisFunction, which are looked up on each access.
    /// </summary>
    public class AdvancedMemberSelectionsQlikViewModel : SerialisableObjectViewModelBase
    {
        public AdvancedMemberSelectionsQlikViewModel()
        {
           
        }

        Dimension _dimension;
        public Dimension Dimension
        {
            get
            {
                return _dimension;
            }
            set
            {
                if(_dimension != value)
                {
                    _dimension = value;
                    // Hands the dimension's member sets to the base class as the object being
                    // edited; this is null when the dimension is cleared.
                    EditingObject = _dimension?.MemberSets;

                    int? count = _dimension?.MemberSelections?.Count;

                    if (Report != null)
                    {
                        // Maps each level's unique name to its caption, in the order the data
                        // engine returns them. The position of a key in this dictionary is used as
                        // the index into SortCriterias. ToDictionary throws if two levels share a
                        // unique name.
                        Levels = DataEngine.GetHierLevelsOrdered(this.Report.Connection, _dimension.UniqueName)
                                    .ToDictionary(lvl => lvl["LEVEL_UNIQUE_NAME"], lvl => lvl["LEVEL_CAPTION"]);
                        // Selects the first level for sorting, or a null key when there are no
                        // levels. This setter calls SetSortExpressionValue, which does nothing
                        // while no Function exists yet; SetUpFunction calls it again once one
                        // does.
                        SortingLevelUniqueName = Levels.FirstOrDefault().Key;
                        // The dimension counts as the measures dimension when its unique name
                        // equals the cube's measures hierarchy property.
                        IsMeasuresDimension = Dimension.UniqueName == DataEngine.GetCubeProp(this.Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                    }

                    // Runs after Levels is filled, because SetUpFunction sizes the sort criteria
                    // from Levels.Count.
                    SetUpFunction();

                    OnPropertyChanged("Dimension");
                    // Levels changes together with Dimension but has a private setter, so it is
                    // announced here by hand.
                    OnPropertyChanged("Levels");
                }
            }
        }

        public bool IsMeasuresDimension { get; private set; }

        Report _report;
        public Report Report
        {
            get
            {
                return _report;
            }
            set
            {
                if(_report != value)
                {
                    _report = value;
                    // A new picker is created on every report change, pointed at the report's
                    // connection and scoped to the measures hierarchy.
                    MeasureMemberPicker = new MemberPickerViewModel(this.Context, _report.Connection);
                    MeasureMemberPicker.SetDimension(DataEngine.GetCubeProp(_report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"), null);
                    MeasureMemberPicker.PropertyChanged += MeasureMemberPicker_PropertyChanged;

                    OnPropertyChanged("Report");
                }
            }
        }

        /// <summary>
        /// When a measure is picked, converts it to a Qlik expression and stores it on the active
        /// sort criterion. It then removes any variable override for that criterion, so the fixed
        /// expression takes effect. For level index 1 the removed key is
        /// "Def.SortCriterias[1].Expression".
        /// </summary>
        private void MeasureMemberPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(MemberPickerViewModel.SelectedUniqueName))
            {
                string expression = QlikConvertor.GetExpressionForMeasure(DataEngine.GetAccessor(Report.Connection), Report.Connection, MeasureMemberPicker.SelectedUniqueName);
                ActiveSortCriteria.Expression = expression;
                if(Function.Variables.ContainsKey("Def.SortCriterias[" + ActiveSortCriteriaIndex + "].Expression"))
                {
                    Function.Variables.Remove("Def.SortCriterias[" + ActiveSortCriteriaIndex + "].Expression");
                }
            }
        }

        public MemberPickerViewModel MeasureMemberPicker { get; private set; }

        public Dictionary<string, string> Levels { get; private set; }

        /// <summary>
        /// The level picker is only worth showing when the hierarchy has more than one level.
        /// </summary>
        public bool ShowLevels => this.Levels.Count > 1;

        ReportContext _reportContext;
        public ReportContext ReportContext
        {
            get
            {
                return _reportContext;
            }
            set
            {
                if(_reportContext != value)
                {
                    _reportContext = value;
                    OnPropertyChanged("ReportContext");
                }
            }
        }

        SetFunctionCollection _setFunctionsOverride;
        public SetFunctionCollection SetFunctionsOverride
        {
            get
            {
                return _setFunctionsOverride;
            }
            set
            {
                if(_setFunctionsOverride != value)
                {
                    _setFunctionsOverride = value;
                    OnPropertyChanged("SetFunctionsOverride");
                }
            }
        }

        /// <summary>
        /// Makes sure a QlikDimensionFunction exists, keeps one sort criterion per level, and then
        /// builds the range view models for the other limit, the other count and the comparison
        /// operator. Each of these starts from an existing variable override or, when there is
        /// none, from the fixed value on the definition.
        /// </summary>
        private void SetUpFunction()
        {
            IVariable variable;
            IVariable otherCountedValue;
            IVariable operatorRangeValue;

            if (Function == null)
            {
                QlikDimensionFunction function = CreateQlikDimensionFunction();
                // After this Add, the Function getter finds the new instance, so every later
                // Function access in this method reaches it.
                Dimension.SetFunctions.Add(function);
            }

            // A count mismatch replaces all criteria, and settings on the old ones are lost. For
            // example, 3 levels and 2 criteria give three new criteria, each sorting ascending by
            // text and by number, with the zero value for expression sort.
            if(Function.QlikDimensionDef.Def.SortCriterias.Count() != Levels.Count)
            {
                List<SortCriteria> sortCriterias = new List<SortCriteria>();

                foreach(var l in Levels)
                {
                    sortCriterias.Add(new SortCriteria() { SortByAscii = SortDirection.Ascending, SortByNumeric = SortDirection.Ascending, SortByExpression = (SortDirection)0 });
                }

                Function.QlikDimensionDef.Def.SortCriterias = sortCriterias;
            }

            // An existing variable wins. Otherwise the fixed string is parsed, and a null or
            // unparsable value such as "abc" leaves result at 0.
            if (!Function.Variables.TryGetValue("OtherTotalSpec.OtherLimit", out variable))
            {
                double result;
                double.TryParse(Function.QlikDimensionDef.OtherTotalSpec.OtherLimit, out result);
                variable = new DoubleVariable(result);
            }
            
            // The callback passes the property itself, and UpdateVariable compares it by reference
            // to decide which key to write.
            OtherLimitValue = new DoubleRangeViewModel(Context, variable, true, (r) => UpdateVariable(OtherLimitValue, r));

            if (!Function.Variables.TryGetValue("OtherTotalSpec.OtherCounted", out otherCountedValue))
            {
                int result;
                Int32.TryParse(Function.QlikDimensionDef.OtherTotalSpec.OtherCounted, out result);
                otherCountedValue = new IntVariable(result);
            }
            
            OtherCountedValue = new IntRangeViewModel(Context, otherCountedValue, true, (r) => UpdateVariable(OtherCountedValue, r));

            // Translates the fixed limit mode into an operator variable, and any unlisted mode
            // falls back to greater than or equal.
            if(!Function.Variables.TryGetValue("OtherTotalSpec.OtherLimitMode", out operatorRangeValue))
            {
                operatorRangeValue = Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode switch
                {
                    OtherLimitMode.OTHER_GT_LIMIT => new ComparisonOperatorVariable(ComparisonOperators.GreaterThan),
                    OtherLimitMode.OTHER_LE_LIMIT => new ComparisonOperatorVariable(ComparisonOperators.LessThanOrEqualTo),
                    OtherLimitMode.OTHER_LT_LIMIT => new ComparisonOperatorVariable(ComparisonOperators.LessThan),
                    OtherLimitMode.OTHER_GE_LIMIT => new ComparisonOperatorVariable(ComparisonOperators.GreaterThanOrEqualTo),
                    _ => new ComparisonOperatorVariable(ComparisonOperators.GreaterThanOrEqualTo),
                };
            }

            OperatorRange = new RangeViewModel(Context, operatorRangeValue, true, (r) => UpdateVariable(OperatorRange, r));
            // Called here because Function is now certain to exist, so the expression box is built
            // for the current level.
            SetSortExpressionValue();


            OnPropertyChanged("Function");

        }

        /// <summary>
        /// Creates a QlikAxisFunction with an empty hypercube definition on the rows axis when none
        /// exists, so AxisFunction is non-null afterwards.
        /// </summary>
        private void SetUpAxisFunction()
        {
            if (AxisFunction == null)
            {
                QlikAxisFunction axisFunction = new QlikAxisFunction() { QlikCubeDef = new HyperCubeDef() };
                Report.Axes[Axes.Rows].SetFunctions.Add(axisFunction);
            }

            OnPropertyChanged("AxisFunction");
        }

        /// <summary>
        /// Rebuilds the expression editor for the active level. If the stored expression converts
        /// back to a measure, that measure is selected in the picker and the text box starts empty.
        /// </summary>
        private void SetSortExpressionValue()
        {
            if (Function != null)
            {
                string expression = GetSortExpression();
                bool isMeasure = false;

                if (!string.IsNullOrEmpty(expression) && QlikConvertor.TryGetMeasureForExpression(DataEngine.GetAccessor(Report.Connection), Report.Connection, expression, out string measure))
                {
                    MeasureMemberPicker.MemberSelected(measure);
                    isMeasure = true;
                }

                // An override already stored for this level's expression takes precedence over the
                // value derived above.
                if(!Function.Variables.TryGetValue("Def.SortCriterias[" + ActiveSortCriteriaIndex + "].Expression", out IVariable expressionValue))
                {
                    // Set the empty value for the expression text box if a member is selected
                    expressionValue = isMeasure ? new StringVariable() : new StringVariable(expression);
                }

                SortExpresionValue = new StringRangeViewModel(Context, expressionValue, true, (r) => UpdateVariable(SortExpresionValue, r));
                OnPropertyChanged("SortExpresionValue");
            }
        }

        /// <summary>
        /// Matches on exact type, so subclasses of QlikDimensionFunction are not returned. The
        /// result is null until one is added.
        /// </summary>
        public QlikDimensionFunction Function
        {
            get
            {
                return this.Dimension.SetFunctions.FirstOrDefault(f => f.GetType() == typeof(QlikDimensionFunction)) as QlikDimensionFunction;
            }
        }

        public QlikAxisFunction AxisFunction
        {
            get
            {
                // Same exact-type lookup, on the rows axis of the report.
                return this.Report.Axes[Axes.Rows].SetFunctions.FirstOrDefault(f => f.GetType() == typeof(QlikAxisFunction)) as QlikAxisFunction;
            }
        }

        /// <summary>
        /// Builds a function with an empty dimension definition, a fresh other/total spec and
        /// localised "Others" and "Total" labels.
        /// </summary>
        private QlikDimensionFunction CreateQlikDimensionFunction()
        {
            QlikDimensionFunction result = new QlikDimensionFunction() { QlikDimensionDef = new HyperCubeDimensionDef() };

            result.QlikDimensionDef.OtherTotalSpec = new OtherTotalSpecProp();
            result.QlikDimensionDef.OtherLabel = TextResources.GetString("Others");
            result.QlikDimensionDef.TotalLabel = TextResources.GetString("Total");

            return result;
        }

        public string OtherLabel
        {
            get
            {
                return Function.QlikDimensionDef.OtherLabel;

            }
            set
            {
                Function.QlikDimensionDef.OtherLabel = value;
                OnPropertyChanged("OtherLabel");

            }
        }

        public string TotalLabel
        {
            get
            {
                return Function.QlikDimensionDef.TotalLabel;
            }
            set
            {
                Function.QlikDimensionDef.TotalLabel = value;
                OnPropertyChanged("TotalLabel");
            }
        }

        /// <summary>
        /// Builds a new dictionary on every read, pairing each other mode with its localised
        /// caption.
        /// </summary>
        public Dictionary<OtherMode, string> Limitations
        {
            get
            {
                return new Dictionary<OtherMode, string>
                {
                    { OtherMode.OTHER_OFF, TextResources.GetString("OtherMode_OTHER_OFF") },
                    { OtherMode.OTHER_COUNTED, TextResources.GetString("OtherMode_OTHER_COUNTED") },
                    { OtherMode.OTHER_ABS_LIMITED, TextResources.GetString("OtherMode_OTHER_ABS_LIMITED") },
                    { OtherMode.OTHER_REL_LIMITED, TextResources.GetString("OtherMode_OTHER_REL_LIMITED") }
                };
            }
        }

        public OtherMode OtherMode
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherMode;
            }
            set
            {
                // Compares with the stored mode, so notifications only fire on a real change. They
                // include the derived flags that read the same field.
                if(OtherMode != value)
                {
                    Function.QlikDimensionDef.OtherTotalSpec.OtherMode = value;
                    OnPropertyChanged("OtherMode");
                    OnPropertyChanged("IsOtherCounted");
                    OnPropertyChanged("IsOtherLimitedAbs");
                    OnPropertyChanged("IsOtherLimitedRel");
                    OnPropertyChanged("IsOtherLimited");
                }
            }
        }

        public bool IsOtherCounted
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherMode == OtherMode.OTHER_COUNTED;
            }
        }

        public bool IsOtherLimitedAbs
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherMode == OtherMode.OTHER_ABS_LIMITED;
            }
        }

        public bool IsOtherLimitedRel
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherMode == OtherMode.OTHER_REL_LIMITED;
            }
        }

        /// <summary>
        /// True for either absolute or relative limiting.
        /// </summary>
        public bool IsOtherLimited
        {
            get
            {
                return IsOtherLimitedAbs || IsOtherLimitedRel;
            }
        }

        public bool IsOtherSortAsc
        {
            get
            {
                // The default sort mode counts as ascending. The setter only ever writes ascending
                // or descending.
                return Function.QlikDimensionDef.OtherTotalSpec.OtherSortMode == OtherSortMode.OTHER_SORT_DEFAULT
                            || Function.QlikDimensionDef.OtherTotalSpec.OtherSortMode == OtherSortMode.OTHER_SORT_ASCENDING;
            }

            set
            {
                Function.QlikDimensionDef.OtherTotalSpec.OtherSortMode = value ? OtherSortMode.OTHER_SORT_ASCENDING : OtherSortMode.OTHER_SORT_DESCENDING;
                OnPropertyChanged("IsOtherSortAsc");
                OnPropertyChanged("IsOtherSortDesc");
            }
        }

        public bool IsOtherSortDesc
        {
            get
            {
                return !IsOtherSortAsc;
            }
            set
            {
                IsOtherSortAsc = !value;
            }
        }

        /// <summary>
        /// True when no variable override for the limit mode exists, meaning the fixed operator on
        /// the definition is used.
        /// </summary>
        public bool UseFixedComparisonOperator
        {
            get
            {
                return !Function.Variables.ContainsKey("OtherTotalSpec.OtherLimitMode");
            }
            set
            {
                if(UseFixedComparisonOperator != value)
                {
                    if (value)
                        Function.Variables.Remove("OtherTotalSpec.OtherLimitMode");
                    else
                        Function.Variables["OtherTotalSpec.OtherLimitMode"] = new ComparisonOperatorRangeVariable(OperatorRange.Range);
                }
                // Raised even when the value did not change.
                OnPropertyChanged(nameof(UseFixedComparisonOperator));
            }
        }

        /// <summary>
        /// Each of the four operator setters writes its own mode whatever value is passed, and then
        /// notifies all four so the others re-read as false.
        /// </summary>
        public bool IsOtherLimitGE
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode == OtherLimitMode.OTHER_GE_LIMIT;
            }
            set
            {
                Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode = OtherLimitMode.OTHER_GE_LIMIT;
                OnPropertyChanged("IsOtherLimitGE");
                OnPropertyChanged("IsOtherLimitGT");
                OnPropertyChanged("IsOtherLimitLE");
                OnPropertyChanged("IsOtherLimitLT");
            }
        }

        public bool IsOtherLimitGT
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode == OtherLimitMode.OTHER_GT_LIMIT;
            }
            set
            {
                Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode = OtherLimitMode.OTHER_GT_LIMIT;
                OnPropertyChanged("IsOtherLimitGE");
                OnPropertyChanged("IsOtherLimitGT");
                OnPropertyChanged("IsOtherLimitLE");
                OnPropertyChanged("IsOtherLimitLT");
            }
        }

        public bool IsOtherLimitLE
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode == OtherLimitMode.OTHER_LE_LIMIT;
            }
            set
            {
                Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode = OtherLimitMode.OTHER_LE_LIMIT;
                OnPropertyChanged("IsOtherLimitGE");
                OnPropertyChanged("IsOtherLimitGT");
                OnPropertyChanged("IsOtherLimitLE");
                OnPropertyChanged("IsOtherLimitLT");
            }
        }

        public bool IsOtherLimitLT
        {
            get
            {
                return Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode == OtherLimitMode.OTHER_LT_LIMIT;
            }
            set
            {
                Function.QlikDimensionDef.OtherTotalSpec.OtherLimitMode = OtherLimitMode.OTHER_LT_LIMIT;
                OnPropertyChanged("IsOtherLimitGE");
                OnPropertyChanged("IsOtherLimitGT");
                OnPropertyChanged("IsOtherLimitLE");
                OnPropertyChanged("IsOtherLimitLT");
            }
        }

        public RangeViewModel OperatorRange { get; set; }

        public bool IsOtherShowTotal
        {
            get
            {
                // The total row is on only for TOTAL_EXPR; any other stored mode reads as off.
                return Function.QlikDimensionDef.OtherTotalSpec.TotalMode == TotalMode.TOTAL_EXPR;
            }
            set
            {
                if (value)
                {
                    Function.QlikDimensionDef.OtherTotalSpec.TotalMode = TotalMode.TOTAL_EXPR;
                }
                else
                {
                    Function.QlikDimensionDef.OtherTotalSpec.TotalMode = TotalMode.TOTAL_OFF;
                }
                OnPropertyChanged("IsOtherShowTotal");
            }
        }

        public DoubleRangeViewModel OtherLimitValue { get; private set; }

        public IntRangeViewModel OtherCountedValue { get; private set; }

        /// <summary>
        /// Stores a changed range value as a variable override, choosing the key by which view
        /// model raised it. The sort expression key uses the index of the level active at call
        /// time. The operator branch ignores r and rebuilds the variable from OperatorRange.Range.
        /// </summary>
        private void UpdateVariable(RangeViewModel rangeVm, IVariable r)
        {
            if(rangeVm == OtherLimitValue)
            {
                Function.Variables["OtherTotalSpec.OtherLimit"] = r;
            }
            if(rangeVm == OtherCountedValue)
            {
                Function.Variables["OtherTotalSpec.OtherCounted"] = r;
            }
            if(rangeVm == SortExpresionValue)
            {
                Function.Variables["Def.SortCriterias[" + ActiveSortCriteriaIndex + "].Expression"] = r;
            }
            if(rangeVm == OperatorRange)
            {
                Function.Variables["OtherTotalSpec.OtherLimitMode"] = new ComparisonOperatorRangeVariable(OperatorRange.Range);
            }
        }

        public Dictionary<SortDirection, string> SortDirections
        {
            get
            {
                return new Dictionary<SortDirection, string>()
                {
                    { SortDirection.Ascending, TextResources.GetString("Ascending") },
                    { SortDirection.Descending, TextResources.GetString("Descending") },
                };
            }
        }

        string _sortingLevelUniqueName;
        public string SortingLevelUniqueName
        {
            get
            {
                return _sortingLevelUniqueName;
            }
            set
            {
                // Changing the level changes which criterion every sort property reads, so all of
                // those properties are notified and the expression editor is rebuilt for the new
                // level.
                if(SortingLevelUniqueName != value)
                {
                    _sortingLevelUniqueName = value;
                    OnPropertyChanged("SortingLevelUniqueName");
                    OnPropertyChanged("ActiveSortCriteria");
                    OnPropertyChanged("CustomSort");
                    OnPropertyChanged("CustomSortDirection");
                    OnPropertyChanged("SortByExpression");
                    SetSortExpressionValue();
                }
            }
        }

        /// <summary>
        /// Position of the selected level in Levels, or -1 when the name is not a key, including
        /// when it is null.
        /// </summary>
        private int ActiveSortCriteriaIndex
        {
            get
            {
                return Levels.Keys.ToList().IndexOf(SortingLevelUniqueName);
            }

        }

        /// <summary>
        /// Reads the criterion at the same position as the selected level, so SortCriterias has to
        /// stay in step with Levels; an index of -1 throws.
        /// </summary>
        public SortCriteria ActiveSortCriteria
        {
            get
            {
                return Function.QlikDimensionDef.Def.SortCriterias.ToArray()[ActiveSortCriteriaIndex];
            }
        }

        public bool CustomSort
        {
            get
            {
                // Custom sort is simply the inverse of the definition's AutoSort flag.
                return !Function.QlikDimensionDef.Def.AutoSort;
            }
            set
            {
                Function.QlikDimensionDef.Def.AutoSort = !value;
                OnPropertyChanged("CustomSort");
                OnPropertyChanged("CustomSortDirection");
            }
        }

        public SortDirection CustomSortDirection
        {
            get
            {
                // Reports the expression direction when expression sort is on, and otherwise the
                // text direction.
                return SortByExpression ? ActiveSortCriteria.SortByExpression : ActiveSortCriteria.SortByAscii;
            }
            set
            {
                // Expression sort and text/number sort are kept exclusive: the side not in use is
                // set to the zero value.
                if(SortByExpression)
                {
                    ActiveSortCriteria.SortByAscii = 0;
                    ActiveSortCriteria.SortByNumeric = 0;
                    ActiveSortCriteria.SortByExpression = value;
                }
                else
                {
                    ActiveSortCriteria.SortByAscii = value;
                    ActiveSortCriteria.SortByNumeric = value;
                    ActiveSortCriteria.SortByExpression = (SortDirection)0;
                }
                OnPropertyChanged("CustomSortDirection");
            }
        }

        public bool SortByExpression
        {
            get
            {
                // Expression sort counts as on only when that field holds Ascending or Descending.
                return ActiveSortCriteria.SortByExpression == SortDirection.Ascending || ActiveSortCriteria.SortByExpression == SortDirection.Descending;
            }
            set
            {
                // Reads the current direction before the flag flips, then moves it to the other
                // side. With text sort Descending, setting true gives expression Descending and
                // zero for text and number.
                SortDirection customSortDirection = CustomSortDirection;
                ActiveSortCriteria.SortByExpression = value ? customSortDirection : (SortDirection)0;
                ActiveSortCriteria.SortByAscii = ActiveSortCriteria.SortByNumeric = value ? (SortDirection)0 : customSortDirection;
                OnPropertyChanged("SortByExpression");
                OnPropertyChanged("ActiveSortCriteria");
            }
        }

        bool _useCustomExpression;
        /// <summary>
        /// Held only in this view model and not written to the Qlik definition.
        /// </summary>
        public bool UseCustomExpression
        {
            get
            {
                return _useCustomExpression;
            }
            set
            {
                if (UseCustomExpression != value)
                {
                    _useCustomExpression = value;
                    OnPropertyChanged(nameof(UseCustomExpression));
                }
            }
        }

        /// <summary>
        /// Returns the active level's stored sort expression, or null when the index is past the
        /// end of the criteria or no expression is set.
        /// </summary>
        public string GetSortExpression()
        {
            var sC = Function.QlikDimensionDef.Def.SortCriterias.ToArray();
            var scr = sC.Length > ActiveSortCriteriaIndex ? sC[ActiveSortCriteriaIndex] : null;
            if (scr != null && scr.Expression != null)
                return scr.Expression;
            return null;
        }

        public StringRangeViewModel SortExpresionValue { get; private set; }

        public bool SortByYValue
        {
            get
            {
                // Reads false when no axis function exists yet.
                return this.AxisFunction?.QlikCubeDef.SortbyYValue == 1 || this.AxisFunction?.QlikCubeDef.SortbyYValue == -1;
            }
            set
            {
                // Creates the axis function first so the assignment below has a target.
                SetUpAxisFunction();
                AxisFunction.QlikCubeDef.SortbyYValue = (char)(value ? 1 : 0);

                OnPropertyChanged(nameof(SortByYValue));
                OnPropertyChanged(nameof(SortByYValueDirection));
            }
        }

        public SortDirection SortByYValueDirection
        {
            get
            {
                // Reads Descending when there is no axis function or the stored value is anything
                // but 1.
                return AxisFunction?.QlikCubeDef.SortbyYValue == 1 ? SortDirection.Ascending : SortDirection.Descending;
            }
            set
            {
                if (AxisFunction != null)
                {
                    // Writing Descending stores -1. The on state reads 1 or -1, so both
                    // directions keep sort by y value on.
                    AxisFunction.QlikCubeDef.SortbyYValue = value == SortDirection.Ascending ? 1 : -1;
                    OnPropertyChanged(nameof(SortByYValueDirection));
                }
            }
        }
    }
}
