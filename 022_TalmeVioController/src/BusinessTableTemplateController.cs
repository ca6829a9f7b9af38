/*
 * Builds predefined business-table templates for a report on a multidimensional connection.
 * InitialiseQueryForTemplate is the entry point. It picks time hierarchies from the workbook's
 * business rules, falling back to level and dimension types, and places them on report axes. It
 * stores their names and year levels on Template. It then picks a scenario hierarchy and its rule
 * members, which InitialiseTemplateColumns turns into row-member columns and expression columns.
 * Each expression column has parts that slice the scenario hierarchy by a rule member, optionally
 * with a time calculation. The controller mutates the shared Template in place.
 * SetFormatSheetDefaults registers grid formats keyed by the same name constants the columns
 * carry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Resources;

namespace TalmeVio.Controller
{
    public partial class BusinessTableTemplateController
    {
        #region Fields

        /// <summary>
        /// Engine used here for metadata lookups, member and dimension initialisation, report
        /// building and query execution.
        /// </summary>
        private DataEngine _de;
        /// <summary>
        /// Workbook that supplies business rules, grid formats, the language ID and the worksheets
        /// searched for reusable time hierarchies.
        /// </summary>
        private Model.Workbook _wb;

        #region Calc Names

        //Calc Names
        private const string namePrefix = "IBCS";
        /// <summary>
        /// Column names assigned by the Create*Column methods. SetFormatSheetDefaults uses the same
        /// strings as slice categories, so a renamed constant detaches a column from its default
        /// format. Row-member columns use memberName.
        /// </summary>
        private const string memberName = namePrefix + "Member";
        private const string valueName = namePrefix + "Value";
        private const string deltaName = namePrefix + "Delta";
        private const string deltaPctName = namePrefix + "DeltaPct";
        private const string deltaChartName = namePrefix + "DeltaChart";
        private const string deltaPctChartName = namePrefix + "DeltaPctChart";
        private const string deltaPctX100ChartName = namePrefix + "DeltaPctChartX100";
        private const string pctName = namePrefix + "Pct";

        //Calc Formats
        private const string valueFormat = "#,##0";
        /// <summary>
        /// Number formats use positive;negative;zero sections. With deltaFormat, 1234 shows as
        /// "+1,234", -5 as "-5" and 0 as "0". deltaPctFormat shows 0.2 as "+20%".
        /// </summary>
        private const string deltaFormat = "+#,##0;-#,##0;0";
        private const string deltaPctFormat = "+0%;-0%;0%";
        /// <summary>
        /// Chart variants leave the zero section empty, so a zero delta renders as a blank cell
        /// beside its micro chart.
        /// </summary>
        private const string deltaChartFormat = "+#,##0;-#,##0;";
        private const string deltaPctChartFormat = "+0%;-0%;";
        /// <summary>
        /// Has no percent sign because DeltaPctX100Expression already multiplies by 100. A ratio of
        /// 0.12 reaches the cell as 12 and shows as "+12".
        /// </summary>
        private const string deltaPctX100ChartFormat = "+0;-0;";
        /// <summary>
        /// Percent format scales by 100, so a share of 0.25 shows as "25%".
        /// </summary>
        private const string pctFormat = "0%";

        //Format Identifiers
        public const string dataName = namePrefix + "Data";
        /// <summary>
        /// Public identifiers that SetFormatSheetDefaults uses as slice categories. The
        /// previous-year, plan, actual and forecast indicators belong to the "Column" slice, and
        /// subtotal and total belong to the "Row" slice.
        /// </summary>
        public const string indicatorPYName = namePrefix + "PreviousYear";
        public const string indicatorPLName = namePrefix + "Plan";
        public const string indicatorACName = namePrefix + "Actual";
        public const string indicatorFCName = namePrefix + "Forecast";
        public const string rowSubtotalName = namePrefix + "Subtotal";
        public const string rowTotalName = namePrefix + "Total";

        #endregion

        //Calculation Expressions
        public const string DeltaExpression = "{XL3Expr0} - {XL3Expr1}";
        /// <summary>
        /// The {XL3ExprN} placeholders refer to expression parts by position, in the order they are
        /// passed to CreateColumn. IIf returns NULL when the base part is zero, so no division by
        /// zero reaches the server. For example, parts 120 and 100 give 0.2, and a base of 0 gives
        /// NULL.
        /// </summary>
        public const string DeltaPctExpression = "IIf({XL3Expr1} = 0, NULL, ({XL3Expr0} - {XL3Expr1}) / {XL3Expr1})";
        /// <summary>
        /// Same ratio scaled by 100 for chart columns: parts 120 and 100 give 20 rather than 0.2.
        /// </summary>
        public const string DeltaPctX100Expression = "IIf({XL3Expr1} = 0, NULL, ({XL3Expr0} - {XL3Expr1}) / {XL3Expr1} * 100)";
        /// <summary>
        /// Single placeholder, so GetExpressionPartCount reports 1 and a value column carries
        /// exactly one part.
        /// </summary>
        public const string ValueExpression = "{XL3Expr0}";
        /// <summary>
        /// Ratio of part 0 to part 1, NULL on a zero base. A part of 30 against a total of 120
        /// gives 0.25.
        /// </summary>
        public const string PctExpression = "IIf({XL3Expr1} = 0, NULL, {XL3Expr0} / {XL3Expr1})";
        #endregion

        #region Properties

        /// <summary>
        /// The template being built. It is assigned only by the constructor, and the initialisation
        /// methods mutate it in place, starting by clearing its columns.
        /// </summary>
        public Model.BusinessTableTemplate Template { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the engine, workbook and template without validating them; every later method
        /// dereferences them.
        /// </summary>
        public BusinessTableTemplateController(DataEngine de, Model.Workbook wb, Model.BusinessTableTemplate template)
        {
            _de = de;
            _wb = wb;
            this.Template = template;
        }

        #endregion

        #region Template Querying

        /// <summary>
        /// Rebuilds every dimension held by every column against the given connection, using the
        /// controller's own Template when none is passed.
        /// </summary>
        public void RebuildTemplate(Connection conn, Model.BusinessTableTemplate template = null)
        {
            if (template == null)
            {
                template = this.Template;
            }
            foreach (Model.BusinessTableTemplateColumn col in template.Columns)
            {
                RebuildTemplate(conn, col);
            }
        }

        /// <summary>
        /// Rebuilds the column's outer-tuple dimensions first, then the slice dimensions of each
        /// expression part, all through the engine on the same connection.
        /// </summary>
        public void RebuildTemplate(Connection conn, Model.BusinessTableTemplateColumn col)
        {
            //Rebuild outer tuple
            foreach (Dimension dim in col.OuterTuple)
            {
                _de.RebuildDimension(conn, dim);
            }

            //Rebuild parts
            foreach (Model.BusinessTableTemplateColumn.ExpressionPart exprPart in col.ExpressionParts)
            {
                foreach (Dimension dim in exprPart.Slice)
                {
                    _de.RebuildDimension(conn, dim);
                }
            }
        }

        /// <summary>
        /// Order matters here. The format and rule sheets and the refreshed formats exist before
        /// any lookups run. The time selection must set Template's hierarchy names before
        /// InitialiseTemplateMetadata reads them. The scenario selection produces the rule members
        /// that the column step consumes.
        /// </summary>
        public void InitialiseQueryForTemplate(Model.BusinessTableTemplate.PredefinedTypes templateType, Report rep)
        {
            var wbSet = ServiceProvider.Current.GetInstance<Model.WorkbookSet>();
            wbSet.EnsureFormatSheetExists(_wb);
            wbSet.EnsureBusinessRuleSheetExists(_wb);

            _wb.UpdateFormats();

            // Turns off NonEmpty on the column axis, so columns whose cells are empty are not
            // dropped from the template's fixed column layout.
            rep.Axes[Data.ReportDefinition.Axes.Columns].NonEmpty = false;

            (var timeYearDim, var timeMonthDim) = InitialiseQueryTimeSelection(templateType, rep);

            // The null-conditional access stores null hierarchy names when no time hierarchy was
            // found, and InitialiseTemplateMetadata then skips them.
            Template.TimeYearHierarchy = timeYearDim?.UniqueName;
            Template.TimeMonthHierarchy = timeMonthDim?.UniqueName;
            InitialiseTemplateMetadata(rep);

            // Filled by the scenario selection. It is null when no rule-based scenario hierarchy
            // was found, and then no rule selections reach the column builder.
            Dictionary<Model.BusinessRules.RuleTypes, string> ruleMembers;
            var scenarioDim = InitialiseQueryScenarioSelection(templateType, rep, out ruleMembers);

            //Write columns to template
            InitialiseTemplateColumns(templateType, rep.Connection, timeYearDim, timeMonthDim, scenarioDim, ruleMembers);

            //Fix orientation
            if (rep.MeasuresDimension.Dimensions.Axis.ID == Axes.Values)
            {
                // Moves the measures dimension from the Values axis to Filters. It passes the
                // first existing filter dimension, or null when the filter axis is empty.
                rep.MeasuresDimension.Move(Axes.Filters, rep.Axes[Axes.Filters].Dimensions.FirstOrDefault());
            }
        }

        /// <summary>
        /// Converts each rule member unique name into a rule selection by initialising the member
        /// on the connection. A null map becomes null selections. Then it delegates with one row
        /// hierarchy and four periods.
        /// </summary>
        public void InitialiseTemplateColumns(Model.BusinessTableTemplate.PredefinedTypes templateType, Connection conn, Dimension yearDim, Dimension monthDim, Dimension scenarioDim, Dictionary<Model.BusinessRules.RuleTypes, string> ruleMembers)
        {
            var ruleSelections = ruleMembers != null ? ruleMembers.ToDictionary(kvp => kvp.Key, kvp => new Model.BusinessTableTemplateRuleSelection(_de.InitMember(conn, kvp.Value))) : null;

            InitialiseTemplateColumns(templateType, conn, yearDim, monthDim, scenarioDim, ruleSelections);
        }

        /// <summary>
        /// Replaces all template columns with the layout for templateType. Every rule type that a
        /// case indexes must be present in ruleSelections, otherwise the dictionary lookup throws.
        /// The None case is the only one that never reads the dictionary or the dimensions.
        /// </summary>
        public void InitialiseTemplateColumns(Model.BusinessTableTemplate.PredefinedTypes templateType, Connection conn, Dimension yearDim, Dimension monthDim, Dimension scenarioDim, 
            Dictionary<Model.BusinessRules.RuleTypes, Model.BusinessTableTemplateRuleSelection> ruleSelections,
            int rowHierarchyCount = 1, int periodCount = 4)
        {
            var timeDimensionLabel = yearDim?.UniqueName;
            var timeDimensionLabelYtD = monthDim?.UniqueName;
            // Combines both hierarchy names when both exist and differ. With month "M" and year
            // "Y" this gives "M Y". When they are equal it gives just "Y", and when one is null it
            // gives the other. When both are null it gives null.
            var timeDimensionLabelYtCurrentDD = timeDimensionLabelYtD != null && timeDimensionLabel != null && timeDimensionLabelYtD != timeDimensionLabel ? timeDimensionLabelYtD + " " + timeDimensionLabel : timeDimensionLabel ?? timeDimensionLabelYtD;
            // Each fallback uses the localised "Date" text in the workbook's language, so the
            // caption templates never receive a null time label.
            var timeDimensionLabelPreviousColumn = timeDimensionLabel ?? TextResources.GetString("Date", _wb.LangID);
            var timeDimensionLabelSingleHierarchy = timeDimensionLabelYtD ?? TextResources.GetString("Date", _wb.LangID);
            var timeDimensionLabelYtCurrentDDSanitized = timeDimensionLabelYtCurrentDD ?? TextResources.GetString("Date", _wb.LangID);
            // The YTD caption appends the localised "YTD" word to the sanitised label, for example
            // "M Y YTD".
            var timeDimensionLabelYtCurrentDDYTD = timeDimensionLabelYtCurrentDDSanitized + " " + TextResources.GetString("YTD", _wb.LangID);

            // Rule abbreviations are looked up without the workbook language ID, unlike the date
            // labels above.
            var ruleTypeActual = TextResources.GetString("RuleTypes_ActualAbrev");
            var ruleTypePlan = TextResources.GetString("RuleTypes_PlanAbrev");
            var ruleTypeForecast = TextResources.GetString("RuleTypes_ForecastAbrev");
            var ruleTypePYActual = TextResources.GetString("RuleTypes_PrevYearAbrev");

            //Clear existing columns
            Template.Columns.Clear();

            switch (templateType)
            {
                default:
                    // Unknown types throw only after the existing columns have already been
                    // cleared.
                    throw new NotImplementedException(string.Format("'{0}' is not a recognised {1}.", templateType, "templateType"));

                case Model.BusinessTableTemplate.PredefinedTypes.None:
                    //Do nothing
                    break;
                
                // The layout is a current-period block, then the row-member columns, then the same
                // block year-to-date. Each block has PY, Plan and Actual values followed by AC-PY
                // and AC-Plan deltas and delta percentages. The PY value uses the Actual member
                // with the PreviousYear calculation and is tagged with the PastYear rule type.
                case Model.BusinessTableTemplate.PredefinedTypes.ActualPlanVariance:
                    //Write columns to template
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypePYActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, ruleType: Model.BusinessRules.RuleTypes.PastYear));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Plan],ruleType:Model.BusinessRules.RuleTypes.Plan));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypeActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], ruleType: Model.BusinessRules.RuleTypes.Actual));

                    // Both parts use the Actual member, and the second applies PreviousYear. For
                    // example, AC 120 and prior-year AC 100 give a delta of +20 and a percentage
                    // of +20%.
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypeActual + "-" + ruleTypePYActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           null, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypeActual + "-" + ruleTypePYActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              null, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear));
                    // Actual minus Plan with no calculation on either part. For example, AC 90 and
                    // PL 100 give -10 and -10%.
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypeActual + "-" + ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                          null, ruleSelections[Model.BusinessRules.RuleTypes.Plan], null));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypeActual + "-" + ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              null, ruleSelections[Model.BusinessRules.RuleTypes.Plan], null));

                    //Other, non template columns.

                    var selectedCols = new string[2];
                    // The member columns get two null caption entries, one for each of the two
                    // caption rows that the value columns use.
                    Template.Columns.AddRange(CreateMemberColumns(conn, selectedCols, rowHierarchyCount));

                    // The year-to-date block swaps the plain calculations for PreviousYearToDate
                    // and YearToDate.
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypePYActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYearToDate, ruleType: Model.BusinessRules.RuleTypes.PastYear));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Plan], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleType: Model.BusinessRules.RuleTypes.Plan));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypeActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleType: Model.BusinessRules.RuleTypes.Actual));

                    // The first part is Actual year-to-date and the second is Actual
                    // previous-year-to-date, so the expression compares the cumulative figures of
                    // two years.
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypeActual + "-" + ruleTypePYActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYearToDate));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypeActual + "-" + ruleTypePYActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYearToDate));
                    // Both parts are year-to-date, which keeps Actual and Plan accumulated over
                    // the same span.
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypeActual + "-" + ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleSelections[Model.BusinessRules.RuleTypes.Plan], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypeActual + "-" + ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleSelections[Model.BusinessRules.RuleTypes.Plan], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate));

                    break;

                // Year-on-year layout with fixed "PY" and "AC" captions. Passing a chart type
                // switches the delta columns to chart names and the percentage column to the x100
                // expression.
                case Model.BusinessTableTemplate.PredefinedTypes.YearOnYear:
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, "PY" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, ruleType: Model.BusinessRules.RuleTypes.PastYear));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, "AC" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], ruleType: Model.BusinessRules.RuleTypes.Actual));
                    // Positional arguments: calcType1 is null, selection2 is Actual, and calcType2
                    // is PreviousYear.
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, "ΔPY" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           null, ruleSelections[Model.BusinessRules.RuleTypes.Actual], Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, chartType: Model.MicroChartTypes.DeltaBar));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, "ΔPY%" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              null, ruleSelections[Model.BusinessRules.RuleTypes.Actual], Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, chartType: Model.MicroChartTypes.BulletBar));

                    //Other, non template columns.

                    Template.Columns.AddRange(CreateMemberColumns(conn, new string[2], rowHierarchyCount));

                    // The year-to-date half mirrors the period half, with YearToDate against
                    // PreviousYearToDate.
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, "PY" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYearToDate, ruleType: Model.BusinessRules.RuleTypes.PastYear));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, "AC" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleType: Model.BusinessRules.RuleTypes.Actual));
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, "ΔPY" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType1: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate,
                                                           selection2: ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYearToDate, chartType: Model.MicroChartTypes.DeltaBar));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, "ΔPY%" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType1: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate,
                                                              selection2: ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYearToDate, chartType: Model.MicroChartTypes.BulletBar));
                    break;

                case Model.BusinessTableTemplate.PredefinedTypes.ActualPlanVarianceHTML:
                case Model.BusinessTableTemplate.PredefinedTypes.ActualForecastVarianceHTML:
                    // Both HTML variants share one layout. Only the comparison rule and its
                    // caption differ: Plan for the Plan variant, otherwise Forecast.
                    var otherRule = templateType == Model.BusinessTableTemplate.PredefinedTypes.ActualPlanVarianceHTML ? Model.BusinessRules.RuleTypes.Plan : Model.BusinessRules.RuleTypes.Forecast;
                    string otherRuleLabel = templateType == Model.BusinessTableTemplate.PredefinedTypes.ActualPlanVarianceHTML ? ruleTypePlan : ruleTypeForecast;

                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, otherRuleLabel }, ruleSelections[otherRule],ruleType:otherRule));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, ruleTypeActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], ruleType: Model.BusinessRules.RuleTypes.Actual));

                    // The delta compares Actual against the chosen comparison member, with no
                    // calculations, and is captioned with "Δ" plus its label.
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, "Δ" + otherRuleLabel }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           null, ruleSelections[otherRule], null, chartType: Model.MicroChartTypes.DeltaBar));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDSanitized, "Δ" + otherRuleLabel + "%" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              null, ruleSelections[otherRule], null, chartType: Model.MicroChartTypes.BulletBar));

                    //Other, non template columns.

                    Template.Columns.AddRange(CreateMemberColumns(conn, new string[2], rowHierarchyCount));

                    // The year-to-date values and deltas apply YearToDate to both sides, so Actual
                    // and the comparison cover the same span.
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, otherRuleLabel }, ruleSelections[otherRule], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleType: otherRule));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, ruleTypeActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, ruleType: Model.BusinessRules.RuleTypes.Actual));

                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, "Δ" + otherRuleLabel }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           calcType1: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, selection2: ruleSelections[otherRule], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, chartType: Model.MicroChartTypes.DeltaBar));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { timeDimensionLabelYtCurrentDDYTD, "Δ" + otherRuleLabel + "%" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              calcType1: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, selection2: ruleSelections[otherRule], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.YearToDate, chartType: Model.MicroChartTypes.BulletBar));
                    break;

                // Member columns come first, then a Plan/Actual pair of columns for each past time
                // member, each pair pinned to its member through the outer tuple.
                case Model.BusinessTableTemplate.PredefinedTypes.ActualPlanForecastOverTime:
                    Template.Columns.AddRange(CreateMemberColumns(conn, new string[2], rowHierarchyCount));
                    // With the default periodCount of 4 this asks for 3 previous members. A
                    // periodCount of 0 gives -1, which is clamped to 0.
                    var pastTimeCount = Math.Max(periodCount - 1, 0);
                    // Selects the previous members of the PastYear rule's member on the year
                    // dimension. The query result decides how many pairs are built.
                    var pastTime = GetPreviousMembers(conn, yearDim, ruleSelections[Model.BusinessRules.RuleTypes.PastYear].Item, pastTimeCount).ToArray();

                    for (int i = 0; i < pastTime.Length; i++)
                    {
                        var c1 = CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelPreviousColumn, ruleTypePlan }, ruleSelections[Model.BusinessRules.RuleTypes.Plan], ruleType: Model.BusinessRules.RuleTypes.Plan);
                        // The pair for the last member returned uses Forecast instead of Actual.
                        // With three members, pairs 0 and 1 are Plan/Actual and pair 2 is
                        // Plan/Forecast.
                        var c2 = i != pastTime.Length - 1
                                    ? CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelPreviousColumn, ruleTypeActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], ruleType: Model.BusinessRules.RuleTypes.Actual)
                                    : CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelPreviousColumn, ruleTypeForecast }, ruleSelections[Model.BusinessRules.RuleTypes.Forecast], ruleType: Model.BusinessRules.RuleTypes.Forecast);

                        // Both columns of a pair get an outer-tuple slice on the same time member,
                        // so each pair reads one period.
                        AddOuterTupleSlice(c1, conn, pastTime[i]);
                        AddOuterTupleSlice(c2, conn, pastTime[i]);

                        Template.Columns.Add(c1);
                        Template.Columns.Add(c2);
                    }
                    break;
                
                // Single caption row, hence member columns with one null caption, and horizontal
                // delta bars.
                case Model.BusinessTableTemplate.PredefinedTypes.LightheadedPYvAC:
                    Template.Columns.AddRange(CreateMemberColumns(conn, new string[1], rowHierarchyCount));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { "PY" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, ruleType: Model.BusinessRules.RuleTypes.PastYear));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { "AC" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], ruleType: Model.BusinessRules.RuleTypes.Actual));
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { "AC-PY" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                           calcType1: null, selection2: ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, chartType: Model.MicroChartTypes.DeltaBarHorizontal));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { "(AC-PY)%" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              calcType1: null, selection2: ruleSelections[Model.BusinessRules.RuleTypes.Actual],
                                                              calcType2: Data.ReportDefinition.MdxCalculationTemplate.Types.PreviousYear, chartType: Model.MicroChartTypes.BulletBar));
                    break;

                case Model.BusinessTableTemplate.PredefinedTypes.LightheadedPlvAC:
                case Model.BusinessTableTemplate.PredefinedTypes.LightheadedForecastvAC:
                    // Plan for the Plan variant, otherwise Forecast. It serves as both the
                    // compared rule type and its caption.
                    Model.BusinessRules.RuleTypes monthRuleTyle = templateType == Model.BusinessTableTemplate.PredefinedTypes.LightheadedPlvAC ? Model.BusinessRules.RuleTypes.Plan : Model.BusinessRules.RuleTypes.Forecast;
                    string monthRule = templateType == Model.BusinessTableTemplate.PredefinedTypes.LightheadedPlvAC ? ruleTypePlan : ruleTypeForecast;
                    Template.Columns.AddRange(CreateMemberColumns(conn, new string[1], rowHierarchyCount));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { monthRule }, ruleSelections[monthRuleTyle], ruleType: monthRuleTyle));
                    Template.Columns.Add(CreateValueColumn(conn, scenarioDim, new string[] { ruleTypeActual }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], ruleType: Model.BusinessRules.RuleTypes.Actual));
                    Template.Columns.Add(CreateDeltaColumn(conn, scenarioDim, new string[] { ruleTypeActual + "-" + monthRule }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType1: null,
                                                           selection2: ruleSelections[monthRuleTyle], calcType2: null, chartType: Model.MicroChartTypes.DeltaBarHorizontal));
                    Template.Columns.Add(CreateDeltaPctColumn(conn, scenarioDim, new string[] { "(" + ruleTypeActual + "-" + monthRule + ")%" }, ruleSelections[Model.BusinessRules.RuleTypes.Actual], calcType1: null,
                                                              selection2: ruleSelections[monthRuleTyle], calcType2: null, chartType: Model.MicroChartTypes.BulletBar));
                    break;

                // Builds one value column per month of the year that contains the FutureMonth
                // rule's member. Months before that member use Actual, and from that member on
                // they use Forecast. The member columns are inserted just before the member's own
                // column.
                case Model.BusinessTableTemplate.PredefinedTypes.ActualsTrendWithPeriod:
                    // The unique name of the FutureMonth member as returned by a one-member query,
                    // or null if the query returns none.
                    var period = GetMember(conn, monthDim, ruleSelections[Model.BusinessRules.RuleTypes.FutureMonth].Item);

                    // Both level numbers come from the LEVEL_NUMBER property plus one. A
                    // LEVEL_NUMBER of "1" gives 2. TimeMonthHierarchyYearLevel must already have
                    // been set by InitialiseTemplateMetadata.
                    var levelForTimeYear = int.Parse(_de.GetLevelProp(conn, Template.TimeMonthHierarchyYearLevel, "LEVEL_NUMBER"), CultureInfo.InvariantCulture) + 1;
                    var levelForTimePeriod = int.Parse(_de.GetMemberProp(conn, period, "LEVEL_NUMBER"), CultureInfo.InvariantCulture) + 1;
                    // Navigates from the period up to its ancestor at the year level of the month
                    // hierarchy.
                    var year = _wb.QueryClient.GetMemberNavigate(conn, Template.TimeMonthHierarchy, period, "ParentAtLevel", levelForTimeYear, null);
                    // The first and last descendants of that year at the period's own level bound
                    // the range of months.
                    var firsMonth = _wb.QueryClient.GetMemberNavigate(conn, Template.TimeMonthHierarchy, year.UniqueName, "FirstDescendantAtLevel", levelForTimePeriod, null);
                    var lastMonth = _wb.QueryClient.GetMemberNavigate(conn, Template.TimeMonthHierarchy, year.UniqueName, "LastDescendantAtLevel", levelForTimePeriod, null);
                    // Members of the month dimension between the first and last month, as returned
                    // by a Between selection query.
                    var betweenMonths = GetBetweenMembers(conn, monthDim, firsMonth.UniqueName, lastMonth.UniqueName);
                    var rle = Model.BusinessRules.RuleTypes.Actual;
                    foreach (string mem in betweenMonths)
                    {
                        // Plain string comparison of unique names. The switch to Forecast happens
                        // at most once. If no month matches, every column stays Actual and no
                        // member columns are added.
                        if (mem == period)
                        {
                            Template.Columns.AddRange(CreateMemberColumns(conn, new string[1], rowHierarchyCount));
                            rle = Model.BusinessRules.RuleTypes.Forecast;
                        }
                        var c = CreateValueColumn(conn, scenarioDim, new string[] { timeDimensionLabelSingleHierarchy }, ruleSelections[rle], ruleType: rle);
                        // Pins the value column to this month through its outer tuple.
                        AddOuterTupleSlice(c, conn, mem);
                        Template.Columns.Add(c);
                    }
                    break;
            }
        }

        /// <summary>
        /// The sequence is lazy, but AddRange enumerates it at once. A count of 1 yields one column
        /// for row hierarchy 0, and 0 yields none.
        /// </summary>
        IEnumerable<Model.BusinessTableTemplateColumn> CreateMemberColumns(Connection conn, string[] captions, int count)
        {
            return Enumerable.Range(0, count).Select(i => CreateMemberColumn(conn, captions, i));
        }

        /// <summary>
        /// A row-member column displays the member of row hierarchy rowHierarchyIndex and carries
        /// no expression. Each caption, null included, becomes one caption template.
        /// </summary>
        public Model.BusinessTableTemplateColumn CreateMemberColumn(Connection conn, string[] captions, int rowHierarchyIndex)
        {
            var col = new Model.BusinessTableTemplateColumn
            {
                Name = new StringVariable(memberName),
                Type = Model.BusinessTableTemplateColumn.Types.RowMember,
                RowMemberIndex = rowHierarchyIndex
            };

            col.CaptionTemplates.AddRange(captions.Select(c =>new StringVariable(c)));

            return col;
        }

        /// <summary>
        /// Counts parts as the highest placeholder index plus one, not as the number of matches.
        /// DeltaExpression gives 2, and a lone "{XL3Expr2}" gives 3. A string with no placeholder
        /// gives 0, and a digit run too large for int makes int.Parse throw.
        /// </summary>
        public static int GetExpressionPartCount(string expression)
        {
            var count = 0;
            foreach (Match m in Regex.Matches(expression, @"\{XL3Expr([0-9]+)\}"))
            {
                var i = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                count = Math.Max(count, i + 1);
            }
            return count;
        }

        /// <summary>
        /// selection1 becomes placeholder 0, the minuend, and selection2 becomes placeholder 1.
        /// Supplying a chart type switches the name to the chart variant so the chart number format
        /// applies.
        /// </summary>
        Model.BusinessTableTemplateColumn CreateDeltaColumn(Connection conn, Dimension dim, string[] captions,
                                         Model.BusinessTableTemplateRuleSelection selection1, Data.ReportDefinition.MdxCalculationTemplate.Types? calcType1,
                                         Model.BusinessTableTemplateRuleSelection selection2, Data.ReportDefinition.MdxCalculationTemplate.Types? calcType2,
                                         Model.BusinessRules.RuleTypes? ruleType = null, Model.MicroChartTypes? chartType = null)
        {
            var name = (chartType != null) ? deltaChartName : deltaName;
            return CreateColumn(conn, dim, captions, name, DeltaExpression, ruleType, chartType, (selection1, calcType1), (selection2, calcType2));
        }

        Model.BusinessTableTemplateColumn CreateDeltaPctColumn(Connection conn, Dimension dim, string[] captions,
                                              Model.BusinessTableTemplateRuleSelection selection1, Data.ReportDefinition.MdxCalculationTemplate.Types? calcType1,
                                              Model.BusinessTableTemplateRuleSelection selection2, Data.ReportDefinition.MdxCalculationTemplate.Types? calcType2,
                                              Model.BusinessRules.RuleTypes? ruleType = null, Model.MicroChartTypes? chartType = null)
        {
            // Chart columns get both the x100 name and the x100 expression, so the value and its
            // "+0" format agree.
            var name = (chartType != null) ? deltaPctX100ChartName : deltaPctName;
            var deltaPct = (chartType != null) ? DeltaPctX100Expression : DeltaPctExpression;

            return CreateColumn(conn, dim, captions, name, deltaPct, ruleType, chartType, (selection1, calcType1), (selection2, calcType2));
        }

        /// <summary>
        /// A single-part column that shows the selected member's value, with the optional
        /// calculation applied.
        /// </summary>
        Model.BusinessTableTemplateColumn CreateValueColumn(Connection conn, Dimension dim, string[] captions,
                                           Model.BusinessTableTemplateRuleSelection selection,
                                           Data.ReportDefinition.MdxCalculationTemplate.Types? calcType = null,
                                           Model.BusinessRules.RuleTypes? ruleType = null, Model.MicroChartTypes? chartType = null)
        {
            return CreateColumn(conn, dim, captions, valueName, ValueExpression, ruleType, chartType, (selection, calcType));
        }

        /// <summary>
        /// An expression column: each part slices the column's hierarchy by the member of its rule
        /// selection (plus that selection's own slice), with the part's calculation.
        /// </summary>
        Model.BusinessTableTemplateColumn CreateColumn(Connection conn, Dimension dim, string[] captions, string name, string expression,
                                   Model.BusinessRules.RuleTypes? ruleType, Model.MicroChartTypes? chartType,
                                   params (Model.BusinessTableTemplateRuleSelection selection, Data.ReportDefinition.MdxCalculationTemplate.Types? calcType)[] parts)
        {
            // The rule type is wrapped only when one is supplied, so columns created without a
            // ruleType keep a null RuleType.
            var col = new Model.BusinessTableTemplateColumn
            {
                Name = new StringVariable(name),
                Type = Model.BusinessTableTemplateColumn.Types.MdxExpression,
                Expression = expression,
                RuleType = ruleType != null ? new RuleTypeVariable(ruleType.Value) : null,
                ChartType = chartType
            };

            col.CaptionTemplates.AddRange(captions.Select(c => new StringVariable(c)));

            // Parts are appended in argument order, and that order is what the {XL3ExprN} indices
            // in the expression refer to.
            foreach (var (selection, calcType) in parts)
            {
                var part = new Model.BusinessTableTemplateColumn.ExpressionPart { Calculation = calcType };
                // Each part gets its own freshly initialised dimension for the column's hierarchy,
                // so dim must be non-null. Parts never share a Dimension instance.
                var partDim = _de.InitDimension(conn, dim.UniqueName);
                // Restricts the part's hierarchy to the rule selection's member.
                partDim.MemberSelections.Add(new MemberSelection(selection.Item, MemberSelectionType.Member));
                part.Slice.Add(partDim);
                // The selection's extra slice dimensions are recreated from their Xml, so the part
                // holds its own Dimension objects rather than the selection's.
                foreach (Dimension d in selection.Slice)
                {
                    part.Slice.Add(new Dimension { Xml = d.Xml });
                }
                col.ExpressionParts.Add(part);
            }

            return col;
        }

        /// <summary>
        /// Looks up the member's hierarchy and builds a dimension for it holding just that member.
        /// It appends the dimension to the column's outer tuple, where RebuildTemplate will later
        /// rebuild it.
        /// </summary>
        void AddOuterTupleSlice(Model.BusinessTableTemplateColumn col, Connection conn, string member)
        {
            var hier = _de.GetMemberProp(conn, member, "HIERARCHY_UNIQUE_NAME");
            var dim = _de.InitDimension(conn, hier);
            var selection = _de.InitMember(conn, member);
            dim.MemberSelections.Add(new MemberSelection(selection, MemberSelectionType.Member));
            col.OuterTuple.Add(dim);
        }

        (Dimension, Dimension) InitialiseQueryTimeSelection(Model.BusinessTableTemplate.PredefinedTypes templateType, Report rep)
        {
            // Only the over-time template places years on the column axis. Every other type puts
            // its time selection on the filters.
            if (templateType == Model.BusinessTableTemplate.PredefinedTypes.ActualPlanForecastOverTime)
            {
                return InitialiseQueryTimeSelectionYearsOnColumns(rep);
            }
            else
            {
                return InitialiseQueryTimeSelectionMonthOnFilters(rep);
            }
        }

        /// <summary>
        /// Tries the rule types in the order given and returns the first rule whose cube scope
        /// yields at least one member. For (FutureMonth, PastYear) a PastYear rule is used only
        /// when no usable FutureMonth rule exists. It returns null if no type matches.
        /// </summary>
        Model.BusinessRules.IRule GetRuleForType(Connection conn, params Model.BusinessRules.RuleTypes[] ruleTypes)
        {
            foreach (var type in ruleTypes)
            {
                var foundRule = _wb.BusinessRuleManager.FindRules(_de, conn, type).FirstOrDefault(r => r.Scope is Model.BusinessRules.ICubeRuleScope s && s.GetMemberList(_de, conn).Any());
                if (foundRule != null)
                {
                    return foundRule;
                }
            }
            return null;
        }

        (Dimension, Dimension) InitialiseQueryTimeSelectionMonthOnFilters(Report rep)
        {
            var conn = rep.Connection;

            // Prefers a FutureMonth rule and falls back to PastYear.
            var currentMonthRule = GetRuleForType(conn, Model.BusinessRules.RuleTypes.FutureMonth, Model.BusinessRules.RuleTypes.PastYear);
            if (currentMonthRule != null)
            {
                //Find Member, and construct dimension
                var mem = currentMonthRule.Scope.GetMemberList(_de, conn).First();
                // GetRuleForType only returns rules whose member list had an entry, so the First
                // call above has a member to take as long as the list has not changed since.
                var hier = _de.GetMemberProp(conn, mem, "HIERARCHY_UNIQUE_NAME");
                // The report's dimension for the rule member's hierarchy gets that member as its
                // selection and moves to the filter axis.
                var timeYearDim = rep.FindDimension(hier);
                var member = _de.InitMember(conn, mem);
                timeYearDim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member));
                timeYearDim.Move(Data.ReportDefinition.Axes.Filters);

                //See if the time year is on a different hierarchy
                Data.ReportDefinition.Dimension timeMonthDim = timeYearDim;
                // A PastYear rule on a hierarchy different from the first rule's adds a second
                // time dimension on the filters. Otherwise both tuple elements refer to the same
                // dimension.
                var monthRule = GetRuleForType(conn, Model.BusinessRules.RuleTypes.PastYear);
                if (monthRule != null)
                {
                    if (monthRule.Scope is Model.BusinessRules.ICubeRuleScope monthRuleScope &&
                        currentMonthRule.Scope is Model.BusinessRules.ICubeRuleScope monthYearRuleScope &&
                        monthRuleScope.Hierarchy != monthYearRuleScope.Hierarchy)
                    {
                        mem = monthRule.Scope.GetMemberList(_de, conn).First();
                        hier = _de.GetMemberProp(conn, mem, "HIERARCHY_UNIQUE_NAME");
                        timeMonthDim = rep.FindDimension(hier);
                        member = _de.InitMember(conn, mem);
                        timeMonthDim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member));
                        timeMonthDim.Move(Data.ReportDefinition.Axes.Filters);
                    }
                }
                // The first element is the PastYear rule's dimension when its hierarchy differed,
                // otherwise the same dimension as the second.
                return (timeMonthDim, timeYearDim);
            }
            else
            {
                // Without a usable rule, a hierarchy with a month-typed level goes on the filters
                // with no member selected. Both tuple elements are that dimension.
                var timeMonthHierarchy = GetTimeHierarchy(conn, "month");
                if (timeMonthHierarchy != null)
                {
                    var timeYearDim = rep.FindDimension(timeMonthHierarchy);
                    timeYearDim.Move(Data.ReportDefinition.Axes.Filters);
                    return (timeYearDim, timeYearDim);
                }
                // A null pair when neither rules nor metadata provide a time hierarchy. The
                // caller's null-conditional reads handle this.
                return (null, null);
            }
        }

        (Dimension, Dimension) InitialiseQueryTimeSelectionYearsOnColumns(Report rep)
        {
            var conn = rep.Connection;

            // The rule order is reversed compared with the filter variant: PastYear first,
            // FutureMonth as the fallback.
            var previousYearRule = GetRuleForType(conn, Model.BusinessRules.RuleTypes.PastYear, Model.BusinessRules.RuleTypes.FutureMonth);
            if (previousYearRule != null)
            {
                var mem = previousYearRule.Scope.GetMemberList(_de, conn).First();
                var hier = _de.GetMemberProp(conn, mem, "HIERARCHY_UNIQUE_NAME");
                var timeYearDim = rep.FindDimension(hier);
                var member = _de.InitMember(conn, mem);
                timeYearDim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member));
                // Years go to the column axis here, not to the filters.
                timeYearDim.Move(Data.ReportDefinition.Axes.Columns);

                return (timeYearDim, timeYearDim);
            }
            else
            {
                // Falls back to a hierarchy with a year-typed level, again with no member
                // selected.
                var timeYearHierarchy = GetTimeHierarchy(conn, "year");
                if (timeYearHierarchy != null)
                {
                    var timeYearDim = rep.FindDimension(timeYearHierarchy);
                    timeYearDim.Move(Data.ReportDefinition.Axes.Columns);
                    return (timeYearDim, timeYearDim);
                }
                return (null, null);
            }
        }

        /// <summary>
        /// Sort key for candidate levels: 0 for non-attribute hierarchies and 1 for attribute
        /// hierarchies. Because OrderBy is stable, levels of non-attribute hierarchies come first
        /// in their original order.
        /// </summary>
        int OrderLevelsByHierarchyType(Connection conn, Dictionary<string, string> levelMetadata)
        {
            var hierOrig = _de.GetHierOrigin(conn, levelMetadata["HIERARCHY_UNIQUE_NAME"]);
            return hierOrig.IsAttributeHierarchy ? 1 : 0;
        }

        /// <summary>
        /// Tries three sources in turn. It first looks for a level of the requested type, then for
        /// a hierarchy whose dimension type is Time, then for a hierarchy already stored on another
        /// table's template on the same connection. It returns null if all three fail.
        /// </summary>
        private string GetTimeHierarchy(Connection conn, string type)
        {
            Predicate<int> levelTypeFilter;
            Func<Model.BusinessTableTemplate, string> getTemplateHier;

            // Any type other than "year" is treated as a month lookup.
            if (type == "year")
            {
                levelTypeFilter = TalmeVio.Data.Properties.Level.Types.IsYears;
                getTemplateHier = t => t.TimeYearHierarchy;
            }
            else
            {
                levelTypeFilter = TalmeVio.Data.Properties.Level.Types.IsMonths;
                getTemplateHier = t => t.TimeMonthHierarchy;
            }

            // The query is deferred. LEVEL_TYPE is parsed with the invariant culture, and the sort
            // key calls GetHierOrigin once per matching level.
            var timeYearLevels = from l in _de.GetLevels(conn)
                                 where levelTypeFilter(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture))
                                 orderby OrderLevelsByHierarchyType(conn, l)
                                 select l;

            // The pattern match both checks for null and names the first matching level.
            if (timeYearLevels.FirstOrDefault() is Dictionary<string, string> yearLevel1)
            {
                return yearLevel1["HIERARCHY_UNIQUE_NAME"];
            }

            //If that doesn't find it look for a time hierarchy
            var timeHierarchy = (from h in _de.GetHierarchies(conn)
                                 where int.Parse(h["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == Properties.Dimension.Types.Time
                                 select h).FirstOrDefault();

            // The first hierarchy whose dimension type is Time, taken in the order the engine
            // returns them.
            if (timeHierarchy != null)
            {
                return timeHierarchy["HIERARCHY_UNIQUE_NAME"];
            }

            //If that doesn't find it, re-use time from another connection
            var timeHierarchy2 = (from a in _wb.Worksheets.SelectMany(ws => ws.Tables, (ws, tbl) => new { ws, tbl })
                                  where a.tbl.DataSourceType == Model.DataSourceTypes.TableQuery && a.tbl.Report.Connection.Id == conn.Id &&
                                        a.tbl.HasBusinessTableTemplate && getTemplateHier(a.tbl.BusinessTableTemplate) != null
                                  select getTemplateHier(a.tbl.BusinessTableTemplate)).FirstOrDefault();

            // Reuses a hierarchy name from a table-query table on the same connection ID whose
            // template already has the matching year or month hierarchy set.
            if (timeHierarchy2 != null)
            {
                return timeHierarchy2;
            }

            return null;
        }

        /// <summary>
        /// Queries the time dimension with a single-member selection and returns the first unique
        /// name returned, or null.
        /// </summary>
        private string GetMember(Connection conn, Dimension timeDimension, SelectionItem member)
        {
            void SelectOneMember(Dimension dim)
            {
                dim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member));
            }

            return GetMembers(conn, timeDimension, SelectOneMember).FirstOrDefault();
        }

        /// <summary>
        /// A PrevX selection around the member, for example count 3. The members come back in the
        /// order the query returns them.
        /// </summary>
        private IEnumerable<string> GetPreviousMembers(Connection conn, Dimension timeDimension, SelectionItem member, int count)
        {
            void SelectPreviousMembers(Dimension dim)
            {
                dim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.PrevX, count));
            }

            return GetMembers(conn, timeDimension, SelectPreviousMembers);
        }

        /// <summary>
        /// Both bounds are initialised as members on the connection and combined into one Between
        /// selection on the dimension's hierarchy.
        /// </summary>
        private IEnumerable<string> GetBetweenMembers(Connection conn, Dimension timeDimension, string from, string to)
        {
            void SelectBetweenMembers(Dimension dim)
            {
                var between = new BetweenSelectionItem()
                {
                    Hierarchy = dim.UniqueName,
                    FromItem = _de.InitMember(conn, from),
                    ToItem = _de.InitMember(conn, to)
                };

                dim.MemberSelections.Add(new MemberSelection(between));
            }

            return GetMembers(conn, timeDimension, SelectBetweenMembers);
        }

        /// <summary>
        /// Runs a standalone query: a fresh report on the connection with only this time dimension
        /// on columns and the caller's selection applied. It returns the column-axis member names
        /// when the reader saw exactly one inner list, otherwise an empty sequence.
        /// </summary>
        private IEnumerable<string> GetMembers(Connection conn, Dimension timeDimension, Action<Dimension> createSelections)
        {
            var rep = _de.BuildReport(conn, true);
            var dim = rep.FindDimension(timeDimension.UniqueName);
            dim.Move(Data.ReportDefinition.Axes.Columns);

            createSelections(dim);
            
            // report has no measures. add empty tuple to pass the NonResultEmpty test
            rep.Axes[Data.ReportDefinition.Axes.Rows].MdxOverride = new StringVariable("{ }");

            // The reader collects member unique names per axis while the engine executes the
            // report.
            var rdr = new MemberReader();
            _de.ExecuteQueryReader(rep, rdr);

            if (rdr.AxisDimensions.TryGetValue(Data.ReportDefinition.Axes.Columns, out List<List<string>> axisMembers) &&
                axisMembers.Count == 1)
                return axisMembers[0];

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Chooses the scenario hierarchy shared by the rules the template type needs. The rule
        /// types listed in the cases must all share the hierarchy. For any other type, including
        /// None and the Forecast variants, a hierarchy used by any of Plan, Actual or Forecast will
        /// do.
        /// </summary>
        private Dimension InitialiseQueryScenarioSelection(Model.BusinessTableTemplate.PredefinedTypes templateType, Report rep, out Dictionary<Model.BusinessRules.RuleTypes, string> ruleMembers)
        {
            Model.BusinessRules.RuleTypes[] findTypes;
            var findTypesAreAnded = true;

            switch (templateType)
            {
                case Model.BusinessTableTemplate.PredefinedTypes.ActualPlanVariance:
                case Model.BusinessTableTemplate.PredefinedTypes.ActualPlanVarianceHTML:
                case Model.BusinessTableTemplate.PredefinedTypes.LightheadedPlvAC:
                    findTypes = new[] { Model.BusinessRules.RuleTypes.Plan, Model.BusinessRules.RuleTypes.Actual };
                    break;
                case Model.BusinessTableTemplate.PredefinedTypes.YearOnYear:
                case Model.BusinessTableTemplate.PredefinedTypes.LightheadedPYvAC:
                    findTypes = new[] { Model.BusinessRules.RuleTypes.Actual };
                    break;
                case Model.BusinessTableTemplate.PredefinedTypes.ActualPlanForecastOverTime:
                    findTypes = new[] { Model.BusinessRules.RuleTypes.Plan, Model.BusinessRules.RuleTypes.Actual, Model.BusinessRules.RuleTypes.Forecast };
                    break;
                case Model.BusinessTableTemplate.PredefinedTypes.ActualsTrendWithPeriod:
                    findTypes = new[] { Model.BusinessRules.RuleTypes.Actual, Model.BusinessRules.RuleTypes.Forecast };
                    break;

                default:
                    findTypesAreAnded = false;
                    findTypes = new[] { Model.BusinessRules.RuleTypes.Plan, Model.BusinessRules.RuleTypes.Actual, Model.BusinessRules.RuleTypes.Forecast };
                    break;
            }

            var conn = rep.Connection;

            // One set of hierarchy names per rule type, taken from rules whose cube scope yields
            // members. It is evaluated lazily by the fold below.
            IEnumerable<HashSet<string>> findResults =
                from type in findTypes
                select new HashSet<string>(_wb.BusinessRuleManager.FindRules(_de, conn, type)
                                                           .Where(rule => rule.Scope is Model.BusinessRules.ICubeRuleScope s && s.GetMemberList(_de, conn).Any())
                                                           .Select(rule => (rule.Scope as Model.BusinessRules.ICubeRuleScope).Hierarchy));

            // The first set is taken as it is, then the rest are intersected or unioned into it.
            // With Plan {S, T} and Actual {S}, AND gives {S} and OR gives {S, T}.
            HashSet<string> hierSet = null;
            foreach (var hiers in findResults)
            {
                if (hierSet == null)
                    hierSet = hiers;
                else if (findTypesAreAnded)
                    hierSet.IntersectWith(hiers);
                else
                    hierSet.UnionWith(hiers);
            }

            // False both for a null set and for an empty one, so either case goes to the
            // dimension-type fallback.
            if (hierSet?.Count > 0)
            {
                //Find member and construct dimension
                var hier = hierSet.First();
                // HashSet does not define its enumeration order, so when several hierarchies
                // qualify, which one First picks is unspecified.
                var dim = rep.FindDimension(hier);

                ruleMembers = new Dictionary<Model.BusinessRules.RuleTypes, string>();

                foreach (var type in findTypes)
                {
                    // Each rule type is looked up again on the chosen hierarchy. Types without a
                    // rule there are simply missing from the map.
                    var rule = _wb.BusinessRuleManager.FindRule(_de, conn, type, hier);
                    if (rule != null)
                    {
                        //Find the member that actually exists
                        var mem = rule.Scope.GetMemberList(_de, conn).FirstOrDefault(m =>
                        {
                            // When the scope allows calculated members, a candidate is kept only
                            // if InitMember succeeds. A MetadataException moves on to the next
                            // candidate. Otherwise the first member is accepted without a check.
                            if (rule.Scope.AllowCalculatedMembers)
                            {
                                try
                                {
                                    _de.InitMember(conn, m);
                                    return true;
                                }
                                catch (MetadataException)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return true;
                            }
                        });

                        // Only rule types with a member that resolved get an entry, so later
                        // indexing by rule type relies on these entries.
                        if (mem != null)
                        {
                            ruleMembers.Add(type, mem);
                        }
                    }
                }

                // The scenario hierarchy goes on the column axis, where the expression columns
                // slice it.
                dim.Move(Data.ReportDefinition.Axes.Columns);

                return dim;
            }
            else
            {
                // Without rule-based hierarchies, it falls back to the first hierarchy whose
                // dimension type is Scenario, with no rule members.
                var scenarioDimension = (from h in _de.GetHierarchies(conn)
                                         where int.Parse(h["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == Properties.Dimension.Types.Scenario
                                         select h).FirstOrDefault();

                if (scenarioDimension != null)
                {
                    var dim = rep.FindDimension(scenarioDimension["HIERARCHY_UNIQUE_NAME"]);
                    dim.Move(Data.ReportDefinition.Axes.Columns);

                    ruleMembers = null;

                    return dim;
                }
            }
            // Neither rules nor metadata found a scenario hierarchy, so both the dimension and the
            // map are null.
            ruleMembers = null;
            return null;
        }

        /// <summary>
        /// Resolves a year level for each time hierarchy that is set. A null hierarchy leaves its
        /// level property untouched.
        /// </summary>
        public void InitialiseTemplateMetadata(Report rep)
        {
            if (Template.TimeYearHierarchy != null)
            {
                Template.TimeYearHierarchyYearLevel = GetYearLevelForHierarchy(rep, Template.TimeYearHierarchy);
            }
            if (Template.TimeMonthHierarchy != null)
            {
                Template.TimeMonthHierarchyYearLevel = GetYearLevelForHierarchy(rep, Template.TimeMonthHierarchy);
            }
        }

        /// <summary>
        /// Takes the first year-typed level in the hierarchy's level order. Failing that, it takes
        /// the first level that is not the All level. It returns that level's unique name, or null
        /// when the hierarchy has no such level.
        /// </summary>
        private string GetYearLevelForHierarchy(Report rep, string hierUN)
        {
            var conn = rep.Connection;

            var levels = _de.GetHierLevelsOrdered(conn, hierUN);


            var lvl = levels.FirstOrDefault(l => TalmeVio.Data.Properties.Level.Types.IsYears(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (lvl == null)
            {
                lvl = levels.FirstOrDefault(l => int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture) != (int)TalmeVio.Data.Properties.Level.Types.All);
            }

            if (lvl != null)
            {
                return lvl["LEVEL_UNIQUE_NAME"];
            }

            return null;
        }

        public void InitialiseTable(Model.Table tbl)
        {
            //Set Table Formatting - applies to refreshes to ensures the structure of the table is as expected.

            tbl.AutoFitRows = true;
        }

        /// <summary>
        /// Each format is added only when GetSliceHighlight finds none for its category, so
        /// existing formats are kept and repeated calls add nothing. Column formats use the
        /// "Column" slice and row formats the "Row" slice.
        /// </summary>
        public void SetFormatSheetDefaults()
        {
            #region Calc Format Slices

            // Value and delta categories get only a number format on the foreground cell.
            var calcFormats = new[]
            {
                (valueName, valueFormat),
                (deltaName, deltaFormat),
                (deltaPctName, deltaPctFormat),
            };
            // Chart-related categories also get vertical centring alongside their number formats.
            var microCalcFormats = new[]
            {
                (deltaChartName, deltaChartFormat),
                (deltaPctChartName, deltaPctChartFormat),
                (deltaPctX100ChartName, deltaPctX100ChartFormat),
                (pctName, pctFormat)
            };

            // The slice list for the "Column" category, reused by each AddSliceHighlight call
            // below until the row section replaces it.
            var measureDimensionName = "Column";
            var slice = new List<string> { measureDimensionName };

            // high light data area
            if (_wb.GridFormats.GetSliceHighlight(null, measureDimensionName, dataName) == null)
            {
                // alternating shades
                var bgdataCell = GetDefaultCellFormat();
                // The data area has two formats: black thin left/right borders in the first format
                // argument and silver hairline left/right borders in the second.
                SetBorders(bgdataCell, System.Drawing.Color.Black, Model.Borders.BorderWeights.Thin, Model.Borders.BorderPositions.Left, Model.Borders.BorderPositions.Right);

                var fgdataCell = GetDefaultCellFormat();
                SetBorders(fgdataCell, System.Drawing.Color.Silver, Model.Borders.BorderWeights.Hairline, Model.Borders.BorderPositions.Left, Model.Borders.BorderPositions.Right);

                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string> { dataName }, bgdataCell, fgdataCell);
            }

            // Set number formats
            foreach (var c in calcFormats)
            {
                // Each category is a one-element list. This lookup uses the list overload, whereas
                // the indicator checks below pass the slice name as a string.
                var targetCategory = new List<string> { c.Item1 };
                if (_wb.GridFormats.GetSliceHighlight(null, slice, targetCategory) == null)
                {
                    var fgCell = GetDefaultCellFormat();
                    fgCell.NumberFormat = c.Item2;
                    _wb.GridFormats.AddSliceHighlight(null, slice, targetCategory, null, fgCell);
                }
            }
            // Set number formats
            foreach (var c in microCalcFormats)
            {
                var targetCategory = new List<string> { c.Item1 };
                if (_wb.GridFormats.GetSliceHighlight(null, slice, targetCategory) == null)
                {
                    var fgCell = GetDefaultCellFormat();
                    fgCell.NumberFormat = c.Item2;
                    // Chart formats centre vertically in addition to setting the number format.
                    fgCell.VerticalAlignment = Model.CellFormat.VerticalAlignments.Center;
                    _wb.GridFormats.AddSliceHighlight(null, slice, targetCategory, null, fgCell);
                }
            }


            // Previous-year columns get a silver fill with silver thin borders on the left, right
            // and bottom.
            if (_wb.GridFormats.GetSliceHighlight(null,measureDimensionName,indicatorPYName) == null)
            {
                var format = GetDefaultCellFormat();
                format.BackColor = System.Drawing.Color.Silver;
                SetBorders(format, System.Drawing.Color.Silver, Model.Borders.BorderWeights.Thin, Model.Borders.BorderPositions.Left, Model.Borders.BorderPositions.Right, Model.Borders.BorderPositions.Bottom);

                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string>() { indicatorPYName }, null, format);
            }

            // Plan columns get no fill, only black thin borders on the left, right and bottom.
            if (_wb.GridFormats.GetSliceHighlight(null, measureDimensionName, indicatorPLName) == null)
            {
                var format = GetDefaultCellFormat();
                SetBorders(format, System.Drawing.Color.Black, Model.Borders.BorderWeights.Thin, Model.Borders.BorderPositions.Left, Model.Borders.BorderPositions.Right, Model.Borders.BorderPositions.Bottom);

                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string>() { indicatorPLName }, null, format);
            }

            // Actual columns get a solid black fill with matching black borders.
            if (_wb.GridFormats.GetSliceHighlight(null, measureDimensionName, indicatorACName) == null)
            {
                var format = GetDefaultCellFormat();
                format.BackColor = System.Drawing.Color.Black;
                SetBorders(format, System.Drawing.Color.Black, Model.Borders.BorderWeights.Thin, Model.Borders.BorderPositions.Left, Model.Borders.BorderPositions.Right, Model.Borders.BorderPositions.Bottom);

                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string>() { indicatorACName }, null, format);
            }

            // Forecast columns get a black Up pattern and no borders.
            if (_wb.GridFormats.GetSliceHighlight(null, measureDimensionName, indicatorFCName) == null)
            {
                var format = GetDefaultCellFormat();
                format.Pattern = Model.Patterns.Up;
                format.PatternColor = System.Drawing.Color.Black;

                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string>() { indicatorFCName }, null, format);
            }

            #region Row Formatting

            // Subtotal rows are bold and centred with a bottom border. Total rows add left and
            // right borders to that.
            var rowDimensionName = "Row";
            slice = new List<string> { rowDimensionName };
            if (_wb.GridFormats.GetSliceHighlight(null, rowDimensionName, rowSubtotalName) == null)
            {
                var format = GetDefaultCellFormat();
                format.VerticalAlignment = Model.CellFormat.VerticalAlignments.Center;
                format.Bold = Model.CellFormat.DoFormatting.On;

                SetBorders(format, System.Drawing.Color.Black, Model.Borders.BorderWeights.Thin, Model.Borders.BorderPositions.Bottom);
                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string>() { rowSubtotalName }, null, format);
            }

            if (_wb.GridFormats.GetSliceHighlight(null, rowDimensionName, rowTotalName) == null)
            {
                var format = GetDefaultCellFormat();
                format.VerticalAlignment = Model.CellFormat.VerticalAlignments.Center;
                format.Bold = Model.CellFormat.DoFormatting.On;

                SetBorders(format, System.Drawing.Color.Black, Model.Borders.BorderWeights.Thin, Model.Borders.BorderPositions.Bottom, Model.Borders.BorderPositions.Left, Model.Borders.BorderPositions.Right);
                _wb.GridFormats.AddSliceHighlight(null, slice, new List<string>() { rowTotalName }, null, format);
            }

            #endregion
            #endregion
        }

        /// <summary>
        /// Returns a new format on each call, so changes made to one highlight never leak into
        /// another.
        /// </summary>
        static Model.CellFormat GetDefaultCellFormat()
        {
            var result = new Model.CellFormat();
            result.FontFamily = "Segoe UI";
            result.FontSize = 10;
            return result;
        }

        /// <summary>
        /// Sets a solid style, the colour and the weight on each edge listed. Edges not listed are
        /// left as they are, and an empty list changes nothing.
        /// </summary>
        void SetBorders(Model.CellFormat fmt, System.Drawing.Color c, Model.Borders.BorderWeights w, params Model.Borders.BorderPositions[] edges)
        {
            foreach (var edge in edges)
            {
                var border = fmt.Borders[edge];
                border.Style = Model.Borders.BorderStyles.Solid;
                border.Color = c;
                border.Weight = w;
            }
        }
        #endregion
    }
}
