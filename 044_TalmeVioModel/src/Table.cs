/*
 * Defines a query-driven table placed on a spreadsheet. It holds the query source, display and
 * refresh options, drilling settings, and the nested objects for calculations, sorting, in-cell
 * charts, pivoting, column display and order, named ranges and charts. From Position, the
 * where-clause count, HeaderRowCount, the column and data counts and Transpose, it derives the
 * rectangles the table covers, and it maps sheet cells back to column and row indices. WriteXml
 * and ReadXml save and restore the whole definition as one table element and delegate each nested
 * object to its own methods; Clone copies a table through that same XML. It also builds data entry
 * parameters from template variables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

using TalmeVio.Xml.Serialization;
using TalmeVio.Model.DataModel;
using TalmeVio.Collections;
using TalmeVio.Data;
using System.Linq;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Access;
using System.Globalization;
using System.Xml.Serialization;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.WebServiceClient;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    [SerialisationHelper("table", "Definition of an TalmeVio table")]
    public partial class Table : SerialisableObject, IEmbeddedObject, IGuidObject, IRangeDrivenObject, ILinkedReport, ILinkDrivenObject, IDataSourcedObject, Data.Formatting.IDrillFormat, IMultidimensionalLayoutObject
    {
        #region Class Information

        /// <summary>
        /// Backing field for Guid; the setter also pushes each new value into NamedRanges.
        /// </summary>
        private Guid _guid;

        public Guid Guid
        {
            get
            {
                return _guid;
            }
            set
            {
                _guid = value;
                // Keeps the named range collection tagged with the table's identity. NamedRanges
                // must exist before Guid is assigned, which is why the constructor creates it
                // first.
                NamedRanges.Guid = _guid;
            }
        }

        #endregion

        #region Drilling Properties
        /// <summary>
        /// These are saved as allowdrilling, indentdrilled, indentspaces and drillindicator. After
        /// an old file is loaded, UpdateDrillVersion may switch off AllowDrilling,
        /// IndentDrilledMembers and ShowDrillIndicator.
        /// </summary>
        public bool AllowDrilling { get; set; }
        public bool IndentDrilledMembers { get; set; }
        public int IndentSpaces { get; set; }
        public bool ShowDrillIndicator { get; set; }

        public bool UseRelationalDrilling
        {
            get
            {
                // DataSourceType is TableQuery whenever Query is not a Report, including when
                // Query is null. So a plain relational query, or no query, gives true, while a
                // report, a tabular report or a joined query gives false.
                bool result = DataSourceType == DataSourceTypes.TableQuery && !(Query is TabularReport) && !(Query is JoinedQuery);
                return result;
            }
        }

        #endregion

        #region Table Definition
        /// <summary>
        /// User defined title that replaces the Location:Address when CaptionHas a non-zero length.
        /// </summary>
        public string Title
        {
            get;
            set;
        }

        /// <summary>
        /// Not written as an ordinary element: WriteXml writes it only when it has text, and
        /// ReadXml restores it through ReadCustomXml.
        /// </summary>
        public IVariable<string> CustomQueryText
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a Boolean value indicating whether a custom query text is set.
        /// </summary>
        public bool HasCustomQueryText
        {
            get
            {
                // True only when a variable is set and its current value is non-empty; WriteXml
                // and GetDrivingRanges both depend on this.
                return CustomQueryText != null && !string.IsNullOrEmpty(CustomQueryText.Value);
            }
        }

        /// <summary>
        /// Returns or sets an object that defines the table query source for the current TalmeVio table.
        /// </summary>
        public ITableQuery Query
        {
            // Drives DataSourceType, Report, the where area and drilling; ReadXml replaces it from
            // the tablequery element.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether formulae next to the table will be filled
        /// </summary>
        public bool FillFormulaeNextToTable
        {
            get;
            set;
        }

        public bool LeaveUserFormatting
        {
            get;
            set;
        }
        public bool HideIndicators { get; set; }
        public bool AutoFitColumns
        {
            get;
            set;
        }
        public bool AutoFitRows
        {
            get;
            set;
        }
        public ShiftCells ShiftColumns
        {
            get;
            set;
        }
        public ShiftCells ShiftRows
        {
            get;
            set;
        }
        public bool UseFormatSheetRowHeights
        {
            get;
            set;
        }

        public InsertedValueHandling InsertedValueHandling
        {
            get;
            set;
        }

        public bool MergeCells
        {
            get;
            set;
        }

        public ClientSetCollection ClientSets
        {
            // The TalmeVio table does not support client sets.
            get { return null; }
        }

        /// <summary>
        /// While this is set, slicers on data entry columns are reported as child linked reports
        /// and as child data-sourced objects.
        /// </summary>
        public bool EnableDataEntry { get; set; }

        // Options for data entry are stored on the table
        public TableDataEntryOptions DataEntryOptions { get; set; }

        // Controls whether the table is automatically refreshed when the the table is loaded.
        public bool RefreshOnLoad { get; set; }

        // Controls whether the table is automatically refreshed when the the cells that drive the table are changed.
        public bool RefreshOnDrivingCellChange { get; set; }

        // Controls whether the table is automatically refreshed when a referenced report link is changed.
        public bool RefreshOnReportLinkChange { get; set; }

        /// <summary>
        /// Whether the table's last result is usable; Error when its query failed.
        /// </summary>
        public enum ResultModes
        {
            Normal,
            Error
        }

        /// <summary>
        /// Neither written nor read, so every loaded table starts in Normal, the enum's default.
        /// </summary>
        public ResultModes ResultMode { get; set; }

        /// <summary>
        /// Controls whether the table is transposed.
        /// </summary>
        public bool Transpose
        {
            get;
            set;
        }
        #endregion

        #region serialisation


        public bool AutomergeOverflowingText
        {
            get;
            set;
        }

        public bool UseApostropheInFrontOfStrings
        {
            get;
            set;
        }

        public ReferenceStyles SerialisationReferenceStyle
        {
            get;
            set;
        }
        #endregion

        #region Client Calculations
        public ClientCalculationCollection ClientCalculations
        {
            get;
            private set;
        }
        #endregion
        public SortColumnCollection Sorting
        {
            get;
            private set;
        }

        #region In Cell Charting
        public InCellChartColumnCollection InCellCharts
        {
            get;
            private set;
        }
        #endregion

        #region Charts

        public MultidimensionalLayouts Layout
        {
            get;
            set;
        }

        /// <summary>
        /// The private setter means the set created in the constructor is the one ReadXml reads the
        /// saved axes into.
        /// </summary>
        public HashSet<Axes> CompactAxes
        {
            get;
            private set;
        }

        /// <summary>
        /// The constructor does not set this, so it starts null, and it is not saved with the
        /// table.
        /// </summary>
        public Dictionary<Axes, CompactLayoutInformation> CompactLayoutInfo
        {
            get;
            set;
        }

        public TableChartCollection Charts
        {
            get;
            private set;
        }
        #endregion

        #region Business Table Template

        /// <summary>
        /// When present, this template widens the where area if SpacerColumns is set and adds its
        /// own driving ranges.
        /// </summary>
        public BusinessTableTemplate BusinessTableTemplate
        {
            get;
            set;
        }

        public bool HasBusinessTableTemplate
        {
            get
            {
                return BusinessTableTemplate != null;
            }
        }

        #endregion

        #region Named Ranges
        public enum NamedRangeTypes
        {
            /// <summary>
            /// The area that contains the header and data rows of the table
            /// </summary>
            TableHeaderAndData = 0,
            /// <summary>
            /// The area that contains the header rows of the table
            /// </summary>
            TableHeader = 1,

            /// <summary>
            /// The area that contains the data rows of the table
            /// </summary>
            TableData = 2,

            /// <summary>
            /// The area that contains the header and data values for a specific column specified by the Tag
            /// </summary>
            ColumnHeaderAndData = 3,

            /// <summary>
            /// The area that contains the header values for a specific column specified by the Tag
            /// </summary>
            ColumnHeader = 4,

            /// <summary>
            /// The area that contains the data values for a specific column specified by the Tag
            /// </summary>
            ColumnData = 5,

            /// <summary>
            /// The last cell that contains data.
            /// </summary>
            LastDataCell = 6
        }

        /// <summary>
        /// Created once in the constructor; each Guid assignment is copied into it.
        /// </summary>
        public LinkedNamedRangeCollection<NamedRangeTypes> NamedRanges
        {
            get;
            private set;
        }

        /// <summary>
        /// An explicit interface member that exposes the same collection through the
        /// IEmbeddedObject view.
        /// </summary>
        IEnumerable<ILinkedNamedRange> IEmbeddedObject.NamedRanges
        {
            get
            {
                return NamedRanges;
            }
        }
        #endregion

        /// <summary>
        /// List of all the columns in the query of the table.
        /// </summary>
        public List<RowsetColumn> QueryColumns
        {
            // Not saved with the table.
            get;
            private set;
        }

        /// <summary>
        /// List of all the displayed columns in the Table.
        /// </summary>
        public List<RowsetColumn> DisplayColumns
        {
            // The source list from which RecalcColumns builds SpreadsheetColumns; it is not saved
            // with the table.
            get;
            private set;
        }

        /// <summary>
        /// Returns the list built by the last RecalcColumns call. That list is null when
        /// DisplayColumns is null, and the constructor's call leaves it as an empty list.
        /// </summary>
        public List<RowsetColumn> SpreadsheetColumns
        {
            get
            {
                return _spreadsheetColumns;
            }
        }

        /// <summary>
        /// The number of data rows, or data columns when transposed; it is restored from
        /// ssdatacount or dataheight.
        /// </summary>
        public int SpreadsheetDataCount
        {
            get;
            set;
        }

        public int SpreadsheetColumnCount
        {
            get
            {
                // A non-empty live column list wins. Otherwise the count read from sscolcount or
                // datawidth is used, so a loaded table still knows its width before its columns
                // are rebuilt; an empty list falls back in the same way.
                if (SpreadsheetColumns != null && SpreadsheetColumns.Count > 0)
                {
                    return SpreadsheetColumns.Count;
                }
                return _spreadsheetColumnCount;
            }
        }

        private List<RowsetColumn> _spreadsheetColumns;
        /// <summary>
        /// Set only by ReadXml, and used as the fallback width when no spreadsheet columns exist.
        /// </summary>
        private int _spreadsheetColumnCount;

        /// <summary>
        /// Recalculated the spreadsheet columns from the rowset columns after a change in formatting that would alter
        /// the columns after loading or refreshing (i.e. the column display, or client calc options).
        /// </summary>
        public void RecalcColumns()
        {
            // SpreadsheetColumns is a cached list, not computed on read, so this must be called
            // again whenever DisplayColumns or ColumnDisplayInfo changes.
            if (DisplayColumns != null)
            {
                if (ColumnDisplayInfo.Enabled)
                {
                    _spreadsheetColumns = new List<RowsetColumn>();
                    // Drops the first ColumnCount display columns and renumbers the rest. With
                    // ColumnCount 1 and display columns A, B and C, the result is clones of B and
                    // C with indices 0 and 1. If ColumnCount is at least the number of columns,
                    // the list is empty.
                    for (int i = ColumnDisplayInfo.ColumnCount; i < DisplayColumns.Count; i++)
                    {
                        _spreadsheetColumns.Add(DisplayColumns[i].CloneWithNewIndex(i - ColumnDisplayInfo.ColumnCount));
                    }
                }
                else
                {
                    // A new list over the same column objects, so adding or removing entries
                    // leaves DisplayColumns intact, but the columns themselves are shared.
                    _spreadsheetColumns = new List<RowsetColumn>(DisplayColumns);
                }
            }
            else
            {
                _spreadsheetColumns = null;
            }
        }

        /// <summary>
        /// PivotInfo, ColumnDisplayInfo and ColumnOrderInfo have private setters and are created in
        /// the constructor, so ReadXml always loads into the existing instances.
        /// </summary>
        public PivotInformation PivotInfo
        {
            get;
            private set;
        }

        public ColumnDisplayInformation ColumnDisplayInfo
        {
            get;
            private set;
        }

        public ColumnOrderInformation ColumnOrderInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// Replaced only by StoreLastSerialiseInfo; it is written and read as serialisationinfo.
        /// </summary>
        public SerialisationInfo LastSerialiseInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// One member list per axis, columns first and rows second; it is not saved.
        /// </summary>
        public List<List<MemberInfoList>> MembersOnAxes
        {
            get;
            set;
        }

        public List<MemberInfoList> MembersOnColumns
        {
            get
            {
                // Axis 0 is columns and axis 1 is rows. A missing list or too few axes gives null
                // rather than an exception.
                if (MembersOnAxes == null || MembersOnAxes.Count <= 0)
                    return null;
                return MembersOnAxes[0];
            }
        }

        public List<MemberInfoList> MembersOnRows
        {
            get
            {
                if (MembersOnAxes == null || MembersOnAxes.Count <= 1)
                    return null;
                return MembersOnAxes[1];
            }
        }

        public List<MemberInfoList> MembersOnAxis(Axes axis)
        {
            // Any axis other than Columns is treated as rows.
            if (axis != Axes.Columns)
                return MembersOnRows;
            return MembersOnColumns;
        }

        /// <summary>
        /// The number of header rows in the normal layout; with Transpose it becomes the header
        /// width instead.
        /// </summary>
        public int HeaderRowCount { get; set; } = 1;

        /// <summary>
        /// Class that represents an TalmeVio Table
        /// </summary>
        public Table()
        {
            // ReadXml only overwrites values whose elements are present, so these defaults remain
            // for anything a saved file leaves out.
            DisplayWhereArea = true;
            DisplayHeaderArea = true;
            FillFormulaeNextToTable = false;
            LeaveUserFormatting = false;
            AutoFitColumns = true;
            AutoFitRows = false;
            RefreshOnLoad = true;
            RefreshOnDrivingCellChange = true;
            RefreshOnReportLinkChange = true;
            Transpose = false;
            ShiftRows = ShiftCells.NoShift;
            ShiftColumns = ShiftCells.NoShift;
            InsertedValueHandling = InsertedValueHandling.Automatic;
            MergeCells = false;
            UseApostropheInFrontOfStrings = true;
            SerialisationReferenceStyle = ReferenceStyles.A1;
            Layout = MultidimensionalLayouts.Standard;
            DisplayColumns = new List<RowsetColumn>();
            QueryColumns = new List<RowsetColumn>();
            ClientCalculations = new ClientCalculationCollection();
            Sorting = new SortColumnCollection();
            InCellCharts = new InCellChartColumnCollection();
            LastSerialiseInfo = new SerialisationInfo();
            PivotInfo = new PivotInformation();
            ColumnDisplayInfo = new ColumnDisplayInformation();
            ColumnOrderInfo = new ColumnOrderInformation();
            // Created before Guid is assigned below, because the Guid setter writes into it.
            NamedRanges = new LinkedNamedRangeCollection<NamedRangeTypes>();
            Charts = new TableChartCollection();
            Guid = Guid.NewGuid();
            DataEntryOptions = new TableDataEntryOptions();
            // Compact layout starts on rows only; ReadXml replaces this set with the saved axes.
            CompactAxes = new HashSet<Axes>();
            CompactAxes.Add(Axes.Rows);
            // Called last, because it needs ColumnDisplayInfo. With empty DisplayColumns and
            // display info disabled, it leaves SpreadsheetColumns as an empty list rather than
            // null.
            RecalcColumns();
        }

        /// <summary>
        /// Created inline and never replaced; ReadXml reads the relationalDrillInfo element into
        /// this instance.
        /// </summary>
        public RelationalDrillInformation RelationalDrillInfo { get; private set; } = new RelationalDrillInformation();

        #region Relational Drilling Information

        /// <summary>
        /// Settings and runtime state for drilling into a relational tree table: the layout, the
        /// set of drilled keys, and the sheet column positions of the key, depth or parent, and
        /// drilled columns.
        /// </summary>
        public class RelationalDrillInformation : SerialisableObject
        {
            public RelationalDrillInformation()
            {
            }

            public enum RefreshDrillTypes
            {
                None,
                Expand,
                Collapse,
                FromQuery,
                Clear
            }

            public bool AllowDrilling { get; set; }

            /// <summary>
            /// RefreshData, RefreshDrillType and Data are runtime state and are not written by
            /// WriteXml.
            /// </summary>
            public bool RefreshData { get; set; } = true;
            public RefreshDrillTypes RefreshDrillType { get; set; }

            public TreeData Data { get; set; }
            public bool ClearDrillsOnRefresh { get; set; }

            /// <summary>
            /// Keys of drilled rows. ReadXml builds a new set before loading, so earlier keys are
            /// dropped.
            /// </summary>
            public HashSet<string> Drills { get; private set; } = new HashSet<string>();

            public DimensionSlicer.TreeTableLayouts Layout
            {
                get { return _layout; }
                set
                {
                    // Only the depth-column and parent-column layouts are accepted; any other
                    // value throws ArgumentException. This also happens in ReadXml when a saved
                    // layout number maps to another layout.
                    switch (value)
                    {
                        case DimensionSlicer.TreeTableLayouts.DepthColumn:
                        case DimensionSlicer.TreeTableLayouts.ParentColumn:
                            _layout = value;
                            break;
                        default:
                            throw new ArgumentException("Invalid Layout");
                    }
                }
            }
            private DimensionSlicer.TreeTableLayouts _layout = DimensionSlicer.TreeTableLayouts.ParentColumn;
            public bool ShowDrillInfoColumns { get; set; } = true;

            public bool HasKeyColumn { get; set; }
            public bool HasDrilledColumn { get; set; }

            public int KeyColumnIndex
            {
                get
                {
                    // The depth layout puts the key in column 0 only when HasKeyColumn is set, and
                    // otherwise gives -1. The parent layout always has the key at 0.
                    switch (Layout)
                    {
                        // The key column is also the tree structure in the case of a single column layout
                        case DimensionSlicer.TreeTableLayouts.DepthColumn:
                            {
                                return HasKeyColumn ? 0 : -1;
                            }
                        case DimensionSlicer.TreeTableLayouts.ParentColumn:
                            {
                                return 0;
                            }
                        default:
                            return -1;
                    }
                }
            }

            /// <summary>
            /// The column index of the depth column. -1 for this column not being visible
            /// </summary>
            public int DepthColumnIndex
            {
                // Example: the depth layout without a key column gives KeyColumnIndex -1, so the
                // depth column lands at 0; with a key column, it lands at 1.
                get
                {
                    // The depth column only exists for the single column layout
                    return Layout == DimensionSlicer.TreeTableLayouts.DepthColumn ? KeyColumnIndex + 1 : -1;
                }
            }

            /// <summary>
            /// The column index of the parent column. -1 for this column not being visible
            /// </summary>
            public int ParentColumnIndex
            {
                // In the parent layout the key is always at 0, so the parent column is always 1.
                get
                {
                    // The parent column only exists for the parent-child layout
                    return Layout == DimensionSlicer.TreeTableLayouts.ParentColumn ? KeyColumnIndex + 1 : -1;
                }
            }

            public int DrilledColumnIndex
            {
                get
                {
                    // The drilled column is the next column after the depth or parent column.
                    // Parent layout: 1 + 1 = 2. Depth layout without a key: -1 + 1 = 0, then 1.
                    // Without HasDrilledColumn, the result is -1.
                    return HasDrilledColumn ? (Layout == DimensionSlicer.TreeTableLayouts.DepthColumn ? DepthColumnIndex : ParentColumnIndex) + 1 : -1;
                }
            }

            public override void WriteXml(XmlWriter writer)
            {
                // The layout number is written with the invariant culture, matching int.Parse with
                // the invariant culture on read.
                writer.WriteStartElement("relationalDrillInfo");

                // General Options
                writer.WriteAttributeString("layout", ((int)Layout).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("allowDrilling", BoolToString(AllowDrilling));
                writer.WriteAttributeString("clearDrillsOnRefresh", BoolToString(ClearDrillsOnRefresh));
                writer.WriteAttributeString("showDrillInfoColumns", BoolToString(ShowDrillInfoColumns));
                writer.WriteAttributeString("hasKeyColumn", BoolToString(HasKeyColumn));
                writer.WriteAttributeString("hasDrilledColumn", BoolToString(HasDrilledColumn));

                // Drill Map
                Drills.WriteXml(writer, "drills", "key");

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "relationalDrillInfo")
                    throw new Exception("Unexpected Node");

                // Read Attributes
                bool isEmpty = reader.IsEmptyElement;
                // isEmpty was captured first, because moving onto an attribute makes
                // IsEmptyElement false.
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "layout":
                            // Goes through the Layout setter, so an unsupported number throws
                            // ArgumentException, and int.Parse throws FormatException on text that
                            // is not numeric.
                            Layout = (DimensionSlicer.TreeTableLayouts)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                            break;
                        case "allowDrilling":
                            AllowDrilling = IsTrue(reader.Value);
                            break;
                        case "clearDrillsOnRefresh":
                            ClearDrillsOnRefresh = IsTrue(reader.Value);
                            break;
                        case "showDrillInfoColumns":
                            ShowDrillInfoColumns = IsTrue(reader.Value);
                            break;
                        case "hasKeyColumn":
                            HasKeyColumn = IsTrue(reader.Value);
                            break;
                        case "hasDrilledColumn":
                            HasDrilledColumn = IsTrue(reader.Value);
                            break;
                    }
                }

                if (isEmpty)
                {
                    reader.Read();
                    return;
                }

                // Leaves the attribute and walks the children. drills is loaded, other children
                // are skipped, and the closing relationalDrillInfo tag is read past before
                // returning.
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "relationalDrillInfo":
                            {
                                reader.Read();
                                return;
                            }
                        case "drills":
                            {
                                // A fresh set, so keys from an earlier load or from earlier
                                // drilling do not merge with the saved ones.
                                Drills = new HashSet<string>();
                                Drills.ReadXml(reader, "drills", "key");
                                break;
                            }
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            /// <summary>
            /// The runtime tree for the drill view: its columns, all its nodes and the nodes
            /// currently visible. It is not saved.
            /// </summary>
            public class TreeData
            {
                public List<RowsetColumn> Columns { get; set; }
                public List<Row> Nodes { get; set; }
                public List<Row> VisibleNodes { get; set; }
            }
            /// <summary>
            /// One node of the drill tree, holding its key, its data values, and links to its
            /// parent and children.
            /// </summary>
            public class Row : IWriteableTreeViewItem<Row>
            {
                public string KeyAsString
                {
                    get
                    {
                        // Turns Key into text without regard to the current culture. Null gives an
                        // empty string and strings pass through. IFormattable values such as
                        // numbers and dates use the invariant culture, so 1234.5 gives "1234.5"
                        // even where a comma is the decimal mark. Anything else uses ToString.
                        if (Key == null)
                            return "";
                        var stringKey = Key as string;
                        if (stringKey != null)
                            return stringKey;
                        var key = Key as IFormattable;
                        if (key != null)
                            return key.ToString(null, CultureInfo.InvariantCulture);
                        else
                            return Key.ToString();
                    }
                }
                public object Key;
                public object[] Data;

                private List<Row> _children;
                public List<Row> Children
                {
                    get
                    {
                        // The child list is created on first access, so Children never returns
                        // null.
                        if (_children == null)
                            _children = new List<Row>();

                        return _children;
                    }
                }

                public Row Parent { get; set; }
                public bool? IsChecked { get; set; }

                public bool IsExpanded { get; set; }

                public int Depth { get; set; }

                #region IWriteableTreeViewItem Implementation
                /// <summary>
                /// The explicit interface members hand out the same Children list and Parent, so
                /// edits made through the interface change this node.
                /// </summary>
                IList<Row> IWriteableTreeViewItem<Row>.Children
                {
                    get { return Children; }
                }

                IEnumerable<ITreeViewItem> ITreeViewItem.Children
                {
                    get { return Children; }
                }

                ITreeViewItem ITreeViewItem.Parent
                {
                    get { return Parent; }
                }
                #endregion
            }
        }
        #endregion

        #region Location

        /// <summary>
        /// _position caches the top-left of the last Location, so Position still works when the
        /// range is cleared or becomes invalid.
        /// </summary>
        private Range _location;
        private Point _position;

        public Range Location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
                if (_location != null)
                {
                    // Assigning a null Location keeps the position cached before.
                    _position = _location.Location;
                }
            }
        }

        public Point Position
        {
            get
            {
                // A valid range gives its current top-left; otherwise the cached point is used,
                // which the setter and CheckRangeMove keep up to date.
                if (Location == null || !Location.IsValid)
                    return _position;

                return Location.Location;
            }
            set
            {
                // Only the cached point changes; while Location is valid, the getter keeps
                // returning the range's position.
                _position = value;
            }
        }
        #endregion

        #region Derived Properties

        /// <summary>
        /// The number of blank rows left between the where area and the table; the where area
        /// itself is two columns wide, a label column and a member column.
        /// </summary>
        private const int RowsBetweenWhereAndTable = 2;
        private const int WhereClauseWidth = 2;
        /// <summary>
        /// Written into every saved table. ReadXml treats a file without drillVersion as version 1,
        /// and UpdateDrillVersion then adjusts its drilling flags.
        /// </summary>
        private const int CurrentDrillVersion = 2;

        public bool HasBeenExecuted { get; set; }

        public Point TablePosition
        {
            get
            {
                // The table starts below the where area and the gap. Example: Position (3, 5) with
                // four where clauses gives (3, 5 + 4 + 2) = (3, 11); with the where area hidden,
                // it stays at (3, 5).
                Point p = Position;
                if (!WhereAreaVisible)
                    return p;
                else
                    return new Point(p.X, p.Y + WhereClauseHeight + RowsBetweenWhereAndTable);
            }
        }

        public int HeaderHeight
        {
            get
            {
                if (!DisplayHeaderArea)
                    return 0;
                // Without transpose, the header is HeaderRowCount rows tall and one column per
                // spreadsheet column wide; transposing swaps the two. With 6 columns and 1 header
                // row, the transposed header is 1 wide and 6 tall.
                return Transpose ? SpreadsheetColumnCount : HeaderRowCount;
            }
        }

        public int HeaderWidth
        {
            get
            {
                if (!DisplayHeaderArea)
                    return 0;
                return Transpose ? HeaderRowCount : SpreadsheetColumnCount;
            }
        }

        public int DataHeight
        {
            get
            {
                // A transposed table puts each spreadsheet column on a row and each data record in
                // a column, so 6 columns and 100 records give a data block 100 wide and 6 tall.
                return Transpose ? SpreadsheetColumnCount : SpreadsheetDataCount;
            }
        }

        public int DataWidth
        {
            get
            {
                return Transpose ? SpreadsheetDataCount : SpreadsheetColumnCount;
            }
        }

        #endregion

        /// <summary>
        /// Same as CheckRangeMove(false): refreshes the cached position and keeps the range.
        /// </summary>
        public void CheckRangeMove()
        {
            CheckRangeMove(false);
        }
        /// <summary>
        /// Copies the range's current top-left into the cached position so it survives if the range
        /// later goes away, and optionally detaches the range. When the range is invalid, the
        /// cached position is left as it was.
        /// </summary>
        public void CheckRangeMove(bool ClearLocationRange)
        {
            if (Location != null)
            {
                if (Location.IsValid)
                {
                    Point p = Location.Location;

                    // p was read before this point, and assigning null leaves _position alone, so
                    // clearing the range here does not lose the position.
                    if (ClearLocationRange)
                        Location = null;

                    if (_position != p)
                    {
                        _position = p;
                    }
                }
                else
                {
                    if (ClearLocationRange)
                        Location = null;
                }
            }
        }


        #region Display Scheme

        /// <summary>
        /// When this is false, HeaderWidth and HeaderHeight are 0 and HeaderArea is empty.
        /// </summary>
        public bool DisplayHeaderArea
        {
            get;
            set;
        }

        public bool DisplayWhereArea
        {
            get;
            set;
        }

        public bool WhereAreaVisible
        {
            // The where area appears only when it is switched on, a query exists and that query
            // has at least one where clause.
            get { return DisplayWhereArea && Query != null && Query.WhereClauseCount > 0; }
        }

        int WhereClauseHeight
        {
            get
            {
                // One sheet row per where clause.
                if (!WhereAreaVisible)
                    return 0;
                return Query.WhereClauseCount;
            }
        }

        public IEnumerable<Rectangle> Areas
        {
            get
            {
                // Yields only non-empty rectangles; Intersects tests points against these.
                if (WhereArea != Rectangle.Empty)
                    yield return WhereArea;

                if (TableArea != Rectangle.Empty)
                    yield return TableArea;
            }
        }

        public Rectangle WhereArea
        {
            get
            {
                if (WhereAreaVisible)
                {
                    Point p = Position;
                    // If using business templates and have spacer columns we need one extra column in the WHERE area
                    // to accommodate them
                    int width = HasBusinessTableTemplate && BusinessTableTemplate.SpacerColumns ? WhereClauseWidth + 1 : WhereClauseWidth;
                    return new Rectangle(p.X, p.Y, width, WhereClauseHeight);
                }
                return Rectangle.Empty;
            }
        }

        public Rectangle WhereLabelArea
        {
            get
            {
                if (WhereAreaVisible)
                {
                    Point p = Position;
                    // The label part is always one column wide, at the left edge of the where
                    // area.
                    return new Rectangle(p.X, p.Y, 1, WhereClauseHeight);
                }
                return Rectangle.Empty;
            }
        }

        public Rectangle WhereMemberArea
        {
            get
            {
                if (WhereAreaVisible)
                {
                    Point p = Position;
                    // If using business templates and have spacer columns we need one extra column in the member area
                    int width = HasBusinessTableTemplate && BusinessTableTemplate.SpacerColumns ? 2 : 1;
                    // The members start one column to the right of the labels.
                    return new Rectangle(p.X + 1, p.Y, width, WhereClauseHeight);
                }
                return Rectangle.Empty;
            }
        }

        public Rectangle TableArea
        {
            get
            {
                Point p = TablePosition;
                // Not transposed: DataWidth wide, and header plus data rows tall. Transposed:
                // header plus data columns wide, and DataHeight tall. Example: 6 columns, 100
                // records and 1 header row give 6 by 101, or 101 by 6 when transposed. A hidden
                // header adds nothing, because HeaderWidth and HeaderHeight are then 0.
                return Transpose ? new Rectangle(p.X, p.Y, HeaderWidth + DataWidth, DataHeight) : new Rectangle(p.X, p.Y, DataWidth, HeaderHeight + DataHeight);
            }
        }

        public Rectangle HeaderArea
        {
            get
            {
                if (DisplayHeaderArea)
                {
                    Point p = TablePosition;
                    return new Rectangle(p.X, p.Y, HeaderWidth, HeaderHeight);
                }
                return Rectangle.Empty;
            }
        }

        public Rectangle DataArea
        {
            get
            {
                Point p = TablePosition;
                // The data sits below the header rows, or to the right of the header columns when
                // transposed.
                return Transpose ? new Rectangle(p.X + HeaderWidth, p.Y, DataWidth, DataHeight) : new Rectangle(p.X, p.Y + HeaderHeight, DataWidth, DataHeight);
            }
        }

        public Point FillFormulaeOrigin
        {
            get
            {
                Rectangle r = DataArea;

                // The cell just right of the data area, on its top row.
                return new Point(r.X + r.Width, r.Y);
            }
        }


        #endregion

        #region Serialisation

        /// <summary>
        /// True when the point lies inside the where area or the table area.
        /// </summary>
        public bool Intersects(Point p)
        {
            foreach (Rectangle r in Areas)
                if (r.Contains(p))
                    return true;

            return false;
        }

        public SerialisationInfo GetSerialiseInfo()
        {
            SerialisationInfo s = new SerialisationInfo();
            Point p = Position;
            Rectangle r = WhereArea;
            // Both rectangles are stored relative to Position, so moving the table does not change
            // them. For example, Position (3, 5) with TableArea at (3, 11) gives an offset of (0,
            // 6).
            s.FilterArea = new Rectangle(r.X - p.X, r.Y - p.Y, r.Width, r.Height);
            r = TableArea;
            s.DataOuterArea = new Rectangle(r.X - p.X, r.Y - p.Y, r.Width, r.Height);
            // Stamped with the current UTC time.
            s.Date = DateTimeOffset.UtcNow;
            return s;
        }
        #endregion

        /// <summary>
        /// Stores the current table metrics as last serialise info.
        /// </summary>
        public void StoreLastSerialiseInfo()
        {
            // Replaces the stored info with a fresh snapshot; WriteXml writes whatever is stored
            // here.
            LastSerialiseInfo = GetSerialiseInfo();
        }

        #region Client Calculations
        /// <summary>
        /// Points outside TableArea give false. For a point inside, the column index is found and
        /// the calculation whose Guid string equals that column's FieldName is returned.
        /// </summary>
        public bool TryGetCalculation(Point p, out ClientCalculation calc)
        {
            if (TableArea.Contains(p))
            {
                // Assumes SpreadsheetColumns is filled; the column index follows the table's
                // orientation.
                var col = SpreadsheetColumns[GetColumnIndex(p)];
                // Relies on calculated columns using the calculation's Guid.ToString() as their
                // field name; a regular column finds no match.
                calc = ClientCalculations.FirstOrDefault(c => c.Guid.ToString() == col.FieldName);
            }
            else
                calc = null;

            return calc != null;
        }

        #endregion

        #region Axis Utilities

        /// <summary>
        /// A rowset column produced by a client calculation, carrying that calculation's Guid;
        /// Clone keeps the Guid.
        /// </summary>
        public class CalculatedRowsetColumn : RowsetColumn
        {
            public Guid CalculationGuid { get; set; }

            public CalculatedRowsetColumn(Guid guid, int index, string field, string caption, DataTypes dataType) : base(index, field, caption, dataType, 0)
            {
                CalculationGuid = guid;
            }

            public override RowsetColumn Clone()
            {
                return new CalculatedRowsetColumn(CalculationGuid, Index, FieldName, Caption, DataType);
            }
        }

        public class SpacerRowsetColumn : RowsetColumn
        {
            /// <summary>
            /// Each spacer gets a new GUID string as its field name, so spacers get distinct field
            /// names.
            /// </summary>
            public SpacerRowsetColumn(int index) : this(index, Guid.NewGuid().ToString())
            {

            }
            public SpacerRowsetColumn(int index, string field) : base(index, field, null, DataTypes.Other, 0)
            {
            }

            public override RowsetColumn Clone()
            {
                // The clone keeps the same field name, so it still matches its original by name.
                return new SpacerRowsetColumn(Index, FieldName);
            }
        }

        public class InCellChartRowsetColumn : RowsetColumn
        {
            public RowsetColumn BasedOn { get; private set; }

            public InCellChartRowsetColumn(int index, string field, string caption, RowsetColumn basedOn) : base(index, field, caption, DataTypes.Other, 0)
            {
                BasedOn = basedOn;
            }

            public override RowsetColumn Clone()
            {
                // The clone refers to the same BasedOn column object.
                return new InCellChartRowsetColumn(Index, FieldName, Caption, BasedOn);
            }
        }

        /// <summary>
        /// Returns the index of the column displayed at a cell in the sheet
        /// </summary>
        /// <param name="pt">The cell location on the sheet</param>
        /// <returns>The column index associated with the cell</returns>
        public int GetColumnIndex(Point pt)
        {
            // The header and data areas share the same column coordinate in both orientations, so
            // either origin gives the same index. Example, not transposed: TablePosition (3, 11)
            // and cell (5, 20) give column 2. No bounds check is made.
            var area = DisplayHeaderArea ? HeaderArea : DataArea;
            return Transpose ? pt.Y - area.Y : pt.X - area.X;
        }

        /// <summary>
        /// Returns the RowsetColumn associated with the being displayed at the given point.
        /// </summary>
        /// <param name="p">The location on the sheet.</param>
        /// <returns>The RowsetColumn associated with the report column.</returns>
        public RowsetColumn GetColumn(Point p)
        {
            int Offset = GetColumnIndex(p);
            // An index outside SpreadsheetColumns throws ArgumentOutOfRangeException, and a null
            // list throws NullReferenceException.
            return SpreadsheetColumns[Offset];
        }

        /// <summary>
        /// Returns the index of the data row for a cell in the sheet.
        /// </summary>
        /// <param name="pt">The row location on the sheet</param>
        /// <returns>The data row index associated with the cell</returns>
        public int GetRowIndex(Point pt)
        {
            var area = DataArea;
            // Measured from the first data row, so header cells give negative numbers. Example:
            // TablePosition (3, 11), one header row and cell (5, 14) give row 14 - 12 = 2.
            return Transpose ? pt.X - area.X : pt.Y - area.Y;
        }

        public Rectangle GetColumnArea(int index, bool includeHeader, bool includeData)
        {
            Rectangle r;
            // Picks the whole table, only the header or only the data; with neither flag set,
            // there is no area.
            if (includeHeader & includeData)
                r = TableArea;
            else
            {
                if (includeHeader)
                    r = HeaderArea;
                else if (includeData)
                    r = DataArea;
                else
                    return Rectangle.Empty;
            }

            // Cuts a strip one column wide, or one row tall when transposed. Example: DataArea (3,
            // 12, 6, 100), index 2 and data only give (5, 12, 1, 100).
            return Transpose
                ? new Rectangle(r.X, r.Y + index, r.Width, 1)
                : new Rectangle(r.X + index, r.Y, 1, r.Height);
        }

        public Rectangle GetDataArea(int index)
        {
            var r = DataArea;
            // One record: a full-width row normally, or a single column when transposed. Example:
            // DataArea (3, 12, 6, 100) with index 4 gives (3, 16, 6, 1).
            return Transpose
                ? new Rectangle(r.X + index, r.Y, 1, r.Height)
                : new Rectangle(r.X, r.Y + index, r.Width, 1);
        }

        #endregion

        #region Clone Utilities

        public List<Range> GetDrivingRanges()
        {
            List<Range> ranges;
            // Without a query there are no driving ranges from it, though the template's ranges
            // are still added below.
            if (Query == null)
            {
                ranges = new List<Range>();
            }
            else if (Query.SupportsCustomQueryText && HasCustomQueryText)
            {
                // Custom query text takes over from the query, so the query's own driving ranges
                // are not used; only text held in a range adds that range.
                ranges = new List<Range>();

                // Query text may be specified in a range
                if (CustomQueryText is StringRangeVariable)
                {
                    ranges.Add((CustomQueryText as StringRangeVariable).Range);
                }
            }
            else
            {
                ranges = Query.GetDrivingRanges();
            }

            if (HasBusinessTableTemplate)
            {
                // The business table template's ranges are appended whichever branch produced the
                // list.
                ranges.AddRange(GetBusinessTableTemplateDrivingRanges());
            }

            return ranges;
        }


        public IEnumerable<IVariable> GetBusinessTableTemplateVariables()
        {
            if (!HasBusinessTableTemplate)
            {
                // An empty sequence rather than null, so callers can enumerate it without checks.
                return Enumerable.Empty<IVariable>();
            }

            return BusinessTableTemplate.GetVariables();
        }

        public IEnumerable<Range> GetBusinessTableTemplateDrivingRanges()
        {
            if (!HasBusinessTableTemplate)
                return Enumerable.Empty<Range>();

            // Report is null unless the query is a Report.
            return BusinessTableTemplate.GetDrivingRanges(Report);
        }

        /// <summary>
        /// Clones the current Table
        /// </summary>
        /// <returns>The clone</returns>
        public Table Clone(DataEngine de, Workbook book)
        {
            // CreateNew is virtual, so subclasses clone into their own type.
            Table t = CreateNew();

            using (new UnknownElementReader(book.ReadCustomXml)) // Force the reading of unknown elements to use the workbook method
            {
                // The copy is made by setting the new table's Xml from this table's, inside a
                // scope that routes unknown elements to the workbook's reader.
                t.Xml = Xml;
            }

            // The clone's query is reconnected through the workbook, and then the data engine
            // rebuilds either its report or its plain query.
            book.UpdateConnection(t.Query);

            // Rebuild the report inside the query
            if (t.Report != null)
            {
                de.RebuildReport(t.Report);
            }
            // Or just the query itself
            else if (t.Query != null)
            {
                de.RebuildQuery(t.Query);
            }

            return t;
        }

        protected virtual Table CreateNew()
        {
            return new Table();
        }
        #endregion

        public override string ToString()
        {
            // Same as Caption: the title, or "Table at" followed by the position.
            return Caption;
        }

        #region XML Serialisation

        protected virtual string TableType
        {
            // Written as the type attribute of the table element; ReadXml does not read it back.
            get { return "standard"; }
        }

        protected virtual void WriteCustomXml(XmlWriter writer)
        {

        }

        /// <summary>
        /// Keeps the unknown element only when it is a variable named customquerytext; the cast
        /// then throws InvalidCastException if that variable is not a string variable. Overrides
        /// must move the reader past the element, because ReadXml's loop calls this for each
        /// unrecognised child and only the handler advances the reader.
        /// </summary>
        protected virtual void ReadCustomXml(XmlReader reader)
        {
            IVariable var = ReadUnknownElement(reader) as IVariable;

            if (var != null && var.Name == "customquerytext")
            {
                CustomQueryText = (IVariable<string>)var;
            }
        }

        /// <summary>
        /// Serialises the current TalmeVio table
        /// </summary>
        /// <param name="writer">The XmlWriter object to write to</param>
        public override void WriteXml(XmlWriter writer)
        {
            // Attributes carry the identity, size and position. sscolcount comes from
            // SpreadsheetColumnCount, so it is the live column count whenever columns exist.
            writer.WriteStartElement("table");
            writer.WriteAttributeString("type", TableType);
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("hdrrowcount", HeaderRowCount.ToString());
            writer.WriteAttributeString("sscolcount", SpreadsheetColumnCount.ToString());
            writer.WriteAttributeString("ssdatacount", SpreadsheetDataCount.ToString());
            // Position falls back to the cached point when the range is gone, so a saved table
            // always has x and y.
            writer.WriteAttributeString("x", Position.X.ToString());
            writer.WriteAttributeString("y", Position.Y.ToString());

            // Always the current version, so files saved here are not altered by
            // UpdateDrillVersion when loaded.
            writer.WriteAttributeString("drillVersion", CurrentDrillVersion.ToString());

            // Simple settings become child elements. ReadXml matches them by name, so their order
            // here only affects the file layout.
            writer.WriteElementString("title", Title);
            writer.WriteElementString("displaywhere", BoolToString(DisplayWhereArea));
            writer.WriteElementString("displayheader", BoolToString(DisplayHeaderArea));
            writer.WriteElementString("fillformulae", BoolToString(FillFormulaeNextToTable));
            writer.WriteElementString("leaveformatting", BoolToString(LeaveUserFormatting));
            writer.WriteElementString("autofitcolumns", BoolToString(AutoFitColumns));
            writer.WriteElementString("autofitrows", BoolToString(AutoFitRows));
            writer.WriteElementString("shiftcolumns", ((int)ShiftColumns).ToString());
            writer.WriteElementString("shiftrows", ((int)ShiftRows).ToString());
            writer.WriteElementString("insertedvaluehandling", ((int)InsertedValueHandling).ToString());
            writer.WriteElementString("mergecells", BoolToString(MergeCells));
            writer.WriteElementString("refreshonload", BoolToString(RefreshOnLoad));
            writer.WriteElementString("refreshoncellchange", BoolToString(RefreshOnDrivingCellChange));
            writer.WriteElementString("refreshonreportlinkchange", BoolToString(RefreshOnReportLinkChange));
            writer.WriteElementString("transpose", BoolToString(Transpose));
            writer.WriteElementString("automergeoverflowingtext", BoolToString(AutomergeOverflowingText));
            writer.WriteElementString("allowdrilling", BoolToString(AllowDrilling));
            writer.WriteElementString("drillindicator", BoolToString(ShowDrillIndicator));
            writer.WriteElementString("indentdrilled", BoolToString(IndentDrilledMembers));
            writer.WriteElementString("indentspaces", IndentSpaces.ToString());
            RelationalDrillInfo.WriteXml(writer);
            writer.WriteElementString("useformatsheetrowheights", BoolToString(UseFormatSheetRowHeights));
            writer.WriteElementString("useapos", BoolToString(UseApostropheInFrontOfStrings));
            writer.WriteElementString("serrefstyle", ((int)SerialisationReferenceStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("enabledataentry", BoolToString(EnableDataEntry));

            // The customquerytext element is present only when text is set; on load it reaches
            // ReadCustomXml through the default branch.
            if (HasCustomQueryText)
            {
                CustomQueryText.WriteXml(writer, "customquerytext");
            }

            // Saved Table Query for Data Source
            TableQueryExtensions.WriteTableQuery(writer, Query);

            ClientCalculations.WriteXml(writer);
            // Writes nothing at all when no sort columns are set.
            Sorting.WriteXml(writer);
            InCellCharts.WriteXml(writer);
            LastSerialiseInfo.WriteXml(writer);
            PivotInfo.WriteXml(writer);
            ColumnDisplayInfo.WriteXml(writer);
            ColumnOrderInfo.WriteXml(writer);
            NamedRanges.WriteXml(writer);
            Charts.WriteXml(writer);
            if (BusinessTableTemplate != null)
                BusinessTableTemplate.WriteXml(writer);
            DataEntryOptions.WriteXml(writer);
            writer.WriteElementString("layout", ((int)Layout).ToString());

            // Each axis is stored as its invariant-culture number and read back with int.Parse in
            // ReadXml.
            CompactAxes.WriteXml(writer, "compactAxes", "axis", (ax) => ((int)ax).ToString(CultureInfo.InvariantCulture));

            // A hook for subclasses, written last inside the table element.
            WriteCustomXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Deserialises an TalmeVio table
        /// </summary>
        /// <param name="reader">The XmlReader to read from</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "table")
                throw new Exception("Unextablepected Node");

            // Captured before the attribute loop, because IsEmptyElement reads false on an
            // attribute.
            bool isEmpty = reader.IsEmptyElement;
            // A missing x or y gives -1 in that coordinate.
            int x = -1;
            int y = -1;
            // Files without drillVersion count as version 1, the version that UpdateDrillVersion
            // upgrades.
            int drillVersion = 1;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        {
                            Guid = new Guid(reader.Value);
                            break;
                        }
                    case "hdrrowcount":
                        HeaderRowCount = Convert.ToInt32(reader.Value);
                        break;
                    case "sscolcount":
                    // datawidth and dataheight are accepted as other names for the same two
                    // counts.
                    case "datawidth":
                        _spreadsheetColumnCount = Convert.ToInt32(reader.Value);
                        break;
                    case "ssdatacount":
                    case "dataheight":
                        SpreadsheetDataCount = Convert.ToInt32(reader.Value);
                        break;
                    case "x":
                        x = Convert.ToInt32(reader.Value);
                        break;
                    case "y":
                        y = Convert.ToInt32(reader.Value);
                        break;
                    case "drillVersion":
                        drillVersion = Convert.ToInt32(reader.Value);
                        break;
                }
            }
            // Goes through the Position setter, which sets only the cached point; Location is not
            // touched.
            Position = new Point(x, y);

            if (isEmpty)
            {
                reader.Read();
                // An empty table element returns before UpdateDrillVersion runs.
                return;
            }
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "table":
                        {
                            // Runs at the closing tag because it depends on Query, which may
                            // appear anywhere among the children.
                            UpdateDrillVersion(drillVersion);

                            reader.Read();
                            return;
                        }
                    case "title":
                        // ReadElementContentAsString reads the text and moves past the end tag, so
                        // no extra Read is needed. Each case must advance in this way, or the loop
                        // would revisit the same node.
                        Title = reader.ReadElementContentAsString();
                        break;
                    case "displaywhere":
                        DisplayWhereArea = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "displayheader":
                        DisplayHeaderArea = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "fillformulae":
                        FillFormulaeNextToTable = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "leaveformatting":
                        LeaveUserFormatting = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "autofitcolumns":
                        AutoFitColumns = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "autofitrows":
                        AutoFitRows = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "shiftcolumns":
                        // The enum is rebuilt from its saved number; Convert.ToInt32 throws
                        // FormatException on other text.
                        ShiftColumns = (ShiftCells)Convert.ToInt32(reader.ReadElementContentAsString());
                        break;
                    case "shiftrows":
                        ShiftRows = (ShiftCells)Convert.ToInt32(reader.ReadElementContentAsString());
                        break;
                    case "insertedvaluehandling":
                        InsertedValueHandling = (InsertedValueHandling)Convert.ToInt32(reader.ReadElementContentAsString());
                        break;
                    case "mergecells":
                        MergeCells = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "refreshonload":
                        RefreshOnLoad = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "refreshoncellchange":
                        RefreshOnDrivingCellChange = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "refreshonreportlinkchange":
                        RefreshOnReportLinkChange = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "transpose":
                        Transpose = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "automergeoverflowingtext":
                        AutomergeOverflowingText = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "allowdrilling":
                        AllowDrilling = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "drillindicator":
                        ShowDrillIndicator = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "indentdrilled":
                        IndentDrilledMembers = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "indentspaces":
                        // ReadElementContentAsInt throws when the content is not an integer.
                        IndentSpaces = reader.ReadElementContentAsInt();
                        break;
                    case "relationalDrillInfo":
                        RelationalDrillInfo.ReadXml(reader);
                        break;
                    case "useapos":
                        UseApostropheInFrontOfStrings = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "enabledataentry":
                        EnableDataEntry = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "serrefstyle":
                        SerialisationReferenceStyle = (ReferenceStyles)reader.ReadElementContentAsInt();
                        break;
                    case "tablequery":
                        // Replaces any existing query with the one built from the element.
                        Query = TableQueryExtensions.ReadTableQuery(reader);
                        break;
                    case "clientcalculations":
                        ClientCalculations.ReadXml(reader);
                        break;
                    case "tabledataentryoptions":
                        DataEntryOptions.ReadXml(reader);
                        break;
                    case "sortcolumns":
                        Sorting.ReadXml(reader);
                        break;
                    case "incellchartcolumns":
                        InCellCharts.ReadXml(reader);
                        break;
                    case "serialisationinfo":
                        LastSerialiseInfo.ReadXml(reader);
                        break;
                    case "pivotinfo":
                        PivotInfo.ReadXml(reader);
                        break;
                    case "coldispinfo":
                        ColumnDisplayInfo.ReadXml(reader);
                        break;
                    case "colorderinfo":
                        ColumnOrderInfo.ReadXml(reader);
                        break;
                    case "linkednamedranges":
                        NamedRanges.ReadXml(reader);
                        break;
                    case "tablecharts":
                        Charts.ReadXml(reader);
                        break;
                    case "businesstabletemplate":
                        // A new template is created for each element, so a loaded table has a
                        // template only when its file contains one.
                        BusinessTableTemplate = new BusinessTableTemplate();
                        BusinessTableTemplate.ReadXml(reader);
                        break;
                    case "layout":
                        Layout = (MultidimensionalLayouts)reader.ReadElementContentAsInt();
                        break;
                    case "compactAxes":
                        // Parses each saved axis number back into Axes with the invariant culture.
                        CompactAxes.ReadXml(reader, "compactAxes", "axis", (string s) => (Axes)int.Parse(s, CultureInfo.InvariantCulture));
                        break;
                    case "useformatsheetrowheights":
                        UseFormatSheetRowHeights = IsTrue(reader.ReadElementContentAsString());
                        break;
                    default:
                        {
                            // Everything else goes to the overridable ReadCustomXml, which must
                            // consume the element.
                            ReadCustomXml(reader);
                            break;
                        }
                }
            }
        }

        void UpdateDrillVersion(int drillVersion)
        {
            // Only version 1 files are adjusted, and tabular reports are left alone. A joined
            // query keeps AllowDrilling but loses indenting and the drill indicator; any other
            // query, or none, also has AllowDrilling switched off.
            if (drillVersion == 1 && !(Query is TabularReport))
            {
                if (Query is JoinedQuery)
                {
                    IndentDrilledMembers = ShowDrillIndicator = false;
                }
                else
                {
                    AllowDrilling = IndentDrilledMembers = ShowDrillIndicator = false;
                }
            }
        }
        #endregion

        #region Caption
        /// <summary>
        /// Return true if the user defined title is not NULL or empty
        /// </summary>
        public bool HasUserDefinedCaption
        {
            get
            {
                return !string.IsNullOrEmpty(Title);
            }
        }

        /// <summary>
        /// Returns the user defined title or the position for a caption if title is not defined.
        /// </summary>
        public string Caption
        {
            get
            {
                string r;
                // Without a title, a valid range gives its address; otherwise the caption uses the
                // column letter and a 1-based row, so Position.Y 4 gives row 5.
                if (string.IsNullOrEmpty(Title))
                {
                    if (Location != null && Location.IsValid)
                        r = Location.GetAddress(true, true, true);
                    else
                        r = SpreadsheetCommon.ColumnLetter(Position.X) + (Position.Y + 1).ToString();
                    return "Table at " + r;
                }
                else
                    return Title;
            }
        }
        #endregion

        #region ILinkedReport Implementation

        /// <summary>
        /// Controls whether the table is driven by an TalmeVio report, and which one
        /// </summary>
        public Report Report
        {
            get
            {
                // Null whenever the query is not a Report.
                return Query as Report;
            }
            set
            {
                // Setting Report replaces the whole query, and setting null clears it.
                Query = value;
            }
        }

        /// <summary>
        /// The unique names of the real members (not totals or calculations) of one dimension on the
        /// column or row axis; other axes and missing dimensions give none.
        /// </summary>
        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            // This is an iterator, so nothing is checked until enumeration starts. Axes other than
            // columns and rows, a missing member list and an out-of-range dimension all give an
            // empty sequence.
            if (axis != Axes.Columns && axis != Axes.Rows)
                yield break;

            var dims = MembersOnAxis(axis);
            if (dims == null || Dimension < 0 || Dimension >= dims.Count)
                yield break;

            foreach (MemberInfo r in dims[Dimension])
            {
                if (r.MemberType == MemberInfo.MemberTypes.Member)
                    yield return r.UniqueName;
            }
        }

        public IEnumerable<ILinkedReport> ChildLinkedReports
        {
            get
            {
                // if returning a joined query, return all the child objects of interest
                if (Query is JoinedQuery)
                {
                    // Each sub-query that is a Report is wrapped in a new Grid carrying the
                    // sub-query's Guid and alias, so each enumeration creates fresh objects.
                    var queries = (Query as JoinedQuery).Queries;

                    foreach (var q in queries)
                    {
                        if (q.Query is Report)
                        {
                            yield return new Grid()
                            {
                                Guid = q.Guid,
                                Report = q.Query as Report,
                                Name = q.Alias,
                            };
                        }
                    }
                }

                // Add any slicers that are being used on the data entry tables columns
                if (EnableDataEntry)
                {
                    // Slicers from data entry columns restricted by slicer are added, after any
                    // joined sub-queries, only while data entry is enabled.
                    foreach (var col in DataEntryOptions.ColumnSettings)
                    {
                        if (col.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer)
                        {
                            yield return col.Slicer;
                        }
                    }
                }
            }
        }
        #endregion

        #region IDataSourcedObject Implementation
        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects
        {
            get
            {
                // if returning a joined query, return all the child objects of interest
                if (Query is JoinedQuery)
                {
                    var queries = (Query as JoinedQuery).Queries;

                    foreach (var q in queries)
                    {
                        // Unlike ChildLinkedReports, every sub-query is wrapped here, as a new
                        // Table whose Guid, query and title come from the sub-query. The
                        // DataSourceType assignment only passes the setter's check.
                        yield return new Table()
                        {
                            Guid = q.Guid,
                            DataSourceType = DataSourceTypes.TableQuery,
                            Query = q.Query,
                            Title = q.Alias,
                        };
                    }
                }

                // Add any slicers that are being used on the data entry tables columns
                if (EnableDataEntry)
                {
                    foreach (var col in DataEntryOptions.ColumnSettings)
                    {
                        if (col.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer)
                        {
                            yield return col.Slicer;
                        }
                    }
                }
            }
        }

        public DataSourceTypes DataSourceType
        {
            get
            {
                // Derived purely from Query: a Report means Cube, and anything else, including
                // null, means TableQuery.
                if (Report != null)
                {
                    return DataSourceTypes.Cube;
                }
                else
                {
                    return DataSourceTypes.TableQuery;
                }
            }
            set
            {
                // The setter stores nothing. Cube and TableQuery are accepted and ignored, and any
                // other value throws ArgumentException.
                switch (value)
                {
                    case DataSourceTypes.Cube:
                    case DataSourceTypes.TableQuery:
                        {
                            return;
                        }
                }

                throw new ArgumentException("Invalid DataSourceType:" + value.ToString());
            }
        }

        /// <summary>
        /// A table is sourced from its query, never from a sheet range.
        /// </summary>
        Range IDataSourcedObject.DataRange { get => null; set { if (value != null) throw new ArgumentException("A table has no data range"); } }
        /// <summary>
        /// Fixed values; assignments are ignored.
        /// </summary>
        bool IDataSourcedObject.DataRangeHasHeaders { get => false; set { } }
        bool IDataSourcedObject.DataRangeReadHiddenCells { get => false; set { } }
        #endregion

        #region Data Entry
        /// <summary>
        /// Turns a template variable into a named query parameter whose single or multi form
        /// matches multiValue. A StringVariable is renamed in place, range variables are wrapped
        /// into a multi-select or single-select form when needed, and dimension slicer variables
        /// are converted by CheckDimensionSlicerVariableType. Any other type gives null.
        /// </summary>
        public static Data.Relational.Parameter CreateParameter(string name, IVariable templateVariable, Data.Relational.Parameter.MultiValueTypes multiValue)
        {
            // Any MultiValueTypes value other than None asks for a multi-value variable.
            bool isMultiValue = multiValue != Data.Relational.Parameter.MultiValueTypes.None;

            // Check if it is a StringVariable
            if (templateVariable as StringVariable != null)
            {
                StringVariable param = templateVariable as StringVariable;
                param.Name = name;
                return new Data.Relational.Parameter(param) { MultiValue = multiValue };
            }

            // Check if it is a StringRangeVariable
            if (templateVariable as StringRangeVariable != null)
            {
                StringRangeVariable param = templateVariable as StringRangeVariable;
                // A single range variable is wrapped as multi-select only when that is wanted;
                // otherwise the template itself is renamed.
                IVariable variable = isMultiValue ? (IVariable)RangeVariable.CreateMultiSelectVariable<string>(param) : param;
                variable.Name = name;
                return new Data.Relational.Parameter(variable) { MultiValue = multiValue };
            }

            // Check if it is a StringRangeVariableArray
            if (templateVariable as StringRangeVariableArray != null)
            {
                StringRangeVariableArray param = templateVariable as StringRangeVariableArray;
                // The reverse of the case above: an array variable is kept for multi-value use and
                // wrapped as single-select otherwise.
                IVariable variable = isMultiValue ? param : (IVariable)RangeVariable.CreateSingleSelectVariable<string>(param);
                variable.Name = name;
                return new Data.Relational.Parameter(variable) { MultiValue = multiValue };
            }

            // Check if it is a DimensionSlicerVariable
            if (templateVariable as DimensionSlicerVariable != null)
            {
                var dsv = templateVariable as DimensionSlicerVariable;
                CheckDimensionSlicerVariableType(ref dsv, isMultiValue);

                if (dsv != null)
                {
                    dsv.Name = name;
                    return new Data.Relational.Parameter(dsv) { MultiValue = multiValue };
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the variable, through ref, with one whose single or multi form fits. The
        /// generic type is tested at run time against a fixed list, and a slicer of any other
        /// element type is left unchanged. Array types resolve to the T[] overload below, because
        /// it is the more specific match.
        /// </summary>
        static void CheckDimensionSlicerVariableType(ref DimensionSlicerVariable variable, bool shouldBeMultiValue)
        {
            // Convert the type of object to make sure it is the correct type
            if (variable is DimensionSlicerVariable<string>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<string>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<int>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<int>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<Double>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<Double>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<DateTime>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<DateTime>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<bool>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<bool>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<int?>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<int?>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<Double?>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<Double?>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<DateTime?>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<DateTime?>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<bool?>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<bool?>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<string[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<string[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<int[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<int[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<Double[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<Double[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<DateTime[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<DateTime[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<bool[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<bool[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<int?[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<int?[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<Double?[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<Double?[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<DateTime?[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<DateTime?[]>)variable, shouldBeMultiValue);
            }
            else if (variable is DimensionSlicerVariable<bool?[]>)
            {
                variable = CheckDimensionSlicerVariableType((DimensionSlicerVariable<bool?[]>)variable, shouldBeMultiValue);
            }
        }

        static DimensionSlicerVariable CheckDimensionSlicerVariableType<T>(DimensionSlicerVariable<T> variable, bool shouldBeMultiValue)
        {
            // Ensure that multi value status matches the variable
            if (shouldBeMultiValue)
            {
                // A scalar slicer is wrapped as multi-select when multiple values are wanted, and
                // otherwise returned as it is.
                return DimensionSlicerVariable.CreateMultiSelectVariable<T>(variable);
            }

            return variable;
        }

        static DimensionSlicerVariable CheckDimensionSlicerVariableType<T>(DimensionSlicerVariable<T[]> variable, bool shouldBeMultiValue)
        {
            // Ensure that multi value status matches the variable
            if (shouldBeMultiValue)
            {
                // An array slicer already holds multiple values, so it is kept for multi-value use
                // and converted otherwise. For example, a DimensionSlicerVariable<int[]> with
                // shouldBeMultiValue false goes through CreateSingleSelectVariable<int>.
                return variable;
            }

            return DimensionSlicerVariable.CreateSingleSelectVariable<T>(variable);
        }
        #endregion
    }

}
