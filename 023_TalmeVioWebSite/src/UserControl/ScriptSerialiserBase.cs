/*
 * Builds the plain object graphs that client script receives for grids, dimension slicers,
 * small-multiple charts, repeaters, treemaps, permissions and web styles, using expando objects,
 * dictionaries and small option classes. Derived controls supply the Workbook and call the Write
 * methods. Grid output combines connection capabilities queried through DataEngine,
 * calculated-member placeholder strings joined by a char-1 separator, per-axis dimension lists and
 * layout origins. WriteWebStyles changes shared state: it flags each style it emits as written, so
 * a later call returns only styles that have not been emitted yet.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using System.Web.UI;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Model;
using DBC = TalmeVio.Model.DatabaseCapabilities;
using TalmeVio.View.DimensionSlice;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using TalmeVio.Repository;
using TalmeVio.Web.Site.Data;
using System;
using System.Linq;
using System.Drawing;
using BoxModelElement = TalmeVio.Model.BoxModelElement;
using DimensionSlicerList = TalmeVio.Web.Mvc.Model.DimensionSlicerList;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using TalmeVio.Web.Site.WebControls;

namespace TalmeVio.Web.Site.UserControl
{
    public abstract class ScriptSerialiserBase : WebControls.UserControl
    {
        /// <summary>
        /// Supplied by the derived control. WriteSlicer reads its current culture's short date
        /// pattern, and WriteWebStyles casts it to WebBook, so it must be a WebBook whenever styles
        /// are written.
        /// </summary>
        protected abstract Model.Workbook Workbook { get; }

        /// <summary>
        /// Each grid's position in the list becomes its GID, so the client identifies grids by the
        /// order given here.
        /// </summary>
        protected List<Object> WriteGridInit(IList<Model.Grid> Grids)
        {
            List<Object> grids = new List<Object>();
            for (int i = 0; i < Grids.Count; i++)
            {
                grids.Add(WriteGridInit(Grids[i], i));
            }
            return grids;
        }

        /// <summary>
        /// The result has a props bag for layout and behaviour, a connProps bag for connection
        /// capabilities, the serialised connection string, calculated-member placeholders and a
        /// flat list of dimensions.
        /// </summary>
        protected object WriteGridInit(Model.Grid grid, int index)
        {
            dynamic gridobj = new ExpandoObject();

            dynamic props = new ExpandoObject();
            gridobj.props = props;
            props.GID = index;
            props.Guid = grid.Guid.ToString();
            props.Caption = grid.Caption;

            var nconn = grid.Report.Connection;
            dynamic connProps = new ExpandoObject();
            gridobj.connProps = connProps;
            // The serialised connection string sits on the grid object itself, not inside
            // connProps.
            gridobj.SerialisedConnStr = nconn.Serialise();
            connProps.Id = nconn.Id;
            connProps.DrillthroughEnabled = IsDrillthroughEnabled(nconn);

            // Writeback and cell-history support are asked of the data engine for this connection,
            // separately from the grid's own AllowWriteback option set further down.
            connProps.CanWritebackText = DBC.Enabled(DataEngine, nconn,DBC.Capabilities.Writeback);
            connProps.CanViewCellHistory = DBC.Enabled(DataEngine, nconn, DBC.Capabilities.CellHistory);

            (object, string, string) placeholders = AddPlaceHolders(grid);
            gridobj.Placeholders = placeholders.Item1;
            gridobj.ColPlaceHolders = placeholders.Item2;
            gridobj.RowPlaceHolders = placeholders.Item3;
            // Dimensions are appended filters first, then columns, then rows. Each entry carries
            // its own axis number, so the client can split the flat list again.
            List<Object> Dimensions = new List<Object>();
            Dimensions.AddRange(AddClientGridDimensions(grid, Axes.Filters));
            Dimensions.AddRange(AddClientGridDimensions(grid, Axes.Columns));
            Dimensions.AddRange(AddClientGridDimensions(grid, Axes.Rows));
            gridobj.Dimensions = Dimensions;

            // Origins of the filter area, the column and row member headers and the data cells, as
            // X/Y pairs taken from the grid layout.
            var offset = grid.GetFiltersOrigin();
            props.X = offset.X;
            props.Y = offset.Y;

            props.GridWidth = grid.DataWidth;
            props.GridHeight = grid.DataHeight;

            var coloffset = grid.GetColumnsMemberOrigin();
            var rowoffset = grid.GetRowsMemberOrigin();
            props.ColMemOrigX = coloffset.X;
            props.ColMemOrigY = coloffset.Y;
            props.RowMemOrigX = rowoffset.X;
            props.RowMemOrigY = rowoffset.Y;

            var dataoffset = grid.GetDataOrigin();
            props.DataX = dataoffset.X;
            props.DataY = dataoffset.Y;

            props.FilterColumns = grid.FilterColumns;
            // This counts every filter dimension, including hidden ones. Hidden filters are
            // dropped from the Dimensions list, so FilterCount can exceed the number of filter
            // entries sent.
            props.FilterCount = grid.Report.Axes[Axes.Filters].Dimensions.Count;
            props.MemPropInSepCell = grid.MemberPropertyInSeperateCell;
            // Writeback items
            props.AllowWriteback = grid.WritebackOptions.AllowWriteback;
            // The writeback level and colour are only sent when writeback is allowed. When the
            // changed colour is Color.Empty the property is left off entirely, not sent as an
            // empty value.
            if (grid.WritebackOptions.AllowWriteback)
            {
                // Enum values are sent as their integer values, so the client must use the same
                // numbering.
                props.WritebackAtLevel = (int)grid.WritebackOptions.AtLevel;
                if (grid.WritebackOptions.ChangedColour != System.Drawing.Color.Empty)
                {
                    props.WritebackChangeColour = ColorTranslator.ToHtml(grid.WritebackOptions.ChangedColour);
                }
            }

            props.ColumnCount = grid.Report.Axes[Axes.Columns].Dimensions.Count;
            props.RowCount = grid.Report.Axes[Axes.Rows].Dimensions.Count;
            props.IsQuickBreakoutDefined = grid.QuickBreakoutDef.IsValid;
            props.MemPropStyle = (int)grid.MemberPropertyDisplayStyle;

            props.ActiveCellTracking = grid.ActiveCellTracking;
            props.ActiveCellTrackingOnMembers = grid.ActiveCellTrackingOnMembers;
            props.AllowComments = grid.AllowComments;
            (Object perms, List<Object> hideMenuItems) = WriteGridPermissions(grid);
            props.Permissions = perms;
            props.HideMenuItems = hideMenuItems;

            props.ActionItems = WriteGridActions(grid);

            return gridobj;
        }

        /// <summary>
        /// Takes the action ranges in order and keeps the string form of each non-empty value.
        /// Ranges whose value is null or converts to an empty string are skipped, and a null
        /// ActionList gives an empty list.
        /// </summary>
        private static List<Object> WriteGridActions(Model.Grid grd)
        {
            List<Object> ActionItems = new List<Object>();
            if (grd.ActionList != null)
            {
                foreach (Model.Range act in grd.ActionList)
                {
                    string value = act.Value?.ToString();
                    if (!value.IsNullOrEmpty())
                    {
                        ActionItems.Add(value);
                    }
                }
            }
            return ActionItems;
        }

        /// <summary>
        /// Grid permissions have no extra entries. Hidden menu items are copied into a new list,
        /// which is empty rather than null when the grid has none.
        /// </summary>
        private (Object, List<Object>) WriteGridPermissions(Model.Grid grd)
        {
            Object perms = WritePermissions<GridPermissions>(grd.Permissions, null);
            List<Object> HideMenuItems = new List<Object>();
            if (grd.HideMenuItems != null && grd.HideMenuItems.Count > 0)
            {
                foreach (string item in grd.HideMenuItems)
                {
                    HideMenuItems.Add(item);
                }
            }
            return (perms, HideMenuItems);
        }

        /// <summary>
        /// This is a lazy iterator, so the DataEngine hierarchy lookups inside it run only when the
        /// result is enumerated. In WriteGridInit that happens through AddRange.
        /// </summary>
        private IEnumerable<Object> AddClientGridDimensions(Model.Grid grd, Axes ax)
        {
            var axis = grd.Report.Axes[ax];

            IEnumerable<(string uniqueName, string caption, int type, int propertyCount)> GetDimensions()
            {
                // Filter axes, and axes built from dimension selections, take their dimensions
                // from the axis definition. On the filter axis only visible dimensions are kept,
                // while other axes keep all of them.
                if (ax == Axes.Filters || axis.UsingDimensionSelections)
                {
                    foreach (Dimension dim in axis.Dimensions.Where(d => d.Visible || ax != Axes.Filters))
                    {
                        yield return (dim.UniqueName, dim.Caption, (int)dim.DimensionType, dim.MemberProperties.Count);
                    }
                }
                else
                {
                    // Otherwise the hierarchies come from the members placed on the axis. For each
                    // one, the caption and dimension type are read from the engine's hierarchy
                    // properties, and the type string is parsed with the invariant culture so the
                    // result does not depend on the server locale.
                    List<MemberInfoList> members = grd.MembersOnAxis(ax);
                    if (members != null)
                    {
                        foreach (MemberInfoList mil in members)
                        {
                            Dictionary<string, string> props = DataEngine.GetHierProps(grd.Report.Connection, mil.UniqueName);
                            yield return (mil.UniqueName,
                                          props["HIERARCHY_CAPTION"],
                                          int.Parse(props["DIMENSION_TYPE"], System.Globalization.CultureInfo.InvariantCulture),
                                          mil.Properties?.Count ?? 0);
                        }
                    }
                    else if (axis.UsingDimensionSelections)
                    {
                        foreach (string DimUniqueName in (axis.Dimensions.Select(d => d.UniqueName)))
                        {
                            Dictionary<string, string> props = DataEngine.GetHierProps(grd.Report.Connection, DimUniqueName);

                            yield return (DimUniqueName,
                                          props["HIERARCHY_CAPTION"],
                                          int.Parse(props["DIMENSION_TYPE"], System.Globalization.CultureInfo.InvariantCulture),
                                          0);
                        }
                    }
                }
            }

            foreach (var item in GetDimensions())
            {
                // Short keys are used per dimension: the axis number, unique name, caption,
                // dimension type number and member property count.
                yield return new Dictionary<string, Object>
                {
                    { "axis", (int)ax},
                    { "un", item.uniqueName },
                    { "cap", item.caption },
                    { "type", item.type },
                    { "props", item.propertyCount }
                };
            }
        }

        /// <summary>
        /// Encodes the report's client calculated members for the client. Each member becomes one
        /// string of five fields joined by char 1: formula, caption, lower-cased InsertBefore
        /// ("true"/"false"), unique name and "1". Positions on the column and row axes are written
        /// as "position:index" pairs, where index is the member's slot in the first list.
        /// </summary>
        private static (object, string, string) AddPlaceHolders(Model.Grid grd)
        {            
            // The count covers the whole collection, but only ClientCalculatedMember instances are
            // encoded below.
            if (grd.Report.ClientCalculatedMembers.Count == 0)
            {
                return (null, null, null);
            }
            StringBuilder ColPlaceHolders = new StringBuilder();
            StringBuilder RowPlaceHolders = new StringBuilder();
            // Each separator starts empty, so the first pair on each axis has no leading char 1.
            // Every later pair is prefixed with one.
            string sep1 = "";
            string sep2 = "";
            List<object> PlaceHolders = new List<object>();
            string sep = Convert.ToChar(1).ToString();
            int idx = 0;
            // idx counts only the members encoded here, so it matches each member's index in
            // PlaceHolders. For example, if member 0 is found on columns at positions 2 and 5 and
            // member 1 on rows at 3, the column string is "2:0", char 1, "5:0" and the row string
            // is "3:1".
            foreach (ClientCalculatedMember member in grd.Report.ClientCalculatedMembers.OfType<ClientCalculatedMember>())
            {
                string s = member.Formula + sep + member.Caption + sep + member.InsertBefore.ToString().ToLower() + sep + member.UniqueName + sep + Convert.ToInt32(true).ToString();
                PlaceHolders.Add(s);

                // Members found on any other axis, or with no positions, still get a formula entry
                // but no position pair.
                if (member.FoundOnAxis == Axes.Columns || member.FoundOnAxis == Axes.Rows)
                {
                    if (member.FoundAtPositions != null && member.FoundAtPositions.Count > 0)
                    {
                        if (member.FoundOnAxis == Axes.Columns)
                        {
                            foreach (int position in member.FoundAtPositions)
                            {
                                ColPlaceHolders.Append(sep1 + position + ":" + idx);
                                sep1 = Convert.ToChar(1).ToString();
                            }
                        }
                        else if (member.FoundOnAxis == Axes.Rows)
                        {
                            foreach (int position in member.FoundAtPositions)
                            {
                                RowPlaceHolders.Append(sep2 + position + ":" + idx);
                                sep2 = Convert.ToChar(1).ToString();
                            }
                        }
                    }
                }
                idx++;
            }

            return (PlaceHolders, ColPlaceHolders.ToString(), RowPlaceHolders.ToString());
        }

        /// <summary>
        /// The margin size comes from the first slicer only. It is the right margin when the list
        /// is horizontal, the bottom margin otherwise, and 0 when the list is empty.
        /// </summary>
        protected object WriteSlicerList(DimensionSlicerList slicerlist, int idx)
        {
            Margin lmargin = slicerlist.Slicers.FirstOrDefault()?.Margin;
            int msize = lmargin == null ? 0 : slicerlist.IsHorizontal ? lmargin.Right : lmargin.Bottom;

            var result = new List<object>();
            // The Slicers list is placed in the dictionary before it is filled. The loop below
            // adds to that same list object.
            var dlist = new Dictionary<string, object>
            {
                { "idx", idx },
                { "guid", slicerlist.Guid.ToString() },
                { "marginSize", msize },
                { "Slicers", result }
            };

            // Each slicer's client index is derived from the list index and its position through
            // GetSlicerIndex, so the client and server must use the same scheme.
            for (int i = 0; i < slicerlist.Slicers.Count; i++)
            {
                DimensionSlicer slicer = (DimensionSlicer)slicerlist.Slicers[i].Slicer;
                int slicerIdx = DimensionSlicerListSerialiser.GetSlicerIndex(idx, i);

                result.Add(WriteSlicer(slicer, slicerIdx));
            }
            return dlist;
        }

        /// <summary>
        /// Chooses the connection and hierarchy by data source. A cube source uses the first column
        /// dimension, a pivot view source uses PivotDBField, and a tabular tree uses
        /// "table|hierarchy" from the first select column. Anything else sends null for both.
        /// Connections are serialised with '|' as the delimiter.
        /// </summary>
        protected object WriteSlicer(DimensionSlicer slicer, int idx)
        {
            string connstr;
            string hier;
            if (slicer.DataSourceType == DataSourceTypes.Cube)
            {
                connstr = slicer.Report.Connection.Serialise('|');
                // This requires the slicer report to have at least one dimension on the column
                // axis.
                hier = slicer.Report.Axes[Axes.Columns].Dimensions[0].UniqueName;
            }
            else if (slicer.DataSourceType == DataSourceTypes.PivotViewSource)
            {
                connstr = slicer.Report.Connection.Serialise('|');
                hier = slicer.PivotDBField;
            }
            else if (slicer.CanUseTabularTree)
            {
                connstr = slicer.Query.Connection.Serialise('|');
                HierarchyColumn hcol = (HierarchyColumn)((TabularReport)slicer.Query).SelectColumns[0];
                hier = hcol.TableName + "|" + hcol.HierarchyName;
            }
            else
            {
                connstr = null;
                hier = null;
            }
            string[] selections = slicer.MembersSelected.ToArray();

            object dateOptions = null;
            object[] members = null;

            // Only date-range and slider slicers fill in extra options. For all other types,
            // dateOptions and members stay null.
            switch (slicer.SlicerType)
            {
                case DimensionSlicer.DimensionSlicerType.DateRange:
                    {
                        // The date bounds and date type come from the unique names of the
                        // retrieved members. They are sent as JavaScript millisecond timestamps,
                        // with the culture's short date pattern rewritten for the jQuery date
                        // picker.
                        DimensionSliceBuilder.GetDateSlicerMinMax(slicer.RetrievedMembers.Select(m => m.UniqueName).ToArray(),
                                                                  out DateTime min, out DateTime max, out string dateType);
                        dateOptions = new DimensionSlicerDateOptions
                        {
                            type = dateType,
                            min = JavaScript.DateToMilliseconds(min),
                            max = JavaScript.DateToMilliseconds(max),
                            format = DateFormatToJQuerySyntax(Workbook.CurrentCulture.DateTimeFormat.ShortDatePattern),
                        };
                        break;
                    }
                case DimensionSlicer.DimensionSlicerType.Slider:
                    {
                        // Sliders send every retrieved member as a unique name and caption pair.
                        // The interval is computed from the member count.
                        members = slicer.RetrievedMembers.Select(m => new Member(m)).ToArray();

                        // The slider options travel in the same dateoptions field the date range
                        // uses.
                        dateOptions = new DimensionSlicerSliderOptions
                        {
                            interval = slicer.SliderInfo.GetInterval(slicer.RetrievedMembers.Count),
                            repeat = slicer.SliderInfo.Repeat,
                        };
                        break;
                    }
            }

            // In-place search is only switched on when the slicer asks for it and the query
            // supports it. Drillable attribute paths default to false when the slicer has no
            // report.
            var doptions = new DimensionSlicerOptions
            {
                index = idx,
                name = slicer.Name,
                type = slicer.SlicerType,
                input = slicer.DataSourceType,
                showtitle = slicer.ShowTitle,
                multiselect = slicer.MultiSelect,
                manualsubmit = slicer.ManualSubmit,
                enabled = slicer.Enabled,
                showenabledbutton = slicer.ShowEnabledButton,
                showselectallbutton = slicer.ShowSelectAll,
                restrictlevels = slicer.RestrictLevels,
                restrictlevelno = slicer.RestrictLevelNumber,
                connstr = connstr,
                hier = hier,
                membersretrievedlastrender = slicer.RetrievedMembersChangedLastRender,
                dateoptions = dateOptions,
                selections = selections,
                members = (Member[])members,
                treeChkRelated = slicer.TreeCheckboxesRelated,
                inplaceSearch = slicer.InPlaceSearch && DimensionSliceBuilder.QueryCanHaveInPlaceSearch(slicer),
                useDrillableAttributePaths = slicer.Report?.UseDrillableAttributePaths ?? false
            };

            return doptions;
        }

        /// <summary>
        /// Field names here become the JSON property names the client reads, so renaming a field
        /// changes the client contract.
        /// </summary>
        class DimensionSlicerOptions
        {
            public int index;
            public string name;

            /// <summary>
            /// StringEnumConverter makes Json.NET write the enum name instead of its number.
            /// </summary>
            [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public DimensionSlicer.DimensionSlicerType type;

            [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public DataSourceTypes input;
            public bool showtitle;
            public bool multiselect;
            public bool manualsubmit;
            public bool enabled;
            public bool showenabledbutton;
            public bool showselectallbutton;
            public bool restrictlevels;
            public int restrictlevelno;
            public string connstr;
            public string hier;
            public bool membersretrievedlastrender;
            public object dateoptions;
            public string[] selections;
            public Member[] members;
            public bool treeChkRelated;
            public bool inplaceSearch;

            public bool useDrillableAttributePaths;
        }

        /// <summary>
        /// min and max hold millisecond timestamps, and format holds a jQuery date picker pattern.
        /// </summary>
        class DimensionSlicerDateOptions
        {
            public string type;
            public double min;
            public double max;
            public string format;
        }

        class DimensionSlicerSliderOptions
        {
            public int interval;
            public bool repeat;
        }

        /// <summary>
        /// A member is written as unique name "un" and caption "cap".
        /// </summary>
        class Member
        {
            public string un;
            public string cap;

            internal Member() { }

            internal Member(MemberInfo mem)
            {
                this.un = mem.UniqueName;
                this.cap = mem.Caption;
            }
        }

        /// <summary>
        /// args is positional, so the client reads each value by its index and the order must not
        /// change. Null column or row name collections become empty arrays. Chart area infos are
        /// filtered to real chart areas and flattened into groups of four floats (X, Y, Page,
        /// Section), so two areas give eight floats.
        /// </summary>
        protected object WriteSmallMultipleInit(SmallMultipleChart smc, bool undo, bool redo)
        {
            dynamic smcdata = new ExpandoObject();
            dynamic props = new ExpandoObject();
            smcdata.props = props;

            props.args = new List<Object> { smc.Guid.ToString(),
                                            smc.DisplayBackForwardControls,
                                            smc.ShowClearSelection,
                                            SubmitOnClick(smc),
                                            smc.CanHighlight,
                                            smc.IsXYChart,
                                            smc.HasZValues,
                                            smc.WrapChartAreas,
                                            undo,
                                            redo,
                                            smc.ChartAreaSize.Width,
                                            smc.ChartAreaSize.Height,
                                            (smc.ChartAreaColumnNames != null ? smc.ChartAreaColumnNames.ToArray() : new string[0]),
                                            (smc.ChartAreaRowNames != null ? smc.ChartAreaRowNames.ToArray() : new string[0]),
                                            (smc.ChartAreaInfos != null ? smc.ChartAreaInfos.Values
                                                                    .Where(a => a.IsChartArea)
                                                                    .Select(a => new float[] { a.X, a.Y, a.Page, a.Section })
                                                                    .SelectMany(x => x).ToArray() : new float[0]) };

            props.IsQuickBreakoutDefined = smc.QuickBreakoutDef.IsValid;

            props.Permissions = WriteSmallMultipleInitPemissions(smc);
            return smcdata;
        }

        /// <summary>
        /// The top-level flags come straight from the chart permissions. The axes list is indexed
        /// by each axis enum's numeric value. Non-cube charts, and axes with no dimensions, get all
        /// three axis flags false.
        /// </summary>
        protected static object WriteSmallMultipleInitPemissions(SmallMultipleChart smc)
        {
            var permdata = new Dictionary<string, object>
            {
                { "menus", smc.Permissions.IsPermissionAllowed(SmallMultiplePermissions.Menus) },
                { "dimNavigation", smc.Permissions.IsPermissionAllowed(SmallMultiplePermissions.DimNavigation) },
                { "design", smc.Permissions.IsPermissionAllowed(SmallMultiplePermissions.Design) }
            };
            var axes = new List<object>();
            foreach (Axes ax in new Axes[] { Axes.Columns, Axes.Rows, Axes.Chapters, Axes.Unused })
            {
                bool hasselection = false;
                bool candrill = false;
                bool canmemberselect = false;

                // For cube charts, each axis maps to its own member-select permission, with the
                // unused axis mapped to FreeAxis.
                if (smc.DataSourceType == DataSourceTypes.Cube)
                {
                    SmallMultiplePermissions dimperm;
                    switch (ax)
                    {
                        case Axes.Columns:
                            dimperm = SmallMultiplePermissions.XAxis;
                            break;
                        case Axes.Rows:
                            dimperm = SmallMultiplePermissions.YAxis;
                            break;
                        case Axes.Chapters:
                            dimperm = SmallMultiplePermissions.ZAxis;
                            break;
                        default:
                            dimperm = SmallMultiplePermissions.FreeAxis;
                            break;
                    }
                    if (smc.Report.Axes[ax].Dimensions.Count > 0)
                    {
                        // Selection and drilling are both governed by the DimNavigation
                        // permission. Only member selection uses the axis-specific permission.
                        hasselection = smc.Permissions.IsPermissionAllowed(SmallMultiplePermissions.DimNavigation);
                        candrill = smc.Permissions.IsPermissionAllowed(SmallMultiplePermissions.DimNavigation);
                        canmemberselect = smc.Permissions.IsPermissionAllowed(dimperm, false);
                    }
                }
                // Pads the list with nulls so that index (int)ax exists. Slots for enum values
                // outside these four axes stay null.
                while (axes.Count <= (int)ax)
                {
                    axes.Add(null);
                }
                axes[(int)ax] = new Dictionary<string, object> {{"hasSelection" , hasselection},
                                                                {"canDrill" , candrill},
                                                                {"canMemberSelect" , canmemberselect}};
            }

            permdata["axes"] = axes;

            return permdata;
        }

        /// <summary>
        /// Virtual so that derived controls can change when clicks submit. By default a click
        /// submits only when the chart has an output range.
        /// </summary>
        protected virtual bool SubmitOnClick(Model.SmallMultipleChart smc)
        {
            return smc.HasOutputRange;
        }

        /// <summary>
        /// Repeaters send only identity, back/forward control visibility and the undo/redo state
        /// passed in by the caller.
        /// </summary>
        protected object WriteRepeaterInit(WebRepeater rep, bool undo, bool redo)
        {
            return new Dictionary<string, object>
            {
                { "guid", rep.Guid.ToString() },
                { "DisplayBackForwardControls", rep.DisplayBackForwardControls },
                { "undo", undo },
                { "redo", redo }
            };
        }

        protected object WriteTreemapInit(Mvc.Model.Treemap treemap, bool undo, bool redo)
        {
            return new Dictionary<string, object>
            {
                { "guid", treemap.Guid.ToString() },
                { "DisplayBackForwardControls", treemap.DisplayBackForwardControls },
                { "SubmitOnClick", SubmitOnClick(treemap) },
                { "undo", undo },
                { "redo", redo },
                { "ShowClearSelection", treemap.ShowClearSelection } 
            };
        }

        /// <summary>
        /// By default a treemap click submits only when the treemap has an output range, and
        /// derived controls may override this.
        /// </summary>
        protected virtual bool SubmitOnClick(Model.Treemap treemap)
        {
            return treemap.HasOutputRange;
        }

        /// <summary>
        /// Rewrites a .NET short date pattern for the jQuery UI date picker, where "mm" is month
        /// and "yy" is a four-digit year. For example, "MM/dd/yyyy" becomes "mm/dd/yy". Other
        /// tokens pass through unchanged.
        /// </summary>
        protected static string DateFormatToJQuerySyntax(string format)
        {
            return format.Replace("M", "m").Replace("yyyy", "yy");
        }

        /// <summary>
        /// Power product connections are reported as not drillthrough-enabled without querying. For
        /// other connections the cube's IS_DRILLTHROUGH_ENABLED property is read and converted
        /// through SchemaStringToBool. The short-circuit means no cube query is made for power
        /// products.
        /// </summary>
        protected bool IsDrillthroughEnabled(Connection Conn)
        {
            return !Conn.Type.IsPowerProduct() && DataEngine.SchemaStringToBool(DataEngine.GetCubeProp(Conn, "IS_DRILLTHROUGH_ENABLED"));
        }

        /// <summary>
        /// Maps each permission's enum name to the integer value of its PermissionAllowed. Extra
        /// permissions are applied afterwards, so an extra entry with the same name overwrites the
        /// base one.
        /// </summary>
        protected object WritePermissions<T>(PermissionCollection<T> permissions, Dictionary<string,PermissionAllowed> extraperms) where T : struct
        {
            Dictionary<string, int> permVals = new Dictionary<string, int>();
            foreach (KeyValuePair<T,PermissionAllowed> kv in permissions)
            {
                permVals[kv.Key.ToString()] = (int)kv.Value;
            }
            if (extraperms != null)
            {
                foreach (KeyValuePair<string, PermissionAllowed> kv in extraperms)
                {
                    permVals[kv.Key] = (int)kv.Value;
                }
            }
            return permVals;
        }

        /// <summary>
        /// Sends only styles not already written and flags each one as written, so repeated calls
        /// do not resend styles. Returns null rather than an empty list when there is nothing new.
        /// </summary>
        protected object WriteWebStyles()
        {
            List<object> def = new List<object>();
            foreach (Mvc.Model.WebBook.WebStyle ws in ((Mvc.Model.WebBook)Workbook).WebStyles.Values)
            {
                if (!ws.WrittenToClient)
                {
                    dynamic item = new ExpandoObject();
                    item.name = ws.CssClassName;
                    item.def = GetDef(ws);
                    def.Add(item);
                    ws.WrittenToClient = true;
                }
            }
            return def.Count == 0 ? null : def;
        }

        /// <summary>
        /// Concatenates style pairs as "key:value;" in dictionary order. For example, color=red and
        /// font-weight=bold give "color:red;font-weight:bold;".
        /// </summary>
        private static string GetDef(Mvc.Model.WebBook.WebStyle style)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in style.Styles)
            {
                sb.Append(kv.Key + ":" + kv.Value + ";");
            }
            return sb.ToString();
        }
    }
}
