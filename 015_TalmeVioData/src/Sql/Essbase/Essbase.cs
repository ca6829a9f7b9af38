/*
 * Maps REST JSON payloads to plain field classes and turns MDX results into handler callbacks,
 * with classes that carry error text deriving from BaseObject. MdxQueryReader reads a string
 * matrix whose leading rows hold column members and leading columns hold row members;
 * MdxGridReader reads a row-major grid flattened into ranges of cells. Both resolve axis hierarchy
 * names through MdxResultReaderBase, then call the handler in one order: OnBegin, axis info (axis
 * 0 for columns, 1 for rows), axis members, cells, OnEnd, each middle stage only when the handler
 * asks for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json;

using TalmeVio.Data.Access;
using System.Collections;
using TalmeVio.Collections;

namespace TalmeVio.Data.Sql.Essbase
{
	internal class BaseObject
	{
		public long errorCode;
		public string errorMessage;
		public string message;
		public string localizedMessage;
		public string detail;

		/// <summary>
		/// Returns the first non-null of errorMessage, localizedMessage, message and detail, so
		/// errorMessage wins when several are set, and null when all four are null.
		/// </summary>
		public string Message
		{
			get
			{
				return this.errorMessage ?? this.localizedMessage ?? this.message ?? this.detail;
			}
		}
	}

	internal class ObjectList<T> : BaseObject
	{
		public T[] items;
	}

	internal class PagedObjectList<T> : ObjectList<T>
	{
		public long offset;
		public long limit;
		public long count;
		public long totalResults;
		public bool hasMore;
	}

	[DebuggerDisplay("{name}")]
	internal class About : BaseObject
	{
		public string name;
		public string description;
		public string version;
		public string build;
	}

	[DebuggerDisplay("{name}")]
	internal class Application : BaseObject
	{
        public string name;
        public string owner;
        public Int64 creationTime;
        public string status;
        public string type;
        public Int64 connectedUsersCount;
		public string description;
		public string modifiedBy;
		public Int64 modifiedTime;
		public string role;
		public bool startStopAppAllowed;
		public bool inspectAppAllowed;
		public VariableSettings appVariablesSetting;
	};

	[DebuggerDisplay("{name}")]
	internal class Database : BaseObject
	{
		public string name;
		public string application;
		public string owner;
		public Int64 creationTime;
		public string status;
		public string type;
		public string description;
		public string modifiedBy;
		public Int64 modifiedTime;
		public string applicationRole;
		public bool startStopDBAllowed;
		public bool inspectDBAllowed;
		public VariableSettings dbVariablesSetting;
	};

	internal class VariableSettings
	{
		public bool showVariables;
		public bool updateVariables;
	};

	[DebuggerDisplay("{name}")]
	internal class Dimension : BaseObject
	{
		public string name;
		public string type;
		public int members;
		public int storedMembers;
	};

	[DebuggerDisplay("{name}")]
	internal class MemberOutline : BaseObject
	{
		public string name;
		public int numberOfChildren;
		public int levelNumber;
		// unlike API doc examples: AliasList is a map, not an array
		public Dictionary<string, string> aliases;
		public string uniqueName;
		public string memberId;
		public int descendantsCount;
		public bool dimension;
		public string dimensionType;
		public string formatString;
		public string dimStorageType;
		public string dimensionName;
		public int generationNumber;
        public string parentName;
    }

	[DebuggerDisplay("{name}")]
	internal class Level
	{
		public string name;
		public int number;
		public bool unique;
	}

	[DebuggerDisplay("{name}")]
	internal class Generation
	{
		public string name;
		public string actualName;
		public int number;
		public bool unique;
	}

	internal class Query
	{
		public string query;
		public QueryPreferences preferences;
	}

	/// <summary>
	/// Each option is nullable and left out of the serialized JSON when null, so only options set
	/// explicitly are sent.
	/// </summary>
	internal class QueryPreferences
	{
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? cellAttributes;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? dataless;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? formatString;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? formatValues;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? hideRestrictedData;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? meaninglessCells;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string memberIdentifierType;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? textList;
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? urlDrillThrough;
	}

	internal class MdxQueryResponse : BaseObject
	{
		public MdxQueryMetadata metadata;
		public string[][] data;
	}

	/// <summary>
	/// Names of the dimensions on each axis; MdxQueryReader uses the column and row counts to find
	/// where member labels end and cells begin in data.
	/// </summary>
	internal class MdxQueryMetadata
	{
		public string[] page;
		public string[] column;
		public string[] row;
	}

	internal class MdxGridResponse : BaseObject
	{
		public string alias;
		public MdxGridDimension[] dimensions;
		public MdxGridSlice slice;
	}

	/// <summary>
	/// MdxGridReader treats column == -1 with row &gt;= 0 as a column hierarchy whose members sit
	/// in that grid row, and row == -1 with column &gt;= 0 as a row hierarchy whose members sit in
	/// that grid column; other dimensions are ignored.
	/// </summary>
	internal class MdxGridDimension
	{
		public string name;
		public int column;
		public int row;
		public string pov;
		public bool hidden;
		public bool expanded;
	}

	/// <summary>
	/// Size of the whole grid, header rows and columns included; cells are numbered row-major, so
	/// cell (r, c) has id r * columns + c.
	/// </summary>
	internal class MdxGridSlice
	{
		public int columns;
		public int rows;
		public MdxGridData data;
	}

	internal class MdxGridData
	{
		public MdxGridDataRange[] ranges;
	}

	/// <summary>
	/// A run of cells with ids from start up to but not including end; values[i], types[i] and
	/// dataFormats[i] describe cell start + i, and the reader tolerates types and dataFormats being
	/// null or shorter than values.
	/// </summary>
	internal class MdxGridDataRange
	{
		public int start;
		public int end;
		public string[] values;
		public string[] types;
		public string[] dataFormats;
		public string[] texts;
	}

	internal class MdxGridReader : MdxResultReaderBase
	{
		private MdxGridResponse _result;

		internal MdxGridReader( EssbaseRestDataAccessor accessor, Connection conn, QueryReaderHandler handler )
			: base( accessor, conn, handler )
		{
		}

		internal void ReadAll( MdxGridResponse result )
		{
			_result = result;

			// Indexes hierarchy metadata by HIERARCHY_NAME; ToDictionary throws if two hierarchies
			// share a name.
			var hierLookup = _accessor.GetHierarchies( _conn ).ToDictionary(
				h => h["HIERARCHY_NAME"] );

			// Column hierarchies are ordered by the grid row holding their members and row
			// hierarchies by their grid column, so index h below matches header row or column h.
			var colHiers = GetHierarchiesMetas( hierLookup, _result.dimensions
				.Where( d => d.column == -1 && d.row > -1 ).OrderBy( d => d.row ).Select( d => d.name ) );
			var rowHiers = GetHierarchiesMetas( hierLookup, _result.dimensions
				.Where( d => d.row == -1 && d.column > -1 ).OrderBy( d => d.column ).Select( d => d.name ) );
			var colHierUns = colHiers.Select( h => h["HIERARCHY_UNIQUE_NAME"] ).ToArray();
			var rowHierUns = rowHiers.Select( h => h["HIERARCHY_UNIQUE_NAME"] ).ToArray();

			var colHierCount = colHierUns.Length;
			var rowHierCount = rowHierUns.Length;
			// Each column hierarchy takes one header row and each row hierarchy one leading
			// column; for example, 2 column and 1 row hierarchies mean data cells start at row 2,
			// column 1.
			var skipRows = colHierUns.Length;
			var skipCols = rowHierUns.Length;

			_handler.OnBegin();

			if ( _handler.ReadAxesInfo )
			{
				_handler.OnBeforeAxesInfo();
				ReadAxesInfo( 0, colHiers );
				ReadAxesInfo( 1, rowHiers );
				_handler.OnAfterAxesInfo();
			}

			if ( _handler.ReadAxes )
			{
				_handler.OnBeforeAxes();

				// Every range is visited because a header row or column can be spread over several
				// ranges; members are reported range by range.
				foreach ( var range in _result.slice.data.ranges )
				{
					ReadColumnMembers( skipCols, colHierCount, range, colHierUns );
				}

				foreach ( var range in _result.slice.data.ranges )
				{
					ReadRowMembers( skipRows, rowHierCount, range, rowHierUns );
				}

				_handler.OnAfterAxes();
			}

			if ( _handler.ReadCellData )
			{
				_handler.OnBeforeCells();

				foreach ( var range in _result.slice.data.ranges )
				{
					ReadData( skipCols, skipRows, range );
				}

				_handler.OnAfterCells();
			}

			_handler.OnEnd();
		}

		/// <summary>
		/// Reports column header cells as axis 0 members, data columns left to right and header
		/// rows top to bottom within each. Ids are not visited in increasing order here, so an
		/// out-of-range id is skipped rather than ending the loop.
		/// </summary>
		private void ReadColumnMembers( int skipCols, int colHierCount, MdxGridDataRange range, string[] colHierUns )
		{
			var columns = _result.slice.columns;

			// Cell id is row h times columns plus c. For example, with 5 columns, h=1 and c=2 give
			// id 7. Ids outside the range are skipped.
			for ( int c = skipCols; c < columns; c++ )
			{
				for ( int h = 0; h < colHierCount; h++ )
				{
					var id = columns * h + c;
					if ( id < range.start )
						continue;
					if ( id >= range.end )
						continue;

					var memberName = range.values[id - range.start];
					var un = _accessor.FixMemberName( memberName, colHierUns[h] );
					_handler.OnAxes( 0, h, un, memberName, null, 0, default, null );
				}
			}
		}

		/// <summary>
		/// Reports the leading cells of each data row as axis 1 members; for example, with 4
		/// columns and 1 header row, row 1 gives ids 4 and 5 for two row hierarchies.
		/// </summary>
		private void ReadRowMembers( int skipRows, int rowHierCount, MdxGridDataRange range, string[] rowHierUns )
		{
			var columns = _result.slice.columns;
			var rows = _result.slice.rows;

			for ( int r = skipRows; r < rows; r++ )
			{
				for ( int h = 0; h < rowHierCount; h++ )
				{
					var id = columns * r + h;
					if ( id < range.start )
						continue;
					// Ids only grow in this loop order, so once one passes the range no later id
					// can fall inside it.
					if ( id >= range.end )
						return;

					var memberName = range.values[id - range.start];
					var un = _accessor.FixMemberName( memberName, rowHierUns[h] );
					_handler.OnAxes( 1, h, un, memberName, null, 0, default, null );
				}
			}
		}

		/// <summary>
		/// Maps each cell of a range to a data-area index by removing header rows and columns, then
		/// reports it by type.
		/// </summary>
		private void ReadData( int skipCols, int skipRows, MdxGridDataRange range )
		{
			var columns = _result.slice.columns;
			var dataCols = columns - skipCols;

			for ( int i = 0; i < range.values.Length; i++ )
			{
				var index = range.start + i;
				// Example: 5 columns, 2 row hierarchies and 1 header row; index 13 is row 2,
				// column 3, which becomes data row 1, column 1, giving di = 1 * 3 + 1 = 4.
				var c = index % columns;
				var r = index / columns;

				if ( c < skipCols || r < skipRows )
					continue;
				c = c - skipCols;
				r = r - skipRows;
				var di = r * dataCols + c;

				var textStr = range.values[i];

				string rngType;
				int type;
				// A present, numeric type code alone decides: 0 reports the text, 2 reports a
				// parsed number, any other code or an unparsable number reports nothing. Without a
				// type, non-empty text is reported as a number when it parses, otherwise as text.
				if ( TryGetAtIdxOrDefault( range.types, i, out rngType )
					&& Int32.TryParse( rngType, NumberStyles.Integer, CultureInfo.InvariantCulture, out type ) )
				{
					switch ( type )
					{
						case 0: //#MISSING
							_handler.OnCell( di, textStr, null );
							break;
						case 2: //Normal type, assume valid number
							{
								string format;
								TryGetAtIdxOrDefault( range.dataFormats, i, out format );

								double val;
								if ( Double.TryParse( textStr, NumberStyles.Float, CultureInfo.InvariantCulture, out val ) )
									_handler.OnCell( di, val, format, null );
								break;
							}
					}
				}
				else if ( !textStr.IsNullOrEmpty() )
				{
					double val;
					if ( Double.TryParse( textStr, NumberStyles.Float, CultureInfo.InvariantCulture, out val ) )
					{
						string format;
						TryGetAtIdxOrDefault( range.dataFormats, i, out format );
						_handler.OnCell( di, val, format, null );
					}
					else
						_handler.OnCell( di, textStr, null );
				}
			}

		}

		/// <summary>
		/// Returns the element and true when arr is non-null and idx is below its length, else
		/// default(T) and false; callers pass only non-negative loop indexes.
		/// </summary>
		private bool TryGetAtIdxOrDefault<T>( T[] arr, int idx, out T val )
		{
			if ( arr != null && idx < arr.Length )
			{
				val = arr[idx];
				return true;
			}
			else
			{
				val = default( T );
				return false;
			}
		}
	}

	/// <summary>
	/// Reads data as string rows: the first rows hold column members, the first cells of later rows
	/// hold row members, and the rest are cells.
	/// </summary>
	internal class MdxQueryReader : MdxResultReaderBase
	{
		/// <summary>
		/// Cells equal to this text, compared case-sensitively, are skipped but still counted, so
		/// later cell indexes keep their positions.
		/// </summary>
		private const string NullString = "#Missing";
		private MdxQueryResponse _result;

		internal MdxQueryReader( EssbaseRestDataAccessor accessor, Connection conn, QueryReaderHandler handler )
			: base( accessor, conn, handler )
		{
		}

		internal void ReadAll( MdxQueryResponse result )
		{
			_result = result;

			var hierLookup = _accessor.GetHierarchies( _conn ).ToDictionary(
				h => h["HIERARCHY_NAME"] );

			var colHiers = GetHierarchiesMetas( hierLookup, _result.metadata.column );
			var rowHiers = GetHierarchiesMetas( hierLookup, _result.metadata.row );
			var colHierUns = colHiers.Select( h => h["HIERARCHY_UNIQUE_NAME"] ).ToArray();
			var rowHierUns = rowHiers.Select( h => h["HIERARCHY_UNIQUE_NAME"] ).ToArray();

			// skipRows holds the row-hierarchy count and is used as the first data column;
			// skipCols holds the column-hierarchy count and is used as the first data row.
			var colHierCount = _result.metadata.column.Length;
			var rowHierCount = _result.metadata.row.Length;
			var skipRows = _result.metadata.row.Length;
			var skipCols = _result.metadata.column.Length;

			_handler.OnBegin();

			if ( _handler.ReadAxesInfo )
			{
				_handler.OnBeforeAxesInfo();
				ReadAxesInfo( 0, colHiers );
				ReadAxesInfo( 1, rowHiers );
				_handler.OnAfterAxesInfo();
			}

			if ( _handler.ReadAxes )
			{
				_handler.OnBeforeAxes();

				if ( _result.data.Length > 0 )
				{
					var row0 = _result.data[0];
					// Example: with 1 row hierarchy and 2 column hierarchies, data columns start
					// at c = 1 and each yields data[0][c] then data[1][c].
					for ( int c = skipRows, nc = row0.Length; c < nc; c++ )
					{
						for ( int h = 0; h < colHierCount; h++ )
						{
							var memberName = _result.data[h][c];
							var un = _accessor.FixMemberName( memberName, colHierUns[h] );
							_handler.OnAxes( 0, h, un, memberName, null, 0, default, null );
						}
					}

					for ( int r = skipCols, nr = _result.data.Length; r < nr; r++ )
					{
						for ( int h = 0; h < rowHierCount; h++ )
						{
							var memberName = _result.data[r][h];
							var un = _accessor.FixMemberName( memberName, rowHierUns[h] );
							_handler.OnAxes( 1, h, un, memberName, null, 0, default, null );
						}
					}
				}

				_handler.OnAfterAxes();
			}

			if ( _handler.ReadCellData )
			{
				_handler.OnBeforeCells();

				// j numbers data-area cells row by row from 0.
				var j = 0;
				for ( int r = skipCols, nr = _result.data.Length; r < nr; r++ )
				{
					var row = _result.data[r];
					for ( int c = skipRows, nc = row.Length; c < nc; c++ )
					{
						var strVal = row[c];
						if ( strVal != NullString )
						{
							double val;
							if ( Double.TryParse( strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out val ) )
								_handler.OnCell( j, val, null, null );
							else
								_handler.OnCell( j, strVal, null );
						}

						j++;
					}
				}

				_handler.OnAfterCells();
			}

			_handler.OnEnd();
		}
	}

	/// <summary>
	/// Holds the accessor, connection and handler shared by both readers, set once by the
	/// constructor.
	/// </summary>
	internal class MdxResultReaderBase
	{
		protected EssbaseRestDataAccessor _accessor;
		protected Connection _conn;
		protected QueryReaderHandler _handler;

		internal MdxResultReaderBase( EssbaseRestDataAccessor accessor, Connection conn, QueryReaderHandler handler )
		{
			_accessor = accessor;
			_conn = conn;
			_handler = handler;
		}

		/// <summary>
		/// Looks up each axis hierarchy name in order, so results line up with the names; a name
		/// missing from the lookup throws KeyNotFoundException.
		/// </summary>
		protected Dictionary<string, string>[] GetHierarchiesMetas( Dictionary<string, Dictionary<string, string>> hierLookup,
			IEnumerable<string> axHiers )
		{
			return axHiers.Select( h => hierLookup[h] ).ToArray();
		}

		protected void ReadAxesInfo( int axis, Dictionary<string, string>[] hiers )
		{
			foreach ( var hier in hiers )
			{
				_handler.OnAxesInfo( axis, hier["HIERARCHY_UNIQUE_NAME"], null );
			}
		}
	}
}
