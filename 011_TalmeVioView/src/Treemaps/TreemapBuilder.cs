/*
 * Reads treemap data and lays it out as rectangles. Populate fills a tree of TreemapValue nodes,
 * each with a size, a colour and extra values, from one of three sources: a cube query read by one
 * of three TreemapQueryReader subclasses chosen by layout, or a worksheet range or table query
 * read by FlatDataReaderHandler. CalculateLayout then sizes the image rectangle and hands the tree
 * to a ValueResolver subclass chosen by ValueResolutionMode, which places each sibling list
 * relative to its parent. SetupInnerRectangles turns those positions into absolute ones, and a
 * pair of scale boxes is then measured from one laid-out value. Rectangles, NumericColumns and
 * MinMaxs hold the shared results, and layout needs Rectangles set first.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;
using System.Drawing;
using System.Linq;
using TalmeVio.View.Tabular;
using TalmeVio.View.DataView;
using TalmeVio;
using TalmeVio.View;
using System.Globalization;
using TalmeVio.Collections;

namespace TalmeVio.View.Treemaps
{
    public class TreemapBuilder
    {
        /// <summary>
        /// Stores the workbook, whose grid formats supply number and highlight formats, and the
        /// treemap definition; nothing is read until Populate runs.
        /// </summary>
        public TreemapBuilder( Workbook wb, Treemap tree )
        {
            Book = wb;
            Treemap = tree;
        }


        #region Data Handlers

        // this is for calling queries out of the cube
        abstract class TreemapQueryReader : QueryReaderHandler
        {
            /// <summary>
            /// Shared base for the cube readers. The code expects OnBeforeAxes first, then OnAxes
            /// for each axis member, then OnAfterAxes, and only then OnCell, because decoding a
            /// cell index needs m_TotalSizes from OnAfterAxes. Subclasses build Values during
            /// OnAxes and fill them in OnCell through StoreValue.
            /// </summary>
            protected DataEngine _de;
            protected Treemap _tree;
            public List<MemberInfo> ValueMembers { get; protected set; }
            public List<TreemapValue> Values { get; protected set; }
            public List<RowsetColumn> NumericColumns { get; protected set; }
            /// <summary>
            /// Gates the three Read properties. BeforeExecute sets it true, and ValidateAfterAxes
            /// clears it when no values were built, so cell data is then not requested.
            /// </summary>
            protected bool _isValidQuery = false;
            /// <summary>
            /// Set in OnAfterAxes when axis 0 has more than one member, that is, when a colour
            /// column follows the size column.
            /// </summary>
            protected bool HasColor = false;

            /// <summary>
            /// Copied into every new TreemapValue. Populate sets both to null when cube formats are
            /// used, which lets StoreValue take the format string of the first cell instead.
            /// </summary>
            internal String SizeFormatString { get; set; }
            internal String ColorFormatString { get; set; }

            protected int[] m_AxisSizes;   // No of rows, columns and pages
            protected int[] m_TotalSizes;  // cumulative product of m_AxisSizes

            protected TreemapQueryReader(DataEngine de, Treemap tree) 
            {
                _de = de;
                _tree = tree;
            }

            /// <summary>
            /// Creates a node under parent, or a top-level node when parent is null. The node
            /// already carries this reader's format strings, so a format set by Populate wins over
            /// any cell format in StoreValue.
            /// </summary>
            protected TreemapValue NewTreemapValue( TreemapValue parent )
            {
                return new TreemapValue(parent) 
                { 
                    SizeFormatString = this.SizeFormatString,
                    ColorFormatString = this.ColorFormatString
                };
            }

            /// <summary>
            /// Null-aware addition used when summing parents: null plus 5 gives 5 and 3 plus 4
            /// gives 7, but 3 plus null gives null. In a running total, a null increment therefore
            /// clears the total, and the next non-null increment starts it again.
            /// </summary>
            protected double? AddToNull( double? original, double? increment )
            {
                if (original != null)
                {
                    if (increment != null)
                    {
                        return original + increment;
                    }
                    else
                        return null;
                }
                else
                    return increment;
            }

            /// <summary>
            /// Populate calls this before the query runs. It resets validity so that an earlier
            /// empty result does not suppress reading, and it starts a fresh column list for OnAxes
            /// to append to.
            /// </summary>
            public virtual void BeforeExecute()
            {
                _isValidQuery = true;
                NumericColumns = new List<RowsetColumn>();
            }

            /// <summary>
            /// Populate calls this in a finally block, so overrides that restore the report run
            /// even when the query throws.
            /// </summary>
            public virtual void AfterExecute()
            {
            }

            /// <summary>
            /// All three reads stop once _isValidQuery is false, which ValidateAfterAxes can set
            /// after the axes have been read.
            /// </summary>
            public override bool ReadAxesInfo { get { return _isValidQuery; } }
            public override bool ReadAxes { get { return _isValidQuery; } }
            public override bool ReadCellData { get { return _isValidQuery; } }

            /// <summary>
            /// Number of axes the subclass expects. It sizes m_AxisSizes, which OnAxes indexes by
            /// axis number.
            /// </summary>
            protected abstract int AxisCount { get; }

            /// <summary>
            /// Replaces all per-query state so the handler can run more than once.
            /// </summary>
            public override void OnBeforeAxes()
            {
                HasColor = false;
                m_AxisSizes = new int[AxisCount];
                ValueMembers = new List<MemberInfo>();
                Values = new List<TreemapValue>();
            }

            /// <summary>
            /// Once every axis member has been counted, the counts are turned into m_TotalSizes so
            /// that OnCell can convert a flat cell index into per-axis coordinates.
            /// </summary>
            public override void OnAfterAxes()
            {
                m_TotalSizes = GetTotalSizes(m_AxisSizes);
                HasColor = m_AxisSizes[0] > 1;
                ValidateAfterAxes();
            }

            /// <summary>
            /// A query whose rows produced no values is marked invalid, so its cell data is never
            /// read.
            /// </summary>
            protected virtual void ValidateAfterAxes()
            {
                if (Values.Count == 0)
                {
                    _isValidQuery = false;
                }
            }

            /// <summary>
            /// Records one numeric column per callback on the column axis, in arrival order.
            /// Subclasses call this first and then add their own handling.
            /// </summary>
            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                if (Axis == (int)TalmeVioAxes.Columns)
                {
                    NumericColumns.Add(new RowsetColumn(NumericColumns.Count, UniqueName, Caption, DataTypes.Numeric, 0));
                }
            }

            /// <summary>
            /// Routes a cell by its column coordinate: column 0 is the size, column 1 the colour,
            /// and each later column an extra value at index column minus 2. For example, with four
            /// columns the extras array has length 2, and a cell in column 3 lands in slot 1. A
            /// format string is stored only while the node has none, so a preset format, or else
            /// the first cell's format, is kept.
            /// </summary>
            protected void StoreValue( TreemapValue treeVal, int[] coords, double val, string formatString )
            {
                if (coords[0] == 0)
                {
                    treeVal.Size = val;
                    if( treeVal.SizeFormatString == null )
                        treeVal.SizeFormatString = formatString;
                }
                else if (coords[0] == 1)
                {
                    treeVal.Color = val;
                    if( treeVal.ColorFormatString == null )
                        treeVal.ColorFormatString = formatString;
                }
                else 
                {
                    // The extras arrays are created on the first extra cell and sized from the
                    // column count. Nodes whose extra cells are all null therefore keep
                    // ExtraValues null.
                    if( treeVal.ExtraValues == null )
                        treeVal.ExtraValues = new double?[m_AxisSizes[0] - 2];
                    int extraIdx = coords[0] - 2;
                    treeVal.ExtraValues[extraIdx] = val;

                    if( treeVal.ExtraValuesFormatStrings == null )
                        treeVal.ExtraValuesFormatStrings = new String[treeVal.ExtraValues.Length];

                    if( treeVal.ExtraValuesFormatStrings[extraIdx] == null )
                        treeVal.ExtraValuesFormatStrings[extraIdx] = formatString;
                }
            }
        }

        // this reads rows and single cell of each row
        class RowQueryReader : TreemapQueryReader
        {
            /// <summary>
            /// Builds a flat list with one TreemapValue per row tuple of a two-axis query. Each
            /// value takes its size, colour and extras from its own row's cells.
            /// </summary>
            public RowQueryReader(DataEngine de, Treemap tree)
                : base(de, tree) { }

            protected override int AxisCount { get { return 2; } }

            public override void OnAxes(int Axis, int DimensionIndex, String UniqueName, String Caption, String LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                // Only the first dimension of a tuple counts as a new position along the axis;
                // callbacks for later dimensions describe the same position.
                if (DimensionIndex == 0)
                {
                    m_AxisSizes[Axis]++;
                }

                switch (Axis)
                {
                    case (int)TalmeVioAxes.Columns:
                        ValueMembers.Add(new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties));
                        break;
                    case (int)TalmeVioAxes.Rows:
                        TreemapValue treeVal = null; 
                        // DimensionIndex 0 starts a new row tuple, so it opens a new value.
                        // Further dimensions of that tuple add their names and captions to the
                        // last value, giving one entry per dimension in UniqueNames and Captions.
                        if( DimensionIndex == 0 )
                        {
                            treeVal = NewTreemapValue(null);
                            Values.Add(treeVal);
                        }
                        else
                            treeVal = Values.Last();
                        treeVal.UniqueNames.Add(UniqueName);
                        treeVal.Captions.Add(Caption);
                        break;
                }
            }

            /// <summary>
            /// Null cells are skipped, so a row with no size keeps a null Size and is later left
            /// out of the layout. coords[1] is the row position, which equals the index in Values
            /// because each row tuple appended exactly one value.
            /// </summary>
            public override void OnCell(Int32 CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                if( Value == null )
                    return;
                int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                TreemapValue treeVal = Values[coords[1]];
                StoreValue(treeVal, coords, (double)Value, FormatString);
            }
        }

        // this reads rows and descendants of row x levels deep.
        class RowAndDescendantsQueryReader : TreemapQueryReader 
        {
            /// <summary>
            /// Builds a two-level tree from a row axis expanded down to DescendantsAtLevel. Members
            /// with no known parent become top-level values, and members at the target level become
            /// children of their top-level ancestor. Members between the two only record their
            /// parent, so that ancestor can be traced. RowIndex counts row positions so that cells
            /// can be matched to the values built for them.
            /// </summary>
            int RowIndex = 0;
            /// <summary>
            /// Keyed by member unique name and kept in arrival order, which becomes the order of
            /// Values.
            /// </summary>
            TalmeVio.Collections.OrderedDictionary<string, TreemapValue> TopLevelValues;
            /// <summary>
            /// Maps an intermediate member's unique name to its parent's unique name.
            /// </summary>
            Dictionary<String, String> ParentMapping;
            Dictionary<int, TreemapValue> RowIndexMapping;   // key = row number, value = TreemapValue

            public RowAndDescendantsQueryReader( DataEngine de, Treemap tree)
                : base(de, tree) { }

            /// <summary>
            /// Unlike the base class, axes info is requested even when _isValidQuery is false.
            /// </summary>
            public override bool ReadAxesInfo
            {
                get { return true; }
            }

            /// <summary>
            /// Temporarily changes the report. It asks each row dimension for the
            /// PARENT_UNIQUE_NAME member property, which OnAxes needs to place members, and it
            /// appends a custom set function that expands the row set with Descendants down to
            /// DescendantsAtLevel using SELF_AND_BEFORE. The level's LEVEL_NUMBER is looked up here
            /// so that OnAxes can compare member levels with it. AfterExecute undoes both changes.
            /// </summary>
            public override void BeforeExecute()
            {
                base.BeforeExecute();
                Data.ReportDefinition.Axis ax2 = _tree.Report.Axes[Axes.Rows];
                foreach (Dimension dim in ax2.Dimensions)
                    dim.MemberProperties.Add(new Data.ReportDefinition.MemberProperty(null, "PARENT_UNIQUE_NAME"));

                // Add descendants function
                var sf = new CustomSetFunction();
                sf.CustomFunctionDefinition = "Descendants(__xl3set__, "+_tree.DescendantsAtLevel+", SELF_AND_BEFORE)";
                DescendantsAtLevelNumber = Convert.ToInt32(_de.GetLevelProp(_tree.Report.Connection, _tree.DescendantsAtLevel, "LEVEL_NUMBER"));

                ax2.SetFunctions.Add(sf);
            }

            /// <summary>
            /// Reverses BeforeExecute. It removes the PARENT_UNIQUE_NAME properties by name and
            /// drops the last set function, which is the one BeforeExecute appended as long as
            /// nothing else was appended since.
            /// </summary>
            public override void AfterExecute()
            {
                base.AfterExecute();
                Data.ReportDefinition.Axis ax2 = _tree.Report.Axes[Axes.Rows];
                foreach (Dimension dim in ax2.Dimensions)
                    dim.MemberProperties.RemoveAll( (memprop) => { return memprop.Name == "PARENT_UNIQUE_NAME"; });

                ax2.SetFunctions.RemoveAt(ax2.SetFunctions.Count - 1);
            }

            protected override int AxisCount { get { return 2; }  }
            public int DescendantsAtLevelNumber { get; set; }

            string parentPropName;  // this stores the name of the parent prop with the current dimension

            /// <summary>
            /// Also starts fresh lookup tables for this pass; RowIndexMapping is kept until OnCell
            /// has used it.
            /// </summary>
            public override void OnBeforeAxes()
            {
                base.OnBeforeAxes();
                TopLevelValues = new TalmeVio.Collections.OrderedDictionary<string, TreemapValue>();
                ParentMapping = new Dictionary<string, string>();
                RowIndexMapping = new Dictionary<int, TreemapValue>();
            }

            public override void OnAxes(int Axis, int DimensionIndex, String UniqueName, String Caption, String LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                if (DimensionIndex == 0)
                {
                    m_AxisSizes[Axis]++;
                }

                switch (Axis)
                {
                    case (int)TalmeVioAxes.Columns:
                        ValueMembers.Add(new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties));
                        break;
                    case (int)TalmeVioAxes.Rows:
                        {
                            // Members deeper than the target level are ignored, but they still
                            // advance RowIndex below, so row positions stay in step with cell
                            // coordinates.
                            if (LevelNumber <= DescendantsAtLevelNumber)
                            {
                                TreemapValue treeVal = null;
                                TreemapValue parentVal;

                                // The parent property's key is found once, from the first row
                                // callback that has properties, and then reused. It is matched by
                                // containment, so a key with extra text around PARENT_UNIQUE_NAME
                                // is still found.
                                if (Properties != null && String.IsNullOrEmpty(parentPropName))
                                {
                                    foreach (String propname in Properties.Keys)
                                    {
                                        if (propname.Contains("PARENT_UNIQUE_NAME", StringComparison.CurrentCulture))
                                        {
                                            parentPropName = propname;
                                            break;
                                        }
                                    }
                                }

                                // this code relies on the fact that level 0 and level 1 come in before anyone else.
                                // each Level 0 value should be added to the toplevelvalues
                                // all other levels should make a new entried in ParentMapping, keyed by UniqueName with value Parent UniqueName
                                // this will allow tracing to find which top level value it belongs to

                                String parent;
                                // A member whose properties lack the parent entry gets the key
                                // __XL3TOPLEVEL__ as its parent. Unless some unique name equals
                                // that text, the member is found in neither table below and so
                                // becomes a top-level value.
                                if (Properties == null || !Properties.TryGetValue(parentPropName, out parent))
                                    parent = "__XL3TOPLEVEL__";

                                // count starts as the parent's name. When the parent is not top
                                // level, the ParentMapping lookup below overwrites it with the
                                // grandparent's name, or with null when no entry is found.
                                String count = parent;

                                // The parent is either a top-level value, found directly, or an
                                // intermediate member, found in ParentMapping. If it is neither,
                                // the member has no known ancestor and becomes top level itself,
                                // which is why parents must arrive before their descendants.
                                if (TopLevelValues.TryGetValue(parent, out parentVal) || ParentMapping.TryGetValue(parent, out count))
                                {
                                    if (LevelNumber == DescendantsAtLevelNumber)
                                    {
                                        // Create the new tree value
                                        if ( parentVal == null )
                                        {
                                            // Walks up ParentMapping from the grandparent until a
                                            // name has no entry; that name belongs to the
                                            // top-level ancestor. Example: A is top level and B
                                            // has A recorded as its parent. For C at the target
                                            // level with parent B, count is A, A has no mapping,
                                            // and C becomes a child of A.
                                            parent = count;
                                            while (ParentMapping.TryGetValue(parent, out count))
                                            {
                                                parent = count;
                                            }
                                            TopLevelValues.TryGetValue(parent, out parentVal);
                                        }

                                        // If the walk ends on a name that is not a top-level
                                        // value, the member is dropped and gets no value.
                                        if( parentVal != null )
                                        {
                                            if( parentVal.Children == null )
                                                parentVal.Children = new List<TreemapValue>();

                                            treeVal = NewTreemapValue(parentVal);
                                            parentVal.Children.Add(treeVal);
                                        }
                                    }
                                    else
                                    {
                                        // Intermediate levels add nothing to the tree; they only
                                        // record their parent so that deeper members can be
                                        // traced. Dictionary.Add throws if the same unique name
                                        // arrives twice.
                                        ParentMapping.Add(UniqueName, Properties[parentPropName]);
                                    }
                                }
                                else
                                {
                                    treeVal = NewTreemapValue(null);
                                    TopLevelValues.Add(UniqueName, treeVal);
                                }

                                // Only top-level values and target-level children are mapped to a
                                // row position, so OnCell ignores the cells of intermediate rows.
                                if (treeVal != null)
                                {
                                    treeVal.UniqueNames.Add(UniqueName);
                                    treeVal.Captions.Add(Caption);

                                    RowIndexMapping.Add(RowIndex, treeVal);
                                }
                            }

                            // RowIndex advances once per row tuple, on its first dimension,
                            // whatever the branches above did.
                            if (DimensionIndex == 0)
                                RowIndex++;
                        }
                        break;
                }
            }

            /// <summary>
            /// Checks TopLevelValues rather than Values, because Values stays empty until
            /// OnAfterCells copies the top-level values into it.
            /// </summary>
            protected override void ValidateAfterAxes()
            {
                if (TopLevelValues.Count == 0)
                {
                    _isValidQuery = false;
                }
            }

            /// <summary>
            /// Cells of rows with no mapped value are skipped: intermediate members, members deeper
            /// than the target level and dropped members.
            /// </summary>
            public override void OnCell(Int32 CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                if (Value == null)
                    return;
                int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                TreemapValue treeVal;
                if (RowIndexMapping.TryGetValue(coords[1], out treeVal))
                {
                    StoreValue(treeVal, coords, (double)Value, FormatString);
                }
            }

            /// <summary>
            /// Publishes the top-level values as the result, in the order they were first seen;
            /// their children were attached during OnAxes.
            /// </summary>
            public override void OnAfterCells()
            {
                for (Int32 i = 0; i < TopLevelValues.Count; i++)
                    Values.Add(TopLevelValues[i]);
            }
        }

        // this reads a row, then a page, then columns of page
        class RowPageQueryReader : TreemapQueryReader
        {
            /// <summary>
            /// Builds a two-level tree from a three-axis query. Each row member becomes a parent,
            /// and each page member becomes a child under every parent, so cells carry both row and
            /// page coordinates. Parent totals come afterwards from a second query without the
            /// pages or, if that yields no sizes, from summing the children.
            /// </summary>
            public RowPageQueryReader(DataEngine de, Treemap tree)
                : base(de, tree)
            {
            }

            protected override int AxisCount { get { return 3; } }

            public override void OnAxes(int Axis, int DimensionIndex, String UniqueName, String Caption, String LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                if (DimensionIndex == 0)
                {
                    m_AxisSizes[Axis]++;
                }

                switch (Axis)
                {
                    case (int)TalmeVioAxes.Columns:
                        ValueMembers.Add(new MemberInfo(UniqueName, Caption, LevelNumber, DisplayInfo, Properties));
                        break;
                    // Each new row value gets an empty Children list straight away, because page
                    // callbacks add a child to every existing row value.
                    case (int)TalmeVioAxes.Rows:
                        {
                            TreemapValue treeVal = null;
                            if (DimensionIndex == 0)
                            {
                                treeVal = NewTreemapValue(null);
                                treeVal.Children = new List<TreemapValue>();
                                Values.Add(treeVal);
                            }
                            else
                                treeVal = Values.Last();
                            treeVal.UniqueNames.Add(UniqueName);
                            treeVal.Captions.Add(Caption);
                            break;
                        }
                    // Each page member adds one child to every row value seen so far, so this
                    // relies on all row members arriving before the pages. Further dimensions of a
                    // page tuple extend the last child of each row.
                    case (int)TalmeVioAxes.Pages:
                        foreach (var treeVal in Values)
                        {
                            TreemapValue childVal = null;
                            if (DimensionIndex == 0)
                            {
                                childVal = NewTreemapValue(treeVal);
                                treeVal.Children.Add(childVal);
                            }
                            else
                                childVal = treeVal.Children.Last();

                            childVal.UniqueNames.Add(UniqueName);
                            childVal.Captions.Add(Caption);
                        }
                        break;
                }
            }

            /// <summary>
            /// coords[1] picks the row value and coords[2] its child for that page, matching the
            /// order in which children were added. Example: with 3 rows and 2 pages, a cell at row
            /// 2, page 1 lands on Values[2].Children[1].
            /// </summary>
            public override void OnCell(Int32 CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                if (Value == null)
                    return;
                int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                TreemapValue treeVal = Values[coords[1]].Children[coords[2]];
                StoreValue(treeVal, coords, (double)Value, FormatString);
            }

            /// <summary>
            /// Moves every page dimension to the filters and reruns the report with ParentHandler,
            /// so each row's own totals come back with the same column layout. The loop always
            /// takes index 0 and relies on Move removing the dimension from the pages collection.
            /// The finally block moves the dimensions back to the pages in their original order,
            /// even when the second query throws.
            /// </summary>
            public override void AfterExecute()
            {
                var dims = new List<Dimension>();
                try
                {
                    var pagedims = _tree.Report.Axes[Axes.Pages].Dimensions;
                    while (pagedims.Count > 0)
                    {
                        dims.Add(pagedims[0]);
                        pagedims[0].Move(Axes.Filters);
                    }

                    var handler = new ParentHandler();
                    _de.ExecuteQueryReader(_tree.Report, handler);
                    if (handler.FoundSize)
                    {
                        // Copies row totals onto the parent values by position, stopping at the
                        // shorter of the two lists. Sizes and colours are always overwritten, but
                        // format strings only where the parent has none.
                        for (int i = 0; i < Values.Count && i < handler.Sizes.Length; i++)
                        {
                            var val = Values[i];
                            val.Size = handler.Sizes[i];
                            val.Color = handler.Colors[i];

                            if (val.SizeFormatString == null)
                                val.SizeFormatString = handler.SizeFormatStrings[i];

                            if (val.ColorFormatString == null)
                                val.ColorFormatString = handler.ColorFormatStrings[i];

                            // ExtraNumbers exists only when the second query returned more than
                            // two columns.
                            if (handler.ExtraNumbers != null)
                            {
                                val.ExtraValues = handler.ExtraNumbers[i];
                                val.ExtraValuesFormatStrings = handler.ExtraNumbersFormatStrings[i];
                            }
                        }
                    }
                    else
                    {
                        // slow fallback
                        SumParents(Values);
                    }
                }
                finally
                {
                    foreach (var d in dims)
                        d.Move(Axes.Pages);
                }
            }

            /// <summary>
            /// Fills each parent from its children, depth first, so nested parents are complete
            /// before they are added up. Size accumulates the children's AbsSize and Color their
            /// colours through AddToNull, and the format strings come from the first child.
            /// </summary>
            void SumParents( List<TreemapValue> values )
            {
                foreach (var t in values)
                {
                    if (t.Children != null && t.Children.Count > 0)
                    {
                        SumParents(t.Children);
                        t.SizeFormatString = t.Children[0].SizeFormatString;
                        t.ColorFormatString = t.Children[0].ColorFormatString;
                        foreach (var c in t.Children)
                        {
                            // Accumulation starts from the parent's current value, which is null
                            // for a parent with no cells, so the first child sets it. Example:
                            // children sized 4 and 6 give 10.
                            t.Size = AddToNull(t.AbsSize, c.AbsSize);
                            t.Color = AddToNull(t.Color, c.Color);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the rerun of the report over two axes. For each row it keeps the size from
            /// column 0, the colour from column 1 and extras from later columns, in parallel arrays
            /// indexed by row position.
            /// </summary>
            class ParentHandler : QueryReaderHandler
            {
                /// <summary>
                /// Set once any non-null size cell arrives; AfterExecute falls back to SumParents
                /// while it stays false.
                /// </summary>
                public bool FoundSize = false;
                public double?[] Sizes;
                public double?[] Colors;
                public String[] SizeFormatStrings;
                public String[] ColorFormatStrings;

                public double?[][] ExtraNumbers;
                public String[][] ExtraNumbersFormatStrings;

                protected int[] m_AxisSizes;   // No of rows, columns and pages
                protected int[] m_TotalSizes;  // cumulative product of m_AxisSizes

                public override bool ReadAxesInfo { get { return true; } }
                public override bool ReadAxes { get { return true; } }
                public override bool ReadCellData { get { return true; } }

                public override void OnBeforeAxes()
                {
                    // Only two axes are counted, columns and rows, indexed by their axis numbers.
                    m_AxisSizes = new int[2];
                    FoundSize = false;
                }

                public override void OnAxes(Int32 Axis, int DimensionIndex, String UniqueName, String Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
                {
                    base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
                    if (DimensionIndex == 0)
                    {
                        m_AxisSizes[Axis]++;
                    }
                }

                /// <summary>
                /// Allocates one slot per row in every array. The extra arrays exist only when
                /// there are more than two columns, which is the same condition under which OnCell
                /// reaches its extras branch, since coords[0] is then 2 or more.
                /// </summary>
                public override void OnAfterAxes()
                {
                    m_TotalSizes = GetTotalSizes(m_AxisSizes);
                    Sizes = new double?[m_AxisSizes[1]];
                    Colors = new double?[m_AxisSizes[1]];
                    SizeFormatStrings = new String[m_AxisSizes[1]];
                    ColorFormatStrings = new String[m_AxisSizes[1]];

                    var extracount = m_AxisSizes[0] - 2;
                    if (extracount > 0)
                    {
                        ExtraNumbers = new double?[m_AxisSizes[1]][];
                        ExtraNumbersFormatStrings = new string[ExtraNumbers.Length][];
                        for (int i = 0; i < ExtraNumbers.Length; i++)
                        {
                            ExtraNumbers[i] = new double?[extracount];
                            ExtraNumbersFormatStrings[i] = new string[extracount];
                        }
                    }
                }

                /// <summary>
                /// Null cells leave their slots null; coords[0] picks the array and coords[1] the
                /// row slot.
                /// </summary>
                public override void OnCell(Int32 CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
                {
                    if (Value != null)
                    {
                        int[] coords = GetCoordinatesFromTotalSizes(m_TotalSizes, CellIndex);
                        double cellValue = (double)Value;
                        if (coords[0] == 0)
                        {
                            Sizes[coords[1]] = cellValue;
                            SizeFormatStrings[coords[1]] = FormatString;
                            FoundSize = true;
                        }
                        else if (coords[0] == 1)
                        {
                            Colors[coords[1]] = cellValue;
                            ColorFormatStrings[coords[1]] = FormatString;
                        }
                        else
                        {
                            var extraidx = coords[0] - 2;
                            ExtraNumbers[coords[1]][extraidx] = cellValue;
                            ExtraNumbersFormatStrings[coords[1]][extraidx] = FormatString;
                        }
                    }
                }
            }

        }

        // this takes a flat recordset of category, subcategory, value, color
        private class FlatDataReaderHandler : RowsetReaderHandler
        {
            /// <summary>
            /// Builds a category tree from a flat rowset whose columns are any number of category
            /// columns, then one subcategory column, then size, colour and ExtraValueFieldCount
            /// extra columns. Cells arrive one at a time and are buffered per row. Each finished
            /// row adds a leaf under its category path, and OnEnd aggregates sizes, colours and
            /// extras up to the category nodes.
            /// </summary>
            System.Globalization.CultureInfo _currentCulture;
            Treemap _treemap;
            int _columnCount;
            int _currentRow;
            object[] _rowData;

            /// <summary>
            /// The culture turns category cells of any type into captions.
            /// </summary>
            internal FlatDataReaderHandler(CultureInfo currentCulture, TalmeVio.Model.Treemap treemap )
            {
                _currentCulture = currentCulture;
                _treemap = treemap;
            }

            internal List<TreemapValue> Values { get; private set; }

            TreemapValue NewTreemapValue(TreemapValue parent )
            {
                return new TreemapValue(parent)
                {
                    SizeFormatString = this.SizeFormatString,
                    ColorFormatString = this.ColorFormatString
                };
            }

            public override bool ReadHeaders { get { return true; } }
            public override bool ReadData { get { return true; } }

            public override void OnBegin()
            {
                // Resets the column count, results and row cursor; a _currentRow of -1 means no
                // row has started.
                _columnCount = 0;
                Values = new List<TreemapValue>();
                Columns = new List<RowsetColumn>();
                _currentRow = -1;
            }

            public override void OnHeader(RowsetColumn Column)
            {
                // _columnCount sizes each buffered row, so all headers must arrive before any
                // data.
                _columnCount++;
                Columns.Add(Column);
            }

            public List<RowsetColumn> Columns { get; protected set; }
            public List<RowsetColumn> NumericColumns { get; protected set; }
            internal String SizeFormatString { get; set; }
            internal String ColorFormatString { get; set; }

            /// <summary>
            /// NumericColumns receives copies of the last ExtraValueFieldCount + 2 headers, which
            /// are the size, colour and extra columns.
            /// </summary>
            public override void OnAfterHeaders()
            {
                NumericColumns = new List<RowsetColumn>();
                int c = 0;
                for (int i = Columns.Count - _treemap.ExtraValueFieldCount - 2; i < Columns.Count; i++)
                    NumericColumns.Add(Columns[i].CloneWithNewIndex(c));
            }

            /// <summary>
            /// A change of row index marks the end of the buffered row: that row is processed, and
            /// a fresh buffer with one slot per column is started. Cells that never arrive stay
            /// null in the buffer.
            /// </summary>
            private void CheckRow(int Row)
            {
                if (_currentRow != Row)
                {
                    if (_rowData != null)
                        ProcessRow();

                    _rowData = new object[_columnCount ];
                    _currentRow = Row;
                }
            }

            /// <summary>
            /// Each typed overload only buffers its value; the row is processed when a cell from a
            /// different row arrives.
            /// </summary>
            public override void OnData(int Column, int Row, bool? Value)
            {
                CheckRow(Row);
                _rowData[Column] = Value;
            }


            public override void OnData(int Column, int Row, DateTime? Value)
            {
                CheckRow(Row);
                _rowData[Column] = Value;
            }

            public override void OnData(int Column, int Row, double? Value)
            {
                CheckRow(Row);
                _rowData[Column] = Value;
            }

            public override void OnData(int Column, int Row, string Value)
            {
                CheckRow(Row);
                _rowData[Column] = Value;
            }

            /// <summary>
            /// Passing the next row index forces CheckRow to flush the buffered row. With no data
            /// at all, the buffer is still null and nothing is processed.
            /// </summary>
            public override void OnAfterData()
            {
                // Process last row
                CheckRow(_currentRow + 1);
            }

            /// <summary>
            /// Aggregation runs only after every row is in, so category totals cover every leaf.
            /// </summary>
            public override void OnEnd()
            {
                AggregateData(Values);
            }

            /// <summary>
            /// Example with no extras and columns Region, Country, City, Sales, Margin: size is
            /// column 3, colour is column 4 and lastsubcatcol is 2. The loop walks columns 0 and 1
            /// as categories, and column 2 is the subcategory. A row whose size is null or not a
            /// double is skipped entirely.
            /// </summary>
            internal void ProcessRow()
            {
                double? sizeval = _rowData[_columnCount - 2 - _treemap.ExtraValueFieldCount] as double?;
                double? colorval = _rowData[_columnCount - 1 - _treemap.ExtraValueFieldCount] as double?;

                if (sizeval != null)
                {
                    List<TreemapValue> vals = Values;
                    TreemapValue parent = null;

                    int lastsubcatcol = _treemap.ExtraValueFieldCount + 2;
                    // Each category cell finds or creates a node at the current level, and that
                    // node becomes the parent for the next cell. A null category stops the walk,
                    // so the leaf attaches to the deepest category found so far, or to the top
                    // level when the first category is null.
                    for (int i = 0; i < _columnCount - lastsubcatcol - 1; i++)
                    {
                        object cat = _rowData[i];
                        if (cat == null)
                            break;

                        String strcat = TabularCaptionHelper.GetCaption(_currentCulture, cat);
                        TreemapValue val = GetValue(parent, vals, strcat);
                        // Category nodes always get a Children list, which makes them parents
                        // during aggregation even before a leaf is added.
                        if (val.Children == null)
                            val.Children = new List<TreemapValue>();

                        parent = val;
                        vals = val.Children;
                    }

                    var subcat = _rowData[_columnCount - lastsubcatcol - 1];
                    // A null subcategory adds no leaf, but the category nodes created above
                    // remain.
                    if (subcat != null)
                    {
                        // Leaves are never merged: two rows with the same path and subcategory
                        // give two separate leaves.
                        var newVal = NewTreemapValue(parent);
                        newVal.Captions.Add(TabularCaptionHelper.GetCaption(_currentCulture, subcat));

                        newVal.Size = sizeval;
                        newVal.Color = colorval;

                        vals.Add(newVal);

                        // Extras are read in order from the last ExtraValueFieldCount columns;
                        // cells that are not doubles become null.
                        if( _treemap.ExtraValueFieldCount != 0 )
                        {
                            newVal.ExtraValues = new double?[_treemap.ExtraValueFieldCount];
                            for( int i = 0; i < newVal.ExtraValues.Length; i++ )
                            {
                                double? extra = _rowData[ _columnCount - _treemap.ExtraValueFieldCount + i ] as double?;
                                newVal.ExtraValues[ i ] = extra;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Looks for an existing sibling whose first caption equals cap, ignoring case under
            /// the current culture and searching from the newest sibling backwards. If none
            /// matches, it appends a new node. So North and NORTH under the same parent share one
            /// node.
            /// </summary>
            private TreemapValue GetValue(TreemapValue parent, List<TreemapValue> vals, String cap)
            {
                for (int i = vals.Count - 1; i >= 0; i--)
                {
                    if (String.Equals(vals[i].Captions[0], cap, StringComparison.CurrentCultureIgnoreCase))
                        return vals[i];
                }

                var newVal = NewTreemapValue(parent);
                newVal.Captions.Add(cap);
                vals.Add(newVal);

                return newVal;
            }

            /// <summary>
            /// Works bottom-up: children are aggregated first, then a parent without its own size
            /// takes the configured aggregates of its children's sizes and colours. A parent that
            /// already has a size keeps its size and colour. Extras are aggregated per index with
            /// ExtraValueFieldAggregates, using as many slots as the first child has extras.
            /// </summary>
            private void AggregateData(List<TreemapValue> vals)
            {
                foreach (var v in vals)
                {
                    if (v.Children != null)
                    {
                        AggregateData(v.Children);

                        if (!v.Size.HasValue)
                        {
                            // Get aggregate size vals
                            v.Size = AggregateData(v.Children, _treemap.SizeAggregate, GetSize);
                            v.Color = AggregateData(v.Children, _treemap.ColorAggregate, GetColor);

                            if (v.Children.Count > 0 && v.Children[0].ExtraValues != null && v.Children[0].ExtraValues.Length > 0)
                            {
                                v.ExtraValues = new double?[v.Children[0].ExtraValues.Length];
                                for (int i = 0; i < v.ExtraValues.Length; i++)
                                {
                                    v.ExtraValues[i] = AggregateData(v.Children, _treemap.ExtraValueFieldAggregates[i], (val) => { return GetExtraValue(val, i);  } );
                                }
                            }
                        }
                    }
                }
            }


            /// <summary>
            /// Applies one aggregate over the values returned by the getter, ignoring nulls, and
            /// returns null rather than zero when no value was found. Sum, Max, Min and Count look
            /// only at the given nodes, while Average looks at every leaf below them. Any other
            /// aggregate type throws NotSupportedException.
            /// </summary>
            private double? AggregateData( List<TreemapValue> vals, AggregateTypes aggregateTypes, Func<TreemapValue, double?> getter )
            {
                double? ret = null;
                bool foundnumber = false;
                switch (aggregateTypes)
                {
                    case AggregateTypes.Sum:
                        {
                            double sum = 0;
                            foreach (var val in vals)
                            {
                                double? v = getter(val);
                                if (v != null)
                                {
                                    sum += (double)v;
                                    foundnumber = true;
                                }
                            }
                            if (foundnumber)
                                ret = sum;
                            break;
                        }
                    // Averages over leaves, not over the children's own values. Example: a child
                    // with leaves 2 and 4, plus a leaf child 9, gives (2+4+9)/3 = 5. Averaging the
                    // children's averages would give (3+9)/2 = 6.
                    case AggregateTypes.Average:
                        {
                            int countofvalues = 0;
                            double total = 0;
                            foreach (var val in GetLowestValues(vals))
                            {
                                double? v = getter(val);
                                if (v != null)
                                {
                                    total += (double)v;
                                    countofvalues++;
                                    foundnumber = true;
                                }
                            }
                            if (foundnumber && countofvalues > 0)
                                ret = total / countofvalues;
                            break;
                        }
                    case AggregateTypes.Max:
                        {
                            var maxval = double.MinValue;
                            foreach (var val in vals)
                            {
                                double? v = getter(val);
                                if (v != null)
                                {
                                    maxval = Math.Max(maxval, (double)v);
                                    foundnumber = true;
                                }
                            }
                            if (foundnumber && maxval > double.MinValue)
                                ret = maxval;
                            break;
                        }
                    case AggregateTypes.Min:
                        {
                            var minval = double.MaxValue;
                            foreach (var val in vals)
                            {
                                double? v = getter(val);
                                if (v != null)
                                {
                                    minval = Math.Min(minval, (double)v);
                                    foundnumber = true;
                                }
                            }
                            if (foundnumber && minval < double.MaxValue)
                                ret = minval;
                            break;
                        }
                    // Counts the nodes with a non-null value, so a list of nothing but nulls gives
                    // null instead of 0.
                    case AggregateTypes.Count:
                        {
                            int countOfValues = 0;
                            foreach (var val in vals)
                            {
                                if (getter(val) != null)
                                {
                                    countOfValues++;
                                    foundnumber = true;
                                }
                            }
                            if( foundnumber )
                                ret = countOfValues;
                            break;
                        }
                    default:
                        {
                            throw new NotSupportedException();
                        }
                }
                return ret;
            }

            /// <summary>
            /// Yields, depth first and in list order, every node that has no children or an empty
            /// Children list.
            /// </summary>
            private IEnumerable<TreemapValue> GetLowestValues( List<TreemapValue> vals)
            {
                foreach (var val in vals)
                {
                    if( val.Children == null || val.Children.Count == 0 )
                    {
                        // lowest level, so return this.
                        yield return val;
                    }
                    else
                    {
                        foreach (var o in GetLowestValues(val.Children))
                        {
                            yield return o;
                        }
                    }
                }
            }

            double? GetSize(TreemapValue val)
            {
                return val.Size;
            }

            double? GetColor(TreemapValue val)
            {
                return val.Color;
            }

            /// <summary>
            /// Returns null when the node has no extras or idx is out of range, so extras arrays of
            /// different lengths count as missing values.
            /// </summary>
            double? GetExtraValue(TreemapValue val, int idx)
            {
                if (val.ExtraValues != null && idx > -1 & idx < val.ExtraValues.Length)
                {
                    return val.ExtraValues[ idx ];
                }
                return null;
            }
        }

        #endregion

        #region ValueResolver

        /// <summary>
        /// Base class for the layout strategies. ResolveAll computes colour ranges per depth, then
        /// lays out each sibling list through the subclass's ResolveValues, recursing into children
        /// with rectangles whose origin is 0,0; the builder later shifts everything to absolute
        /// positions. Instances hold state for a single layout, and the builder creates a new one
        /// for every layout.
        /// </summary>
        private abstract class ValueResolver
        {
            internal void ResolveAll(Treemap tree, Rectangle rect, List<TreemapValue> values, out List<MinMax> minmaxs)
            {
                _tree = tree;
                minmaxs = CalcMinMax(values);

                // LowestOnly lays out only the nodes at the deepest depth, as one flat list in the
                // whole rectangle and without their parents. Any other mode lays out the full
                // tree, with each parent containing its children.
                switch (_tree.ParentPlottingMode)
                {
                    case Treemap.ParentPlottingModes.LowestOnly:
                        {
                            var lowestvalues = new List<TreemapValue>();
                            // minmaxs has one entry per depth reached, so Count - 1 is the deepest
                            // depth. Branches that end before that depth contribute nothing.
                            AddLowestRec(values, lowestvalues, minmaxs.Count - 1, 0);
                            ResolveRec(rect, lowestvalues);
                            break;
                        }
                    default:
                        {
                            ResolveRec(rect, values);
                            break;
                        }
                }
            }

            /// <summary>
            /// Descends through Children until maxdepth and adds each list found there whole,
            /// including nodes that have children of their own.
            /// </summary>
            void AddLowestRec( List<TreemapValue> values, List<TreemapValue> lowestvalues, int maxdepth, int currentdepth)
            {
                if (currentdepth == maxdepth )
                {
                    lowestvalues.AddRange(values);
                }
                else
                {
                    foreach( var v in values )
                    {
                        if (v.Children != null)
                            AddLowestRec(v.Children, lowestvalues, maxdepth, currentdepth + 1);
                    }
                }
            }

            // recursive method, will call ResolveValues on each list of children 
            private void ResolveRec(Rectangle rect, List<TreemapValue> values)
            {
                // if we've run out of space, then don't do anything
                if (rect.Width <= 0 || rect.Height <= 0)
                    return;

                // get tidy version of values - i.e. without any nulls or zeros
                var tidyvals = values.ToList();
                // Nodes with a null or zero size get no rectangle, and their children are not
                // visited. Filtering a copy leaves the caller's list intact, because subclasses
                // may reorder or rebuild the list they receive.
                tidyvals.RemoveAll((v)=> { return v.AbsSize == null || v.AbsSize == 0; });

                // The sum of the filtered sizes is the total that the subclass divides the
                // rectangle by.
                ResolveValues(rect, CalcTotal(tidyvals), tidyvals);

                // now for each value work out where children should go - subtract space for the parent padding.
                foreach (var val in tidyvals)
                {
                    if (val.AbsSize != null && val.Children != null)
                    {
                        Padding parentpadding = _tree.ParentPadding;
                        // Children are laid out in a rectangle at 0,0, smaller than their parent
                        // by the padding's Width and Height. SetupInnerRectangles later adds the
                        // parent's position and the padding's Left and Top. A parent smaller than
                        // its padding yields a non-positive size, and the recursion stops there.
                        Rectangle childrect = new Rectangle( 0,
                                                             0,
                                                             val.Rect.Width - (parentpadding.Width),
                                                             val.Rect.Height - (parentpadding.Height));
                        ResolveRec(childrect, val.Children);
                    }
                }
            }

            Treemap _tree;

            protected abstract void ResolveValues(Rectangle rect, double parentTotal, List<TreemapValue> values);

            /// <summary>
            /// Sums AbsSize and skips nulls; an empty list gives 0.
            /// </summary>
            protected double CalcTotal(List<TreemapValue> values)
            {
                double total = 0.0;
                foreach( var val in values )
                {
                    if (val.AbsSize != null)
                        total += (double)val.AbsSize;
                }
                return total;
            }

            // This calculates the min and max colour values at each level.
            private List<MinMax> CalcMinMax(List<TreemapValue> values)
            {
                // The index in the result is the depth: entry 0 covers top-level colours, entry 1
                // their children's colours, and so on.
                List<MinMax> MinMaxs = new List<Model.MinMax>();
                CalcMinMax(values, MinMaxs, 0);
                return MinMaxs;
            }

            /// <summary>
            /// Adds a MinMax the first time a depth is reached, even when the Children list there
            /// is empty. The count therefore reflects the deepest Children list rather than the
            /// deepest value that has a colour.
            /// </summary>
            private void CalcMinMax(List<TreemapValue> values, List<MinMax> MinMaxs, int depth)
            {
                while (MinMaxs.Count <= depth)
                {
                    MinMaxs.Add(new MinMax());
                }
                var thisminmax = MinMaxs[depth];

                foreach (TreemapValue val in values)
                {
                    // first - get min max of children
                    if (val.Children != null)
                        CalcMinMax(val.Children, MinMaxs, depth + 1);

                    // then update ourselves

                    if (val.Color != null)
                        thisminmax.Update((double)val.Color);
                }
            }

            private double? AddToNull(double? original, double? increment)
            {
                if (original != null)
                {
                    if (increment != null)
                    {
                        return original + increment;
                    }
                    else
                        return null;
                }
                else
                    return increment;
            }

            /// <summary>
            /// Compares Size, not AbsSize, with null ordered below every number. CompareSizesDesc
            /// reverses this, so sorting with it puts the largest first and nulls last.
            /// </summary>
            protected int CompareSizes(TreemapValue x, TreemapValue y)
            {
                if (x.Size == null && y.Size == null)
                    return 0;
                else if (x.Size == null)
                    return -1;
                else if (y.Size == null)
                    return 1;

                else
                {
                    double xSize = (double)x.Size;
                    return xSize.CompareTo((double)y.Size);
                }
            }

            protected int CompareSizesDesc(TreemapValue x, TreemapValue y)
            {
                return CompareSizes(x, y) * -1;
            }
        }

        /// <summary>
        /// Lays out one sibling list with the squarified method. Values are sorted largest first
        /// and given pixel areas, then added one by one to the current strip while that keeps
        /// improving the strip's aspect ratio. When the ratio would get worse, the strip is fixed
        /// along the shorter side of the remaining area and a new strip starts. Positions are
        /// relative to the rectangle's own origin.
        /// </summary>
        private class SquarifyValueResolver : ValueResolver
        {
            protected override void ResolveValues(Rectangle rect, double parentTotal, List<TreemapValue> values)
            {
                Reset(rect);
                PrepareSectors(values, parentTotal);

                // The list is emptied and refilled in placement order; ResolveRec then iterates
                // that order to lay out children.
                Squarify(values, new List<TreemapValue>(), GetWidth() );
                values.Clear();
                values.AddRange(outputSectors);
            }

            /// <summary>
            /// Each call starts with the whole rectangle as the work area and the brush at 0,0.
            /// </summary>
            private void Reset( Rectangle rect )
            {
                outputSectors = new List<TreemapValue>();

                outerRect = rect;
                brushX = 0;
                brushY = 0;
                workAreaHeight = rect.Height;
                workAreaWidth = rect.Width;
                currentHeight = 0;
            }

            List<TreemapValue> outputSectors;
            Rectangle outerRect;

            /// <summary>
            /// Top-left corner where the next rectangle of the current strip is placed.
            /// </summary>
            double brushX;
            double brushY;
            /// <summary>
            /// Remaining unfilled area; each strip that is laid out shrinks one of these by its
            /// thickness.
            /// </summary>
            double workAreaHeight;
            double workAreaWidth;
            /// <summary>
            /// Thickness of the strip being built: its total area divided by the strip's length.
            /// </summary>
            double currentHeight;

            /// <summary>
            /// Set by GetWidth. True means the strip is a column filled top to bottom, and false
            /// means a row filled left to right.
            /// </summary>
            bool isDrawingVertically;

            /// <summary>
            /// Example: a 200 by 100 rectangle with sizes 6, 3 and 1 (total 10) gives SizeTmp
            /// values of 12000, 6000 and 2000 pixels, which add up to the full area. Removing and
            /// sorting change the caller's list in place.
            /// </summary>
            private List<TreemapValue> PrepareSectors( List<TreemapValue> values, double sumOfValues)
            {
                values.RemoveAll(v => v.AbsSize == null || v.AbsSize == 0);
                values.Sort(CompareSizesDesc);

                List<TreemapValue> undrawnSectors = new List<TreemapValue>();

                var totalArea = workAreaWidth * workAreaHeight;

                foreach (TreemapValue sector in values)
                {
                    var pct = sector.AbsSize == null ? 0 : ((double)sector.AbsSize / sumOfValues * 100);
                    var sectorArea = totalArea / 100 * pct;

                    sector.SizeTmp = sectorArea;
                }

                return undrawnSectors;
            }

            /// <summary>
            /// Decides whether values[0] joins currentRow. An empty row has a ratio of 0, so the
            /// first value always joins. When only one value remains, newRow is not extended and
            /// the two ratios are equal, so the row is laid out and that last value goes into a
            /// strip of its own.
            /// </summary>
            private void Squarify(IList<TreemapValue> values, List<TreemapValue> currentRow, double width)
            {
                List<TreemapValue> newRow = currentRow.ToList();
                if( values.Count > 1 )
                    newRow.Add(values[0]);

                var currentRatio = CalculateAspectRatio(currentRow, width);
                var newRatio = CalculateAspectRatio(newRow, width);

                // Example in a 200 by 100 area: 12000 alone in a column of length 100 has ratio
                // 1.2, and adding 6000 gives 5.4, which is worse. So 12000 is laid out as a 120 by
                // 100 column, and the remaining 80 by 100 area is filled next.
                if (currentRatio == 0 || (newRatio < currentRatio && newRatio >= 1))
                {
                    currentRow.Add(values[0]);
                    values.RemoveAt(0);

                    // The thickness is recomputed after each added value, so LayoutRow uses the
                    // thickness of the values actually in the row.
                    currentHeight = CalculateHeight(currentRow, width);

                    if (values.Count > 0)
                    {
                        Squarify(values, currentRow, width);
                    }
                    else
                    {
                        LayoutRow(currentRow);
                    }
                }
                else
                {
                    LayoutRow(currentRow);

                    Squarify(values, new List<TreemapValue>(), GetWidth());
                }
            }

            /// <summary>
            /// Places the strip's values one after another along the strip; each takes a length
            /// equal to its area divided by the strip's thickness. Horizontal strips sit against
            /// the bottom of the remaining area and vertical strips at its left. Afterwards the
            /// brush returns to the area's top-left corner and the area shrinks by the thickness,
            /// so the next strip fills what is left.
            /// </summary>
            private void LayoutRow(IEnumerable<TreemapValue> rowSectors)
            {
                PointF startTrace = new PointF((float)brushX, (float)brushY);
                //brushX,brushY indicates the top left corner of the new rectangle
                if ( !isDrawingVertically && workAreaHeight != currentHeight)
                {
                    brushY = workAreaHeight - currentHeight;
                }

                foreach (TreemapValue sector in rowSectors)
                {
                    double width;
                    double height;

                    if (isDrawingVertically)
                    {
                        width = currentHeight;
                        height = sector.SizeTmp / currentHeight;
                    }
                    else
                    {
                        width = sector.SizeTmp / currentHeight;
                        height = currentHeight;
                    }

                    // round up if at the right hand side
                    if ((int)brushX + (int)Math.Ceiling(width) == workAreaWidth)
                        width = Math.Ceiling(width);

                    // At the far edges, a length whose ceiling reaches the work area's size is
                    // rounded up, so the last rectangle meets the edge without a one-pixel gap.
                    if ((int)brushY + (int)Math.Ceiling(height) == workAreaHeight)
                        height = Math.Ceiling(height);

                    // round off if less than 0.05 to round (i.e. prevents rounding errors)
                    if (Math.Abs(Math.Round(width) - width) < 0.05)
                        width = Math.Round(width);
                    if (Math.Abs(Math.Round(height) - height) < 0.05)
                        height = Math.Round(height);

                    // Positions and sizes are truncated to whole pixels, but the brush advances by
                    // the unrounded length, so truncation does not build up along a strip.
                    sector.X = (int)brushX;
                    sector.Y = (int)brushY;
                    sector.Width = (int)width;
                    sector.Height = (int)height;

                    outputSectors.Add(sector);

                    if (isDrawingVertically)
                        brushY += height;
                    else
                        brushX += width;
                }

                if (isDrawingVertically)
                {
                    brushX = brushX + currentHeight;  // brushX is top left of new rectangle
                    brushY = startTrace.Y;

                    workAreaWidth -= currentHeight;
                }
                else
                {
                    brushX = startTrace.X;
                    brushY = startTrace.Y;

                    workAreaHeight -= currentHeight;
                }

                currentHeight = 0;
            }

            /// <summary>
            /// Scores a candidate strip of the given length as the worse of width² × largest / sum²
            /// and sum² / (width² × smallest); a lower score is closer to square. Example: areas
            /// 12000 and 6000 in a strip of length 100 give max(0.37, 5.4) = 5.4. For an empty row
            /// the sum is 0, giving max(negative infinity, 0) = 0, which Squarify reads as a signal
            /// to start a row.
            /// </summary>
            private double CalculateAspectRatio(List<TreemapValue> currentRow, double width)
            {
                double sumOfAreas = 0;
                currentRow.ForEach(sector => sumOfAreas += sector.SizeTmp);

                // set into largest and smallest value
                double largestValue = int.MinValue;
                double smallestValue = int.MaxValue;

                foreach (TreemapValue sector in currentRow)
                {
                    if (sector.SizeTmp > largestValue)
                    {
                        largestValue = sector.SizeTmp;
                    }

                    if (sector.SizeTmp < smallestValue)
                    {
                        smallestValue = sector.SizeTmp;
                    }
                }

                var msqWidth = Math.Pow(width, 2);
                var sumOfAreasSquared = Math.Pow(sumOfAreas, 2);

                //take worst value of w2 *rmax / s2 and s2 /w2 * rmin
                double rmaxScore = (msqWidth * largestValue) / sumOfAreasSquared;
                double rminScore = sumOfAreasSquared / (msqWidth * smallestValue);
                return Math.Max(rmaxScore, rminScore);
            }

            /// <summary>
            /// Thickness of a strip: its total area over its length; for example, 6000 over 80
            /// gives 75.
            /// </summary>
            private static double CalculateHeight(List<TreemapValue> currentRow, double width)
            {
                double sum = 0.0;
                currentRow.ForEach(sector => sum += sector.SizeTmp);

                return sum / width;
            }

            /// <summary>
            /// Strips run along the shorter side of the remaining area. When the area is taller
            /// than it is wide, this returns the width and builds rows; otherwise, including for a
            /// square, it returns the height and builds columns.
            /// </summary>
            private double GetWidth()
            {
                if (workAreaHeight > workAreaWidth)
                {
                    isDrawingVertically = false;
                    return workAreaWidth;
                }
                else
                {
                    isDrawingVertically = true;
                    return workAreaHeight;
                }
            }
        }

        /// <summary>
        /// Lays out by recursive bisection. The list is cut where the running size total comes
        /// closest to half, the rectangle is cut across its longer side in the same proportion, and
        /// each half is laid out the same way, keeping the list's order.
        /// </summary>
        private class SplitValueResolver : ValueResolver
        {
            protected override void ResolveValues(Rectangle rect, double parentTotal, List<TreemapValue> values)
            {
                // SplitLayout removes items from the list it is given, so it works on a copy.
                var ls = new List<TreemapValue>();
                ls.AddRange(values);
                SplitLayout(ls, rect, (double)parentTotal);
            }

            /// <summary>
            /// Example: sizes 5, 3 and 2 in a 200 by 100 rectangle. Half is 5, and taking 5 hits it
            /// exactly while adding 3 would move away, so [5] gets a 100-wide left part and [3, 2]
            /// the other 100. There half is 2.5, and 3 goes left because it is nearer than 0,
            /// giving widths 60 and 40, since a square is split across its width.
            /// </summary>
            public void SplitLayout(List<TreemapValue> values, Rectangle r, double sumOfValues)
            {
                if (values.Count == 0 || sumOfValues == 0)
                    return;

                if (values.Count == 1)
                {
                    var val = values[0];
                    val.X = r.X;
                    val.Y = r.Y;
                    val.Height = r.Height;
                    val.Width = r.Width;
                }
                else
                {
                    List<TreemapValue> lValues = new List<TreemapValue>();
                    List<TreemapValue> rValues = new List<TreemapValue>();

                    double half = sumOfValues / 2.0;
                    double leftSize = 0;
                    double rightSize = 0;

                    for (int i = 0; i < values.Count; i++)
                    {
                        var val = values[i];
                        // Values with a null size are passed over by the scan and stay in the
                        // list, so they end up on the right.
                        if (val.AbsSize != null)
                        {
                            rightSize = leftSize + (double)val.AbsSize;
                            if (Math.Abs(half - rightSize) > Math.Abs(half - leftSize))
                            {
                                break;
                            }
                            else
                            {
                                lValues.Add(val);
                                values.RemoveAt(i);
                                i--;
                                leftSize = rightSize;
                            }
                        }
                    }
                    rValues.AddRange(values);
                    var rightTotal = CalcTotal(rValues);

                    Rectangle lFirstR;
                    Rectangle lSecondR;

                    // The first part's length is truncated and the second part gets the rest, so
                    // the two parts always tile the rectangle without a gap.
                    if (r.Width >= r.Height)
                    {
                        lFirstR = new Rectangle(r.X, r.Y, (int)(r.Width * leftSize / (leftSize + rightTotal)), r.Height);
                        lSecondR = new Rectangle(r.X + lFirstR.Width, r.Y, r.Width - lFirstR.Width, r.Height);
                    }
                    else
                    {
                        lFirstR = new Rectangle(r.X, r.Y, r.Width, (int)(r.Height * leftSize / (leftSize + rightTotal)));
                        lSecondR = new Rectangle(r.X, r.Y + lFirstR.Height, r.Width, r.Height - lFirstR.Height);
                    }

                    SplitLayout(lValues, lFirstR, leftSize);
                    SplitLayout(rValues, lSecondR, rightTotal);
                }
            }

        }

        /// <summary>
        /// Performs the same bisection after sorting the list by Size, descending unless Sort is
        /// changed; the sort reorders the list that ResolveRec passes in.
        /// </summary>
        private class SplitOrderedValueResolver : SplitValueResolver
        {
            internal SplitOrderedValueResolver()
            {
                this.Sort = SortingDirection.Descending;
            }

            public SortingDirection Sort { get; set; }

            protected override void ResolveValues(Rectangle rect, double parentTotal, List<TreemapValue> values)
            {
                Comparison<TreemapValue> sortfunc = Sort == SortingDirection.Descending ? CompareSizesDesc : (Comparison<TreemapValue>)CompareSizes;

                values.Sort(sortfunc);
                base.ResolveValues(rect, parentTotal, values);
            }
        }

        /// <summary>
        /// Lays out one list in its given order, in strips that span the shorter remaining side and
        /// are stacked along the longer one. Items join the current strip while the last-added
        /// item's aspect ratio keeps improving. When it gets worse, the strip without that item is
        /// placed, and a new strip starts with that item.
        /// </summary>
        private class StripeValueResolver : ValueResolver
        {
            private void Reset()
            {
                tmp_dWidth = 0;
                tmp_dHeight = 0;

                offsetX = 0;
                offsetY = 0;
            }

            /// <summary>
            /// SizeTmp holds one hundredth of each item's pixel area, and Try multiplies by 100
            /// again. Example: a 200 by 100 rectangle with total 10 gives a factor of 20, so a size
            /// of 6 gets SizeTmp 120. In a vertical strip 100 high, Try then gives it a width of
            /// 120 / 100 * 100 = 120 pixels, which is its full 12000-pixel share.
            /// </summary>
            protected override void ResolveValues(Rectangle rect, double parentTotal, List<TreemapValue> values)
            {
                if (values.Count == 0 || parentTotal == 0) return;

                Reset();

                tmp_dWidth = rect.Width;
                tmp_dHeight = rect.Height;  

                double totalArea = 0;

                double widthHeightIncome = (double)rect.Width * (double)rect.Height;
                totalArea = widthHeightIncome / parentTotal / 100;

                foreach (TreemapValue val in values)
                {
                    val.SizeTmp = val.AbsSize == null ? 0 : totalArea * (double)val.AbsSize;  
                }

                int iStart = 0;
                int iEnd;
                float fLastValue;
                float fTempValue;

                // Get diagram direction (vert or horz)
                iEnd = 0;
                fLastValue = float.MaxValue;
                // vert means the remaining area is wider than it is tall, so each strip is a
                // column spanning the full remaining height, and columns are stacked left to
                // right; otherwise strips are rows stacked downwards.
                bool vert = DrawVert(tmp_dWidth, tmp_dHeight);

                while (iEnd != values.Count)
                {
                    fTempValue = Try(iStart,
                                      iEnd,
                                      vert,
                                      values);

                    // Closing a strip: the items from iStart up to but not including iEnd keep the
                    // sizes set when they were last accepted and receive positions along the
                    // strip. The offset then moves past the strip by the first item's thickness.
                    // iEnd is not advanced, so the item that made the ratio worse is tried again
                    // as the start of the next strip.
                    if (fTempValue > fLastValue || fTempValue < 1)
                    {
                        // Draw
                        float tmpOffsetX = 0, tmpOffsetY = 0;
                        for (int i = iStart; i < iEnd; i++)
                        {
                            values[i].X = (int)(offsetX + tmpOffsetX);
                            values[i].Y = (int)(offsetY + tmpOffsetY);

                            if (vert)
                                tmpOffsetY += values[i].Rect.Height;
                            else
                                tmpOffsetX += values[i].Rect.Width;
                        }

                        // Add offset
                        if (vert)
                            offsetX += values[iStart].Width;
                        else
                            offsetY += values[iStart].Height;

                        // Next row

                        tmp_dWidth = rect.Width - offsetX;
                        tmp_dHeight = rect.Height - offsetY;

                        vert = DrawVert(tmp_dWidth, tmp_dHeight);

                        iStart = iEnd;
                        iEnd = iStart;
                        fLastValue = 999; // for first row
                    }
                    else
                    {
                        // Accepting: the sizes Try computed for every item in the strip become
                        // final, because the strip's thickness changes as it grows.
                        for (int i = iStart; i <= iEnd; i++)
                        {
                            values[i].Width = (int)values[i].WidthTmp;
                            values[i].Height = (int)values[i].HeightTmp;
                        }
                        fLastValue = fTempValue;
                        iEnd++;
                    }

                }

                //update finals
                float tmpOffsetX2 = 0, tmpOffsetY2 = 0;
                // The last open strip is positioned here, because the loop ends as soon as iEnd
                // reaches the end, without closing that strip.
                for (int i = iStart; i < iEnd; i++)
                {
                    values[i].X = (int)(offsetX + tmpOffsetX2);
                    values[i].Y = (int)(offsetY + tmpOffsetY2);

                    if (vert)
                        tmpOffsetY2 += values[i].Height;
                    else
                        tmpOffsetX2 += values[i].Width;
                }
            }

            /// <summary>
            /// Calculates ratio
            /// </summary>
            private float Try(int start, int end, bool vert, List<TreemapValue> values)
            {
                // Computes the strip's thickness from its total area and the side it runs along,
                // stores each item's tentative size in WidthTmp and HeightTmp, and returns the
                // aspect ratio of the item at end, since each pass overwrites result. A total of
                // zero returns float.MaxValue, which closes the strip.
                double total = 0;
                float result = 0;
                float width, height;

                // calculate sum in a row
                for (int i = start; i <= end; i++)
                {
                    // calculate new values
                    total += values[i].SizeTmp;
                }

                if (total == 0)
                    return float.MaxValue;

                if (vert)
                {
                    width = (float)(total / tmp_dHeight * 100);
                    height = tmp_dHeight;
                }
                else
                {
                    height = (float)(total / tmp_dWidth * 100);
                    width = tmp_dWidth;
                }

                // calculate ratio
                for (int i = start; i <= end; i++)
                {
                    if (vert)
                    {
                        values[i].WidthTmp = width;
                        values[i].HeightTmp = (float)(height * (values[i].SizeTmp / total));
                    }
                    else
                    {
                        values[i].WidthTmp = (float)(width * (values[i].SizeTmp / total));
                        values[i].HeightTmp = height;
                    }

                    // ratio
                    result = Math.Max(values[i].HeightTmp / values[i].WidthTmp, values[i].WidthTmp / values[i].HeightTmp);
                }

                return result;
            }

            private bool DrawVert(float width, float height)
            {
                return width > height;
            }

            private float tmp_dWidth;
            private float tmp_dHeight;
            private float offsetX;
            private float offsetY;
        }
        #endregion



        /// <summary>
        /// Snaps a value to a round figure near it. It first takes the nearest power of ten by
        /// rounded logarithm. If that is below the value, it steps up by 2.5 and then by 2 while
        /// this gets closer; if it is above, it halves at most twice while this gets closer.
        /// Examples: 37 goes 100, 50, 25 and returns 25; 3 goes from 1 to 2.5 and stops, since 5 is
        /// further away; 90 stays at 100.
        /// </summary>
        private double MungeValue(double wantedsmallvalue)
        {
            var expectedOrder = (int)Math.Round(Math.Log10(wantedsmallvalue));
            double rounded = Math.Pow(10d, expectedOrder);
            var diff = Math.Abs(wantedsmallvalue - rounded);

            if (rounded < wantedsmallvalue)
            {
                var nextUp = rounded * 2.5;
                while (Math.Abs(wantedsmallvalue - nextUp) < diff)
                {
                    rounded = nextUp;
                    diff = Math.Abs(wantedsmallvalue - rounded);
                    nextUp = rounded * 2;
                }
            }
            else if (rounded > wantedsmallvalue)
            {
                for (int i = 0; i < 2; i++)
                {
                    var nextDown = rounded / 2d;
                    if (!(Math.Abs(wantedsmallvalue - nextDown) < diff))
                    {
                        break;
                    }
                    rounded = nextDown;
                    diff = Math.Abs(wantedsmallvalue - rounded);
                }
            }

            return rounded;
        }

        /// <summary>
        /// Turns the relative positions from layout into absolute ones. Each node is shifted by its
        /// parent's origin, and only then is its own position used to build its children's origin,
        /// inset by the padding's Left and Top. It adds to positions rather than setting them, so
        /// it must follow a fresh layout.
        /// </summary>
        private void SetupInnerRectangles(List<TreemapValue> values, Point origin, int depth, int maxdepth)
        {
            foreach (TreemapValue sec in values)
            {
                sec.X += origin.X;
                sec.Y += origin.Y;

                if (sec.Children != null)
                {
                    Padding childpadding = Treemap.ParentPadding;
                    Point childorigin = new Point(sec.X + childpadding.Left, sec.Y + childpadding.Top);
                    SetupInnerRectangles(sec.Children, childorigin, depth + 1, maxdepth);
                }
            }
        }

        /// <summary>
        /// Squarify is used for its own mode and for any unrecognised mode. MinMaxs is replaced by
        /// the colour ranges per depth from this layout.
        /// </summary>
        private void ResolveValues(Rectangle rect, List<TreemapValue> values)
        {
            ValueResolver resolver;
            switch (Treemap.ValueResolutionMode)
            {
                case Treemap.ValueResolutionModes.Stripe:
                    resolver = new StripeValueResolver();
                    break;
                case Treemap.ValueResolutionModes.Split:
                    resolver = new SplitValueResolver();
                    break;
                case Treemap.ValueResolutionModes.SplitOrdered:
                    resolver = new SplitOrderedValueResolver();
                    break;
                case Treemap.ValueResolutionModes.Squarify:
                default:
                    resolver = new SquarifyValueResolver();
                    break;
            }

            List<MinMax> minmaxs;
            resolver.ResolveAll(Treemap, rect, values, out minmaxs);
            MinMaxs = minmaxs;
        }

        private void DebugHtml(TreemapValue colorParent, List<TreemapValue> values)
        {
            foreach (TreemapValue subr in values )
            {
                Rectangle trect = subr.Rect;
            }
        }

        public Workbook Book { get; private set; }
        public Treemap Treemap { get; private set; }

        /// <summary>
        /// Top-level values of the last populated or drilled data, each holding its children;
        /// positions are absolute after CalculateLayout.
        /// </summary>
        public List<TreemapValue> Rectangles { get; private set; }
        public List<RowsetColumn> NumericColumns { get; private set; }
        /// <summary>
        /// Colour range per depth, with index 0 for top-level values.
        /// </summary>
        public List<MinMax> MinMaxs { get; private set; }
        /// <summary>
        /// Legend boxes set by CalcScaleSizes; they keep their previous values when no value has an
        /// area and a size.
        /// </summary>
        public ScaleBox SmallScale { get; private set; }
        public ScaleBox LargeScale { get; private set; }

        /// <summary>
        /// Reads data from the configured source, stores the resulting tree in Rectangles and
        /// NumericColumns, clears the selection and lays the tree out. A data source type that
        /// matches none of the branches leaves Rectangles as it was before the layout runs.
        /// </summary>
        public void Populate( DataEngine de, System.Globalization.CultureInfo culture, float pointToPixelRatio)
        {
            // First update format from the book formats
            UpdateFormats();

            if (Treemap.DataSourceType == DataSourceTypes.Cube)
            {
                Treemap.Report.Comment = Treemap.HasUserDefinedCaption ? Treemap.Caption : "Treemap";

                TreemapQueryReader handler;

                switch (Treemap.Layout)
                {
                    case Treemap.ReportLayoutTypes.RowAndPage:
                        handler = new RowPageQueryReader(de, Treemap);
                        break;
                    case Treemap.ReportLayoutTypes.RowAndDescendants:
                        handler = new RowAndDescendantsQueryReader(de, Treemap);
                        break;
                    case Treemap.ReportLayoutTypes.Row:
                        handler = new RowQueryReader(de, Treemap);
                        break;
                    default:
                        throw new ArgumentException("Invalid Treemap.Layout");
                }

                try
                {
                    // With cube formats, null format strings let each value take the format string
                    // of its cells; otherwise the treemap's own formats are set on every value up
                    // front. The extra value formats are rebuilt in both cases.
                    if (Treemap.UseCubeFormats)
                    {
                        handler.SizeFormatString = null;
                        handler.ColorFormatString = null;
                        Treemap.ExtraValueFieldFormatStrings.Clear();
                    }
                    else
                    {
                        handler.SizeFormatString = Treemap.SizeFormatString;
                        handler.ColorFormatString = Treemap.ColorFormatString;
                        Treemap.ExtraValueFieldFormatStrings.Clear();
                    }

                    // BeforeExecute may change the report, so it runs inside the try whose finally
                    // calls AfterExecute to restore it.
                    handler.BeforeExecute();
                    de.ExecuteQueryReader(Treemap.Report, handler);

                    // extract the format strings
                    if (!Treemap.UseCubeFormats && handler.NumericColumns != null)
                    {
                        // Columns from index 2 on are the extra values. For each one, a number
                        // format is looked up in the book's grid formats by the first column
                        // dimension and the column's field name, first under the treemap's caption
                        // and then under "Treemaps". A missing or empty format adds null, so
                        // ExtraValueFieldFormatStrings stays aligned with the extras by position.
                        for (int i = 2; i < handler.NumericColumns.Count; i++)
                        {
                            String[] rows = new String[] { Treemap.Report.Axes[ Axes.Columns].Dimensions[0].UniqueName };
                            String[] columns = new String[] { handler.NumericColumns[ i ].FieldName };

                            var fmtbook = Book.GridFormats.GetSliceHighlightBestMatch(Treemap.Caption, rows, columns);
                            if (fmtbook == null)
                            {
                                fmtbook = Book.GridFormats.GetSliceHighlightBestMatch("Treemaps", rows, columns);
                            }

                            var fmt = (fmtbook == null || String.IsNullOrEmpty( fmtbook.DataFormat.NumberFormat)) ? null : fmtbook.DataFormat.NumberFormat;
                            Treemap.ExtraValueFieldFormatStrings.Add(fmt);
                        }
                    }

                    Rectangles = handler.Values;
                    NumericColumns = handler.NumericColumns;
                }
                finally
                {
                    handler.AfterExecute();
                }
            }
            else if( Treemap.DataSourceType == DataSourceTypes.Tabular )
            {
                // Only the part of the data range inside the sheet's used range is read; a range
                // lying entirely outside it throws.
                var rng = Treemap.DataRange.Intersect(Treemap.DataRange.Worksheet.UsedRange);
                if (rng == null)
                    throw new Exception("Invalid treemap source range.");

                int cols = rng.ColumnCount;

                FlatDataReaderHandler cdr = new FlatDataReaderHandler(culture, Treemap);
                // Without an explicit format, the size and colour formats come from the first cell
                // of their columns in the range, converted from a spreadsheet number format for
                // the given culture. The size column is cols - 2 - ExtraValueFieldCount; for
                // example, column 3 of 5 when there are no extras.
                cdr.SizeFormatString = String.IsNullOrEmpty(Treemap.SizeFormatString) ?
                    NumberFormatConvertor.ConvertExcelFormatStringToDotNet(rng[0, cols - 2 - Treemap.ExtraValueFieldCount].NumberFormat, culture) : Treemap.SizeFormatString;
                cdr.ColorFormatString = String.IsNullOrEmpty(Treemap.ColorFormatString) ?
                    NumberFormatConvertor.ConvertExcelFormatStringToDotNet(rng[0, cols - 1 - Treemap.ExtraValueFieldCount].NumberFormat, culture) : Treemap.ColorFormatString;

                    var gdr = new TalmeVio.View.DataView.ExcelDataReader(Treemap, culture, cdr);
                gdr.InitialiseColumns();
                // The reader's last two columns are redeclared as numeric, keeping their index,
                // field name and caption.
                for (int i = gdr.Columns.Count - 2; i < gdr.Columns.Count; i++)
                {
                    var col = gdr.Columns[i];
                    gdr.Columns[i] = new RowsetColumn(col.Index, col.FieldName, col.Caption, DataTypes.Numeric, 0);
                }
                // ReadAll feeds headers and cells to cdr, which builds the category tree row by
                // row.
                gdr.ReadAll();

                Rectangles = cdr.Values;
                NumericColumns = cdr.NumericColumns;
            }
            else if (Treemap.DataSourceType == DataSourceTypes.TableQuery)
            {
                Treemap.Query.Comment = Treemap.HasUserDefinedCaption ? Treemap.Caption : "Treemap";

                FlatDataReaderHandler cdr = new FlatDataReaderHandler(culture, Treemap);
                // For table queries, format strings come only from the treemap, and empty ones are
                // passed on unchanged.
                cdr.SizeFormatString = Treemap.SizeFormatString;
                cdr.ColorFormatString = Treemap.ColorFormatString;

                de.ExecuteQueryReader(Treemap.Query, cdr);
                Rectangles = cdr.Values;
                NumericColumns = cdr.NumericColumns;
            }

            Treemap.SelectedMembers.Clear();

            CalculateLayout(pointToPixelRatio);
        }

        /// <summary>
        /// Looks up the wildcard slice format, first under the treemap's caption when it has one
        /// and then under "Treemaps". The highlight format becomes a new CellFormat filled from
        /// that format's data format, or null when nothing matches.
        /// </summary>
        private void UpdateFormats()
        {
            String rows = "*";
            String cols = "*";
            GridSliceHighlight fmt = null;

            if (!Treemap.Caption.IsNullOrEmpty())
            {
                fmt = Book.GridFormats.GetSliceHighlight(Treemap.Caption, new String[] { rows }, new String[] { cols });
            }
            if (fmt == null)
            {
                fmt = Book.GridFormats.GetSliceHighlight("Treemaps", new String[] { rows }, new String[] { cols });
            }
            if (fmt != null && fmt.DataFormat != null)
            {
                Treemap.HighlightFormat = new CellFormat();
                Treemap.HighlightFormat.CopyFrom(fmt.DataFormat);
            }
            else
            {
                Treemap.HighlightFormat = null;
            }
        }

        /// <summary>
        /// For worksheet and table-query sources, the drill path picks which sibling list to show,
        /// always starting from the root; other sources show the values as passed.
        /// </summary>
        public void CalculateLayoutForDrilledPath( List<TalmeVio.Data.Access.RowsetColumn> numericcols, List<TreemapValue> values, float pointToPixelRatio)
        {
            List<TreemapValue> showvalues = null;
            switch (Treemap.DataSourceType)
            {
                case DataSourceTypes.Tabular:
                case DataSourceTypes.TableQuery:
                    if (Treemap.DrillPath.Count == 0)
                        showvalues = values;
                    else
                        showvalues = FindDrilledValues(values, 0);  // always start at the top
                    break;
                default:
                    showvalues = values;
                    break;
            }

            CalculateLayout(numericcols, showvalues, pointToPixelRatio );

        }

        /// <summary>
        /// Replaces the data to show and lays it out again.
        /// </summary>
        public void CalculateLayout(List<RowsetColumn> numericcols, List<TreemapValue> values, float pointToPixelRatio )
        {
            NumericColumns = numericcols;
            Rectangles = values;
            CalculateLayout(pointToPixelRatio);
        }

        /// <summary>
        /// The order matters. Layout produces positions relative to each parent and sets MinMaxs,
        /// SetupInnerRectangles makes the positions absolute, and only then are the scale boxes
        /// measured from a laid-out value.
        /// </summary>
        private void CalculateLayout( float pointToPixelRatio )
        {
            Rectangle rect = GetTreemapImageRectangle(pointToPixelRatio);

            ResolveValues(rect, Rectangles);

            SetupInnerRectangles(Rectangles, new Point(0, 0), 0, MinMaxs.Count - 1);

            CalcScaleSizes();
        }

        /// <summary>
        /// The treemap's size in points times the pixel ratio, truncated; for example, 300 by 200
        /// points at 1.333 give 399 by 266 pixels.
        /// </summary>
        public Rectangle GetTreemapImageRectangle( float pointToPixelRatio )
        {
            Int32 actualpadding = 0;
            Int32 actualtotalpadding = 0;
            return new Rectangle(0, 0, (int)((Treemap.Width - actualpadding) * pointToPixelRatio), (int)((Treemap.Height - actualtotalpadding) * pointToPixelRatio));
        }

        /// <summary>
        /// Takes the first value with an area and a size, searching the top level first and then
        /// depth first. It converts a 30 by 30 pixel box into a value, rounds that with MungeValue,
        /// and sizes the small box to show exactly that value with the box's aspect. Example: a 100
        /// by 50 value of size 500 gives 90 for the box, rounded to 100, an area of 1000 and a 32
        /// by 31 box. The large box doubles each side and so shows four times the value, 400.
        /// </summary>
        void CalcScaleSizes()
        {
            if (Rectangles == null || Rectangles.Count == 0)
                return;

            var firstChild = Rectangles.FirstOrDefault( v => v.Width != 0 && v.Height != 0 && v.AbsSize.HasValue );

            if (firstChild == null)
                firstChild = FindRecursive(Rectangles);

            if (firstChild == null)
                return;

            int area = firstChild.Width * firstChild.Height;
            Size boxSize = new Size(30, 30);
            int boxArea = boxSize.Width * boxSize.Height;

            double wantedsmallvalue = firstChild.AbsSize.Value / area * boxArea;

            wantedsmallvalue = MungeValue(wantedsmallvalue);
            var d = (wantedsmallvalue / firstChild.AbsSize.Value) * area;

            int scaleWidth = (int)Math.Round(Math.Sqrt(d * (((double)boxSize.Width) / ((double)boxSize.Height))));
            int scaleHeight = (int)Math.Round(d / scaleWidth);

            SmallScale = new ScaleBox(new Size(scaleWidth, scaleHeight), wantedsmallvalue);
            LargeScale = new ScaleBox(new Size(scaleWidth * 2, scaleHeight * 2), wantedsmallvalue * 4);
        }

        /// <summary>
        /// Depth first, with parents before their children: the first node with a non-zero width
        /// and height and a non-null size wins.
        /// </summary>
        private TreemapValue FindRecursive(List<TreemapValue> values)
        {
            foreach (var t in values)
            {
                // if area - return it. 
                if (t.Width != 0 && t.Height != 0)
                {
                    if (t.AbsSize != null)
                        return t;
                }

                // if no children, then continue
                if (t.Children != null && t.Children.Count > 0)
                {
                    var found = FindRecursive(t.Children);
                    if (found != null)
                    {
                        // if responses, then return it
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Follows DrillPath one caption per level, matching each level's first caption exactly. At
        /// the first step with no match, or when the path runs out, the path is cut back to that
        /// depth and the list at that level is returned. Example: with the path North, Depot and no
        /// Depot under North, the path becomes just North and North's children are shown.
        /// </summary>
        public List<TreemapValue> FindDrilledValues( List<TreemapValue> values, int depth )
        {
            TreemapValue ret = depth < Treemap.DrillPath.Count ? values.FirstOrDefault(v => v.Captions[0] == Treemap.DrillPath[depth]) : null;
            if (ret == null)
            {
                while (Treemap.DrillPath.Count > depth)
                    Treemap.DrillPath.RemoveAt(depth);
                return values;
            }
            else
            {
                return FindDrilledValues( ret.Children, depth + 1);
            }
        }
    }
}
