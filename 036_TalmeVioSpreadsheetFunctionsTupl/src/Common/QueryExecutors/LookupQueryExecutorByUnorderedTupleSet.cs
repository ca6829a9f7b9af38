using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
	/// <summary>
	/// Class for finding a set of known values at provided tuples where the results are being returned in an unordered hierarchy
	/// </summary>
	internal abstract class LookupQueryExecutorByUnorderedTupleSet : LookupQueryExecutorByTupleSet
	{
		/// <summary>Lookup of a combination of hierarchy member + measure member <see cref="CellKey"/> to a list of cell refs that are rendering data for them</summary>
		private Dictionary<CellKey, List<string>> _cellRefResultLocations;

		/// <summary>The number of row axes - useful since the queries are executed unordered so tuples are always interpreted in the order the results are sent</summary>
		private int _rowAxisDimCount;

		/// <summary>The current row tuple in the results - guaranteed not <see langword="null"/> after the first member onn the </summary>
		private string[] _currRowTup;

		/// <summary>Lis to track each tuple returned that can be indexed by the Y value of a cell in the result grid</summary>
		private List<string[]> _rowTuples;

		/// <summary>Constructor</summary>
		/// <param name="query">The query to use for lookup conditions.</param>
		public LookupQueryExecutorByUnorderedTupleSet(LookupQuery query) : base(query)
		{
			_cellRefResultLocations = new Dictionary<CellKey, List<string>>();
			_rowAxisDimCount = 0;
			_rowTuples = new List<string[]>();
		}

		/// <summary>Obtains the cell ref lookup slot for a measures and row tuple</summary>
		/// <param name="colIdx">The column index for the measure</param>
		/// <param name="rowIdx">The row index for the tuple - not used since the tuple is unordered</param>
		/// <param name="rowTup">The tuple</param>
		/// <returns>Retuns a cell ref lookup for the </returns>
		protected override List<string> GetCellRefsForTuple(int colIdx, int rowIdx, string[] rowTup)
		{
			// The key is the measure column plus the row member contents. The row index is not
			// used, because the order of the returned rows is taken from the results.
			var cellKey = new CellKey(colIdx, rowTup);
			if (!_cellRefResultLocations.TryGetValue(cellKey, out var refsArr))
			{
				refsArr = new List<string>();
				_cellRefResultLocations.Add(cellKey, refsArr);
			}
			return refsArr;
		}

		/// <summary>Obtains the cell ref lookup for a particular point in the results grid - i.e, for a cell in the results grid</summary>
		/// <param name="pt"></param>
		/// <param name="cellRefs"></param>
		/// <returns></returns>
		protected override bool GetCellRefsForDataCell(Point pt, out List<string> cellRefs)
		{
			// pt.Y selects a row tuple in the order the server returned it, which is how the
			// unordered results get matched.
			var key = new CellKey(pt.X, _rowTuples[pt.Y]);
			return _cellRefResultLocations.TryGetValue(key, out cellRefs);
		}

		/// <summary>
		/// Provides a flag to indicate if the exector requires the the <see cref="QueryReaderHandler.OnAxes(int, int, string, string, string, int, MemberDisplayInfo, PropertyCollection)"/> 
		/// method to be called.
		/// Called before the calls to read the axes to configure the reading of the complete query results.
		/// </summary>
		public override bool ReadAxesInfo { get { return true; } }

		/// <summary>
		/// Measures axis information is being read. At this point <paramref name="Axis"/> 
		/// indicates a result set axis, and there is one callback for each dimension
		/// </summary>
		/// <param name="Axis">Axis to read.</param>
		/// <param name="UniqueName">MDX unique name for the member in the result.</param>
		/// <param name="Properties">Explicitly requested member properties (this will not include "MEMBER_CAPTION", unless explicitly requested.</param>
		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			// Axis 1 is the rows axis. The number of row hierarchies sets the length of each tuple
			// collected in OnAxes.
			if (Axis == 1)
				++_rowAxisDimCount;
			base.OnAxesInfo(Axis, UniqueName, Properties);
		}

		/// <summary>Used to trigger building up the individual results lists for rows. It's expected that since the query doesn't specifically order it result, that
		/// each index value is from left to right. Likely a safe assumption since the data store implementation will always try to find generic most efficient 
		/// route to data - depends entirely on users doing,too much filtering to get data that is slower than smart query API based specific filtering.</summary>
		/// <param name="Axis">Axis to read.</param>
		/// <param name="DimensionIndex">Index of the member being read over all dimensions - ignored since it's not really feasible to support dimension ordering.</param>
		/// <param name="UniqueName">MDX unique name for the member in the result.</param>
		/// <param name="Caption">Caption for the member. Only supplied when requested through <see cref="QueryReaderHandler.ReadAxesInfo">ReadAxesInfo</see>.</param>
		/// <param name="DisplayInfo">Information about how to display</param>
		/// <param name="LevelName">Level name for the member in the result.</param>
		/// <param name="LevelNumber">Level number for the member in the result.</param>
		/// <param name="Properties">Explicitly requested member properties (this will not include "MEMBER_CAPTION", unless explicitly requested.</param>
		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			if (Axis == 1)
			{
				// DimensionIndex 0 starts a new row tuple, and the following indexes fill its
				// slots. A tuple added here is indexed by the Y coordinate of its cells.
				if (DimensionIndex == 0)
				{
					_currRowTup = new string[_rowAxisDimCount];
					_rowTuples.Add(_currRowTup);
				}
				_currRowTup[DimensionIndex] = UniqueName;
			}
			base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
		}

		/// <summary>The cell key is an object to build a lookup t end up after the query is made that lets us know where to assign data</summary>
		private class CellKey : IEquatable<CellKey>
		{
			/// <summary>Constructor</summary>
			/// <param name="col">The Column member for the key</param>
			/// <param name="rowTup">The row members for the key</param>
			public CellKey(int col, string[] rowTup)
			{
				colIdx = col;
				rowTuple = rowTup;
			}

			/// <summary><see cref="object.Equals(object)"/></summary>
			public override bool Equals(object obj)
			{
				return obj is CellKey k && Equals(k);
			}

			/// <summary><see cref="IEquatable{T}.Equals(T)"/></summary>
			public bool Equals(CellKey other)
			{
				// The row tuples are compared member by member, so two distinct arrays with the
				// same contents produce equal keys.
				return colIdx == other.colIdx && TalmeVio.Collections.IList.Equals<string>(rowTuple, other.rowTuple);
			}

			/// <summary><see cref="System.Object.GetHashCode"/></summary>
			public override int GetHashCode()
			{
				// The hash is computed once and cached. This holds only while colIdx and rowTuple
				// are left unchanged after construction.
				if (!_hash.HasValue)
					_hash = HashCodeExtensions.GetHashCode(rowTuple.Cast<object>().ConcatOne<object>(colIdx), 17, 31);

				return _hash.Value;
			}

			/// <summary>The column for tiis cell key</summary>
			public int colIdx;

			/// <summary>The row members for this cell key</summary>
			public string[] rowTuple;

			/// <summary>Internal storage - the hash is valid since values set in constructor only</summary>
			private int? _hash;
		}
	}
}
