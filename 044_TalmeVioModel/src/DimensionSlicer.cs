/*
 * Holds the settings and current selection of a slicer control that lists members from a cube
 * dimension, a worksheet range or a table query, and saves and restores them as a dimensionslicer
 * XML element. The selection lives in a private list that SetMembersSelected, ClearMembersSelected
 * and UpdateSelectionFromOutputRange replace, and MembersSelected exposes it filtered by Enabled
 * and SelectAll. DataSourceType steers several paths at once: which driving ranges
 * GetDrivingRanges reports, how output-range cells become members, which source element WriteXml
 * emits and which connection UpdateFrom rebinds. UpdateFrom copies another slicer through its XML
 * before reconnecting and rebuilding. A nested SliderInformation class carries slider timing and
 * serialises itself as a child element.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model.DataModel;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Each instance carries one slicer. Its identity is the Guid set in the constructor, which the
    /// guid attribute replaces on read. Its selection is held as unique-name strings, while the
    /// ISlicer view works with a separately cached list of member objects.
    /// </summary>
    public class DimensionSlicer : SerialisableObject, IRangeDrivenReport, IRangeDrivenObject, IGuidObject, IDataSourcedObject, ILinkedReport, IFloatingObject, ISlicer, IDrillableReport, IOrderable
    {
        /// <summary>
        /// Sentinel unique name for the synthetic all item; SetMembersSelected strips it when
        /// ShowAllItem is on, so it never reaches the stored selection.
        /// </summary>
        public const string AllItemUniqueName = "XL3_ALL_ITEM";

        /// <summary>
        /// Backing store for the explicit selection, created empty in the constructor.
        /// UpdateSelectionFromOutputRange replaces it with a new list instead of editing it, so the
        /// list instance can change over the object's life.
        /// </summary>
        private List<string> _membersSelected;

        /// <summary>
        /// One shared, empty, read-only list returned while the slicer is disabled, so callers get
        /// an empty collection instead of null.
        /// </summary>
        protected static ReadOnlyCollection<string> EmptyList = new List<string>().AsReadOnly();

        public string MembersSelectedCaptionOverride { get; set; }
        public DataTypes SourceKeyType { get; set; }

        public ReadOnlyCollection<string> MembersSelected
        {
            // Three cases: a disabled slicer gives the shared empty list whatever is stored; an
            // enabled one with SelectAll gives MembersRetrieved and ignores the stored list;
            // otherwise the result is a read-only view over the current backing list.
            get { return Enabled ? (SelectAll ? MembersRetrieved : _membersSelected.AsReadOnly()) : EmptyList; }
        }

        /// <summary>
        /// Virtual so a derived slicer can supply the list used when SelectAll is set; this class's
        /// accessor throws NotImplementedException.
        /// </summary>
        protected virtual ReadOnlyCollection<string> MembersRetrieved { get { throw new NotImplementedException(); } }

        public ClientSetCollection ClientSets { get { return null; } }

        public void SetMembersSelected(string member)
        {
            // Wraps the single member in an array so it goes through the same all-item filter and
            // replace logic as the list overload.
            SetMembersSelected(new[] { member });
        }

        /// <summary>
        /// Replaces rather than appends: the stored list is cleared and refilled. Example with
        /// ShowAllItem on: members [AllItemUniqueName, "[Region].[North]"] leave only the second
        /// entry stored; with ShowAllItem off, both are stored.
        /// </summary>
        public void SetMembersSelected(IEnumerable<string> members)
        {
            // Remove defined ALL member from result, so attempts to set don't break MDX.
            if (ShowAllItem)
                members = members.Where(m => m != AllItemUniqueName);

            // The Where filter above is lazy, so it is evaluated during AddRange below, after the
            // clear.
            ClearMembersSelected();
            _membersSelected.AddRange(members);
        }

        public void ClearMembersSelected()
        {
            _membersSelected.Clear();
        }

        public bool HierarchizeMembers { get; set; }
        public List<MemberInfo> HierarchizableMembers { get; set; }

        public DimensionSlicerType SlicerType { get; set; }

        /// <summary>
        /// True for the three tree-style types only; CanRunQueryForChildren accepts these plus
        /// TreeviewListbox.
        /// </summary>
        public bool SlicerTypeAllowsDescendants
        {
            get { return SlicerType == DimensionSlicerType.ComboTree || SlicerType == DimensionSlicerType.DropDownTree || SlicerType == DimensionSlicerType.MemberSelector; }
        }

        // IFloatingObject
        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        /// <summary>The height to use while the slicer is laid out vertically.</summary>
        public float HeightWhenVertical { get; set; }

        /// <summary>The width to use while the slicer is laid out horizontally.</summary>
        public float WidthWhenHorizontal { get; set; }
        // End IFloatingObject

        public bool ShowTitle { get; set; }

        public bool RestrictLevels { get; set; }
        public int RestrictLevelNumber { get;  set; }

        public bool IndentMembers { get; set; }

        public bool TreeCheckboxesRelated { get; set; }

        public string Name { get; set; }

        public string Title
        {
            get
            {
                // Falls back to Caption, which is Name, when there is no override or its value is
                // null or empty.
                return CaptionOverride != null && !string.IsNullOrEmpty(CaptionOverride.Value) ? CaptionOverride.Value : Caption;
            }
        }

        public bool MultiSelect { get; set; }

        public bool ShowSelectAll { get; set; }
        public bool ShowAllItem { get; set; }

        public string SelectionLevel { get; set; }

        public bool DisableMembersWithNoData { get; set; }

        public MemberSelectedOutputTypes OutputType { get; set; }

        public DataSourceTypes DataSourceType { get; set; }

        public string PivotDBField { get; set; }

        // IRangeDrivenObject
        public Range DataRange { get; set; }

        /// <summary>
        /// Fixed at false, so DataRange is read with no header row; only the getter is usable.
        /// </summary>
        public bool DataRangeHasHeaders { get { return false; } set { throw new NotImplementedException(); } }

        /// <summary>
        /// Fixed at true, so hidden cells in DataRange are read too.
        /// </summary>
        public bool DataRangeReadHiddenCells { get { return true; } set { throw new NotImplementedException(); } }
        // End IRangeDrivenObject

        public TreeTableLayouts TreeTableLayout { get; set; }

        /// <summary>
        /// WriteXml stores this by integer value, so the member order is part of the saved format.
        /// </summary>
        public enum TreeTableLayouts
        {
            DepthColumn,
            ColumnPerLevelWithKeys,
            ColumnPerLevelNoKeys,
            ParentColumn,
            LoadOnDemand,
        }

        public bool RangeDistinctValues { get; set; }

        public IVariable<string> CustomQueryText { get; set; }
        /// <summary>
        /// True only when a variable is attached and its current value is non-empty. An attached
        /// variable with an empty value counts as no custom query, and GetDrivingRanges then falls
        /// back to the source's own ranges.
        /// </summary>
        public bool HasCustomQueryText
        {
            get { return CustomQueryText != null && !string.IsNullOrEmpty(CustomQueryText.Value); }
        }

        // IDrillableReport
        public ITableQuery Query { get; set; }

        // IRangeVariable ILinkedRange
        public Range OutputRange { get; set; }

        public Range ActivateRangeOnSelection { get; set; }

        // IFloatingObject
        public FloatingObjectPlacement Placement { get; set; }

        public bool PrintObject { get; set; }

        public Rectangle AssociatedRectangle { get; set; }
        public string AssociatedShapeName { get; set; }

        public bool Visible { get; set; }

        /// <summary>
        /// Inverse view of Visible with no storage of its own, so setting either one updates the
        /// other.
        /// </summary>
        public bool Hidden
        {
            get { return !Visible; }
            set { Visible = !value; }
        }
        public bool Enabled { get; set; }
        public bool ShowEnabledButton { get; set; }
        // End IFloatingObject

        public bool SelectAll { get; set; }

        public Size ButtonSize { get; set; }

        /// <summary>
        /// Written and read back as its integer value, so reordering members changes the meaning of
        /// saved slicers.
        /// </summary>
        public enum InitialSelectionType
        {
            CurrentSelection,
            FirstSelection,
            LastSelection,
            DefaultMember,
            Range,
            AllMembers
        }
        public InitialSelectionType InitialSelection { get; set; }

        public Range InitialRange { get; set; }

        /// <summary>
        /// Also saved as an integer and cast back on read, so member order is part of the saved
        /// format.
        /// </summary>
        public enum InitialSelectionMode
        {
            Startup,
            SelectionInvalid,
            MembersChanged,
            OnPageSelection
        }
        public InitialSelectionMode ApplyInitialSelection { get; set; }

        public bool InPlaceSearch { get; set; }

        public bool ManualSubmit { get; set; }

        public bool MustHaveSelection { get; set; }

        public bool RunQueryForChildren { get; set; }
        /// <summary>
        /// Requires both a tree-style or tree-list slicer type and approval from
        /// GetCanRunQueryForChildren. The cast is needed to reach that method through the
        /// IDrillableReport interface.
        /// </summary>
        public bool CanRunQueryForChildren
        {
            get
            {
                return
                    (SlicerType == DimensionSlicerType.ComboTree
                    || SlicerType == DimensionSlicerType.DropDownTree
                    || SlicerType == DimensionSlicerType.MemberSelector
                    || SlicerType == DimensionSlicerType.TreeviewListbox)
                    && ((IDrillableReport)this).GetCanRunQueryForChildren();
            }
        }

        public bool ShouldRunQueryForChildren
        {
            get
            {
                // Any one of three conditions is enough; a missing Report counts as not using
                // drillable attribute paths.
                return HierarchizeMembers || ((IDrillableReport)this).GetShouldRunQueryForChildren() || (Report == null ? false : Report.UseDrillableAttributePaths);
            }
        }

        public bool CanUseTabularTree
        {
            get
            {
                return ((IDrillableReport)this).GetCanUseTabularTree();
            }
        }
        // End IDrillableReport

        public int Order { get; set; }

        public bool AvailableForMultisheet { get; set; }

        // Slider specific data
        public SliderInformation SliderInfo { get; private set; }

        /// <summary>
        /// Timing for slider-type slicers: how long each step lasts and whether playback repeats.
        /// The slicer creates one in its constructor but writes it out only when the slicer type is
        /// Slider.
        /// </summary>
        public class SliderInformation : SerialisableObject
        {
            public enum IntervalTypes
            {
                PerStep,
                AllSteps
            }

            public const int MinimumInterval = 50;

            /// <summary>
            /// Defaults are PerStep, 500 and no repeat; they survive a read when the sliderinfo
            /// element omits an attribute.
            /// </summary>
            public SliderInformation()
            {
                IntervalType = IntervalTypes.PerStep;
                Interval = 500;
                Repeat = false;
            }

            public IntervalTypes IntervalType { get; set; }

            public int Interval { get; set; }

            public bool Repeat { get; set; }

            /// <summary>
            /// PerStep returns Interval unchanged. AllSteps spreads Interval across the available
            /// members with integer division, e.g. Interval 500 and 3 members gives 166 per step,
            /// and 500 with 10 members gives 50.
            /// </summary>
            public int GetInterval(int availableMemberCount)
            {
                switch (IntervalType)
                {
                    case IntervalTypes.PerStep:
                        return Interval;

                    default:
                        return (Interval / availableMemberCount);
                }
            }

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("sliderinfo");

                // Values use invariant culture, matching the invariant parse in ReadXml, so files
                // read back the same on any locale; IntervalType is stored as its integer value.
                writer.WriteAttributeString("intervaltype", ((int)IntervalType).ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("interval", Interval.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("repeat", SerialisableObject.BoolToString(Repeat));

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                // The reader must sit on the sliderinfo start element; any other node is rejected.
                if (reader.LocalName != "sliderinfo")
                    throw (new Exception("Unexpected Node"));

                // Read data in seed
                bool isEmpty = reader.IsEmptyElement;

                // Attributes carry all the data. Unknown attribute names are ignored, and missing
                // ones keep their constructor defaults.
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "intervaltype":
                            // Parsed from its integer value, so the member order of IntervalTypes
                            // is part of the saved format.
                            IntervalType = (IntervalTypes)int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "interval":
                            Interval = int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "repeat":
                            Repeat = SerialisableObject.IsTrue(reader.Value);
                            break;
                    }
                }

                // A self-closing element has no end tag, so one Read moves past it and the method
                // returns.
                if (isEmpty == true)
                {
                    reader.Read();
                    return; // no children
                }

                // Step into the content, then skip any child nodes until the matching end element;
                // that end element is consumed so the caller continues at the next sibling.
                reader.Read();

                while (true)
                {
                    // Encountered node before expected end node, exit
                    if (reader.LocalName == "sliderinfo")
                    {
                        reader.Read();
                        break;
                    }

                    reader.Skip();
                }
            }
        }

        // End Slider specific data

        public enum DimensionSlicerType
        {
            /// <summary>
            /// WriteXml saves the slicer type by name through ToString, so renaming a member breaks
            /// reading saved slicers while reordering does not.
            /// </summary>
            ComboBox,
            DropDownList,
            ComboTree,
            DropDownTree,
            Buttons,
            Listbox,
            Date,
            MemberSelector,
            Slider,
            TreeviewListbox,
            DateRange,
            VerticalButtons,
            Scalar,
            Simple
        }

        /// <summary>
        /// Optional workbook name linked to this slicer; NamedRangeType has the single value
        /// SelectedMembers.
        /// </summary>
        public LinkedNamedRange<NamedRangeType> ExcelName { get; set; }
        public enum NamedRangeType
        {
            SelectedMembers
        }

        // constructors
        public DimensionSlicer()
            : base()
        {
            // Each new slicer gets a fresh Guid; ReadXml overwrites it with the saved guid
            // attribute when one is present.
            Guid = Guid.NewGuid();

            _membersSelected = new List<string>();

            // Default button size. WriteXml skips Size.Empty, so a slicer whose size was set to
            // empty reloads with this 55 by 14 default.
            ButtonSize = new Size(55, 14);
            Placement = FloatingObjectPlacement.MoveAndSize;
            PrintObject = true;
            DataSourceType = DataSourceTypes.Cube;
            RangeDistinctValues = false;
            Visible = true;
            ManualSubmit = false;
            SourceKeyType = DataTypes.Other;
            // Startup applies to bare construction; the Report constructor below changes it to
            // SelectionInvalid.
            ApplyInitialSelection = InitialSelectionMode.Startup;
            Enabled = true;
            ShowEnabledButton = false;
            TreeCheckboxesRelated = true;
            SliderInfo = new SliderInformation();
        }

        /// <summary>
        /// Builds a new slicer over a report on top of the parameterless defaults via this():
        /// single selection, no title, and initial selection applied only when the current
        /// selection is invalid.
        /// </summary>
        public DimensionSlicer(Report oReport, DimensionSlicerType oType)
            : this()
        {
            Report = oReport;
            SlicerType = oType;
            MultiSelect = false;
            ShowTitle = false;
            ApplyInitialSelection = DimensionSlicer.InitialSelectionMode.SelectionInvalid;
        }

        /// <summary>
        /// Reads the cells of OutputRange back into a selection and returns whether the stored
        /// selection was replaced. With no OutputRange nothing changes and the result is false.
        /// Cube sources resolve cell text to member unique names through the data engine, and Range
        /// and TableQuery sources take cell values as they are. Any other source type,
        /// PivotViewSource included, throws.
        /// </summary>
        public bool UpdateSelectionFromOutputRange(DataEngine dataEngine)
        {
            if (OutputRange != null)
            {
                List<string> newMembers = new List<string>();

                switch (DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        UpdateCubeSelectionFromOutputRange(dataEngine, newMembers);
                        break;

                    case DataSourceTypes.Range:
                    case DataSourceTypes.TableQuery:
                        UpdateSelectionFromOutputRange(newMembers);
                        break;

                    default:
                        throw (new NotImplementedException("Unknown InputType."));
                }

                if (!IList.Equals(newMembers, _membersSelected))
                {
                    // The freshly built list becomes the backing store, so read-only views taken
                    // earlier from MembersSelected still wrap the old list.
                    _membersSelected = newMembers;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cells are visited in OutputRange enumeration order and empty cells are skipped. Example:
        /// cells null, "North", "South" give ["North"] when MultiSelect is off and ["North",
        /// "South"] when it is on.
        /// </summary>
        private void UpdateSelectionFromOutputRange(List<string> newMembers)
        {
            foreach (Range output in OutputRange)
            {
                // Check for empty range which is null when the sheet is loaded.
                var value = output.Value?.ToString();
                if (value != null)
                {
                    newMembers.Add(value);
                    if (!MultiSelect)
                        break;
                }
            }
        }

        /// <summary>
        /// Resolves each cell to a unique name within the hierarchy of the first filter-axis
        /// dimension. With no filter dimension the list stays empty, and the caller compares the
        /// selection against that empty list.
        /// </summary>
        private void UpdateCubeSelectionFromOutputRange(DataEngine dataEngine, List<string> newMembers)
        {
            Dimension d = Report.Axes[Axes.Filters].Dimensions.FirstOrDefault();
            if (d == null)
                return;

            string hierarchyName = d.UniqueName;

            foreach (Range output in OutputRange)
            {
                string value;
                // Numbers use Value.ToString and text uses the cell's displayed Text. Any other
                // value type yields null and the cell is skipped.
                switch (output.ValueType)
                {
                    case CellValueTypes.Number:
                        value = output.Value.ToString();
                        break;

                    case CellValueTypes.Text:
                        value = output.Text;
                        break;

                    default:
                        value = null;
                        break;
                }

                if (value != null)
                {
                    // The raw cell value is first normalised against the hierarchy, then looked up
                    // for its MEMBER_UNIQUE_NAME property.
                    string fixedName = dataEngine.FixMemberName(Report.Connection, value, hierarchyName);
                    try
                    {
                        string uname = dataEngine.GetMemberProp(Report.Connection, fixedName, "MEMBER_UNIQUE_NAME");
                        newMembers.Add(uname);

                        // Single select stops at the first member that resolves. A cell whose name
                        // raises a metadata error does not count, so the next cell is tried.
                        if (!MultiSelect)
                            break;
                    }
                    catch (TalmeVio.Data.Access.MetadataException) // Ignore unknown member names. - For not in page behaviour (TALMEVIO-2770)
                    {
                    }
                }
            }
        }

        #region IRangeDrivenReport Members

        public System.Guid Guid { get; set; }

        public Report Report { get; set; }

        public Dimension SlicerDimension
        {
            // First dimension on the report's filter axis, or null when that axis has none.
            get { return Report.Axes[Axes.Filters].Dimensions.FirstOrDefault(); }
        }
        #endregion

        #region ILinkedRange

        /// <summary>
        /// Both arguments are ignored; the slicer has one selection, so every axis and dimension
        /// index returns MembersSelected.
        /// </summary>
        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            return MembersSelected;
        }

        public IVariable<string> CaptionOverride { get; set; }

        #endregion

        #region ILinkedReport Members

        /// <summary>
        /// Caption is Name, so this is true exactly when Name is non-empty.
        /// </summary>
        public bool HasUserDefinedCaption { get { return !string.IsNullOrEmpty(Caption); } }

        public string Caption { get { return Name; } }

        public IEnumerable<ILinkedReport> ChildLinkedReports { get { return Enumerable.Empty<ILinkedReport>(); } }

        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects { get { return Enumerable.Empty<IDataSourcedObject>(); } }

        #endregion

        #region IRangeDrivenObject

        /// <summary>
        /// Lists the ranges whose changes should refresh this slicer. For cube sources, and for
        /// table queries whose query supports custom text, a non-empty CustomQueryText replaces the
        /// source ranges, and only the range behind that variable is listed. Otherwise the source
        /// decides: the report's ranges for a cube, DataRange for a range, the query's ranges for a
        /// table query and none for a pivot view. The caption override's range is appended in every
        /// case.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            List<Range> drivingRanges;

            //If there is a custom query text defined then this overrides any input source range and allows for multiple dependant ranges.
            if (DataSourceType == DataSourceTypes.Cube || (DataSourceType == DataSourceTypes.TableQuery && Query.SupportsCustomQueryText))
            {
                if(HasCustomQueryText)
                {
                    drivingRanges = new List<Range>();

                    // A custom query text that is not a range variable, or has no valid range,
                    // leaves the list empty, so no source range drives a refresh.
                    var customQueryTextRangeVariable = (CustomQueryText as IRangeVariable);
                    if(customQueryTextRangeVariable != null && customQueryTextRangeVariable.Range != null && customQueryTextRangeVariable.Range.IsValid)
                        drivingRanges.Add(customQueryTextRangeVariable.Range);
                }
                else
                {
                    switch (DataSourceType)
                    {
                        case DataSourceTypes.Cube:
                            drivingRanges = Report.GetDrivingRanges(false);
                            break;

                        case DataSourceTypes.Range:
                            drivingRanges = new List<Range>();
                            if (DataRange != null)
                                drivingRanges.Add(DataRange);
                            break;

                        case DataSourceTypes.TableQuery:
                            drivingRanges = Query.GetDrivingRanges();
                            break;

                        case DataSourceTypes.PivotViewSource:
                            drivingRanges = new List<Range>();
                            break;

                        default:
                            throw (new NotImplementedException("Unknown InputType."));
                    }
                }
            }
            else
            {
                // Range and PivotViewSource sources, plus table queries whose query lacks custom
                // text support, take this path.
                switch (DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        drivingRanges = Report.GetDrivingRanges(false);
                        break;

                    case DataSourceTypes.Range:
                        drivingRanges = new List<Range>();
                        if (DataRange != null)
                            drivingRanges.Add(DataRange);
                        break;

                    case DataSourceTypes.TableQuery:
                        drivingRanges = Query.GetDrivingRanges();
                        break;

                    case DataSourceTypes.PivotViewSource:
                        drivingRanges = new List<Range>();
                        break;

                    default:
                        throw (new NotImplementedException("Unknown InputType."));
                }
            }

            // Appended after either path so that a caption driven from a cell refreshes the slicer
            // too; missing or invalid ranges are left out.
            var captionOverrideRangeVariable = CaptionOverride as IRangeVariable;
            if (captionOverrideRangeVariable != null)
                if(captionOverrideRangeVariable.Range != null && captionOverrideRangeVariable.Range.IsValid)
                    drivingRanges.Add(captionOverrideRangeVariable.Range);

            return drivingRanges;
        }

        public bool RefreshOnDrivingCellChange { get { return true; } }
        #endregion

        /// <summary>
        /// Writes the slicer as a dimensionslicer element. ReadXml dispatches children by name, so
        /// the element order here does not matter to it. DataSourceType decides which single source
        /// element is written.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("dimensionslicer");

            // Guid and Name go on as attributes; everything else is a child element.
            writer.WriteAttributeString("guid", Guid.ToString());
            if (!string.IsNullOrEmpty(this.Name))
                writer.WriteAttributeString("name", this.Name.ToString());

            if (CaptionOverride != null)
                CaptionOverride.WriteXml(writer, "captionoverride");

            // DataSourceType and Placement are written as integers. Positions use invariant
            // culture so the decimal separator does not depend on locale.
            writer.WriteElementString("inputtype", ((int)DataSourceType).ToString());
            writer.WriteElementString("left", Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("top", Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("placement", ((int)Placement).ToString());
            writer.WriteElementString("print", SerialisableObject.BoolToString(PrintObject));
            writer.WriteElementString("visible", SerialisableObject.BoolToString(Visible));
            writer.WriteElementString("manualsubmit", SerialisableObject.BoolToString(ManualSubmit));
            writer.WriteElementString("inplacesearch", SerialisableObject.BoolToString(InPlaceSearch));
            writer.WriteElementString("musthaveselection", SerialisableObject.BoolToString(MustHaveSelection));
            writer.WriteElementString("enabled", SerialisableObject.BoolToString(Enabled));
            writer.WriteElementString("enabledbutton", SerialisableObject.BoolToString(ShowEnabledButton));
            writer.WriteElementString("selectall", SerialisableObject.BoolToString(SelectAll));
            writer.WriteElementString("queryforchildren", SerialisableObject.BoolToString(RunQueryForChildren));
            writer.WriteElementString("disablememberswithnodata", SerialisableObject.BoolToString(DisableMembersWithNoData));
            writer.WriteElementString("treetablelayout", ((int)TreeTableLayout).ToString());
            writer.WriteElementString("availableformultisheet", SerialisableObject.BoolToString(AvailableForMultisheet));

            writer.WriteElementString("order", Order.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(MembersSelectedCaptionOverride))
                writer.WriteElementString("memcapoverride", MembersSelectedCaptionOverride);

            // Write extra rectangle data if set. Object may move on sheet.
            this.WriteAssociatedRectangle(writer);

            // Write members selected
            _membersSelected.WriteXml(writer, "memberselected", "member");
            // Only a non-empty custom query is saved; an empty one is dropped and reloads as no
            // variable.
            if (HasCustomQueryText)
                CustomQueryText.WriteXml(writer, "customquerytext");

            // Write input source
            switch (DataSourceType)
            {
                // Cube and pivot view sources both save the report element, which ReadXml reads
                // back through its report case; a null Report writes nothing here.
                case DataSourceTypes.Cube:
                case DataSourceTypes.PivotViewSource:
                    Report?.WriteXml(writer, false);
                    break;

                // DataRange is wrapped in an inputrange element so ReadXml can tell it apart from
                // the unwrapped OutputRange written further down.
                case DataSourceTypes.Range:
                    writer.WriteStartElement("inputrange");
                    Workbook.WriteRangeElement(writer, DataRange, false);
                    writer.WriteEndElement();
                    break;

                case DataSourceTypes.TableQuery:
                    writer.WriteTableQuery(Query);
                    break;

                default:
                    throw (new NotImplementedException("Unknown InputType."));
            }

            writer.WriteElementString("multiselect", MultiSelect.ToString());
            writer.WriteElementString("showselectall", ShowSelectAll.ToString());
            writer.WriteElementString("showallitem", SerialisableObject.BoolToString(ShowAllItem));
            writer.WriteElementString("selectionlevel", SelectionLevel);
            writer.WriteElementString("restrictlevel", RestrictLevels.ToString());
            writer.WriteElementString("restrictlevelnumber", RestrictLevelNumber.ToString());
            writer.WriteElementString("hierarchizemembers", SerialisableObject.BoolToString(HierarchizeMembers));

            writer.WriteElementString("showtitle", ShowTitle.ToString());
            // The slicer type is written by its name, unlike the enums above, which are written as
            // integers.
            writer.WriteElementString("slicertype", SlicerType.ToString());
            writer.WriteElementString("initialselection", ((int)InitialSelection).ToString());

            if (InitialRange != null)
            {
                writer.WriteStartElement("initialrange");
                Workbook.WriteRangeElement(writer, InitialRange, false);
                writer.WriteEndElement();
            }

            writer.WriteElementString("initialselectionmode", ((int)ApplyInitialSelection).ToString());

            writer.WriteElementString("pivotdbfield", PivotDBField);

            writer.WriteElementString("indentmembers", SerialisableObject.BoolToString(IndentMembers));
            writer.WriteElementString("treecheckboxesrelated", SerialisableObject.BoolToString(TreeCheckboxesRelated));

            writer.WriteElementString("rangedistinctvalues", SerialisableObject.BoolToString(RangeDistinctValues));
            // Written as width,height, e.g. "55,14"; an empty size is omitted.
            if (ButtonSize != Size.Empty)
                writer.WriteElementString("buttonsize", ButtonSize.Width.ToString() + "," + ButtonSize.Height.ToString());

            writer.WriteElementString("outputtype", ((int)OutputType).ToString());
            // OutputRange is written with no wrapper element, unlike DataRange and InitialRange.
            if (OutputRange != null)
                Workbook.WriteRangeElement(writer, OutputRange, false);

            if (ActivateRangeOnSelection != null)
                Workbook.WriteRangeElementWithName(writer, ActivateRangeOnSelection, "activateonselect");

            // write named range
            if (ExcelName != null)
            {
                writer.WriteStartElement("excelname");
                ExcelName.WriteXml(writer);
                writer.WriteEndElement();
            }

            // Slider specific data
            if (SlicerType == DimensionSlicerType.Slider)
                SliderInfo.WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Rebuilds the slicer from a dimensionslicer element and leaves the reader after its end
        /// tag. Guid and Name come from attributes, and each child element is dispatched by local
        /// name. Children that are absent keep the values already on the object.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "dimensionslicer")
                throw (new Exception("Unexpected Node"));

            // Read attribute data in seed
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        this.Guid = new Guid(reader.Value);
                        break;

                    case "name":
                        this.Name = reader.Value;
                        break;
                }
            }

            // A self-closing element has no children; one Read moves past it.
            if (isEmpty == true)
            {
                reader.Read();
                return; // no children
            }

            reader.Read();

            // Loops until the dimensionslicer end element. Each case must advance the reader past
            // its element, since a case that does not would meet the same node again.
            while (true)
            {
                switch (reader.LocalName)
                {
                    // This is the element's own end tag: consume it and stop.
                    case "dimensionslicer":
                        reader.Read();
                        return;

                    case "inputtype":
                        // Read as an integer and cast, matching the integer WriteXml writes for
                        // this field.
                        DataSourceType = (DataSourceTypes)reader.ReadElementContentAsInt();
                        break;

                    case "left":
                        Left = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "top":
                        Top = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "width":
                        Width = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "height":
                        Height = reader.ReadElementContentAsFloatAnyLocale();
                        break;

                    case "placement":
                        Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.ReadElementContentAsString());
                        break;

                    case "print":
                        PrintObject = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;

                    case "visible":
                        Visible = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "manualsubmit":
                        ManualSubmit = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "inplacesearch":
                        InPlaceSearch = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "musthaveselection":
                        MustHaveSelection = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "enabled":
                        Enabled = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "enabledbutton":
                        ShowEnabledButton = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "selectall":
                        SelectAll = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "queryforchildren":
                        RunQueryForChildren = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "disablememberswithnodata":
                        DisableMembersWithNoData = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "treetablelayout":
                        TreeTableLayout = Enum.ParseEnum<TreeTableLayouts>(reader.ReadElementContentAsString());
                        break;

                    case "availableformultisheet":
                        AvailableForMultisheet = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "order":
                        Order = reader.ReadElementContentAsInt();
                        break;

                    case "memcapoverride":
                        MembersSelectedCaptionOverride = reader.ReadElementContentAsString();
                        break;

                    // A report element replaces any existing Report with a freshly read one.
                    case "report":
                        Report = new Report();
                        Report.ReadXml(reader);
                        break;

                    // Step into the wrapper, read the single range element inside, then step past
                    // the wrapper's end tag.
                    case "inputrange":
                        reader.Read();
                        DataRange = this.ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;

                    case "tablequery":
                        Query = reader.ReadTableQuery();
                        break;

                    case "showtitle":
                        ShowTitle = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "restrictlevel":
                        RestrictLevels = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "restrictlevelnumber":
                        RestrictLevelNumber = reader.ReadElementContentAsInt();
                        break;

                    case "hierarchizemembers":
                        HierarchizeMembers = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "multiselect":
                        MultiSelect = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "showselectall":
                        ShowSelectAll = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "showallitem":
                        ShowAllItem = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "selectionlevel":
                        SelectionLevel = reader.ReadElementContentAsString();
                        break;

                    case "slicertype":
                        SlicerType = Enum.ParseEnum<DimensionSlicerType>(reader.ReadElementContentAsString());
                        break;

                    case "initialselection":
                        InitialSelection = (InitialSelectionType)reader.ReadElementContentAsInt();
                        break;

                    case "pivotdbfield":
                        PivotDBField = reader.ReadElementContentAsString();
                        break;

                    case "initialselectionmode":
                        ApplyInitialSelection = (InitialSelectionMode)reader.ReadElementContentAsInt();
                        break;

                    // Same wrapper handling as inputrange: step in, read the range, step past the
                    // end tag.
                    case "initialrange":
                        reader.Read();
                        InitialRange = this.ReadUnknownElement(reader) as Range;
                        reader.Read();
                        break;

                    case "indentmembers":
                        IndentMembers = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "treecheckboxesrelated":
                        TreeCheckboxesRelated = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "rangedistinctvalues":
                        RangeDistinctValues = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "memberselected":
                        // Reads into the backing list created by the constructor rather than
                        // assigning a new list.
                        _membersSelected.ReadXml(reader, "memberselected", "member");
                        break;

                    case "buttonsize":
                        // Expects width,height: "55,14" gives width 55 and height 14.
                        string[] buttonDimensions = reader.ReadElementContentAsString().Split(',');
                        ButtonSize = new Size(Convert.ToInt32(buttonDimensions[0]), Convert.ToInt32(buttonDimensions[1]));
                        break;

                    case "outputtype":
                        OutputType = (MemberSelectedOutputTypes)reader.ReadElementContentAsInt();
                        break;

                    case "excelname":
                        // Step into the wrapper, let LinkedNamedRange read its content, then step
                        // past the wrapper's end tag.
                        reader.Read();
                        ExcelName = new LinkedNamedRange<NamedRangeType>();
                        ExcelName.ReadXml(reader);
                        reader.Read();
                        break;

                    case "range":
                        // A bare range element at this level is the OutputRange; the input and
                        // initial ranges arrive inside their wrappers.
                        OutputRange = this.ReadUnknownElement(reader) as Range;
                        break;

                    case "activateonselect":
                        ActivateRangeOnSelection = Workbook.ReadRangeElementWithName(reader, "activateonselect", this.ReadUnknownElement);
                        break;

                    // Slider specific data
                    case "sliderinfo":
                        // Reads into the SliderInfo created by the constructor, so slicers saved
                        // without this element keep its defaults.
                        SliderInfo.ReadXml(reader);
                        break;

                    default:
                        // Any other element goes to ReadUnknownElement. Only variables named
                        // captionoverride or customquerytext, the names WriteXml gives them, are
                        // kept; any other result is dropped.
                        var variable = ReadUnknownElement(reader) as IVariable;
                        if (variable != null)
                        {
                            switch (variable.Name)
                            {
                                case "captionoverride":
                                    CaptionOverride = variable as IVariable<string>;
                                    break;
                                case "customquerytext":
                                    CustomQueryText = variable as IVariable<string>;
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Copies through UpdateFrom, so the clone is rebound to the given workbook's connection
        /// and rebuilt by the data engine. This implementation builds a plain DimensionSlicer.
        /// </summary>
        public virtual DimensionSlicer Clone(DataEngine de, Workbook book)
        {
            var ds = new DimensionSlicer();
            ds.UpdateFrom(de, book, this);
            return ds;
        }

        /// <summary>
        /// Copies another slicer's state through its Xml while book.ReadCustomXml is installed
        /// through an UnknownElementReader for that assignment. The copy must come first because
        /// the switch below reads the copied DataSourceType. Cube sources then rebind Report and
        /// table queries rebind Query to the workbook's connection. Whichever of Report or Query is
        /// set is rebuilt, with Report taking precedence.
        /// </summary>
        public virtual void UpdateFrom(DataEngine de, Workbook book, DimensionSlicer fromSlicer)
        {
            using (new UnknownElementReader(book.ReadCustomXml))
                Xml = fromSlicer.Xml;

            switch (DataSourceType)
            {
                case DataSourceTypes.Cube:
                    book.UpdateConnection(Report);
                    break;

                case DataSourceTypes.TableQuery:
                    book.UpdateConnection(Query);
                    break;
            }

            if (Report != null)
                de.RebuildReport(Report);
            else if (Query != null)
                de.RebuildQuery(Query);
        }

        /// <summary>
        /// Replaces the cached available members with the given sequence, creating the list on
        /// first use. The list instance is kept, so an enumerable already returned by
        /// GetISlicerAvailableMembers sees later updates.
        /// </summary>
        public void UpdateAvailableMembers(IEnumerable<IMember> members)
        {
            if (_availableMembers == null)
                _availableMembers = new List<IMember>();

            _availableMembers.Clear();
            _availableMembers.AddRange(members);
        }

        #region ISlicer Members

        /// <summary>
        /// Explicit interface members forward to virtual methods so derived slicers can change
        /// them.
        /// </summary>
        IEnumerable<IMember> ISlicer.AvailableMembers => GetISlicerAvailableMembers();

        IEnumerable<IMember> ISlicer.SelectedMembers => GetISlicerSelectedMembers();

        #endregion

        private List<IMember> _availableMembers;

        /// <summary>
        /// Returns the cached list, which is empty until UpdateAvailableMembers runs; both methods
        /// create it lazily, so either may run first.
        /// </summary>
        protected virtual IEnumerable<IMember> GetISlicerAvailableMembers()
        {
            if (_availableMembers == null)
                _availableMembers = new List<IMember>();

            return _availableMembers;
        }

        protected virtual IEnumerable<IMember> GetISlicerSelectedMembers()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copies display and behaviour settings from a template slicer onto dest; selection, data
        /// source, position and size are left alone. With no template, only InPlaceSearch is
        /// switched on, and every other setting of dest stays as it is.
        /// </summary>
        public static void SetDefaults(DimensionSlicer dest, DimensionSlicer src)
        {
            if (src != null)
            {
                dest.IndentMembers = src.IndentMembers;
                dest.ManualSubmit = src.ManualSubmit;
                dest.MultiSelect = src.MultiSelect;
                dest.ShowSelectAll = src.ShowSelectAll;
                dest.ShowAllItem = src.ShowAllItem;
                dest.Placement = src.Placement;
                dest.PrintObject = src.PrintObject;
                dest.RunQueryForChildren = src.RunQueryForChildren;
                dest.ShowEnabledButton = src.ShowEnabledButton;
                dest.ShowTitle = src.ShowTitle;
                dest.SlicerType = src.SlicerType;
                dest.TreeCheckboxesRelated = src.TreeCheckboxesRelated;
                dest.InPlaceSearch = src.InPlaceSearch;
            }
            else
            {
                dest.InPlaceSearch = true;
            }
        }
    }
}
