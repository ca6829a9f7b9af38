/*
 * Serves a Vue front end that reads and edits one dimension slicer held in a
 * DimensionSlicerEditorViewModel. Each route registered in AddHandlers maps to a getter or a
 * setter. Getters build anonymous objects from Editor and serialize them with Json.NET. Setters
 * parse the incoming JSON dynamically and write values back onto Editor and its DimensionSlicer.
 * The full-definition routes combine the report with the appearance, behaviour and query sections,
 * and the section methods are also reachable as separate routes.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Extensions;

namespace TalmeVio.ViewModel.VueControllers
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Enum = TalmeVio.Enum;

    using Autofac;
    using TalmeVio.View;
    using TalmeVio.Controller;
    using TalmeVio.ViewModel.Interfaces;
    using TalmeVio.ViewModel.ReportDefinition;
    using TalmeVio.ViewModel.ViewModels.ReportDefinition;
    using TalmeVio.ViewModel.VueControllers.Properties;

    /// <summary>
    /// Route controller for the slicer editor; report-level routes and helpers such as
    /// UpdateReport, GetReportJson, CheckRange and GetRangeVariableJson come from
    /// ReportVueController.
    /// </summary>
    public class SlicerEditorVueController : ReportVueController
    {
        /// <summary>
        /// The same editor object goes to the base and is kept here under its slicer-specific type,
        /// so handlers can reach DimensionSlicer, SlicerType and the query settings.
        /// </summary>
        public SlicerEditorVueController(ApplicationContext ctx, IVueController ctrl, DimensionSlicerEditorViewModel editor, ConnectionVueController connectionCtrl, HierarchyVueController hierarchyCtrl) : base(ctx, ctrl, editor, connectionCtrl, hierarchyCtrl)
        {
            Editor = editor;
            AddHandlers();
            // Adds a child controller over the editor's report options alongside this controller's
            // own routes.
            Controllers.Add(new ReportOptionsVueController(ctx, ctrl, editor.ReportOptions));
        }

        public DimensionSlicerEditorViewModel Editor { get; private set; }

        /// <summary>
        /// Each lambda gets the request's query dictionary (parms) and body (incomingJson) and
        /// passes on only what its method needs.
        /// </summary>
        private void AddHandlers()
        {
            Handlers.Add("/getslicerdef", args => GetSlicerDefinition(args.parms, args.incomingJson));
            Handlers.Add("/setslicerdef", args => SetSlicerDefinition(args.parms, args.incomingJson));
            Handlers.Add("/getslicertypes", args => GetSlicerTypes());
            Handlers.Add("/setslicerappearance", args => SetSlicerAppearance(args.incomingJson));
            Handlers.Add("/getslicerbehaviour", args => GetSlicerBehaviourJson());
            Handlers.Add("/setslicerbehaviour", args => SetSlicerBehaviour(args.incomingJson));
            Handlers.Add("/setslicerquery", args => SetSlicerQuery(args.incomingJson));
            Handlers.Add("/togglefilters", args => ToggleFilters(args.parms));
            Handlers.Add("/savedefaultslicer", args => SaveDefaults());
            Handlers.Add("/loaddefaultslicer", args => LoadDefaults());
        }

        /// <summary>
        /// The query dictionary selects the workbook, and the JSON body supplies display properties
        /// through HierarchyVueController.GetDisplayPropertiesFromJson.
        /// </summary>
        private string GetSlicerDefinition(Dictionary<string, string> query, string json)
        {
            // hideEmptyColumns reports Report.ColumnsNonEmpty, the same flag that /togglefilters
            // and the useFilters field of /setslicerquery write.
            var definition = new
            {
                queryLanguage = Editor.QueryLanguage,
                dataSourceType = Editor.DimensionSlicer.Slicer.DataSourceType,
                report = GetReportJson(Editor, _ctrl.GetWorkbook(query), HierarchyVueController.GetDisplayPropertiesFromJson(json)),
                appearance = GetSlicerAppearance(),
                behaviour = GetSlicerBehaviour(),
                query = GetSlicerQuery(),
                hideEmptyColumns = Editor.Report.ColumnsNonEmpty,
            };
            return JsonConvert.SerializeObject(definition);
        }

        /// <summary>
        /// Updates the report first, then applies appearance, behaviour and query from the same
        /// JSON. Each setter re-parses the whole body and reads only its own section, so the body
        /// must carry appearance, behaviour, query and useFilters.
        /// </summary>
        private string SetSlicerDefinition(Dictionary<string, string> query, string json)
        {
            var book = _ctrl.GetWorkbook(query);

            UpdateReport(book, json, Editor, Editor.Slicer);

            SetSlicerAppearance(json);
            SetSlicerBehaviour(json);
            SetSlicerQuery(json);

            // The setters' own "ok" strings are discarded; the caller gets a status object
            // instead.
            return JsonConvert.SerializeObject(new {status = "ok"});
        }

        /// <summary>
        /// type is the enum name of the current slicer type, in the same form that /getslicertypes
        /// lists.
        /// </summary>
        private object GetSlicerAppearance()
        {
            return new
            {
                type = Editor.SlicerType.SlicerType.ToString(),
                name = Editor.DimensionSlicer.Name,
                showTitle = Editor.DimensionSlicer.ShowTitle,
                titleOverride = Editor.DimensionSlicer.TitleOverride,

                titleOverrideRange = GetRangeVariableJson(Editor.DimensionSlicer.TitleOverrideRange),

                showEnableDisable = Editor.DimensionSlicer.ShowEnableDisable,
                showAllItem = Editor.DimensionSlicer.ShowAllItem,
                indentMembers = Editor.DimensionSlicer.IndentMembers,
                printObject = Editor.DimensionSlicer.PrintObject,
                inPlaceSearch = Editor.DimensionSlicer.InPlaceSearch,
                placement = Editor.DimensionSlicer.Placement,
            };
        }

        /// <summary>
        /// input.appearance is turned back into text and parsed again, giving a standalone dynamic
        /// object for the section.
        /// </summary>
        private string SetSlicerAppearance(string json)
        {
            dynamic input = JsonConvert.DeserializeObject(json);
            dynamic appearance = JsonConvert.DeserializeObject(input.appearance.ToString());

            // The type is read from the slicertype key and parsed by name. A new
            // DimensionSlicerTypeViewModel replaces Editor.SlicerType rather than one being picked
            // from SlicerTypes.
            Editor.SlicerType = new DimensionSlicerTypeViewModel(dhl, Enum.ParseEnum<DimensionSlicer.DimensionSlicerType>((string)appearance.slicertype));
            Editor.DimensionSlicer.Name = appearance.name;
            Editor.DimensionSlicer.ShowTitle = appearance.showTitle;
            Editor.DimensionSlicer.TitleOverride = appearance.titleOverride;
            // The range is checked only after TitleOverride has taken the incoming value, so it is
            // considered only when the override is on. If CheckRange fails, the existing range is
            // kept.
            if (Editor.DimensionSlicer.TitleOverride)
            {
                RangeViewModel range;

                if (CheckRange(appearance.titleOverrideRange, out range))
                {
                    Editor.DimensionSlicer.TitleOverrideRange.SetRange(range.Range);
                }
            }

            Editor.DimensionSlicer.ShowEnableDisable = appearance.showEnableDisable;
            Editor.DimensionSlicer.ShowAllItem = appearance.showAllItem;
            Editor.DimensionSlicer.IndentMembers = appearance.indentMembers;
            Editor.DimensionSlicer.PrintObject = appearance.printObject;
            Editor.DimensionSlicer.InPlaceSearch = appearance.inPlaceSearch;
            // Placement arrives as a string and is parsed by name into FloatingObjectPlacement.
            Editor.DimensionSlicer.Placement = Enum.ParseEnum<FloatingObjectPlacement>((string)appearance.placement);

            // Serializing a plain string gives a quoted JSON string, so the response body is "ok"
            // with the quotes.
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Declared dynamic but returns the serialized text of GetSlicerBehaviour.
        /// </summary>
        private dynamic GetSlicerBehaviourJson()
        {
            return JsonConvert.SerializeObject(GetSlicerBehaviour());
        }

        /// <summary>
        /// Also embedded in the /getslicerdef payload. Range fields go through
        /// GetRangeVariableJson.
        /// </summary>
        private dynamic GetSlicerBehaviour()
        {
            return new
            {
                multiselect = Editor.DimensionSlicer.IsMultiSelect,
                updateRange = Editor.DimensionSlicer.UpdateRange,

                range = GetRangeVariableJson(Editor.DimensionSlicer.OutputRange),

                excelName = Editor.DimensionSlicer.ExcelName,
                excelValid = Editor.DimensionSlicer.ExcelName.IsNullOrEmpty() || Name.Validate(Editor.DimensionSlicer.ExcelName),
                outputType = Editor.DimensionSlicer.OutputType,
                hasActivateRange = Editor.DimensionSlicer.HasActivateRangeOnSelection,
                activateRange = GetRangeVariableJson(Editor.DimensionSlicer.ActivateRangeOnSelection),
                isSelectionLevelSet = Editor.DimensionSlicer.IsSelectionLevelSet,
                selectionLevel = Editor.DimensionSlicer.SelectedSelectionLevel?.Value,
                restrictLevel = Editor.DimensionSlicer.RestrictLevel,
                restrictedLevel = Editor.DimensionSlicer.RestrictedLevel?.Name,
                runQueryForChildren = Editor.DimensionSlicer.RunQueryForChildren,
                treeCheckboxesRelated = Editor.DimensionSlicer.TreeCheckboxesRelated,
                disableMembersWithNoData = Editor.DimensionSlicer.DisableMembersWithNoData,

                initialSelectionType = Editor.DimensionSlicer.InitialSelectionType,

                initialRange = GetRangeVariableJson(Editor.DimensionSlicer.InitialRange),

                initialSelectionMode = Editor.DimensionSlicer.InitialSelectionMode,
                manualSubmit = Editor.DimensionSlicer.ManualSubmit,
                playSpeed = Editor.DimensionSlicer.PlaySpeed,
                playTotalTime = Editor.DimensionSlicer.PlayTotalTime,
                playRepeat = Editor.DimensionSlicer.PlayRepeat
           };
        }

        /// <summary>
        /// Parses the behaviour section the same way appearance is parsed.
        /// </summary>
        private string SetSlicerBehaviour(string json)
        {
            dynamic input = JsonConvert.DeserializeObject(json);
            dynamic behaviour = JsonConvert.DeserializeObject(input.behaviour.ToString());

            Editor.DimensionSlicer.IsMultiSelect = behaviour.multiselect;
            Editor.DimensionSlicer.UpdateRange = behaviour.updateRange;

            // Check output range first.
            if (Editor.DimensionSlicer.UpdateRange && behaviour.outputRange.range.address != null)
            {
                // Only runs when the flag just set from input is true and an address is present.
                // The typed address is checked through a fresh RangeViewModel, and its Range is
                // copied onto OutputRange. Otherwise the stored range is left unchanged.
                RangeViewModel range = new RangeViewModel(dhl, true);
                range.CheckTypedAddress((string)behaviour.outputRange.range.address);
                Editor.DimensionSlicer.OutputRange.SetRange(range.Range);
            }

            Editor.DimensionSlicer.ExcelName = behaviour.excelName;
            // The output type is parsed from its enum name.
            Editor.DimensionSlicer.OutputType = Enum.ParseEnum<MemberSelectedOutputTypes>((string)behaviour.outputType);

            Editor.DimensionSlicer.HasActivateRangeOnSelection = behaviour.hasActivateRange;

            // Check activate range next.
            if (Editor.DimensionSlicer.HasActivateRangeOnSelection && behaviour.activateRange.range.address != null)
            {
                RangeViewModel range = new RangeViewModel(dhl, true);
                range.CheckTypedAddress((string)behaviour.activateRange.range.address);
                Editor.DimensionSlicer.ActivateRangeOnSelection.SetRange(range.Range);
            }

            Editor.DimensionSlicer.IsSelectionLevelSet = behaviour.isSelectionLevelSet;
            // Matched by Value against the incoming string. No match, or a null input, leaves
            // SelectedSelectionLevel null, which the getter then reports as null.
            Editor.DimensionSlicer.SelectedSelectionLevel = Editor.DimensionSlicer.SelectionLevels.FirstOrDefault(lvl => lvl.Value == (string)behaviour.selectionLevel);
            Editor.DimensionSlicer.RestrictLevel = behaviour.restrictLevel;
            // Matched by Level.Name in the same way, so an unknown name clears RestrictedLevel.
            Editor.DimensionSlicer.RestrictedLevel = Editor.DimensionSlicer.Levels.FirstOrDefault(lvl => lvl.Name == (string)behaviour.restrictedLevel);
            Editor.DimensionSlicer.RunQueryForChildren = behaviour.runQueryForChildren;
            Editor.DimensionSlicer.TreeCheckboxesRelated = behaviour.treeCheckboxesRelated;
            Editor.DimensionSlicer.DisableMembersWithNoData = behaviour.disableMembersWithNoData;

            // Parsed before the initial-range check below.
            Editor.DimensionSlicer.InitialSelectionType = Enum.ParseEnum<DimensionSlicer.InitialSelectionType>((string)behaviour.initialSelectionType);

            // Check initial range last.
            if (Editor.DimensionSlicer.IsInitialRange && behaviour.initialRange.range.address != null)
            {
                RangeViewModel range = new RangeViewModel(dhl, true);
                range.CheckTypedAddress((string)behaviour.initialRange.range.address);
                Editor.DimensionSlicer.InitialRange.SetRange(range.Range);
            }

            // Parsed by name, like the other enum fields.
            Editor.DimensionSlicer.InitialSelectionMode = Enum.ParseEnum<DimensionSlicer.InitialSelectionMode>((string)behaviour.initialSelectionMode);

            Editor.DimensionSlicer.ManualSubmit = behaviour.manualSubmit;
            // A missing or null playSpeed casts to a null int? and becomes 0; for example,
            // {"playSpeed": 5} gives 5. PlayTotalTime and PlayRepeat are assigned directly with no
            // default.
            Editor.DimensionSlicer.PlaySpeed = ((int?)behaviour.playSpeed).GetValueOrDefault();
            Editor.DimensionSlicer.PlayTotalTime = behaviour.playTotalTime;
            Editor.DimensionSlicer.PlayRepeat = behaviour.playRepeat;

            return JsonConvert.SerializeObject("ok");
         }

        /// <summary>
        /// The three query modes are sent as separate flags.
        /// </summary>
        private object GetSlicerQuery()
        {
            return new
            {
                isQueryAutomatic = Editor.IsQueryAutomatic,
                isQueryRange = Editor.IsQueryRange,
                isQueryManual = Editor.IsQueryManual,

                queryRange = GetRangeVariableJson(Editor.QueryRange),

                queryText = Editor.QueryText,
            };
        }

        /// <summary>
        /// useFilters is read from the top level of the body, not from the query section.
        /// </summary>
        private string SetSlicerQuery(string json)
        {
            dynamic input = JsonConvert.DeserializeObject(json);

            Editor.Report.ColumnsNonEmpty = input.useFilters;

            dynamic query = JsonConvert.DeserializeObject(input.query.ToString());

            // The three flags are stored as given, and this method does not check that only one of
            // them is set.
            Editor.IsQueryAutomatic = query.automatic;
            Editor.IsQueryRange = query.range;
            Editor.IsQueryManual = query.manual;

            // Check query range
            if (Editor.IsQueryRange && query.queryRange.range.address != null)
            {
                RangeViewModel range = new RangeViewModel(dhl, true);
                range.CheckTypedAddress((string)query.queryRange.range.address);
                Editor.QueryRange.SetRange(range.Range);
            }
            else if (Editor.IsQueryManual)
            {
                Editor.QueryText = query.queryText;
            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// For a pivot DB field slicer, no lookup is done and the current SelectedHierarchy is
        /// returned as it stands.
        /// </summary>
        protected override HierarchyViewModel GetSelectedHierarchy(Dictionary<string, string> query)
        {
            if (!Editor.DimensionSlicer.IsPivotDBField)
            {
                Dimension dimEdit;
                var rep = Editor.Report.Report;

                // query["hierarchy"] must be present, because the Dictionary indexer throws when
                // the key is missing.
                if (rep.TryFindDimension(query["hierarchy"], out dimEdit))
                {
                    // The hierarchy view excludes this slicer itself and turns off the
                    // member-properties tab and microchart selection.
                    var hlvm = new HierarchyViewModel
                    {
                        Connection = rep.Connection,
                        Report = rep,
                        Hierarchy = dimEdit,
                        ShowMemberPropertiesTab = false,
                        AllowMicrochartSelection = false,
                        ExcludedSlicer = Editor.DimensionSlicer.Slicer
                    };

                    // Gives the hierarchy view the same visible measure groups as the report.
                    hlvm.SetVisibleMeasureGroups(Editor.Report.VisibleMeasureGroups);
                    Editor.Report.SelectedHierarchy = hlvm;

                    rep.WhichAxis(dimEdit.UniqueName);
                }
                else
                {
                    // When no dimension is found, the selection is cleared, so null is returned.
                    Editor.Report.SelectedHierarchy = null;
                }
            }

            return Editor.Report.SelectedHierarchy;
        }

        /// <summary>
        /// Returns the names of every available slicer type as a JSON string array.
        /// </summary>
        private string GetSlicerTypes()
        {
            return JsonConvert.SerializeObject(Editor.SlicerTypes.Select(t => t.SlicerType.ToString()));
        }

        private string ToggleFilters(Dictionary<string, string> query)
        {
            // bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace.
            // Any other value throws a FormatException, and a missing key throws from the indexer.
            bool hide = bool.Parse(query["nonempty"]);
            Editor.Report.ColumnsNonEmpty = hide;
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Runs the editor's SaveDefaults command with a null parameter and returns "ok" whatever
        /// the command does.
        /// </summary>
        private string SaveDefaults()
        {
            Editor.SaveDefaults.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Runs the LoadDefaults command the same way. Fetch again through /getslicerdef to see the
        /// resulting values.
        /// </summary>
        private string LoadDefaults()
        {
            Editor.LoadDefaults.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }
    }
}
