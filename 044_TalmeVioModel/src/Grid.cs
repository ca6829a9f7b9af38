using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    [TalmeVio.Xml.Serialization.SerialisationHelper("grid", "Definition of an TalmeVio grid")]
    public class Grid : TalmeVio.Xml.Serialization.SerialisableObject, IEmbeddedObject, IGuidObject, IRangeDrivenReport, IRangeDrivenObject, ILinkedReport, ILinkDrivenObject, IDataSourcedObject, Data.Formatting.IDrillFormat, IMultidimensionalLayoutObject, IWritebackableObject
    {
        /// <summary>
        /// A new grid starts with an empty report that already holds a connection object, so code
        /// that reads Report.Connection finds an object before any XML is loaded; ReadXml replaces
        /// the whole report when it meets a report element.
        /// </summary>
        public Data.ReportDefinition.Report Report { get; set; } = new Data.ReportDefinition.Report() { Connection = new Data.Connection() };
        /// <summary>
        /// Ranges read from and written to the slicehighlightareas element; GetDrivingRanges
        /// appends them to the driving ranges, so changes in them are picked up for refresh and
        /// dependency tracking.
        /// </summary>
        public RangeCollection SliceHighlightAreas { get; private set; } = new RangeCollection("slicehighlightareas");
        /// <summary>
        /// Neither ReadXml nor WriteXml handles this flag, so it is true again on every grid built
        /// by loading or cloning.
        /// </summary>
        public bool WarnBeforeOverwrite { get; set; } = true;

        /// <summary>
        /// Sets the defaults that stay in force for any element missing from stored XML: one filter
        /// column, a two-row gap between filters and data, the standard layout with rows marked
        /// compact, and refresh on load and on driving-cell or link change. Every collection is
        /// created here so later code can clear or fill it without null checks. The Guid is
        /// assigned last because its setter copies the value into NamedRanges, which must already
        /// exist.
        /// </summary>
        public Grid()
        {
            this.FiltersHidden = false;
            this.FilterColumns = 1;
            this.RefreshOnLoad = true;
            this.RefreshOnDrivingCellChange = true;
            this.RefreshOnReportLinkChange = true;
            this.WarnOnDrivingCellOutOfSync = true;
            this.ApplyRestrictionsInExcel = true;
            this.HideDimensionLabelIndicators = false;
            // Two matches what ApplyAutoSpacing gives while filters are shown.
            this.GapBetweenFiltersAndData = 2;
            this.AllowNoFiltersCell = true;
            this.FixFilterRows = false;
            // Only used once FixFilterRows is switched on; GetFilterRows then returns this count
            // directly.
            this.FixFilterRowsCount = 2;
            this.Layout = MultidimensionalLayouts.Standard;
            this.ApplyCubeFormatting = false;
            this.ExpandSetsOnHeaders = false;
            this.InsertedValueHandling = Collections.InsertedValueHandling.ShiftCells;

            this.MemberPropertyGroupByName = true;
            this.DependentGrids = new List<Guid>();

            WritebackOptions = new WritebackOptions();

            WrittenCells = new HashSet<Point>();

            QuickBreakoutDef = new BreakoutDefinition();

            Permissions = new PermissionCollection<GridPermissions>();


            this.HideMenuItems = new List<string>();

            this.CommentsIgnoreHierarchies = new List<string>();
            this.NamedRanges = new LinkedNamedRangeCollection<NamedRangeTypes>();
            this.Charts = new GridChartCollection();

            OfflineWrites = new List<Data.ValueTuple>();
            RangeWritesToRefresh = new List<Range>();
            LastSerialiseInfo = new SerialisationInfo();

            ClientSets = new Model.DataModel.ClientSetCollection();
            LastReadData = new Data.LastReadData();

            ActiveMembers = new Collections.SerialisableDictionary<string, string>("activemembers");

            HasBeenExecuted = false;

            AddExcelTable = false;

            WritebackRefreshAfterError = false;

            LastGridComments = new List<string>();

            CompactAxes = new HashSet<Data.ReportDefinition.Axes>();
            // Rows are listed as compact from the start, but this only changes layout once Layout
            // is set to Compact.
            CompactAxes.Add(Data.ReportDefinition.Axes.Rows);
            Guid = Guid.NewGuid();
        }
        /// <summary>
        /// Snapshot of the filter, data and title areas taken by StoreLastSerialiseInfo and
        /// round-tripped through the serialisationinfo element; ClearStaleLastSubmit compares its
        /// Date with LastSubmit.Date.
        /// </summary>
        public SerialisationInfo LastSerialiseInfo { get; private set; }
        /// <summary>
        /// Copies the settings by assigning this grid's Xml to a fresh grid, then points the copy's
        /// report at the workbook's connection and has the data engine rebuild it. ReadXml has no
        /// element for the member lists, so they are assigned afterwards; the assignment copies the
        /// list references, so both grids share the same MemberInfoList objects until one of them
        /// is given new lists.
        /// </summary>
        public Grid Clone(DataEngine de, Workbook book)
        {
            Grid g = new Grid();
            // The scope hands the workbook's ReadCustomXml to the unknown-element reader only for
            // the duration of the Xml assignment and is disposed before the connection is updated.
            using (new Xml.Serialization.UnknownElementReader(book.ReadCustomXml))
            {
                g.Xml = this.Xml;
            }
            // Done before RebuildReport, so the rebuild works on a report that already has the
            // workbook's connection in place.
            book.UpdateConnection(g.Report);

            de.RebuildReport(g.Report);

            g.MembersOnColumns = this.MembersOnColumns;
            g.MembersOnRows = this.MembersOnRows;

            return g;
        }

        // This list stores all the grids that are dependent on this grid.
        // E.g. Changing the contents of this grid is going to refresh that grid.
        // This is cleared at the start of a refresh
        public List<Guid> DependentGrids { get; private set; }

        //old ID, only used where report already existed; required for backwards compatibility
        [Obsolete("Used for existing reports")]
        public string Id { get; private set; }

        /// <summary>
        /// Setting the Guid also stamps it on NamedRanges, so the named-range collection always
        /// carries the grid's current id; GridAreaName_Data and the entries in other grids'
        /// DependentGrids lists are built from this same value.
        /// </summary>
        [Xml.Serialization.SerialisationHelper("guid", "Unique ID for grid")]
        public Guid Guid
        {
            get
            {
                return _guid;
            }

            set
            {
                _guid = value;
                NamedRanges.Guid = _guid;
            }
        }
        private Guid _guid;

        /// <summary>
        /// Client sets read from and written to the clientsorts element; ReadXml reads into the
        /// existing collection without clearing it first.
        /// </summary>
        public DataModel.ClientSetCollection ClientSets { get; private set; }
        public LinkedNamedRangeCollection<NamedRangeTypes> NamedRanges { get; private set; }
        /// <summary>
        /// Exposes the typed collection itself through the embedded-object interface, with no copy.
        /// </summary>
        IEnumerable<ILinkedNamedRange> IEmbeddedObject.NamedRanges { get { return this.NamedRanges; } }


        public GridChartCollection Charts { get; private set; }

        #region Auto Formatting Implementation
        [Xml.Serialization.SerialisationHelper("applyrestrictionsinexcel", "Should grid restrictions be applied in Excel")]
        public bool ApplyRestrictionsInExcel { get; set; }

        [Xml.Serialization.SerialisationHelper("applycubeformatting", "Control if grid should be formatted")]
        public bool ApplyCubeFormatting { get; set; }

        [Xml.Serialization.SerialisationHelper("expandsetsonheaders", "Expands named sets on headers to show the members")]
        public bool ExpandSetsOnHeaders { get; set; }

        public bool HideDimensionLabelIndicators { get; set; }
        /// <summary>
        /// Alias for HideDimensionLabelIndicators: both names read and write the same stored flag,
        /// and only the longer name appears in the XML.
        /// </summary>
        public bool HideIndicators { get => HideDimensionLabelIndicators; set => HideDimensionLabelIndicators = value; }
        public bool RefreshOnLoad { get; set; }
        public bool RefreshOnDrivingCellChange { get; set; }
        public bool RefreshOnReportLinkChange { get; set; }
        public bool WarnOnDrivingCellOutOfSync { get; set; }
        /// <summary>
        /// Runtime state only; neither ReadXml nor WriteXml touches it.
        /// </summary>
        public bool DrivingCellOutOfSync { get; set; }
        public bool DisplayCellErrorDescription { get; set; }

        [Xml.Serialization.SerialisationHelper("formatnoborders", "Add border formatting to gridl")]
        public bool FormatNoBorders { get; set; }

        public bool AddExcelTable { get; set; }

        public bool WritebackRefreshAfterError { get; set; }
        #endregion

        #region Comment Implementation
        public bool ShowChildrenComments { get; set; }
        public bool ShowComments { get; set; }
        public bool ShowCommentsAsText { get; set; }
        public bool AllowComments { get; set; }
        public bool AllowPivotTableActions { get; set; }
        public bool MaintainFreezePanes { get; set; }
        public bool FreezePane { get; set; }

        /// <summary>
        /// Not serialised, so it starts empty after every load.
        /// </summary>
        public List<string> LastGridComments { get; private set; }
        #endregion

        #region ActiceCellImplementation
        public bool ActiveCellTracking { get; set; }
        public bool ActiveCellTrackingOnMembers { get; set; }
        public MemberSelectedOutputTypes ActiveCellTrackingOutputType { get; set; }
        public bool ActiveCellApplyFormat { get; set; }

        public Range ActionList { get; set; }
        public bool TrackWaitForAction { get; set; }
        public Range ActiveRowsOutput { get; set; }
        public Range ActiveColumnsOutput { get; set; }

        [Xml.Serialization.SerialisationHelper("linkto", "Range to display when clicking on grid")]
        public Range LinkTo { get; set; }

        /// <summary>
        /// ReadXml clears this dictionary before reading so the stored pairs replace, rather than
        /// add to, any existing entries.
        /// </summary>
        public SerialisableDictionary<string, string> ActiveMembers { get; private set; }

        public Range ActivateRangeOnSelection { get; set; }
        #endregion

        public bool AutomergeOverflowingText { get; set; }

        /// <summary>
        /// Position of the grid given in the XML
        /// Note that this can have a different value to the actual position of the grid (given by Location.Location)
        /// The Position should only be used when serialising i.e. when the grid has no location (but has a position)
        /// At all other times grid.Position should be consider to be the same as grid.Location.Location
        /// </summary>
        [Xml.Serialization.SerialisationHelper("x", "Location of grid (column)", false, typeof(int))]
        [Xml.Serialization.SerialisationHelper("y", "Location of grid (row)", false, typeof(int))]
        public Point Position
        {
            // While the grid has a valid Location range the sheet range decides the position, so
            // moving cells on the sheet moves the grid; otherwise the stored point is used, which
            // comes from XML or from the last valid location.
            get
            {
                if (Location == null || !Location.IsValid)
                    return m_ptPosition;
                return Location.Location;
            }
            set
            {
                // Writes only the stored point; while Location is valid the getter keeps returning
                // Location.Location, so a set has no visible effect until that range is cleared or
                // becomes invalid.
                m_ptPosition = value;
            }
        }

        /// <summary>
        /// Finds the last cell the grid covers by offsetting the data origin by the data size minus
        /// one in each direction. The width must also cover the column header block, so it is at
        /// least the column dimension count minus one plus any separate property cells; zero sizes
        /// are clamped so an empty grid ends at its data origin. e.g. data origin (5,8), DataWidth
        /// 1, DataHeight 10 and 3 column dimensions give w = max(0, 2) = 2 and h = 9, so (7,17).
        /// </summary>
        public Point GetBottomRightPosition()
        {
            Point pt = GetDataOrigin();

            int w = Math.Max(DataWidth - 1, 0);
            int h = Math.Max(DataHeight - 1, 0);

            int cols = Math.Max(ColumnDimensionCount - 1, 0);
            // Property cells only add width when properties sit in their own cells and the column
            // axis is built from dimension selections.
            if (this.MemberPropertyInSeperateCell && Report.Axes[Axes.Columns].UsingDimensionSelections)
            {
                foreach (var dim in Report.Axes[Axes.Columns].Dimensions)
                    cols += GetMemberPropertiesCellCount(dim);
            }
            w = Math.Max(w, cols);

            pt.Offset(w, h);
            return pt;
        }

        /// <summary>
        /// Spans Position to GetBottomRightPosition inclusive, hence the +1 on each side; e.g.
        /// top-left (2,3) and bottom-right (7,17) give a 6 by 15 rectangle.
        /// </summary>
        public Rectangle OuterRectangle
        {
            get
            {
                Point tl = this.Position;
                Point br = GetBottomRightPosition();
                return new Rectangle(tl.X, tl.Y, br.X - tl.X + 1, br.Y - tl.Y + 1);
            }
        }


        /// <summary>
        /// Assigning a non-null range also copies its corner into the stored point, so the grid
        /// keeps that position if the range later becomes invalid; assigning null leaves the last
        /// position in place.
        /// </summary>
        public Range Location
        {
            get
            {
                return m_oGridLocation;
            }
            set
            {
                m_oGridLocation = value;
                if (m_oGridLocation != null)
                {
                    m_ptPosition = m_oGridLocation.Location;
                }
            }
        }

        public bool HideDimensionLabels { get; set; }

        public bool HideColumnMembers { get; set; }
        public bool HideColumnLabels { get; set; }

        public bool HideRowMembers { get; set; }
        public bool HideRowLabels { get; set; }

        public bool FiltersHidden { get; set; }
        /// <summary>
        /// Number of filters laid side by side; ReadXml raises stored values below one to one,
        /// because GetFilterRows divides by this count.
        /// </summary>
        public int FilterColumns { get; set; }

        /// <summary>
        /// When set, GetFilterRows returns FixFilterRowsCount instead of deriving rows from the
        /// filter count, and GetFilterColumns derives the column count from those fixed rows.
        /// </summary>
        public bool FixFilterRows { get; set; }
        public int FixFilterRowsCount { get; set; }
        
        /// <summary>
        /// Only consulted with fixed filter rows: Hidden drops the partial last column of filters
        /// in GetFilterColumns, and GetDimensionMemberArea gives no cell to filters past the first
        /// filter column.
        /// </summary>
        public OverflowBehaviour FilterOverflowBehaviour { get; set; }
        public bool FilterLabelAndMemberInSameCell { get; set; }
        public int GapBetweenFiltersAndData { get; set; }

        /// <summary>
        /// With no visible filters, filters shown and no custom query text, GetReferenceOrigin
        /// reserves exactly one row for a placeholder cell instead of using GetFilterRows.
        /// </summary>
        public bool AllowNoFiltersCell { get; set; }
        
        #region Layout Members
        
        /// <summary>
        /// In Compact layout each axis listed in CompactAxes collapses its header depth to one cell
        /// in GetDataOrigin and GetDimMemberAreaSplits, and hit-testing maps members through
        /// CompactLayoutInfo.
        /// </summary>
        public MultidimensionalLayouts Layout { get; set; }
        public HashSet<Axes> CompactAxes { get; private set; }
        
        /// <summary>
        /// Read by GetMemberPosition in compact layout to map a member's position along the axis to
        /// the dimension written in that cell; it must hold an entry for each compact axis before
        /// that hit-testing runs.
        /// </summary>
        public Dictionary<Axes, CompactLayoutInformation> CompactLayoutInfo { get; set; }
        public Dictionary<Axes, CompactLayoutInformation> OriginalCompactLayoutInfo { get; set; }

        #endregion
        #region Spacing Settings
        /// <summary>
        /// Sets the gap to zero when filters are hidden and two otherwise; a caller can pass the
        /// hidden state it is about to apply, so the gap can be set before FiltersHidden itself
        /// changes.
        /// </summary>
        public void ApplyAutoSpacing(bool? filtersHidden = null)
        {
            this.GapBetweenFiltersAndData = (filtersHidden ?? FiltersHidden) ? 0 : 2;
        }


        public bool MemberPropertyInSeperateCell { get; set; }

        public MemberPropertyDisplayStyles MemberPropertyDisplayStyle { get; set; }

        public bool MemberPropertyGroupByName { get; set; }

        public bool MemberPropertyTyped { get; set; }

        public bool MemberPropertyRemoveEmptyValues { get; set; }

        /// <summary>
        /// Gives the number of cells a dimension's properties take: one per distinct name when
        /// grouping by name, otherwise one per property entry; e.g. properties named A, B, A take 2
        /// cells grouped and 3 ungrouped.
        /// </summary>
        public int GetMemberPropertiesCellCount(Dimension dim)
        {
            if (MemberPropertyGroupByName)
            {
                return GetMemberPropertiesGroupedByName(dim).Count;
            }
            else
            {
                return dim.MemberProperties.Count;
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each name in the order met; names are compared with
        /// ordinary string equality, so names that differ only in case stay separate.
        /// </summary>
        public static List<string> GetMemberPropertiesGroupedByName(Dimension dim)
        {
            // Get the simplified list
            List<string> propsToRender = new List<string>();
            foreach (MemberProperty prop in dim.MemberProperties)
            {
                if (!propsToRender.Contains(prop.Name))
                {
                    propsToRender.Add(prop.Name);
                }
            }

            return propsToRender;
        }

        public bool UseCustomEmptyCell { get; set; }
        public string CustomEmptyCellValue { get; set; }
        public bool FillFormulaeNextToGrid { get; set; }
        public bool IndentDrilledMembers { get; set; }
        public bool IndentUsingCellIndent { get; set; }
        public int IndentSpaces { get; set; }
        public bool IndentReversed { get; set; }
        public bool ShowDrillIndicator { get; set; }

        public bool LeaveUserFormatting { get; set; }
        public bool LeaveUserFormulae { get; set; }
        public bool UseFormatSheetRowHeights { get; set; }

        public bool AutoFitColumns { get; set; }

        public bool AutoFitRows { get; set; }
        #endregion

        public BreakoutDefinition QuickBreakoutDef { get; private set; }

        public PermissionCollection<GridPermissions> Permissions { get; private set; }
        public List<Data.ValueTuple> OfflineWrites { get; private set; }
        public List<Range> RangeWritesToRefresh { get; private set; }

        #region Title Properties
        public string Title { get; set; }

        public string Name { get; set; }

        public bool UseTitle { get; set; }
        
        /// <summary>
        /// Counts lines by splitting on newline characters, so a two-line title takes two rows and
        /// a trailing newline adds one more; a null or empty title still reserves one row.
        /// </summary>
        public int TitleHeight
        {
            get
            {
                if (Title.IsNullOrEmpty())
                    return 1;
                else
                    return Title.Split('\n').Length;
            }
        }

        public TitlePositions TitlePosition { get; set; }
        #endregion

        #region Writeback Properties
        public WritebackRefreshTypes WritebackRefreshType { get; set; }

        /// <summary>
        /// True only when writeback is allowed and write-only mode is also on.
        /// </summary>
        public bool HideDataArea { get { return WritebackOptions.AllowWriteback && WritebackOptions.WriteOnlyMode; } }

        public BooleanRenderTypes BooleanRenderType { get; set; }
        #endregion

        #region User Actions Properties

        public bool NoRowDimensions
        {
            get
            {
                return RowDimensionCount == 0;
            }
        }

        /// <summary>
        /// A null list, a list with no dimensions or a first dimension with no members all count as
        /// empty; only the first dimension is checked, the same one DataWidth takes its count from.
        /// </summary>
        public bool ColumnsEmpty
        {
            get
            {
                if (MembersOnColumns == null || MembersOnColumns.Count == 0 || MembersOnColumns[0].Count == 0)
                {
                    return true;
                }
                return false;
            }
        }
        public bool RowsEmpty
        {
            get
            {
                if (MembersOnRows == null || MembersOnRows.Count == 0 || MembersOnRows[0].Count == 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only a grid that has run can report an empty cellset. Empty columns always count, but
        /// empty rows count only when the grid has row dimensions, since a grid with none has no
        /// row members even when data came back; e.g. executed, no row dimensions, members on
        /// columns gives false.
        /// </summary>
        public bool EmptyCellset
        {
            get
            {
                bool cols = ColumnsEmpty;
                bool rows = RowsEmpty;
                return HasBeenExecuted && (cols || (rows && !NoRowDimensions));
            }
        }

        public bool HasBeenExecuted { get; set; }
        public WritebackSubmitInfo LastSubmit { get; set; }

        public List<MemberInfoList> MembersOnColumns { get; set; }
        public List<MemberInfoList> MembersOnRows { get; set; }

        /// <summary>
        /// Any axis other than Columns, including Filters and Unknown, gets the row members.
        /// </summary>
        public List<MemberInfoList> MembersOnAxis(Axes axis)
        {
            switch (axis)
            {
                case Axes.Columns:
                    return MembersOnColumns;
                default:
                    return MembersOnRows;
            }
        }

        /// <summary>
        /// Searches the column member lists before the row lists by hierarchy unique name and
        /// reports the first match; the assignment inside each condition sets dimIdx while testing
        /// it. A null list on an axis is skipped, and when neither axis matches the result is
        /// Unknown and -1.
        /// </summary>
        public void FindDimension(string dimUN, out Axes axis, out int dimIdx)
        {
            if (MembersOnColumns != null
                && (dimIdx = MembersOnColumns.FindIndex(d => d.UniqueName == dimUN)) != -1)
            {
                axis = Axes.Columns;
            }
            else if (MembersOnRows != null
                && (dimIdx = MembersOnRows.FindIndex(d => d.UniqueName == dimUN)) != -1)
            {
                axis = Axes.Rows;
            }
            else
            {
                axis = Axes.Unknown;
                dimIdx = -1;
            }
        }

        public List<string> CommentsIgnoreHierarchies { get; private set; }
        #endregion

        #region Hide Menu Items Command
        public List<string> HideMenuItems { get; private set; }
        #endregion

        #region Writeback
        public HashSet<Point> WrittenCells { get; private set; }
        public WritebackOptions WritebackOptions
        {
            get;
            private set;
        }
        #endregion

        #region New format data range
        public string GridAreaName_Data => "GridArea_Data_" + Guid.ToString().Replace("-", "");
        #endregion

        public ShiftCells ShiftColumns { get; set; }
        public ShiftCells ShiftRows { get; set; }

        public InsertedValueHandling InsertedValueHandling { get; set; }

        public bool MergeRowCells { get; set; }
        public bool MergeColumnCells { get; set; }

        public bool MergeClientSubtotals { get; set; }

        public string CustomMdx { get; set; }

        public bool HasCustomMdx { get { return !string.IsNullOrEmpty(CustomMdx); } }

        /// <summary>
        /// Custom query text starting with '=' is treated as a worksheet formula: GetDrivingRanges
        /// evaluates it as a range and GetCustomMdxFixedForEvaluation strips the leading '='.
        /// </summary>
        public bool CustomMdxIsFormula { get { return !string.IsNullOrEmpty(CustomMdx) && CustomMdx[0] == '='; } }

        /// <summary>
        /// Case-insensitive search for the xl3parm( token that ParseXL3Parms replaces with cell
        /// values.
        /// </summary>
        public bool CustomMdxIsXL3Parm { get { return !string.IsNullOrEmpty(CustomMdx) && CustomMdx.Contains("xl3parm(", StringComparison.CurrentCultureIgnoreCase); } }

        /// <summary>
        /// Any axis other than Columns reads the row members; indexes are not checked, so they must
        /// come from the current member lists.
        /// </summary>
        public MemberInfo GetMemberInfo(Axes Axis, int Dimension, int Member)
        {
            var dims = Axis == Axes.Columns ? MembersOnColumns : MembersOnRows;
            return dims[Dimension][Member];
        }

        /// <summary>
        /// Prefers the live member count of the first column dimension. With no members yet and a
        /// dimension-selection column axis that has no dimensions it is zero; otherwise it falls
        /// back to the stored width from XML or the setter, so the stored value matters only before
        /// the grid runs or when custom query text defines the axes.
        /// </summary>
        public int DataWidth
        {
            get
            {
                if (MembersOnColumns != null && MembersOnColumns.Count > 0)
                {
                    return MembersOnColumns[0].Count;
                }
                else if (!HasCustomMdx && Report.Axes[Axes.Columns].UsingDimensionSelections && Report.Axes[Axes.Columns].Dimensions.Count == 0)
                {
                    //return 0 here as we'll use *empty* cellset. Some grids don't write back to cells on pages axis leaving them set to 0 when all is done
                    return 0;
                }
                else
                {
                    return m_DataWidth;
                }
            }
            protected internal set
            {
                m_DataWidth = value;
            }
        }
        public int DataHeight
        {
            get
            {
                if (MembersOnRows != null && MembersOnRows.Count > 0)
                {
                    return MembersOnRows[0].Count;
                }
                else if (!HasCustomMdx && Report.Axes[Axes.Rows].UsingDimensionSelections && Report.Axes[Axes.Rows].Dimensions.Count == 0)
                {
                    // With no row dimensions a grid that has data columns still has one data row;
                    // e.g. DataWidth 4 gives height 1, DataWidth 0 gives 0.
                    return DataWidth == 0 ? 0 : 1;
                }
                else
                {
                    return m_DataHeight;
                }
            }
            protected internal set
            {
                m_DataHeight = value;
            }
        }

        /// <summary>
        /// Counts visible filter dimensions; hidden filters, custom query text or a filter axis not
        /// built from dimension selections all give zero, which then drives GetFilterRows and
        /// GetFilterColumns.
        /// </summary>
        public int GetVisibleFilterCount()
        {
            int iFilterCount = 0;
            var filterAxis = Report.Axes[Axes.Filters];

            if (!FiltersHidden && !HasCustomMdx && filterAxis.UsingDimensionSelections)
            {
                foreach (Dimension msFilter in filterAxis.Dimensions)
                {
                    if (msFilter.Visible)
                        iFilterCount++;
                }
            }
            return iFilterCount;
        }

        /// <summary>
        /// Rounds the visible filter count divided by FilterColumns up; e.g. 5 filters over 2
        /// columns gives 2 + 1 = 3 rows. With no visible filters one row is still reserved unless
        /// filters are hidden, and fixed rows bypass the calculation entirely.
        /// </summary>
        public int GetFilterRows()
        {
            if (FixFilterRows)
            {
                return FixFilterRowsCount;
            }
            int iFilterCount = GetVisibleFilterCount();

            int iRows = iFilterCount / FilterColumns;
            iRows += iFilterCount % FilterColumns == 0 ? 0 : 1;
            if (iRows == 0 && !FiltersHidden)
            {
                iRows = 1;
            }
            return iRows;
        }

        /// <summary>
        /// Returns cell columns, not filters: each filter takes two cells (label and member) or one
        /// when both share a cell. With fixed rows, columns are the filter count over the row
        /// count, rounded up unless overflow is Hidden; e.g. 5 filters, 2 fixed rows, separate
        /// cells gives (2 + 1) * 2 = 6, or 4 when Hidden. Otherwise filters are capped at
        /// FilterColumns, and no visible filters still reserve one filter's width.
        /// </summary>
        public int GetFilterColumns()
        {
            int iFilterCount = GetVisibleFilterCount();
            int iNumColsPerFilter = FilterLabelAndMemberInSameCell ? 1 : 2;

            if (FixFilterRows)
            {
                if (iFilterCount == 0)
                {
                    return iNumColsPerFilter;
                }
                // FixFilterRowsCount must be positive here, since it is the divisor.
                int cols = iFilterCount / FixFilterRowsCount;
                // if OverflowBehaviour is Hidden we'll want to see only rows = FixFilterRowsCount 
                if (FilterOverflowBehaviour != OverflowBehaviour.Hidden)
                {
                    cols += iFilterCount % FixFilterRowsCount == 0 ? 0 : 1;
                }

                return cols * iNumColsPerFilter;
            }

            if (iFilterCount == 0)
            {
                return iNumColsPerFilter;
            }
            if (iFilterCount > FilterColumns)
            {
                return FilterColumns * iNumColsPerFilter;
            }

            return iFilterCount * iNumColsPerFilter;
        }
        /// <summary>
        /// Filters start at the grid position, pushed down by the title's line count only when the
        /// title sits above the filters; a title above the data is placed by CalculateTitleArea and
        /// does not shift this origin.
        /// </summary>
        public Point GetFiltersOrigin()
        {
            Point ptOrigin = Position;
            int x = ptOrigin.X;
            int y = ptOrigin.Y;
            if (UseTitle && TitlePosition == TitlePositions.AboveFilters)
                y += TitleHeight;
            return new Point(x, y);
        }

        /// <summary>
        /// Column labels start in the data's first column, on the reference row at the top of the
        /// axis area.
        /// </summary>
        public Point GetColumnsLabelOrigin()
        {
            Point ptRefOrig = GetReferenceOrigin();
            Point ptDataOrig = GetDataOrigin();

            return new Point(ptDataOrig.X, ptRefOrig.Y);
        }

        /// <summary>
        /// Column members start one row below the labels, or on the label row itself when labels
        /// are hidden.
        /// </summary>
        public Point GetColumnsMemberOrigin()
        {
            Point ptColOrig = GetColumnsLabelOrigin();
            return new Point(ptColOrig.X, ptColOrig.Y + (HideColumnLabels == false ? 1 : 0));
        }

        /// <summary>
        /// Row labels sit in the reference column on the row just above the data, or on the data's
        /// first row when labels are hidden.
        /// </summary>
        public Point GetRowsLabelOrigin()
        {
            Point ptOrigin = GetReferenceOrigin();
            Point ptDataOrig = GetDataOrigin();

            return new Point(ptOrigin.X, ptDataOrig.Y - (HideRowLabels == false ? 1 : 0));
        }
        /// <summary>
        /// Adding the label row back puts row members on the data's first row whether or not labels
        /// are shown.
        /// </summary>
        public Point GetRowsMemberOrigin()
        {
            Point ptOrigin = GetRowsLabelOrigin();
            return new Point(ptOrigin.X, ptOrigin.Y + (HideRowLabels == false ? 1 : 0));
        }
        /// <summary>
        /// Marks the top-left of the axis area below the filters: filter origin plus the filter
        /// rows plus the gap, with exactly one row reserved when there are no visible filters but a
        /// placeholder is allowed. e.g. position (0,0), no title, 3 filters over 1 column and a gap
        /// of 2 give (0, 5).
        /// </summary>
        public Point GetReferenceOrigin()
        {
            int iFilterCount = GetVisibleFilterCount();
            Point ptOrigin = GetFiltersOrigin();
            int x = ptOrigin.X;
            int y = ptOrigin.Y;

            if (AllowNoFiltersCell && iFilterCount == 0 && !FiltersHidden && !HasCustomMdx)
            {
                y++;
            }
            else
            {
                y += GetFilterRows();
            }
            y += GapBetweenFiltersAndData;

            return new Point(x, y);
        }

        /// <summary>
        /// Forces ColumnDimensionCount and RowDimensionCount to the given values until the returned
        /// object is disposed, so layout can be worked out for other counts; -1 for an axis keeps
        /// its normal count. Use it in a using block: disposing resets both overrides to -1 rather
        /// than restoring any outer override.
        /// </summary>
        public IDisposable OverrideDimensionCounts(int cols, int rows)
        {
            return new DimCountOverrider(this, cols, rows);
        }

        /// <summary>
        /// Any axis other than Columns gives the row count.
        /// </summary>
        public int AxisDimensionCount(Axes axis)
        {
            switch (axis)
            {
                case Axes.Columns:
                    return ColumnDimensionCount;
                default:
                    return RowDimensionCount;
            }
        }

        /// <summary>
        /// Takes, in order: an active override, the live member list count, and with no member list
        /// either the report's dimension count (after execution or when nothing was stored) or the
        /// count stored from the coldimcount element. The stored count lets a grid that has not run
        /// lay out at the size it was saved with.
        /// </summary>
        public int ColumnDimensionCount
        {
            get
            {
                if (_colDimCountOverride > -1)
                    return _colDimCountOverride;

                if (MembersOnColumns == null)
                {
                    if (HasBeenExecuted || _colDimCount == -1)
                    {
                        return Report.Axes[Axes.Columns].Dimensions.Count;
                    }
                    else
                    {
                        return _colDimCount;
                    }
                }

                return MembersOnColumns.Count;
            }
        }
        /// <summary>
        /// Same order of sources as ColumnDimensionCount, using the row override, the row member
        /// lists and the rowdimcount element.
        /// </summary>
        public int RowDimensionCount
        {
            get
            {
                if (_rowDimCountOverride > -1)
                    return _rowDimCountOverride;

                if (MembersOnRows == null)
                {
                    if (HasBeenExecuted || _rowDimCount == -1)
                    {
                        return Report.Axes[Axes.Rows].Dimensions.Count;
                    }
                    else
                    {
                        return _rowDimCount;
                    }
                }

                return MembersOnRows.Count;
            }
        }


        /// <summary>
        /// Sets the grid's override fields when built and clears them on Dispose; returned as
        /// IDisposable it is boxed, and disposing it twice only clears the fields again.
        /// </summary>
        private struct DimCountOverrider : IDisposable
        {
            private readonly Grid _g;
            internal DimCountOverrider(Grid g, int cols, int rows)
            {
                _g = g;
                _g._colDimCountOverride = cols;
                _g._rowDimCountOverride = rows;
            }

            public void Dispose()
            {
                _g._colDimCountOverride = -1;
                _g._rowDimCountOverride = -1;
            }
        }
        /// <summary>
        /// -1 means no override or no stored count; any value above -1 wins in the count
        /// properties.
        /// </summary>
        private int _colDimCountOverride = -1;
        private int _rowDimCountOverride = -1;
        private int _colDimCount = -1;
        private int _rowDimCount = -1;

        /// <summary>
        /// Resolves the hierarchy name through the report definition, then applies the Dimension
        /// overload.
        /// </summary>
        public void GetDimensionPosition(string dimension, out Axes ax, out int index)
        {
            Dimension oDim = Report.FindDimension(dimension);
            GetDimensionPosition(oDim, out ax, out index);
        }

        /// <summary>
        /// Uses the axis the report definition gives the dimension; when that is Unknown it
        /// searches the returned member lists, columns first, by unique name. If neither list
        /// matches, the axis stays Unknown and index is -1. For a known axis the index is the
        /// position within the report's dimension collection, not within the member lists.
        /// </summary>
        public void GetDimensionPosition(Dimension dimension, out Axes ax, out int index)
        {
            ax = dimension.Dimensions.Axis.ID;
            if (ax == Axes.Unknown)
            {
                //this in theory covers both having tuples on axes and having no members
                if (TryFindDimension(dimension, MembersOnColumns, out index))
                {
                    ax = Axes.Columns;
                }
                else if (TryFindDimension(dimension, MembersOnRows, out index))
                {
                    ax = Axes.Rows;
                }
            }
            else
            {
                index = dimension.Dimensions.IndexOf(dimension);
            }
        }

        /// <summary>
        /// A null member list counts as not found and gives -1.
        /// </summary>
        private static bool TryFindDimension(Dimension oDim, List<MemberInfoList> ax, out int index)
        {
            index = ax == null ? -1 : ax.FindIndex(mil => mil.UniqueName == oDim.UniqueName);
            return index != -1;
        }

        /// <summary>
        /// Offsets the reference origin right by the row header width and down by the column header
        /// depth. With properties in separate cells each dimension adds its property cells, and in
        /// Property style a dimension that has properties loses its own member cell. Compact axes
        /// then collapse to one cell with no property cells. e.g. reference (0,5), 2 row and 1
        /// column dimension, labels shown, standard layout: x = 0 + 2 = 2, y = 5 + max(1 + 1, 1) =
        /// 7.
        /// </summary>
        public Point GetDataOrigin()
        {
            Point ptRefOrig = GetReferenceOrigin();

            int iColDimCount = ColumnDimensionCount;
            int iRowDimCount = RowDimensionCount;
            int iColDimCountCount = 0;
            int iRowDimCountCount = 0;
            bool bNoRowDimensions = NoRowDimensions;

            if (MemberPropertyInSeperateCell)
            {

                // Member style shows no property cells, so the counts are left as they are.
                if (MemberPropertyDisplayStyle != MemberPropertyDisplayStyles.Member)
                {
                    foreach (Dimension dim in Report.Axes[Axes.Columns].Dimensions)
                    {
                        if (MemberPropertyDisplayStyle == MemberPropertyDisplayStyles.Property && dim.MemberProperties.Count > 0)
                        {
                            iColDimCount--;
                        }

                        iColDimCountCount += GetMemberPropertiesCellCount(dim);
                    }
                    foreach (Dimension dim in Report.Axes[Axes.Rows].Dimensions)
                    {
                        if (MemberPropertyDisplayStyle == MemberPropertyDisplayStyles.Property && dim.MemberProperties.Count > 0)
                        {
                            iRowDimCount--;
                        }

                        iRowDimCountCount += GetMemberPropertiesCellCount(dim);
                    }
                }
            }

            // Compact axes put all their dimensions in one cell, so any non-zero count becomes one
            // and no property cells are reserved.
            if (Layout == MultidimensionalLayouts.Compact)
            {
                if (CompactAxes.Contains(Axes.Columns))
                {
                    iColDimCount = iColDimCount == 0 ? 0 : 1;
                    iColDimCountCount = 0;
                }
                if (CompactAxes.Contains(Axes.Rows))
                {
                    iRowDimCount = iRowDimCount == 0 ? 0 : 1;
                    iRowDimCountCount = 0;
                }                
            }


            // Hidden row members reserve no columns; with no row dimensions a label cell still
            // takes one column unless row labels are hidden.
            int newX = ptRefOrig.X + (HideRowMembers ? 0 : (bNoRowDimensions ? (HideRowLabels == false ? 1 : 0) : iRowDimCount + iRowDimCountCount));
            // The header depth is at least one while row labels are shown, because the row label
            // row sits directly above the data.
            int newY = ptRefOrig.Y + Math.Max((HideColumnLabels == false ? 1 : 0) + (HideColumnMembers ? 0 : iColDimCount + iColDimCountCount), HideRowLabels == false ? 1 : 0);

            return new Point(newX, newY);
        }

        /// <summary>
        /// Column formulae start in the first column right of the data on its top row, row formulae
        /// in the first row below the data on its left column.
        /// </summary>
        public void GetFillFormulaeOrigins(out Point ColumnFormulaeOrigin, out Point RowFormulaeOrigin)
        {
            Point ptDataOrigin = GetDataOrigin();
            ColumnFormulaeOrigin = new Point(ptDataOrigin.X + DataWidth, ptDataOrigin.Y);
            RowFormulaeOrigin = new Point(ptDataOrigin.X, ptDataOrigin.Y + DataHeight);
        }

        ///<summary>
        ///If the point pt is in the data area, its data column and row are returned.
        ///Otherwise, if the point is on a column member, the column of the member is returned,
        ///and if it is on a row member, the row of the member is returned.
        ///Values that do not apply are -1.
        ///</summary>
        public void GetMemberPositions(Point p, out int column, out int row)
        {
            column = row = -1;

            Rectangle dataArea = GetDataArea();
            // Data hits give offsets from the data origin, e.g. data at (3,7) and a point at (5,9)
            // give column 2 and row 2; the data area is computed fresh, while header hits below
            // read the cached rectangles.
            if (dataArea.Contains(p))
            {
                column = p.X - dataArea.X;
                row = p.Y - dataArea.Y;
                return;
            }

            // Filter hits leave both results at -1, since only Columns and Rows are mapped.
            GetMemberPosition(p, out Axes ax, out _, out int idx);
            if (ax == Axes.Columns)
            {
                column = idx;
            }
            else if (ax == Axes.Rows)
            {
                row = idx;
            }
        }

        /// <summary>
        /// Hit-tests the cached filter, column-member and row-member rectangles from
        /// StoreGridAreas. For filters, Dimension is the filter-axis index of the visible filter on
        /// that row; for columns and rows, Member is the offset along the axis and Dimension the
        /// header depth, or the rectangle index when properties have their own cells. Each later
        /// check overwrites earlier results, and all outputs start at Unknown and -1.
        /// </summary>
        public void GetMemberPosition(Point p, out Axes Axis, out int Dimension, out int Member)
        {
            Axis = Axes.Unknown;
            Dimension = -1;
            Member = -1;

            if (m_FilterMembers != null)
            {
                int iYOffset = 0;
                foreach (Rectangle r in m_FilterMembers)
                {
                    if (r.Contains(p))
                    {
                        // iYOffset carries the rows of earlier filter rectangles, so the second
                        // filter column continues the visible count; e.g. two columns of 3 rows
                        // and a hit on row 1 of the second gives visible index 4.
                        int iFilter = p.Y - r.Y + iYOffset;

                        Axis = Axes.Filters;

                        // Walks the filter dimensions counting only visible ones until the count
                        // reaches the row's index, so hidden filters are skipped and Dimension is
                        // the index in the full filter axis; with no match Dimension ends at the
                        // filter count.
                        int iOfVisibleFilter = -1;
                        Dimension = 0;
                        while (Dimension < Report.Axes[Axes.Filters].Dimensions.Count)
                        {
                            if (Report.Axes[Axes.Filters].Dimensions[Dimension].Visible)
                                iOfVisibleFilter++;

                            if (iFilter == iOfVisibleFilter)
                                break;

                            Dimension++;
                        }
                        Member = 0;
                    }
                    else
                        iYOffset += r.Height;
                }
            }

            // Rectangle.Empty means no hit; FirstOrDefault returns it when no rectangle contains
            // the point.
            var mem = m_ColumnMembers == null ? Rectangle.Empty : m_ColumnMembers.FirstOrDefault(rect => rect.Contains(p));
            if (mem != Rectangle.Empty)
            {
                Axis = Axes.Columns;
                Member = p.X - mem.X;

                if (MemberPropertyInSeperateCell)
                {
                    Dimension = m_ColumnMembers.IndexOf(mem);
                }
                else
                {
                    Dimension = GetDimensionIndex(m_ColumnMembers, mem, p, isCols: true);
                }
                // In compact layout all dimensions share one cell, so the dimension actually
                // written for this member position comes from the compact layout map.
                if (Layout == MultidimensionalLayouts.Compact && CompactAxes.Contains(Axes.Columns))
                {
                    Dimension = CompactLayoutInfo[Axes.Columns].MemberToWriteByTuple[Member];
                }
            }

            mem = m_RowMembers == null ? Rectangle.Empty : m_RowMembers.FirstOrDefault(rect => rect.Contains(p));
            if (mem != Rectangle.Empty)
            {
                Axis = Axes.Rows;
                Member = p.Y - mem.Y;

                if (MemberPropertyInSeperateCell)
                {
                    Dimension = m_RowMembers.IndexOf(mem);
                }
                else
                {
                    Dimension = GetDimensionIndex(m_RowMembers, mem, p, isCols: false);
                }
                if (Layout == MultidimensionalLayouts.Compact && CompactAxes.Contains(Axes.Rows))
                {
                    Dimension = CompactLayoutInfo[Axes.Rows].MemberToWriteByTuple[Member];
                }
            }

            // Blank headers
            if (Axis == Axes.Columns && ColumnsEmpty || Axis == Axes.Rows && RowsEmpty)
            {
                Member = -1;
            }
        }

        /// <summary>
        /// Turns a point into a header depth: the offset inside its rectangle plus the heights
        /// (columns) or widths (rows) of the rectangles before it; e.g. column blocks of heights 1
        /// and 2 and a hit on the second row of the second block give 1 + 1 = 2.
        /// </summary>
        private int GetDimensionIndex(List<Rectangle> rects, Rectangle rect, Point pt, bool isCols)
        {
            //adjust for point being within rect
            int idx = isCols ? pt.Y - rect.Y : pt.X - rect.X;

            //add dimensions covered by earlier rects
            for (int i = 0; i < rects.IndexOf(rect); ++i)
            {
                Rectangle r = rects[i];
                idx += isCols ? r.Height : r.Width;
            }

            //return final dim pos
            return idx;
        }

        /// <summary>
        /// Hit-tests the member-property rectangles in order: column property labels, column
        /// property members, then row property labels and members. Property is the offset inside
        /// the rectangle, Member the offset along the axis and stays -1 for label hits, and
        /// Dimension is built up from -1 by adding the sizes of label or member rectangles lying
        /// before the hit. The property lists are read without null checks, so StoreGridAreas must
        /// have run.
        /// </summary>
        public void GetMemberPropertyPosition(Point p, out Axes Axis, out int Dimension, out int Property, out int Member)
        {
            Axis = Axes.Unknown;
            Dimension = -1;
            Property = -1;
            Member = -1;

            bool IsLabel = false;
            Rectangle r = Rectangle.Empty;

            foreach (Rectangle rect in m_ColumnPropLabels)
            {
                if (rect.Contains(p))
                {
                    r = rect;
                    IsLabel = true;
                    break;
                }
            }

            if (r != Rectangle.Empty)
            {
                Axis = Axes.Columns;
                Dimension = -1;
                // Column property labels run across, so the column offset picks the property and
                // Member stays -1.
                Property = p.X - r.X;

                // Only need to find the Dimension for data cache (because of lack of member name context)
                foreach (Rectangle rl in m_ColumnLabels)
                {
                    if (rl.X < r.X)
                    {
                        Dimension += rl.Width;
                    }
                }

                return;
            }

            foreach (Rectangle rect in m_ColumnPropMembers)
            {
                if (rect.Contains(p))
                {
                    r = rect;
                    IsLabel = false;
                    break;
                }
            }

            if (r != Rectangle.Empty)
            {
                Axis = Axes.Columns;
                Dimension = -1;
                // Column property members stack down, so the row offset picks the property and the
                // column offset picks the member.
                Property = p.Y - r.Y;
                Member = IsLabel ? -1 : p.X - r.X;


                // Only need to find the Dimension for data cache (because of lack of member name context)
                foreach (Rectangle rm in m_ColumnMembers)
                {
                    if (rm.Y < r.Y)
                    {
                        Dimension += rm.Height;
                    }
                }

                return;
            }

            foreach (Rectangle rect in m_RowPropLabels)
            {
                if (rect.Contains(p))
                {
                    r = rect;
                    IsLabel = true;
                    break;
                }
            }

            foreach (Rectangle rect in m_RowPropMembers)
            {
                if (rect.Contains(p))
                {
                    r = rect;
                    IsLabel = false;
                    break;
                }
            }

            if (r != Rectangle.Empty)
            {
                Axis = Axes.Rows;
                Dimension = -1;
                // Row property blocks run across, so the column offset picks the property and the
                // row offset picks the member.
                Property = p.X - r.X;
                Member = IsLabel ? -1 : p.Y - r.Y;

                // Only need to find the Dimension for data cache (because of lack of member name context)
                foreach (Rectangle rl in m_RowLabels)
                {
                    if (rl.X < r.X)
                    {
                        Dimension += rl.Width;
                    }
                }

                return;
            }

        }

        /// <summary>
        /// Checks filter labels, then column labels, then row labels in the cached lists; the first
        /// list holding the point decides the axis.
        /// </summary>
        public Axes GetAxisLabel(Point p)
        {
            if (m_FilterLabels.ContainsPoint(p))
                return Axes.Filters;
            else if (m_ColumnLabels.ContainsPoint(p))
                return Axes.Columns;
            else if (m_RowLabels.ContainsPoint(p))
                return Axes.Rows;
            return Axes.Unknown;
        }

        /// <summary>
        /// For column and row labels the result is the dimension position along the label strip.
        /// For filters the visible-label position is mapped to the index in the full filter axis,
        /// skipping hidden filters, and -1 comes back when the position runs past the filters.
        /// </summary>
        public int GetAxisLabelIndex(Point p)
        {
            var ax = GetAxisLabel(p);
            switch (ax)
            {
                case (Axes.Filters):

                    int vis = GetAxisLabelIndex(p, m_FilterLabels, false);
                    int visCount = -1;
                    for (int i = 0; i < Report.Axes[Axes.Filters].Dimensions.Count; i++)
                    {
                        if (Report.Axes[Axes.Filters].Dimensions[i].Visible)
                            visCount++;
                        if (vis == visCount)
                            return i;
                    }
                    return -1;
                case (Axes.Columns):
                    return GetAxisLabelIndex(p, m_ColumnLabels, true);
                case (Axes.Rows):
                    return GetAxisLabelIndex(p, m_RowLabels, true);
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Adds the widths (or heights) of the labels before the hit rectangle to the offset inside
        /// it; e.g. label widths 2 and 3 and a point at offset 1 in the second give 2 + 1 = 3.
        /// </summary>
        private static int GetAxisLabelIndex(Point p, List<Rectangle> labels, bool horizontal)
        {
            int idx = labels.FindIndex(r => r.Contains(p));
            if (idx == -1)
            {
                return -1;
            }
            int value = 0;
            for (int i = 0; i < idx; i++)
            {
                value += horizontal ? labels[i].Width : labels[i].Height;
            }
            value += horizontal ? p.X - labels[idx].X : p.Y - labels[idx].Y;
            return value;
        }

        /// <summary>
        /// Only column and row member hits give info; filter hits and blank headers report false
        /// with a default value.
        /// </summary>
        public bool GetMemberInfo(Point p, out MemberInfo info)
        {
            GetMemberPosition(p, out Axes ax, out int dim, out int mem);
            if (dim == -1 || mem == -1)
            {
                info = default(MemberInfo);
                return false;
            }

            switch (ax)
            {
                case Axes.Columns:
                    info = MembersOnColumns[dim][mem];
                    return true;
                case Axes.Rows:
                    info = MembersOnRows[dim][mem];
                    return true;
                default:
                    info = default(MemberInfo);
                    return false;
            }

        }

        /// <summary>
        /// Records the filter area, the data outer area and the title area relative to the grid
        /// position, so the snapshot does not depend on where the grid sits; Date stamps it in UTC
        /// so ClearStaleLastSubmit can compare it with the last submit.
        /// </summary>
        public SerialisationInfo GetSerialiseInfo()
        {
            var info = new SerialisationInfo();

            Point gridOrigin = this.Position;

            Point filtersOrigin = GetFiltersOrigin();
            int filterColumns = GetFilterColumns();
            int filterRows = GetFilterRows();
            Point refOrigin = GetReferenceOrigin(); 
            
            Point gridBr = GetBottomRightPosition();

            // The filter area size is in cells: columns from GetFilterColumns and rows from
            // GetFilterRows.
            info.FilterArea = new Rectangle(
                filtersOrigin.X - gridOrigin.X,
                filtersOrigin.Y - gridOrigin.Y,
                filterColumns, filterRows);

            // The data outer area runs from the reference origin to the bottom-right cell
            // inclusive, hence the +1 on each side.
            info.DataOuterArea = new Rectangle(refOrigin.X - gridOrigin.X,
                refOrigin.Y - gridOrigin.Y,
                gridBr.X - refOrigin.X + 1,
                gridBr.Y - refOrigin.Y + 1);

            //assign title info
            info.TitleArea = CalculateTitleArea(info.FilterArea);

            info.Date = DateTimeOffset.UtcNow;

            return info;
        }

        /// <summary>
        /// Runs ClearStaleLastSubmit before replacing the snapshot, so it compares against the
        /// previous snapshot's date: a submit made since then survives, whereas comparing with the
        /// new snapshot, dated now, would drop every submit.
        /// </summary>
        public void StoreLastSerialiseInfo(DataEngine de)
        {
            ClearStaleLastSubmit();
            this.LastSerialiseInfo = GetSerialiseInfo();
            SetLastReadDataTuples(de);
        }

        private void ClearStaleLastSubmit()
        {
            // A submit dated on or before the last snapshot is dropped.
            if (LastSubmit != null && LastSerialiseInfo != null && LastSubmit.Date <= LastSerialiseInfo.Date)
            {
                LastSubmit = null;
            }
        }


        /// <summary>
        /// Lazily yields the data and title rectangles, then each non-empty cached list, after
        /// refreshing the cache if the location range moved. As an iterator it runs the move check
        /// when enumeration starts, not when the property is read.
        /// </summary>
        public IEnumerable<Rectangle> Areas
        {
            get
            {
                CheckGridRangeMove(); //ensure we're up to date

                // Yielded even when empty; a zero-size rectangle contains no point.
                yield return m_Data;

                //Title, if it exists
                yield return m_Title;

                if (m_FilterLabels != null && m_FilterLabels.Count > 0)
                {
                    foreach (Rectangle r in m_FilterLabels)
                        yield return r;
                }

                if (m_FilterMembers != null && m_FilterMembers.Count > 0)
                {
                    foreach (Rectangle r in m_FilterMembers)
                        yield return r;
                }

                if (m_ColumnLabels != null && m_ColumnLabels.Count > 0)
                {
                    foreach (Rectangle r in m_ColumnLabels)
                        yield return r;
                }

                if (m_ColumnMembers != null && m_ColumnMembers.Count > 0)
                {
                    foreach (Rectangle r in m_ColumnMembers)
                        yield return r;
                }

                if (m_ColumnPropLabels != null && m_ColumnPropLabels.Count > 0)
                {
                    foreach (Rectangle r in m_ColumnPropLabels)
                        yield return r;
                }

                if (m_ColumnPropMembers != null && m_ColumnPropMembers.Count > 0)
                {
                    foreach (Rectangle r in m_ColumnPropMembers)
                        yield return r;
                }

                if (m_RowLabels != null && m_RowLabels.Count > 0)
                {
                    foreach (Rectangle r in m_RowLabels)
                        yield return r;
                }

                if (m_RowMembers != null && m_RowMembers.Count > 0)
                {
                    foreach (Rectangle r in m_RowMembers)
                        yield return r;
                }

                if (m_RowPropLabels != null && m_RowPropLabels.Count > 0)
                {
                    foreach (Rectangle r in m_RowPropLabels)
                        yield return r;
                }

                if (m_RowPropMembers != null && m_RowPropMembers.Count > 0)
                {
                    foreach (Rectangle r in m_RowPropMembers)
                        yield return r;
                }
            }
        }

        /// <summary>
        /// True if any cached area, header and filter rectangles included, contains the point;
        /// PopulateDependentGrids uses this to find the grid that covers a driving cell.
        /// </summary>
        public bool Intersects(Point p)
        {
            foreach (Rectangle r in this.Areas)
            {
                if (r.Contains(p))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses IntersectsWith, so rectangles that only touch at an edge do not count as
        /// overlapping.
        /// </summary>
        public bool Intersects(Rectangle r)
        {
            foreach (Rectangle area in this.Areas)
            {
                if (area.IntersectsWith(r))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Set true by the first StoreGridAreas and never reset afterwards.
        /// </summary>
        public bool GridAreasStored
        {
            get
            {
                return this.m_GridAreasStored;
            }
        }
        public Rectangle TitleArea
        {
            get
            {
                return m_Title;
            }
        }

        /// <summary>
        /// Recomputes every area from the current settings, member lists and position, and caches
        /// them; hit-testing and Areas read only this cache. CheckGridRangeMove calls it when the
        /// location range has moved, and ReadXml calls it as loading finishes.
        /// </summary>
        public void StoreGridAreas()
        {
            this.CalculateGridAreas(
                out m_Title,
                out m_FilterLabels,
                out m_FilterMembers,
                out m_ColumnLabels,
                out m_ColumnMembers,
                out m_ColumnPropLabels,
                out m_ColumnPropMembers,
                out m_RowLabels,
                out m_RowMembers,
                out m_RowPropLabels,
                out m_RowPropMembers,
                out m_Data);
            this.m_GridAreasStored = true;
        }

        public void GetGridAreas(
            out List<Rectangle> FilterLabels,
            out List<Rectangle> FilterMembers,
            out List<Rectangle> ColumnLabels,
            out List<Rectangle> ColumnMembers,
            out List<Rectangle> ColumnPropLabels,
            out List<Rectangle> ColumnPropMembers,
            out List<Rectangle> RowLabels,
            out List<Rectangle> RowMembers,
            out List<Rectangle> RowPropLabels,
            out List<Rectangle> RowPropMembers,
            out Rectangle Data)
        {
            // StoreGridAreas replaces rather than refills the lists, so references handed out here
            // keep the old rectangles after a later recalculation.
            this.CheckGridRangeMove();

            FilterLabels = this.m_FilterLabels;
            FilterMembers = this.m_FilterMembers;
            ColumnLabels = this.m_ColumnLabels;
            ColumnMembers = this.m_ColumnMembers;
            ColumnPropLabels = this.m_ColumnPropLabels;
            ColumnPropMembers = this.m_ColumnPropMembers;
            RowLabels = this.m_RowLabels;
            RowMembers = this.m_RowMembers;
            RowPropLabels = this.m_RowPropLabels;
            RowPropMembers = this.m_RowPropMembers;
            Data = this.m_Data;
        }


        public void CheckGridRangeMove()
        {
            this.CheckGridRangeMove(false);
        }

        /// <summary>
        /// If grid location range has moved recalculate defined grid areas
        /// </summary>
        /// <param name="ClearLocationRange">If true the Location range will be set to null, as the location range cannot be serialised this can be used to ensure save happens on old location and
        /// not random position where grid was (that is why code originally tried to move back to the very same place it came from earlier!</param>
        public void CheckGridRangeMove(bool ClearLocationRange)
        {

            // Reads the range corner before any clearing so the grid keeps its last valid
            // location, and recalculates areas only when that corner differs from the stored
            // point; an invalid range leaves position and areas unchanged.
            if (Location != null)
            {
                if (Location.IsValid)
                {
                    // A grid must have a Location Range to move automatically
                    Point cTmpPos = Location.Location; // Note this will return top-left corner of merged grid

                    if (ClearLocationRange)
                    {
                        Location = null;
                    }

                    if (m_ptPosition != cTmpPos)
                    {
                        m_ptPosition = cTmpPos;
                        StoreGridAreas();
                    }
                }
                else if (ClearLocationRange)
                {
                    Location = null;
                }
            }
        }

        /// <summary>
        /// Builds every area from the origins: filters from GetFiltersOrigin, the title from the
        /// first filter rectangle, column headers stacked down from the column origins and row
        /// headers laid across from the row origins, each cut by GetDimMemberAreaSplits into member
        /// and property blocks, and the data area from GetDataOrigin. Column member blocks span the
        /// data width and row member blocks the data height.
        /// </summary>
        private void CalculateGridAreas(
            out Rectangle Title,
            out List<Rectangle> FilterLabels,
            out List<Rectangle> FilterMembers,
            out List<Rectangle> ColumnLabels,
            out List<Rectangle> ColumnMembers,
            out List<Rectangle> ColumnPropLabels,
            out List<Rectangle> ColumnPropMembers,
            out List<Rectangle> RowLabels,
            out List<Rectangle> RowMembers,
            out List<Rectangle> RowPropLabels,
            out List<Rectangle> RowPropMembers,
            out Rectangle Data)
        {
            // Get Filter area here
            Point ptFilter = GetFiltersOrigin();
            Point ptData = this.GetDataOrigin();

            int w = this.DataWidth;
            int h = this.DataHeight;

            // Hidden filters still get zero-height rectangles at the filter origin, so the title
            // code below has a first filter rectangle to place against.
            if (FiltersHidden)
            {
                if (FilterLabelAndMemberInSameCell)
                {
                    FilterLabels = new List<Rectangle>();
                    FilterMembers = new List<Rectangle>() { new Rectangle(ptFilter.X, ptFilter.Y, 1, 0) };
                }
                else
                {
                    FilterLabels = new List<Rectangle>() { new Rectangle(ptFilter.X, ptFilter.Y, 1, 0) };
                    FilterMembers = new List<Rectangle>() { new Rectangle(ptFilter.X + 1, ptFilter.Y, 1, 0) };
                }
            }
            else
            {
                FilterLabels = new List<Rectangle>();
                FilterMembers = new List<Rectangle>();

                int iFilterRows = GetFilterRows();
                int iFilterColumns = GetFilterColumns();

                // Create area rectangles for filters
                if (FilterLabelAndMemberInSameCell)
                {
                    // iFilterColumns counts cells here, so there is one member rectangle per cell,
                    // each as tall as the filter rows.
                    for (int i = 0; i < iFilterColumns; i += 1)
                        FilterMembers.Add(new Rectangle(ptFilter.X + i, ptFilter.Y, 1, iFilterRows));
                }
                else
                {
                    // Steps by two because each filter takes a label cell and a member cell; e.g.
                    // 6 cell columns give three label and three member rectangles.
                    for (int i = 0; i < iFilterColumns; i += 2)
                    {
                        FilterLabels.Add(new Rectangle(ptFilter.X + i, ptFilter.Y, 1, iFilterRows));
                        FilterMembers.Add(new Rectangle(ptFilter.X + i + 1, ptFilter.Y, 1, iFilterRows));
                    }
                }
            }

            // Title
            Rectangle filtersTopLeft = FilterLabelAndMemberInSameCell ? FilterMembers[0] : FilterLabels[0];
            // CalculateTitleArea gets the first rectangle of whichever list holds the left-most
            // filter cell, so that list must not be empty.
            Title = CalculateTitleArea(filtersTopLeft);

            //Axes

            ColumnLabels = new List<Rectangle>();
            ColumnMembers = new List<Rectangle>();
            ColumnPropLabels = new List<Rectangle>();
            ColumnPropMembers = new List<Rectangle>();
            RowLabels = new List<Rectangle>();
            RowMembers = new List<Rectangle>();
            RowPropLabels = new List<Rectangle>();
            RowPropMembers = new List<Rectangle>();

            var colAx = Report.Axes[Axes.Columns];
            var rowAx = Report.Axes[Axes.Rows];

            // Each split is one block of header cells: a run of dimensions or one dimension's
            // property cells.
            List<MemberArea> cols = GetDimMemberAreaSplits(colAx);
            List<MemberArea> rows = GetDimMemberAreaSplits(rowAx);

            Point ptColLbl = this.GetColumnsLabelOrigin();
            Point ptColMem = this.GetColumnsMemberOrigin();
            // An empty column axis built from dimension selections gets a single label cell and no
            // member rectangle.
            if (colAx.Dimensions.Count == 0 && !HasCustomMdx && colAx.UsingDimensionSelections)
            {
                Rectangle lblPos = new Rectangle(ptColLbl.X, ptColLbl.Y, 1, HideColumnLabels == false ? 1 : 0);
                ColumnLabels.Add(lblPos);
            }
            else
            {
                foreach (MemberArea area in cols)
                {
                    Rectangle lblPos = new Rectangle(ptColLbl.X, ptColLbl.Y, area.Size, HideColumnLabels == false ? 1 : 0);
                    // Member blocks run the full data width and are as deep as the split, or zero
                    // deep when column members are hidden.
                    Rectangle memPos = new Rectangle(ptColMem.X, ptColMem.Y, w, HideColumnMembers ? 0 : area.Size);
                    if (area.IsMemProp)
                    {
                        ColumnPropLabels.Add(lblPos);
                        ColumnPropMembers.Add(memPos);
                    }
                    else
                    {
                        ColumnLabels.Add(lblPos);
                        ColumnMembers.Add(memPos);
                    }
                    // Labels advance right and members advance down, so a split of size 2 moves
                    // the label origin two columns right and the member origin two rows down.
                    ptColLbl = new Point(ptColLbl.X + lblPos.Width, ptColLbl.Y);
                    ptColMem = new Point(ptColMem.X, ptColMem.Y + memPos.Height);
                }
            }

            Point ptRowLbl = this.GetRowsLabelOrigin();
            Point ptRowMem = this.GetRowsMemberOrigin();
            if (rowAx.Dimensions.Count == 0 && !HasCustomMdx && rowAx.UsingDimensionSelections)
            {
                Rectangle lblPos = new Rectangle(ptRowLbl.X, ptRowLbl.Y, HideRowLabels == false ? 1 : 0, 1);
                RowLabels.Add(lblPos);
            }
            else
            {
                foreach (MemberArea area in rows)
                {
                    Rectangle lblPos = new Rectangle(ptRowLbl.X, ptRowLbl.Y, area.Size, HideRowLabels == false ? 1 : 0);
                    // Row member blocks run the full data height and are as wide as the split, or
                    // zero wide when row members are hidden.
                    Rectangle memPos = new Rectangle(ptRowMem.X, ptRowMem.Y, HideRowMembers ? 0 : area.Size, h);
                    if (area.IsMemProp)
                    {
                        RowPropLabels.Add(lblPos);
                        RowPropMembers.Add(memPos);
                    }
                    else
                    {
                        RowLabels.Add(lblPos);
                        RowMembers.Add(memPos);
                    }
                    ptRowLbl = new Point(ptRowLbl.X + lblPos.Width, ptRowLbl.Y);
                    // The member origin takes the label origin's new column, so each row member
                    // block sits under its label.
                    ptRowMem = new Point(ptRowLbl.X, ptRowMem.Y);
                }
            }

            //Data
            Data = GetDataArea(ptData);
        }

        /// <summary>
        /// With no title this is empty. A title above the data sits directly below the given filter
        /// rectangle, otherwise it ends just above it, TitleHeight rows tall and one column wide;
        /// e.g. a filter rectangle at row 2 with height 3 and a one-line title gives row 5 or row
        /// 1.
        /// </summary>
        private Rectangle CalculateTitleArea(Rectangle firstFilterRectangle)
        {
            return (UseTitle == false ? Rectangle.Empty :
                TitlePosition == TitlePositions.AboveData ?
                    new Rectangle(firstFilterRectangle.X, firstFilterRectangle.Y + firstFilterRectangle.Height, 1, TitleHeight) :
                    new Rectangle(firstFilterRectangle.X, firstFilterRectangle.Y - TitleHeight, 1, TitleHeight)
                );
        }

        /// <summary>
        /// Computed fresh from the current settings rather than read from the cache; being virtual,
        /// a derived type can supply its own area.
        /// </summary>
        public virtual Rectangle GetDataArea()
        {
            Point ptData = GetDataOrigin();
            return GetDataArea(ptData);
        }
        private Rectangle GetDataArea(Point dataOrig)
        {
            return new Rectangle(dataOrig.X, dataOrig.Y, DataWidth, DataHeight);
        }

        /// <summary>
        /// An unknown hierarchy gives an empty rectangle; otherwise the dimension's axis and its
        /// index in that axis are passed on.
        /// </summary>
        public Rectangle GetDimensionMemberArea(string hierarchy)
        {
            if (!Report.TryFindDimension(hierarchy, out Dimension dim))
            {
                return Rectangle.Empty;
            }
            int idx = dim.Dimensions.IndexOf(dim);

            return GetDimensionMemberArea(dim.Dimensions.Axis.ID, idx);
        }

        /// <summary>
        /// Narrows a cached member block to the single row (columns) or column (rows) of one
        /// dimension; compact axes always use the first and only block. For filters it walks the
        /// visible filters down each filter column and returns that filter's one cell, starting at
        /// the filter origin.
        /// </summary>
        public Rectangle GetDimensionMemberArea(Axes axis, int idx)
        {
            GetGridAreas(
                out var fLbls,
                out var fMems,
                out var cLbls,
                out var cMems,
                out var cpLbls,
                out var cpMems,
                out var rLbls,
                out var rMems,
                out var rpLbls,
                out var rpMems,
                out Rectangle _);

            if (Layout == MultidimensionalLayouts.Compact && CompactAxes.Contains(axis))
            {
                idx = 0;
            }

            switch (axis)
            {
                case Axes.Filters:
                    //precondition fMems.Count == Report.Axes[Axes.Filter].Dimensions.Count
                    DimensionCollection dims = Report.Axes[Axes.Filters].Dimensions;
                    int numCols = 0;
                    int rowsPerFilter = GetFilterRows();
                    Point topLeftPoint = GetFiltersOrigin();
                    int col = topLeftPoint.X, row = topLeftPoint.Y;
                    for (int iDim = 0; iDim < dims.Count; iDim++)
                    {
                        // Hidden filters take no cell and do not advance the position, so asking
                        // for a hidden filter's index ends with an empty rectangle.
                        if (!dims[iDim].Visible)
                        {
                            continue;
                        }

                        if (idx == iDim)
                        {
                            return new Rectangle(col, row, 1, 1);
                        }

                        // numCols counts filters placed in the current filter column; when it
                        // reaches the rows per column, placement wraps to the top two cell columns
                        // further right, e.g. with 2 rows per column the third visible filter
                        // lands at origin X + 2.
                        numCols++;
                        row++;
                        if (numCols == rowsPerFilter)
                        {
                            // With fixed rows and Hidden overflow only the first filter column is
                            // shown, so any filter beyond it has no cell.
                            if (FixFilterRows && FilterOverflowBehaviour == OverflowBehaviour.Hidden)
                            {
                                return Rectangle.Empty;
                            }
                            numCols = 0;
                            row = topLeftPoint.Y;
                            col += 2;
                        }
                    }
                    return Rectangle.Empty;
                case Axes.Columns:
                    //precondition cMems.Count == Report.Axes[Axes.Columns].Dimensions.Count
                    {
                        // Walks the column member blocks one dimension per row; e.g. blocks of
                        // heights 1 and 2 with idx 2 end in the second block at row offset 1.
                        int cMemIdx = 0, cSpanCount = 0, dimCount = 0;
                        while (dimCount < idx)
                        {
                            ++dimCount;
                            ++cSpanCount;
                            if (cSpanCount == cMems[cMemIdx].Height)
                            {
                                ++cMemIdx;
                                cSpanCount = 0;
                            }

                        }
                        //cMems[cMemIdx].Height should now be 1
                        Rectangle mem = cMems[cMemIdx];
                        return new Rectangle(mem.X, mem.Y + cSpanCount, mem.Width, 1);
                    }
                case Axes.Rows:
                    {
                        // Same walk for row member blocks, stepping through their widths.
                        int rMemIdx = 0, rSpanCount = 0, dimCount = 0;
                        while (dimCount < idx)
                        {
                            ++dimCount;
                            ++rSpanCount;
                            if (rSpanCount == rMems[rMemIdx].Width)
                            {
                                ++rMemIdx;
                                rSpanCount = 0;
                            }
                        }

                        Rectangle mem = rMems[rMemIdx];
                        return new Rectangle(mem.X + rSpanCount, mem.Y, 1, mem.Height);
                    }
                default:
                    return Rectangle.Empty;
            }
        }

        /// <summary>
        /// An unknown hierarchy gives an empty rectangle.
        /// </summary>
        public Rectangle GetDimensionMemberPropsArea(string hierarchy)
        {
            if (!Report.TryFindDimension(hierarchy, out Dimension dim))
            {
                return Rectangle.Empty;
            }

            int idx = dim.Dimensions.IndexOf(dim);

            return GetDimensionMemberPropsArea(dim.Dimensions.Axis.ID, idx);
        }


        /// <summary>
        /// idx is used directly as an index into the property member rectangles of the axis, one
        /// per property block; any axis other than Columns uses the row list, and an index past the
        /// end gives an empty rectangle.
        /// </summary>
        public Rectangle GetDimensionMemberPropsArea(Axes axis, int idx)
        {
            GetGridAreas(
                out var fLbls,
                out var fMems,
                out var cLbls,
                out var cMems,
                out var cpLbls,
                out var cpMems,
                out var rLbls,
                out var rMems,
                out var rpLbls,
                out var rpMems,
                out Rectangle _);

            var coll = axis == Axes.Columns ? cpMems : rpMems;

            if (coll == null || coll.Count <= idx)
            {
                return Rectangle.Empty;
            }

            return coll[idx];
        }

        /// <summary>
        /// Chooses how an axis's header cells are split: one cell for a compact axis; one cell per
        /// dimension when the axis comes from custom query text or is not built from dimension
        /// selections; member and property blocks per dimension when properties have their own
        /// cells; otherwise one block covering all dimensions. An empty dimension-selection axis
        /// gives no splits.
        /// </summary>
        private List<MemberArea> GetDimMemberAreaSplits(Axis axis)
        {
            var ret = new List<MemberArea>();

            if (Layout == MultidimensionalLayouts.Compact && CompactAxes.Contains(axis.ID))
            {
                ret.Add(new MemberArea(1, false));
            }
            else if (HasCustomMdx || !axis.UsingDimensionSelections)
            {
                // The report definition does not describe these axes, so the count comes from the
                // dimension count properties, one cell each.
                int count = axis.ID == Axes.Rows ? RowDimensionCount : ColumnDimensionCount;
                for (int i = 0; i < count; i++)
                    ret.Add(new MemberArea(1, false));
            }
            else if (axis.Dimensions.Count > 0)
            {
                if (MemberPropertyInSeperateCell)
                {
                    AddMemberPropAreas(axis, ret);
                }
                else
                {
                    // All dimensions share one block here; GetMemberAreas and
                    // GetDimensionMemberArea cut it per dimension when needed.
                    ret.Add(new MemberArea(axis.Dimensions.Count, false));
                }
            }
            return ret;
        }

        /// <summary>
        /// When the cache holds a single member block covering several dimensions it is split into
        /// one rectangle per dimension row (columns) or column (rows); otherwise the cached list is
        /// returned as is. Axes other than Columns and Rows throw.
        /// </summary>
        public IEnumerable<Rectangle> GetMemberAreas(Axes axis)
        {
            if (axis == Axes.Columns)
            {
                if (m_ColumnMembers.Count == 1)
                {
                    if (m_ColumnMembers[0].Height > 1)
                    {
                        var srcRect = m_ColumnMembers[0];
                        return Enumerable.Range(0, srcRect.Height).Select(i => new Rectangle(srcRect.X, srcRect.Y + i, srcRect.Width, 1));
                    }
                }
                return m_ColumnMembers;
            }
            else if (axis == Axes.Rows)
            {
                if (m_RowMembers.Count == 1)
                {
                    if (m_RowMembers[0].Width > 1)
                    {
                        var srcRect = m_RowMembers[0];
                        return Enumerable.Range(0, srcRect.Width).Select(i => new Rectangle(srcRect.X + i, srcRect.Y, 1, srcRect.Height));
                    }
                }
                return m_RowMembers;
            }
            throw new ArgumentOutOfRangeException();
        }


        /// <summary>
        /// One block of header cells: Size is how many dimension rows or columns it covers and
        /// IsMemProp marks property cells.
        /// </summary>
        private struct MemberArea
        {
            private readonly int m_Size;
            private readonly bool m_IsMemProp;

            public MemberArea(int Size, bool IsMemProp)
            {
                m_Size = Size;
                m_IsMemProp = IsMemProp;
            }

            public int Size { get { return m_Size; } }
            public bool IsMemProp { get { return m_IsMemProp; } }
        }

        /// <summary>
        /// Adds blocks for each dimension in axis order following the display style: member then
        /// properties, properties then member, properties alone (a dimension with none keeps its
        /// member cell), or member alone. Property block size comes from
        /// GetMemberPropertiesCellCount, so grouping by name shrinks it.
        /// </summary>
        private void AddMemberPropAreas(Axis axis, List<MemberArea> ret)
        {
            for (int i = 0; i < axis.Dimensions.Count; i++)
            {
                var dim = axis.Dimensions[i];

                switch (MemberPropertyDisplayStyle)
                {
                    case MemberPropertyDisplayStyles.Member_Property:
                        ret.Add(new MemberArea(1, false));
                        ret.Add(new MemberArea(GetMemberPropertiesCellCount(dim), true));
                        break;
                    case MemberPropertyDisplayStyles.Property_Member:
                        ret.Add(new MemberArea(GetMemberPropertiesCellCount(dim), true));
                        ret.Add(new MemberArea(1, false));
                        break;
                    case MemberPropertyDisplayStyles.Property:
                        if (dim.MemberProperties.Count == 0)
                        {
                            ret.Add(new MemberArea(1, false));
                        }
                        else
                        {
                            ret.Add(new MemberArea(GetMemberPropertiesCellCount(dim), true));
                        }
                        break;
                    case MemberPropertyDisplayStyles.Member:
                        ret.Add(new MemberArea(1, false));
                        break;
                    default:
                        throw new NotImplementedException("Unknown MemberPropertyDisplayStyles");
                }
            }
        }
        // Used when filling Excel SHAPE formulae
        public int VisibleWidth
        {
            get
            {
                // An executed grid with no cells uses the sum of the dimension counts as its width
                // instead of DataWidth.
                if (HasBeenExecuted && EmptyCellset)
                {
                    return ColumnDimensionCount + RowDimensionCount; // may appear larger than necessary but doesn't matter for generated SHAPE function
                }
                return DataWidth;
            }
        }

        public int VisibleWidthIncludingDimensions
        {
            get
            {
                // Width from the filter origin's column to the end of the visible data, or the
                // filter block's width when that is wider; e.g. data starting 3 columns right of
                // the filters with width 4 and 6 filter cells gives max(7, 6) = 7.
                int nDataW = GetDataOrigin().X - GetFiltersOrigin().X + VisibleWidth;
                int nFilterW = GetFilterColumns();
                return (nDataW > nFilterW ? nDataW : nFilterW);
            }
        }

        // Used when filling Excel SHAPE formulae
        public int VisibleHeight
        {
            get
            {
                // An executed grid with no row dimensions or no row members counts as one row
                // high.
                if (HasBeenExecuted)
                {
                    if (NoRowDimensions || RowsEmpty)
                        return 1;
                }
                return DataHeight;
            }
        }

        public int VisibleHeightIncludingDimensions
        {
            get
            {
                // Measured from the filter origin, so a title placed above the filters is not
                // included.
                int nDataH = GetDataOrigin().Y - GetFiltersOrigin().Y + VisibleHeight;
                return nDataH;
            }
        }


        public void GetSlicesByGridColRow(DataEngine de, string[] guids, out List<int> ColumnSlices, out List<int> RowSlices, out bool DimensionsOnCols, out bool DimensionsOnRows)
        {
            // Passes the strings straight on as member unique names.
            GetSlicesByMember(de, guids, out ColumnSlices, out RowSlices, out DimensionsOnCols, out DimensionsOnRows);
        }



        /// <summary>
        /// Resolves each member name to its hierarchy and builds an exact unique-name match for it,
        /// then hands both lists to the predicate overload. The running index is passed so a member
        /// linked to a whole axis can take the hierarchy at the same position on that axis.
        /// </summary>
        public void GetSlicesByMember(DataEngine de, IList<string> MemberNames, out List<int> ColumnSlices, out List<int> RowSlices, out bool DimensionsOnCols, out bool DimensionsOnRows)
        {
            List<string> hiers = new List<string>();
            List<Predicate<MemberInfo>> preds = new List<Predicate<MemberInfo>>();
            int mem = 0;
            foreach (string MemberName in MemberNames)
            {
                hiers.Add(GetHierarchyFromMember(de, MemberName, mem));
                string localmem = MemberName;
                // Each predicate captures its own copy of the name.
                preds.Add(info => info.UniqueName == localmem);
                mem++;
            }

            GetSlicesByMember(de, hiers, preds, out ColumnSlices, out RowSlices, out DimensionsOnCols, out DimensionsOnRows);
        }

        /// <summary>
        /// Sorts the hierarchy and predicate pairs by the axis their hierarchy sits on, dropping
        /// null hierarchies and those not on columns or rows, then finds matching positions on each
        /// axis. When hierarchies were given for both axes and either axis found nothing, both
        /// results are emptied, since a cell needs a match on both.
        /// </summary>
        public void GetSlicesByMember(DataEngine de, IList<string> HierarchyNames, IList<Predicate<MemberInfo>> Predicates, out List<int> ColumnSlices, out List<int> RowSlices, out bool DimensionsOnCols, out bool DimensionsOnRows)
        {
            if (HierarchyNames.Count != Predicates.Count)
            {
                // Hierarchies and predicates are paired by index, so the two counts must match.
                throw new ArgumentException();
            }

            List<string> colHiers = new List<string>();
            List<string> rowHiers = new List<string>();
            List<Predicate<MemberInfo>> colPreds = new List<Predicate<MemberInfo>>();
            List<Predicate<MemberInfo>> rowPreds = new List<Predicate<MemberInfo>>();

            for (int i = 0; i < HierarchyNames.Count; i++)
            {
                string Hier = HierarchyNames[i];
                Predicate<MemberInfo> pred = Predicates[i];
                if (Hier != null)
                {
                    GetDimensionPosition(Hier, out Axes ax, out _);
                    switch (ax)
                    {
                        case Axes.Columns:
                            colHiers.Add(Hier);
                            colPreds.Add(pred);
                            break;
                        case Axes.Rows:
                            rowHiers.Add(Hier);
                            rowPreds.Add(pred);
                            break;
                    }
                }
            }
            ColumnSlices = FindSlice(Axes.Columns, colHiers, colPreds, out DimensionsOnCols);
            RowSlices = FindSlice(Axes.Rows, rowHiers, rowPreds, out DimensionsOnRows);

            if (colHiers.Count > 0 && rowHiers.Count > 0)
            {
                if (ColumnSlices.Count == 0 || RowSlices.Count == 0)
                {
                    ColumnSlices.Clear();
                    RowSlices.Clear();
                    DimensionsOnCols = false;
                    DimensionsOnRows = false;
                }
            }
        }



        /// <summary>
        /// Linked members in the report are checked first: a linked dimension gives its first
        /// hierarchy, a link to another member is followed recursively, and a link to a whole axis
        /// takes the hierarchy at HierIndex on that axis, or null past the end. Other names are
        /// looked up in the cube metadata, and a metadata error gives null, which the predicate
        /// overload skips.
        /// </summary>
        protected string GetHierarchyFromMember(DataEngine de, string Member, int HierIndex)
        {
            foreach (ILinkedMember m in Report.LinkedMembers)
            {
                if (m.UniqueName == Member)
                {
                    if (m.LinkedDimensions.Count > 0)
                    {
                        return m.LinkedDimensions[0];
                    }
                    else if (m.LinkedMembers.Count > 0)
                    {
                        return GetHierarchyFromMember(de, m.LinkedMembers[0], HierIndex);
                    }
                    else if (m.LinkedAxis != Axes.Unknown)
                    {
                        var mialg = MembersOnAxis(m.LinkedAxis);
                        return HierIndex < mialg.Count ? mialg[HierIndex].UniqueName : null;
                    }
                    return null;
                }
            }
            try
            {
                return de.GetMemberProp(Report.Connection, Member, "HIERARCHY_UNIQUE_NAME");
            }
            catch (MetadataException)
            {
                return null;
            }
        }


        /// <summary>
        /// returns gridwideX+Y coordinates of cells whose members match the individual predicates provided
        /// </summary>
        public IEnumerable<Point> FindMemberCells(Axes axis, Predicate<MemberInfo> predicate)
        {
            // Walks every dimension and member on the axis and yields the sheet cell of each
            // match: column members advance across and dimensions down, row members the other way
            // round. As an iterator, the origin is worked out only when enumeration starts, and a
            // null member list yields nothing.
            var infos = axis == Axes.Columns ? MembersOnColumns : MembersOnRows;
            if (infos == null)
            {
                yield break;
            }

            Point MemsOrig = axis == Axes.Columns ? GetColumnsMemberOrigin() : GetRowsMemberOrigin();
            Axis ax = Report.Axes[axis];
            var dims = ax.Dimensions;
            bool usingDimSelections = !HasCustomMdx && ax.UsingDimensionSelections;

            // Property cells can only be sized when the member lists line up with the report's
            // dimension-selection axis; setting dims to null turns that adjustment off.
            if (infos.Count != dims.Count || !usingDimSelections)
            {
                dims = null;
            }

            int DimStartOffset = 0;
            for (int iDim = 0; iDim < infos.Count; ++iDim)
            {
                var dimInfos = infos[iDim];
                for (int iMem = 0; iMem < dimInfos.Count; ++iMem)
                {
                    if (predicate(dimInfos[iMem]))
                    {
                        if (axis == Axes.Columns)
                        {
                            yield return new Point(MemsOrig.X + iMem, MemsOrig.Y + DimStartOffset);
                        }
                        else
                        {
                            yield return new Point(MemsOrig.X + DimStartOffset, MemsOrig.Y + iMem);
                        }
                    }
                }

                // Each dimension takes one header row or column, plus its property cells when
                // those are separate.
                ++DimStartOffset;
                if (MemberPropertyInSeperateCell)
                {
                    DimStartOffset += dims == null ? 0 : GetMemberPropertiesCellCount(dims[iDim]);
                }
            }
        }

        /// <summary>
        /// Finds the indexes of the axis matching the hierarchies with the members provided for the given axis
        /// </summary>
        protected List<int> FindSlice(Axes axis, IList<string> Hiers, IList<Predicate<MemberInfo>> Predicates, out bool FoundMembers)
        {
            // Intersects matches across hierarchies: the first located hierarchy sets the
            // candidate positions and each later one filters them. The loop stops at the first
            // hierarchy that leaves no candidates, including a first hierarchy that cannot be
            // located; FoundMembers is true only if positions remain.
            List<int> PossiblePositions = null;
            if (Hiers == null || Hiers.Count == 0)
            {
                FoundMembers = false;
                return new List<int>();
            }
            for (int i = 0; i < Hiers.Count; i++)
            {
                string Hier = Hiers[i];
                Predicate<MemberInfo> pred = Predicates[i];

                GetDimensionPosition(Hier, out Axes ax, out int pos);
                if (ax != Axes.Unknown)
                {
                    if (PossiblePositions == null)
                    {
                        PossiblePositions = FindSlice(axis, pos, pred);
                    }
                    else
                    {
                        PossiblePositions = FindSlice(axis, pos, pred, PossiblePositions);
                    }
                }
                if (PossiblePositions == null || PossiblePositions.Count == 0)
                {
                    break;
                }
            }

            FoundMembers = (PossiblePositions != null && PossiblePositions.Count != 0);
            return PossiblePositions;
        }
        /// <summary>
        /// Lists every position on the axis whose member in the given dimension passes the
        /// predicate; no members on the axis gives an empty list.
        /// </summary>
        private List<int> FindSlice(Axes axis, int DimensionIndex, Predicate<MemberInfo> predicate)
        {
            var vec = new List<int>();
            var dims = axis == Axes.Columns ? MembersOnColumns : MembersOnRows;
            if (dims != null && dims.Count > 0)
            {
                List<MemberInfo> mems = dims[DimensionIndex];
                for (int i = 0; i < mems.Count; i++)
                {
                    if (predicate(mems[i]))
                    {
                        vec.Add(i);
                    }
                }
            }
            return vec;
        }
        /// <summary>
        /// Keeps only earlier candidates whose member in this dimension also passes; e.g.
        /// candidates 0, 3, 5 with matches at 3 and 4 give 3.
        /// </summary>
        private List<int> FindSlice(Axes axis, int DimensionIndex, Predicate<MemberInfo> predicate, List<int> PossiblePositions)
        {
            var vec = new List<int>();
            var dims = axis == Axes.Columns ? MembersOnColumns : MembersOnRows;
            if (dims != null)
            {
                List<MemberInfo> mems = dims[DimensionIndex];
                foreach (int i in PossiblePositions)
                {
                    if (predicate(mems[i]))
                    {
                        vec.Add(i);
                    }
                }
            }
            return vec;
        }


        public List<int> GetLowestLevel(Axes axis)
        {
            return GetLowHighLevel(axis, true);
        }

        public List<int> GetHighestLevel(Axes axis)
        {
            return GetLowHighLevel(axis, false);
        }


        /// <summary>
        /// Finds, for each dimension on the axis, the deepest (largest level number) or shallowest
        /// level present, then keeps positions where every dimension's member is at that level.
        /// e.g. one dimension with levels 0, 1, 1, 2: lowest gives [3], highest gives [0]. The
        /// member lists must be populated, and each must hold at least DataWidth or DataHeight
        /// entries.
        /// </summary>
        private List<int> GetLowHighLevel(Axes axis, bool lowest)
        {
            List<MemberInfoList> dims;
            int size;
            if (axis == Axes.Columns)
            {
                size = DataWidth;
                dims = MembersOnColumns;
            }
            else
            {
                size = DataHeight;
                dims = MembersOnRows;
            }

            int[] lvlsOnAxis = new int[dims.Count];

            //get level on each dimension
            for (int i = 0; i < dims.Count; ++i)
            {
                lvlsOnAxis[i] = lowest ? GetMax(dims[i]) : GetMin(dims[i]);
            }

            List<int> indexes = new List<int>();

            bool allDimLvls;

            for (int i = 0; i < size; ++i)
            {
                allDimLvls = true;
                for (int j = 0; j < dims.Count; ++j)
                {
                    if (dims[j][i].LevelNumber != lvlsOnAxis[j])
                    {
                        allDimLvls = false;
                        break;
                    }
                }
                if (allDimLvls)
                {
                    indexes.Add(i);
                }
            }

            return indexes;
        }

        private int GetMax(List<MemberInfo> mems)
        {
            // An empty list gives Int32.MinValue, which no member level matches.
            int max = Int32.MinValue;
            foreach (MemberInfo mem in mems)
            {
                max = Math.Max(mem.LevelNumber, max);
            }
            return max;
        }

        private int GetMin(List<MemberInfo> mems)
        {
            int min = Int32.MaxValue;
            foreach (MemberInfo mem in mems)
            {
                min = Math.Min(mem.LevelNumber, min);
            }
            return min;

        }
        /// <summary>
        /// Resolves each level unique name to its hierarchy and level number through the data
        /// engine, then applies the list-based overload.
        /// </summary>
        public void GetSlicesByLevel(DataEngine de, IEnumerable<string> LevelUniqueNames, out List<int> ColumnSlices, out List<int> RowSlices, out bool DimensionsOnCols, out bool DimensionsOnRows)
        {
            var levels = new List<GridLevel>();
            foreach (string lvlUN in LevelUniqueNames)
            {
                GridLevel GL;
                GL.HierarchyUniqueName = de.GetLevelProp(this.Report.Connection, lvlUN, "HIERARCHY_UNIQUE_NAME");
                GL.LevelNumber = Convert.ToInt32(de.GetLevelProp(this.Report.Connection, lvlUN, "LEVEL_NUMBER"));
                levels.Add(GL);
            }
            GetSlicesByLevel(levels, out ColumnSlices, out RowSlices, out DimensionsOnCols, out DimensionsOnRows);
        }

        // Use lists so that we don't have to do any more array copying if we use a LINQ query on the result
        public void GetSlicesByLevel(IEnumerable<string> HierarchyUniqueNames, IEnumerable<int> LevelNumbers, out List<int> ColumnSlices, out List<int> RowSlices, out bool DimensionsOnCols, out bool DimensionsOnRows)
        {
            var levels = new List<GridLevel>();

            // Walks the level numbers in step with the hierarchy names so each pair forms one
            // level; a shorter list of either kind throws ArgumentException.
            using (var lvlNums = LevelNumbers.GetEnumerator())
            {
                foreach (string hier in HierarchyUniqueNames)
                {
                    if (!lvlNums.MoveNext())
                        throw new ArgumentException("Not enough levels");

                    GridLevel GL;
                    GL.HierarchyUniqueName = hier;
                    GL.LevelNumber = lvlNums.Current;

                    levels.Add(GL);
                }

                if (lvlNums.MoveNext())
                    throw new ArgumentException("Not enough hiers");
            }

            GetSlicesByLevel(levels, out ColumnSlices, out RowSlices, out DimensionsOnCols, out DimensionsOnRows);
        }

        /// <summary>
        /// Starts with every column and row position wanted and, for each dimension that matches a
        /// requested hierarchy, drops positions whose member is not at the requested level; the
        /// positions still wanted come back in order. Two levels asked for on the same hierarchy
        /// leave none. The Dimensions flags say whether any requested hierarchy sat on that axis,
        /// since an axis with no match keeps every position.
        /// </summary>
        private void GetSlicesByLevel(IList<GridLevel> Levels, out List<int> ColumnSlices, out List<int> RowSlices, out bool DimensionsOnCols, out bool DimensionsOnRows)
        {
            int w = DataWidth;
            int h = DataHeight;
            int wD = ColumnDimensionCount;
            int hD = RowDimensionCount;

            var colWanted = new bool[w];
            var rowWanted = new bool[h];

            var colSlices = new List<int>();
            var rowSlices = new List<int>();

            InitialiseToTrue(colWanted);
            InitialiseToTrue(rowWanted);

            DimensionsOnCols = false;
            DimensionsOnRows = false;

            // The loops run to the dimension counts and index the member lists directly, so no
            // count override larger than the lists may be active during this call.
            for (int i = 0; i < ColumnDimensionCount; i++)
            {
                var mil = MembersOnColumns[i];
                foreach (GridLevel L in Levels)
                {
                    if (L.HierarchyUniqueName == mil.UniqueName)
                    {
                        DimensionsOnCols = true;
                        for (int j = 0; j < w; j++)
                        {
                            if (colWanted[j])
                            {
                                if (mil[j].LevelNumber != L.LevelNumber)
                                {
                                    colWanted[j] = false;
                                }
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < RowDimensionCount; i++)
            {
                var mil = MembersOnRows[i];
                foreach (GridLevel L in Levels)
                {
                    if (L.HierarchyUniqueName == mil.UniqueName)
                    {
                        DimensionsOnRows = true;
                        for (int j = 0; j < h; j++)
                        {
                            if (rowWanted[j])
                            {
                                if (mil[j].LevelNumber != L.LevelNumber)
                                {
                                    rowWanted[j] = false;
                                }
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < colWanted.Length; i++)
            {
                if (colWanted[i])
                {
                    colSlices.Add(i);
                }
            }

            for (int i = 0; i < rowWanted.Length; i++)
            {
                if (rowWanted[i])
                {
                    rowSlices.Add(i);
                }
            }

            ColumnSlices = colSlices;
            RowSlices = rowSlices;
        }
        protected void InitialiseToTrue(bool[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = true;
            }
        }



        /// <summary>
        /// Pairs a hierarchy unique name with a level number for the level-based slice search.
        /// </summary>
        private struct GridLevel
        {
            internal string HierarchyUniqueName;
            internal int LevelNumber;
        }

        /// <summary>
        /// Load up a grid definition from xml.  The reader node is the grid node.
        /// </summary>
        /// <param name="reader">The reader positioned on the grid node.</param>
        public override void ReadXml(XmlReader reader)
        {
            // The connection id is held until the closing tag because a report element later in
            // the stream replaces Report and its connection; applying it at the end puts it on the
            // final connection.
            int? connectionIdInGrid = null;

            // Any other node throws, so the caller must position the reader on the grid element.
            if (reader.LocalName != "grid")
            {
                throw new Exception("Unexpected Node");
            }

            // Read before the attributes, because moving through attributes changes the node the
            // reader reports on.
            bool isEmpty = reader.IsEmptyElement;

            // Read the attributes

            while (reader.MoveToNextAttribute())
            {
                switch (reader.LocalName)
                {
                    case "id":
                        this.Id = reader.Value;
                        break;
                }
            }

            // An empty grid element keeps the constructor defaults and returns without caching
            // areas.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Reader at start of grid elements
            int gridx = 0;
            int gridy = 0;
            // Runs until the closing grid tag; each case consumes its element so the next pass
            // sees the following sibling, and unrecognised elements go to ReadUnknownElement.
            while (true)
            {
                switch (reader.LocalName)
                {
                    // At the closing tag the collected x and y become the stored position, the
                    // saved connection id is applied, execution and submit state are reset because
                    // member lists are not stored, and areas are cached from the loaded settings.
                    case "grid":
                        reader.Read();  // Go past </grid> element
                        this.Position = new Point(gridx, gridy);
                        if (this.Report != null && this.Report.Connection != null && connectionIdInGrid.HasValue)
                        {
                            this.Report.Connection.Id = connectionIdInGrid.Value;
                        }
                        HasBeenExecuted = false;
                        LastSubmit = null;

                        StoreGridAreas();
                        return; // Outer Loop
                    case "x":
                        gridx = reader.ReadElementContentAsInt();
                        break;
                    case "y":
                        gridy = reader.ReadElementContentAsInt();
                        break;
                    // gridx and gridy hold one-based coordinates, so one is subtracted to match
                    // the zero-based x and y elements.
                    case "gridx":
                        gridx = reader.ReadElementContentAsInt() - 1;
                        break;
                    case "gridy":
                        gridy = reader.ReadElementContentAsInt() - 1;
                        break;
                    // Both password forms may be read; VerifyPassword uses password2 whenever it
                    // is present.
                    case "password":
                        PasswordHash = reader.ReadElementContentAsString();
                        break;
                    case "password2":
                        PasswordHash2 = reader.ReadElementContentAsString();
                        break;
                    case "applyrestrictionsinexcel":
                        ApplyRestrictionsInExcel = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "applycubeformatting":
                        ApplyCubeFormatting = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "expandsetsonheaders":
                        ExpandSetsOnHeaders = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "formatnoborders":
                        FormatNoBorders = IsTrue(reader.ReadElementContentAsString());
                        break;

                    // Stored dimension counts let ColumnDimensionCount and RowDimensionCount lay
                    // the grid out before it has run.
                    case "coldimcount":
                        _colDimCount = reader.ReadElementContentAsInt();
                        break;

                    case "rowdimcount":
                        _rowDimCount = reader.ReadElementContentAsInt();
                        break;

                    // Goes through the setters into the stored sizes that DataWidth and DataHeight
                    // fall back to.
                    case "datawidth":
                        DataWidth = reader.ReadElementContentAsInt();
                        break;
                    case "dataheight":
                        DataHeight = reader.ReadElementContentAsInt();
                        break;

                    case "maintainfreezepanes":
                        MaintainFreezePanes = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "freezepane":
                        FreezePane = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "writebackrefreshaftererror":
                        {
                            WritebackRefreshAfterError = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }

                    case "showchildrencomments":
                        {
                            this.ShowChildrenComments = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }
                    case "showcomments":
                        {
                            this.ShowComments = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }

                    case "showcommentsastext":
                        {
                            this.ShowCommentsAsText = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }

                    case "allowcomments":
                        {
                            this.AllowComments = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }
                    case "allowpivottableactions":
                        {
                            this.AllowPivotTableActions = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }
                    case "activecelltracking":
                        this.ActiveCellTracking = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "activecelltrackingonmems":
                        this.ActiveCellTrackingOnMembers = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "activecelltrackoutputttype":
                        this.ActiveCellTrackingOutputType = (MemberSelectedOutputTypes)reader.ReadElementContentAsInt();
                        break;
                    case "activecellapplyformat":
                        this.ActiveCellApplyFormat = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "activemembers":
                        ActiveMembers.Clear();
                        ActiveMembers.ReadXml(reader);
                        break;
                    // Range values sit inside a wrapper element: step into it, read the range as
                    // an unknown element, then step past the wrapper's end tag.
                    case "linkto":
                        {
                            reader.Read();
                            LinkTo = this.ReadUnknownElement(reader) as Range;
                            reader.Read(); // end of link to
                            break;
                        }
                    case "activecols":
                        reader.Read(); // range element
                        this.ActiveColumnsOutput = ReadUnknownElement(reader) as Range;
                        reader.Read(); // end of active cols
                        break;
                    case "activerows":
                        reader.Read(); // range element
                        this.ActiveRowsOutput = ReadUnknownElement(reader) as Range;
                        reader.Read(); // end of active rows
                        break;
                    case "actionlist":
                        reader.Read(); // range element
                        this.ActionList = ReadUnknownElement(reader) as Range;
                        reader.Read(); // end of actionlist
                        break;
                    case "activateonselect":
                        ActivateRangeOnSelection = Workbook.ReadRangeElementWithName(reader, "activateonselect", ReadUnknownElement);
                        break;
                    case "guid":
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;

                    case "filtercolumns":
                        this.FilterColumns = reader.ReadElementContentAsInt();
                        // Values below one are raised to one because GetFilterRows divides by
                        // FilterColumns.
                        if (this.FilterColumns < 1)
                            this.FilterColumns = 1;
                        break;

                    case "filtershidden":
                        FiltersHidden = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "fixfilterrows":
                        FixFilterRows = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "fixfilterrowscount":
                        FixFilterRowsCount = reader.ReadElementContentAsInt();
                        break;

                    case "filteroverflowbehaviour":
                        FilterOverflowBehaviour = (OverflowBehaviour)reader.ReadElementContentAsInt();
                        break;
                    case "filterlabelandmemberinsamecell":
                        FilterLabelAndMemberInSameCell = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "refreshonload":
                    // Older element names map onto the same setting.
                    case "autorefreshonopen": // Legacy
                        RefreshOnLoad = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "refreshondrivingcellchange":
                    case "autorefreshoncell": // Legacy
                        RefreshOnDrivingCellChange = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "refreshonreportlinkchange":
                        this.RefreshOnReportLinkChange = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "warnondrivecelloutofsync":
                        this.WarnOnDrivingCellOutOfSync = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "displaycellerrordescription":
                        this.DisplayCellErrorDescription = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "automergeoverflowingtext":
                        this.AutomergeOverflowingText = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "drillindicator":
                        ShowDrillIndicator = IsTrue(reader.ReadElementContentAsString());
                        break;


                    case "hidedimensionlabels":
                        this.HideDimensionLabels = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "hidedimensionlabelindicators":
                        this.HideDimensionLabelIndicators = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "hidecolmems":
                        HideColumnMembers = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "hidecollbls":
                        HideColumnLabels = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "hiderowmems":
                        HideRowMembers = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "hiderowlbls":
                        HideRowLabels = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "indentdrilled":
                        IndentDrilledMembers = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "usecellindent":
                        this.IndentUsingCellIndent = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "indentreversed":
                        this.IndentReversed = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "gapbetweenfiltersanddata":
                        this.GapBetweenFiltersAndData = reader.ReadElementContentAsInt();
                        break;

                    case "indentspaces":
                        IndentSpaces = reader.ReadElementContentAsInt();
                        break;

                    case "usecustomemptycellval":
                        UseCustomEmptyCell = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "customemptycellval":
                        CustomEmptyCellValue = reader.ReadElementContentAsString();
                        break;

                    case "shiftcolumns":
                        ShiftColumns = (ShiftCells)reader.ReadElementContentAsInt();
                        break;
                    case "shiftrows":
                        ShiftRows = (ShiftCells)reader.ReadElementContentAsInt();
                        break;

                    case "insertedvaluehandling":
                        InsertedValueHandling = (InsertedValueHandling)reader.ReadElementContentAsInt();
                        break;

                    case "commentsignorehierarchies":
                        CommentsIgnoreHierarchies.Clear();
                        CommentsIgnoreHierarchies.ReadXml(reader, "commentsignorehierarchies", "hierarchy");
                        break;

                    case "lastreaddata":
                        this.LastReadData.ReadXml(reader);
                        break;

                    case "hidemenuitems":
                        HideMenuItems.Clear();
                        HideMenuItems.ReadXml(reader, "hidemenuitems", "menuitem");
                        break;


                    case "fillformulas":
                        this.FillFormulaeNextToGrid = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "addexceltable":
                        this.AddExcelTable = IsTrue(reader.ReadElementContentAsString());
                        break;
                    // A title element also sets Name; a name element after it overrides that, and
                    // WriteXml writes title before name.
                    case "title":
                        {
                            this.Title = reader.ReadElementContentAsString();
                            this.Name = this.Title;
                            break;
                        }
                    case "name":
                        this.Name = reader.ReadElementContentAsString();
                        break;
                    case "usetitle":
                        this.UseTitle = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "titlepos":
                        this.TitlePosition = (TitlePositions)reader.ReadElementContentAsInt();
                        break;

                    case "mergecolumncells":
                        this.MergeColumnCells = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "mergerowcells":
                        this.MergeRowCells = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "trackwaitforaction":
                        this.TrackWaitForAction = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "mergeclientsubtotals":
                        this.MergeClientSubtotals = IsTrue(reader.ReadElementContentAsString());
                        break;

                    // The older single merge flag sets both column and row merging.
                    case "mergecells": // Legacy
                        this.MergeColumnCells = IsTrue(reader.ReadElementContentAsString());
                        this.MergeRowCells = MergeColumnCells;
                        break;

                    // The element name differs from the property; WriteXml uses the same element
                    // name.
                    case "clearcontentsonly":
                        {
                            LeaveUserFormatting = IsTrue(reader.ReadElementContentAsString());
                            break;
                        }
                    case "leaveuserformulae":
                        this.LeaveUserFormulae = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "custommdx":
                        CustomMdx = reader.ReadElementContentAsString();
                        break;

                    // Replaces the whole report, connection included, which is why the saved
                    // connection id is applied only at the end.
                    case "report":
                        this.Report = new Data.ReportDefinition.Report();
                        this.Report.ReadXml(reader);
                        break;

                    case "clientsorts":
                        this.ClientSets.ReadXml(reader);
                        break;

                    case "gridcharts":
                        // Cleared first so stored charts replace the current ones.
                        this.Charts.Clear();
                        this.Charts.ReadXml(reader);
                        break;

                    case "linkednamedranges":
                        this.NamedRanges.ReadXml(reader);
                        break;

                    case "connectionid":
                        connectionIdInGrid = reader.ReadElementContentAsInt(); ;
                        break;

                    case "mempropdisplay":
                        MemberPropertyDisplayStyle = (MemberPropertyDisplayStyles)reader.ReadElementContentAsInt();
                        break;

                    case "mempropincell":
                        this.MemberPropertyInSeperateCell = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "mempropgrpbyname":
                        this.MemberPropertyGroupByName = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "memproptyped":
                        this.MemberPropertyTyped = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "mempropremoveempty":
                        this.MemberPropertyRemoveEmptyValues = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "autoexpand":
                        this.AutoFitColumns = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "autofitrows":
                        this.AutoFitRows = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "writeback":
                        this.WritebackOptions.ReadXml(reader);
                        break;

                    case "writebackrefreshtype":
                        this.WritebackRefreshType = (WritebackRefreshTypes)reader.ReadElementContentAsInt();
                        break;
                    case "booleanrendertype":
                        this.BooleanRenderType = (BooleanRenderTypes)reader.ReadElementContentAsInt();
                        break;

                    case "quickbreakoutdef":
                        this.QuickBreakoutDef.ReadXml(reader);
                        break;

                    case "permissions":
                        this.Permissions.ReadXml(reader);
                        break;

                    case "serialisationinfo":
                        this.LastSerialiseInfo.ReadXml(reader);
                        break;
                    case "layout":
                        this.Layout = (MultidimensionalLayouts)reader.ReadElementContentAsInt();
                        break;
                    case "compactAxes":
                        // Axis values are parsed as invariant-culture integers and cast to the
                        // enum.
                        this.CompactAxes.ReadXml(reader, "compactAxes", "axis", s => (Axes)int.Parse(s, CultureInfo.InvariantCulture));
                        break;
                    case "slicehighlightareas":
                        SliceHighlightAreas.ReadXml(reader);
                        break;
                    case "useformatsheetrowheights":
                        UseFormatSheetRowHeights = IsTrue(reader.ReadElementContentAsString());
                        break;
                    // Unrecognised elements are handed to ReadUnknownElement so the loop moves
                    // past them.
                    default:
                        this.ReadUnknownElement(reader);
                        break;
                }

            }

        }

        /// <summary>
        /// Writes the settings as child elements of a grid element. ReadXml switches on element
        /// names, so order matters only where two elements set the same value, as title and name
        /// do. The position is refreshed from the location range first, and only one password form
        /// is written, the newer one when set. Member lists are not written, but dimension counts
        /// and data sizes are, so the grid can be laid out again before it next runs.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("grid");
            if (!String.IsNullOrEmpty(this.Id))
            {
                writer.WriteAttributeString("id", this.Id);
            }

            this.CheckGridRangeMove();
            writer.WriteElementString("x", Position.X.ToString());
            writer.WriteElementString("y", Position.Y.ToString());

            if (PasswordHash2 != null)
            {
                writer.WriteElementString("password2", PasswordHash2);
            }
            else if (PasswordHash != null)
            {
                writer.WriteElementString("password", PasswordHash);
            }
            writer.WriteElementString("applyrestrictionsinexcel", BoolToString(ApplyRestrictionsInExcel));
            writer.WriteElementString("applycubeformatting", BoolToString(ApplyCubeFormatting));
            writer.WriteElementString("expandsetsonheaders", BoolToString(this.ExpandSetsOnHeaders));
            writer.WriteElementString("formatnoborders", BoolToString(FormatNoBorders));

            // Written through the count properties, so an active override or the live member lists
            // decide what is stored.
            writer.WriteElementString("coldimcount", this.ColumnDimensionCount.ToString());
            writer.WriteElementString("rowdimcount", this.RowDimensionCount.ToString());

            // Save the data width and data height for serialisation purposes
            writer.WriteElementString("datawidth", this.DataWidth.ToString());
            writer.WriteElementString("dataheight", this.DataHeight.ToString());

            writer.WriteElementString("guid", this.Guid.ToString());


            //Filters
            writer.WriteElementString("filtershidden", BoolToString(this.FiltersHidden));
            writer.WriteElementString("filtercolumns", this.FilterColumns.ToString());
            writer.WriteElementString("fixfilterrows", BoolToString(this.FixFilterRows));
            writer.WriteElementString("fixfilterrowscount", this.FixFilterRowsCount.ToString());
            writer.WriteElementString("filteroverflowbehaviour", Convert.ToInt32(this.FilterOverflowBehaviour).ToString());
            writer.WriteElementString("filterlabelandmemberinsamecell", BoolToString(this.FilterLabelAndMemberInSameCell));

            // Drilling
            writer.WriteElementString("drillindicator", BoolToString(this.ShowDrillIndicator));

            // Indent - let write back handle indent in data section
            writer.WriteElementString("indentdrilled", BoolToString(this.IndentDrilledMembers));

            writer.WriteElementString("usecellindent", BoolToString(this.IndentUsingCellIndent));
            writer.WriteElementString("indentspaces", this.IndentSpaces.ToString());
            writer.WriteElementString("indentreversed", BoolToString(this.IndentReversed));

            //Dynamic grid settings
            writer.WriteElementString("refreshonload", BoolToString(RefreshOnLoad));
            writer.WriteElementString("refreshondrivingcellchange", BoolToString(RefreshOnDrivingCellChange));
            writer.WriteElementString("refreshonreportlinkchange", BoolToString(RefreshOnReportLinkChange));
            writer.WriteElementString("warnondrivecelloutofsync", BoolToString(WarnOnDrivingCellOutOfSync));
            writer.WriteElementString("displaycellerrordescription", BoolToString(DisplayCellErrorDescription));
            writer.WriteElementString("automergeoverflowingtext", BoolToString(AutomergeOverflowingText));

            //Freeze Panes
            writer.WriteElementString("maintainfreezepanes", BoolToString(MaintainFreezePanes));
            writer.WriteElementString("freezepane", BoolToString(FreezePane));

            writer.WriteElementString("hidedimensionlabels", BoolToString(HideDimensionLabels));
            writer.WriteElementString("hidedimensionlabelindicators", BoolToString(HideDimensionLabelIndicators));
            writer.WriteElementString("hidecolmems", BoolToString(HideColumnMembers));
            writer.WriteElementString("hidecollbls", BoolToString(HideColumnLabels));
            writer.WriteElementString("hiderowmems", BoolToString(HideRowMembers));
            writer.WriteElementString("hiderowlbls", BoolToString(HideRowLabels));
            writer.WriteElementString("usecustomemptycellval", BoolToString(UseCustomEmptyCell));

            writer.WriteElementString("customemptycellval", CustomEmptyCellValue);

            writer.WriteElementString("gapbetweenfiltersanddata", GapBetweenFiltersAndData.ToString());

            writer.WriteElementString("shiftcolumns", Convert.ToInt32(ShiftColumns).ToString());
            writer.WriteElementString("shiftrows", Convert.ToInt32(ShiftRows).ToString());

            writer.WriteElementString("insertedvaluehandling", ((int)InsertedValueHandling).ToString());

            writer.WriteElementString("fillformulas", BoolToString(this.FillFormulaeNextToGrid));
            writer.WriteElementString("addexceltable", BoolToString(this.AddExcelTable));

            writer.WriteElementString("title", this.Title);
            writer.WriteElementString("name", this.Name);
            writer.WriteElementString("usetitle", BoolToString(this.UseTitle));
            writer.WriteElementString("titlepos", Convert.ToInt32(this.TitlePosition).ToString());

            writer.WriteElementString("showchildrencomments", BoolToString(this.ShowChildrenComments));
            writer.WriteElementString("showcomments", BoolToString(this.ShowComments));
            writer.WriteElementString("showcommentsastext", BoolToString(this.ShowCommentsAsText));
            writer.WriteElementString("allowcomments", BoolToString(this.AllowComments));
            writer.WriteElementString("allowpivottableactions", BoolToString(this.AllowPivotTableActions));

            // Last read data is written only in deferred-scan mode, the only mode in which
            // SetLastReadDataTuples collects it.
            if (this.WritebackOptions.DoDeferScan)
                this.LastReadData.WriteXml(writer);

            this.ActiveMembers.WriteXml(writer);
            writer.WriteElementString("activecelltracking", BoolToString(this.ActiveCellTracking));
            writer.WriteElementString("activecelltrackingonmems", BoolToString(this.ActiveCellTrackingOnMembers));
            writer.WriteElementString("activecelltrackoutputttype", Convert.ToInt32(this.ActiveCellTrackingOutputType).ToString());
            writer.WriteElementString("activecellapplyformat", BoolToString(this.ActiveCellApplyFormat));

            if (LinkTo != null)
            {
                writer.WriteStartElement("linkto");
                Workbook.WriteRangeElement(writer, this.LinkTo, false);
                writer.WriteEndElement();
            }
            if (ActiveColumnsOutput != null)
            {
                writer.WriteStartElement("activecols");
                Workbook.WriteRangeElement(writer, this.ActiveColumnsOutput, false);
                writer.WriteEndElement();
            }
            if (ActiveRowsOutput != null)
            {
                writer.WriteStartElement("activerows");
                Workbook.WriteRangeElement(writer, this.ActiveRowsOutput, false);
                writer.WriteEndElement();
            }
            if (ActionList != null)
            {
                writer.WriteStartElement("actionlist");
                Workbook.WriteRangeElement(writer, this.ActionList, false);
                writer.WriteEndElement();
            }
            if (ActivateRangeOnSelection != null)
            {
                Workbook.WriteRangeElementWithName(writer, ActivateRangeOnSelection, "activateonselect");
            }
            writer.WriteElementString("trackwaitforaction", BoolToString(this.TrackWaitForAction));
            writer.WriteElementString("mergerowcells", BoolToString(this.MergeRowCells));
            writer.WriteElementString("mergecolumncells", BoolToString(this.MergeColumnCells));
            writer.WriteElementString("mergeclientsubtotals", BoolToString(this.MergeClientSubtotals));
            writer.WriteElementString("clearcontentsonly", BoolToString(this.LeaveUserFormatting));
            writer.WriteElementString("leaveuserformulae", BoolToString(this.LeaveUserFormulae));

            writer.WriteElementString("custommdx", this.CustomMdx);

            this.HideMenuItems.WriteXml(writer, "hidemenuitems", "menuitem", false);

            this.CommentsIgnoreHierarchies.WriteXml(writer, "commentsignorehierarchies", "hierarchy", false);


            Report.WriteXml(writer, false);

            this.ClientSets.WriteXml(writer);

            writer.WriteElementString("mempropdisplay", Convert.ToInt32(this.MemberPropertyDisplayStyle).ToString());
            writer.WriteElementString("mempropincell", BoolToString(this.MemberPropertyInSeperateCell));
            writer.WriteElementString("mempropgrpbyname", BoolToString(this.MemberPropertyGroupByName));
            writer.WriteElementString("memproptyped", BoolToString(this.MemberPropertyTyped));
            writer.WriteElementString("mempropremoveempty", BoolToString(this.MemberPropertyRemoveEmptyValues));

            writer.WriteElementString("autoexpand", BoolToString(this.AutoFitColumns));
            writer.WriteElementString("autofitrows", BoolToString(this.AutoFitRows));

            this.NamedRanges.WriteXml(writer);
            this.Charts.WriteXml(writer);

            this.WritebackOptions.WriteXml(writer);

            writer.WriteElementString("writebackrefreshtype", ((int)this.WritebackRefreshType).ToString());
            writer.WriteElementString("writebackrefreshaftererror", BoolToString(this.WritebackRefreshAfterError));

            writer.WriteElementString("booleanrendertype", ((int)this.BooleanRenderType).ToString());

            this.QuickBreakoutDef.WriteXml(writer);

            this.Permissions.WriteXml(writer);

            this.LastSerialiseInfo.WriteXml(writer);

            writer.WriteElementString("layout", ((int)this.Layout).ToString());
            this.CompactAxes.WriteXml(writer, "compactAxes", "axis", ax => ((int)ax).ToString(CultureInfo.InvariantCulture), false);

            this.SliceHighlightAreas.WriteXml(writer);

            writer.WriteElementString("useformatsheetrowheights", BoolToString(this.UseFormatSheetRowHeights));

            writer.WriteEndElement();
        }

        /// <summary>A copy of the chart list, for loops that remove charts from the grid.</summary>
        public List<GridChart> CloneCharts() => Charts.ToList();

        /// <summary>The custom MDX formula without its leading '=', as worksheet evaluation takes it.</summary>
        public string GetCustomMdxFixedForEvaluation() => CustomMdx?.TrimStart('=');

        /// <summary>
        /// The settings the grid options editor shows, as a "gridoptions" element named like the editor's fields;
        /// UpdateOptions reads the same form (fields left out keep their value).
        /// </summary>
        public XmlElement GetOptionsXml(XmlDocument doc)
        {
            var el = doc.CreateElement("gridoptions");
            // Booleans use the same BoolToString form as WriteXml so UpdateOptions can read them
            // back with IsTrue; other values are written in invariant culture to match the
            // invariant parsing there.
            void Add(string name, object value) => el.AppendChild(doc.CreateElement(name)).InnerText = value is bool b ? BoolToString(b) : Convert.ToString(value, CultureInfo.InvariantCulture);
            // autosize is the editor's name for AutoFitColumns, which WriteXml stores as
            // autoexpand.
            Add("autosize", AutoFitColumns);
            Add("writebackrefreshtype", (int)WritebackRefreshType);
            Add("title", Title);
            Add("mergecolumncells", MergeColumnCells);
            Add("mergerowcells", MergeRowCells);
            Add("drillindicator", ShowDrillIndicator);
            Add("indentdrilled", IndentDrilledMembers);
            Add("indentspaces", IndentSpaces);
            Add("mempropincell", MemberPropertyInSeperateCell);
            Add("mempropdisplay", (int)MemberPropertyDisplayStyle);
            Add("filtershidden", FiltersHidden);
            return el;
        }

        /// <summary>
        /// Malformed text throws from LoadXml before any setting changes.
        /// </summary>
        public void UpdateOptions(string optionsXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(optionsXml);
            UpdateOptions(doc.DocumentElement);
        }

        /// <summary>
        /// Applies each known child element by name and ignores the rest; a numeric field that is
        /// not an invariant integer throws after earlier fields have already been applied.
        /// </summary>
        public void UpdateOptions(XmlElement options)
        {
            foreach (XmlElement e in options.ChildNodes.OfType<XmlElement>())
            {
                string v = e.InnerText;
                switch (e.Name)
                {
                    case "autosize": AutoFitColumns = IsTrue(v); break;
                    case "writebackrefreshtype": WritebackRefreshType = (WritebackRefreshTypes)int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "title": Title = v; break;
                    case "mergecolumncells": MergeColumnCells = IsTrue(v); break;
                    case "mergerowcells": MergeRowCells = IsTrue(v); break;
                    case "drillindicator": ShowDrillIndicator = IsTrue(v); break;
                    case "indentdrilled": IndentDrilledMembers = IsTrue(v); break;
                    case "indentspaces": IndentSpaces = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "mempropincell": MemberPropertyInSeperateCell = IsTrue(v); break;
                    case "mempropdisplay": MemberPropertyDisplayStyle = (MemberPropertyDisplayStyles)int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "filtershidden": FiltersHidden = IsTrue(v); break;
                }
            }
        }

        //used by Workbook to create a copy of the report to do checking for Breakouts
        public string GetFinalMDX(Worksheet oSheet)
        {
            // Substitutes each xl3parm token with the value of the range it names on the given
            // sheet; the list of ranges found is discarded.
            string ret;
            ParseXL3Parms(CustomMdx, oSheet, out ret);
            return ret;
        }

        /// <summary>
        /// Copies the query text piece by piece: text between tokens is kept, each xl3parm(...)
        /// token is replaced by the value of the range its argument names, and the ranges found are
        /// returned. The match is non-greedy, so a token ends at the first closing parenthesis;
        /// e.g. "a xl3parm(B2) b" with B2 holding 5 gives "a 5 b". A token whose range cannot be
        /// found is dropped from the text.
        /// </summary>
        private static List<Range> ParseXL3Parms(string strMDX, Worksheet oSheet, out string strFinalMDX)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // get a list of xl3parms
            MatchCollection matches = Regex.Matches(strMDX, "xl3parm\\(.*?\\)", RegexOptions.IgnoreCase);
            List<Range> drivingRanges = new List<Range>();

            // no xl3parms
            if (matches.Count == 0)
            {
                sb.Append(strMDX);
            }
            else
            {
                int iStart = 0;
                foreach (Match m in matches)
                {
                    sb.Append(strMDX.Substring(iStart, m.Index - iStart));
                    // iStart moves past the token so the next piece of plain text starts after it.
                    iStart = m.Index + m.Length;

                    // remove xl3parm( and last paren
                    string s = m.Value.Substring(8, m.Value.Length - 9);

                    // attempt to find a range based on the name
                    Range rngFoundRange;
                    rngFoundRange = oSheet.EvaluateRange(s);

                    // only if found
                    if (rngFoundRange != null)
                    {
                        drivingRanges.Add(rngFoundRange);

                        // get the value
                        sb.Append(rngFoundRange.Value);
                    }
                }
                // Appends whatever follows the last token.
                sb.Append(strMDX.Substring(iStart));
            }
            strFinalMDX = sb.ToString();
            return drivingRanges;
        }


        /// <summary>
        /// Collects every range whose change should refresh the grid: the report's own driving
        /// ranges, ranges named in xl3parm tokens, the range a formula-style query points at,
        /// client-set ranges and slice highlight areas. The query-based ranges need a location
        /// range to supply the sheet, and errors while evaluating them are caught so the remaining
        /// ranges are still gathered.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            List<Range> drivingRanges = this.Report.GetDrivingRanges(false);

            // Add the xl3parrms
            if (this.HasCustomMdx && m_oGridLocation != null)
            {
                try
                {
                    // Only the ranges matter here; the rebuilt query text is discarded.
                    drivingRanges.AddRange(ParseXL3Parms(CustomMdx, m_oGridLocation.Worksheet, out _));
                }
                catch { }

                if (this.CustomMdxIsFormula)
                {
                    try
                    {
                        // A formula-style query is evaluated as a range reference on the grid's
                        // sheet, and the range it points at is added as a driver.
                        Range foundRange = m_oGridLocation.Worksheet.EvaluateRange(CustomMdx);
                        if (foundRange != null)
                        {
                            drivingRanges.Add(foundRange);
                        }
                    }
                    catch { }
                }
            }

            drivingRanges.AddRange(this.GetClientSetsDrivingRanges());

            //highlight areas are no longer driving ranges, but capturing here ensures the refresh on them works.
            drivingRanges.AddRange(this.SliceHighlightAreas);

            return drivingRanges;
        }

        /// <summary>
        /// Yields only entries of the plain member type; filter and unknown axes yield nothing.
        /// </summary>
        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            List<MemberInfo> members;

            switch (axis)
            {
                case Axes.Columns:
                    members = MembersOnColumns[Dimension];
                    break;
                case Axes.Rows:
                    members = MembersOnRows[Dimension];
                    break;
                default:
                    yield break;
            }

            foreach (MemberInfo r in members)
            {
                if (r.MemberType == MemberInfo.MemberTypes.Member)
                    yield return r.UniqueName;
            }
        }

        /// <summary>
        /// Uses Name when set; otherwise builds a label from the location range's sheet address, or
        /// from the stored position as a column letter and a one-based row number.
        /// </summary>
        public string Caption
        {
            get
            {
                if (string.IsNullOrEmpty(this.Name))
                {
                    string gridLocation;
                    if ((Location != null) && Location.IsValid)
                    {
                        gridLocation = Location.GetAddress(true, true, true);
                    }
                    else
                    {
                        gridLocation = SpreadsheetCommon.ColumnLetter(this.Position.X) +
                            (this.Position.Y + 1).ToString();  // +1 as internal position is 0 based, but user-facing address is 1 based
                    }

                    return "Grid at " + gridLocation;
                }
                else
                    return this.Name;
            }
        }

        public bool HasUserDefinedCaption
        {
            get
            {
                return !string.IsNullOrEmpty(this.Name);
            }
        }

        /// <summary>
        /// A grid has no child reports or child data-sourced objects.
        /// </summary>
        public IEnumerable<ILinkedReport> ChildLinkedReports
        {
            get { return Enumerable.Empty<ILinkedReport>(); }
        }

        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects
        {
            get { return Enumerable.Empty<IDataSourcedObject>(); }
        }

        public override string ToString()
        {
            return this.Caption;
        }

        public Data.LastReadData LastReadData { get; private set; }

        /// <summary>
        /// In deferred-scan mode captures the filter hierarchy captions and member names from the
        /// data engine together with the current member lists; otherwise stores empty lists, so
        /// LastReadData only carries tuples when scanning is deferred.
        /// </summary>
        private void SetLastReadDataTuples(DataEngine de)
        {
            var dimCaptions = new List<string>();
            var memCaptions = new List<string>();

            List<MemberInfoList> cols;
            List<MemberInfoList> rows;

            if (this.WritebackOptions.DoDeferScan)
            {
                foreach ((string captions, List<string> uns) in de.GetFilterHierarchiesAndMembers(this.Report, false))
                {
                    dimCaptions.Add(captions);
                    memCaptions.AddRange(uns);
                }

                cols = this.MembersOnColumns;
                rows = this.MembersOnRows;
            }
            else
            {
                cols = new List<MemberInfoList>();
                rows = new List<MemberInfoList>();
            }

            LastReadData.SetTuples(dimCaptions, memCaptions, cols, rows);
        }

        /// <summary>
        /// Keeps the values only in deferred-scan mode and clears them otherwise, in step with
        /// SetLastReadDataTuples.
        /// </summary>
        public void SetLastReadDataValues(object[,] data)
        {
            if (this.WritebackOptions.DoDeferScan)
            {
                this.LastReadData.Data = data;
            }
            else
            {
                this.LastReadData.Data = null;
            }
        }

        /// <summary>
        /// A deferred-scan grid cannot be refreshed automatically before it has run.
        /// </summary>
        public bool CanAutoRefreshWhenNotExecuted
        {
            get { return !this.WritebackOptions.DoDeferScan; }
        }

        /// <summary>
        /// Restores the member lists from the last read data only when both rows and columns hold
        /// at least one dimension; the lists are assigned by reference and HasBeenExecuted is not
        /// changed.
        /// </summary>
        public bool TryPopulateFromLastReadData()
        {
            if (this.LastReadData != null)
            {
                if (this.LastReadData.RowMembers?.Count > 0)
                {
                    if (this.LastReadData.ColumnMembers?.Count > 0)
                    {
                        this.MembersOnRows = this.LastReadData.RowMembers;
                        this.MembersOnColumns = this.LastReadData.ColumnMembers;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds this grid's entries in other grids' dependency lists: first removes its Guid
        /// from every grid in the workbook, then adds it to each grid covering a cell of one of its
        /// valid driving ranges. Ranges of fewer than 100 cells are scanned whole; larger ones are
        /// first cut to their intersection with the sheet's used range. The grid is never added as
        /// its own dependent.
        /// </summary>
        public void PopulateDependentGrids(Workbook wb)
        {
            foreach (Worksheet ws in wb.Worksheets)
            {
                foreach (Grid g in ws.Grids)
                {
                    g.DependentGrids.Remove(this.Guid);
                }
            }

            foreach (Range driver in GetDrivingRanges())
            {
                if (driver.IsValid)
                {
                    foreach (Range cell in driver.Count < 100 ? driver : driver.Intersect(driver.Worksheet.UsedRange))
                    {
                        // Takes the first grid on the cell's sheet whose cached areas contain the
                        // cell.
                        Grid g = cell.Worksheet.Grids.Find(grid => grid.Intersects(cell.Location));
                        if (g != null && g != this && !g.DependentGrids.Contains(this.Guid))
                        {
                            g.DependentGrids.Add(this.Guid);
                        }
                    }
                }
            }
        }

        #region Password
        /// <summary>
        /// PasswordHash2 holds the newer hash form and PasswordHash the older one; both leave the
        /// object only through WriteXml.
        /// </summary>
        private string PasswordHash2 { get; set; }
        private string PasswordHash { get; set; }

        /// <summary>
        /// A null password never matches. With a newer hash, a value made of two colon-separated
        /// parts is read as base64 salt and PBKDF2 hash and checked by recomputing; any other value
        /// is compared with an unsalted SHA-256 hash. Without it only the older SHA-1 form is
        /// checked, and no stored hash means no match.
        /// </summary>
        public bool VerifyPassword(string testPassword)
        {
            if (testPassword == null)
            {
                return false;
            }

            if (PasswordHash2 != null)
            {
                // current method: "salt:hash" from a salted PBKDF2; a bare SHA-256 hash is read from
                // older workbooks
                var parts = PasswordHash2.Split(':');
                // Base64 text never contains a colon, so a salt:hash value splits into exactly two
                // parts.
                if (parts.Length == 2)
                    return parts[1] == HashPassword_Pbkdf2(testPassword, Convert.FromBase64String(parts[0]));
                return PasswordHash2 == HashPassword_Sha256(testPassword);
            }
            else
            {
                // legacy
                return PasswordHash != null && PasswordHash == HashPassword_Sha1(testPassword);
            }
        }
        public bool HasPassword
        {
            get
            {
                // Empty strings count as no password.
                return !string.IsNullOrEmpty(PasswordHash2) || !string.IsNullOrEmpty(PasswordHash);
            }
        }

        public void ClearPassword()
        {
            PasswordHash = null;
            PasswordHash2 = null;
        }
        /// <summary>
        /// Drops the older hash and stores a fresh random 16-byte salt and the PBKDF2 hash, both
        /// base64, joined by a colon in the form VerifyPassword splits.
        /// </summary>
        public void SetPassword(string newPassword)
        {
            PasswordHash = null;
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            PasswordHash2 = Convert.ToBase64String(salt) + ":" + HashPassword_Pbkdf2(newPassword, salt);
        }


        /// <summary>
        /// Base64 of the SHA-1 digest of the UTF-8 bytes; only compared against hashes from the
        /// older password element.
        /// </summary>
        private static string HashPassword_Sha1(string strPassword)
        {
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(strPassword);

            using (var hasher = System.Security.Cryptography.SHA1.Create())
            {
                var hashedBytes = hasher.ComputeHash(utf8Bytes);
                return Convert.ToBase64String(hashedBytes);
            }
        }

        private static string HashPassword_Sha256(string strPassword)
        {
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(strPassword);

            using (var hasher = System.Security.Cryptography.SHA256.Create())
            {
                var hashedBytes = hasher.ComputeHash(utf8Bytes);
                return Convert.ToBase64String(hashedBytes);
            }
        }

        /// <summary>
        /// PBKDF2 with SHA-256, 100000 iterations and a 32-byte output; changing any of these stops
        /// existing stored hashes from verifying.
        /// </summary>
        private static string HashPassword_Pbkdf2(string strPassword, byte[] salt)
        {
            using (var hasher = new Rfc2898DeriveBytes(strPassword, salt, 100000, HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String(hasher.GetBytes(32));
            }
        }
        #endregion

        /// <summary>
        /// A grid is always cube-sourced; setting any other type throws.
        /// </summary>
        public DataSourceTypes DataSourceType
        {
            get
            {
                return DataSourceTypes.Cube;
            }
            set
            {
                if (value != DataSourceTypes.Cube)
                {
                    throw new ArgumentException("Invalid DataSourceType:" + value.ToString());
                }
            }
        }

        /// <summary>
        /// A grid is sourced from its query, never from a sheet range.
        /// </summary>
        Range IDataSourcedObject.DataRange { get => null; set { if (value != null) throw new ArgumentException("A grid has no data range"); } }
        /// <summary>
        /// Without a data range these flags have no meaning, so they read false and ignore writes.
        /// </summary>
        bool IDataSourcedObject.DataRangeHasHeaders { get => false; set { } }
        bool IDataSourcedObject.DataRangeReadHiddenCells { get => false; set { } }

        /// <summary>
        /// The cast gives null for any query that is not a Report, so such a query clears Report.
        /// </summary>
        public ITableQuery Query
        {
            get
            {
                return Report;
            }
            set
            {
                Report = value as Data.ReportDefinition.Report;
            }
        }

        /// <summary>
        /// Writeback uses the report's connection, or null when there is no report.
        /// </summary>
        Data.Connection IWritebackableObject.Connection
        {
            get { return Report?.Connection; }
        }

        public enum RefreshMode
        {
            ReplaceAll,
            UpdateNumbers,
            DrawDimensionLabels,
            FormatRanges,
            MaintainPagers,
            DrilledCell,
            None,
            Export,
            Template
        }

        public class FormatInformation
        {
            public bool HasMeasureFormatInfo { get; set; }
            public string DefaultNumberFormat { get; set; }
            public Dictionary<int, string> DefaultColumnNumberFormats { get; set; }
            public Dictionary<int, string> DefaultRowNumberFormats { get; set; }
            public Dictionary<Point, string> CellNumberFormats { get; set; }
            public Dictionary<string, string> MeasureNumberFormats { get; set; }
            public Dictionary<CubeFormat, List<Point>> CubeFormats { get; set; }
            public int[][] RowIndents { get; set; }
            public List<(Axes Axis, Point Point, DataTypes Type)> MemberPropertyTypes { get; set; }
        }

        public FormatInformation FormatInfo { get; set; }

        public enum MemberPropertyDisplayStyles { Member_Property, Property_Member, Property, Member }
        public enum OverflowBehaviour { Wrap, Hidden }

        public enum BooleanRenderTypes
        {
            Int = 0,
            IntWithCheckboxFormat = 1,
            Text = 2,
            Boolean = 3,
        }

        /// <summary>
        /// Values up to LastDataCell are fixed explicitly; the members after it continue from 9 in
        /// declaration order.
        /// </summary>
        public enum NamedRangeTypes
        {
            MembersDataAndLabels = 0,
            Data = 1,
            AxisMembers = 2,
            HierarchyMembers = 3,
            TupleMembersAndData = 4,
            TupleMembers = 5,
            TupleData = 6,
            MembersAndData = 7,
            LastDataCell = 8,
            Member,
            MultiDimMember,
            MultiDimProperty,
            MultiDimHierarchy,
            Tuple
        }

        public enum TitlePositions
        {
            AboveFilters = 0,
            AboveData = 1,
        }

        /// <summary>
        /// Cube and Connection continue the numbering as 3 and 4.
        /// </summary>
        public enum WritebackRefreshTypes
        {
            Nothing = 0,
            ShowUpdates = 1,
            Refresh = 2,
            Cube,
            Connection
        }

        /// <summary>
        /// Stores a location on the parent worksheet
        /// Will also adjust the position recorded here if the location changes
        /// </summary>
        Range m_oGridLocation;
        /// <summary>
        /// The position of the grid in the parent worksheet
        /// Warning: do not access directly... while it's not obsolete as the XML worksheet parser still uses it, take care to
        /// make sure the value of m_ptPosition is in sync with Location.Location if a grid is backed by a Location range
        /// </summary>
        Point m_ptPosition;

        /// <summary>
        /// Stored sizes from XML or the setters; DataWidth and DataHeight fall back to them when no
        /// member lists are present.
        /// </summary>
        int m_DataWidth;
        int m_DataHeight;

        bool m_GridAreasStored;

        /// <summary>
        /// Title rectangle from the last StoreGridAreas, empty when no title is shown.
        /// </summary>
        Rectangle m_Title;

        // members area
        List<Rectangle> m_FilterLabels;
        /// <summary>
        /// Cached rectangles from StoreGridAreas; they stay null until it first runs, and the
        /// hit-testing methods that read them without null checks depend on that run.
        /// </summary>
        List<Rectangle> m_FilterMembers;
        List<Rectangle> m_ColumnLabels;
        List<Rectangle> m_ColumnMembers;
        List<Rectangle> m_ColumnPropLabels;
        List<Rectangle> m_ColumnPropMembers;
        List<Rectangle> m_RowLabels;
        List<Rectangle> m_RowMembers;
        List<Rectangle> m_RowPropLabels;
        List<Rectangle> m_RowPropMembers;
        /// <summary>
        /// Data rectangle cached with the others; GetDataArea computes a fresh one instead of
        /// reading this.
        /// </summary>
        Rectangle m_Data;
    }
}
