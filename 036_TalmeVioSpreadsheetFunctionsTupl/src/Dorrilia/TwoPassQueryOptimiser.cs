/*
 * Query optimiser that keeps its own list of lookup queries, adds them to the base queries, and
 * normalises hierarchy names before the base class sees them. Numeric ids passed as unique names
 * are mapped to real unique names, dotted captions are bracketed, and bare hierarchy names are
 * doubled into hierarchy form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common;
using TalmeVio;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Dorrilia
{
	public class TwoPassQueryOptimiser : Common.TwoPassQueryOptimiser
	{
		/// <summary>
		/// This is assigned only in Reset, so it is null until Reset has run. GetLookupQuery locks
		/// on it.
		/// </summary>
		List<LookupQuery> _lookups;

		public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc)
			: base(wb, de, ssc)
		{ }

		public override void Reset()
		{
			base.Reset();
			this._lookups = new List<LookupQuery>();
		}

		public override IEnumerable<LookupQuery> Queries
		{
			get
			{
				return base.Queries.Concat(this._lookups);
			}
		}

		public override string GetHierProp(int ConnectionID, string UniqueName, string Prop)
		{
			long anaId;

			// this should not be needed, but still we have to support FormulaZero which seems to not 
			// use unique names in some cases

			if (long.TryParse(UniqueName, NumberStyles.Integer, CultureInfo.InvariantCulture, out anaId))
			{
				// Reformatting the parsed id gives its plain digits, so 007 is compared as 7
				// against each hierarchy's ANA_ID. With no match the name is left unchanged.
				var idStr = anaId.ToString(CultureInfo.InvariantCulture);
				var conn = this.Connections[ConnectionID];
				var hierarchies = this.DataEngine.GetHierarchies(conn);
				var hier = hierarchies.FirstOrDefault(h => h["ANA_ID"] == idStr);
				if (hier != null)
					UniqueName = hier["HIERARCHY_UNIQUE_NAME"];
			}

			return base.GetHierProp(ConnectionID, UniqueName, Prop);
		}

		public override string[] FixHierNames(Data.Connection conn, string[] Hierarchies)
		{
			var escaped = EscapeDotsInCaptions(Hierarchies);
			var r = base.FixHierNames(conn, escaped);
			for (var i = 0; i < r.Length; i++)
			{
				var h = r[i];

				// Names that already hold a member separator are kept, and others are doubled, so
				// [Time] becomes [Time].[Time].
				if (h.Contains("].[")) continue;

				r[i] = h + "." + h;
			}

			return r;
		}

		private string[] EscapeDotsInCaptions(string[] hierarchies)
		{
			var result = new string[hierarchies.Length];
			for (int i = 0; i < result.Length; i++)
			{
				var name = hierarchies[i];
				// Only names not already wrapped in brackets that contain a dot are changed.
				// Sales.Region becomes [Sales.Region], and any closing bracket inside is doubled.
				// Null or empty names pass through.
				if (!name.IsNullOrEmpty() && (name[0] != '[' || name[name.Length - 1] != ']'))
				{
					if (name.IndexOf('.') > -1)
					{
						name = '[' + name.Replace("]", "]]") + ']';
					}
				}
				result[i] = name;
			}
			return result;
		}

		protected override LookupQuery GetLookupQuery(FormulaCell caller, int ConnectionID,
			string[] Hierarchies, string[] MemberUNs, List<string> mdxmems)
		{
			LookupQuery q;

			// The search and the add both run under the lock, so the list is never read while
			// another thread adds to it, and two callers cannot add the same query.
			lock (this._lookups)
			{
				if (!TryGetQuery(ConnectionID, Hierarchies, MemberUNs, this._lookups, out q))
				{
					q = CreateLookupQuery(caller, ConnectionID, Hierarchies, MemberUNs);
					this._lookups.Add(q);
				}
			}
			return q;
		}

		public override MemberInfo GetMemberNavigate(Data.Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
		{
			return TwoPassQueryOptimiserExtensions.GetMemberNavigate(this, this.DataEngine, conn, hierarchy, itemUN, navigateType, offset, tuple);
		}
	}
}
