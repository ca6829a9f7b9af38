/*
 * Serves JSON to a client panel that edits a business table template, with every route reading or
 * changing one shared BusinessTableTemplateViewModel and answering with a string from
 * Newtonsoft.Json. The constructor stores the view model and its report, registers the routes,
 * adds a hierarchy picker child controller when the connection is a Data.Connection, and then
 * watches four validation objects. Edits made through routes call OnTableChanged, which commits
 * them and raises TableChanged only when auto-apply is in force or the explicit apply route is
 * called. Invalidate is raised when a validation's IsValid changes while any of the four is
 * invalid.
 */
using System.Windows.Input;
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Logging;
using TalmeVio.Repository;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class BusinessTableTemplateVueController : ReportVueController
    {
        /// <summary>
        /// Assigned only when the connection is a Data.Connection; otherwise it stays null and no
        /// picker child controller is registered.
        /// </summary>
        private readonly HierarchyPickerVueController _hierPickerCtrl;

        /// <summary>
        /// Set by SetContext; every route handler reads and writes template state through this
        /// instance.
        /// </summary>
        protected BusinessTableTemplateViewModel ViewModel;

        /// <summary>
        /// Starts true and is never changed here; together with dhl.Settings.TaskPaneAutoApply it
        /// decides whether ordinary edits commit at once, and it is reported to the client by
        /// GetExcelTaskpaneInfo.
        /// </summary>
        protected bool _isTaskpane = true;

        /// <summary>
        /// The base controller receives a new HierarchyVueController built with a null view model,
        /// sharing the same context, parent controller and connection controller.
        /// </summary>
        public BusinessTableTemplateVueController(ApplicationContext ctx,
            Interfaces.IVueController ctrl, BusinessTableTemplateViewModel vm,
            ConnectionVueController connCtrl)
            : base(ctx, ctrl, vm, connCtrl, new HierarchyVueController(ctx, ctrl, null, connCtrl))
        {
            // Must run before the validation subscriptions below, since they dereference
            // ViewModel.
            SetContext(vm);
            CreateHandlers();

            // Pattern match on the connection's runtime type; any other connection type skips the
            // picker entirely.
            if (vm.Connection.Connection is Data.Connection connection)
            {
                _hierPickerCtrl = new HierarchyPickerVueController(dhl, ctrl, connection);
                Controllers.Add(_hierPickerCtrl);
            }

            // All four validations share one handler, so a change in any of them re-checks all
            // four together.
            this.ViewModel.ColumnsValidation.PropertyChanged += Validation_PropertyChanged;
            this.ViewModel.RowsValidation.PropertyChanged += Validation_PropertyChanged;
            this.ViewModel.RuleValidation.PropertyChanged += Validation_PropertyChanged;
            this.ViewModel.CalculationValidation.PropertyChanged += Validation_PropertyChanged;
        }

        /// <summary>
        /// Replaces both ViewModel and Report; the validation subscriptions made in the constructor
        /// stay attached to the first view model's validation objects.
        /// </summary>
        public void SetContext(BusinessTableTemplateViewModel vm)
        {
            ViewModel = vm;
            Report = vm.Report;
        }

        /// <summary>
        /// Raised with null event args rather than EventArgs.Empty.
        /// </summary>
        public event EventHandler Invalidate;

        private void CreateHandlers()
        {
            // Route keys map to handlers that each return a serialized JSON string; args.parms
            // carries query values and args.incomingJson the request body.
            this.Handlers.Add("/gettemplates", (args) => GetTemplates());

            this.Handlers.Add("/settemplate", (args) => SetTemplate(args.parms));

            // The incoming JSON supplies display properties, parsed by
            // HierarchyVueController.GetDisplayPropertiesFromJson, for the report part of the
            // reply.
            this.Handlers.Add("/gettemplatetabledef", (args) => GetTemplateTableDef(args.parms, args.incomingJson));

            this.Handlers.Add("/settemplatetabledef", (args) => SetTemplateTableDef(args.parms, args.incomingJson));

            this.Handlers.Add("/settemplatetablereport", (args) => SetReport(args.parms, args.incomingJson));

            this.Handlers.Add("/repositioncolumn", (args) => RepositionColumn(args.parms));

            this.Handlers.Add("/duplicatecolumn", (args) => DuplicateColumn(args.parms));

            this.Handlers.Add("/deletecolumn", (args) => DeleteColumn(args.parms));

            this.Handlers.Add("/generatecolumns", (args) => GenerateColumns());

            // Unlike the other editing routes, this one commits regardless of the taskpane or
            // auto-apply settings.
            this.Handlers.Add("/applytabletemplate", (args) => ApplyChanges());

            this.Handlers.Add("/getexceltaskpaneinfo", (args) => GetExcelTaskpaneInfo());
        }

        public event EventHandler TableChanged;

        /// <summary>
        /// When apply is false nothing happens: the edit stays uncommitted in the view model and no
        /// listener is told.
        /// </summary>
        private void OnTableChanged(bool apply)
        {
            if (apply)
            {
                ViewModel.AcceptEdit();
                TableChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Example: _isTaskpane true with TaskPaneAutoApply false gives apply false, so a template
        /// change waits until /applytabletemplate commits it.
        /// </summary>
        private void OnTableChanged() { OnTableChanged(_isTaskpane && dhl.Settings.TaskPaneAutoApply); }

        /// <summary>
        /// Returns the JSON string literal "ok" after forcing AcceptEdit and the TableChanged
        /// event.
        /// </summary>
        private string ApplyChanges()
        {
            OnTableChanged(true);
            return Newtonsoft.Json.JsonConvert.SerializeObject("ok");
        }

        private void Validation_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to IsValid trigger a re-check; other property changes on the validation
            // objects are ignored.
            if (e.PropertyName == "IsValid")
            {
                CheckValidation();
            }
        }

        private void CheckValidation()
        {
            // Any single invalid validation is enough to raise Invalidate; a change back to valid
            // raises nothing.
            if (!this.ViewModel.ColumnsValidation.IsValid ||
                !this.ViewModel.RowsValidation.IsValid ||
                !this.ViewModel.RuleValidation.IsValid ||
                !this.ViewModel.CalculationValidation.IsValid)
            {
                Invalidate?.Invoke(this, null);
            }
        }

        private string GetExcelTaskpaneInfo()
        {
            // The guid identifies the table this panel edits, so the client can match the panel to
            // its table.
            dynamic ti = new
            {
                panelType = "tabletemplate",
                guid = this.ViewModel.Table.Guid.ToString(),
                isTaskpane = _isTaskpane
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(ti);
        }

        private string GetTemplates()
        {
            // The template lists use null-conditional Select and serialize as null when absent,
            // while the selected values are dereferenced directly.
            dynamic pt = new
            {
                UserTemplates = (this.ViewModel.UserTemplates?.Select(t => GetTemplateJson(t))),
                SelectedUserTemplate = this.ViewModel.SelectedUserTemplate.Value,
                AllTemplates = (this.ViewModel.Templates?.Select(t => GetTemplateJson(t))),
                SelectedTemplate = this.ViewModel.SelectedTemplate.Value,
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(pt);
        }

        /// <summary>
        /// One shape is shared by both template lists and by SelectedTemplate in
        /// GetTemplateTableDef, so the client reads them alike.
        /// </summary>
        protected dynamic GetTemplateJson(PredfinedTemplate t)
        {
            return new
            {
                Name = t.Name,
                Caption = t.Caption,
                ImageName = t.ImageName,
                Description = t.Description,
                Value = t.Value,
                Options = new
                {
                    HasActual = t.HasActual,
                    HasPlan = t.HasPlan,
                    HasForecast = t.HasForecast,
                    HasCurrentYear = t.HasCurrentYear,
                    HasCurrentYearCount = t.HasCurrentYearCount,
                    HasCurrentMonth = t.HasCurrentMonth,
                    HasScenarioHierarchy = t.HasScenarioHierarchy,
                    HasDateHierarchy = t.HasDateHierarchy,
                    HasDateScenarioToggle = t.HasDateScenarioToggle,
                    ShowAccountIndicator = t.ShowAccountIndicator,
                }
            };
        }


        /// <summary>
        /// Reads the "template" query value; a missing key makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private string SetTemplate(Dictionary<string, string> query)
        {
            var templateType = Enum.ParseEnum<BusinessTableTemplate.PredefinedTypes>(query["template"]);
            // FirstOrDefault leaves the selection null when no user template carries the parsed
            // value.
            this.ViewModel.SelectedUserTemplate = this.ViewModel.UserTemplates.FirstOrDefault(t => t.Value == templateType);

            OnTableChanged();

            return Newtonsoft.Json.JsonConvert.SerializeObject("ok");
        }

        private string GetTemplateTableDef(Dictionary<string, string> query, string json = null)
        {
            // Runs before any picker or column is read, so the reply reflects the view model's
            // current hierarchy selection.
            this.ViewModel.SetupSelectedHierarchyPicker();

            var tiPicker = GetTimeCalculationJson(this.ViewModel.TimeYearPicker);
            var tmPicker = GetTimeCalculationJson(this.ViewModel.TimeMonthPicker);

            // The Select is lazy; columns are projected only when the whole object is serialized
            // below.
            var cols = this.ViewModel.Columns?.Select(col => GetColumnsJson(col));

            // RowHierarchy serializes as null when the report has no selected hierarchy.
            dynamic td = new
            {
                Report = GetReportJson(this.ViewModel, _ctrl.GetWorkbook(query), HierarchyVueController.GetDisplayPropertiesFromJson(json)),
                SelectedTemplate = GetTemplateJson(this.ViewModel.SelectedTemplate),
                RowHierarchy = this.ViewModel.Report.SelectedHierarchy?.Hierarchy.UniqueName,
                Validation = new
                {
                    Columns = GetValidation(this.ViewModel.ColumnsValidation),
                    Rows = GetValidation(this.ViewModel.RowsValidation),
                    RuleValidation = GetValidation(this.ViewModel.RuleValidation),
                    CalcValidation = GetValidation(this.ViewModel.CalculationValidation),
                },
                Template = new
                {
                    IsDate = this.ViewModel.UserTemplateIsDate,
                    IsTime = this.ViewModel.IsSelectedHierarchyTime,
                    IsScenario = this.ViewModel.IsSelectedHierarchyScenario,
                    IsScenarioPlan = this.ViewModel.UserTemplateIsScenarioPlan,
                    IsColValueHierarchy = this.ViewModel.IsSelectedHierarchyColumnValue,
                    CurrentYearCount = this.ViewModel.CurrentYearCount,
                    RuleSelection = new
                    {
                        A = GetRuleSelection(this.ViewModel.ActualRule),
                        P = GetRuleSelection(this.ViewModel.PlanRule),
                        F = GetRuleSelection(this.ViewModel.ForecastRule),
                        Y = GetRuleSelection(this.ViewModel.CurrentYearRule),
                        M = GetRuleSelection(this.ViewModel.CurrentMonthRule),
                    },
                    TimeCalculation = new
                    {
                        Y = tiPicker,
                        M = tmPicker,
                    },
                    Columns = cols,
                }
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(td);
        }

        /// <summary>
        /// Both year and month pickers report the same HierarchiesSeparate flag; the hierarchy's
        /// name comes from SelectedHierarchy and its caption from SelectedValue.
        /// </summary>
        private dynamic GetTimeCalculationJson(HierarchyAndLevelPickerViewModel picker)
        {
            var sepHier = this.ViewModel.TimeHierarchiesSeparate;
            dynamic vhier = new
            {
                Name = picker.HierarchyPicker.SelectedHierarchy,
                Caption = picker.HierarchyPicker.SelectedValue,
                Type = TalmeVio.View.OlapObjectType.Hierarchy,
                Img = TalmeVio.View.OlapObjectImageType.HierarchyUser
            };
            var vlevels = picker.Levels?.Select(lvl => new
            {
                Name = lvl.Name,
                Caption = lvl.Caption,
            });
            // A picker with no selected level yields a null SelectedLevel, while Levels still
            // lists every available level.
            var vlevel = picker.SelectedLevel == null ? null : new
            {
                Name = picker.SelectedLevel.Name,
                Caption = picker.SelectedLevel.Caption,
                Type = TalmeVio.View.OlapObjectType.Level,
                Img = TalmeVio.View.OlapObjectImageType.Hierarchy_Level
            };

            return new { HierarchiesSeparate = sepHier, Hierarchy = vhier, Levels = vlevels, SelectedLevel = vlevel };
        }

        private dynamic GetValidation(ValidationViewModel validation)
        {
            return new
            {
                State = validation.State,
                Message = validation.Message,
            };
        }

        private dynamic GetRuleSelection(RuleSelection rule)
        {
            // A null rule serializes as null, so the client can tell an absent rule from an empty
            // one.
            if (rule == null) { return null; }

            return new
            {
                Caption = rule.Caption,

                IsRuleMember = rule.IsRuleMember,
                HasRules = rule.HasRules,
                Rules = rule.RuleMembers?.Select(r => new { Key = r.UniqueName, Title = r.Caption }),

                SelectedRule = (rule.SelectedRuleMember == null ? null :
                    new { Key = rule.SelectedRuleMember.UniqueName, Title = rule.SelectedRuleMember.Caption }),

                HasMultipleRules = rule.HasMultipleRules,
                SelectedPickerMember = GetMemberPickerSelectionJson(rule.SelectedPickerMember),
                CalculationHierarchy = rule.SelectedPickerMember.HierarchyUniqueName,
                UseCustomSlice = rule.UseCustomSlice,
                CalculationSlice = GetCubeSliceJson(rule.CalculationSlice)
            };
        }

        /// <summary>
        /// SelectedRuleType holds one of two item kinds: a range item becomes range-variable JSON,
        /// a rule-type item becomes its nullable enum value, and any other kind leaves
        /// SelectedRuleType null.
        /// </summary>
        private dynamic GetColumnsJson(BusinessTableTemplateColumnViewModel col)
        {
            object rule = null;
            if (col.SelectedRuleType is ListItemViewModel<Model.Range> rt)
            {
                // The range is wrapped in a new RangeViewModel so GetRangeVariableJson can
                // serialize it.
                rule = GetRangeVariableJson(new RangeViewModel(dhl, rt.Value, true));
            }
            else if (col.SelectedRuleType is ListItemViewModel<Model.BusinessRules.RuleTypes?> ru)
            {
                rule = ru.Value;
            }

            return new
            {
                Guid = col.Template.Guid,
                Name = col.ColumnName,
                Caption = col.Caption,
                ChartTypes = col.ChartTypes?.Select(t => new
                {
                    Value = t.Value,
                    Caption = t.Caption,
                }),
                SelectedChartType = col.SelectedChartType?.Value,
                RuleTypes = col.RuleTypes?.Select(t => new
                {
                    Value = t.Value,
                    Caption = t.Caption,
                }),
                SelectedRuleType = rule,
                CaptionPatterns = col.CaptionTemplates?.Select(t => new
                {
                    Caption = t.Caption,
                    Pattern = GetRangeVariableJson(t.Value),
                }),
                HasColumnSlice = col.HasColumnSlice,
                ColumnSlice = GetCubeSliceJson(col.ColumnSlice),
                IsMdxExpression = col.IsMdxExpression,
                Expressions = col.Expressions?.Select(t => new
                {
                    Name = t.Name,
                    Caption = t.Caption
                }),
                SelectedExpression = col.SelectedExpression?.Name,
                SelectedExpressionEquation = col.SelectedExpressionEquation,
                ExpressionParts = col.ExpressionParts?.Select(part => GetExpressionPartJson(part)),
            };
        }

        /// <summary>
        /// When CalculationMember is null, both CalcHierarchy and CalculationMember serialize as
        /// null, while the calculation types and slice are still sent.
        /// </summary>
        private dynamic GetExpressionPartJson(BusinessTableTemplateColumnExpressionPartViewModel part)
        {
            return new
            {
                Caption = part.Caption,
                CalcHierarchy = part.CalculationMember?.HierarchyUniqueName,
                CalculationMember = (part.CalculationMember == null ? null : GetMemberPickerSelectionJson(part.CalculationMember)),
                CalculationTypes = part.CalculationTypes?.Select(t => new
                {
                    Value = t.Value,
                    Caption = t.Caption,
                }),
                SelectedCalculationType = part.SelectedCalculationType?.Value,
                UseCustomSlice = part.UseCustomSlice,
                CalculationSlice = GetCubeSliceJson(part.CalculationSlice),
            };
        }

        /// <summary>
        /// Selects the dimension named by the "hierarchy" query value in the view model, then
        /// returns whatever hierarchy the report holds as selected after that call.
        /// </summary>
        protected override ViewModels.ReportDefinition.HierarchyViewModel GetSelectedHierarchy(Dictionary<string, string> query)
        {
            this.ViewModel.DimensionSelected(query["hierarchy"]);
            return this.ViewModel.Report.SelectedHierarchy;
        }
    }
}
