using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Dorrilia
{
	/// <summary>
	/// A optimised version of <see cref="TwoPassQueryOptimiser"/> that contains an in memory lookup table and 
	/// merges queries as much as possible. This must be thread safe.
	/// </summary>
	public class TwoPassQueryOptimiser : Common.TwoPassQueryOptimiser
	{
		/// <summary>
		/// Single lookup queries
		/// </summary>
		private List<LookupQuery> _lookups;

		/// <summary>
		/// Ctor - "export" globals for testing support.
		/// </summary>
		public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc)
			: base(wb, de, ssc)
		{
		}

		/// <summary>
		/// Resets the optmiser
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			// A fresh list for each calculation; Queries combines it with the base queries.
			_lookups = new List<LookupQuery>();
		}

		/// <summary>
		/// The set of two pass queries for execution
		/// </summary>
		public override IEnumerable<LookupQuery> Queries => base.Queries.Concat(_lookups);

		/// <summary>
		/// A name with no "].[" is a bare dimension, and is turned into the dimension.dimension
		/// form of its hierarchy, so "[Time]" becomes "[Time].[Time]".
		/// </summary>
		protected override string[] FixHierNames(Connection conn, string[] Hierarchies)
		{
			var hiers = base.FixHierNames(conn, Hierarchies);
			for (int i = 0; i < hiers.Length; i++)
			{
				var hier = hiers[i];
				if (!hier.Contains("].["))
				{
					// format as dimName.dimName which is what Dorrilia would do
					hiers[i] = hier + "." + hier;
				}
			}
			return hiers;
		}

		/// <summary>
		/// Attempts to get or create a query for the give set of unique names.
		/// </summary>
		protected override LookupQuery GetLookupQuery(FormulaCell caller, int ConnectionID, string[] Hierarchies, string[] MemberUNs, List<string> mdxmems)
		{
			// heap of queries
			// The search and the add both run under the lock, so the list is never read while
			// another thread adds to it, and two threads cannot both create a query for the same
			// members.
			LookupQuery query;
			lock (_lookups)
			{
				if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, _lookups, out query))
				{
					query = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);
					_lookups.Add(query);
				}
			}

			return query;
		}

		/// <inheritdoc />
		public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
		{
			// Member navigation uses the shared helper with this optimiser's data engine.
			return Common.TwoPassQueryOptimiserExtensions.GetMemberNavigate(this, DataEngine, conn, hierarchy, itemUN, navigateType, offset, tuple);
		}
	}
}
