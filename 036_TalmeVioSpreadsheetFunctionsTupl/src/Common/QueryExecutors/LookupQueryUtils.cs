using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
	/// <summary>
	/// Support utility methods used internally or in tests when TupleSet queries need to be made
	/// </summary>
	internal class LookupQueryUtils
	{
		/// <summary>Constructor - takes a query to be used when a method isn't supplied with a query directly</summary>
		/// <param name="query"></param>
		public LookupQueryUtils(LookupQuery query)
		{
			this.query = query;
		}

		/// <summary>Checks leaf tuples - Identifies if any of the distinct tuples in [Uniquenames] contains a non-leaf member. If it does then an
		/// empty result collection element is created for it indicating we know this result should come back as a blank cell.</summary>
		/// <param name="dataEngine">A dataengine object that can be used to interact with the server</param>
		/// <param name="conn">The connection to use for queries</param>
		/// <param name="leafResults">The results dictionary to update for leaf/non-leaf cells</param>
		internal void CheckLeafTuples(DataEngine dataEngine, Connection conn, Dictionary<string, bool> leafResults)
		{
			var trueString = DataEngine.BoolToSchemaString(true);

			// Tuples and CellRefs are paired by position. If the lengths differ, Zip stops at the
			// shorter one.
			foreach (var (tuple, cellRef) in query.Tuples.Zip(query.CellRefs, (t, c) => (t, c)))
			{
				var isLeaf = true;
				foreach (var uname in tuple)
				{
					try
					{
						// A tuple is non-leaf as soon as any one of its members has children, and
						// the remaining members are not checked.
						if (dataEngine.GetMemberProp(conn, uname, "XL3_HAS_CHILDREN") == trueString)
						{
							isLeaf = false;
							break;
						}
					}
					catch (MetadataException)
					{
						// on a hidden data source metadata reads return no data, so assume not leaf.
						isLeaf = false;
						break;
					}
				}

				// Duplicate cell refs are overwritten, so the last tuple paired with a cell ref
				// wins.
				leafResults[cellRef] = isLeaf;
			}
		}

		/// <summary>The local query object to use for reuseable query operations</summary>
		private readonly LookupQuery query;
	}
}
