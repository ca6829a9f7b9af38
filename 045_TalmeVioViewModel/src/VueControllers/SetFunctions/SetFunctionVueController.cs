/*
 * Answers the set-function editor's requests by reading the current SetFunctionViewModel and
 * returning JSON that describes its model. GetSetFunctionDef checks the model's runtime type and
 * hands it to one Get…Def builder, after it has loaded the workbook's custom measures. The
 * builders share mutable fields: MeasureHierarchy and CubeSlice are set per request, Picker is
 * rebuilt whenever ViewModel is assigned, and _customMeasures is refreshed from the report
 * context. Connection should be assigned before ViewModel, because the picker captures the
 * connection at that moment, and ViewModel must be set before any handler runs.
 */
using System.Drawing;
using System.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
    /// <summary>
    /// Handler for /getsetfunction and /setsetfunction.
    /// </summary>
    public partial class SetFunctionVueController : VueController
    {

        /// <summary>
        /// Child controller built over the parent controller; only the subset-grouping builder uses
        /// it, to render custom selections.
        /// </summary>
        private readonly HierarchyVueController _hierCtrl;
        private readonly HierarchyPickerVueController _hierPickerCtrl;
        private Connection _connection;
        private SetFunctionViewModel _viewmodel;
        /// <summary>
        /// Measures dimension of the slice being rendered. GetMeasureFromSlice sets it, and the
        /// NonEmpty and Exists builders clear it. GetCubeSliceViewModel leaves it out of slices and
        /// GetMeasureSelection reads it.
        /// </summary>
        private Data.ReportDefinition.Dimension MeasureHierarchy;
        private CubeSliceViewModel CubeSlice;
        /// <summary>
        /// Recreated on every ViewModel assignment with whatever Connection holds at that time, and
        /// reloaded by GetMeasureSelection and the subset-grouping builder.
        /// </summary>
        private MemberPickerViewModel Picker;
        public Data.ReportDefinition.Dimension Dimension;
        /// <summary>
        /// Stays null unless the report context returns exactly one group of calculated members.
        /// Each entry pairs a key (caption) with a value (unique name).
        /// </summary>
        private List<KeyValuePair<string, string>> _customMeasures;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ctx">The Autofac context to resolve objects from.</param>
        /// <param name="ctrl">The parent Vue controller.</param>
        public SetFunctionVueController(ApplicationContext ctx, IVueController ctrl, HierarchyPickerVueController hierPickerCtrl) : base(ctx, ctrl)
        {
            // Receives the parent controller rather than this one.
            _hierCtrl = new HierarchyVueController(dhl, ctrl, null, null);
            _hierPickerCtrl = hierPickerCtrl;
            Controllers.Add(_hierPickerCtrl);
            // Each route maps to a method that returns a JSON string. args.parms carries the query
            // values and args.incomingJson carries the posted body.
            Handlers.Add("/getsetfunction", args => GetSetFunctionDef(args.parms));
            Handlers.Add("/setsetfunction", args => SetSetFunctionDef(args.parms, args.incomingJson));
            Handlers.Add("/gethiddenlevels", args => GetHiddenLevels());
            Handlers.Add("/sethiddenlevels", args => SetHiddenLevels(args.incomingJson));
            Handlers.Add("/getcustommeasures", args => GetCustomMeasures(args.parms));
        }


        public Connection Connection
        {
            get
            {
                return _connection;
            }
            set
            {
                // Setting the connection also passes it to the hierarchy picker, so both work
                // against the same source.
                _connection = value;

                // Update the hierarchy picker.
                if (_hierPickerCtrl != null) _hierPickerCtrl.SetConnection(value);
            }
        }

        public SetFunctionViewModel ViewModel
        {
            get
            {
                return _viewmodel;
            }
            set
            {
                _viewmodel = value;
                // A fresh picker is built here, so any earlier picker state is dropped when a new
                // set function is loaded.
                Picker = new MemberPickerViewModel(dhl, Connection);
                // Copied out because GetSearchDef reads Dimension.UniqueName to list member
                // properties.
                Dimension = value.Dimension;
            }
        }


        /// <summary>
        /// Load a set function.
        /// </summary>
        /// <param name="func"></param>
        public void SetSetFunction(SetFunctionViewModel func)
        {
            ViewModel = func;
        }

        public string GetSetFunctionDef(Dictionary<string, string> query)
        {
            // The same workbook supplies the custom measures and is passed to the subset-grouping
            // builder for custom selections.
            Workbook book = _ctrl.GetWorkbook(query);

            // Load custom measure options.
            GetCustomMeasures(book);


            // Create the list of conditions for this set function.
            object output = new { };

            // Each 'is' test also matches subclasses, so the first branch that matches wins. A
            // model that matches none is serialized as the empty object.
            if (ViewModel.Model is Ranking)
            {
                output = GetRankingDef((Ranking)ViewModel.Model);
            }
            else if (ViewModel.Model is Filter)
            {
                output = GetFilterDef((Filter)ViewModel.Model);
            }
            else if (ViewModel.Model is Sorting)
            {
                output = GetSortingDef((Sorting)ViewModel.Model);
            }
            else if (ViewModel.Model is Search)
            {
                output = GetSearchDef((Search)ViewModel.Model);
            }
            else if (ViewModel.Model is SubsetGrouping)
            {
                output = GetSubsetGroupingDef((SubsetGrouping)ViewModel.Model, book);
            }
            else if (ViewModel.Model is Subset)
            {
                output = GetSubsetDef((Subset)ViewModel.Model);
            }
            else if (ViewModel.Model is NonEmpty)
            {
                output = GetNonEmptyDef((NonEmpty)ViewModel.Model);
            }
            else if (ViewModel.Model is Exists)
            {
                output = GetExistsDef((Exists)ViewModel.Model);
            }
            else if (ViewModel.Model is AggregateSetMember)
            {
                output = GetAggregateDef((AggregateSetMember)ViewModel.Model);
            }

            // When no branch matched, the anonymous empty object serializes to {}.
            return JsonConvert.SerializeObject(output);
        }

        /// <summary>
        /// Returns the first Measures-type dimension in the slice. If there is none, it builds one
        /// from the cube's measures hierarchy with a single CurrentMember include. As a side effect
        /// it stores the result in MeasureHierarchy.
        /// </summary>
        private Data.ReportDefinition.Dimension GetMeasureFromSlice(DimensionCollection slice)
        {
            Data.ReportDefinition.Dimension measHierarchy = slice.FirstOrDefault(d => d.DimensionType == DimensionTypes.Measures);

            if (measHierarchy == null)
            {
                // Create a default measure hierarchy:
                string measuresHierarchyId = dhl.DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                measHierarchy = dhl.DataEngine.InitDimension(Connection, measuresHierarchyId);
                // This gives the default hierarchy one selection, so the later
                // MemberSelections.First() calls have something to return.
                measHierarchy.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Include, 0));
            }

            MeasureHierarchy = measHierarchy;
            return measHierarchy;
        }

        /// <summary>
        /// Maps the unique name of each dimension with selections to its selection variable. It
        /// skips the dimension whose name matches MeasureHierarchy, so callers set that field
        /// first. For example, with Measures stored and a slice of Measures, Time (one selection)
        /// and Product (none), only Time is added. Dictionary.Add throws if two dimensions share a
        /// unique name.
        /// </summary>
        private CubeSliceViewModel GetCubeSliceViewModel(DimensionCollection dims)
        {
            Dictionary<string, IVariable<string>> slice = new Dictionary<string, IVariable<string>>();
            foreach (Data.ReportDefinition.Dimension dim in dims)
            {
                if (dim.UniqueName == MeasureHierarchy?.UniqueName) continue;
                if (dim.MemberSelections.Count > 0)
                {
                    IVariable<string> selection = BusinessTableTemplateViewModel.GetSelection(dim);
                    slice.Add(dim.UniqueName, selection);
                }
            }
            return new CubeSliceViewModel(dhl, Connection, slice);
        }

        /// <summary>
        /// Endpoint form. It returns a JSON array of measure entries, or [] when no custom measures
        /// apply.
        /// </summary>
        private string GetCustomMeasures(Dictionary<string, string> query)
        {
            Workbook book = _ctrl.GetWorkbook(query);
            List<object> jsonMeasures = new List<object>();

            GetCustomMeasures(book);
            if (_customMeasures != null)
            {
                foreach (KeyValuePair<string, string> mem in _customMeasures)
                {
                    jsonMeasures.Add(GetCustomMemberJson(mem));
                }
            }

            return JsonConvert.SerializeObject(jsonMeasures);
        }

        /// <summary>
        /// Label and UniqueName both carry the pair's value. Caption and UseQuotes both carry its
        /// key.
        /// </summary>
        private object GetCustomMemberJson(KeyValuePair<string, string> mem)
        {
            return new
            {
                Caption = mem.Key,
                UniqueName = mem.Value,
                Label = mem.Value,
                Type = OlapObjectType.Member,
                Image = OlapObjectImageType.Measure.ToString(),
                Selectable = true,
                Draggable = true,
                UseQuotes = mem.Key
            };
        }

        /// <summary>
        /// The field is reset first, so a list from an earlier request cannot remain when the
        /// report context is null or returns zero or several groups.
        /// </summary>
        private void GetCustomMeasures(Workbook book)
        {
            _customMeasures = null;
            if (ViewModel.ReportContext != null)
            {
                Dictionary<string, List<KeyValuePair<string, string>>> measures = ViewModel.ReportContext.GetCalculatedMembers(dhl.DataEngine, book);
                if (measures?.Count == 1)
                {
                    KeyValuePair<string, List<KeyValuePair<string, string>>> pair = measures.First();
                    List<KeyValuePair<string, string>> list = pair.Value;

                    _customMeasures = list;
                }
            }
        }

        /// <summary>
        /// Loads the shared Picker with MeasureHierarchy's first selection. That throws if the
        /// hierarchy has no selections. When that selection is a list of exactly one member whose
        /// name matches a custom measure key, it returns that custom measure's JSON. Otherwise it
        /// returns the JSON of the picker passed in.
        /// </summary>
        private object GetMeasureSelection(MemberPickerViewModel picker)
        {
            MemberSelection sel = MeasureHierarchy.MemberSelections.First();
            Picker.SetDimension(MeasureHierarchy, sel);

            if (_customMeasures != null)
            {
                if (sel.Item is ListSelectionItem)
                {
                    IList<string> mems = ((ListSelectionItem)sel.Item).GetMembers();
                    if (mems?.Count == 1)
                    {
                        KeyValuePair<string, string> meas = _customMeasures.FirstOrDefault(m => m.Key == mems[0]);

                        // A miss gives the default pair, whose Key is null, so the code falls
                        // through to the picker JSON.
                        if (meas.Key != null) return GetCustomMemberJson(meas);
                    }
                }
            }

            return GetMemberPickerSelectionJson(picker);
        }

        

        /// <summary>
        /// GetMeasureFromSlice runs first so that MeasureHierarchy is set and the measures
        /// dimension is left out of the cube slice built next.
        /// </summary>
        private object GetRankingDef(Ranking rank)
        {
            MeasureHierarchy = GetMeasureFromSlice(rank.Slice);
            CubeSlice = GetCubeSliceViewModel(rank.Slice);

            return new
            {
                type = "ranking",
                isTop = GetRangeVariableJson(rank.IsTop),
                topN = GetRangeVariableJson(rank.Count),
                rankType = rank.RankBy,
                excludeZeroes = rank.ExcludeZeroes,
                excludeNulls = rank.ExcludeNulls,
                cubeSlice = GetCubeSliceJson(CubeSlice),
                measure = GetMeasureSelection(Picker),
                measureDimJson = MeasureHierarchy.UniqueName,
            };
        }

        /// <summary>
        /// Both sides call GetMeasureFromSlice, so MeasureHierarchy holds the right side's
        /// hierarchy once the right side has been read. The cube slices and leftmeasureDimjson in
        /// the returned object are evaluated after that call.
        /// </summary>
        private object GetFilterDef(Filter filter)
        {
            Data.ReportDefinition.Dimension leftMeasureHierarchy = GetMeasureFromSlice(filter.LeftDimensions);
            MemberPickerViewModel leftmeasure = new MemberPickerViewModel(dhl, Connection);
            leftmeasure.SetDimension(leftMeasureHierarchy, leftMeasureHierarchy.MemberSelections.First());
            // Computed before the right side is read, while MeasureHierarchy still holds the left
            // hierarchy.
            object leftmeasureJson = GetMeasureSelection(leftmeasure);

            Data.ReportDefinition.Dimension rightMeasureHierarchy = GetMeasureFromSlice(filter.RightDimensions);
            MemberPickerViewModel rightmeasure = new MemberPickerViewModel(dhl, Connection);
            rightmeasure.SetDimension(rightMeasureHierarchy, rightMeasureHierarchy.MemberSelections.First());

            // op is -1 when the right side has dimensions, which marks a comparison against a
            // measure. Otherwise it is the integer value of ValueComparisonType.
            return new
            {
                type                = "filter",
                filtcondition       = GetRangeVariableJson(filter.FilterOperation),

                leftmeasure         = leftmeasureJson,
                leftcubeSlice       = GetCubeSliceJson(GetCubeSliceViewModel(filter.LeftDimensions)),
                
                rightmeasure        = GetMemberPickerSelectionJson(rightmeasure),
                rightcubeSlice      = GetCubeSliceJson(GetCubeSliceViewModel(filter.RightDimensions)),
                
                leftmeasureDimjson  = MeasureHierarchy.UniqueName,
                filtcompmeas        = GetRangeVariableJson(filter.Value),
                op                  = filter.RightDimensions.Count > 0 ? -1 : (int)filter.ValueComparisonType,
                onlycompareto       = GetRangeVariableJson(filter.Texts),
                Search              = GetRangeVariableJson(filter.SearchType),
                CaseSens            = GetRangeVariableJson(filter.CaseSensitivity),
                NullAsText          = filter.AllowNullText.Value,
                Not                 = dhl.DataEngine.GetProviderSupportsProp(Connection, "Not"),
                LCase               = dhl.DataEngine.GetProviderSupportsProp(Connection, "LCase"),
                StrComp             = dhl.DataEngine.GetProviderSupportsProp(Connection, "StrComp")
            };
        }

        /// <summary>
        /// Same pattern as ranking: the measure hierarchy is resolved before the slice, and the
        /// measure selection is read from the shared Picker.
        /// </summary>
        private object GetSortingDef(Sorting sort)
        {
            MeasureHierarchy = GetMeasureFromSlice(sort.Slice);
            CubeSlice = GetCubeSliceViewModel(sort.Slice);
            return new
            {
                type = "sorting",
                sorttype = sort.Type,
                direction = GetRangeVariableJson(sort.Direction),
                preserve = sort.PreserveHierarchy,
                property = GetRangeVariableJson(sort.Property),
                cubeSlice = GetCubeSliceJson(CubeSlice),
                measure = GetMeasureSelection(Picker),
                dimJson = MeasureHierarchy.UniqueName,
            };
        }

        private object GetSearchDef(Search search)
        {
            object texts;
            // The Texts list is used when it is a range variable. Otherwise the single Text value
            // is sent in its place.
            if (search.Texts is IRangeVariable)
            {
                texts = GetRangeVariableJson((IVariable)search.Texts);
            }
            else
            {
                texts = GetRangeVariableJson((IVariable)search.Text);
            }

            // The property choices always start with MEMBER_CAPTION. The intrinsic names below are
            // added only when the provider reports MEMCAPPROP support.
            Dictionary<string, string> captions = new Dictionary<string, string>
            {
                { "MEMBER_CAPTION", "Caption" }
            };

            if (dhl.DataEngine.GetProviderSupportsProp(Connection, "MEMCAPPROP"))
            {
                captions.Add("MEMBER_UNIQUE_NAME", TextResources.GetString("UniqueName"));
                captions.Add("MEMBER_KEY", TextResources.GetString("MemberKey"));
                captions.Add("MEMBER_NAME", TextResources.GetString("MemberName"));
                captions.Add("PARENT_UNIQUE_NAME", TextResources.GetString("ParentUniqueName"));
            }
            // Member properties of the loaded dimension are grouped by PROPERTY_NAME, and each
            // group's first entry supplies the caption. Add throws if a name repeats a key that is
            // already present, such as MEMBER_CAPTION.
            IEnumerable<IGrouping<string, Dictionary<string, string>>> props = dhl.DataEngine.GetMemberPropertiesByHierarchy(Connection, Dimension.UniqueName)
                .GroupBy(prop => prop["PROPERTY_NAME"]);

            foreach (IGrouping<string, Dictionary<string, string>> g in props) // Collapse different properties with same name.
            {
                Dictionary<string, string> prop = g.First();
                captions.Add(prop["PROPERTY_NAME"], prop["PROPERTY_CAPTION"]);
            }

            // value and text both carry the property name, while caption carries its display text.
            var jsonCaptions = captions.Select(kvp => new
            {
                value = kvp.Key,
                text = kvp.Key,
                caption = kvp.Value
            });

            return new
            {
                type = "search",
                text = texts,
                searchAsOpposite = search.SearchStringType,
                useNot = dhl.DataEngine.GetProviderSupportsProp(Connection, "Not"),
                property = search.Property,
                properties = jsonCaptions,
                caseSens = search.CaseSensitivity,
                LCase = dhl.DataEngine.GetProviderSupportsProp(Connection, "LCase"),
                StrComp = dhl.DataEngine.GetProviderSupportsProp(Connection, "StrComp")
            };
        }

        /// <summary>
        /// The Picker is loaded with the view model's dimension and the AlwaysShowMember selection,
        /// or null when there is none. subgrouped is evaluated before the nested ranking and filter
        /// builders, which overwrite Picker, MeasureHierarchy and CubeSlice.
        /// </summary>
        private object GetSubsetGroupingDef(SubsetGrouping group, Workbook book)
        {
            Picker.SetDimension(ViewModel.Dimension, group.AlwaysShowMember?.MemberSelection);

            return new
            {
                type = "subsetgrouping",
                groupSubsetType = group.Type,
                aggregate = new
                {
                    caption = group.AggregateMemberCaption,
                    function = group.AggregateFunction,
                    atStart = group.GroupAtStart,
                    groupSubset = group.GroupSubset,
                    subgrouped = group.AlwaysShowMember == null ? null : GetMemberPickerSelectionJson(Picker)
                },
                ranking = GetRankingDef(group.Ranking),
                filter = GetFilterDef(group.Filter),
                custom = group.CustomSelections == null ? null : _hierCtrl.GetHierarchyJson(group.CustomSelections, book, Connection),
            };
        }

        /// <summary>
        /// Clearing the measure hierarchy keeps measure dimensions in the slice rather than
        /// dropping them as the ranking builder does.
        /// </summary>
        private object GetNonEmptyDef(NonEmpty nonEmpty)
        {
            MeasureHierarchy = null;
            CubeSlice = GetCubeSliceViewModel(nonEmpty.Slice);

            return new
            {
                type = "nonempty",
                cubeSlice = GetCubeSliceJson(CubeSlice),
            };
        }

        /// <summary>
        /// Like NonEmpty, but it also reports the measure group the existence test uses.
        /// </summary>
        private object GetExistsDef(Exists exists)
        {
            MeasureHierarchy = null;
            CubeSlice = GetCubeSliceViewModel(exists.Slice);

            return new
            {
                type = "exists",
                measureGroup = exists.MeasureGroup,
                cubeSlice = GetCubeSliceJson(CubeSlice),
            };
        }

        private object GetAggregateDef(AggregateSetMember aggregate)
        {
            return new
            {
                type = "aggregate",
                caption = aggregate.Caption,
                function = aggregate.Type
            };
        }

        /// <summary>
        /// count and start go through GetRangeVariableJson like the other variable fields. takeFrom
        /// is sent as stored.
        /// </summary>
        private object GetSubsetDef(Subset subset)
        {
            return new
            {
                type = "subset",
                takeFrom = subset.TakeFrom,
                count = GetRangeVariableJson(subset.Count),
                start = GetRangeVariableJson(subset.Start)
            };
        }
    }
}
