/*
 * Serves a web front end that edits one small-multiple chart. Each request path registered in the
 * handler table maps to a method that reads query values or a JSON body, changes the chart through
 * the editor and properties view models, and returns a JSON string. SetContext must run before any
 * handler, because nearly every method reads the Properties, Editor and Report objects it creates.
 * Most handlers that change the chart finish in OnChartChanged. It rebuilds axis hierarchies and
 * member selections from the report, validates the chart, and commits the edit and raises
 * ChartChanged only when auto-apply is requested and validation passes. Edits from the custom
 * series controller and cleared drills take the same path.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalmeVio.View.Charting;
using TalmeVio.Model.Charting;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Charts;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using Newtonsoft.Json;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Model;
using static TalmeVio.Model.SmallMultipleChart;
using static TalmeVio.Model.Borders;

namespace TalmeVio.ViewModel.VueControllers
{
    /// <summary>
    /// Members used here but not declared in this class, such as Handlers, Controllers, _ctrl,
    /// _hierarchy, dhl and Report, come from ReportVueController, whose constructor is given null
    /// as its third argument.
    /// </summary>
    public class DynamicChartVueController : ReportVueController
    {
        /// <summary>
        /// Set once in the constructor. It decides whether the argument-less OnChartChanged may
        /// auto-apply, and it is reported back by GetExcelTaskpaneInfo.
        /// </summary>
        private readonly bool _isTaskpane;
        /// <summary>
        /// Created in the constructor and kept in Controllers. Each SetContext call points its
        /// Properties at the newly built view model, so both controllers edit the same object.
        /// </summary>
        private readonly DynamicChartCustomSeriesVueController _customSeriesController;
        /// <summary>
        /// The chart controller last passed to SetContext; its Chart is the model that both view
        /// models are built around.
        /// </summary>
        protected Controller.SmallMultipleChartController _controller;
        /// <summary>
        /// Replaced on every SetContext call. Only the current design element and the selected
        /// overlay are carried over from the previous instance.
        /// </summary>
        public SmallMultiplePropertiesViewModel Properties { get; set; }
        public SmallMultipleEditorViewModel Editor { get; set; }
        /// <summary>
        /// Snapshot of the first business chart part's category total member. SetChartDef takes it
        /// before UpdateReport, and RestoreBusinessChartSettings writes it back afterwards; a null
        /// snapshot means nothing is restored.
        /// </summary>
        private IVariable<string> _categorytotalmember;
        /// <summary>
        /// Copied from ReferenceRange.UseRange in SetDesignElementEnabled and written back into
        /// Properties at the start of every GetChartDef. It stays false until that handler has run
        /// once.
        /// </summary>
        private bool _referenceRangeEnabled;
        /// <summary>
        /// Unique name of the business chart category's first child, captured in SetChartDef so the
        /// category can be moved back after the report is rebuilt; null when the category has no
        /// children.
        /// </summary>
        private string _businessDim;

        /// <summary>
        /// Raised only from OnChartChanged(bool), after the chart validated and the edit was
        /// accepted with auto-apply on.
        /// </summary>
        public event EventHandler ChartChanged;

        /// <summary>
        /// The custom series controller is created and subscribed before SetContext runs, because
        /// SetContext assigns that controller's Properties and would otherwise dereference null.
        /// </summary>
        public DynamicChartVueController(ApplicationContext ctx, IVueController ctrl, ConnectionVueController connCtrl,
            HierarchyVueController hierCtrl, Controller.SmallMultipleChartController controller, bool isTaskpane) : base(ctx,
            ctrl, null, connCtrl, hierCtrl)
        {
            _customSeriesController = new DynamicChartCustomSeriesVueController(ctx, ctrl);
            _customSeriesController.ChartChanged += _customSeriesController_ChartChanged;
            Controllers.Add(_customSeriesController);

            SetContext(controller);
            CreateHandlers();
            // Clearing drills re-validates the chart under the same auto-apply rule as every other
            // edit.
            DrillsCleared += DynamicChartVueController_DrillsCleared;
            _isTaskpane = isTaskpane;
        }

        /// <summary>
        /// Forwards to the argument-less OnChartChanged, so the taskpane auto-apply setting decides
        /// whether the change is committed.
        /// </summary>
        private void DynamicChartVueController_DrillsCleared(object sender, EventArgs e)
        {
            OnChartChanged();
        }

        /// <summary>
        /// Builds fresh Properties and Editor view models around controller.Chart and rebinds
        /// Report to the editor's report. On the first call Properties is still null, so the design
        /// element defaults to Description and no overlay is selected. Later calls keep whatever
        /// element and overlay the user had open.
        /// </summary>
        public void SetContext(Controller.SmallMultipleChartController controller)
        {
            _controller = controller;

            var designElement = ChartDesignElements.Description;
            OverlayViewModel selectedOverlay = null;
            if (Properties != null)
            {
                designElement = Properties.DesignElement;
                // Read before Properties is replaced, since the new view model starts with no
                // selected overlay.
                selectedOverlay = Properties.OverlayCollectionViewModel.SelectedOverlay;
            }

            Properties = new SmallMultiplePropertiesViewModel(dhl, controller.Chart, controller) { DesignElement = designElement };
            Properties.OverlayCollectionViewModel.SelectedOverlay = selectedOverlay;

            Editor = new SmallMultipleEditorViewModel(dhl, controller.Chart);
            Report = Editor.Report;
            _customSeriesController.Properties = Properties;
            // The hierarchy controller is pointed at the new chart too, so hierarchy requests act
            // on the same model as the editor.
            _hierarchy.SetContext(controller.Chart);
        }

        /// <summary>
        /// Series edits made through the custom series controller re-validate and may auto-apply
        /// exactly like edits made here.
        /// </summary>
        private void _customSeriesController_ChartChanged(object sender, EventArgs e)
        {
            OnChartChanged();
        }

        /// <summary>
        /// Registers one handler per request path. args.parms carries the query values and
        /// args.incomingJson the request body. Each handler returns the serialized JSON string sent
        /// back to the client.
        /// </summary>
        private void CreateHandlers()
        {
            Handlers.Add("/getchartdef", args => GetChartDef(args.parms, args.incomingJson));
            Handlers.Add("/setchartdef", args => SetChartDef(args.parms, args.incomingJson));
            Handlers.Add("/getdesignelements", args => GetDesignElementsJson());
            Handlers.Add("/getcharttypes", args => GetChartTypes());
            Handlers.Add("/setcharttype", args => SetChartType(args.parms));
            Handlers.Add("/getcolorpalettes", args => GetColorPalettes());
            Handlers.Add("/movebusinesschartcategory", args => MoveBusinessChartCategory(args.parms));
            Handlers.Add("/applychartchanges", args => ApplyChartChanges());
            Handlers.Add("/setdesignelement", args => SetDesignElement(args.parms));
            Handlers.Add("/setdesignelementenabled", args => SetDesignElementEnabled(args.parms));
            Handlers.Add("/getfontcolor", args => GetFontColor());
            Handlers.Add("/getrangevariable", args => GetRangeVariable(args.parms));
            Handlers.Add("/setrangevariable", args => SetRangeVariable(args.parms, args.incomingJson));
            Handlers.Add("/setinterval", args => SetInterval(args.parms));
            Handlers.Add("/addtrendline", args => AddTrendline());
            Handlers.Add("/deletetrendline", args => DeleteTrendline(args.parms));
            Handlers.Add("/addoverlay", args => AddOverlay(args.parms));
            Handlers.Add("/deleteoverlay", args => DeleteOverlay(args.parms));
            Handlers.Add("/getoverlaydef", args => GetOverlayDef(args.parms));
            Handlers.Add("/setoverlaydef", args => SetOverlayDef(args.parms, args.incomingJson));
            Handlers.Add("/getexceltaskpaneinfo", args => GetExcelTaskpaneInfo());
        }

        /// <summary>
        /// Passes autoApply true, so a chart that validates is accepted and ChartChanged is raised
        /// even outside the taskpane or with auto-apply switched off. The reply is "ok" whether or
        /// not validation passed.
        /// </summary>
        private string ApplyChartChanges()
        {
            OnChartChanged(true);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Writes the same XML into both the editor's chart and the properties' chart. Both
        /// assignments happen while an UnknownElementReader built from the workbook's ReadCustomXml
        /// is in scope, and that reader is disposed when the block ends.
        /// </summary>
        protected void CopySettings(string xml, Workbook book)
        {
            using (new Xml.Serialization.UnknownElementReader(book.ReadCustomXml))
            {
                Editor.Chart.Xml = xml;
                Properties.Chart.Xml = xml;
            }
        }

        /// <summary>
        /// Tells the client that this pane edits a chart, gives the chart's guid, and says whether
        /// it runs in the taskpane.
        /// </summary>
        private string GetExcelTaskpaneInfo()
        {
            return JsonConvert.SerializeObject(new { type = "chart", guid = Editor.Chart.Guid.ToString(), isTaskpane = _isTaskpane, });
        }

        /// <summary>
        /// Moves the business chart category back to the dimension captured in _businessDim. It
        /// then restores the captured category total member on the first part, if both the part and
        /// the snapshot exist.
        /// </summary>
        private void RestoreBusinessChartSettings()
        {
            Editor.BusinessChartCategoryMove(_businessDim);
            var part = Editor.Chart.BusinessChart.Parts.FirstOrDefault();

            if (part != null)
            {
                if (_categorytotalmember != null)
                {
                    part.CategoryTotalMember = _categorytotalmember;
                }
            }
        }

        /// <summary>
        /// Applies a full chart definition posted by the client. Steps in order: copy the XML
        /// settings, set the colour flag and reference range, snapshot business settings, rebuild
        /// the report from the JSON, restore the snapshot, rebind the report and XYZ hierarchy,
        /// reset the series pickers, pick the period level, refresh selection links, and validate.
        /// The reply carries isValid next to result "ok".
        /// </summary>
        private string SetChartDef(Dictionary<string, string> query, string json)
        {
            dynamic def = JsonConvert.DeserializeObject(json);
            // def.xml is turned back into JSON text and then converted to XML by Json.NET. That
            // object must have a single root property, which Json.NET needs to name the root
            // element.
            XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(JsonConvert.SerializeObject(def.xml));

            CopySettings(xmlDoc.OuterXml, _ctrl.GetWorkbook(query));

            // The useColors flag is only read when the selected chart type has no Z values; a
            // missing value there makes the bool cast throw.
            if (!Editor.SelectedChartType.HasZValues)
            {
                Editor.UseColoursInChart = (bool)def.xyzvalues.useColors;
            }
            SetReferenceRange(def.referenceInfo);

            // Whether the rows axis had dimensions is recorded before UpdateReport, so the legend
            // can follow a change in that state further down.
            var hasrows = Report.Report.Axes[Axes.Rows].Dimensions.Count > 0;
            // Both snapshots are taken before UpdateReport so RestoreBusinessChartSettings can
            // reapply them to the rebuilt report.
            _businessDim = Editor.BusinessChartCategory.Children.FirstOrDefault()?.UniqueName;
            _categorytotalmember = Editor.Chart.BusinessChart.Parts.FirstOrDefault()?.CategoryTotalMember;

            UpdateReport(_ctrl.GetWorkbook(query), json, Editor, Editor.Chart);

            RestoreBusinessChartSettings();

            Editor.Chart.Report = Report.Report;

            // The XYZ hierarchy is the first dimension on the columns axis, or null when the
            // columns axis is empty. SetupSMCAxis looks it up by this name.
            Editor.Chart.XYZHierarchy = Report.Report.Axes[Axes.Columns].Dimensions.Count > 0
                ? Report.Report.Axes[Axes.Columns].Dimensions[0].UniqueName
                : null;

            Editor.SetupXYZSelections();
            Editor.Report.ReportUpdated();
            // The legend is switched only when the rows axis goes from empty to filled or back,
            // and never for Bump charts. For example, adding the first row dimension turns the
            // legend on, and removing the last one turns it off. Otherwise the user's own legend
            // setting is kept.
            var newhasrows = Report.Report.Axes[Axes.Rows].Dimensions.Count > 0;
            if (hasrows != newhasrows && Editor.Chart.CustomChartType != CustomChartTypes.Bump)
            {
                Editor.Chart.Template.Legend.Enabled = newhasrows;
            }

            // Both series pickers are detached from any dimension before
            // SetupSeriesSelectionControls rebuilds them for the new report.
            Editor.FirstSeriesMemberSelection.SetDimension((string)null, null);
            Editor.SecondSeriesMemberSelection.SetDimension((string)null, null);
            Editor.SetupSeriesSelectionControls();

            // The period level is matched by the name the client sent. When PeriodLevels is null
            // or no level has that name, the selection becomes null.
            if (Editor.IsPeriodLevel)
            {
                Editor.SelectedPeriodLevel = Editor.PeriodLevels?.FirstOrDefault(lvl => lvl.Name == (string)def.business.businessChartCategory.selectedPeriodLevel.name);
            }

            // Custom selection links in the workbook are refreshed after every definition change,
            // before validation runs.
            new Controller.ReportLinkController(_ctrl.GetWorkbook(query)).UpdateCustomSelectionLinks(Editor.Chart);

            var isValid = OnChartChanged();
            return JsonConvert.SerializeObject(new { result = "ok", isValid});
        }

        /// <summary>
        /// Auto-applies only inside the taskpane and only when the TaskPaneAutoApply setting is on.
        /// In every other case it just validates.
        /// </summary>
        protected bool OnChartChanged()
        {
            return OnChartChanged(_isTaskpane && dhl.Settings.TaskPaneAutoApply);
        }

        /// <summary>
        /// Axes and member selections are rebuilt first, so validation sees the current report. Old
        /// errors are cleared before ValidateChart so only fresh ones remain. AcceptEdit and the
        /// ChartChanged event both require success and autoApply, and the validation result is
        /// returned either way.
        /// </summary>
        protected bool OnChartChanged(bool autoApply)
        {
            SetupSMCAxis();
            Editor.ClearErrors();
            var success = Editor.ValidateChart();
            if (success && autoApply)
            {
                Editor.AcceptEdit();
                ChartChanged?.Invoke(this, EventArgs.Empty);
            }
            return success;
        }

        /// <summary>
        /// Copies each chart axis's hierarchy list from the report axis with the same logical axis.
        /// It then rebuilds the member selections on one dimension: the XYZ hierarchy for ordinary
        /// charts, or the first rows dimension for business charts.
        /// </summary>
        private void SetupSMCAxis()
        {
            foreach (var axis in Editor.Chart.Axes)
            {
                axis.Hierarchies = new List<string>(Editor.Report.Report.Axes[axis.LogicalAxis].Dimensions.Select(d => d.UniqueName));
            }

            // For ordinary charts, nothing is rebuilt when the XYZ hierarchy name is null or
            // absent from the report.
            if (!Editor.IsBusinessChart)
            {
                Dimension xyz;
                if (Report.Report.TryFindDimension(Editor.Chart.XYZHierarchy, out xyz))
                {
                    Editor.OnAxisUpdated(Axes.Columns);
                    // When the chart needs fewer than three members but has Z values, the cap is 2
                    // and the pickers go in the order Y, Z, so X is skipped. Otherwise the order
                    // is Y, X, Z up to the required count. For example, a count of 2 without Z
                    // values gives Y and X, and a count of 3 gives all three.
                    if (Editor.Chart.RequiredXYZMemberCount < 3 && Editor.Chart.HasZValues)
                    {
                        AddMemberPickerSelections(xyz, 2, Editor.YAxisSelection, Editor.ZAxisSelection);
                    }
                    else
                    {
                        AddMemberPickerSelections(xyz, Editor.Chart.RequiredXYZMemberCount, Editor.YAxisSelection, Editor.XAxisSelection, Editor.ZAxisSelection);
                    }
                }
            }
            else
            {
                // Business charts take their members from the first rows dimension. With an empty
                // rows axis, the existing selections are left untouched.
                var dim = Editor.Report.Report.Axes[Axes.Rows].Dimensions.FirstOrDefault();
                if (dim != null)
                {
                    Editor.OnAxisUpdated(Axes.Rows);

                    // The member count is the highest calculation column index across every series
                    // of every part, plus one; for example, indices 0, 1 and 3 give 4 members. With
                    // no calculation column at all the count is 0.
                    var xyzcount = Editor.Chart.BusinessChart.Parts.SelectMany(part => part.Series, (part, ser) => new { part, ser }).SelectMany(a => a.ser.CalculationColumns, (a, calc) => calc).DefaultIfEmpty(-1).Max() + 1;
                    // Only two pickers are passed, so at most two selections are added even when
                    // the count is higher. A count of 0 clears the selections and adds none.
                    AddMemberPickerSelections(dim, xyzcount, Editor.FirstSeriesMemberSelection, Editor.SecondSeriesMemberSelection);
                }
            }
        }

        /// <summary>
        /// Clears the dimension's selections, then adds each picker's selection in argument order
        /// until the count reaches requiredxyz. Extra pickers are ignored and never asked for a
        /// selection, and a required count of zero or less leaves the list empty.
        /// </summary>
        private void AddMemberPickerSelections(Dimension xyz, int requiredxyz, params MemberPickerViewModel[] selections)
        {
            xyz.MemberSelections.Clear();
            foreach (var picker in selections)
            {
                if (xyz.MemberSelections.Count < requiredxyz)
                {
                    xyz.MemberSelections.Add(picker.GetMemberSelection());
                }
            }
        }

        /// <summary>
        /// An axis value of "y" selects the primary Y axis; any other value selects the secondary
        /// one. prop picks minimum, maximum or crossing. An unknown prop returns an empty string
        /// rather than JSON, and a missing query key throws KeyNotFoundException.
        /// </summary>
        private string GetRangeVariable(Dictionary<string, string> query)
        {
            var axis = query["axis"] == "y" ? Editor.Chart.Template.ChartArea.AxisY : Editor.Chart.Template.ChartArea.AxisY2;
            switch (query["prop"])
            {
                case "min":
                    return JsonConvert.SerializeObject(GetRangeVariableJson(axis.Minimum, true));
                case "max":
                    return JsonConvert.SerializeObject(GetRangeVariableJson(axis.Maximum, true));
                case "cross":
                    return JsonConvert.SerializeObject(GetRangeVariableJson(axis.Crossing, true));
                default:
                    return "";
            }
        }

        /// <summary>
        /// Replaces the chosen bound with the variable parsed from the body, then compares the old
        /// numeric value with the new one, treating a missing variable as null. The chart is
        /// re-validated only when the number differs. For example, replacing a minimum of 0 with
        /// another variable worth 0 assigns it without re-validating. A null body or an unknown
        /// prop changes nothing and still answers "ok".
        /// </summary>
        private string SetRangeVariable(Dictionary<string, string> query, string json)
        {
            dynamic def = JsonConvert.DeserializeObject(json);
            if (def != null)
            {
                IVariable<double> variable = GetRangeVariableFromJson<IVariable<double>>(def);
                var axis = query["axis"] == "y" ? Editor.Chart.Template.ChartArea.AxisY : Editor.Chart.Template.ChartArea.AxisY2;

                var valueChanged = false;
                switch (query["prop"])
                {
                    case "min":
                        var min = axis.Minimum != null ? axis.Minimum.Value : (double?)null;
                        axis.Minimum = variable;
                        valueChanged = min != (variable != null ? variable.Value : (double?)null);
                        break;
                    case "max":
                        var max = axis.Maximum != null ? axis.Maximum.Value : (double?)null;
                        axis.Maximum = variable;
                        valueChanged = max != (variable != null ? variable.Value : (double?)null);
                        break;
                    case "cross":
                        var crossing = axis.Crossing != null ? axis.Crossing.Value : (double?)null;
                        axis.Crossing = variable;
                        valueChanged = crossing != (variable != null ? variable.Value : (double?)null);
                        break;
                }
                if (valueChanged)
                {
                    OnChartChanged();
                }
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// An empty or null value means NaN. Any other value is parsed with double.Parse under the
        /// current culture and throws FormatException when it is not a number. Since NaN never
        /// equals NaN, clearing an already cleared interval still counts as a change and
        /// re-validates.
        /// </summary>
        private string SetInterval(Dictionary<string, string> query)
        {
            var str = query["value"];
            double interval;
            if (string.IsNullOrEmpty(str))
                interval = double.NaN;
            else
                interval = double.Parse(str);

            var axis = query["axis"] == "y" ? Editor.Chart.Template.ChartArea.AxisY : Editor.Chart.Template.ChartArea.AxisY2;

            // The change is measured before the assignment, because afterwards the two values
            // would always match.
            var valueChanged = axis.Interval != interval;
            axis.Interval = interval;

            if (valueChanged)
            {
                OnChartChanged();
            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Builds the single JSON object the client renders from. It holds the report definition,
        /// the chart XML converted to a JSON object, the selected design element, chart type,
        /// visibility flags, validation errors, business chart state, axis scale matching, colours,
        /// reference line, trendlines and selected overlay. The business block is null for
        /// non-business charts. Each colour is null when Color.Empty, which SetReferenceRange maps
        /// back the same way.
        /// </summary>
        public string GetChartDef(Dictionary<string, string> query, string json)
        {
            var xml = new XmlDocument();
            xml.LoadXml(Editor.Chart.Xml);

            // This read has a side effect: it restores UseRange from the flag kept by
            // SetDesignElementEnabled before the reference range is serialized.
            Properties.ReferenceRange.UseRange = _referenceRangeEnabled;
            var guid = Editor.Chart.Guid.ToString();
            // Display properties are parsed from the request body and passed to the report JSON
            // builder.
            var xdef = GetReportJson(Editor, _ctrl.GetWorkbook(query), HierarchyVueController.GetDisplayPropertiesFromJson(json));
            // The XML is serialized to JSON text and parsed back, so it nests in the reply as an
            // object rather than a string.
            var rdef = JsonConvert.DeserializeObject(JsonConvert.SerializeXmlNode(xml));

            var desCtrl = Properties.DesignElement;
            var dePanel = Properties.IsChartElementToggleVisible;
            var deToggle = Properties.DesignElementEnabled;

            var isBar = Editor.Chart.Chart.IsBar;
            var isStacked = Editor.Chart.Chart.IsStacked;
            var editTooltips = Editor.EditTooltipsTooltip;
            var canEditTooltips = Editor.CanEditTooltips;
            var supportsVariables = Report.SupportsVariables;
            var selectedChartType = SelectedChartTypeName;
            var selectedChartTypeImage = Editor.SelectedChartType.ImageName;
            var def = new
            {
                guid,
                xdef,
                xml = rdef,
                designElement = desCtrl,
                chartElementTogglePanelVisible = dePanel,
                chartElementToggle = deToggle,
                isBar,
                isStacked,
                editTooltips,
                canEditTooltips,
                supportsVariables,
                selectedChartType,
                selectedChartTypeImage,
                chartElementVisibility = new
                {
                    type = Editor.CanHaveSeries,
                    animation = Editor.CanHaveAnimation,
                    chartTypeValues = Properties.IsChartTypeOptionsVisible,
                    columnValues = Properties.IsColumnOptionsVisible,
                    lineValues = Properties.IsLineOptionsVisible,
                    bubbleValues = Properties.IsBubbleOptionsVisible,
                    markerSizeValues = Properties.IsMarkerSizeOptionsVisible,
                    markerStyleValues = Properties.IsMarkerStyleOptionsVisible,
                    trendlines = Properties.IsTrendlineOptionsVisible,
                    businessChartSeries = Properties.IsBusinessChartSeriesOptionsVisible,
                    drilling = Properties.IsDrillingOptionsVisible,
                },
                xyzvalues = new
                {
                    isXYChart = Editor.Chart.IsXYChart,
                    isCubeBased = Properties.IsCubeBased,
                    xyzValues = Editor.ShowXYZValues,
                    hasXValues = Editor.SelectedChartType.HasXValues,
                    hasZValues = Editor.SelectedChartType.HasZValues,
                    showZValue = Editor.ShowZValue,
                    zValueCaption = Editor.SelectedChartType.ZValueCaption,
                    useColors = Editor.UseColoursInChart,
                },
                errors = new
                {
                    values = Editor.ValuesError,
                    xvalue = Editor.XValueError,
                    yvalue = Editor.YValueError,
                    zvalue = Editor.ZValueError,
                    category = Editor.CategoriesError,
                    businessChartSeries = Editor.BusinessChartSeriesError,
                },
                business = Editor.IsBusinessChart ? new
                {
                    hasCategoryTotalSelections = Editor.HasBusinessChartCompareAxis,
                    firstSeriesMemberLabel = Editor.FirstSeriesMemberSelection?.SelectedValue,
                    secondSeriesMemberLabel = Editor.SecondSeriesMemberSelection?.SelectedValue,
                    hasLevel = Editor.HasBusinessChartLevel,
                    isPeriodLevel = Editor.IsPeriodLevel,
                    businessChartCategory = new
                    {
                        unique = Editor.BusinessChartCategory.Children.FirstOrDefault()?.UniqueName,
                        caption = Editor.BusinessChartCategory.Children.FirstOrDefault()?.Caption,
                        type = Editor.BusinessChartCategory.Children.FirstOrDefault()?.ImageType.ToString(),
                        isPeriodLevel = Editor.IsPeriodLevel,
                        isCategoryLevel = Editor.IsCategoryLevel,
                        selectedPeriodLevel = Editor.SelectedPeriodLevel != null ? new { name = Editor.SelectedPeriodLevel.Name, caption = Editor.SelectedPeriodLevel.Caption, } : null,
                        periodLevels = Editor.PeriodLevels?.Select(lvl => new
                        {
                            name = lvl.Name,
                            caption = lvl.Caption,
                            level = lvl.LevelNumber,
                        }),
                    },
                } : null,
                matchScaleTo = new
                {
                    items = Properties.YAxis.MatchScaleToItems.Select(item => new
                    {
                        text = item.Caption,
                        val = item.Value.ToString(),
                        name = item.Name,
                    }),
                    selected = new
                    {
                        text = Properties.YAxis.MatchScaleTo.Caption,
                        val = Properties.YAxis.MatchScaleTo.Value.ToString(),
                        name = Properties.YAxis.MatchScaleTo.Name,
                    },
                },
                tooltipFormat = new
                {
                    backcolour = new
                    {
                        r = Properties.TooltipBackcolour.R,
                        g = Properties.TooltipBackcolour.G,
                        b = Properties.TooltipBackcolour.B,
                    },
                },
                labelFormat = new
                {
                    backcolour = Editor.Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat.BackColor.IsEmpty ? null :
                        new
                        {
                            r = Editor.Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat.BackColor.R,
                            g = Editor.Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat.BackColor.G,
                            b = Editor.Chart.Template.ChartArea.AxisY.SeriesTemplate.LabelFormat.BackColor.B,
                        },
                },
                referenceInfo = new
                {
                    values = this.GetRangeVariableJson(Properties.ReferenceRange),
                    color = Properties.RefLine.Color == Color.Empty ? null : new
                    {
                        r = Properties.RefLine.Color.R,
                        g = Properties.RefLine.Color.G,
                        b = Properties.RefLine.Color.B,
                    },
                    borderColor = Properties.RefLine.BorderColor == Color.Empty ? null : new
                    {
                        r = Properties.RefLine.BorderColor.R,
                        g = Properties.RefLine.BorderColor.G,
                        b = Properties.RefLine.BorderColor.B,
                    },
                    isSpline = Properties.RefLine.IsSpline,
                    onTop = Properties.RefOnTop,
                },
                trendlines = Properties.Trendlines.Select(t => new
                {
                    guid = t.Trendline.Guid.ToString(),
                    serieslist = t.SeriesList,
                    series = t.Series,
                    types = t.Types,
                    type = t.Type,
                    hasequationorder = t.HasEquationOrder,
                    equationorder = t.EquationOrder,
                    equationorderheader = t.EquationOrderHeader,
                    color = new { r = t.Color.R, g = t.Color.G, b = t.Color.B },
                }),
                hasSeries = Properties.HasSeries,
                selectedOverlay = Properties.OverlayCollectionViewModel.SelectedOverlay != null
                    ? Properties.OverlayCollectionViewModel.SelectedOverlay.Overlay.Guid.ToString()
                    : null,
            };
            // Anonymous types serialize with their member names as JSON keys, so renaming a member
            // changes what the client receives.
            return JsonConvert.SerializeObject(def);
        }

        /// <summary>
        /// A non-empty address is handed to CheckTypedAddress, and an empty or missing one switches
        /// the range off. Colours arrive as r, g, b integers, and Color.FromArgb throws
        /// ArgumentException for any component outside 0 to 255. A null colour becomes Color.Empty.
        /// AcceptEdit commits the reference line edits at the end.
        /// </summary>
        private void SetReferenceRange(dynamic def)
        {
            if (!string.IsNullOrEmpty((string)def.values.range.address))
            {
                Properties.ReferenceRange.CheckTypedAddress((string)def.values.range.address);
            }
            else
            {
                Properties.ReferenceRange.UseRange = false;
            }

            // Must come after the address check, because that check decides UseRange; values are
            // attached only while the range is in use.
            Properties.Chart.ReferenceInfo.Values = Properties.ReferenceRange.UseRange ? Properties.ReferenceRange.Range : null;
            Properties.Chart.ReferenceInfo.OnTop = (bool)def.onTop;

            if (def.color != null)
            {
                Properties.RefLine.Color = Color.FromArgb((int) def.color.r,
                    (int) def.color.g, (int) def.color.b);
            }
            else
            {
                Properties.RefLine.Color = Color.Empty;
            }

            if (def.borderColor!=null)
            {
                Properties.RefLine.BorderColor = Color.FromArgb((int) def.borderColor.r,
                    (int) def.borderColor.g, (int) def.borderColor.b);
            }
            else
            {
                Properties.RefLine.BorderColor = Color.Empty;
            }

            Properties.RefLine.IsSpline = (bool)def.isSpline;

            Properties.RefLine.AcceptEdit();
        }

        /// <summary>
        /// Selects the named dimension in the editor first, so the report's SelectedHierarchy
        /// reflects the request when it is returned.
        /// </summary>
        protected override HierarchyViewModel GetSelectedHierarchy(Dictionary<string, string> query)
        {
            Editor.DimensionSelected(query["hierarchy"]);
            return Editor.Report.SelectedHierarchy;
        }

        private string GetDesignElementsJson()
        {
            return JsonConvert.SerializeObject(ChartDesignElement.Elements());
        }

        /// <summary>
        /// Joins the name of the group containing the selected type with the type's own name. For
        /// example, group A with child B gives "A_B", and SetChartType splits that same form. First
        /// throws InvalidOperationException when no group contains the selected type.
        /// </summary>
        public string SelectedChartTypeName => Editor.ChartTypes.First(t => t.Children.Contains(Editor.SelectedChartType)).Name + "_" + Editor.SelectedChartType.Name;

        /// <summary>
        /// Lists only enabled and visible types, at both the group and child level, together with
        /// the current selection in the "group_child" form.
        /// </summary>
        private string GetChartTypes()
        {
            return JsonConvert.SerializeObject(
                new
                {
                    selectedChartType = SelectedChartTypeName,
                    selectedChartTypeImage = Editor.SelectedChartType.ImageName,
                    types = Editor.ChartTypes.Where(t => t.IsEnabled && t.IsVisible).Select(t => GetChartTypeJson(t)),
                });
        }

        /// <summary>
        /// Splits "group_child" at the underscore, finds the group, then the child inside it; First
        /// throws when either is missing. SetupNewChartType runs only for a different type, and the
        /// instance it returns becomes the selection. The reply is the validation result as a JSON
        /// boolean.
        /// </summary>
        private string SetChartType(Dictionary<string, string> query)
        {
            var def = query["charttype"];
            var parent = def.Split('_')[0];
            var child = def.Split('_')[1];

            var type = Editor.ChartTypes.First(t => t.Name == parent).Children.First(t => t.Name == child) as SmallMultipleChartTypeViewModel;
            if (Editor.SelectedChartType != type)
            {
                type = Editor.SetupNewChartType(type);
                Editor.SelectedChartType = type;
            }

            return JsonConvert.SerializeObject(OnChartChanged());
        }

        /// <summary>
        /// Recurses into children with the same enabled and visible filter, casting each child to
        /// the small-multiple chart type view model.
        /// </summary>
        private object GetChartTypeJson(SmallMultipleChartTypeViewModel type)
        {
            var children = type.Children.Where(t => t.IsEnabled && t.IsVisible).Select(child => GetChartTypeJson((SmallMultipleChartTypeViewModel) child));

            return new
            {
                name = type.Name,
                caption = type.Caption,
                image = type.ImageName,
                type = type.SeriesChartType,
                children,
            };
        }

        /// <summary>
        /// The hierarchy value is passed straight to BusinessChartCategoryMove before
        /// re-validation.
        /// </summary>
        private string MoveBusinessChartCategory(Dictionary<string, string> query)
        {
            var category = query["hierarchy"];

            Editor.BusinessChartCategoryMove(category);

            OnChartChanged();

            return JsonConvert.SerializeObject("ok");
        }

        private string GetColorPalettes()
        {
            return JsonConvert.SerializeObject(Properties.ColourPalettes);
        }

        /// <summary>
        /// Only switches which design element the panel edits. Nothing is accepted or validated,
        /// and an unparsable name fails inside ParseEnum.
        /// </summary>
        private string SetDesignElement(Dictionary<string, string> query)
        {
            Properties.DesignElement = Enum.ParseEnum<ChartDesignElements>(query["element"]);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// bool.Parse accepts "true" or "false" in any case and throws FormatException otherwise.
        /// The properties are accepted before UseRange is read, so the remembered flag reflects the
        /// committed state that GetChartDef later restores.
        /// </summary>
        private string SetDesignElementEnabled(Dictionary<string, string> query)
        {
            Properties.DesignElementEnabled = bool.Parse(query["enabled"]);
            Properties.AcceptEdit();
            _referenceRangeEnabled = Properties.ReferenceRange.UseRange;
            OnChartChanged();

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Returns the foreground colour of the active format as r, g, b components.
        /// </summary>
        private string GetFontColor()
        {
            var color = Properties.ActiveFormat.Format.ForeColor;
            return JsonConvert.SerializeObject(new { r = color.R, g = color.G, b = color.B });
        }

        /// <summary>
        /// Runs the add-trendline command with no parameter, then re-validates.
        /// </summary>
        private string AddTrendline()
        {
            Properties.AddTrendline.Execute(null);
            OnChartChanged();

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// new Guid throws FormatException on a malformed value. An unknown guid leaves
        /// SelectedTrendline null before the delete command runs.
        /// </summary>
        private string DeleteTrendline(Dictionary<string, string> query)
        {
            var guid = new Guid(query["guid"]);
            Properties.SelectedTrendline = Properties.Trendlines.FirstOrDefault(t => t.Trendline.Guid == guid);
            Properties.DeleteTrendline.Execute(null);
            OnChartChanged();

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// A type of "label" adds a label overlay; any other value adds a line overlay.
        /// </summary>
        private string AddOverlay(Dictionary<string, string> query)
        {
            if (query["type"] == "label")
            {
                Properties.OverlayCollectionViewModel.AddLabel.Execute(null);
            }
            else
            {
                Properties.OverlayCollectionViewModel.AddLine.Execute(null);
            }

            OnChartChanged();
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Selects the overlay by guid and then runs the delete command on that selection; an
        /// unknown guid selects null first.
        /// </summary>
        private string DeleteOverlay(Dictionary<string, string> query)
        {
            var guid = new Guid(query["guid"]);
            Properties.OverlayCollectionViewModel.SelectedOverlay = Properties.OverlayCollectionViewModel.AllOverlays.FirstOrDefault(o => o.Overlay.Guid == guid);
            Properties.OverlayCollectionViewModel.DeleteSelectedOverlay.Execute(null);
            OnChartChanged();

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Reading also changes SelectedOverlay as a side effect. An unknown guid yields an empty
        /// JSON object. isAlignedToStart is reported as true whenever the overlay has no end
        /// alignment. Colours are sent as HTML strings from ColorTranslator.ToHtml, which
        /// SetOverlayDef parses back.
        /// </summary>
        private string GetOverlayDef(Dictionary<string, string> query)
        {
            var guid = new Guid(query["guid"]);
            Properties.OverlayCollectionViewModel.SelectedOverlay = Properties.OverlayCollectionViewModel.AllOverlays.FirstOrDefault(ov => ov.Overlay.Guid == guid);
            var overlay = Properties.OverlayCollectionViewModel.SelectedOverlay;

            object def = new { };
            if (overlay != null)
            {
                def = new
                {
                    name = overlay.Name,
                    text = GetRangeVariableJson(overlay.Text),
                    positions = overlay.Positions.Select(p => new
                    {
                        category = GetRangeVariableJson(p.CategoryValue),
                        value = GetRangeVariableJson(p.ValueValue)
                    }),
                    isAlignedToStart = !overlay.HasEndAlignment || overlay.IsAlignedToStart,
                    startAlignment = new
                    {
                        h = overlay.StartAlignment.Format.TextAlignment,
                        v = overlay.StartAlignment.Format.VerticalAlignment
                    },
                    hasEndAlignment = overlay.HasEndAlignment,
                    endAlignment = new
                    {
                        h = overlay.EndAlignment.Format.TextAlignment,
                        v = overlay.EndAlignment.Format.VerticalAlignment
                    },
                    lineColor = ColorTranslator.ToHtml(overlay.LineColor),
                    lineWidth = overlay.LineWidth,
                    lineStyle = overlay.LineStyle,
                    hasBorder = overlay.TextFormat.HasBorder,
                    borderColor = ColorTranslator.ToHtml(overlay.TextFormat.BorderColor),
                    backColor = ColorTranslator.ToHtml(overlay.TextFormat.BackColor),
                    useFilterTuple = overlay.UseFilterTuple,
                    useChartAreaTuple = overlay.UseChartAreaTuple,
                    filterTuple = overlay.FilterTuple,
                    chartAreaTuple = overlay.ChartAreaTuple,
                };
            }

            return JsonConvert.SerializeObject(def);
        }

        /// <summary>
        /// Writes a definition shaped like GetOverlayDef's output back onto the overlay with the
        /// given guid. An unknown guid leaves overlay null, and the first assignment throws. The
        /// body must carry at least as many positions as the overlay has, in the same order.
        /// </summary>
        private string SetOverlayDef(Dictionary<string, string> query, string json)
        {
            var guid = new Guid(query["guid"]);
            Properties.OverlayCollectionViewModel.SelectedOverlay = Properties.OverlayCollectionViewModel.AllOverlays.FirstOrDefault(ov => ov.Overlay.Guid == guid);
            dynamic def = JsonConvert.DeserializeObject(json);
            var overlay = Properties.OverlayCollectionViewModel.SelectedOverlay;

            overlay.Name = def.name;
            IVariable<string> text = GetRangeVariableFromJson<IVariable<string>>(def.text);
            RangeVariable range;
            // A range variable binds the text to its range. Any other variable clears the range
            // and stores the plain string value.
            if ((range = text as RangeVariable) != null)
            {
                overlay.Text.SetRange(range.Range);
            }
            else
            {
                overlay.Text.SetRange(null);
                overlay.Text.StringValue = text.Value;
            }

            // The loop is driven by the overlay's own position count; extra positions in the body
            // are ignored.
            for (var i = 0; i < overlay.Positions.Count; i++)
            {
                IVariable<double> x = GetRangeVariableFromJson<IVariable<double>>(def.positions[i].category);
                if ((range = x as RangeVariable) != null)
                {
                    overlay.Positions[i].CategoryValue.SetRange(range.Range);
                }
                else
                {
                    overlay.Positions[i].CategoryValue.DoubleValue = x.Value;
                }

                IVariable<double> y = GetRangeVariableFromJson<IVariable<double>>(def.positions[i].value);
                if ((range = y as RangeVariable) != null)
                {
                    overlay.Positions[i].ValueValue.SetRange(range.Range);
                }
                else
                {
                    overlay.Positions[i].ValueValue.DoubleValue = y.Value;
                }
            }

            // Only one alignment is written. It is the end alignment when the overlay has one and
            // is no longer aligned to start, otherwise the start alignment, matching the rule
            // GetOverlayDef used to report isAlignedToStart.
            overlay.IsAlignedToStart = (bool)def.isAlignedToStart;
            if (overlay.HasEndAlignment && !overlay.IsAlignedToStart)
            {
                overlay.EndAlignment.Format.VerticalAlignment = Enum.ParseEnum<CellFormat.VerticalAlignments>((string)def.endAlignment.v);
                overlay.EndAlignment.Format.TextAlignment = Enum.ParseEnum<CellFormat.HorizontalAlignments>((string)def.endAlignment.h);
                overlay.EndAlignment.OnAlignmentChanged();
            }
            else
            {
                overlay.StartAlignment.Format.VerticalAlignment = Enum.ParseEnum<CellFormat.VerticalAlignments>((string)def.startAlignment.v);
                overlay.StartAlignment.Format.TextAlignment = Enum.ParseEnum<CellFormat.HorizontalAlignments>((string)def.startAlignment.h);
                overlay.StartAlignment.OnAlignmentChanged();
            }

            // ColorTranslator.FromHtml reads both named colours and "#RRGGBB" strings, which are
            // the forms ToHtml produced.
            overlay.LineColor = ColorTranslator.FromHtml((string)def.lineColor);
            overlay.LineWidth = def.lineWidth;
            overlay.LineStyle = Enum.ParseEnum<BorderStyles>((string)def.lineStyle);

            overlay.TextFormat.HasBorder = (bool)def.hasBorder;
            overlay.TextFormat.BorderColor = ColorTranslator.FromHtml((string)def.borderColor);
            overlay.TextFormat.BackColor = ColorTranslator.FromHtml((string)def.backColor);

            // Only the two use flags are written back; filterTuple and chartAreaTuple from the
            // body are not applied.
            overlay.UseFilterTuple = (bool)def.useFilterTuple;
            overlay.UseChartAreaTuple = (bool)def.useChartAreaTuple;

            OnChartChanged();

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Drilling is always allowed. Every other restriction comes from the chart's permissions,
        /// with allowData following the IsEditableInExcel permission.
        /// </summary>
        protected override object GetRestrictionsJson()
        {
            return new
            {
                allowDrilling = true,
                allowPositioning = Editor.Chart.Permissions.IsPermissionAllowed(SmallMultiplePermissions.AllowPositioning),
                allowResize = Editor.Chart.Permissions.IsPermissionAllowed(SmallMultiplePermissions.AllowResizing),
                allowData = Editor.Chart.Permissions.IsPermissionAllowed(SmallMultiplePermissions.IsEditableInExcel),
                allowFiltering = Editor.Chart.Permissions.IsPermissionAllowed(SmallMultiplePermissions.AllowFilterContext),
                allowHierarchyChanges = Editor.Chart.Permissions.IsPermissionAllowed(SmallMultiplePermissions.AllowHierarchyChanges),
            };
        }
    }
}
