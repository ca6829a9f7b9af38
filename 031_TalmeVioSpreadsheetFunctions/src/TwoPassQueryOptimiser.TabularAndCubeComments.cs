using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Model.CubeComments;
using TalmeVio.Xml.Serialization;
using System.Linq;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Optimises a TwoPass query and retains query state. The two-pass query is the query that is run at the end
    /// of a calculation, to resolve any names that could not be easily resolved in the normal way.
    /// </summary>
    /// <remarks>
    /// The query optimiser clumps multiple query requests into one query, but also separated the queries
    /// by HypercubeInfo if required, so that attempts to execute queries against unsuitable hypercubes is prevented.
    /// <para>
    /// The query optimiser also initiates separate queries for different Connections.
    /// </para>
    /// <para>
    /// The optimiser uses the fact that in SSAS in general if a member name can be resolved/found by name
    /// through a MDX query, then it also, without executing anything, can be resolved by name back to a MDX string.
    /// In MDX that is something like [Dimension].&amp;[key] or similar. This means that we only need to
    /// pass keys to the MDX query we are optimising.
    /// </para>
    /// <para>
    /// Two-pass cells are not proactively checked at the time the cells become two pass cells.
    /// Instead cells are checked if they are part of a cube collection report, which is run at
    /// the end of a calc, or later. This way the server can respond only to the requests that are part of
    /// a cube collection.
    /// </para>
    ///
    /// <para>
    /// The Optimiser also stores the results of the query it has executed, along with details from the cells that are needed
    /// to identify them.
    /// </para>
    /// </remarks>
    public abstract partial class TwoPassQueryOptimiser : SerialisableObject, IQueryOptimiser, IHierarchyNameFixer
    {
        #region Public Methods
        #region Lookups

        /// <summary>
        /// Called when the optimizer is required to supply a value for a particular lookup cells.
        /// </summary>
        /// <param name="caller">The formula cell to try to add.</param>
        /// <param name="ConnectionID">The index of the connection being used to run the query.</param>
        /// <param name="Measure">The measure part of the SSAS unique name of the cell to find.</param>
        /// <param name="Columns">An array of column names - as written by developers.</param>
        /// <param name="Values">An array of values by position corresponding to the Columns array.</param>
        /// <param name="Value">The found numeric value, if any.</param>
        /// <param name="Text">The found text value, if any.</param>
        /// <returns>The LookupReturnTypes constant indicating if the value was numeric,
        /// text or the result of an error.</returns>
        public LookupReturnTypes TryGetValue( FormulaCell caller, int ConnectionID, string Measure, string[] Columns, object[] Values, out double? Value, out string Text)
        {
            // The base reference identifies the cell. A cell can hold more than one lookup
            // formula, so the count decides which stored result this call may read.
            string basecellref = GetBaseCellRef( caller );
            int formulacount = SpreadsheetCommon.GetFormulaCountForCell( basecellref, m_formulaCounts );
            string fullcellref = null;

            // When the cell has several lookups, find the one whose connection, measure, columns
            // and values match this call. If none matches, fall back to the first slot (index 0).
            if (formulacount > 1)
            {
                if (!TryFindTabularLookupDefinition(basecellref, ConnectionID, Measure, Columns, Values, out fullcellref))
                    fullcellref = SpreadsheetCommon.MakeFullCellRefFromBase(basecellref, 0);
            }
            else if (formulacount == 1)
                fullcellref = SpreadsheetCommon.MakeFullCellRefFromBase(basecellref, 0);

            // A formula count of zero leaves fullcellref null. The stored results are then
            // skipped, and only the query state below is checked.
            if (fullcellref != null)
            {
                // Numeric results are checked before text, so a slot found in both returns as a
                // number. Each out parameter not being filled is set to null.
                if (m_LookupNumericResults.ContainsKey(fullcellref))
                    if (m_LookupNumericResults.TryGetValue(fullcellref, out Value))
                    {
                        Text = null;
                        return LookupReturnTypes.Number;
                    }

                if (m_LookupTextResults.ContainsKey(fullcellref))
                    if (m_LookupTextResults.TryGetValue(fullcellref, out Text))
                    {
                        Value = null;
                        return LookupReturnTypes.Text;
                    }
            }

            LookupTabularQuery subquery;

            // No result is stored yet. A matching batched query that has already failed reports
            // its error to this cell, so the cell does not wait for a result that will never
            // arrive.
            if (TryGetQuery(ConnectionID, Columns, Values, out subquery))
                if (subquery.HasException)
                {
                    OnFormulaException(subquery.Exception);
                    Value = null;
                    Text = subquery.FunctionErrorMessage;
                    return LookupReturnTypes.Error;
                }

            // Either there is no matching query or it has not failed. The cell gets a generic
            // error until a result is stored for its slot.
            Text = "#query!";
            Value = null;
            return LookupReturnTypes.Error;
        }

        private bool TryGetQuery(int ConnectionID, string[] Columns, object[] Values, out LookupTabularQuery query)
        {
            // The first query that accepts the connection, columns and values is used. If more
            // than one could match, the enumeration order of the dictionary decides which.
            foreach (var q in m_tablequeries.Values)
                if (q.Match(ConnectionID, Columns, Values))
                {
                    query = q;
                    return true;
                }

            query = null;
            return false;
        }

        /// <summary>
        /// Creates a new LookupTabularQuery for a list of column names
        /// </summary>
        /// <param name="ConnectionID">The ID for the SSAS connection</param>
        /// <param name="Columns">The column names</param>
        /// <returns>The new LookupTabularQuery</returns>
        private LookupTabularQuery CreateLookupTabularQuery(int ConnectionID, string[] Columns)
        {
            Connection connection = Connections[ConnectionID];
            // One data type is kept for each requested column, in the same order as Columns, so
            // the query can type each value by position.
            DataTypes[] ClmnDataTypes = new DataTypes[Columns.Length];
            Dictionary<string, string> Clmn;
            Dictionary<string, string> AClmn;

            for (int i = 0; i < ClmnDataTypes.Length; i++)
            {
                try
                {
                    // The lookup is done by exact name first. A MetadataException means the name
                    // did not resolve that way.
                    Clmn = GetColumnFromName(connection, Columns[i]);
                    ClmnDataTypes[i] = TalmeVio.Data.Properties.Column.GetDataType(Clmn);
                }
                catch (MetadataException)
                {
                    // if there was any matching by caption, we need to search the table names too, to see if the user
                    // has made an error in the table name.
                    if (DataEngine.TryGetOnlyColumnCalled(connection, Columns[i], out AClmn))
                        ClmnDataTypes[i] = TalmeVio.Data.Properties.Column.GetDataType(AClmn);
                    else
                        ClmnDataTypes[i] = (DataTypes)System.Enum.GetValues(typeof(DataTypes)).Length;
                }
            }

            return new LookupTabularQuery(ConnectionID, Columns, ClmnDataTypes);
        }

        /// <summary>
        /// Gets the properties of a table column.
        /// </summary>
        /// <param name="conn">The connection holding the column.</param>
        /// <param name="colName">The name of the column.</param>
        /// <returns>The column properties.</returns>
        protected virtual Dictionary<string, string> GetColumnFromName(Connection conn, string colName)
        {
            return DataEngine.GetTableColumn(conn, colName);
        }

        /// <summary>
        /// Event that gets called when a tabular query execution is required.
        /// </summary>
        public event LookupTabularQueryExecutionRequiredEvent LookupTabularQueryExecutionRequired;

        /// <summary>
        /// Called internally by disk queries when a query execution is required.
        /// </summary>
        /// <param name="conn">Connection to use to execute the query.</param>
        /// <param name="query">Query to execute.</param>
        protected void OnLookupTabularQueryExecutionRequired(Connection conn, LookupTabularQuery query)
        {
            // The delegate is copied to a local first. A subscriber removed between the null check
            // and the call then cannot cause a NullReferenceException.
            var handler = LookupTabularQueryExecutionRequired;
            if (handler != null)
                handler(this, new LookupTabularQueryExecutionRequiredEventArgs(conn, query));
        }
        #endregion

        #region ADO.NET
        /// <summary>
        /// Event that gets called when a DAX query execution is required.
        /// </summary>
        public event DaxQueryExecutionRequiredEvent DaxQueryExecutionRequired;

        /// <summary>
        /// Called internally by disk queries when a query execution is required.
        /// </summary>
        /// <param name="conn">Connection to use to execute the query.</param>
        /// <param name="query">Query to execute.</param>
        protected void OnDaxQueryExecutionRequired(Connection conn, DaxQuery query)
        {
            // Copied to a local for the same reason as the tabular event: the check and the invoke
            // see the same delegate.
            var handler = DaxQueryExecutionRequired;
            if (handler != null)
                handler(this, new DaxQueryExecutionRequiredEventArgs(conn, query));
        }
        #endregion
        #endregion

        #region Cube Comments
        /// <summary>
        /// Adds a cell to the collection of cells that need to be checked in the two-pass query before they are complete.
        /// </summary>
        /// <param name="caller">The formula cell to try to add.</param>
        /// <param name="isLastComment">True if only the last comment is requested.</param>
        /// <param name="ConnectionID">The index of the connection that is being used to run the query.</param>
        /// <param name="Hierarchies">The hierarchies to query on.</param>
        /// <param name="Members">The members to query on.</param>
        public void AddCubeCommentLookup(FormulaCell caller, bool isLastComment, int ConnectionID, string[] Hierarchies, string[] Members)
        {
            List<string> cols;
            // Captions are turned into unique names first, because only names or keys are passed
            // to the batched MDX query. Validation runs after that, on the converted names.
            string[] allMembers = CaptionsToUniqueNames(caller, ConnectionID, Hierarchies, Members, out cols);
            // find those members that are not in the server and can change those that can find another match
            allMembers = ValidateUniqueNames(ConnectionID, allMembers);

            // The generated reference stores the result of this request so TryGetCubeComment can
            // find it later.
            string cellRef = GenerateCellRef(ConnectionID, Hierarchies, Members, caller);

            CubeCommentQuery.HashKey hashKey = new CubeCommentQuery.HashKey(ConnectionID);
            CubeCommentQuery subQuery;
            // This is a fast path that avoids the GetOrAdd delegate when the query already exists.
            // GetOrAdd may run the factory more than once under contention, but only one query is
            // kept per connection.
            if (!m_cubecommentqueries.TryGetValue(hashKey, out subQuery))
            {
                subQuery = m_cubecommentqueries.GetOrAdd(hashKey, k =>
                    {
                        return CreateCubeCommentQuery(ConnectionID);
                    });
            }

            Connection conn = Connections[ConnectionID];

            // fix hierarchy names
            string[] hierarchies = Hierarchies.Select(h => DataEngine.FixHierarchyName(conn, h)).ToArray();

            // There is one comment query per connection, so this flag is shared by every request
            // on the connection. The value from the most recent call is the one that stays.
            subQuery.IsLastComment = isLastComment;
            subQuery.AddRequest(hierarchies, allMembers, cellRef);
            // The cell is marked as two-pass only after its request is queued. The
            // end-of-calculation pass then has a request to resolve for it.
            Workbook.AddTwoPassCell(caller.Worksheet, caller.Row, caller.Column, false);
        }
        /// <summary>
        /// Called when the optimizer is required to supply a value for a particular lookup cells.
        /// </summary>
        /// <param name="caller">The formula cell requesting a value.</param>
        /// <param name="ConnectionID">The index of the connection being used to run the query.</param>
        /// <param name="Hierarchies">The list of hierarchies being requested.</param>
        /// <param name="Members">The list of members being requested.</param>
        /// <param name="Comment">The CubeComment object if one was found, or null.</param>
        /// <returns>Error if the query failed, otherwise Text.</returns>
        public LookupReturnTypes TryGetCubeComment(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] Members, out CubeComment Comment)
        {
            string basecellref = GetBaseCellRef(caller);
            int formulacount = SpreadsheetCommon.GetFormulaCountForCell(basecellref, m_formulaCounts);
            string fullcellref = null;

            if (formulacount > 1)
            {
                if (!TryFindLookupDefinition(basecellref, ConnectionID, Hierarchies, Members, out fullcellref))
                    fullcellref = SpreadsheetCommon.MakeFullCellRefFromBase(basecellref, 0);
            }
            else if (formulacount == 1)
                fullcellref = SpreadsheetCommon.MakeFullCellRefFromBase(basecellref, 0);

            // A stored comment for this slot is returned as Text, even when the comment itself is
            // null.
            if (fullcellref != null)
                if (m_LookupCommentResults.ContainsKey(fullcellref))
                    if (m_LookupCommentResults.TryGetValue(fullcellref, out Comment))
                        return LookupReturnTypes.Text;

            CubeCommentQuery subquery;

            // Only one comment query exists per connection, so a failure on it is reported to
            // every comment cell on that connection.
            if (TryGetQuery(ConnectionID, out subquery))
                if (subquery.HasException)
                {
                    OnFormulaException( subquery.Exception );
                    Comment = new CubeComment() { Text = subquery.FunctionErrorMessage };
                    return LookupReturnTypes.Error;
                }

            // There is no stored comment and no failed query. The caller gets Text with a null
            // comment rather than an error.
            Comment = null;

            return LookupReturnTypes.Text;
        }

        private bool TryGetQuery(int ConnectionID, out CubeCommentQuery query)
        {
            foreach (var q in m_cubecommentqueries.Values)
                if (q.Match(ConnectionID))
                {
                    query = q;
                    return true;
                }

            query = null;
            return false;
        }

        /// <summary>
        /// Creates a new query that will load cube comments.
        /// </summary>
        /// <param name="ConnectionID">The index of the SSAS connection to use.</param>
        /// <returns>The new query.</returns>
        private CubeCommentQuery CreateCubeCommentQuery(int ConnectionID)
        {
            return new CubeCommentQuery(ConnectionID);
        }

        /// <summary>
        /// Event that gets called when a query execution is required.
        /// </summary>
        public event CubeCommentQueryExecutionRequiredEvent CubeCommentQueryExecutionRequired;

        /// <summary>
        /// Called internally by disk queries when a query execution is required.
        /// </summary>
        /// <param name="conn">Connection to use to execute the query.</param>
        /// <param name="query">Query to execute.</param>
        protected void OnCubeCommentQueryExecutionRequired(Connection conn, CubeCommentQuery query)
        {
            var handler = CubeCommentQueryExecutionRequired;
            if (handler != null)
                handler(this, new CubeCommentQueryExecutionRequiredEventArgs(conn, query));
        }
        #endregion

        #region MDX Array Reader
        /// <summary>
        /// Reads an MDX cellset into a two dimensional array, optionally with the member
        /// unique names or captions of the axes placed before the cell values.
        /// </summary>
        private class MdxArrayReaderHandler : QueryReaderHandler
        {
            /// <summary>
            /// Holds the number of hierarchies on each axis, counted in OnAxesInfo and indexed by
            /// axis number.
            /// </summary>
            private List<int> _axesHierCounts;
            private int[] _axSizes;
            private int[] _axTotalSizes;
            private List<List<List<string>>> _cellsetMembers;
            private object[,] _cellset;
            private int _offsetX;
            private int _offsetY;

            /// <summary>
            /// 0 for no members, 1 for member unique names, 2 for member captions.
            /// </summary>
            public int MemberHandling { get; set; }

            /// <summary>
            /// Value written to empty cells, if not null.
            /// </summary>
            public object NullReplacement { get; set; }

            public object[,] GetResultArray()
            {
                return _cellset;
            }

            public override bool ReadAxesInfo { get { return true; } }

            public override bool ReadAxes { get { return true; } }

            public override bool ReadCellData { get { return true; } }

            public override void OnBeforeAxesInfo()
            {
                _axesHierCounts = new List<int>();
            }

            public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
            {
                // The result is a flat two-dimensional grid, so only axis 0 (columns) and axis 1
                // (rows) can be placed.
                if (Axis >= 2)
                    throw new InvalidOperationException("Too many axes");

                // Axes arrive in order, so the first hierarchy of a new axis adds its counter.
                if (Axis >= _axesHierCounts.Count)
                    _axesHierCounts.Add(0);

                _axesHierCounts[Axis]++;
            }

            public override void OnBeforeAxes()
            {
                _axSizes = new int[_axesHierCounts.Count];
                _cellsetMembers = new List<List<List<string>>>(_axesHierCounts.Count);

                for (int axis = 0; axis < _axesHierCounts.Count; axis++)
                {
                    var axisMembers = new List<List<string>>(_axesHierCounts[axis]);
                    _cellsetMembers.Add(axisMembers);
                    for (int hier = 0; hier < _axesHierCounts[axis]; hier++)
                        axisMembers.Add(new List<string>());
                }
            }

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                // Each tuple reports one member per hierarchy. Counting only hierarchy 0 counts
                // each tuple once.
                if (DimensionIndex == 0)
                    _axSizes[Axis]++;

                // With MemberHandling 0 nothing is kept, and the header lists stay empty.
                switch (MemberHandling)
                {
                    case 1:
                        _cellsetMembers[Axis][DimensionIndex].Add(UniqueName);
                        break;
                    case 2:
                        _cellsetMembers[Axis][DimensionIndex].Add(Caption);
                        break;
                }
            }

            public override void OnAfterAxes()
            {
                _axTotalSizes = GetTotalSizes(_axSizes);
            }

            public override void OnBeforeCells()
            {
                int columns, rows;

                switch (_axSizes.Length)
                {
                    case 0:
                        // With no axes the cellset is a single value, so the grid is 1 x 1.
                        _offsetX = _offsetY = 0;
                        columns = rows = 1;
                        break;
                    case 1:
                        _offsetX = 0;
                        // A single axis lays out as one row of values. Its hierarchies become
                        // header rows above it.
                        _offsetY = _cellsetMembers[0].Count;
                        columns = _axSizes[0];
                        rows = 1;
                        break;
                    case 2:
                        // Row-axis hierarchies take left-hand columns, and column-axis hierarchies
                        // take top rows. For example, 2 column hierarchies with 3 tuples and 1 row
                        // hierarchy with 4 tuples give a grid of (4+2) rows by (3+1) columns.
                        _offsetX = _cellsetMembers[1].Count;
                        _offsetY = _cellsetMembers[0].Count;
                        columns = _axSizes[0];
                        rows = _axSizes[1];
                        break;
                    default:
                        throw new InvalidOperationException("Too many axes");
                }

                // Without member output the values start at [0,0]. This overrides the offsets set
                // above.
                if (MemberHandling == 0)
                    _offsetX = _offsetY = 0;

                _cellset = new object[rows + _offsetY, columns + _offsetX];

                if (MemberHandling != 0)
                    FillMembers();
            }

            private void FillMembers()
            {
                // The top-left corner where the two header blocks meet gets empty strings, so it
                // is not taken for missing data.
                for (int x = 0; x < _offsetX; x++)
                    for (int y = 0; y < _offsetY; y++)
                        _cellset[y, x] = "";

                if (_axSizes.Length != 0)
                {
                    var columnMembers = _cellsetMembers[0];
                    for (int hier = 0; hier < columnMembers.Count; hier++)
                        for (int i = 0; i < columnMembers[hier].Count; i++)
                            _cellset[hier, i + _offsetX] = columnMembers[hier][i];
                }

                if (_axSizes.Length > 1)
                {
                    var rowMembers = _cellsetMembers[1];
                    for (int hier = 0; hier < rowMembers.Count; hier++)
                        for (int i = 0; i < rowMembers[hier].Count; i++)
                            _cellset[i + _offsetY, hier] = rowMembers[hier][i];
                }
            }

            public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
            {
                SetValue(CellIndex, Value);
            }

            public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
            {
                SetValue(CellIndex, Text);
            }

            /// <summary>
            /// Cell errors are written into the grid as their description text, so a failed cell
            /// does not abort the read.
            /// </summary>
            public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
            {
                SetValue(CellIndex, ErrorDescription);
            }

            private void SetValue(int CellIndex, object value)
            {
                int[] coords = GetCoordinatesFromTotalSizes(_axTotalSizes, CellIndex);
                // Coordinate 0 is the column axis and coordinate 1 the row axis. Both are shifted
                // past the header area.
                _cellset[GetCoordinate(coords, 1) + _offsetY, GetCoordinate(coords, 0) + _offsetX] = value;
            }

            private int GetCoordinate(int[] coords, int index)
            {
                // A missing axis counts as position 0. A single-axis or axis-less cellset then
                // still fits the one-row grid.
                if (index >= coords.Length)
                    return 0;

                return coords[index];
            }

            public override void OnEnd()
            {
                if (NullReplacement != null && _cellset != null)
                {
                    // Only the value area after the offsets is filled with the replacement. The
                    // header cells keep their names or empty strings.
                    for (int y = _offsetY; y <= _cellset.GetUpperBound(0); y++)
                        for (int x = _offsetX; x <= _cellset.GetUpperBound(1); x++)
                            if (_cellset[y, x] == null)
                                _cellset[y, x] = NullReplacement;
                }
            }
        }
        #endregion
    }
}
